// Part of the stand-in for the cloud-drive server (see Program.cs): the gRPC service's settings
// RPCs: system, disk cache, web server, webhooks, log files.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CloudDriveSrv.Protos;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using StringValue = CloudDriveSrv.Protos.StringValue;

namespace CloudDriveFileSrv;

/// <summary>
/// This part: system settings, disk cache, web-server config and certificate, webhooks,
/// log files. All stored in ServerConfig; files under its StateDir.
/// </summary>
public partial class FileSrv
{
    /// <summary>A singleton of the stand-in (its state classes), for the parts that keep their own state.</summary>
    private static T Service<T>(ServerCallContext context) where T : notnull =>
        context.GetHttpContext().RequestServices.GetRequiredService<T>();

    private ServerConfig Config(ServerCallContext context)
    {
        sessions.Require(context);
        return Service<ServerConfig>(context);
    }

    private static string AppPath(string path) => "/" + string.Join('/', (path ?? "").Split('/', '\\', StringSplitOptions.RemoveEmptyEntries));

    public override Task<SystemSettings> GetSystemSettings(Empty request, ServerCallContext context)
    {
        var config = Config(context);
        lock (config.Lock) return Task.FromResult(config.Settings.Clone());
    }

    public override Task<Empty> SetSystemSettings(SystemSettings request, ServerCallContext context)
    {
        var config = Config(context);
        if (request.UpdateProxy is { ProxyType: ProxyType.Http or ProxyType.Socks5 } proxy)
        {
            if (string.IsNullOrWhiteSpace(proxy.Host)) throw Invalid("The proxy host is required");
            if (proxy.Port is 0 or > 65535) throw Invalid("The proxy port must be between 1 and 65535");
        }
        config.Apply(request);
        log.LogInformation("System settings changed");
        return Task.FromResult(new Empty());
    }

    // ---- disk cache ----

    /// <summary>The strategy set, and the size and number of the files in the disk-cache folder.</summary>
    public override Task<FileBufferDiskCacheStats> GetFileBufferDiskCacheStats(Empty request, ServerCallContext context)
    {
        var config = Config(context);
        var dir = new DirectoryInfo(config.DiskCacheDir);
        var files = dir.Exists ? dir.GetFiles("*", SearchOption.AllDirectories) : [];
        return Task.FromResult(new FileBufferDiskCacheStats
        {
            EvictionStrategy = config.EvictionStrategy,
            TotalSizeBytes = (ulong)files.Sum(f => f.Length), FileCount = (ulong)files.Length,
        });
    }

    public override Task<Empty> SetDiskCacheEvictionStrategy(SetDiskCacheEvictionStrategyRequest request, ServerCallContext context)
    {
        Config(context).EvictionStrategy = request.Strategy;
        return Task.FromResult(new Empty());
    }

    /// <summary>Empties the disk-cache folder.</summary>
    public override Task<Empty> PurgeFileBufferDiskCache(Empty request, ServerCallContext context)
    {
        var dir = new DirectoryInfo(Config(context).DiskCacheDir);
        if (dir.Exists)
        {
            foreach (var file in dir.EnumerateFiles()) file.Delete();
            foreach (var sub in dir.EnumerateDirectories()) sub.Delete(true);
        }
        log.LogInformation("Disk cache purged");
        return Task.FromResult(new Empty());
    }

    // ---- web server ----

    public override Task<WebServerConfig> GetWebServerConfig(Empty request, ServerCallContext context)
    {
        var config = Config(context);
        lock (config.Lock) return Task.FromResult(config.WebServer.Clone());
    }

    /// <summary>Stores the config; PEM text given in the request is written to certs/ and used instead of the files.</summary>
    public override Task<Empty> SetWebServerConfig(SetWebServerConfigRequest request, ServerCallContext context)
    {
        var config = Config(context);
        if (request.HttpPort is 0 or > 65535) throw Invalid("The HTTP port must be between 1 and 65535");
        if (request.EnableHttps && request.HttpsPort is 0 or > 65535) throw Invalid("The HTTPS port must be between 1 and 65535");
        string certFile = request.CertFile, keyFile = request.KeyFile;
        if (request.CertContent != "" || request.KeyContent != "")
        {
            try { X509Certificate2.CreateFromPem(request.CertContent, request.KeyContent).Dispose(); }
            catch (CryptographicException e) { throw Invalid("Invalid certificate or key: " + e.Message); }
            (certFile, keyFile) = ("certs/uploaded.crt", "certs/uploaded.key");
            Directory.CreateDirectory(config.InState("certs"));
            File.WriteAllText(config.InState(certFile), request.CertContent);
            File.WriteAllText(config.InState(keyFile), request.KeyContent);
        }
        if (request.EnableHttps && (!File.Exists(config.InState(certFile)) || !File.Exists(config.InState(keyFile))))
            throw new RpcException(new Status(StatusCode.FailedPrecondition, "HTTPS needs an existing certificate and key file"));
        lock (config.Lock)
            config.WebServer = new WebServerConfig
            {
                HttpPort = request.HttpPort, HttpsPort = request.HttpsPort, EnableHttps = request.EnableHttps,
                CertFile = certFile, KeyFile = keyFile,
            };
        log.LogInformation("Web server config changed: http {Http}, https {Https} ({Enabled})", request.HttpPort, request.HttpsPort, request.EnableHttps);
        return Task.FromResult(new Empty());
    }

    /// <summary>Writes a new self-signed certificate and its key to certs/server.crt and certs/server.key.</summary>
    public override Task<Empty> GenerateSelfSignedCert(GenerateSelfSignedCertRequest request, ServerCallContext context)
    {
        var config = Config(context);
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(System.Net.IPAddress.Loopback);
        req.CertificateExtensions.Add(names.Build());
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        Directory.CreateDirectory(config.InState("certs"));
        File.WriteAllText(config.InState("certs/server.crt"), cert.ExportCertificatePem());
        File.WriteAllText(config.InState("certs/server.key"), rsa.ExportPkcs8PrivateKeyPem());
        lock (config.Lock)
        {
            config.WebServer.CertFile = "certs/server.crt";
            config.WebServer.KeyFile = "certs/server.key";
        }
        log.LogInformation("Self-signed certificate written to {Path}", config.InState("certs/server.crt"));
        return Task.FromResult(new Empty());
    }

    // ---- webhooks: one file each in the webhooks folder ----

    private const string WebhookTemplate = """
        # Webhook configuration (kept as a file in the webhooks folder).
        # Placeholders in url and body: {event}, {path}, {new_path}, {device_name}, {time}
        [hook]
        enabled = true
        events = ["file_created", "file_deleted", "file_renamed"]
        method = "POST"
        url = "http://127.0.0.1:8080/notify"
        content_type = "application/json"
        body = '{"event": "{event}", "path": "{path}", "new_path": "{new_path}", "device": "{device_name}", "time": "{time}"}'
        """;

    private string WebhookFile(ServerCallContext context, string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName) || fileName != Path.GetFileName(fileName) || fileName is "." or ".."
            || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw Invalid("Invalid webhook file name");
        return Path.Combine(Config(context).WebhookDir, fileName);
    }

    public override Task<StringResult> GetWebhookConfigTemplate(Empty request, ServerCallContext context)
    {
        Config(context);
        return Task.FromResult(new StringResult { Result = WebhookTemplate });
    }

    public override Task<WebhookList> GetWebhookConfigs(Empty request, ServerCallContext context)
    {
        var dir = new DirectoryInfo(Config(context).WebhookDir);
        var result = new WebhookList();
        if (dir.Exists)
            result.Webhooks.AddRange(dir.EnumerateFiles().OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                .Select(f => new WebhookInfo { FileName = f.Name, Content = File.ReadAllText(f.FullName) }));
        return Task.FromResult(result);
    }

    public override Task<Empty> AddWebhookConfig(WebhookRequest request, ServerCallContext context)
    {
        var file = WebhookFile(context, request.FileName);
        if (string.IsNullOrWhiteSpace(request.Content)) throw Invalid("The webhook configuration is empty");
        if (File.Exists(file)) throw new RpcException(new Status(StatusCode.AlreadyExists, "A webhook with this file name exists"));
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, request.Content);
        return Task.FromResult(new Empty());
    }

    public override Task<Empty> ChangeWebhookConfig(WebhookRequest request, ServerCallContext context)
    {
        var file = WebhookFile(context, request.FileName);
        if (string.IsNullOrWhiteSpace(request.Content)) throw Invalid("The webhook configuration is empty");
        if (!File.Exists(file)) throw new RpcException(new Status(StatusCode.NotFound, "No webhook with this file name"));
        File.WriteAllText(file, request.Content);
        return Task.FromResult(new Empty());
    }

    public override Task<Empty> RemoveWebhookConfig(StringValue request, ServerCallContext context)
    {
        var file = WebhookFile(context, request.Value);
        if (!File.Exists(file)) throw new RpcException(new Status(StatusCode.NotFound, "No webhook with this file name"));
        File.Delete(file);
        return Task.FromResult(new Empty());
    }

    // ---- log files ----

    public override Task<ListLogFileResult> ListLogFiles(Empty request, ServerCallContext context)
    {
        var dir = new DirectoryInfo(Config(context).LogDir);
        var result = new ListLogFileResult();
        if (dir.Exists)
            result.LogFiles.AddRange(dir.EnumerateFiles().OrderBy(f => f.Name)
                .Select(f => new LogFileRecord { FileSizeBytes = (ulong)f.Length, FileName = f.Name, WriteTime = Timestamp.FromDateTime(f.LastWriteTimeUtc) }));
        return Task.FromResult(result);
    }
}
