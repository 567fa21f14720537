/*
 * Shows the list of cloud kinds built once in OnInitialized; picking one opens either its own form
 * (Form mode) or a sign-in component (OAuth and QRCode modes). OnParametersSet starts over each
 * time the modal becomes visible, and SelectKind opens a kind only after CanAddMoreCloudApisAsync
 * succeeds. SubmitForm checks fields with HasRequiredFields and dispatches on the kind's Key to
 * the matching CloudDriveService call. On success it clears the forms, returns to the list and
 * raises OnAdded. Sign-in components report back through OnLoginSucceeded and OnLoginError.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using CloudDriveModern.Resources;
using CloudDriveModern.Services;
using CloudDriveSrv.Protos;

namespace CloudDriveModern.Shared;

/// <summary>
/// Lists every kind of cloud storage the service can add and collects what the chosen kind's call
/// needs: a form for S3, WebDAV, a local folder, another CloudDrive, a Google Drive refresh token and
/// Xunlei Open tokens; OAuthLogin for the OAuth sign-ins; QRCodeLogin for the QR-code sign-ins.
/// CanAddMoreCloudApis is asked before a kind is opened. OnAdded is raised once a cloud was added.
/// </summary>
public partial class AddCloudStorageModal : ComponentBase
{
    [Inject] private IStringLocalizer<SharedResources> Localizer { get; set; } = null!;
    [Inject] private CloudDriveService CloudDriveService { get; set; } = null!;

    [Parameter] public bool IsVisible { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public EventCallback OnAdded { get; set; }

    /// <summary>
    /// Form kinds are submitted through SubmitForm; OAuth and QRCode kinds reach OnLoginSucceeded
    /// or OnLoginError instead.
    /// </summary>
    private enum KindMode { Form, OAuth, QRCode }

    /// <summary>
    /// Key selects the branch in SubmitForm and HasRequiredFields; CloudType is set only for OAuth
    /// and QRCode kinds, and two kinds may share it, as "aliyundriveopen" and "aliyundriveopen-qr"
    /// do.
    /// </summary>
    private sealed record CloudKind(string Key, string Label, string Image, KindMode Mode, string CloudType = "");

    private List<CloudKind> kinds = new();
    private CloudKind? selectedKind;
    private string errorMessage = "";
    private bool isChecking = false;
    /// <summary>
    /// Guards SubmitForm against a second submit while a call is running.
    /// </summary>
    private bool isSubmitting = false;
    /// <summary>
    /// Holds the IsVisible value seen last, so a change from hidden to shown can be detected.
    /// </summary>
    private bool wasVisible = false;
    private bool showLocalFolderSelector = false;
    /// <summary>
    /// Passed negated to the S3, WebDAV and CloudDrive calls; the local-folder and refresh-token
    /// forms do not send it.
    /// </summary>
    private bool syncDataToCloud = true;

    private string s3AccessKeyId = "";
    private string s3SecretAccessKey = "";
    private string s3Region = "";
    private string s3Bucket = "";
    private string s3Endpoint = "";
    private bool s3PathStyle = false;
    private int s3SignatureVersion = 4;

    private string webdavUrl = "";
    private string webdavUserName = "";
    private string webdavPassword = "";

    private string localFolderPath = "";

    private string cloudDriveGrpcUrl = "";
    private string cloudDriveToken = "";
    private bool cloudDriveInsecureTls = false;

    private string googleRefreshToken = "";
    private string googleClientId = "";
    private string googleClientSecret = "";

    private string xunleiRefreshToken = "";
    private string xunleiAccessToken = "";
    /// <summary>
    /// Clamped at 0 before the cast to ulong, so an entry of -5 is sent as 0.
    /// </summary>
    private long xunleiExpiresIn = 0;

    protected override void OnInitialized()
    {
        // Labels are built once, so they keep the culture that was in effect when the component
        // initialized.
        var oauth = Localizer["OAuthLogin"];
        var qr = Localizer["QRCodeLogin"];
        kinds = new List<CloudKind>
        {
            new("s3", "S3", "/img/s3.png", KindMode.Form),
            new("webdav", "WebDAV", "/img/WebDAV.png", KindMode.Form),
            new("localfolder", Localizer["LocalFolder"], "/img/LocalFsAPI.png", KindMode.Form),
            new("clouddrive", Localizer["CloudDriveAccount"], "/img/clouddrive.png", KindMode.Form),
            new("onedrive", $"OneDrive ({oauth})", "/img/OneDrive.png", KindMode.OAuth, "onedrive"),
            new("googledrive", $"Google Drive ({oauth})", "/img/GoogleDrive.png", KindMode.OAuth, "googledrive"),
            new("googledrive-token", $"Google Drive ({Localizer["RefreshToken"]})", "/img/GoogleDrive.png", KindMode.Form),
            new("aliyundriveopen", $"阿里云盘Open ({oauth})", "/img/alipan-open.png", KindMode.OAuth, "aliyundriveopen"),
            new("aliyundriveopen-qr", $"阿里云盘Open ({qr})", "/img/alipan-open.png", KindMode.QRCode, "aliyundriveopen"),
            new("baidupan", $"百度网盘 ({oauth})", "/img/baidupan.png", KindMode.OAuth, "baidupan"),
            new("xunlei", $"迅雷云盘 ({oauth})", "/img/xunleiyunpan.png", KindMode.OAuth, "xunlei"),
            new("xunleiopen", $"迅雷云盘Open ({Localizer["RefreshToken"]})", "/img/xunleiyunpan.png", KindMode.Form),
            new("123pan", $"123云盘 ({oauth})", "/img/123pan.png", KindMode.OAuth, "123pan"),
            new("cloud115open", $"115open ({oauth})", "/img/115open.png", KindMode.OAuth, "cloud115open"),
            new("cloud115open-qr", $"115open ({qr})", "/img/115open.png", KindMode.QRCode, "cloud115open"),
            new("189", $"天翼云盘 ({qr})", "/img/cloud189.png", KindMode.QRCode, "189"),
        };
    }

    /// <summary>
    /// Each time the modal is opened it starts again from the list with empty forms.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Only a change from hidden to shown resets anything: re-renders while open keep the
        // input, and closing keeps it until the next open clears it.
        if (IsVisible && !wasVisible)
        {
            ResetForms();
            selectedKind = null;
            errorMessage = "";
        }
        wasVisible = IsVisible;
    }

    /// <summary>
    /// An exception from the check is not caught here, but the finally still clears isChecking.
    /// </summary>
    private async Task SelectKind(CloudKind kind)
    {
        isChecking = true;
        errorMessage = "";
        try
        {
            var canAdd = await CloudDriveService.CanAddMoreCloudApisAsync();
            // On refusal selectedKind stays unchanged, so the list remains and shows the reason.
            if (!canAdd.Success)
            {
                errorMessage = string.IsNullOrEmpty(canAdd.ErrorMessage) ? Localizer["CannotAddMoreCloudStorages"] : canAdd.ErrorMessage;
                return;
            }
            selectedKind = kind;
        }
        finally
        {
            isChecking = false;
        }
    }

    private void BackToList()
    {
        selectedKind = null;
        errorMessage = "";
        StateHasChanged();
    }

    private async Task SubmitForm()
    {
        if (selectedKind == null || isSubmitting)
            return;

        // Checked before isSubmitting is set, so a missing field costs no service call.
        if (!HasRequiredFields(selectedKind.Key))
        {
            errorMessage = Localizer["PleaseFillRequiredFields"];
            return;
        }

        isSubmitting = true;
        errorMessage = "";
        try
        {
            // Text fields are trimmed except passwords, and a blank S3 endpoint is sent as null;
            // keys without a branch here (OAuth and QRCode kinds) yield an unsupported-type result
            // instead of a call.
            APILoginResult result = selectedKind.Key switch
            {
                "s3" => await CloudDriveService.AddS3StorageAsync(s3AccessKeyId.Trim(), s3SecretAccessKey.Trim(), s3Region.Trim(), s3Bucket.Trim(),
                    string.IsNullOrWhiteSpace(s3Endpoint) ? null : s3Endpoint.Trim(), s3PathStyle, !syncDataToCloud, (uint)s3SignatureVersion),
                "webdav" => await CloudDriveService.AddCloudStorageCredentialsAsync("webdav", webdavUrl.Trim(), webdavUserName.Trim(), webdavPassword, !syncDataToCloud),
                "localfolder" => await CloudDriveService.AddLocalFolderAsync(localFolderPath.Trim()),
                "clouddrive" => await CloudDriveService.AddCloudDriveAsync(cloudDriveGrpcUrl.Trim(), cloudDriveToken.Trim(), cloudDriveInsecureTls, !syncDataToCloud),
                "googledrive-token" => await CloudDriveService.AddCloudStorageRefreshTokenAsync("googledrive", googleRefreshToken.Trim(), false, googleClientId.Trim(), googleClientSecret.Trim()),
                "xunleiopen" => await CloudDriveService.AddCloudStorageOAuthAsync("xunleiopen", xunleiRefreshToken.Trim(), xunleiAccessToken.Trim(), (ulong)Math.Max(0, xunleiExpiresIn)),
                _ => new APILoginResult { Success = false, ErrorMessage = $"Unsupported cloud type: {selectedKind.Key}" }
            };

            // On success the forms are cleared and the view returns to the list before the parent
            // is told.
            if (result.Success)
            {
                ResetForms();
                selectedKind = null;
                await OnAdded.InvokeAsync();
            }
            else
            {
                errorMessage = string.IsNullOrEmpty(result.ErrorMessage) ? Localizer["Error"] : result.ErrorMessage;
            }
        }
        catch (Exception ex)
        {
            // The exception's message is shown as is, with no localized fallback.
            errorMessage = ex.Message;
        }
        finally
        {
            isSubmitting = false;
        }
    }

    private bool HasRequiredFields(string key)
    {
        // Keys not listed count as complete; the WebDAV password is optional, and "xunleiopen"
        // needs only the refresh token, so an empty access token and an expiry of 0 can be sent.
        return key switch
        {
            "s3" => !string.IsNullOrWhiteSpace(s3AccessKeyId) && !string.IsNullOrWhiteSpace(s3SecretAccessKey)
                    && !string.IsNullOrWhiteSpace(s3Region) && !string.IsNullOrWhiteSpace(s3Bucket),
            "webdav" => !string.IsNullOrWhiteSpace(webdavUrl) && !string.IsNullOrWhiteSpace(webdavUserName),
            "localfolder" => !string.IsNullOrWhiteSpace(localFolderPath),
            "clouddrive" => !string.IsNullOrWhiteSpace(cloudDriveGrpcUrl) && !string.IsNullOrWhiteSpace(cloudDriveToken),
            "googledrive-token" => !string.IsNullOrWhiteSpace(googleRefreshToken) && !string.IsNullOrWhiteSpace(googleClientId)
                                   && !string.IsNullOrWhiteSpace(googleClientSecret),
            "xunleiopen" => !string.IsNullOrWhiteSpace(xunleiRefreshToken),
            _ => true
        };
    }

    private void ResetForms()
    {
        // Leaves selectedKind and errorMessage alone; callers reset those themselves.
        syncDataToCloud = true;
        s3AccessKeyId = s3SecretAccessKey = s3Region = s3Bucket = s3Endpoint = "";
        s3PathStyle = false;
        s3SignatureVersion = 4;
        webdavUrl = webdavUserName = webdavPassword = "";
        localFolderPath = "";
        cloudDriveGrpcUrl = cloudDriveToken = "";
        cloudDriveInsecureTls = false;
        googleRefreshToken = googleClientId = googleClientSecret = "";
        xunleiRefreshToken = xunleiAccessToken = "";
        xunleiExpiresIn = 0;
    }

    private void OnLocalFolderSelected(string path)
    {
        localFolderPath = path;
        showLocalFolderSelector = false;
    }

    /// <summary>
    /// Unlike SubmitForm it does not call ResetForms, because sign-in kinds use none of the form
    /// fields.
    /// </summary>
    private async Task OnLoginSucceeded()
    {
        selectedKind = null;
        errorMessage = "";
        await OnAdded.InvokeAsync();
    }

    private void OnLoginError(string message)
    {
        errorMessage = message;
        // Renders at once so the child's error appears without waiting for another event here.
        StateHasChanged();
    }

    private async Task CloseModal()
    {
        // Only informs the parent; the modal hides when the parent passes IsVisible false.
        await OnClose.InvokeAsync();
    }
}
