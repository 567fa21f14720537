/*
 * Adds a cloud drive account through an OAuth authorization code flow that is split across two
 * browser tabs. StartOAuth keeps a random check value in localStorage as oauth_state. It builds
 * the provider's authorize address, whose state holds the current page address plus that value,
 * registers a script listener holding a .NET reference to this component, and opens the address in
 * a new tab. In that callback tab, OnInitializedAsync restores a backend JWT and refuses a state
 * that does not match. It then reads window.oauthCallbackData and hands the tokens to
 * HandleOAuthCallbackInNewTab, which logs in through CloudDriveService and replaces the page with
 * a result screen. CloudType selects the provider in every lookup table.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using CloudDriveModern.Resources;
using CloudDriveModern.Services;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using System.Security.Cryptography;
using System.Web;

namespace CloudDriveModern.Shared
{
    /// <summary>
    /// Renders through BuildRenderTree and implements IDisposable. When the component leaves the
    /// page, the .NET reference handed to script is released and the script side is asked to clear
    /// its OAuth storage.
    /// </summary>
    public class OAuthLogin : ComponentBase, IDisposable
    {
        /// <summary>
        /// The framework sets these injected services before OnInitializedAsync runs; the null!
        /// initialisers only silence nullable warnings until then.
        /// </summary>
        [Inject] private IStringLocalizer<SharedResources> Localizer { get; set; } = null!;
        [Inject] private CloudDriveService CloudDriveService { get; set; } = null!;
        [Inject] private NavigationManager NavigationManager { get; set; } = null!;
        [Inject] private IJSRuntime JSRuntime { get; set; } = null!;

        [Parameter] public EventCallback OnSuccess { get; set; }
        [Parameter] public EventCallback OnError { get; set; }
        /// <summary>
        /// OnErrorMessage receives the same text that is stored in ErrorMessage, raised from
        /// StartOAuth, HandleOAuthCallback and HandleOAuthError.
        /// </summary>
        [Parameter] public EventCallback<string> OnErrorMessage { get; set; }
        /// <summary>
        /// CloudType is the key for every switch below: authorize address, expected callback type,
        /// login call and display name. A value none of them knows gives an empty authorize address
        /// in StartOAuth and a NotSupportedException in CallCloudStorageAPI.
        /// </summary>
        [Parameter] public string CloudType { get; set; } = "";
        /// <summary>
        /// ClientId and RedirectUri are only checked for emptiness in StartOAuth and are then
        /// placed into the authorize address; RedirectUri goes through Uri.EscapeDataString first.
        /// </summary>
        [Parameter] public string ClientId { get; set; } = "";
        [Parameter] public string RedirectUri { get; set; } = "";

        /// <summary>
        /// A non-empty ErrorMessage switches the rendered view to the error panel with a Retry
        /// button, unless IsProcessing is also set, because the processing view is tested first.
        /// </summary>
        private string ErrorMessage = "";
        /// <summary>
        /// StartOAuth and HandleOAuthCallback raise IsProcessing at their start and lower it in
        /// their finally blocks, so the spinner shows while either is awaiting and is cleared on
        /// every exit path.
        /// </summary>
        private bool IsProcessing = false;
        /// <summary>
        /// Stays null until OnInitializedAsync creates it. StartOAuth passes it to
        /// setupOAuthListener so script can call the JSInvokable methods on this instance, and
        /// Dispose releases it.
        /// </summary>
        private DotNetObjectReference<OAuthLogin>? objRef;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed per source position so the renderer can match elements
            // between renders. Each branch uses its own range (3 to 9, 10 to 22, 23 to 39), so a
            // new element must take a number not used elsewhere in this method.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "oauth-login-container");
            builder.AddAttribute(2, "b-lobe4ig8pu");
            // Three mutually exclusive views: a spinner while processing, the error text with
            // Retry when ErrorMessage is set, and otherwise the authorize button.
            if (IsProcessing)
            {
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "oauth-processing");
                builder.AddAttribute(5, "b-lobe4ig8pu");
                builder.AddMarkupContent(6, "<div class=\"loading-spinner\" b-lobe4ig8pu></div>\n            ");
                builder.OpenElement(7, "p");
                builder.AddAttribute(8, "b-lobe4ig8pu");
                builder.AddContent(9, (string)Localizer["ProcessingOAuth"]);
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (!string.IsNullOrEmpty(ErrorMessage))
            {
                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "oauth-error");
                builder.AddAttribute(12, "b-lobe4ig8pu");
                builder.AddMarkupContent(13, "<i class=\"fas fa-exclamation-triangle\" b-lobe4ig8pu></i>\n            ");
                builder.OpenElement(14, "p");
                builder.AddAttribute(15, "b-lobe4ig8pu");
                builder.AddContent(16, ErrorMessage);
                builder.CloseElement();
                builder.AddMarkupContent(17, "\n            ");
                builder.OpenElement(18, "button");
                builder.AddAttribute(19, "class", "btn btn-outline");
                // Retry clears the message and runs StartOAuth again, which creates a fresh
                // oauth_state value.
                builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RetryOAuth));
                builder.AddAttribute(21, "b-lobe4ig8pu");
                builder.AddContent(22, (string)Localizer["Retry"]);
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "class", "oauth-ready");
                builder.AddAttribute(25, "b-lobe4ig8pu");
                builder.OpenElement(26, "button");
                builder.AddAttribute(27, "class", "btn btn-primary oauth-button");
                builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartOAuth));
                builder.AddAttribute(29, "disabled", IsProcessing);
                builder.AddAttribute(30, "b-lobe4ig8pu");
                builder.AddMarkupContent(31, "<i class=\"fas fa-external-link-alt\" b-lobe4ig8pu></i>\n                ");
                builder.AddContent(32, (string)Localizer["AuthorizeWith"]);
                builder.AddContent(33, " ");
                // For a type GetCloudDisplayName does not know, the raw CloudType string is shown
                // after the localized prefix.
                builder.AddContent(34, GetCloudDisplayName(CloudType));
                builder.CloseElement();
                builder.AddMarkupContent(35, "\n            ");
                builder.OpenElement(36, "small");
                builder.AddAttribute(37, "class", "oauth-help");
                builder.AddAttribute(38, "b-lobe4ig8pu");
                builder.AddContent(39, (string)Localizer["OAuthHelp"]);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Every instance runs this, but only a tab flagged as an OAuth callback does more than
        /// create objRef. In a third-party login flow the callback is left alone here, so this
        /// component stays idle in that tab.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // Created before any await so that StartOAuth can hand it to script in a normal,
            // non-callback tab.
            objRef = DotNetObjectReference.Create(this);
            // Check if this is an OAuth callback tab
            bool isOAuthCallbackTab = await JSRuntime.InvokeAsync<bool>("eval", "window.isOAuthCallbackTab || false");
            // The || false in each script turns an undefined window flag into false, so the bool
            // conversion always gets a value.
            bool isThirdPartyLoginFlow = await JSRuntime.InvokeAsync<bool>("eval", "window.isThirdPartyLoginFlow || false");

            Console.WriteLine($"[DEBUG] OAuthLogin.OnInitializedAsync: isOAuthCallbackTab={isOAuthCallbackTab}, isThirdPartyLoginFlow={isThirdPartyLoginFlow}");

            // Only a callback tab outside the third-party flow goes on; in every other tab
            // initialisation ends here.
            if (isOAuthCallbackTab && !isThirdPartyLoginFlow)
            {
                try
                {
                    var sessionKeys = await JSRuntime.InvokeAsync<string[]>("eval", "Object.keys(sessionStorage)");
                    var localKeys = await JSRuntime.InvokeAsync<string[]>("eval", "Object.keys(localStorage)");

                    try
                    {
                        // The JWT is restored before the state check and the login call so that
                        // CloudDriveService can authenticate the backend request. oauth_temp_token
                        // is preferred, then a token entry from session or local storage.
                        var oauthTempToken = await JSRuntime.InvokeAsync<string>("localStorage.getItem", "oauth_temp_token");
                        // A value stored in JSON form, such as "abc" wrapped in quote marks, is
                        // trimmed to abc before use. A blank or missing value goes to the fallback
                        // lookup instead.
                        if (!string.IsNullOrWhiteSpace(oauthTempToken))
                        {
                            // Remove quotes if present
                            oauthTempToken = oauthTempToken.Trim('"');

                            // Use the JWT token from storage for API authentication
                            CloudDriveService.SetJwtToken(oauthTempToken);
                        }
                        else
                        {
                            Console.WriteLine($"[WARNING] OAuthLogin: No oauth_temp_token found in localStorage");

                            // Try to get a fallback JWT token from other storage locations
                            var sessionToken = await JSRuntime.InvokeAsync<string>("sessionStorage.getItem", "token");
                            var localToken = await JSRuntime.InvokeAsync<string>("localStorage.getItem", "token");
                            // sessionStorage wins whenever getItem returns anything other than
                            // null; the localStorage value is used only when the session value is
                            // null. A blank result sets no token.
                            var fallbackToken = sessionToken ?? localToken;

                            if (!string.IsNullOrWhiteSpace(fallbackToken))
                            {
                                CloudDriveService.SetJwtToken(fallbackToken.Trim('"'));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Token lookup failures are only logged. The flow still continues to the
                        // state check and the login call, with no token set by this method.
                        Console.WriteLine($"[ERROR] OAuthLogin: Failed to get JWT token from oauth_temp_token: {ex.Message}");
                    }

                    // A callback whose state lacks this browser's check value was started
                    // elsewhere; the catch below shows it as an error and adds nothing.
                    if (!await IsStartedHereAsync(JSRuntime, NavigationManager.Uri))
                    {
                        throw new InvalidOperationException("This authorization was not started in this browser");
                    }

                    // Now that we have the JWT token, read the OAuth callback data
                    var refreshToken = await JSRuntime.InvokeAsync<string>("eval", "window.oauthCallbackData.refresh_token");
                    var accessToken = await JSRuntime.InvokeAsync<string>("eval", "window.oauthCallbackData.access_token");
                    var expiresInStr = await JSRuntime.InvokeAsync<string>("eval", "window.oauthCallbackData.expires_in");
                    var oauthType = await JSRuntime.InvokeAsync<string>("eval", "window.oauthCallbackData.oauth_type");

                    await HandleOAuthCallbackInNewTab(oauthType, refreshToken, accessToken, expiresInStr);
                }
                catch (Exception ex)
                {
                    // Any failure in this block, including the state refusal above, replaces the
                    // whole page body with an error card. The message goes through EscapeForScript
                    // because it lands both in a single-quoted script string and inside a template
                    // literal assigned to innerHTML.
                    Console.WriteLine($"[ERROR] OAuthLogin: Error processing immediate OAuth callback: {ex.Message}");
                    Console.WriteLine($"[ERROR] OAuthLogin: Stack trace: {ex.StackTrace}");

                    await JSRuntime.InvokeVoidAsync("eval", $$"""
                    console.error('[OAuth] Error processing OAuth callback: {{EscapeForScript(ex.Message)}}');
                    document.body.innerHTML = `
                        <div style='display: flex; align-items: center; justify-content: center; height: 100vh; flex-direction: column; font-family: system-ui, sans-serif; background: #fef2f2;'>
                            <div style='text-align: center; padding: 2rem; border-radius: 12px; background: white; border: 1px solid #fecaca; box-shadow: 0 4px 6px -1px rgba(0, 0, 0, 0.1); max-width: 600px;'>
                                <div style='color: #dc2626; font-size: 3rem; margin-bottom: 1rem;'>⚠️</div>
                                <h2 style='color: #991b1b; margin: 0 0 1rem 0; font-size: 1.5rem;'>OAuth Error</h2>
                                <p style='color: #374151; margin: 0 0 1rem 0; word-break: break-word;'>{{EscapeForScript(ex.Message)}}</p>
                                <div style='margin-top: 1rem; font-size: 0.875rem; color: #6b7280;'>
                                    Cloud Storage: {{CloudType}}<br>
                                    Check console for more details
                                </div>
                                <button onclick='window.close()' style='margin-top: 1rem; padding: 0.5rem 1rem; background: #dc2626; color: white; border: none; border-radius: 6px; cursor: pointer;'>Close Tab</button>
                            </div>
                        </div>
                    `;
                """);
                }
            }
        }

        private static string EscapeForScript(string? value)
        {
            var encoded = System.Web.HttpUtility.JavaScriptStringEncode(System.Net.WebUtility.HtmlEncode(value ?? ""));
            return encoded.Replace("`", "\\u0060").Replace("$", "\\u0024");
        }

        // Map OAuth type from API response to CloudType
        private string MapOAuthTypeToCloudType(string? oauthType)
        {
            // Turns an oauth_type value into its CloudType spelling, for example google_drive to
            // googledrive and pan123 to 123pan. Any other value, null included, is returned as
            // given; the ! only silences the nullable warning.
            return oauthType switch
            {
                "onedrive" => "onedrive",
                "google_drive" => "googledrive",
                "aliyundriveopen" => "aliyundriveopen",
                "baidupan" => "baidupan",
                "xunlei" => "xunlei",
                "pan123" => "123pan",
                "cloud115open" => "cloud115open",
                _ => oauthType!
            };
        }

        /// <summary>
        /// Shows the spinner first. Each early return for a missing ClientId, missing RedirectUri
        /// or unsupported type still reaches finally, which clears IsProcessing so the error panel
        /// with Retry renders. The check value is stored before the address is built, and the
        /// listener is registered before window.open so it is in place before the new tab can
        /// report back.
        /// </summary>
        private async Task StartOAuth()
        {
            try
            {
                IsProcessing = true;
                ErrorMessage = "";
                // Renders the spinner now, before the awaits below yield control.
                StateHasChanged();

                if (string.IsNullOrEmpty(ClientId))
                {
                    ErrorMessage = $"ClientId is required for {CloudType} OAuth";
                    await OnErrorMessage.InvokeAsync(ErrorMessage);
                    return;
                }

                if (string.IsNullOrEmpty(RedirectUri))
                {
                    ErrorMessage = $"RedirectUri is required for {CloudType} OAuth";
                    await OnErrorMessage.InvokeAsync(ErrorMessage);
                    return;
                }

                // Get OAuth URL
                var oauthUrl = GetOAuthUrl(await NewStateCheckAsync(JSRuntime));

                // NewStateCheckAsync has already overwritten any earlier oauth_state by this
                // point, so only a callback from the most recent start in this browser passes
                // IsStartedHereAsync.
                if (string.IsNullOrEmpty(oauthUrl))
                {
                    ErrorMessage = $"OAuth not supported for {CloudType}";
                    await OnErrorMessage.InvokeAsync(ErrorMessage);
                    return;
                }

                // Setup OAuth listener
                await JSRuntime.InvokeVoidAsync("setupOAuthListener", objRef, CloudType);

                // Open OAuth window
                await JSRuntime.InvokeVoidAsync("window.open", oauthUrl, "_blank");
            }
            catch (Exception ex)
            {
                // A failing interop call, from the state store, the listener setup or window.open,
                // becomes the shown error instead of escaping the click handler.
                ErrorMessage = $"Failed to start OAuth: {ex.Message}";
                Console.WriteLine($"[ERROR] OAuthLogin: {ErrorMessage}");
                await OnErrorMessage.InvokeAsync(ErrorMessage);
            }
            finally
            {
                IsProcessing = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Uses the page address the user is on now as the state the provider sends back.
        /// </summary>
        private string GetOAuthUrl(string stateCheck)
        {
            return GetOAuthUrl(CloudType, ClientId, RedirectUri, NavigationManager.Uri, stateCheck);
        }

        /// <summary>
        /// A new random value for the state address, kept in this browser as oauth_state until the
        /// callback tab compares it (IsStartedHereAsync). ThirdPartyOAuthLogin uses both too.
        /// </summary>
        internal static async Task<string> NewStateCheckAsync(IJSRuntime jsRuntime)
        {
            // 16 random bytes give a 32-character uppercase hex string, so the value needs no
            // escaping in the query it is appended to.
            var stateCheck = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            await jsRuntime.InvokeVoidAsync("localStorage.setItem", "oauth_state", stateCheck);
            return stateCheck;
        }

        /// <summary>
        /// True only when the callback address carries the oauth_state value that this browser
        /// kept when it started the flow; a callback made anywhere else is refused.
        /// </summary>
        internal static async Task<bool> IsStartedHereAsync(IJSRuntime jsRuntime, string callbackUri)
        {
            // A missing or empty stored value never matches, so a browser that never started a
            // flow refuses every callback. The comparison is exact and case-sensitive against the
            // callback address's own oauth_state query value, which ParseQueryString decodes
            // first; a missing parameter gives null and fails.
            var stateCheck = await jsRuntime.InvokeAsync<string?>("localStorage.getItem", "oauth_state");
            return !string.IsNullOrEmpty(stateCheck) && HttpUtility.ParseQueryString(new Uri(callbackUri).Query)["oauth_state"] == stateCheck;
        }

        /// <summary>
        /// The provider's authorize address for a cloud type, with baseUrl as the state that the
        /// callback returns to. The state also carries stateCheck as oauth_state, which shows the
        /// callback that the flow was started in this browser. ThirdPartyOAuthLogin builds its
        /// address here too.
        /// </summary>
        internal static string GetOAuthUrl(string cloudType, string clientId, string redirectAddress, string baseUrl, string stateCheck)
        {
            baseUrl += $"{(baseUrl.Contains('?') ? '&' : '?')}oauth_state={stateCheck}";
            // For xunlei every localhost in the return address becomes local_clfs_host before
            // escaping. The check value is untouched, since uppercase hex cannot contain that
            // text.
            if (cloudType == "xunlei")
            {
                baseUrl = baseUrl.Replace("localhost", "local_clfs_host");
            }
            // The whole return address, its own query included, is escaped into one state value,
            // so its ? and & do not split the provider's query string.
            var currentUrl = Uri.EscapeDataString(baseUrl);
            var redirectUri = Uri.EscapeDataString(redirectAddress);

            // Each provider gets its own authorize endpoint and scope list. An unknown type yields
            // an empty string, which StartOAuth reports as unsupported.
            var oauthUrl = cloudType switch
            {
                "onedrive" => $"https://login.microsoftonline.com/common/oauth2/v2.0/authorize?" +
                             $"client_id={clientId}&response_type=code&redirect_uri={redirectUri}&response_mode=query" +
                             $"&scope=Files.ReadWrite.All offline_access&state={currentUrl}",
                
                "googledrive" => $"https://accounts.google.com/o/oauth2/v2/auth?" +
                                $"client_id={clientId}&response_type=code&redirect_uri={redirectUri}" +
                                $"&scope=https://www.googleapis.com/auth/drive&state={currentUrl}&access_type=offline&" +
                                $"prompt=consent",
                
                "aliyundriveopen" => $"https://open.aliyundrive.com/oauth/authorize?" +
                                    $"client_id={clientId}&redirect_uri={redirectUri}" +
                                    $"&scope=user:base,file:all:read,file:all:write&state={currentUrl}",
                
                "baidupan" => $"https://openapi.baidu.com/oauth/2.0/authorize?" +
                             $"client_id={clientId}&response_type=code&redirect_uri={redirectUri}" +
                             $"&scope=basic,netdisk&state={currentUrl}",
                
                "xunlei" => $"https://i.xunlei.com/center/account/personal/oauth/?" +
                           $"response_type=code&client_id={clientId}&redirect_uri={redirectUri}" +
                           $"&scope=user%20profile%20offline%20pan%2F*%2Fshare%2Frestore%20sso%20pan%2F*%2Fdrive%2Fget%20pan%2F*%2Ffile%2Fget%20pan%2F*%2Ffile%2Fcreate%20pan%2F*%2Ffile%2Fdelete%20pan%2F*%2Ffile%2Fupdate" +
                           $"&state={currentUrl}",
                
                "123pan" => $"https://www.123pan.com/auth?" +
                           $"client_id={clientId}&redirect_uri={redirectUri}" +
                           $"&scope=user:base,file:all:read,file:all:write&state={currentUrl}",
                
                "cloud115open" => $"https://passportapi.115.com/open/authorize?" +
                                  $"client_id={clientId}&redirect_uri={redirectUri}" +
                                  $"&response_type=code" +
                                  $"&state={currentUrl}",
                
                _ => ""
            };

            return oauthUrl;
        }

        /// <summary>
        /// Reads the callback values from this component's own page address rather than from
        /// window.oauthCallbackData. It reports through OnSuccess and OnErrorMessage instead of
        /// rewriting the page.
        /// </summary>
        [JSInvokable]
        public async Task HandleOAuthCallback()
        {
            try
            {
                // The spinner covers parsing and the login call; finally lowers it on every path,
                // early returns included.
                IsProcessing = true;
                StateHasChanged();

                // Converting the current address to a Uri gives access to its Query part; an empty
                // query leaves queryParams empty, so the check below fails.
                var uri = NavigationManager.ToAbsoluteUri(NavigationManager.Uri);
                var queryParams = new Dictionary<string, string>();

                if (!string.IsNullOrEmpty(uri.Query))
                {
                    // A pair is kept only when it splits into exactly two parts, so a value that
                    // itself contains = is dropped. A later duplicate key replaces an earlier one.
                    var queryString = uri.Query.StartsWith("?") ? uri.Query.Substring(1) : uri.Query;
                    var pairs = queryString.Split('&');

                    foreach (var pair in pairs)
                    {
                        var keyValue = pair.Split('=');
                        if (keyValue.Length == 2)
                        {
                            var key = Uri.UnescapeDataString(keyValue[0]);
                            var value = Uri.UnescapeDataString(keyValue[1]);
                            queryParams[key] = value;
                        }
                    }
                }

                // All four keys must be present, and the state check of a flow started in this
                // browser. A missing one stops the flow before any backend call, with a generic
                // parameter error.
                if (!await IsStartedHereAsync(JSRuntime, NavigationManager.Uri) ||
                    !queryParams.TryGetValue("oauth_type", out var oauthType) ||
                    !queryParams.TryGetValue("refresh_token", out var refreshToken) ||
                    !queryParams.TryGetValue("access_token", out var accessToken) ||
                    !queryParams.TryGetValue("expires_in", out var expiresInStr))
                {
                    ErrorMessage = "Invalid OAuth callback parameters";
                    await OnErrorMessage.InvokeAsync(ErrorMessage);
                    return;
                }

                // A non-numeric, negative or out-of-range expires_in falls back to 3600 seconds.
                // For example, "abc" or "-5" gives 3600, while "7200" gives 7200.
                if (!ulong.TryParse(expiresInStr, out var expiresIn))
                {
                    expiresIn = 3600;
                }

                // The callback's oauth_type must equal the spelling expected for this CloudType;
                // CloudType googledrive, for instance, expects google_drive. A mismatch stops
                // before any login call.
                var expectedOAuthType = GetExpectedOAuthType();
                if (oauthType != expectedOAuthType)
                {
                    ErrorMessage = $"OAuth type mismatch. Expected: {expectedOAuthType}, Got: {oauthType}";
                    await OnErrorMessage.InvokeAsync(ErrorMessage);
                    return;
                }

                // Call the appropriate API method
                var loginResult = await CallCloudStorageAPI(refreshToken, accessToken, expiresIn);

                // A null result and an unsuccessful one are both treated as errors. The result's
                // own message is shown when it has one.
                if (loginResult != null && loginResult.Success)
                {
                    await OnSuccess.InvokeAsync();
                }
                else
                {
                    ErrorMessage = loginResult?.ErrorMessage ?? "Unknown error occurred during OAuth login";
                    Console.WriteLine($"[ERROR] OAuthLogin: Failed to add {CloudType}: {ErrorMessage}");
                    await OnErrorMessage.InvokeAsync(ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = $"OAuth callback error: {ex.Message}";
                Console.WriteLine($"[ERROR] OAuthLogin: {ErrorMessage}");
                await OnErrorMessage.InvokeAsync(ErrorMessage);
            }
            finally
            {
                IsProcessing = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Runs in the callback tab and reports by replacing that tab's page, not through the
        /// component's event callbacks. It does not check oauth_state itself; OnInitializedAsync
        /// does that before calling it.
        /// </summary>
        [JSInvokable]
        public async Task HandleOAuthCallbackInNewTab(string oauthType, string refreshToken, string accessToken, string expiresInStr)
        {
            try
            {
                // Validate parameters
                if (!ulong.TryParse(expiresInStr, out var expiresIn))
                {
                    // Uses the same 3600-second fallback as HandleOAuthCallback when expires_in
                    // does not parse as an unsigned number.
                    expiresIn = 3600;
                }

                // A type mismatch ends with an error card in this tab and no login call.
                var expectedOAuthType = GetExpectedOAuthType();
                if (oauthType != expectedOAuthType)
                {
                    var errorMessage = $"OAuth type mismatch. Expected: {expectedOAuthType}, Got: {oauthType}";
                    Console.WriteLine($"[ERROR] OAuthLogin: {errorMessage}");
                    
                    // Show error in the tab
                    await JSRuntime.InvokeVoidAsync("eval", $$"""
                    console.error('[OAuth] {{EscapeForScript(errorMessage)}}');
                    document.body.innerHTML = `
                        <div style='display: flex; align-items: center; justify-content: center; height: 100vh; flex-direction: column; font-family: system-ui, sans-serif; background: #fef2f2;'>
                            <div style='text-align: center; padding: 2rem; border-radius: 12px; background: white; border: 1px solid #fecaca; box-shadow: 0 4px 6px -1px rgba(0, 0, 0, 0.1); max-width: 600px;'>
                                <div style='color: #dc2626; font-size: 3rem; margin-bottom: 1rem;'>⚠️</div>
                                <h2 style='color: #991b1b; margin: 0 0 1rem 0; font-size: 1.5rem;'>OAuth Type Mismatch</h2>
                                <p style='color: #374151; margin: 0 0 1rem 0;'>Expected: {{EscapeForScript(expectedOAuthType)}}<br>Got: {{EscapeForScript(oauthType)}}</p>
                                <div style='margin-top: 1rem; font-size: 0.875rem; color: #6b7280;'>
                                    Cloud Storage: {{CloudType}}<br>
                                    Check console for more details
                                </div>
                                <button onclick='window.close()' style='margin-top: 1rem; padding: 0.5rem 1rem; background: #dc2626; color: white; border: none; border-radius: 6px; cursor: pointer;'>Close Tab</button>
                            </div>
                        </div>
                    `;
                """);
                    return;
                }

                // Call the appropriate API method
                var loginResult = await CallCloudStorageAPI(refreshToken, accessToken, expiresIn);
                
                // Handle the result in the new tab
                if (loginResult != null && loginResult.Success)
                {
                    // Clean up temporary oauth_temp_token from localStorage
                    try
                    {
                        // The temporary JWT is removed only after a successful login. A failure to
                        // remove it is only logged, so the parent notification and success page
                        // still follow.
                        await JSRuntime.InvokeVoidAsync("localStorage.removeItem", "oauth_temp_token");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[WARNING] OAuthLogin: Failed to clean up oauth_temp_token: {ex.Message}");
                    }
                    
                    // Notify parent window of success and close tab automatically
                    await JSRuntime.InvokeVoidAsync("oauthHelper.notifySuccessAndClose", CloudType);
                    
                    // Show success message in the tab with auto-close functionality
                    await JSRuntime.InvokeVoidAsync("eval", $$"""
                    
                    // Block ALL possible navigation immediately
                    if (typeof history !== 'undefined') {
                        history.pushState = function() { console.log('[OAuth] BLOCKED pushState'); return; };
                        history.replaceState = function() { console.log('[OAuth] BLOCKED replaceState'); return; };
                        history.go = function() { console.log('[OAuth] BLOCKED history.go'); return; };
                        history.back = function() { console.log('[OAuth] BLOCKED history.back'); return; };
                        history.forward = function() { console.log('[OAuth] BLOCKED history.forward'); return; };
                    }
                    
                    // Block location changes
                    try {
                        Object.defineProperty(window, 'location', {
                            get: function() { return document.location; },
                            set: function(val) { 
                                return document.location;
                            }
                        });
                    } catch (e) {
                        console.log('[OAuth] Could not redefine location property:', e);
                    }
                    
                    // Prevent any Blazor navigation
                    if (window.Blazor && window.Blazor.navigateTo) {
                        window.Blazor.navigateTo = function(uri) {
                            return;
                        };
                    }
                    
                    // Show final success UI
                    document.body.innerHTML = `
                        <div style='display: flex; align-items: center; justify-content: center; height: 100vh; flex-direction: column; font-family: system-ui, sans-serif; background: #f8fafc;'>
                            <div style='text-align: center; padding: 2rem; border-radius: 12px; background: white; border: 1px solid #d1fae5; box-shadow: 0 4px 6px -1px rgba(0, 0, 0, 0.1);'>
                                <div style='color: #059669; font-size: 4rem; margin-bottom: 1rem;'>✓</div>
                                <h2 style='color: #065f46; margin: 0 0 0.5rem 0; font-size: 1.5rem;'>Authorization Complete!</h2>
                                <p style='color: #6b7280; margin: 0;'>This window will close automatically.</p>
                                <div style='margin-top: 1rem; font-size: 0.875rem; color: #9ca3af;'>
                                    Cloud Storage: {{CloudType}}
                                </div>
                            </div>
                        </div>
                    `;
                    
                    // Force close immediately
                    window.close();
                    """);
                }
                else
                {
                    // Show error in the tab
                    var errorMsg = loginResult?.ErrorMessage ?? "Unknown error occurred during OAuth login";
                    Console.WriteLine($"[ERROR] OAuthLogin: Failed to add {CloudType}: {errorMsg}");
                    
                    // On a failed login the tab shows an error card and is left open; this path
                    // notifies neither the opener nor the storage cleanup.
                    await JSRuntime.InvokeVoidAsync("eval", $$"""
                    console.error('[OAuth] API call failed: {{EscapeForScript(errorMsg)}}');
                    document.body.innerHTML = `
                        <div style='display: flex; align-items: center; justify-content: center; height: 100vh; flex-direction: column; font-family: system-ui, sans-serif; background: #fef2f2;'>
                            <div style='text-align: center; padding: 2rem; border-radius: 12px; background: white; border: 1px solid #fecaca; box-shadow: 0 4px 6px -1px rgba(0, 0, 0, 0.1); max-width: 600px;'>
                                <div style='color: #dc2626; font-size: 3rem; margin-bottom: 1rem;'>⚠️</div>
                                <h2 style='color: #991b1b; margin: 0 0 1rem 0; font-size: 1.5rem;'>OAuth API Error</h2>
                                <p style='color: #374151; margin: 0 0 1rem 0; word-break: break-word;'>{{EscapeForScript(errorMsg)}}</p>
                                <div style='margin-top: 1rem; font-size: 0.875rem; color: #6b7280;'>
                                    Cloud Storage: {{CloudType}}<br>
                                    Check console for more details
                                </div>
                                <button onclick='window.close()' style='margin-top: 1rem; padding: 0.5rem 1rem; background: #dc2626; color: white; border: none; border-radius: 6px; cursor: pointer;'>Close Tab</button>
                            </div>
                        </div>
                    `;
                """);
                }
            }
            catch (Exception ex)
            {
                // Exceptions end here, such as a NotSupportedException from CallCloudStorageAPI
                // for a CloudType with no login call, or a failing interop call. They produce a
                // third error card.
                var errorMsg = $"OAuth callback error: {ex.Message}";
                Console.WriteLine($"[ERROR] OAuthLogin: {errorMsg}");
                Console.WriteLine($"[ERROR] OAuthLogin: Stack trace: {ex.StackTrace}");

                // Show error in the tab
                await JSRuntime.InvokeVoidAsync("eval", $$"""
                console.error('[OAuth] Exception in HandleOAuthCallbackInNewTab: {{EscapeForScript(ex.Message)}}');
                document.body.innerHTML = `
                    <div style='display: flex; align-items: center; justify-content: center; height: 100vh; flex-direction: column; font-family: system-ui, sans-serif; background: #fef2f2;'>
                        <div style='text-align: center; padding: 2rem; border-radius: 12px; background: white; border: 1px solid #fecaca; box-shadow: 0 4px 6px -1px rgba(0, 0, 0, 0.1); max-width: 600px;'>
                            <div style='color: #dc2626; font-size: 3rem; margin-bottom: 1rem;'>⚠️</div>
                            <h2 style='color: #991b1b; margin: 0 0 1rem 0; font-size: 1.5rem;'>OAuth Exception</h2>
                            <p style='color: #374151; margin: 0 0 1rem 0; word-break: break-word;'>{{EscapeForScript(ex.Message)}}</p>
                            <div style='margin-top: 1rem; font-size: 0.875rem; color: #6b7280;'>
                                Cloud Storage: {{CloudType}}<br>
                                Check console for more details
                            </div>
                            <button onclick='window.close()' style='margin-top: 1rem; padding: 0.5rem 1rem; background: #dc2626; color: white; border: none; border-radius: 6px; cursor: pointer;'>Close Tab</button>
                        </div>
                    </div>
                `;
            """);
            }
        }

        /// <summary>
        /// Called from script with no arguments. It clears the busy and error state and raises
        /// OnSuccess. A failing cleanupOAuthStorage is logged and does not block OnSuccess, and an
        /// exception from the OnSuccess handler is logged and swallowed.
        /// </summary>
        [JSInvokable]
        public async Task HandleOAuthSuccess()
        {
            try
            {
                // Clean up OAuth temporary storage
                try
                {
                    await JSRuntime.InvokeVoidAsync("cleanupOAuthStorage", CloudType);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[WARNING] OAuthLogin: Failed to cleanup OAuth storage: {ex.Message}");
                }
                
                IsProcessing = false;
                ErrorMessage = "";
                StateHasChanged();
                
                await OnSuccess.InvokeAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] OAuthLogin: Error handling OAuth success: {ex.Message}");
            }
        }

        /// <summary>
        /// The two cleanup calls are caught separately, so a failure in one still lets the other
        /// run. The given message becomes ErrorMessage, which shows the error panel with Retry on
        /// the next render; OnErrorMessage is raised before that StateHasChanged.
        /// </summary>
        [JSInvokable]
        public async Task HandleOAuthError(string errorMessage)
        {
            try
            {
                // Clean up OAuth temporary storage
                try
                {
                    await JSRuntime.InvokeVoidAsync("localStorage.removeItem", "oauth_temp_token");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[WARNING] OAuthLogin: Failed to clean up oauth_temp_token after error: {ex.Message}");
                }

                try
                {
                    await JSRuntime.InvokeVoidAsync("cleanupOAuthStorage", CloudType);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[WARNING] OAuthLogin: Failed to cleanup OAuth storage after error: {ex.Message}");
                }
                
                IsProcessing = false;
                ErrorMessage = errorMessage;
                await OnErrorMessage.InvokeAsync(ErrorMessage);
                StateHasChanged();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] OAuthLogin: Error handling OAuth error: {ex.Message}");
            }
        }

        /// <summary>
        /// Gives the oauth_type spelling a callback must carry for this CloudType; for example,
        /// 123pan expects pan123 and aliyundriveopen expects aliyundrive. Unknown types expect
        /// their own name.
        /// </summary>
        private string GetExpectedOAuthType()
        {
            return CloudType switch
            {
                "onedrive" => "onedrive",
                "googledrive" => "google_drive",
                "aliyundriveopen" => "aliyundrive",
                "baidupan" => "baidupan",
                "xunlei" => "xunlei",
                "123pan" => "pan123",
                "cloud115open" => "cloud115open",
                _ => CloudType
            };
        }

        /// <summary>
        /// Sends the tokens and expiry to the login call for CloudType. Unknown types throw
        /// NotSupportedException, which the callers' catch blocks turn into a shown error.
        /// </summary>
        private async Task<CloudDriveSrv.Protos.APILoginResult> CallCloudStorageAPI(string refreshToken, string accessToken, ulong expiresIn)
        {
            return CloudType switch
            {
                "onedrive" => await CloudDriveService.APILoginOneDriveOAuthAsync(refreshToken, accessToken, expiresIn),
                "googledrive" => await CloudDriveService.ApiLoginGoogleDriveOAuthAsync(refreshToken, accessToken, expiresIn),
                "aliyundriveopen" => await CloudDriveService.APILoginAliyundriveOAuthAsync(refreshToken, accessToken, expiresIn),
                "baidupan" => await CloudDriveService.APILoginBaiduPanOAuthAsync(refreshToken, accessToken, expiresIn),
                "xunlei" => await CloudDriveService.ApiLoginXunleiOAuthAsync(refreshToken, accessToken, expiresIn),
                "123pan" => await CloudDriveService.ApiLogin123panOAuthAsync(refreshToken, accessToken, expiresIn),
                "cloud115open" => await CloudDriveService.APILogin115OpenOAuthAsync(refreshToken, accessToken, expiresIn),
                _ => throw new NotSupportedException($"OAuth not supported for cloud type: {CloudType}")
            };
        }

        /// <summary>
        /// Static so other components can use the same names; an unknown type is shown as its raw
        /// string.
        /// </summary>
        internal static string GetCloudDisplayName(string cloudType)
        {
            return cloudType switch
            {
                "onedrive" => "OneDrive",
                "googledrive" => "Google Drive",
                "aliyundriveopen" => "阿里云盘Open",
                "baidupan" => "百度网盘",
                "xunlei" => "迅雷云盘",
                "123pan" => "123云盘",
                "cloud115open" => "115open",
                _ => cloudType
            };
        }

        /// <summary>
        /// Runs StartOAuth again with the current parameters, which stores a new oauth_state value
        /// and opens a new tab.
        /// </summary>
        private async Task RetryOAuth()
        {
            ErrorMessage = "";
            await StartOAuth();
        }

        /// <summary>
        /// Dispose is synchronous, so the cleanup call is started and not awaited; the catch covers
        /// only exceptions raised while starting it. objRef is disposed afterwards, so script can
        /// no longer call into this instance.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Clean up OAuth storage when component is disposed
                JSRuntime.InvokeVoidAsync("cleanupOAuthStorage", CloudType);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WARNING] OAuthLogin: Failed to cleanup OAuth storage during disposal: {ex.Message}");
            }
            
            objRef?.Dispose();
        }
    }
}
