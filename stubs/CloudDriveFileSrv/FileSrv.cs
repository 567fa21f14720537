// Part of the stand-in for the cloud-drive server (see Program.cs): the gRPC service itself:
// sign-in, system information and the push stream.
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using CloudDriveSrv.Protos;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

namespace CloudDriveFileSrv;

/// <summary>
/// The stand-in's gRPC service. RPCs not overridden in one of its parts answer Unimplemented.
/// This part: sign-in, account reset, system and runtime information, the push stream.
/// </summary>
public partial class FileSrv(Sessions sessions, PushHub push, Store store, ILogger<FileSrv> log)
    : CloudDriveSrv.Protos.CloudDriveFileSrv.CloudDriveFileSrvBase
{
    private static readonly DateTime Started = DateTime.UtcNow;

    private static RpcException Invalid(string message) => new(new Status(StatusCode.InvalidArgument, message));

    private JWTToken Token(string user, ServerCallContext context)
    {
        var (token, expires) = sessions.Issue(user, context);
        return new JWTToken { Success = true, Token = token, Expiration = Timestamp.FromDateTime(expires) };
    }

    public override Task<JWTToken> GetToken(GetTokenRequest request, ServerCallContext context)
    {
        var (account, error) = SignIn(request.UserName, request.Password, request.TotpCode);
        return Task.FromResult(account != null
            ? Token(account.UserName, context)
            : new JWTToken { Success = false, ErrorMessage = error });
    }

    /// <summary>Signs the server itself in to the account (GetSystemInfo's IsLogin) until a full logout.</summary>
    public override Task<FileOperationResult> Login(UserLoginRequest request, ServerCallContext context)
    {
        var (account, error) = SignIn(request.UserName, request.Password, null);
        if (account != null) store.SignedIn = account.UserName;
        return Task.FromResult(account != null
            ? new FileOperationResult { Success = true }
            : new FileOperationResult { Success = false, ErrorMessage = error });
    }

    /// <summary>Login for an account with 2FA on; it answers with the token at once.</summary>
    public override async Task<JWTToken> LoginWith2FA(LoginWith2FARequest request, ServerCallContext context)
    {
        var token = await GetToken(new GetTokenRequest { UserName = request.UserName, Password = request.Password, TotpCode = request.TotpCode }, context);
        if (token.Success) store.SignedIn = store.Accounts[request.UserName].UserName;
        return token;
    }

    public override Task<FileOperationResult> Register(UserRegisterRequest request, ServerCallContext context)
    {
        if (string.IsNullOrWhiteSpace(request.UserName) || string.IsNullOrEmpty(request.Password))
            return Task.FromResult(new FileOperationResult { ErrorMessage = "User name and password are required" });
        var added = store.Accounts.TryAdd(request.UserName, new Store.Account { UserName = request.UserName, Password = request.Password });
        return Task.FromResult(added
            ? new FileOperationResult { Success = true }
            : new FileOperationResult { ErrorMessage = "User already exists" });
    }

    /// <summary>
    /// A sign-in through another service (a plain stand-in): the tokens name no account, so the user
    /// is named after the cloud and the token given, and is added on its first sign-in.
    /// </summary>
    public override Task<JWTToken> LoginWithThirdPartyAccount(LoginWithThirdPartyAccountRequest request, ServerCallContext context)
    {
        var token = request.RefreshToken != "" ? request.RefreshToken : request.AccessToken;
        if (string.IsNullOrWhiteSpace(request.CloudName) || string.IsNullOrWhiteSpace(token))
            return Task.FromResult(new JWTToken { Success = false, ErrorMessage = "A cloud name and a token are required" });
        var user = $"{request.CloudName}-{Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(token)))[..8]}";
        store.Accounts.TryAdd(user, new Store.Account { UserName = user, Password = Guid.NewGuid().ToString("N") });
        return Task.FromResult(Token(user, context));
    }

    /// <summary>The e-mail is a stand-in: the reset code goes to the server's log.</summary>
    public override Task<Empty> SendResetAccountEmail(SendResetAccountEmailRequest request, ServerCallContext context)
    {
        if (!store.Accounts.TryGetValue(request.Email, out var account)) throw Invalid("No account with this e-mail");
        account.ResetCode = Random.Shared.Next(100000, 1000000).ToString();
        log.LogInformation("Reset code for {User}: {Code}", account.UserName, account.ResetCode);
        return Task.FromResult(new Empty());
    }

    public override Task<Empty> ResetAccount(ResetAccountRequest request, ServerCallContext context)
    {
        var account = store.Accounts.Values.FirstOrDefault(a => a.ResetCode != null && a.ResetCode == request.ResetCode)
            ?? throw Invalid("Invalid reset code");
        if (string.IsNullOrEmpty(request.NewPassword)) throw Invalid("A new password is required");
        account.Password = request.NewPassword;
        account.ResetCode = null;
        return Task.FromResult(new Empty());
    }

    /// <summary>Ends the caller's session; a full logout (LogoutFromCloudFS) also signs the server out.</summary>
    public override Task<FileOperationResult> Logout(UserLogoutRequest request, ServerCallContext context)
    {
        sessions.End(sessions.Require(context).Id);
        if (request.LogoutFromCloudFS) store.SignedIn = null;
        return Task.FromResult(new FileOperationResult { Success = true });
    }

    /// <summary>Whether the server itself is signed in, and to which account: the login page then asks only for a token.</summary>
    public override Task<CloudDriveSystemInfo> GetSystemInfo(Empty request, ServerCallContext context)
    {
        var user = store.SignedIn;
        return Task.FromResult(new CloudDriveSystemInfo { IsLogin = user != null, UserName = user ?? "" });
    }

    /// <summary>The version is the one an UpdateSystem installed, else the stand-in's own.</summary>
    public override Task<RuntimeInfo> GetRuntimeInfo(Empty request, ServerCallContext context) =>
        Task.FromResult(new RuntimeInfo
        {
            ProductName = "CloudDriveFileSrv (stand-in)",
            ProductVersion = Service<ServerConfig>(context).Version,
            OsInfo = RuntimeInformation.OSDescription,
        });

    public override Task<RunInfo> GetRunningInfo(Empty request, ServerCallContext context)
    {
        sessions.Require(context);
        var process = System.Diagnostics.Process.GetCurrentProcess();
        var uptime = DateTime.UtcNow - Started;
        return Task.FromResult(new RunInfo
        {
            CpuUsage = 100 * process.TotalProcessorTime.TotalSeconds / Environment.ProcessorCount / Math.Max(1, uptime.TotalSeconds),
            MemUsageKB = (ulong)process.WorkingSet64 / 1024,
            TotalMemoryKB = (ulong)GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024,
            Uptime = (ulong)uptime.TotalSeconds,
            DownloadBytesPerSecond = SpeedMeter.Download.BytesPerSecond,
            UploadBytesPerSecond = SpeedMeter.Upload.BytesPerSecond,
            FhTableCount = (ulong)OpenFiles.Count,
        });
    }

    public override Task<GetAllTasksCountResult> GetAllTasksCount(Empty request, ServerCallContext context)
    {
        sessions.Require(context);
        return Task.FromResult(TasksCount(context));
    }

    private static GetAllTasksCountResult TasksCount(ServerCallContext context) => Service<TaskCounts>(context).Current;

    public override Task<AccountStatusResult> GetAccountStatus(Empty request, ServerCallContext context) =>
        Task.FromResult(new AccountStatusResult { UserName = sessions.Require(context).User });

    public override Task<OnlineDevices> GetOnlineDevices(Empty request, ServerCallContext context)
    {
        var user = sessions.Require(context).User;
        var result = new OnlineDevices();
        result.Devices.AddRange(sessions.All.Where(s => s.User == user).Select(s => new Device
        {
            DeviceId = s.Id, DeviceName = s.Device, OsType = OsTypeOf(s.Device), IpAddress = s.Address,
            LastUpdateTime = Timestamp.FromDateTime(s.LastSeen),
        }));
        return Task.FromResult(result);
    }

    /// <summary>The system a browser's user agent names, as the devices page spells it ("" when unknown).</summary>
    private static string OsTypeOf(string userAgent) =>
        userAgent.Contains("Android") ? "Android"
        : userAgent.Contains("iPhone") || userAgent.Contains("iPad") ? "iOS"
        : userAgent.Contains("Windows") ? "Windows"
        : userAgent.Contains("Mac OS") ? "MacOS"
        : userAgent.Contains("Linux") ? "Linux"
        : "";

    private Task<T> Signed<T>(ServerCallContext context, T result)
    {
        sessions.Require(context);
        return Task.FromResult(result);
    }

    /// <summary>Sends the task counts at once, then every message the hub fans out, until the call ends.</summary>
    public override async Task PushMessage(Empty request, IServerStreamWriter<CloudDrivePushMessage> responseStream, ServerCallContext context)
    {
        var channel = push.Open(sessions.Require(context).Id);
        try
        {
            await responseStream.WriteAsync(new CloudDrivePushMessage
            {
                MessageType = CloudDrivePushMessage.Types.MessageType.CopyTaskCount, TransferTaskStatus = TasksCount(context),
            });
            await foreach (var message in channel.Reader.ReadAllAsync(context.CancellationToken))
                await responseStream.WriteAsync(message);
        }
        catch (OperationCanceledException) { }
        finally
        {
            push.Close(channel);
        }
    }
}
