// Part of the stand-in for the cloud-drive server (see Program.cs): the signed-in sessions and the
// JWTs that name them.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Grpc.Core;

namespace CloudDriveFileSrv;

/// <summary>
/// The signed-in sessions: each sign-in issues an HS256 JWT whose `sub` is the user name and whose
/// `jti` names the session; a session ends on logout or when its device is kicked out.
/// </summary>
public sealed class Sessions(IConfiguration config)
{
    public sealed record Session(string Id, string User, string Device, string Address, DateTime Created)
    {
        public DateTime LastSeen { get; set; } = Created;
    }

    private readonly byte[] _key = Encoding.UTF8.GetBytes(config["JwtKey"] ?? "stand-in");
    private readonly ConcurrentDictionary<string, Session> _sessions = new();

    public IEnumerable<Session> All => _sessions.Values;

    public (string Token, DateTime Expires) Issue(string user, ServerCallContext context)
    {
        var http = context.GetHttpContext();
        var id = Guid.NewGuid().ToString("N");
        var expires = DateTime.UtcNow.AddDays(30);
        _sessions[id] = new Session(id, user, http.Request.Headers.UserAgent.ToString(),
            http.Connection.RemoteIpAddress?.ToString() ?? "", DateTime.UtcNow);
        var header = Base64Url("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"u8.ToArray());
        var payload = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            ["sub"] = user, ["jti"] = id, ["exp"] = new DateTimeOffset(expires).ToUnixTimeSeconds()
        }));
        return ($"{header}.{payload}.{Sign(header + "." + payload)}", expires);
    }

    /// <summary>The session of the call's bearer token, or null when it is missing, forged, expired or ended.</summary>
    public Session? Find(ServerCallContext context)
    {
        var auth = context.RequestHeaders.GetValue("authorization");
        if (auth == null || !auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        return FindToken(auth[7..]);
    }

    /// <summary>The session of a raw token (e.g. the `token` query of a download URL), or null.</summary>
    public Session? FindToken(string? token)
    {
        var parts = (token ?? "").Trim().Split('.');
        if (parts.Length != 3 || !CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(Sign(parts[0] + "." + parts[1])), Encoding.ASCII.GetBytes(parts[2])))
            return null;
        using var doc = JsonDocument.Parse(Convert.FromBase64String(Pad(parts[1])));
        if (doc.RootElement.GetProperty("exp").GetInt64() < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
        if (!_sessions.TryGetValue(doc.RootElement.GetProperty("jti").GetString()!, out var session)) return null;
        session.LastSeen = DateTime.UtcNow;
        return session;
    }

    /// <summary>The session of the call; throws Unauthenticated when there is none.</summary>
    public Session Require(ServerCallContext context) =>
        Find(context) ?? throw new RpcException(new Status(StatusCode.Unauthenticated, "Login required"));

    public bool End(string id) => _sessions.TryRemove(id, out _);

    private string Sign(string data) => Base64Url(HMACSHA256.HashData(_key, Encoding.ASCII.GetBytes(data)));

    private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string Pad(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return s + new string('=', (4 - s.Length % 4) % 4);
    }
}
