using System.Collections.Concurrent;

namespace CloudDriveFileSrv;

/// <summary>The stand-in's state: the accounts, and the folder whose top-level folders are the clouds.</summary>
public sealed class Store
{
    public sealed class Account
    {
        public string UserName { get; set; } = "";
        public string Password { get; set; } = "";
        public string? ResetCode { get; set; }
    }

    public string DataRoot { get; }
    public ConcurrentDictionary<string, Account> Accounts { get; } = new(StringComparer.OrdinalIgnoreCase);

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
