/*
 * Root component that picks one of two screens at start-up. OnInitializedAsync reads browser
 * globals through JS eval to learn whether this tab is handling an OAuth callback. If it is,
 * BuildRenderTree renders only a login component, third-party or standard, fed with a cloud type,
 * client ID and redirect URI derived from the callback's oauth_type. Otherwise it renders
 * MainApplication inside MainLayout and an ErrorBoundary, and hands query-string URLs to
 * ViewService both at start-up and on later navigation. IsOAuthCallbackTab is the switch that
 * rendering and the LocationChanged handler both read; that handler is attached after the first
 * render and detached in Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Runtime;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Http;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
namespace CloudDriveModern
{
    /// <summary>
    /// Application root component.
    /// </summary>
    public class App : ComponentBase, IDisposable
    {
        /// <summary>
        /// Switch between callback mode and normal mode. Blazor renders once while
        /// OnInitializedAsync is still awaiting, so this is false for that first render and the
        /// main application branch appears until the JS answer arrives.
        /// </summary>
        private bool IsOAuthCallbackTab = false;

        /// <summary>
        /// Read only when IsOAuthCallbackTab is true; it selects ThirdPartyOAuthLogin instead of
        /// OAuthLogin.
        /// </summary>
        private bool IsThirdPartyLoginFlow = false;

        [Inject]
        private IStringLocalizer<CloudDriveModern.Resources.SharedResources> Localizer { get; set; } = default!;
        [Inject]
        private Services.ViewService ViewService { get; set; } = default!;
        [Inject]
        private NavigationManager Navigation { get; set; } = default!;

        [Inject]
        private IJSRuntime JSRuntime { get; set; } = default!;

        /// <summary>
        /// Stays empty unless the callback data supplies an oauth_type; an empty value makes both
        /// lookups below return an empty string.
        /// </summary>
        private string DetectedCloudType = "";

        /// <summary>
        /// The integer arguments are sequence numbers the renderer uses to diff trees. Each is
        /// unique within this method: 0–8 for the third-party branch, 9–17 for the standard branch,
        /// 18–43 for normal mode and 44 for the style block. They must stay fixed and unique when
        /// editing.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // 如果是OAuth回调标签页状态
            if (IsOAuthCallbackTab)
            {
                // 🔥 Check if this is a third-party login window
                if (IsThirdPartyLoginFlow)
                {
                    // 使用第三方OAuth登录组件 - 固定窗口内显示
                    __builder.OpenElement(0, "div");
                    __builder.AddAttribute(1, "id", "oauth-callback-container");
                    __builder.OpenComponent<CloudDriveModern.Shared.ThirdPartyOAuthLogin>(2);
                    __builder.AddAttribute(3, "CloudType", DetectedCloudType);
                    // Client ID and redirect URI are recomputed on every render from
                    // DetectedCloudType, so they follow it if it changes.
                    __builder.AddAttribute(4, "ClientId", GetClientIdForCloudType(DetectedCloudType));
                    __builder.AddAttribute(5, "RedirectUri", GetRedirectUriForCloudType(DetectedCloudType));
                    // The two callback branches differ only in component type and success
                    // callback; both share the same error callbacks.
                    __builder.AddAttribute(6, "OnSuccess", EventCallback.Factory.Create(this, OnThirdPartyLoginSuccess));
                    __builder.AddAttribute(7, "OnError", EventCallback.Factory.Create(this, OnOAuthError));
                    __builder.AddAttribute(8, "OnErrorMessage", EventCallback.Factory.Create<string>(this, OnOAuthErrorMessage));
                    __builder.CloseComponent();
                    __builder.CloseElement();
                }
                else
                {
                    // 使用OAuth登录组件 - 固定窗口内显示，不重复刷新
                    __builder.OpenElement(9, "div");
                    __builder.AddAttribute(10, "id", "oauth-callback-container");
                    __builder.OpenComponent<CloudDriveModern.Shared.OAuthLogin>(11);
                    __builder.AddAttribute(12, "CloudType", DetectedCloudType);
                    __builder.AddAttribute(13, "ClientId", GetClientIdForCloudType(DetectedCloudType));
                    __builder.AddAttribute(14, "RedirectUri", GetRedirectUriForCloudType(DetectedCloudType));
                    __builder.AddAttribute(15, "OnSuccess", EventCallback.Factory.Create(this, OnOAuthSuccess));
                    __builder.AddAttribute(16, "OnError", EventCallback.Factory.Create(this, OnOAuthError));
                    __builder.AddAttribute(17, "OnErrorMessage", EventCallback.Factory.Create<string>(this, OnOAuthErrorMessage));
                    __builder.CloseComponent();
                    __builder.CloseElement();
                }
            }
            else
            {
                // 正常模式：显示主应用
                __builder.OpenComponent<ErrorBoundary>(18);
                __builder.AddAttribute(19, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    __builder2.OpenComponent<LayoutView>(20);
                    __builder2.AddAttribute(21, "Layout", typeof(CloudDriveModern.Shared.MainLayout));
                    __builder2.AddAttribute(22, "ChildContent", (RenderFragment)(__builder3 =>
                    {
                        __builder3.OpenComponent<CloudDriveModern.Components.MainApplication>(23);
                        __builder3.CloseComponent();
                    }));
                    __builder2.CloseComponent();
                }));
                // The caught exception is not shown; the fallback is a fixed localized message
                // inside the same MainLayout.
                __builder.AddAttribute(24, "ErrorContent", (RenderFragment<Exception>)(exception => __builder2 =>
                {
                    __builder2.OpenComponent<LayoutView>(25);
                    __builder2.AddAttribute(26, "Layout", typeof(CloudDriveModern.Shared.MainLayout));
                    __builder2.AddAttribute(27, "ChildContent", (RenderFragment)(__builder3 =>
                    {
                        __builder3.OpenElement(28, "div");
                        __builder3.AddAttribute(29, "class", "error-boundary");
                        __builder3.OpenElement(30, "div");
                        __builder3.AddAttribute(31, "class", "error-content");
                        __builder3.AddMarkupContent(32, "<i class=\"fas fa-exclamation-triangle error-icon\"></i>\n                        ");
                        __builder3.OpenElement(33, "h2");
                        // Casting the LocalizedString to string yields its Value.
                        __builder3.AddContent(34, (string)Localizer["ConnectionError"]);
                        __builder3.CloseElement();
                        __builder3.AddMarkupContent(35, "\n                        ");
                        __builder3.OpenElement(36, "p");
                        __builder3.AddContent(37, (string)Localizer["UnableToConnect"]);
                        __builder3.CloseElement();
                        __builder3.AddMarkupContent(38, "\n                        ");
                        __builder3.OpenElement(39, "button");
                        __builder3.AddAttribute(40, "class", "btn btn-primary");
                        // Clicking runs ReloadPage, which reloads the whole page in the browser
                        // and so discards this component's state.
                        __builder3.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadPage));
                        __builder3.AddMarkupContent(42, "<i class=\"fas fa-refresh\"></i> ");
                        __builder3.AddContent(43, (string)Localizer["Reload"]);
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                    }));
                    __builder2.CloseComponent();
                }));
                __builder.CloseComponent();
            }

            // Emitted after either branch, so these rules exist in both modes, though only the
            // error fallback uses these classes.
            __builder.AddMarkupContent(44, "<style>\n    .error-boundary {\n        display: flex;\n        align-items: center;\n        justify-content: center;\n        min-height: 60vh;\n        padding: 2rem;\n    }\n\n    .error-content {\n        text-align: center;\n        max-width: 500px;\n        padding: 2rem;\n        border-radius: 12px;\n        background: #fff;\n        border: 1px solid #e5e7eb;\n        box-shadow: 0 4px 6px -1px rgba(0, 0, 0, 0.1);\n    }\n\n    .error-icon {\n        font-size: 4rem;\n        color: #ef4444;\n        margin-bottom: 1rem;\n    }\n\n    .error-content h2 {\n        color: #1f2937;\n        margin-bottom: 1rem;\n        font-size: 1.5rem;\n        font-weight: 600;\n    }\n\n    .error-content p {\n        color: #6b7280;\n        margin-bottom: 2rem;\n        line-height: 1.6;\n    }\n\n    .error-content .btn {\n        display: inline-flex;\n        align-items: center;\n        gap: 0.5rem;\n        padding: 0.75rem 1.5rem;\n        background: #3b82f6;\n        color: white;\n        border: none;\n        border-radius: 8px;\n        font-weight: 500;\n        cursor: pointer;\n        transition: background-color 0.2s;\n    }\n\n    .error-content .btn:hover {\n        background: #2563eb;\n    }\n</style>");
        }

        /// <summary>
        /// 组件初始化
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // If the first JS call throws, IsOAuthCallbackTab stays false and execution falls
            // through to URL handling. If a later call throws, the flag is already true, so the
            // check after the catch still skips navigation.
            try
            {
                // 获取OAuth回调状态
                var tempIsOAuthCallbackTab = await JSRuntime.InvokeAsync<bool>("eval", "window.isOAuthCallbackTab || false");
                IsOAuthCallbackTab = tempIsOAuthCallbackTab;
                
        
                if (IsOAuthCallbackTab)
                {
                    // 检查是否是第三方登录流程
                    IsThirdPartyLoginFlow = await JSRuntime.InvokeAsync<bool>("eval", "window.isThirdPartyLoginFlow || false");
            
                    // 从全局变量获取云盘类型信息
                    var oauthType = await JSRuntime.InvokeAsync<string>("eval", "window.oauthCallbackData ? window.oauthCallbackData.oauth_type : null");
                    if (!string.IsNullOrEmpty(oauthType))
                    {
                        // 将oauth_type映射为CloudType格式
                        DetectedCloudType = MapOAuthTypeToCloudType(oauthType);
                    }
                    
                    // Callback tabs never run URL navigation.
                    return;
                }
            }
            catch (Exception ex)
            {
        
                Console.WriteLine($"[ERROR] App.razor: Error checking OAuth callback status: {ex.Message}");
            }
            
            // Reached after a normal-mode result or after an exception that left the flag false.
            if (!IsOAuthCallbackTab)
            {
                // 正常模式：执行原有的URL解析和页面跳转逻辑
                await HandleUrlNavigationAsync();
            }
        }

        /// <summary>
        /// 处理URL导航和页面跳转
        /// </summary>
        private async Task HandleUrlNavigationAsync()
        {
            try
            {
                // 获取当前URL
                var currentUri = new Uri(Navigation.Uri);
                var query = currentUri.Query;
                
        
                // 检查是否是OAuth回调URL（包含code或error参数）
                if (query.Contains("code=") || query.Contains("error=") || query.Contains("oauth_token="))
                {
                    
                    // 🔥 OAuth回调处理交给OAuthLogin组件，不在这里处理
                    return;
                }
                
                // 只处理有查询参数的URL，没有参数的URL保持正常路由
                if (!string.IsNullOrEmpty(query))
                {
                    
                    // 解析URL并直接切换页面
                    await ViewService.ParseUrlAndUpdateViewAsync(Navigation.Uri);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] App.razor: Error handling URL navigation: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Translates callback oauth_type values into the keys the lookups below use. For example,
        /// "google_drive" becomes "googledrive", "aliyundrive" becomes "aliyundriveopen" and
        /// "pan123" becomes "123pan". Any unmatched value passes through unchanged, and both
        /// lookups return an empty string for it unless it happens to equal one of their keys.
        /// </summary>
        private string MapOAuthTypeToCloudType(string oauthType)
        {
            return oauthType switch
            {
                "onedrive" => "onedrive",
                "google_drive" => "googledrive", 
                "aliyundrive" => "aliyundriveopen",
                "baidupan" => "baidupan",
                "xunlei" => "xunlei",
                "pan123" => "123pan",
                "cloud115open" => "cloud115open",
                _ => oauthType
            };
        }
        
        // 第三方登录成功处理
        private async Task OnThirdPartyLoginSuccess()
        {
        }
        
        // OAuth登录成功处理
        private async Task OnOAuthSuccess()
        {
        
            // OAuth登录成功后不再刷新页面，因为OAuthLogin组件内部已经处理了跳转逻辑
            // 页面刷新会导致OAuth回调状态丢失，从而跳过显示成功消息
        }
        
        // OAuth登录失败处理
        private async Task OnOAuthError()
        {   
        }
        
        // OAuth错误消息处理
        private async Task OnOAuthErrorMessage(string errorMessage)
        {   
        }
        
        /// <summary>
        /// Matching is case-insensitive through ToLower, so "OneDrive" hits the "onedrive" case. A
        /// null cloudType skips ToLower via ?. and falls to the default, as does any unknown key,
        /// giving an empty string. The keys are the outputs of MapOAuthTypeToCloudType.
        /// </summary>
        internal static string GetClientIdForCloudType(string cloudType)
        {
            return cloudType?.ToLower() switch
            {
                "onedrive" => "YOUR_ONEDRIVE_CLIENT_ID",
                "googledrive" => "YOUR_GOOGLE_DRIVE_CLIENT_ID",
                "aliyundriveopen" => "YOUR_ALIYUNDRIVE_CLIENT_ID",
                "baidupan" => "YOUR_BAIDUPAN_CLIENT_ID",
                "xunlei" => "YOUR_XUNLEI_CLIENT_ID",
                "123pan" => "YOUR_123PAN_CLIENT_ID",
                "cloud115open" => "YOUR_CLOUD115_CLIENT_ID",
                _ => ""
            };
        }

        /// <summary>
        /// Uses the same seven keys and the same empty-string fallback as GetClientIdForCloudType,
        /// so a known cloud type gets both values and an unknown one gets neither.
        /// </summary>
        internal static string GetRedirectUriForCloudType(string cloudType)
        {
            return cloudType?.ToLower() switch
            {
                "onedrive" => "https://redirect.drivehost.example/redirect_onedrive_common",
                "googledrive" => "https://redirect.driveapp.example/redirect_google_drive",
                "aliyundriveopen" => "https://aliredirect.drivehost.example",
                "baidupan" => "https://baiduredirect.drivehost.example/redirect_baidupan",
                "xunlei" => "https://redirect.drivehost.example/redirect_xunlei",
                "123pan" => "https://redirect123pan.drivehost.example/redirect_pan123",
                "cloud115open" => "https://redirect.drivehost.example/redirect_115open",
                _ => ""
            };
        }
        
        /// <summary>
        /// Fire-and-forget: the returned task is discarded, so a failing JS call is not observed
        /// here.
        /// </summary>
        private void ReloadPage()
        {
            _ = JSRuntime.InvokeVoidAsync("location.reload");
        }
        
        
        /// <summary>
        /// Subscribing only on the first render attaches the handler once per component instance;
        /// Dispose removes it.
        /// </summary>
        protected override void OnAfterRender(bool firstRender)
        {
            if (firstRender)
            {
                // 监听浏览器前进后退导航事件（保持与原版兼容）
                Navigation.LocationChanged += OnLocationChanged;
            }
        }
        /// <summary>
        /// Runs on every navigation, including browser back and forward; callback tabs ignore it.
        /// </summary>
        private void OnLocationChanged(object? sender, Microsoft.AspNetCore.Components.Routing.LocationChangedEventArgs e)
        {
            // 跳过OAuth回调标签页的URL处理
            if (IsOAuthCallbackTab)
            {
                return;
            }
            
            // 浏览器前进后退时解析URL并切换页面
            var uri = new Uri(e.Location);
            var query = uri.Query;
            // Lower-cased so the root check below compares case-insensitively.
            var path = uri.AbsolutePath?.ToLower() ?? "/";
            
            // 只处理带参数的URL或根路径，避免与路由冲突
            if ((!string.IsNullOrEmpty(query) && (query.Contains("page=") || query.Contains("path=") || query.Contains("p="))) ||
                (path == "/" && string.IsNullOrEmpty(query)))
            {
                // InvokeAsync runs the update on the renderer's synchronization context. The task
                // is discarded, so failures are caught and logged inside instead of reaching the
                // event's caller.
                _ = InvokeAsync(async () => {
                    try {
                        await ViewService.ParseUrlAndUpdateViewAsync(e.Location);
                    } catch (Exception ex) {
                        Console.WriteLine($"[ERROR] App.razor: LocationChanged parse failed: {ex.Message}");
                    }
                });
            }
        }

        /// <summary>
        /// Removing a handler that was never added, as when the component is disposed before its
        /// first render, changes nothing; the catch swallows any other exception.
        /// </summary>
        public void Dispose()
        {
            // 清理事件监听器（保持与原版兼容）
            try {
                Navigation.LocationChanged -= OnLocationChanged;
            } catch { }
        }
    }
}
