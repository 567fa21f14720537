// Part of the stand-in for the cloud-drive server (see Program.cs): its cloud storages (the
// top-level folders of DataRoot), their logins and the promotions.
using CloudDriveSrv.Protos;

namespace CloudDriveFileSrv;

/// <summary>
/// The cloud storages: each top-level folder of DataRoot is one. A login to another service (which
/// the stand-in can't make) is recorded here with the folder it got; a folder without a record is a
/// plain local cloud. Also the promotions from the settings and what was done with them.
/// </summary>
public sealed class CloudApis
{
    public sealed class Entry
    {
        public string Folder { get; init; } = "";
        public string Name { get; init; } = "";
        public string UserName { get; init; } = "";
        public CloudAPIConfig Config { get; set; } = DefaultConfig();
    }

    public sealed class PromotionSetting
    {
        public string CloudName { get; set; } = "";
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string SubTitle { get; set; } = "";
        public string Url { get; set; } = "";
        public string Rules { get; set; } = "";
        public string Notice { get; set; } = "";
    }

    /// <summary>The cloud name of a folder that no login recorded.</summary>
    public const string LocalName = "LocalFsAPI";

    public object Lock { get; } = new();
    /// <summary>The recorded clouds by folder name.</summary>
    public Dictionary<string, Entry> Entries { get; } = new(StringComparer.Ordinal);
    /// <summary>0: no limit.</summary>
    public int MaxCloudApis { get; }
    public IReadOnlyList<PromotionSetting> Promotions { get; }
    /// <summary>Promotion results and actions the app reported, one line each.</summary>
    public List<string> PromotionLog { get; } = new();

    public CloudApis(IConfiguration config)
    {
        MaxCloudApis = config.GetValue("MaxCloudApis", 0);
        Promotions = config.GetSection("Promotions").Get<PromotionSetting[]>() ?? [];
    }

    public static CloudAPIConfig DefaultConfig() => new()
    {
        MaxDownloadThreads = 4, MaxUploadThreads = 2,
        MinReadLengthKB = 256, MaxReadLengthKB = 10240, DefaultReadLengthKB = 1024,
        MaxBufferPoolSizeMB = 256, MaxQueriesPerSecond = 10,
        ApiProxy = new ProxyInfo { ProxyType = ProxyType.System },
        DataProxy = new ProxyInfo { ProxyType = ProxyType.System },
        SupportDirectDownloadUrl = true,
    };
}
