// Part of the stand-in for the cloud-drive server (see Program.cs): the gRPC service's WebDAV
// config and user RPCs.
using CloudDriveSrv.Protos;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using StringValue = CloudDriveSrv.Protos.StringValue;

namespace CloudDriveFileSrv;

/// <summary>This part: the WebDAV server's config and users, stored in ServerConfig.</summary>
public partial class FileSrv
{
    private static DavUser DavUserOf(ServerConfig config, string userName) =>
        config.Dav.Users.FirstOrDefault(u => u.UserName == userName)
        ?? throw new RpcException(new Status(StatusCode.NotFound, $"No WebDAV user named {userName}"));

    private static void CheckDavUser(string userName, string rootPath)
    {
        if (string.IsNullOrWhiteSpace(userName)) throw Invalid("Invalid user name: a user name is required");
        if (userName.Any(char.IsWhiteSpace)) throw Invalid("Invalid user name: no spaces allowed");
        if (!rootPath.StartsWith('/')) throw Invalid("Invalid root path: it must start with /");
    }

    public override Task<DavServerConfig> GetDavServerConfig(Empty request, ServerCallContext context)
    {
        var config = Config(context);
        lock (config.Lock) return Task.FromResult(config.Dav.Clone());
    }

    /// <summary>Changes only the fields that are set.</summary>
    public override Task<Empty> SetDavServerConfig(ModifyDavServerConfigRequest request, ServerCallContext context)
    {
        var config = Config(context);
        lock (config.Lock)
        {
            var dav = config.Dav;
            if (request.HasEnableDavServer) dav.DavServerEnabled = request.EnableDavServer;
            if (request.HasEnableClouddriveAccount) dav.EnableClouddriveAccount = request.EnableClouddriveAccount;
            if (request.HasClouddriveAccountRootPath) dav.ClouddriveAccountRootPath = AppPath(request.ClouddriveAccountRootPath);
            if (request.HasClouddriveAccountReadOnly) dav.ClouddriveAccountReadOnly = request.ClouddriveAccountReadOnly;
            if (request.HasEnableAnonymousAccess) dav.EnableAnonymousAccess = request.EnableAnonymousAccess;
            if (request.HasAnonymousRootPath) dav.AnonymousRootPath = AppPath(request.AnonymousRootPath);
            if (request.HasAnonymousReadOnly) dav.AnonymousReadOnly = request.AnonymousReadOnly;
            if (request.HasEnableAccessLog) dav.EnableAccessLog = request.EnableAccessLog;
        }
        log.LogInformation("WebDAV server config changed");
        return Task.FromResult(new Empty());
    }

    public override Task<Empty> AddDavUser(AddDavUserRequest request, ServerCallContext context)
    {
        var config = Config(context);
        CheckDavUser(request.UserName, request.RootPath);
        if (string.IsNullOrEmpty(request.Password)) throw Invalid("Invalid password: a password is required");
        lock (config.Lock)
        {
            if (config.Dav.Users.Any(u => u.UserName == request.UserName))
                throw new RpcException(new Status(StatusCode.AlreadyExists, $"A WebDAV user named {request.UserName} already exists"));
            config.Dav.Users.Add(new DavUser
            {
                UserName = request.UserName, Password = request.Password, RootPath = AppPath(request.RootPath),
                ReadOnly = request.ReadOnly, Enabled = request.Enabled,
            });
        }
        log.LogInformation("WebDAV user {User} added", request.UserName);
        return Task.FromResult(new Empty());
    }

    public override Task<Empty> ModifyDavUser(ModifyDavUserRequest request, ServerCallContext context)
    {
        var config = Config(context);
        CheckDavUser(request.UserName, request.RootPath);
        lock (config.Lock)
        {
            var user = DavUserOf(config, request.UserName);
            if (request.Password != "") user.Password = request.Password;
            user.RootPath = AppPath(request.RootPath);
            user.ReadOnly = request.ReadOnly;
            user.Enabled = request.Enabled;
            user.Guest = request.Guest;
        }
        return Task.FromResult(new Empty());
    }

    public override Task<Empty> RemoveDavUser(StringValue request, ServerCallContext context)
    {
        var config = Config(context);
        lock (config.Lock) config.Dav.Users.Remove(DavUserOf(config, request.Value));
        log.LogInformation("WebDAV user {User} removed", request.Value);
        return Task.FromResult(new Empty());
    }
}
