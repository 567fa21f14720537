/*
 * Loads the account name, the two-factor state and each cloud's memberships when the page opens,
 * then runs every form's account call through RunSection. RunSection marks that section busy and
 * records a success or error note in the messages dictionary, keyed by section name ("password",
 * "email", "confirm-email", "email-and-password", "2fa", "memberships"). Each form method checks
 * its own fields first; blank or mismatched input sets an error note and the service is not
 * called. Two-factor setup takes two steps: Setup2FA stores setupResult and flags a QR render that
 * OnAfterRenderAsync draws through JavaScript, then Enable2FA confirms a code and shows the
 * returned recovery codes.
 */
using Grpc.Core;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using CloudDriveModern.Resources;
using CloudDriveModern.Services;
using CloudDriveSrv.Protos;

namespace CloudDriveModern.Pages;

/// <summary>
/// The "profile" view: the account calls of CloudDriveService that no other page makes (password,
/// e-mail, two-factor authentication, recovery codes) and the memberships of the connected clouds.
/// Each section shows its own result above its form.
/// </summary>
public partial class Profile : ComponentBase
{
    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResources> Localizer { get; set; } = default!;
    [Inject] private RuntimeInfoService RuntimeInfoService { get; set; } = default!;
    [Inject] private CloudDriveService CloudDriveService { get; set; } = default!;
    [Inject] private AccountStatusService AccountStatusService { get; set; } = default!;

    /// <summary>
    /// One note per section is kept, because SetMessage overwrites by key; IsError tells a failure
    /// apart from a success note for the same section.
    /// </summary>
    private sealed record SectionMessage(bool IsError, string Text);

    /// <summary>
    /// Starts true because the first render happens before the awaits in OnInitializedAsync finish.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// Holds the name of the section whose call RunSection is running, or "" when none is running;
    /// only one name fits, so whichever call finishes first resets it to "".
    /// </summary>
    private string busySection = "";
    private readonly Dictionary<string, SectionMessage> messages = new();

    private string userName = "";
    /// <summary>
    /// Read from Check2FAStatusAsync on load, then flipped locally by Enable2FA and Disable2FA
    /// without asking the server again.
    /// </summary>
    private bool twoFactorEnabled = false;

    private string oldPassword = "";
    private string newPassword = "";
    private string confirmNewPassword = "";
    private string passwordTotpCode = "";

    private string newEmail = "";
    private string emailPassword = "";
    private string emailChangeCode = "";
    private string emailTotpCode = "";

    private string confirmEmailCode = "";

    private string setEmail = "";
    private string setPassword = "";
    private string setConfirmPassword = "";
    /// <summary>
    /// Not cleared after a successful ChangeEmailAndPassword, unlike the text fields of that form.
    /// </summary>
    private bool syncWithCloud = true;

    private string setupPassword = "";
    /// <summary>
    /// Non-null from a successful Setup2FA until Enable2FA succeeds or Cancel2FASetup runs; its
    /// ProvisioningUri is what the QR code encodes.
    /// </summary>
    private TwoFactorAuthSetupResult? setupResult;
    private bool pendingQrRender = false;
    private string enableCode = "";
    private string twoFactorCode = "";
    /// <summary>
    /// Replaced by Enable2FA, GetRecoveryCodes and RegenerateRecoveryCodes, and emptied by Setup2FA
    /// and Disable2FA.
    /// </summary>
    private List<string> recoveryCodes = new();

    /// <summary>
    /// Holds one entry per membership, so a cloud with two memberships appears twice and a cloud
    /// with none does not appear.
    /// </summary>
    private List<(CloudAPI Cloud, CloudMembership Membership)> cloudMemberships = new();

    protected override async Task OnInitializedAsync()
    {
        await LoadProfile();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The QR element exists only after the render that follows a successful setup.
        if (pendingQrRender && setupResult != null)
        {
            // Cleared before the awaited call, so a render that happens during the interop call
            // does not draw again; a failed draw is not retried.
            pendingQrRender = false;
            try
            {
                await JSRuntime.InvokeVoidAsync("generateQRCode", "profile-2fa-qrcode", setupResult.ProvisioningUri);
            }
            catch (Exception ex)
            {
                // Only logged: no section note is set, so the user sees no error for a missing QR
                // code.
                Console.WriteLine($"[ERROR] Profile: Failed to draw the 2FA QR code: {ex.Message}");
            }
        }
    }

    private async Task LoadProfile()
    {
        isLoading = true;
        // Drops the notes from earlier actions so that a reload shows only the load's own errors.
        messages.Clear();
        StateHasChanged();
        try
        {
            // A failure or a null status leaves userName empty and is only logged; the 2FA and
            // membership loads below still run because each has its own try.
            var accountStatus = await AccountStatusService.GetAccountStatusAsync(true);
            userName = accountStatus?.UserName ?? "";
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] Profile: Failed to load account status: {ex.Message}");
        }

        try
        {
            var status = await CloudDriveService.Check2FAStatusAsync();
            twoFactorEnabled = status.IsEnabled;
        }
        catch (Exception ex)
        {
            // On failure twoFactorEnabled keeps its previous value (false on the first load).
            SetMessage("2fa", true, GetErrorText(ex));
        }

        // LoadCloudMemberships catches its own errors, so isLoading is reset below in every case.
        await LoadCloudMemberships();

        isLoading = false;
        StateHasChanged();
    }

    private async Task LoadCloudMemberships()
    {
        // If a lookup fails partway, the memberships already gathered stay in the list next to the
        // error note.
        cloudMemberships.Clear();
        try
        {
            var clouds = await CloudDriveService.GetAllCloudApisAsync();
            // Clouds with an empty Path are skipped because memberships are looked up by path; the
            // lookups run one after another, so one failing cloud stops those after it.
            foreach (var cloud in clouds.Apis.Where(c => !string.IsNullOrEmpty(c.Path)))
            {
                var result = await CloudDriveService.GetCloudMembershipsAsync(cloud.Path);
                foreach (var membership in result.Memberships)
                {
                    cloudMemberships.Add((cloud, membership));
                }
            }
        }
        catch (Exception ex)
        {
            SetMessage("memberships", true, GetErrorText(ex));
        }
    }

    private async Task ChangePassword()
    {
        // The TOTP code is optional and sent trimmed, possibly empty; the passwords are sent
        // untrimmed.
        if (string.IsNullOrWhiteSpace(oldPassword) || string.IsNullOrWhiteSpace(newPassword))
        {
            SetMessage("password", true, Localizer["PleaseFillRequiredFields"]);
            return;
        }
        if (newPassword != confirmNewPassword)
        {
            SetMessage("password", true, Localizer["PasswordsDoNotMatch"]);
            return;
        }

        // ChangePasswordAsync can fail in two ways, a false Success or an exception; RunSection
        // turns the exception into the same "password" error note.
        await RunSection("password", async () =>
        {
            var result = await CloudDriveService.ChangePasswordAsync(oldPassword, newPassword, passwordTotpCode.Trim());
            if (result.Success)
            {
                // Fields are cleared only on success, so a failed attempt keeps the input for a
                // retry.
                oldPassword = newPassword = confirmNewPassword = passwordTotpCode = "";
                SetMessage("password", false, Localizer["PasswordChangedSuccessfully"]);
            }
            else
            {
                SetMessage("password", true, string.IsNullOrEmpty(result.ErrorMessage) ? Localizer["Error"] : result.ErrorMessage);
            }
        });
    }

    private async Task SendChangeEmailCode()
    {
        // Only the new address and the password are needed to request the code; ChangeEmail then
        // reuses both, so neither is cleared here.
        if (string.IsNullOrWhiteSpace(newEmail) || string.IsNullOrWhiteSpace(emailPassword))
        {
            SetMessage("email", true, Localizer["PleaseFillRequiredFields"]);
            return;
        }

        await RunSection("email", async () =>
        {
            await CloudDriveService.SendChangeEmailCodeAsync(newEmail.Trim(), emailPassword);
            SetMessage("email", false, Localizer["VerificationCodeSent"]);
        });
    }

    private async Task ChangeEmail()
    {
        if (string.IsNullOrWhiteSpace(newEmail) || string.IsNullOrWhiteSpace(emailPassword) || string.IsNullOrWhiteSpace(emailChangeCode))
        {
            SetMessage("email", true, Localizer["PleaseFillRequiredFields"]);
            return;
        }

        await RunSection("email", async () =>
        {
            // Success is inferred from the absence of an exception; the four email fields are
            // cleared only then.
            await CloudDriveService.ChangeEmailAsync(newEmail.Trim(), emailPassword, emailChangeCode.Trim(), emailTotpCode.Trim());
            newEmail = emailPassword = emailChangeCode = emailTotpCode = "";
            SetMessage("email", false, Localizer["EmailChangedSuccessfully"]);
        });
    }

    private async Task SendConfirmEmail()
    {
        // Needs no input, so there is no field check.
        await RunSection("confirm-email", async () =>
        {
            await CloudDriveService.SendConfirmEmailAsync();
            SetMessage("confirm-email", false, Localizer["ConfirmationEmailSent"]);
        });
    }

    private async Task ConfirmEmail()
    {
        if (string.IsNullOrWhiteSpace(confirmEmailCode))
        {
            SetMessage("confirm-email", true, Localizer["PleaseFillRequiredFields"]);
            return;
        }

        await RunSection("confirm-email", async () =>
        {
            await CloudDriveService.ConfirmEmailAsync(confirmEmailCode.Trim());
            confirmEmailCode = "";
            SetMessage("confirm-email", false, Localizer["EmailConfirmedSuccessfully"]);
        });
    }

    private async Task ChangeEmailAndPassword()
    {
        if (string.IsNullOrWhiteSpace(setEmail) || string.IsNullOrWhiteSpace(setPassword))
        {
            SetMessage("email-and-password", true, Localizer["PleaseFillRequiredFields"]);
            return;
        }
        // Ordinal comparison: "Abc" and "abc" count as different passwords.
        if (setPassword != setConfirmPassword)
        {
            SetMessage("email-and-password", true, Localizer["PasswordsDoNotMatch"]);
            return;
        }

        await RunSection("email-and-password", async () =>
        {
            await CloudDriveService.ChangeEmailAndPasswordAsync(setEmail.Trim(), setPassword, syncWithCloud);
            setEmail = setPassword = setConfirmPassword = "";
            SetMessage("email-and-password", false, Localizer["EmailAndPasswordChangedSuccessfully"]);
        });
    }

    private async Task Setup2FA()
    {
        if (string.IsNullOrWhiteSpace(setupPassword))
        {
            SetMessage("2fa", true, Localizer["PasswordRequired"]);
            return;
        }

        // On failure setupPassword is kept and setupResult keeps its previous value.
        await RunSection("2fa", async () =>
        {
            setupResult = await CloudDriveService.Setup2FAAsync(setupPassword);
            setupPassword = "";
            recoveryCodes.Clear();
            // Set after setupResult, so the render in RunSection's finally creates the QR element,
            // and the OnAfterRenderAsync that follows draws into it.
            pendingQrRender = true;
        });
    }

    /// <summary>
    /// Makes no service call; it only drops the local setup result, the entered code and the "2fa"
    /// note.
    /// </summary>
    private void Cancel2FASetup()
    {
        setupResult = null;
        enableCode = "";
        messages.Remove("2fa");
    }

    private async Task Enable2FA()
    {
        if (string.IsNullOrWhiteSpace(enableCode))
        {
            SetMessage("2fa", true, Localizer["PleaseFillRequiredFields"]);
            return;
        }

        // The server's Message is shown on both success and failure, with a localized fallback
        // when it is empty.
        await RunSection("2fa", async () =>
        {
            var result = await CloudDriveService.Enable2FAAsync(enableCode.Trim());
            if (result.Success)
            {
                twoFactorEnabled = true;
                setupResult = null;
                enableCode = "";
                recoveryCodes = result.RecoveryCodes.ToList();
                SetMessage("2fa", false, string.IsNullOrEmpty(result.Message) ? Localizer["TwoFactorEnabledSuccessfully"] : result.Message);
            }
            else
            {
                SetMessage("2fa", true, string.IsNullOrEmpty(result.Message) ? Localizer["Invalid2FACode"] : result.Message);
            }
        });
    }

    /// <summary>
    /// Disable2FA, GetRecoveryCodes and RegenerateRecoveryCodes share twoFactorCode; each clears it
    /// only after its call succeeds.
    /// </summary>
    private async Task Disable2FA()
    {
        if (string.IsNullOrWhiteSpace(twoFactorCode))
        {
            SetMessage("2fa", true, Localizer["PleaseFillRequiredFields"]);
            return;
        }

        await RunSection("2fa", async () =>
        {
            var result = await CloudDriveService.Disable2FAAsync(twoFactorCode.Trim());
            if (result.Success)
            {
                twoFactorEnabled = false;
                twoFactorCode = "";
                recoveryCodes.Clear();
                SetMessage("2fa", false, string.IsNullOrEmpty(result.Message) ? Localizer["TwoFactorDisabledSuccessfully"] : result.Message);
            }
            else
            {
                SetMessage("2fa", true, string.IsNullOrEmpty(result.Message) ? Localizer["Invalid2FACode"] : result.Message);
            }
        });
    }

    private async Task GetRecoveryCodes()
    {
        if (string.IsNullOrWhiteSpace(twoFactorCode))
        {
            SetMessage("2fa", true, Localizer["PleaseFillRequiredFields"]);
            return;
        }

        await RunSection("2fa", async () =>
        {
            // No success note is set here; the filled recoveryCodes list is the visible result,
            // and an empty reply leaves the list empty.
            var result = await CloudDriveService.GetRecoveryCodesAsync(twoFactorCode.Trim());
            recoveryCodes = result.RecoveryCodes.ToList();
            twoFactorCode = "";
        });
    }

    private async Task RegenerateRecoveryCodes()
    {
        if (string.IsNullOrWhiteSpace(twoFactorCode))
        {
            SetMessage("2fa", true, Localizer["PleaseFillRequiredFields"]);
            return;
        }

        await RunSection("2fa", async () =>
        {
            var result = await CloudDriveService.RegenerateRecoveryCodesAsync(twoFactorCode.Trim());
            recoveryCodes = result.RecoveryCodes.ToList();
            twoFactorCode = "";
        });
    }

    /// <summary>
    /// Marks the section busy while its call runs and turns a failed call into the section's error
    /// message.
    /// </summary>
    private async Task RunSection(string section, Func<Task> action)
    {
        // The old note is removed before the action runs, so a note the action sets is not lost;
        // the finally clears busySection and re-renders even when the action throws.
        busySection = section;
        messages.Remove(section);
        StateHasChanged();
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            SetMessage(section, true, GetErrorText(ex));
        }
        finally
        {
            busySection = "";
            StateHasChanged();
        }
    }

    private void SetMessage(string section, bool isError, string text)
    {
        messages[section] = new SectionMessage(isError, text);
    }

    private static string GetErrorText(Exception ex)
    {
        // An RpcException with a non-empty Status.Detail shows that detail; an RpcException with
        // an empty Detail, or any other exception, shows ex.Message.
        return ex is RpcException rpcEx && !string.IsNullOrEmpty(rpcEx.Status.Detail) ? rpcEx.Status.Detail : ex.Message;
    }
}
