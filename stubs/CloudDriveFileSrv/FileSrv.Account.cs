// Part of the stand-in for the cloud-drive server (see Program.cs): the gRPC service's account
// RPCs: two-factor sign-in, password and e-mail changes.
using System.Net.Mail;
using System.Security.Cryptography;
using CloudDriveSrv.Protos;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

namespace CloudDriveFileSrv;

/// <summary>
/// This part: the signed-in account (a sign-in service: a plain stand-in on the stored accounts):
/// two-factor sign-in with a TOTP secret and one-time recovery codes, password and e-mail changes.
/// The e-mails are a stand-in too: their codes go to the server's log.
/// </summary>
public partial class FileSrv
{
    private const string RecoveryPrefix = "recovery:";

    /// <summary>The account whose name and password match and, when 2FA is on, whose code is valid; else the error.</summary>
    private (Store.Account? Account, string Error) SignIn(string userName, string password, string? code)
    {
        if (store.Check(userName, password) is not { } account) return (null, "Invalid username or password");
        lock (account)
        {
            if (account.TotpSecret == null) return (account, "");
            if (string.IsNullOrWhiteSpace(code)) return (null, "2FA code required: enter the code from the authenticator app");
            return SecondFactor(account, code, true) ? (account, "") : (null, "Invalid 2FA code");
        }
    }

    /// <summary>A valid TOTP code, or (when allowed) an unused recovery code, which is used up. Call under lock(account).</summary>
    private static bool SecondFactor(Store.Account account, string code, bool allowRecovery)
    {
        code = code.Trim();
        var recovery = code.StartsWith(RecoveryPrefix, StringComparison.OrdinalIgnoreCase);
        if (recovery) code = code[RecoveryPrefix.Length..].Trim();
        if (!recovery && account.TotpSecret != null && Totp.Check(account.TotpSecret, code)) return true;
        if (!allowRecovery) return false;
        var used = account.RecoveryCodes.FirstOrDefault(c => string.Equals(c.Replace("-", ""), code.Replace("-", ""), StringComparison.OrdinalIgnoreCase));
        return used != null && account.RecoveryCodes.Remove(used);
    }

    private static List<string> NewRecoveryCodes() =>
        Enumerable.Range(0, 10).Select(_ => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4)).Insert(4, "-")).ToList();

    private static string EmailOf(Store.Account account) => account.Email == "" ? account.UserName : account.Email;

    private static string NewCode() => RandomNumberGenerator.GetInt32(100000, 1000000).ToString();

    private Store.Account Me(ServerCallContext context) =>
        store.Accounts.TryGetValue(sessions.Require(context).User, out var account) ? account
            : throw new RpcException(new Status(StatusCode.Unauthenticated, "The account no longer exists"));

    private static void CheckPassword(Store.Account account, string password)
    {
        if (account.Password != password) throw Invalid("Wrong password");
    }

    private static string CheckEmail(string email)
    {
        if (!MailAddress.TryCreate(email?.Trim(), out var address) || address.Address != email!.Trim()) throw Invalid("Invalid e-mail address");
        return address.Address;
    }

    /// <summary>With 2FA on, the code must be valid (recovery codes too); the error names 2FA otherwise.</summary>
    private static void CheckSecondFactor(Store.Account account, string code)
    {
        if (account.TotpSecret == null) return;
        if (string.IsNullOrWhiteSpace(code)) throw Invalid("2FA code required");
        if (!SecondFactor(account, code, true)) throw Invalid("Invalid 2FA code");
    }

    // ---- two-factor authentication ----

    public override Task<TwoFactorAuthStatusResult> Check2FAStatus(Empty request, ServerCallContext context)
    {
        var account = Me(context);
        lock (account) return Task.FromResult(new TwoFactorAuthStatusResult { IsEnabled = account.TotpSecret != null });
    }

    /// <summary>A new secret, used once Enable2FA gets a valid code for it.</summary>
    public override Task<TwoFactorAuthSetupResult> Setup2FA(Setup2FARequest request, ServerCallContext context)
    {
        var account = Me(context);
        lock (account)
        {
            CheckPassword(account, request.Password);
            if (account.TotpSecret != null) throw new RpcException(new Status(StatusCode.FailedPrecondition, "2FA is already enabled"));
            account.PendingTotpSecret = Totp.NewSecret();
            const string issuer = "CloudDriveFileSrv";
            return Task.FromResult(new TwoFactorAuthSetupResult
            {
                Secret = account.PendingTotpSecret,
                ProvisioningUri = $"otpauth://totp/{Uri.EscapeDataString(issuer + ":" + account.UserName)}?secret={account.PendingTotpSecret}"
                    + $"&issuer={issuer}&algorithm=SHA1&digits=6&period=30",
            });
        }
    }

    public override Task<TwoFactorAuthEnableResult> Enable2FA(TwoFactorAuthCodeRequest request, ServerCallContext context)
    {
        var account = Me(context);
        lock (account)
        {
            if (account.PendingTotpSecret == null) throw new RpcException(new Status(StatusCode.FailedPrecondition, "Set up 2FA first"));
            if (!Totp.Check(account.PendingTotpSecret, request.TotpCode)) throw Invalid("Invalid 2FA code");
            account.TotpSecret = account.PendingTotpSecret;
            account.PendingTotpSecret = null;
            account.RecoveryCodes = NewRecoveryCodes();
            log.LogInformation("2FA enabled for {User}", account.UserName);
            var result = new TwoFactorAuthEnableResult { Success = true };
            result.RecoveryCodes.AddRange(account.RecoveryCodes);
            return Task.FromResult(result);
        }
    }

    /// <summary>Takes a TOTP code or a recovery code.</summary>
    public override Task<TwoFactorAuthMessageResult> Disable2FA(TwoFactorAuthCodeRequest request, ServerCallContext context)
    {
        var account = Me(context);
        lock (account)
        {
            if (account.TotpSecret == null) throw new RpcException(new Status(StatusCode.FailedPrecondition, "2FA is not enabled"));
            if (!SecondFactor(account, request.TotpCode ?? "", true)) throw Invalid("Invalid 2FA code");
            account.TotpSecret = null;
            account.RecoveryCodes = new List<string>();
            log.LogInformation("2FA disabled for {User}", account.UserName);
            return Task.FromResult(new TwoFactorAuthMessageResult { Success = true, Message = "2FA disabled" });
        }
    }

    private Task<TwoFactorAuthRecoveryCodesResult> RecoveryCodes(TwoFactorAuthCodeRequest request, ServerCallContext context, bool regenerate)
    {
        var account = Me(context);
        lock (account)
        {
            if (account.TotpSecret == null) throw new RpcException(new Status(StatusCode.FailedPrecondition, "2FA is not enabled"));
            if (!SecondFactor(account, request.TotpCode ?? "", false)) throw Invalid("Invalid 2FA code");
            if (regenerate) account.RecoveryCodes = NewRecoveryCodes();
            var result = new TwoFactorAuthRecoveryCodesResult();
            result.RecoveryCodes.AddRange(account.RecoveryCodes);
            return Task.FromResult(result);
        }
    }

    public override Task<TwoFactorAuthRecoveryCodesResult> GetRecoveryCodes(TwoFactorAuthCodeRequest request, ServerCallContext context) =>
        RecoveryCodes(request, context, false);

    public override Task<TwoFactorAuthRecoveryCodesResult> RegenerateRecoveryCodes(TwoFactorAuthCodeRequest request, ServerCallContext context) =>
        RecoveryCodes(request, context, true);

    // ---- password and e-mail ----

    public override Task<FileOperationResult> ChangePassword(ChangePasswordRequest request, ServerCallContext context)
    {
        var account = Me(context);
        lock (account)
        {
            if (account.Password != request.OldPassword) return Task.FromResult(new FileOperationResult { ErrorMessage = "The old password is wrong" });
            if (string.IsNullOrEmpty(request.NewPassword)) return Task.FromResult(new FileOperationResult { ErrorMessage = "A new password is required" });
            if (account.TotpSecret != null && string.IsNullOrWhiteSpace(request.TotpCode))
                return Task.FromResult(new FileOperationResult { ErrorMessage = "2FA code required" });
            if (account.TotpSecret != null && !SecondFactor(account, request.TotpCode, true))
                return Task.FromResult(new FileOperationResult { ErrorMessage = "Invalid 2FA code" });
            account.Password = request.NewPassword;
        }
        log.LogInformation("Password changed for {User}", account.UserName);
        return Task.FromResult(new FileOperationResult { Success = true });
    }

    public override Task<Empty> SendChangeEmailCode(SendChangeEmailCodeRequest request, ServerCallContext context)
    {
        var account = Me(context);
        var email = CheckEmail(request.NewEmail);
        lock (account)
        {
            CheckPassword(account, request.Password);
            account.PendingEmail = email;
            account.EmailCode = NewCode();
            log.LogInformation("E-mail change code for {User} (to {Email}): {Code}", account.UserName, email, account.EmailCode);
        }
        return Task.FromResult(new Empty());
    }

    /// <summary>Needs the code that SendChangeEmailCode wrote to the log for the same address.</summary>
    public override Task<Empty> ChangeEmail(ChangeEmailRequest request, ServerCallContext context)
    {
        var account = Me(context);
        var email = CheckEmail(request.NewEmail);
        lock (account)
        {
            CheckPassword(account, request.Password);
            CheckSecondFactor(account, request.TotpCode);
            if (string.IsNullOrWhiteSpace(request.ChangeCode)) throw Invalid("The change code is required");
            if (account.EmailCode == null || account.PendingEmail != email || account.EmailCode != request.ChangeCode.Trim())
                throw Invalid("Invalid change code");
            account.Email = email;
            account.EmailConfirmed = true;
            account.PendingEmail = account.EmailCode = null;
        }
        log.LogInformation("E-mail of {User} changed to {Email}", account.UserName, email);
        return Task.FromResult(new Empty());
    }

    public override Task<Empty> ChangeEmailAndPassword(ChangeEmailAndPasswordRequest request, ServerCallContext context)
    {
        var account = Me(context);
        var email = CheckEmail(request.NewEmail);
        if (string.IsNullOrEmpty(request.NewPassword)) throw Invalid("A new password is required");
        lock (account)
        {
            account.Email = email;
            account.EmailConfirmed = false;
            account.Password = request.NewPassword;
        }
        log.LogInformation("E-mail and password of {User} changed", account.UserName);
        return Task.FromResult(new Empty());
    }

    public override Task<Empty> SendConfirmEmail(Empty request, ServerCallContext context)
    {
        var account = Me(context);
        lock (account)
        {
            account.ConfirmCode = NewCode();
            log.LogInformation("E-mail confirmation code for {User} ({Email}): {Code}", account.UserName, EmailOf(account), account.ConfirmCode);
        }
        return Task.FromResult(new Empty());
    }

    public override Task<Empty> ConfirmEmail(ConfirmEmailRequest request, ServerCallContext context)
    {
        var account = Me(context);
        lock (account)
        {
            if (account.ConfirmCode == null || account.ConfirmCode != request.ConfirmCode?.Trim()) throw Invalid("Invalid confirmation code");
            account.EmailConfirmed = true;
            account.ConfirmCode = null;
        }
        return Task.FromResult(new Empty());
    }
}
