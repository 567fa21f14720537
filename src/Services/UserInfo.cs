/*
 * Plain data holders for the signed-in user, drive space and each mounted storage backend.
 * CloudApiImageMapping is the only part with behavior: it maps a backend name to an icon path and
 * falls back to a default image. Name lookups use the dictionary's default comparer, so they are
 * exact and case-sensitive.
 */
namespace CloudDriveModern.Services
{
    /// <summary>
    /// 用户信息类
    /// </summary>
    public class UserInfo
    {
        /// <summary>
        /// 用户名
        /// </summary>
        public string Username { get; set; } = string.Empty;

        /// <summary>
        /// 邮箱地址
        /// </summary>
        public string Email { get; set; } = string.Empty;

        /// <summary>
        /// 已使用的存储空间（字节）
        /// </summary>
        public long StorageUsed { get; set; }

        /// <summary>
        /// 总存储空间（字节）
        /// </summary>
        public long StorageTotal { get; set; }
    }

    /// <summary>
    /// 网盘驱动器信息类
    /// </summary>
    public class DriveInfo
    {
        /// <summary>
        /// 总空间（字节）
        /// </summary>
        public long TotalSpace { get; set; }

        /// <summary>
        /// 已用空间（字节）
        /// </summary>
        public long UsedSpace { get; set; }

        /// <summary>
        /// 可用空间（字节）
        /// </summary>
        public long FreeSpace { get; set; }
    }

    /// <summary>
    /// 网盘API信息类
    /// </summary>
    public class CloudApi
    {
        /// <summary>
        /// 网盘名称（如：百度网盘、阿里云盘等）
        /// </summary>
        public string CloudName { get; set; } = string.Empty;

        /// <summary>
        /// 用户名（挂载的用户名）
        /// </summary>
        public string UserName { get; set; } = string.Empty;

        /// <summary>
        /// API类型（115open、123pan、Local、WebDav等）
        /// </summary>
        public string ApiType { get; set; } = string.Empty;

        /// <summary>
        /// 是否连接正常
        /// </summary>
        public bool IsConnected { get; set; } = true;
    }

    /// <summary>
    /// 网盘API到图片资源的映射管理
    /// </summary>
    public static class CloudApiImageMapping
    {
        /// <summary>
        /// Keys must match the backend name exactly. The "default" entry is the fallback image used
        /// by GetImageUrl.
        /// </summary>
        private static readonly Dictionary<string, string> _cloudApiImages = new()
        {

            {"GoogleDrive", "/img/GoogleDrive.png" },
            {"OneDrive", "/img/OneDrive.png" },
            {"阿里云盘Open", "/img/alipan-open.png" },
            {"百度网盘", "/img/baidupan.png" },
            {"123云盘", "/img/123pan.png" },
            {"天翼云盘", "/img/cloud189.png"},
            {"115open", "/img/115open.png" },
            {"迅雷云盘", "/img/xunleiyunpan.png" },
            {"WebDAV", "/img/WebDAV.png" },
            {"LocalFsAPI", "/img/LocalFsAPI.png" },
            {"CloudDrive", "/img/clouddrive.png" },
            {"S3", "/img/s3.png"},
            {"default", "/img/default-cloud.svg"}
        };

        /// <summary>
        /// 根据网盘名称获取对应的图片URL
        /// </summary>
        /// <param name="cloudApiName">网盘名称</param>
        /// <param name="fallbackIcon">后备图标类名</param>
        /// <returns>图片URL</returns>
        public static string GetImageUrl(string cloudApiName, string fallbackIcon = "fa-cloud")
        {
            // A null or empty name goes straight to the default image.
            if (string.IsNullOrEmpty(cloudApiName))
                return _cloudApiImages["default"];

            // Example: "WebDAV" gives "/img/WebDAV.png", while "webdav" has no exact key and gives
            // "/img/default-cloud.svg".
            return _cloudApiImages.TryGetValue(cloudApiName, out var imageUrl)
                ? imageUrl
                : _cloudApiImages["default"];
        }

        /// <summary>
        /// 获取所有可用的网盘映射
        /// </summary>
        /// <returns>网盘名称到图片URL的映射字典</returns>
        public static IReadOnlyDictionary<string, string> GetAllMappings()
        {
            // Returns a read-only wrapper, so callers cannot add or change entries through it.
            return _cloudApiImages.AsReadOnly();
        }

        /// <summary>
        /// 检查指定的网盘是否有对应的图片
        /// </summary>
        /// <param name="cloudApiName">网盘名称</param>
        /// <returns>是否有对应图片</returns>
        public static bool HasImage(string cloudApiName)
        {
            // Any key in the map counts, including "default" itself, which returns true.
            return !string.IsNullOrEmpty(cloudApiName) && _cloudApiImages.ContainsKey(cloudApiName);
        }
    }
}
