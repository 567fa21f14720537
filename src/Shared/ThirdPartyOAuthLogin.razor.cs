using System.Web;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using CloudDriveModern.Resources;
using CloudDriveModern.Services;

namespace CloudDriveModern.Shared;

/// <summary>
/// Signs in to the app itself with a third-party cloud account; the sibling of OAuthLogin, which
/// adds a cloud storage instead. On the login page it opens the provider's authorize page with a
/// state address that carries third_party_login=true, so the tab the provider sends back is marked
/// as a third-party callback (index.html). In that callback tab (rendered by App) it sends the
/// tokens to LoginWithThirdPartyAccount, stores the returned JWT and reports success to the login
/// tab through oauthHelper, whose listener calls HandleOAuthSuccess there.
/// </summary>
public partial class ThirdPartyOAuthLogin : ComponentBase, IDisposable
{
    [Inject] private IStringLocalizer<SharedResources> Localizer { get; set; } = null!;
    [Inject] private CloudDriveService CloudDriveService { get; set; } = null!;
    [Inject] private AuthenticationService AuthService { get; set; } = null!;
    [Inject] private NavigationManager NavigationManager { get; set; } = null!;
    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;

    [Parameter] public string CloudType { get; set; } = "";
    [Parameter] public string ClientId { get; set; } = "";
    [Parameter] public string RedirectUri { get; set; } = "";
    [Parameter] public bool SyncDataToCloud { get; set; }
    [Parameter] public EventCallback OnSuccess { get; set; }
    [Parameter] public EventCallback OnError { get; set; }
    [Parameter] public EventCallback<string> OnErrorMessage { get; set; }

    private string ErrorMessage = "";
    private bool IsProcessing = false;
    private bool IsCompleted = false;
    private bool IsCallbackTab = false;
    private DotNetObjectReference<ThirdPartyOAuthLogin>? objRef;

    protected override async Task OnInitializedAsync()
    {
        objRef = DotNetObjectReference.Create(this);
        try
        {
            IsCallbackTab = await JSRuntime.InvokeAsync<bool>("eval", "!!(window.isOAuthCallbackTab && window.isThirdPartyLoginFlow)");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] ThirdPartyOAuthLogin: Failed to read callback state: {ex.Message}");
        }

        if (IsCallbackTab)
        {
            await CompleteLoginFromCallback();
        }
    }

    /// <summary>
    /// Runs in the tab the provider sent back. The sync choice made on the login page travels in
    /// the state address as sync_data_to_cloud; without it the SyncDataToCloud parameter applies.
    /// </summary>
    private async Task CompleteLoginFromCallback()
    {
        IsProcessing = true;
        StateHasChanged();
        try
        {
            var refreshToken = await JSRuntime.InvokeAsync<string>("eval", "window.oauthCallbackData.refresh_token");
            var accessToken = await JSRuntime.InvokeAsync<string>("eval", "window.oauthCallbackData.access_token");
            var expiresInStr = await JSRuntime.InvokeAsync<string>("eval", "window.oauthCallbackData.expires_in");

            if (!ulong.TryParse(expiresInStr, out var expiresIn))
            {
                expiresIn = 3600;
            }

            var syncDataToCloud = SyncDataToCloud;
            var query = HttpUtility.ParseQueryString(new Uri(NavigationManager.Uri).Query);
            if (bool.TryParse(query["sync_data_to_cloud"], out var syncFromState))
            {
                syncDataToCloud = syncFromState;
            }

            var result = await CloudDriveService.LoginWithThirdPartyAccountAsync(CloudType, refreshToken, accessToken, expiresIn, syncDataToCloud);

            if (result != null && result.Success && !string.IsNullOrEmpty(result.Token))
            {
                // Kept in localStorage (remember me) so the login tab, which reloads on success,
                // finds the token.
                await AuthService.SetTokenAsync(result.Token, true);
                CloudDriveService.SetJwtToken(result.Token);
                IsCompleted = true;
                await OnSuccess.InvokeAsync();
                await JSRuntime.InvokeVoidAsync("oauthHelper.notifySuccessAndClose", CloudType);
            }
            else
            {
                await ReportError(string.IsNullOrEmpty(result?.ErrorMessage) ? "Third-party login failed" : result.ErrorMessage);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] ThirdPartyOAuthLogin: {ex.Message}");
            await ReportError($"Third-party login error: {ex.Message}");
        }
        finally
        {
            IsProcessing = false;
            StateHasChanged();
        }
    }

    private async Task StartLogin()
    {
        try
        {
            IsProcessing = true;
            ErrorMessage = "";
            StateHasChanged();

            if (string.IsNullOrEmpty(ClientId))
            {
                await ReportError($"ClientId is required for {CloudType} OAuth");
                return;
            }

            if (string.IsNullOrEmpty(RedirectUri))
            {
                await ReportError($"RedirectUri is required for {CloudType} OAuth");
                return;
            }

            var oauthUrl = GetOAuthUrl();
            if (string.IsNullOrEmpty(oauthUrl))
            {
                await ReportError($"OAuth not supported for {CloudType}");
                return;
            }

            await JSRuntime.InvokeVoidAsync("setupOAuthListener", objRef, CloudType);
            await JSRuntime.InvokeVoidAsync("window.open", oauthUrl, "_blank");
        }
        catch (Exception ex)
        {
            await ReportError($"Failed to start OAuth: {ex.Message}");
        }
        finally
        {
            IsProcessing = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// The provider hands state back unchanged; the callback returns to the app's root with the
    /// third-party flag and the sync choice, plus the tokens the redirect adds.
    /// </summary>
    private string GetOAuthUrl()
    {
        var baseUrl = $"{NavigationManager.BaseUri}?third_party_login=true&sync_data_to_cloud={(SyncDataToCloud ? "true" : "false")}";
        if (CloudType == "xunlei")
        {
            baseUrl = baseUrl.Replace("localhost", "local_clfs_host");
        }
        var state = Uri.EscapeDataString(baseUrl);
        var redirectUri = Uri.EscapeDataString(RedirectUri);

        return CloudType switch
        {
            "onedrive" => $"https://login.microsoftonline.com/common/oauth2/v2.0/authorize?" +
                          $"client_id={ClientId}&response_type=code&redirect_uri={redirectUri}&response_mode=query" +
                          $"&scope=Files.ReadWrite.All offline_access&state={state}",
            "googledrive" => $"https://accounts.google.com/o/oauth2/v2/auth?" +
                             $"client_id={ClientId}&response_type=code&redirect_uri={redirectUri}" +
                             $"&scope=https://www.googleapis.com/auth/drive&state={state}&access_type=offline&prompt=consent",
            "aliyundriveopen" => $"https://open.aliyundrive.com/oauth/authorize?" +
                                 $"client_id={ClientId}&redirect_uri={redirectUri}" +
                                 $"&scope=user:base,file:all:read,file:all:write&state={state}",
            "baidupan" => $"https://openapi.baidu.com/oauth/2.0/authorize?" +
                          $"client_id={ClientId}&response_type=code&redirect_uri={redirectUri}" +
                          $"&scope=basic,netdisk&state={state}",
            "xunlei" => $"https://i.xunlei.com/center/account/personal/oauth/?" +
                        $"response_type=code&client_id={ClientId}&redirect_uri={redirectUri}" +
                        $"&scope=user%20profile%20offline%20pan%2F*%2Fshare%2Frestore%20sso%20pan%2F*%2Fdrive%2Fget%20pan%2F*%2Ffile%2Fget%20pan%2F*%2Ffile%2Fcreate%20pan%2F*%2Ffile%2Fdelete%20pan%2F*%2Ffile%2Fupdate" +
                        $"&state={state}",
            "123pan" => $"https://www.123pan.com/auth?" +
                        $"client_id={ClientId}&redirect_uri={redirectUri}" +
                        $"&scope=user:base,file:all:read,file:all:write&state={state}",
            "cloud115open" => $"https://passportapi.115.com/open/authorize?" +
                              $"client_id={ClientId}&redirect_uri={redirectUri}&response_type=code&state={state}",
            _ => ""
        };
    }

    private string GetCloudDisplayName()
    {
        return CloudType switch
        {
            "onedrive" => "OneDrive",
            "googledrive" => "Google Drive",
            "aliyundriveopen" => "阿里云盘Open",
            "baidupan" => "百度网盘",
            "xunlei" => "迅雷云盘",
            "123pan" => "123云盘",
            "cloud115open" => "115open",
            _ => CloudType
        };
    }

    private async Task ReportError(string message)
    {
        ErrorMessage = message;
        await OnError.InvokeAsync();
        await OnErrorMessage.InvokeAsync(message);
    }

    private async Task RetryLogin()
    {
        ErrorMessage = "";
        await StartLogin();
    }

    /// <summary>
    /// Shown in the callback tab when the browser did not close it (it was not opened by script).
    /// </summary>
    private void ContinueToApp()
    {
        NavigationManager.NavigateTo("/", forceLoad: true);
    }

    /// <summary>
    /// Called by oauth.js in the login tab once the callback tab reports success.
    /// </summary>
    [JSInvokable]
    public async Task HandleOAuthSuccess()
    {
        try
        {
            await JSRuntime.InvokeVoidAsync("cleanupOAuthStorage", CloudType);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[WARNING] ThirdPartyOAuthLogin: Failed to cleanup OAuth storage: {ex.Message}");
        }
        ErrorMessage = "";
        StateHasChanged();
        await OnSuccess.InvokeAsync();
    }

    [JSInvokable]
    public async Task HandleOAuthError(string errorMessage)
    {
        try
        {
            await JSRuntime.InvokeVoidAsync("cleanupOAuthStorage", CloudType);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[WARNING] ThirdPartyOAuthLogin: Failed to cleanup OAuth storage after error: {ex.Message}");
        }
        await ReportError(errorMessage);
        StateHasChanged();
    }

    public void Dispose()
    {
        objRef?.Dispose();
    }
}
