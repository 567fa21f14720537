/*
 * Renders the about page by hand into a render tree and drives its actions: it shows product and
 * version details, checks for and installs updates, restarts the backend service and reloads the
 * browser. On initialization it reads the web UI version from the assembly, registers with the
 * push message service for update status events, loads runtime info and then queries the update
 * state; Dispose undoes that registration. BuildRenderTree picks one of three views from IsLoading
 * and HasError, and the update section branches further on IsCheckingUpdate, UpdateInfo and
 * CurrentUpdateStatus. Button handlers flip those flags, while pushed status events feed the
 * download and install progress until a success or failure phase ends the update. Small static
 * helpers emit elements, regions and raw icon markup, and they tag the elements they emit with the
 * ScopeId attribute.
 */
using CloudDriveSrv.Protos;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using CloudDriveModern.Services;
using CloudDriveModern.Resources;
using Microsoft.Extensions.Localization;
using System.Reflection;

namespace CloudDriveModern.Pages
{
    /// <summary>
    /// 关于页面 - 提供程序信息、更新检查和产品相关信息
    /// </summary>
    [Route("/about")]
    public class About : ComponentBase, IDisposable
    {
        /// <summary>
        /// Added as a valueless attribute to every element opened through OpenElement, RenderButton
        /// and RenderExternalLink, and written into each raw markup string, so elements built both
        /// ways carry the same attribute.
        /// </summary>
        private const string ScopeId = "b-qmuar7efhk";
        /// <summary>
        /// Serves both as the link target and as the visible text of the first external link.
        /// </summary>
        private const string WebsiteUrl = "https://www.product-site.example";
        /// <summary>
        /// Rendered as visible text, while the link itself prefixes it with mailto: and leaves out
        /// the target attribute.
        /// </summary>
        private const string ContactEmail = "support@product-site.example";
        private const string EulaUrl = "https://www.product-site.example/eula.html";

        /// <summary>
        /// The framework assigns injected services before OnInitializedAsync runs; the default!
        /// initializers only silence nullable warnings.
        /// </summary>
        [Inject]
        private PushMessageService PushMessageService { get; set; } = default!;
        [Inject] 
        private GlobalErrorService GlobalErrorService { get; set; } = default!;
        [Inject]
        private IJSRuntime JSRuntime { get; set; } = default!;
        [Inject]
        private ToastService ToastService { get; set; } = default!;
        [Inject]
        private RuntimeInfoService RuntimeInfoService { get; set; } = default!;
        [Inject]
        private CloudDriveService CloudDriveService { get; set; } = default!;
        [Inject]
        private IStringLocalizer<SharedResources> Localizer { get; set; } = default!;

        /// <summary>
        /// Null until LoadSystemInfo succeeds; RenderSystemInfo renders nothing while it is null.
        /// </summary>
        private RuntimeInfo RuntimeInfo { get; set; }
        /// <summary>
        /// Null before the first check finishes and after a failed check, which selects the
        /// unknown-status view in RenderUpdates.
        /// </summary>
        private UpdateResult UpdateInfo { get; set; }
        /// <summary>
        /// Written by OnUpdateStatusChanged from pushed events and read only while IsUpdating is
        /// true, when RenderUpdateAvailable shows the progress region.
        /// </summary>
        private UpdateStatus CurrentUpdateStatus { get; set; } // 当前更新状态
        /// <summary>
        /// Starts true so the first render, which can occur while OnInitializedAsync awaits, shows
        /// the loading view instead of empty sections.
        /// </summary>
        private bool IsLoading { get; set; } = true;
        private bool IsCheckingUpdate { get; set; } = false;
        /// <summary>
        /// Set by UpdateSystem and cleared by a cancelled confirm, a failed update call, or an
        /// UpdateSuccess or UpdateFailed push event; a successful UpdateSystemAsync call leaves it
        /// true.
        /// </summary>
        private bool IsUpdating { get; set; } = false;
        private bool IsRestarting { get; set; } = false;
        private bool IsShuttingDown { get; set; } = false;
        /// <summary>
        /// Set only by LoadSystemInfo; when true and not loading, the error view replaces all three
        /// sections.
        /// </summary>
        private bool HasError { get; set; } = false;
        private string ErrorMessage { get; set; } = "";
        private string WebUIVersion { get; set; } = "";
        /// <summary>
        /// True from the confirmed restart until the finally block of
        /// ShowRestartCountdownAndReconnect, and checked by the outer catch of RestartService to
        /// decide whether to alert.
        /// </summary>
        private bool IsServiceRestarting { get; set; } = false;

        /// <summary>
        /// 构建页面内容
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The page title goes through the PageTitle component, whose ChildContent fragment
            // writes the text from RuntimeInfoService.GetPageTitle with the localized About label.
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, RuntimeInfoService.GetPageTitle(Text("About")))));
            builder.CloseComponent();

            // Sequence numbers step by three after each OpenElement because that helper uses
            // sequence, sequence+1 and sequence+2 for the element, its class and the ScopeId
            // attribute; here 2 is followed by 5.
            OpenElement(builder, 2, "div", "about-page");
            // The header region appears in every state, so the restart and cache-clear buttons
            // stay reachable while loading or after an error.
            AddRegion(builder, 5, RenderHeader);
            // IsLoading is checked before HasError, so while Retry reloads, the spinner replaces
            // the error message.
            if (IsLoading)
            {
                AddRegion(builder, 6, RenderLoading);
            }
            else if (HasError)
            {
                AddRegion(builder, 7, RenderError);
            }
            else
            {
                OpenElement(builder, 8, "div", "about-content");
                // Each section gets its own sequence number because RenderSection wraps its
                // content in a region, whose inner numbers restart at zero.
                RenderSection(builder, 11, "fas fa-server", Text("SystemInformation"), RenderSystemInfo);
                RenderSection(builder, 12, "fas fa-rocket", Text("Updates"), RenderUpdates);
                RenderSection(builder, 13, "fas fa-external-link-alt", Text("ExternalLinks"), RenderExternalLinks);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        /// <summary>
        /// 页面头部：标题、操作按钮和说明
        /// </summary>
        private void RenderHeader(RenderTreeBuilder builder)
        {
            OpenElement(builder, 0, "div", "page-header");
            OpenElement(builder, 3, "div", "page-header-content");
            OpenElement(builder, 6, "div", "page-title");
            // Raw markup bypasses OpenElement, so ScopeId is interpolated into the tag by hand to
            // match the other elements.
            builder.AddMarkupContent(9, $"<img src=\"img/clouddrive.png\" alt=\"CloudDrive Logo\" class=\"logo\" width=\"60\" height=\"auto\" {ScopeId}> ");
            OpenElement(builder, 10, "h1");
            builder.AddContent(13, Text("CloudDrive2"));
            builder.CloseElement();
            builder.CloseElement();
            OpenElement(builder, 14, "div", "page-actions");
            // While IsRestarting is true the icon turns into a spinner and the button is disabled,
            // which stops a second restart from starting during the confirm dialog or the
            // countdown.
            RenderButton(builder, 17, "btn btn-warning", RestartService, IsRestarting ? "fas fa-spinner fa-spin" : "fas fa-redo", Text("RestartService"), disabled: IsRestarting, title: Text("RestartService"), spaceAfterIcon: false);
            RenderButton(builder, 18, "btn btn-danger", ClearCacheAndReload, "fas fa-sync-alt", Text("ClearCacheAndReload"), title: Text("ClearCacheAndReload"));
            builder.CloseElement();
            builder.CloseElement();
            OpenElement(builder, 19, "p", "page-description");
            builder.AddContent(22, Text("HeroSubtitle"));
            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderLoading(RenderTreeBuilder builder)
        {
            OpenElement(builder, 0, "div", "loading-container");
            builder.AddMarkupContent(3, $"<div class=\"loading-spinner\" {ScopeId}>{IconMarkup("fas fa-spinner fa-spin")}</div> ");
            OpenElement(builder, 4, "p");
            builder.AddContent(7, Text("LoadingSystemInfo"));
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// The Retry button calls LoadSystemInfo again, which resets HasError and ErrorMessage
        /// before fetching.
        /// </summary>
        private void RenderError(RenderTreeBuilder builder)
        {
            OpenElement(builder, 0, "div", "error-container");
            OpenElement(builder, 3, "div", "error-message");
            builder.AddMarkupContent(6, IconMarkup("fas fa-exclamation-triangle") + " ");
            OpenElement(builder, 7, "span");
            // ErrorMessage holds the exception text captured by LoadSystemInfo and is added as
            // text content, so it is encoded rather than parsed as markup.
            builder.AddContent(10, ErrorMessage);
            builder.CloseElement();
            builder.CloseElement();
            RenderButton(builder, 11, "btn btn-primary", LoadSystemInfo, "fas fa-sync-alt", Text("Retry"));
            builder.CloseElement();
        }

        /// <summary>
        /// Each row passes a RenderFragment built by Plain or Wrapped, which RenderInfoItem renders
        /// inside the value cell.
        /// </summary>
        private void RenderSystemInfo(RenderTreeBuilder builder)
        {
            if (RuntimeInfo == null)
            {
                return;
            }

            OpenElement(builder, 0, "div", "info-grid");
            RenderInfoItem(builder, 3, Text("ProductName"), "info-value", Plain(RuntimeInfo.ProductName));
            RenderInfoItem(builder, 4, Text("Version"), "info-value", Wrapped("span", "version-badge", RuntimeInfo.ProductVersion));
            RenderInfoItem(builder, 5, Text("WebUIVersion"), "info-value", Wrapped("span", "version-badge", WebUIVersion));
            RenderInfoItem(builder, 6, Text("CloudAPIVersion"), "info-value", Plain(RuntimeInfo.CloudAPIVersion));
            RenderInfoItem(builder, 7, Text("OperatingSystem"), "info-value", Plain(RuntimeInfo.OsInfo));
            builder.CloseElement();
        }

        /// <summary>
        /// Three states: a spinner while a check runs, a result view when UpdateInfo is set, and an
        /// unknown-status view with a check button when UpdateInfo is null.
        /// </summary>
        private void RenderUpdates(RenderTreeBuilder builder)
        {
            if (IsCheckingUpdate)
            {
                OpenElement(builder, 0, "div", "update-checking");
                builder.AddMarkupContent(3, IconMarkup("fas fa-spinner fa-spin") + " ");
                OpenElement(builder, 4, "span");
                builder.AddContent(7, Text("CheckingForUpdates"));
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (UpdateInfo != null)
            {
                if (UpdateInfo.HasUpdate)
                {
                    // The available view sits in a region, so its inner numbering starting at zero
                    // stays apart from the sequences 20 and onward used by the up-to-date branch.
                    AddRegion(builder, 10, RenderUpdateAvailable);
                }
                else
                {
                    OpenElement(builder, 20, "div", "update-current");
                    OpenElement(builder, 23, "div", "update-status");
                    builder.AddMarkupContent(26, IconMarkup("fas fa-check-circle text-success") + " ");
                    OpenElement(builder, 27, "span");
                    builder.AddContent(30, Text("SystemUpToDate"));
                    builder.CloseElement();
                    builder.CloseElement();
                    OpenElement(builder, 31, "div", "update-actions");
                    RenderButton(builder, 34, "btn btn-secondary", CheckForUpdates, "fas fa-sync-alt", Text("CheckForUpdates"));
                    RenderButton(builder, 35, "btn btn-secondary", OpenVersionHistory, "fas fa-history", Text("VersionHistory"));
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            else
            {
                OpenElement(builder, 40, "div", "update-unknown");
                OpenElement(builder, 43, "p");
                builder.AddContent(46, Text("UpdateStatusUnknown"));
                builder.CloseElement();
                OpenElement(builder, 47, "div", "update-actions");
                RenderButton(builder, 50, "btn btn-primary", CheckForUpdates, "fas fa-search", Text("CheckForUpdates"));
                RenderButton(builder, 51, "btn btn-secondary", OpenVersionHistory, "fas fa-history", Text("VersionHistory"));
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        /// <summary>
        /// Lists the new version and, only when non-empty, its description, followed by the update,
        /// check-again and history buttons.
        /// </summary>
        private void RenderUpdateAvailable(RenderTreeBuilder builder)
        {
            OpenElement(builder, 0, "div", "update-available");
            OpenElement(builder, 3, "div", "update-status");
            builder.AddMarkupContent(6, IconMarkup("fas fa-download text-success") + " ");
            OpenElement(builder, 7, "span");
            builder.AddContent(10, Text("UpdateAvailable"));
            builder.CloseElement();
            builder.CloseElement();

            OpenElement(builder, 11, "div", "update-details");
            RenderInfoItem(builder, 14, Text("NewVersion"), "info-value", Wrapped("span", "version-badge new", UpdateInfo.NewVersion));
            if (!string.IsNullOrEmpty(UpdateInfo.Description))
            {
                // Passing null as the class makes OpenElement skip the class attribute, so the pre
                // element carries only ScopeId; pre keeps the description's line breaks.
                RenderInfoItem(builder, 15, Text("Description"), "info-value description-text", Wrapped("pre", null, UpdateInfo.Description));
            }
            builder.CloseElement();

            OpenElement(builder, 16, "div", "update-actions");
            // Disabled while IsUpdating; the icon has no trailing space because spaceAfterIcon is
            // false.
            RenderButton(builder, 19, "btn btn-primary", UpdateSystem, IsUpdating ? "fas fa-spinner fa-spin" : "fas fa-download", Text("UpdateNow"), disabled: IsUpdating, spaceAfterIcon: false);
            RenderButton(builder, 20, "btn btn-secondary", CheckForUpdates, "fas fa-sync-alt", Text("CheckAgain"), disabled: IsUpdating);
            RenderButton(builder, 21, "btn btn-secondary", OpenVersionHistory, "fas fa-history", Text("VersionHistory"));
            builder.CloseElement();

            // Progress appears only after UpdateSystem has set IsUpdating and at least one push
            // event has arrived; a success or failure event clears IsUpdating and the region
            // disappears.
            if (CurrentUpdateStatus != null && IsUpdating)
            {
                AddRegion(builder, 22, RenderUpdateProgress);
            }
            builder.CloseElement();
        }

        private void RenderUpdateProgress(RenderTreeBuilder builder)
        {
            var status = CurrentUpdateStatus;

            OpenElement(builder, 0, "div", "update-progress-section");
            OpenElement(builder, 3, "div", "update-status-header");
            builder.AddMarkupContent(6, IconMarkup("fas fa-download") + " ");
            OpenElement(builder, 7, "span", "update-phase-text");
            builder.AddContent(10, GetUpdatePhaseText(status.UpdatePhase));
            builder.CloseElement();
            builder.CloseElement();

            // The bar is drawn only for the Downloading phase with a known non-zero total, which
            // also keeps GetDownloadPercentage away from a division by zero.
            if (status.UpdatePhase == UpdateStatus.Types.UpdatePhase.Downloading && status.HasTotalBytes && status.TotalBytes > 0)
            {
                // For example 512 KB downloaded of 2048 KB gives 25, used both as the percentage
                // label and as the CSS width of the bar.
                var percentage = GetDownloadPercentage();

                OpenElement(builder, 11, "div", "download-progress");
                OpenElement(builder, 14, "div", "progress-info");
                OpenElement(builder, 17, "span", "progress-text");
                builder.AddContent(20, GetDownloadProgressText());
                builder.CloseElement();
                OpenElement(builder, 21, "span", "progress-percentage");
                builder.AddContent(24, $"{percentage}%");
                builder.CloseElement();
                builder.CloseElement();

                OpenElement(builder, 25, "div", "progress-bar-container");
                OpenElement(builder, 28, "div", "progress-bar");
                builder.AddAttribute(31, "style", $"width: {percentage}%");
                builder.CloseElement();
                builder.CloseElement();

                OpenElement(builder, 32, "div", "progress-details");
                OpenElement(builder, 35, "span");
                builder.AddContent(38, $"{FormatBytes(status.DownloadedBytes)} / {FormatBytes(status.TotalBytes)}");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (status.UpdatePhase == UpdateStatus.Types.UpdatePhase.Updating)
            {
                OpenElement(builder, 40, "div", "update-installing");
                builder.AddMarkupContent(43, $"<div class=\"installing-spinner\" {ScopeId}>{IconMarkup("fas fa-cog fa-spin")}</div> ");
                OpenElement(builder, 44, "p");
                builder.AddContent(47, Text("InstallingUpdate"));
                builder.CloseElement();
                builder.CloseElement();
            }

            // A message from the pushed status is shown in any phase when it is present.
            if (!string.IsNullOrEmpty(status.Message))
            {
                OpenElement(builder, 50, "div", "update-message");
                OpenElement(builder, 53, "span");
                builder.AddContent(56, status.Message);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        /// <summary>
        /// The mail link passes null as target so RenderExternalLink leaves out the target
        /// attribute; the web links open in a new tab via _blank.
        /// </summary>
        private void RenderExternalLinks(RenderTreeBuilder builder)
        {
            OpenElement(builder, 0, "div", "external-links");
            RenderExternalLink(builder, 3, WebsiteUrl, "_blank", "fas fa-globe", Text("OfficialWebsite"), WebsiteUrl);
            RenderExternalLink(builder, 4, "mailto:" + ContactEmail, null, "fas fa-envelope", Text("ContactUs"), ContactEmail);
            RenderExternalLink(builder, 5, EulaUrl, "_blank", "fas fa-file-contract", Text("EULA"), EulaUrl);
            builder.CloseElement();
        }

        /// <summary>
        /// Wrapped in a region opened at the caller's sequence, so every link can reuse the same
        /// fixed inner numbers.
        /// </summary>
        private static void RenderExternalLink(RenderTreeBuilder builder, int sequence, string href, string? target, string icon, string title, string url)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "a");
            builder.AddAttribute(1, "href", href);
            if (target != null)
            {
                builder.AddAttribute(2, "target", target);
            }
            builder.AddAttribute(3, "class", "external-link");
            // AddAttribute with only a name adds the attribute by name alone, matching what
            // OpenElement does for the other elements.
            builder.AddAttribute(4, ScopeId);
            builder.AddMarkupContent(5, IconMarkup(icon) + " ");
            // The nested div elements go through OpenElement, so they use inner sequences 6, 9 and
            // 13 with the usual gaps of three.
            OpenElement(builder, 6, "div", "link-info");
            OpenElement(builder, 9, "div", "link-title");
            builder.AddContent(12, title);
            builder.CloseElement();
            OpenElement(builder, 13, "div", "link-url");
            builder.AddContent(16, url);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Builds a section whose header holds the icon and an h2 title, then renders the given
        /// fragment inside section-content; the fragment runs during rendering, so it reads the
        /// component's current state.
        /// </summary>
        private static void RenderSection(RenderTreeBuilder builder, int sequence, string icon, string title, RenderFragment content)
        {
            builder.OpenRegion(sequence);
            OpenElement(builder, 0, "div", "info-section");
            OpenElement(builder, 3, "div", "section-header");
            OpenElement(builder, 6, "div", "section-title");
            builder.AddMarkupContent(9, IconMarkup(icon) + " ");
            OpenElement(builder, 10, "h2");
            builder.AddContent(13, title);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            OpenElement(builder, 14, "div", "section-content");
            builder.AddContent(17, content);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Emits a label and value pair; valueClass lets callers add classes such as
        /// description-text to the value cell.
        /// </summary>
        private static void RenderInfoItem(RenderTreeBuilder builder, int sequence, string label, string valueClass, RenderFragment value)
        {
            builder.OpenRegion(sequence);
            OpenElement(builder, 0, "div", "info-item");
            OpenElement(builder, 3, "div", "info-label");
            builder.AddContent(6, label);
            builder.CloseElement();
            OpenElement(builder, 7, "div", valueClass);
            builder.AddContent(10, value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// The callback is created with this component as receiver, so the component re-renders
        /// when the handler yields and again when it completes; that is how flags set at the top of
        /// a handler, like IsUpdating, reach the screen while a confirm dialog is open.
        /// </summary>
        private void RenderButton(RenderTreeBuilder builder, int sequence, string cssClass, Func<Task> onClick, string icon, string text, bool? disabled = null, string? title = null, bool spaceAfterIcon = true)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "class", cssClass);
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            // Buttons called without a disabled argument get no disabled attribute frame at all.
            if (disabled.HasValue)
            {
                builder.AddAttribute(3, "disabled", disabled.Value);
            }
            if (title != null)
            {
                builder.AddAttribute(4, "title", title);
            }
            builder.AddAttribute(5, ScopeId);
            builder.AddMarkupContent(6, IconMarkup(icon) + (spaceAfterIcon ? " " : ""));
            builder.AddContent(7, text);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Uses three consecutive sequence numbers, so callers leave a gap of three after each
        /// call; the class slot is skipped when cssClass is null, but its number stays reserved.
        /// </summary>
        private static void OpenElement(RenderTreeBuilder builder, int sequence, string name, string? cssClass = null)
        {
            builder.OpenElement(sequence, name);
            if (cssClass != null)
            {
                builder.AddAttribute(sequence + 1, "class", cssClass);
            }
            builder.AddAttribute(sequence + 2, ScopeId);
        }

        /// <summary>
        /// Opening a region gives the fragment its own sequence-number space, so fragments such as
        /// RenderHeader can start their numbering at zero.
        /// </summary>
        private static void AddRegion(RenderTreeBuilder builder, int sequence, RenderFragment fragment)
        {
            builder.OpenRegion(sequence);
            fragment(builder);
            builder.CloseRegion();
        }

        /// <summary>
        /// Plain and Wrapped capture the text and return fragments that RenderInfoItem renders
        /// later; Wrapped opens its element at sequence 0 and so adds its content at 3.
        /// </summary>
        private static RenderFragment Plain(string text) => inner => inner.AddContent(0, text);

        private static RenderFragment Wrapped(string element, string? cssClass, string text) => inner =>
        {
            OpenElement(inner, 0, element, cssClass);
            inner.AddContent(3, text);
            inner.CloseElement();
        };

        /// <summary>
        /// The class string is inserted as is into raw HTML; every caller here passes a constant
        /// class list.
        /// </summary>
        private static string IconMarkup(string cssClass) => $"<i class=\"{cssClass}\" {ScopeId}></i>";

        /// <summary>
        /// Looks up the key through the injected localizer for the shared resources and converts
        /// the result to a string.
        /// </summary>
        private string Text(string key) => Localizer[key];

        /// <summary>
        /// 清除缓存并刷新页面
        /// </summary>
        private async Task ClearCacheAndReload()
        {
            // 静默调用JavaScript替换缓存刷新逻辑
            await JSRuntime.InvokeVoidAsync("blazorClearCacheAndReload");
        }

        /// <summary>
        /// The first render happens at the first incomplete await here, so the loading view shows
        /// while runtime info is fetched.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            var assembly = typeof(About).Assembly;
            var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // Falls back from the informational version attribute to the assembly version, and to
            // the localized Unknown text if neither exists.
            WebUIVersion = version ?? assembly.GetName().Version?.ToString() ?? Localizer["Unknown"];
            
            // 标记About页面为活跃状态
            PushMessageService.IsAboutPageActive = true;
            
            // 订阅更新状态变化事件
            PushMessageService.UpdateStatusChanged += OnUpdateStatusChanged;
            
            // Runtime info loads before the update check, and a load failure does not stop the
            // check because LoadSystemInfo catches its own exceptions.
            await LoadSystemInfo();
            
            // 页面加载时自动检查更新状态
            await HasUpdate();
        }
        
        /// <summary>
        /// Clears the active flag and detaches the handler; without the unsubscribe, the push
        /// service would keep calling into this component after it leaves the page.
        /// </summary>
        public void Dispose()
        {
            // 清除About页面活跃状态
            PushMessageService.IsAboutPageActive = false;
            
            // 取消事件订阅
            PushMessageService.UpdateStatusChanged -= OnUpdateStatusChanged;
        }
        
        /// <summary>
        /// 处理更新状态变化事件
        /// </summary>
        private void OnUpdateStatusChanged(object? sender, UpdateStatusEventArgs e)
        {
            try
            {
                // Stored before any render request, so the queued StateHasChanged sees the new
                // status.
                CurrentUpdateStatus = e.UpdateStatus;
                
                // 检查当前页面是否在About页面
                if (IsOnAboutPage())
                {
                    // 当前页面就是About页面，直接显示进度更新
                    InvokeAsync(() => StateHasChanged());
                    
                    // 处理特殊状态
                    switch (CurrentUpdateStatus.UpdatePhase)
                    {
                        case UpdateStatus.Types.UpdatePhase.UpdateSuccess:
                            // On success IsUpdating is cleared, an alert is shown, and after 2
                            // seconds the page reloads; all of it is queued through InvokeAsync
                            // and not awaited by this handler.
                            InvokeAsync(async () =>
                            {
                                IsUpdating = false;
                                // 静默调用JavaScript确认弹窗
                                await JSRuntime.InvokeVoidAsync("alert", Localizer["UpdateSuccessMessage"].ToString());
                                await Task.Delay(2000);
                                // 静默调用JavaScript刷新页面
                                await JSRuntime.InvokeVoidAsync("location.reload");
                            });
                            break;
                        // On failure IsUpdating is cleared and the component re-renders, which
                        // removes the progress region and enables the Update now button again.
                        case UpdateStatus.Types.UpdatePhase.UpdateFailed:
                            InvokeAsync(() =>
                            {
                                IsUpdating = false;
                                StateHasChanged();
                            });
                            break;
                    }
                }
                else
                {
                    // 当前不在About页面，不显示进度更新
                    Console.WriteLine($"[WARNING] About: Received update status but not on About page - this should not happen");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are written to the console and not rethrown, so they do not propagate
                // back into the code that raised the event.
                Console.WriteLine($"[ERROR] About: Error handling update status change: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 检查当前页面是否在About页面
        /// </summary>
        private bool IsOnAboutPage()
        {
            // 简化判断：如果当前组件接收到更新状态更新，就说明在About页面
            return true;
        }

        /// <summary>
        /// 获取更新状态文本
        /// </summary>
        private string GetUpdatePhaseText(UpdateStatus.Types.UpdatePhase phase)
        {
            // Any phase outside the five listed, such as a default value, maps to the generic
            // UpdateInProgress text.
            return phase switch
            {
                UpdateStatus.Types.UpdatePhase.Downloading => Localizer["DownloadingUpdate"],
                UpdateStatus.Types.UpdatePhase.Updating => Localizer["InstallingUpdate"],
                UpdateStatus.Types.UpdatePhase.ReadyToUpdate => Localizer["ReadyToUpdate"],
                UpdateStatus.Types.UpdatePhase.UpdateSuccess => Localizer["UpdateSuccess"],
                UpdateStatus.Types.UpdatePhase.UpdateFailed => Localizer["UpdateFailed"],
                _ => Localizer["UpdateInProgress"]
            };
        }

        /// <summary>
        /// 获取下载进度文本
        /// </summary>
        private string GetDownloadProgressText()
        {
            // Returns an empty string when either byte count is absent, so partial statuses show
            // no text.
            if (CurrentUpdateStatus == null || !CurrentUpdateStatus.HasDownloadedBytes || !CurrentUpdateStatus.HasTotalBytes)
            {
                return "";
            }
            
            var downloadedBytesStr = FormatBytes(CurrentUpdateStatus.DownloadedBytes);
            var totalBytesStr = FormatBytes(CurrentUpdateStatus.TotalBytes);
            return $"{downloadedBytesStr} / {totalBytesStr}";
        }

        /// <summary>
        /// 获取下载进度百分比
        /// </summary>
        private int GetDownloadPercentage()
        {
            // Returns 0 for a missing or zero total; otherwise the product is divided with
            // truncation, so 999 of 1000 bytes gives 99, not 100.
            if (CurrentUpdateStatus == null || !CurrentUpdateStatus.HasTotalBytes || CurrentUpdateStatus.TotalBytes == 0)
            {
                return 0;
            }
            
            return (int)(CurrentUpdateStatus.DownloadedBytes * 100 / CurrentUpdateStatus.TotalBytes);
        }

        /// <summary>
        /// 格式化字节数显示
        /// </summary>
        private string FormatBytes(ulong bytes)
        {
            string[] suffix = { "B", "KB", "MB", "GB", "TB" };
            int i = 0;
            double dblSByte = bytes;
            
            // Divides by 1024 until the value is under 1024 or the TB suffix is reached; for
            // example, 1536 gives 1.5 KB, and values beyond the TB range stay in TB with a number
            // above 1024.
            for (; dblSByte >= 1024 && i < suffix.Length - 1; i++)
            {
                dblSByte /= 1024.0;
            }
            
            // The 0.## format drops trailing zeros and keeps at most two decimals, so 1048576
            // prints as 1 MB.
            return $"{dblSByte:0.##} {suffix[i]}";
        }

        /// <summary>
        /// Serves both the first load and the Retry button; errors go into HasError and
        /// ErrorMessage for RenderError instead of leaving the method.
        /// </summary>
        private async Task LoadSystemInfo()
        {
            try
            {
                IsLoading = true;
                HasError = false;
                ErrorMessage = "";

                // 获取运行时信息
                RuntimeInfo = await CloudDriveService.GetRuntimeInfoAsync();
            }
            catch (Exception ex)
            {
                HasError = true;
                ErrorMessage = ex.Message;
            }
            finally
            {
                // Cleared in finally so the page leaves the spinner whether the call succeeded or
                // failed.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Queries the update state on page load through HasUpdateAsync; a failure leaves
        /// UpdateInfo null, which shows the unknown-status view.
        /// </summary>
        private async Task HasUpdate()
        {
            try
            {
                IsCheckingUpdate = true;
                UpdateInfo = await CloudDriveService.HasUpdateAsync();
            }
            catch (Exception)
            {
                // 静默失败，不显示错误信息
                UpdateInfo = null;
            }
            finally
            {
                IsCheckingUpdate = false;
            }
        }

        /// <summary>
        /// Bound to the check and check-again buttons; it calls CheckUpdateAsync instead of
        /// HasUpdateAsync and handles failures the same way.
        /// </summary>
        private async Task CheckForUpdates()
        {
            try
            {
                IsCheckingUpdate = true;
                UpdateInfo = await CloudDriveService.CheckUpdateAsync();
            }
            catch (Exception)
            {
                // 静默失败，不显示错误信息
                UpdateInfo = null;
            }
            finally
            {
                IsCheckingUpdate = false;
            }
        }

        private async Task UpdateSystem()
        {
            // Returns at once unless the last result reports an available update, which also
            // covers a null UpdateInfo.
            if (UpdateInfo?.HasUpdate != true) 
                return;

            try
            {
                // Set before the confirm dialog so the button is disabled and shows a spinner
                // while the dialog is open.
                IsUpdating = true;
                
                // 确认更新
                var confirmText = Localizer["ConfirmSystemUpdate"].ToString();
                var confirm = await JSRuntime.InvokeAsync<bool>("confirm", confirmText);
                if (!confirm)
                {
                    IsUpdating = false;
                    return;
                }

                // After a successful call IsUpdating stays true; OnUpdateStatusChanged clears it
                // later, when the UpdateSuccess or UpdateFailed phase arrives.
                await CloudDriveService.UpdateSystemAsync();
            }
            catch (Exception ex)
            {
                IsUpdating = false;
                var errorText = Localizer["UpdateError"].ToString();
                // 静默调用JavaScript确认弹窗
                await JSRuntime.InvokeVoidAsync("alert", $"{errorText}: {ex.Message}");
            }
        }

        /// <summary>
        /// Opens the version history page in a new browser tab through the window.open function.
        /// </summary>
        private async Task OpenVersionHistory()
        {
            // 静默调用JavaScript打开链接
            await JSRuntime.InvokeVoidAsync("open", "https://www.product-site.example/download.html", "_blank");
        }

        /// <summary>
        /// Flow: confirm, suppress global error dialogs, request the restart, then count down and
        /// poll until the service answers, and finally reload the page.
        /// </summary>
        private async Task RestartService()
        {
            try
            {
                IsRestarting = true;

                // 确认重启
                var confirmText = Localizer["ConfirmRestartService"].ToString();
                var confirm = await JSRuntime.InvokeAsync<bool>("confirm", confirmText);
                if (!confirm)
                {
                    IsRestarting = false;
                    return;
                }

                // 设置重启状态，禁用错误弹框
                IsServiceRestarting = true;
                // 禁用全局错误弹框
                GlobalErrorService.SuppressErrorDialogs = true;

                // Any exception from the restart request is logged and ignored, so the countdown
                // always starts once the user has confirmed.
                try
                {
                    await CloudDriveService.RestartServiceAsync();
                }
                catch (Exception ex)
                {
                    // 静默处理所有异常，因为服务正在重启
                    // 这些异常是预期的，不需要显示给用户
                    Console.WriteLine($"Expected restart exception: {ex.Message}");
                }

                // 服务重启后，开始倒计时然后重连
                await ShowRestartCountdownAndReconnect();
            }
            catch (Exception ex)
            {
                // 只在非重启情况下显示错误
                if (!IsServiceRestarting)
                {
                    // Reached only when IsServiceRestarting is false, for example when the confirm
                    // call itself throws.
                    var errorText = Localizer["RestartServiceError"].ToString();
                    // 静默调用JavaScript确认弹窗
                    await JSRuntime.InvokeVoidAsync("alert", $"{errorText}: {ex.Message}");
                }
            }
            finally
            {
                // Always clears the flag, which enables the restart button again and restores its
                // normal icon.
                IsRestarting = false;
            }
        }

        /// <summary>
        /// Asks for confirmation, requests the shutdown and alerts success; any error, including
        /// one from the shutdown call, is shown as an alert with the exception message.
        /// </summary>
        private async Task ShutdownService()
        {
            try
            {
                IsShuttingDown = true;

                // 确认关闭
                var confirmText = Localizer["ConfirmShutdownService"].ToString();
                var confirm = await JSRuntime.InvokeAsync<bool>("confirm", confirmText);
                if (!confirm)
                {
                    IsShuttingDown = false;
                    return;
                }

                await CloudDriveService.ShutdownServiceAsync();

                // 静默调用JavaScript确认弹窗
                await JSRuntime.InvokeVoidAsync("alert", Localizer["ServiceShutdownSuccess"].ToString());
            }
            catch (Exception ex)
            {
                var errorText = Localizer["ShutdownServiceError"].ToString();
                // 静默调用JavaScript确认弹窗
                await JSRuntime.InvokeVoidAsync("alert", $"{errorText}: {ex.Message}");
            }
            finally
            {
                IsShuttingDown = false;
            }
        }

        /// <summary>
        /// 显示倒计时通知并刷新页面
        /// </summary>
        private async Task ShowCountdownToastAndReload(string message)
        {
            // Shows ten toasts, one per second, counting from 10 down to 1, each with a duration
            // argument of 5000, then clears the cache and reloads.
            for (int i = 10; i >= 1; i--)
            {
                var countdownMessage = $"{message} {Localizer["ReloadingIn"]} {i}s...";
                ToastService.ShowInfo(countdownMessage.ToString(), 5000);
                await Task.Delay(1000);
            }
            
            // 倒计时结束，使用增强的清除缓存刷新
            await JSRuntime.InvokeVoidAsync("blazorClearCacheAndReload");
        }

        /// <summary>
        /// 显示倒计时，然后静默尝试重连服务
        /// </summary>
        private async Task ShowRestartCountdownAndReconnect()
        {
            // One progress toast is created and then updated in place by its id through the
            // countdown, the reconnect attempts and the final success or error state.
            try
            {
                // 使用进度条Toast显示重启倒计时
                var countdownToastId = ToastService.ShowProgress(Localizer["RestartingService"], "info");
                
                // 倒计时
                for (int i = 10; i >= 1; i--)
                {
                    // Removes each lowercase s from the localized ReloadingIn text before
                    // appending the seconds with their own s.
                    var message = $"{Localizer["RestartingService"]} - {Localizer["ReloadingIn"].ToString().Replace("s", "")} {i}s...";
                    // Progress runs on a 15-step scale: i = 10 gives 33 and i = 1 gives 93, and
                    // the connecting step then sets it to 100.
                    var progress = (int)(((15 - i) * 100.0) / 15);
                    ToastService.UpdateProgress(countdownToastId, progress, message);
                    await Task.Delay(1000);
                }
                
                // 更新为重连状态
                ToastService.UpdateProgress(countdownToastId, 100, Localizer["Connecting"].ToString());
                
                // 倒计时结束后尝试重连，最多重试10次，每次间隔2秒
                var reconnected = await TryReconnectToService(countdownToastId);
                // The page reloads through blazorClearCacheAndReload whether or not the reconnect
                // worked; success waits 1 second first and failure waits 2 seconds.
                if (reconnected)
                {
                    // 重连成功，完成进度条并刷新页面
                    ToastService.CompleteProgress(countdownToastId, Localizer["Success"].ToString(), "success");
                    await Task.Delay(1000); // 让用户看到成功消息
                    await JSRuntime.InvokeVoidAsync("blazorClearCacheAndReload");
                }
                else
                {
                    // 重连失败，完成进度条但仍然刷新页面
                    ToastService.CompleteProgress(countdownToastId, Localizer["Error"].ToString(), "error");
                    await Task.Delay(2000);
                    await JSRuntime.InvokeVoidAsync("blazorClearCacheAndReload");
                }
            }
            finally
            {
                // 重连完成后恢复错误弹框
                IsServiceRestarting = false;
                // The finally block restores error dialogs even when the countdown, the reconnect
                // or the reload throws.
                GlobalErrorService.SuppressErrorDialogs = false;
            }
        }

        /// <summary>
        /// 尝试重连服务，最多重试10次，每次间隔2秒
        /// </summary>
        /// <param name="progressToastId">进度条Toast ID</param>
        /// <returns>重连是否成功</returns>
        private async Task<bool> TryReconnectToService(string? progressToastId = null)
        {
            // With 10 attempts and 2 second pauses only between attempts, polling waits up to 18
            // seconds plus the time each call takes.
            const int maxRetries = 10;
            const int retryDelay = 2000; // 2秒间隔
            
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    // 静默显示重连尝试次数
                    if (!string.IsNullOrEmpty(progressToastId))
                    {
                        // Shows the attempt count, for example (3/10), only when a toast id was
                        // passed.
                        var connectingMessage = $"{Localizer["Connecting"]} ({attempt}/{maxRetries})";
                        ToastService.UpdateProgress(progressToastId, 100, connectingMessage);
                    }
                    
                    // 静默尝试调用服务，如果成功说明服务已恢复
                    var result = await CloudDriveService.GetRuntimeInfoAsync();
                    // The first non-null runtime info counts as the service being back and ends
                    // the loop.
                    if (result != null)
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    // 记录失败原因，便于调试
                    Console.WriteLine($"Reconnection attempt {attempt} failed: {ex.Message}");
                }
                
                // 如果不是最后一次尝试，等待2秒后继续（静默等待）
                if (attempt < maxRetries)
                {
                    await Task.Delay(retryDelay);
                }
            }
            
            // 所有重试都失败了
            return false;
        }
    }
}
