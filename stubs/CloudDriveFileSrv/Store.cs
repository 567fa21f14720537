// Part of the stand-in for the cloud-drive server (see Program.cs): its accounts, the server's own
// sign-in and the DataRoot folder.
using System.Collections.Concurrent;

namespace CloudDriveFileSrv;

/// <summary>
/// The stand-in's state: the accounts, the account the server itself is signed in to, and the folder
/// whose top-level folders are the clouds.
/// </summary>
public sealed class Store
{
    public sealed class Account
    {
        public string UserName { get; set; } = "";
        public string Password { get; set; } = "";
        public string? ResetCode { get; set; }
        /// <summary>Blank: the user name is the e-mail.</summary>
        public string Email { get; set; } = "";
        public bool EmailConfirmed { get; set; }
        public string? PendingEmail { get; set; }
        public string? EmailCode { get; set; }
        public string? ConfirmCode { get; set; }
        /// <summary>The TOTP secret while 2FA is on; the pending one between Setup2FA and Enable2FA.</summary>
        public string? TotpSecret { get; set; }
        public string? PendingTotpSecret { get; set; }
        /// <summary>Unused recovery codes; each works once.</summary>
        public List<string> RecoveryCodes { get; set; } = new();
    }

    public string DataRoot { get; }
    public ConcurrentDictionary<string, Account> Accounts { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>The account that signed the server in (Login), until a full logout; null while signed out.</summary>
    public string? SignedIn { get; set; }

    public Store(IConfiguration config)
    {
        DataRoot = DataRootOf(config);
        foreach (var account in config.GetSection("Accounts").Get<Account[]>() ?? [])
            Accounts[account.UserName] = account;
    }

    public static string DataRootOf(IConfiguration config) => Path.GetFullPath(config["DataRoot"] ?? "data");

    /// <summary>The account whose user name and password match, or null.</summary>
    public Account? Check(string userName, string password) =>
        Accounts.TryGetValue(userName ?? "", out var account) && account.Password == password ? account : null;
}
