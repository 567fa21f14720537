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

            if (!await OAuthLogin.IsStartedHereAsync(JSRuntime, NavigationManager.Uri))
            {
                await ReportError("This authorization was not started in this browser");
                return;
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

            var oauthUrl = GetOAuthUrl(await OAuthLogin.NewStateCheckAsync(JSRuntime));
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
    /// third-party flag, the sync choice and the state check, plus the tokens the redirect adds.
    /// </summary>
    private string GetOAuthUrl(string stateCheck) => OAuthLogin.GetOAuthUrl(CloudType, ClientId, RedirectUri,
        $"{NavigationManager.BaseUri}?third_party_login=true&sync_data_to_cloud={(SyncDataToCloud ? "true" : "false")}", stateCheck);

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
