// Part of the stand-in for the cloud-drive server (see Program.cs): its own settings, kept in
// memory, and the folder for its own files.
using CloudDriveSrv.Protos;
using LogLevel = CloudDriveSrv.Protos.LogLevel;

namespace CloudDriveFileSrv;

/// <summary>
/// The stand-in's own settings, kept in memory: system settings, web-server config, disk-cache
/// strategy, the WebDAV server config and users, the API tokens. Its own files (logs, certificates, webhooks, disk cache) live under StateDir,
/// next to DataRoot (setting `StateDir`, default `&lt;DataRoot&gt;.state`).
/// </summary>
public sealed class ServerConfig
{
    public object Lock { get; } = new();
    public string StateDir { get; }
    public SystemSettings Settings { get; }
    public WebServerConfig WebServer { get; set; }
    public EvictionStrategy EvictionStrategy { get; set; } = EvictionStrategy.Lru;
    /// <summary>The WebDAV server config; its user list is the stored WebDAV users.</summary>
    public DavServerConfig Dav { get; } = new()
    {
        DavServerPath = "/dav", EnableClouddriveAccount = true, ClouddriveAccountRootPath = "/",
        AnonymousRootPath = "/", AnonymousReadOnly = true,
    };
    public List<TokenInfo> Tokens { get; } = new();
    /// <summary>The version an UpdateSystem installed (the stand-in's own one until then), and whether one runs.</summary>
    public string? InstalledVersion { get; set; }
    public bool Updating { get; set; }
    private readonly IConfigurationSection _update;

    public ServerConfig(IConfiguration config)
    {
        StateDir = StateDirOf(config);
        _update = config.GetSection("Update");
        Settings = new SystemSettings
        {
            DirCacheTimeToLiveSecs = 60, MaxPreProcessTasks = 4, MaxProcessTasks = 4,
            TempFileLocation = Path.Combine(StateDir, "temp"),
            FileBufferDiskCacheLocation = Path.Combine(StateDir, "cache"),
            FileBufferDiskCacheMaxBytes = 1UL << 30, UploadDelaySecs = 5, StartDelaySecs = 0,
            UpdateChannel = UpdateChannel.Release,
            MaxDownloadSpeedKBytesPerSecond = 0, MaxUploadSpeedKBytesPerSecond = 0,
            DeviceName = Environment.MachineName, DirCachePersistence = true,
            FileLogLevel = LogLevel.Info, TerminalLogLevel = LogLevel.Info,
            BackupLogLevel = LogLevel.Info, RealtimeLogLevel = LogLevel.Info,
            UploadIgnoredExtensions = new StringList(), ProcessBlackList = new StringList(),
            OperatorPriorityOrder = new StringList { Values = { "Natural" } },
            UpdateProxy = new ProxyInfo { ProxyType = ProxyType.System },
        };
        var url = (config["urls"] ?? "").Split(';').FirstOrDefault() ?? "";
        WebServer = new WebServerConfig
        {
            HttpPort = Uri.TryCreate(url.Replace("*", "localhost").Replace("+", "localhost"), UriKind.Absolute, out var uri) ? (uint)uri.Port : 5000,
            HttpsPort = 443,
        };
    }

    /// <summary>The version installed: the one an UpdateSystem installed, else the stand-in's own.</summary>
    public string Version => InstalledVersion ?? typeof(ServerConfig).Assembly.GetName().Version?.ToString() ?? "";

    /// <summary>The update offered: the settings' Update:NewVersion, until it is the installed one.</summary>
    public UpdateResult Update()
    {
        var version = _update["NewVersion"] ?? "";
        lock (Lock)
            return version != "" && version != InstalledVersion
                ? new UpdateResult { HasUpdate = true, NewVersion = version, Description = _update["Description"] ?? "" }
                : new UpdateResult();
    }

    public static string StateDirOf(IConfiguration config) =>
        Path.GetFullPath(config["StateDir"] ?? Store.DataRootOf(config) + ".state");

    public string LogDir => Path.Combine(StateDir, "logs");
    public string WebhookDir => Path.Combine(StateDir, "webhooks");

    /// <summary>The disk-cache folder: the system setting, or the default under StateDir when it is blank.</summary>
    public string DiskCacheDir
    {
        get
        {
            var location = Settings.FileBufferDiskCacheLocation;
            return string.IsNullOrWhiteSpace(location) ? Path.Combine(StateDir, "cache") : InState(location);
        }
    }

    /// <summary>A path as the settings give it: absolute, or relative to StateDir.</summary>
    public string InState(string path) => Path.GetFullPath(Path.Combine(StateDir, path));

    /// <summary>Applies the fields that are set; lists, the proxy and the text fields are replaced as a whole.</summary>
    public void Apply(SystemSettings request)
    {
        var rest = request.Clone();
        lock (Lock)
        {
            if (rest.UploadIgnoredExtensions != null) Settings.UploadIgnoredExtensions = rest.UploadIgnoredExtensions;
            if (rest.ProcessBlackList != null) Settings.ProcessBlackList = rest.ProcessBlackList;
            if (rest.OperatorPriorityOrder != null) Settings.OperatorPriorityOrder = rest.OperatorPriorityOrder;
            if (rest.UpdateProxy != null) Settings.UpdateProxy = rest.UpdateProxy;
            if (rest.TempFileLocation != null) Settings.TempFileLocation = rest.TempFileLocation;
            if (rest.FileBufferDiskCacheLocation != null) Settings.FileBufferDiskCacheLocation = rest.FileBufferDiskCacheLocation;
            if (rest.DeviceName != null) Settings.DeviceName = rest.DeviceName;
            rest.UploadIgnoredExtensions = null;
            rest.ProcessBlackList = null;
            rest.OperatorPriorityOrder = null;
            rest.UpdateProxy = null;
            rest.TempFileLocation = null;
            rest.FileBufferDiskCacheLocation = null;
            rest.DeviceName = null;
            Settings.MergeFrom(rest);
        }
    }
}
