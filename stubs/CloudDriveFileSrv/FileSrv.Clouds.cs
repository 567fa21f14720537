// Part of the stand-in for the cloud-drive server (see Program.cs): the gRPC service's
// cloud-storage and promotion RPCs.
using CloudDriveSrv.Protos;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

namespace CloudDriveFileSrv;

/// <summary>
/// This part: the cloud storages and promotions. The logins to other services are a plain stand-in:
/// each accepted login becomes a new top-level folder of DataRoot, recorded in CloudApis under the
/// cloud's name and account (a local folder is linked in as it is). Promotions come from the settings.
/// </summary>
public partial class FileSrv
{
    private CloudApis Clouds(ServerCallContext context)
    {
        sessions.Require(context);
        return Service<CloudApis>(context);
    }

    /// <summary>The clouds in folder order, and the folder of each; drops records whose folder is gone.</summary>
    private List<(string Folder, CloudAPI Api)> ListClouds(CloudApis clouds)
    {
        lock (clouds.Lock)
        {
            var folders = new DirectoryInfo(store.DataRoot).EnumerateDirectories()
                .Where(d => !d.Name.StartsWith('.')).Select(d => d.Name).Order(StringComparer.Ordinal).ToList();
            foreach (var stale in clouds.Entries.Keys.Except(folders).ToList()) clouds.Entries.Remove(stale);
            return folders.Select(folder =>
            {
                clouds.Entries.TryGetValue(folder, out var entry);
                return (folder, new CloudAPI
                {
                    Name = entry?.Name ?? CloudApis.LocalName, UserName = entry?.UserName ?? folder,
                    Path = "/" + folder, SupportHttpDownload = true,
                });
            }).ToList();
        }
    }

    private string? FindCloud(CloudApis clouds, string name, string userName) =>
        ListClouds(clouds).FirstOrDefault(c => c.Api.Name == name && c.Api.UserName == userName).Folder;

    private static string? LimitReached(CloudApis clouds, int count) =>
        clouds.MaxCloudApis > 0 && count >= clouds.MaxCloudApis
            ? $"No more cloud storages can be added (at most {clouds.MaxCloudApis})" : null;

    private static APILoginResult LoginFailed(string message) => new() { Success = false, ErrorMessage = message };

    /// <summary>Records the login as a new top-level folder (or a link to localPath) named after folderHint, and pushes its creation.</summary>
    private APILoginResult AddCloud(ServerCallContext context, CloudApis clouds, string name, string userName, string folderHint, string? localPath = null)
    {
        string folder;
        lock (clouds.Lock)
        {
            var existing = ListClouds(clouds);
            if (LimitReached(clouds, existing.Count) is { } limit) return LoginFailed(limit);
            if (existing.Any(c => c.Api.Name == name && c.Api.UserName == userName))
                return LoginFailed("This cloud storage account is already added");
            var baseName = string.Concat(folderHint.Select(ch => ch == '/' || ch == '\\' || Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch)).Trim().TrimStart('.');
            if (baseName == "") baseName = "cloud";
            folder = baseName;
            for (var n = 2; Path.Exists(Path.Combine(store.DataRoot, folder)); n++) folder = $"{baseName}-{n}";
            var path = Path.Combine(store.DataRoot, folder);
            if (localPath != null) Directory.CreateSymbolicLink(path, localPath);
            else Directory.CreateDirectory(path);
            clouds.Entries[folder] = new CloudApis.Entry { Folder = folder, Name = name, UserName = userName };
        }
        log.LogInformation("Cloud storage {Name} ({User}) added as /{Folder}", name, userName, folder);
        DriveOf(context).Created("/" + folder);
        return new APILoginResult { Success = true };
    }

    /// <summary>An account name for a login whose tokens name no account: slug-1, slug-2, …</summary>
    private string NextAccount(CloudApis clouds, string name, string slug)
    {
        var taken = ListClouds(clouds).Where(c => c.Api.Name == name).Select(c => c.Api.UserName).ToHashSet();
        var n = 1;
        while (taken.Contains($"{slug}-{n}")) n++;
        return $"{slug}-{n}";
    }

    private APILoginResult OAuthLogin(ServerCallContext context, string name, string slug, string refreshToken, string accessToken)
    {
        var clouds = Clouds(context);
        if (string.IsNullOrWhiteSpace(refreshToken) && string.IsNullOrWhiteSpace(accessToken))
            return LoginFailed("An access token or a refresh token is required");
        lock (clouds.Lock)
        {
            // The account is numbered rather than read from the tokens, so the same tokens given
            // twice add two clouds (for example googledrive-1, then googledrive-2) instead of
            // failing the already-added check in AddCloud.
            var account = NextAccount(clouds, name, slug);
            return AddCloud(context, clouds, name, account, account);
        }
    }

    public override Task<CloudAPIList> GetAllCloudApis(Empty request, ServerCallContext context)
    {
        var result = new CloudAPIList();
        result.Apis.AddRange(ListClouds(Clouds(context)).Select(c => c.Api));
        return Task.FromResult(result);
    }

    public override Task<FileOperationResult> CanAddMoreCloudApis(Empty request, ServerCallContext context)
    {
        var clouds = Clouds(context);
        var limit = LimitReached(clouds, ListClouds(clouds).Count);
        return Task.FromResult(new FileOperationResult { Success = limit == null, ErrorMessage = limit ?? "" });
    }

    /// <summary>
    /// Removes the cloud: a linked local folder loses only its link; other folders are deleted when
    /// permanent_remove is set, else moved aside to removed-clouds in the stand-in's StateDir.
    /// </summary>
    public override Task<FileOperationResult> RemoveCloudAPI(RemoveCloudAPIRequest request, ServerCallContext context)
    {
        var clouds = Clouds(context);
        lock (clouds.Lock)
        {
            if (FindCloud(clouds, request.CloudName, request.UserName) is not { } folder)
                return Task.FromResult(new FileOperationResult { ErrorMessage = "No such cloud storage" });
            var dir = new DirectoryInfo(Path.Combine(store.DataRoot, folder));
            if (dir.LinkTarget != null) dir.Delete();
            else if (request.PermanentRemove) dir.Delete(true);
            else
            {
                var aside = Path.Combine(Service<ServerConfig>(context).StateDir, "removed-clouds");
                Directory.CreateDirectory(aside);
                dir.MoveTo(Path.Combine(aside, $"{folder}-{DateTime.UtcNow:yyyyMMddHHmmss}"));
            }
            clouds.Entries.Remove(folder);
            DriveOf(context).Deleted("/" + folder);
        }
        log.LogInformation("Cloud storage {Name} ({User}) removed", request.CloudName, request.UserName);
        return Task.FromResult(new FileOperationResult { Success = true });
    }

    public override Task<CloudAPIConfig> GetCloudAPIConfig(GetCloudAPIConfigRequest request, ServerCallContext context)
    {
        var clouds = Clouds(context);
        lock (clouds.Lock)
        {
            if (FindCloud(clouds, request.CloudName, request.UserName) is not { } folder)
                throw new RpcException(new Status(StatusCode.NotFound, "No such cloud storage"));
            return Task.FromResult(clouds.Entries.TryGetValue(folder, out var entry) ? entry.Config.Clone() : CloudApis.DefaultConfig());
        }
    }

    public override Task<Empty> SetCloudAPIConfig(SetCloudAPIConfigRequest request, ServerCallContext context)
    {
        var clouds = Clouds(context);
        lock (clouds.Lock)
        {
            if (FindCloud(clouds, request.CloudName, request.UserName) is not { } folder)
                throw new RpcException(new Status(StatusCode.NotFound, "No such cloud storage"));
            if (!clouds.Entries.TryGetValue(folder, out var entry))
                clouds.Entries[folder] = entry = new CloudApis.Entry { Folder = folder, Name = request.CloudName, UserName = request.UserName };
            var config = request.Config?.Clone() ?? CloudApis.DefaultConfig();
            config.SupportDirectDownloadUrl = true;
            entry.Config = config;
        }
        return Task.FromResult(new Empty());
    }

    // ---- logins with account details ----

    public override Task<APILoginResult> APILoginWebDav(LoginWebDavRequest request, ServerCallContext context)
    {
        var clouds = Clouds(context);
        if (!Uri.TryCreate(request.ServerUrl, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            return Task.FromResult(LoginFailed("A server URL (http or https) is required"));
        if (string.IsNullOrWhiteSpace(request.UserName)) return Task.FromResult(LoginFailed("A user name is required"));
        // Only the URL's form and a non-blank user name are checked; nothing is sent to the
        // server, so a login with an unreachable server or a wrong account still succeeds here,
        // whereas a real WebDAV login has to reach the server to know whether the account works.
        var account = $"{request.UserName.Trim()}@{uri.Authority}";
        return Task.FromResult(AddCloud(context, clouds, "WebDAV", account, "webdav-" + account));
    }

    public override Task<APILoginResult> APILoginS3(LoginS3Request request, ServerCallContext context)
    {
        var clouds = Clouds(context);
        if (string.IsNullOrWhiteSpace(request.AccessKeyId)) return Task.FromResult(LoginFailed("An access key ID is required"));
        if (string.IsNullOrWhiteSpace(request.SecretAccessKey)) return Task.FromResult(LoginFailed("A secret access key is required"));
        if (string.IsNullOrWhiteSpace(request.Bucket)) return Task.FromResult(LoginFailed("A bucket is required"));
        if (request.Endpoint != "" && !Uri.TryCreate(request.Endpoint, UriKind.Absolute, out _))
            return Task.FromResult(LoginFailed("The endpoint is not a valid URL"));
        // The key ID and secret are only checked for being non-blank and the bucket is never
        // contacted, so wrong keys or a missing bucket still succeed here, where a real S3 client
        // gets an error from the service on its first request.
        var account = request.Endpoint == "" ? request.Bucket.Trim() : $"{request.Bucket.Trim()}@{new Uri(request.Endpoint).Authority}";
        return Task.FromResult(AddCloud(context, clouds, "S3", account, "s3-" + request.Bucket.Trim()));
    }

    public override Task<APILoginResult> APILoginCloudDrive(LoginCloudDriveRequest request, ServerCallContext context)
    {
        var clouds = Clouds(context);
        if (!Uri.TryCreate(request.GrpcUrl, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            return Task.FromResult(LoginFailed("A server URL (http or https) is required"));
        if (string.IsNullOrWhiteSpace(request.Token)) return Task.FromResult(LoginFailed("An API token is required"));
        // The token is only checked for being non-blank; nothing is sent to the server at GrpcUrl,
        // so any token is accepted.
        return Task.FromResult(AddCloud(context, clouds, "CloudDrive", uri.Authority, "clouddrive-" + uri.Authority));
    }

    /// <summary>Links an existing folder of this machine in as a cloud.</summary>
    public override Task<APILoginResult> APIAddLocalFolder(AddLocalFolderRequest request, ServerCallContext context)
    {
        var clouds = Clouds(context);
        var path = request.LocalFolderPath?.Trim() ?? "";
        if (path == "" || !Path.IsPathFullyQualified(path)) return Task.FromResult(LoginFailed("A full local folder path is required"));
        path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        if (!Directory.Exists(path)) return Task.FromResult(LoginFailed("The folder does not exist"));
        var root = Path.TrimEndingDirectorySeparator(store.DataRoot);
        if (path == root || path.StartsWith(root + Path.DirectorySeparatorChar) || root.StartsWith(path + Path.DirectorySeparatorChar) || Path.GetPathRoot(path) == path)
            return Task.FromResult(LoginFailed("This folder holds or is inside the clouds' folder"));
        return Task.FromResult(AddCloud(context, clouds, CloudApis.LocalName, path, Path.GetFileName(path), path));
    }

    public override Task<APILoginResult> ApiLoginGoogleDriveRefreshToken(LoginGoogleDriveRefreshTokenRequest request, ServerCallContext context)
    {
        var clouds = Clouds(context);
        if (string.IsNullOrWhiteSpace(request.ClientId) || string.IsNullOrWhiteSpace(request.ClientSecret) || string.IsNullOrWhiteSpace(request.RefreshToken))
            return Task.FromResult(LoginFailed("Client ID, client secret and refresh token are required"));
        // The client ID and client secret are checked for being non-blank and then dropped; no
        // OAuth 2.0 token exchange with the provider's token endpoint takes place, unlike a real
        // refresh-token login.
        return Task.FromResult(OAuthLogin(context, "GoogleDrive", "googledrive", request.RefreshToken, ""));
    }

    // ---- OAuth logins: the tokens given are taken as they are ----

    public override Task<APILoginResult> APILoginOneDriveOAuth(LoginOneDriveOAuthRequest request, ServerCallContext context) =>
        Task.FromResult(OAuthLogin(context, "OneDrive", "onedrive", request.RefreshToken, request.AccessToken));

    public override Task<APILoginResult> ApiLoginGoogleDriveOAuth(LoginGoogleDriveOAuthRequest request, ServerCallContext context) =>
        Task.FromResult(OAuthLogin(context, "GoogleDrive", "googledrive", request.RefreshToken, request.AccessToken));

    public override Task<APILoginResult> APILoginAliyundriveOAuth(LoginAliyundriveOAuthRequest request, ServerCallContext context) =>
        Task.FromResult(OAuthLogin(context, "阿里云盘Open", "aliyundrive", request.RefreshToken, request.AccessToken));

    public override Task<APILoginResult> APILoginBaiduPanOAuth(LoginBaiduPanOAuthRequest request, ServerCallContext context) =>
        Task.FromResult(OAuthLogin(context, "百度网盘", "baidupan", request.RefreshToken, request.AccessToken));

    public override Task<APILoginResult> ApiLoginXunleiOAuth(LoginXunleiOAuthRequest request, ServerCallContext context) =>
        Task.FromResult(OAuthLogin(context, "迅雷云盘", "xunlei", request.RefreshToken, request.AccessToken));

    public override Task<APILoginResult> ApiLoginXunleiOpenOAuth(LoginXunleiOpenOAuthRequest request, ServerCallContext context) =>
        Task.FromResult(OAuthLogin(context, "迅雷云盘", "xunlei", request.RefreshToken, request.AccessToken));

    public override Task<APILoginResult> ApiLogin123panOAuth(Login123panOAuthRequest request, ServerCallContext context) =>
        Task.FromResult(OAuthLogin(context, "123云盘", "123pan", request.RefreshToken, request.AccessToken));

    public override Task<APILoginResult> APILogin115OpenOAuth(Login115OpenOAuthRequest request, ServerCallContext context) =>
        Task.FromResult(OAuthLogin(context, "115open", "115open", request.RefreshToken, request.AccessToken));

    // ---- QR-code logins: the QR content, a scan a moment later, then the cloud is added ----

    private async Task QRCodeLogin(string name, string slug, IServerStreamWriter<QRCodeScanMessage> stream, ServerCallContext context)
    {
        var clouds = Clouds(context);
        if (LimitReached(clouds, ListClouds(clouds).Count) is { } limit)
        {
            await stream.WriteAsync(new QRCodeScanMessage { MessageType = QRCodeScanMessageType.Error, Message = limit });
            return;
        }
        // The link sits on the reserved .invalid domain, which never resolves, so a phone scanning
        // this code reaches no login service; a real QR-code login shows content from the provider
        // and waits for the user's scan.
        await stream.WriteAsync(new QRCodeScanMessage
        {
            MessageType = QRCodeScanMessageType.ShowImageContent,
            Message = $"https://qrcode-login.invalid/{slug}?session={Guid.NewGuid():N}",
        });
        // The scan and the confirmation follow on fixed two-second timers, not on anything done on
        // a phone; a cancelled call throws out of Task.Delay here and no cloud is added.
        await Task.Delay(TimeSpan.FromSeconds(2), context.CancellationToken);
        await stream.WriteAsync(new QRCodeScanMessage { MessageType = QRCodeScanMessageType.ChangeStatus, Message = "Scanned: confirm the sign-in on the phone" });
        await Task.Delay(TimeSpan.FromSeconds(2), context.CancellationToken);
        APILoginResult result;
        lock (clouds.Lock)
        {
            var account = NextAccount(clouds, name, slug);
            result = AddCloud(context, clouds, name, account, account);
        }
        await stream.WriteAsync(result.Success
            ? new QRCodeScanMessage { MessageType = QRCodeScanMessageType.Close, Message = "Signed in" }
            : new QRCodeScanMessage { MessageType = QRCodeScanMessageType.Error, Message = result.ErrorMessage });
    }

    public override Task APILoginAliyunDriveQRCode(LoginAliyundriveQRCodeRequest request, IServerStreamWriter<QRCodeScanMessage> responseStream, ServerCallContext context) =>
        request.UseOpenAPI
            ? QRCodeLogin("阿里云盘Open", "aliyundrive-open", responseStream, context)
            : QRCodeLogin("阿里云盘", "aliyundrive", responseStream, context);

    public override Task APILogin115OpenQRCode(Empty request, IServerStreamWriter<QRCodeScanMessage> responseStream, ServerCallContext context) =>
        QRCodeLogin("115open", "115open", responseStream, context);

    public override Task APILogin189QRCode(Empty request, IServerStreamWriter<QRCodeScanMessage> responseStream, ServerCallContext context) =>
        QRCodeLogin("天翼云盘", "cloud189", responseStream, context);

    // ---- promotions (an ad service: the list from the settings; results and actions recorded) ----

    private static Promotion ToPromotion(CloudApis.PromotionSetting p) => new()
    {
        Id = p.Id, Title = p.Title, SubTitle = p.SubTitle, Url = p.Url, Rules = p.Rules, Notice = p.Notice,
    };

    public override Task<GetPromotionsResult> GetPromotionsByCloud(CloudAPIRequest request, ServerCallContext context)
    {
        var result = new GetPromotionsResult();
        result.Promotions.AddRange(Clouds(context).Promotions.Where(p => p.CloudName == request.CloudName).Select(ToPromotion));
        return Task.FromResult(result);
    }

    private Empty RecordPromotion(CloudApis clouds, string line)
    {
        lock (clouds.Lock) clouds.PromotionLog.Add($"{DateTime.UtcNow:O} {line}");
        log.LogInformation("Promotion: {Line}", line);
        return new Empty();
    }

    public override Task<Empty> UpdatePromotionResultByCloud(UpdatePromotionResultByCloudRequest request, ServerCallContext context) =>
        Task.FromResult(RecordPromotion(Clouds(context),
            $"result updated: cloud {request.CloudName}, account {request.CloudAccountId}, promotion {request.PromotionId}"));

    public override Task<Empty> SendPromotionAction(SendPromotionActionRequest request, ServerCallContext context) =>
        Task.FromResult(RecordPromotion(Clouds(context),
            $"action: cloud {request.CloudName}, account {request.CloudAccountId}, promotion {request.PromotionId}"));
}
