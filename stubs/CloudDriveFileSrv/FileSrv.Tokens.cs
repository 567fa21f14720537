// Part of the stand-in for the cloud-drive server (see Program.cs): the gRPC service's API-token
// RPCs.
using System.Security.Cryptography;
using CloudDriveSrv.Protos;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using StringValue = CloudDriveSrv.Protos.StringValue;

namespace CloudDriveFileSrv;

/// <summary>This part: the API tokens, stored in ServerConfig.</summary>
public partial class FileSrv
{
    private static TokenInfo TokenOf(ServerConfig config, string token) =>
        config.Tokens.FirstOrDefault(t => t.Token == token)
        ?? throw new RpcException(new Status(StatusCode.NotFound, "No such token"));

    public override Task<ListTokensResult> ListTokens(Empty request, ServerCallContext context)
    {
        var config = Config(context);
        var result = new ListTokensResult();
        lock (config.Lock) result.Tokens.AddRange(config.Tokens.Select(t => t.Clone()));
        return Task.FromResult(result);
    }

    /// <summary>A new token with a random token string.</summary>
    public override Task<TokenInfo> CreateToken(CreateTokenRequest request, ServerCallContext context)
    {
        var config = Config(context);
        if (string.IsNullOrWhiteSpace(request.FriendlyName)) throw Invalid("A token name is required");
        var token = new TokenInfo
        {
            Token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24)),
            FriendlyName = request.FriendlyName.Trim(), RootDir = AppPath(request.RootDir),
            Permissions = request.Permissions ?? new TokenPermissions(), ExpiresIn = request.ExpiresIn,
            EnableGrpcLog = request.EnableGrpcLog, EnableStreamFileLog = request.EnableStreamFileLog,
        };
        lock (config.Lock) config.Tokens.Add(token);
        log.LogInformation("API token {Name} created", token.FriendlyName);
        return Task.FromResult(token.Clone());
    }

    /// <summary>Changes only the fields that are set.</summary>
    public override Task<TokenInfo> ModifyToken(ModifyTokenRequest request, ServerCallContext context)
    {
        var config = Config(context);
        if (request.HasFriendlyName && string.IsNullOrWhiteSpace(request.FriendlyName)) throw Invalid("A token name is required");
        lock (config.Lock)
        {
            var token = TokenOf(config, request.Token);
            if (request.HasRootDir) token.RootDir = AppPath(request.RootDir);
            if (request.Permissions != null) token.Permissions = request.Permissions;
            if (request.HasFriendlyName) token.FriendlyName = request.FriendlyName.Trim();
            if (request.HasExpiresIn) token.ExpiresIn = request.ExpiresIn;
            if (request.HasEnableGrpcLog) token.EnableGrpcLog = request.EnableGrpcLog;
            if (request.HasEnableStreamFileLog) token.EnableStreamFileLog = request.EnableStreamFileLog;
            return Task.FromResult(token.Clone());
        }
    }

    public override Task<Empty> RemoveToken(StringValue request, ServerCallContext context)
    {
        var config = Config(context);
        lock (config.Lock) config.Tokens.Remove(TokenOf(config, request.Value));
        return Task.FromResult(new Empty());
    }
}
