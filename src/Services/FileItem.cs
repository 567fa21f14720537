/*
 * Models one entry of a file listing and turns it into download or preview links. Links come from
 * one of two tiers. If a service has been registered with SetCloudDriveService and the item has a
 * DownloadUrlPath, the service assembles the link. Otherwise a /static/... URL is built from a
 * base address and FullPath, with the current token and an optional from_xunlei flag added as
 * query parameters. The service and the user agent are static, so they must be set before links
 * are requested, and they then apply to every item at once.
 */
using CloudDriveSrv.Protos;
#nullable enable

namespace CloudDriveModern.Services
{
    /// <summary>
    /// Most members are plain data filled in by whoever builds the listing. The URL methods read
    /// FullPath, DownloadUrlPath, PreviewUrl and OriginalPath, plus the two static fields.
    /// </summary>
    public class FileItem
    {
        // 静态CloudDriveService实例，用于获取CurrentJwtToken
        private static CloudDriveService? _cloudDriveService;

        // 静态UserAgent，用于检测用户代理
        private static string? _userAgent;

        /// <summary>
        /// 设置CloudDriveService实例
        /// </summary>
        /// <param name="service">CloudDriveService实例</param>
        public static void SetCloudDriveService(CloudDriveService service)
        {
            // The last call wins for all instances. BaseAddress, CurrentJwtToken and
            // AssembleUrlFromPath are read from this service each time a URL is requested, not
            // when an item is created.
            _cloudDriveService = service;
        }

        /// <summary>
        /// 设置UserAgent
        /// </summary>
        /// <param name="userAgent">用户代理字符串</param>
        public static void SetUserAgent(string userAgent)
        {
            // Only GetDownloadFileUrl reads this. There, a value containing "Thunder/" has the
            // same effect as passing from_xunlei = true.
            _userAgent = userAgent;
        }

        /// <summary>
        /// 清除CloudDriveService实例
        /// </summary>
        public static void ClearCloudDriveService()
        {
            // Once this is cleared, the DownloadUrlPath tier and the token parameter are skipped.
            // The static fallback then needs an explicit baseAddress, or it returns OriginalPath
            // or PreviewUrl.
            _cloudDriveService = null;
        }

        /// <summary>
        /// 获取预览URL
        /// </summary>
        /// <param name="baseAddress">基础地址</param>
        /// <returns>预览URL</returns>
        public string GetPreviewUrl(string? baseAddress = null)
        {
            // 如果已经有PreviewUrl，直接返回
            if (!string.IsNullOrEmpty(PreviewUrl))
            {
                // A preset PreviewUrl wins over any built link, even when a service is registered.
                return PreviewUrl;
            }

            // 否则，尝试生成URL
            return GetPreviewFileUrl(baseAddress);
        }

        /// <summary>
        /// 获取下载文件URL（优先使用DownloadUrlPath，回退到原始逻辑）
        /// </summary>
        /// <param name="baseAddress">基础URL</param>
        /// <param name="from_xunlei">是否为迅雷下载</param>
        /// <returns>下载URL</returns>
        public string GetDownloadFileUrl(string? baseAddress = null, bool from_xunlei = false)
        {
            // 优先使用新方式：直接使用DownloadUrlPath
            if (_cloudDriveService != null && !string.IsNullOrEmpty(DownloadUrlPath))
            {
                // Failures in this tier are not fatal. An exception is logged, and a null or empty
                // result falls through to the static URL built below.
                try
                {
                    var newUrl = _cloudDriveService.AssembleUrlFromPath(DownloadUrlPath, preview: false, baseAddress);
                    if (!string.IsNullOrEmpty(newUrl))
                    {
                        return newUrl;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[WARNING] GetDownloadFileUrl: Failed to assemble URL from cached path, falling back to old method: {ex.Message}");
                }
            }

            // An explicit baseAddress overrides the service's own. With neither one, or with an
            // empty FullPath, the raw OriginalPath is returned unchanged.
            var actualBaseAddress = baseAddress ?? _cloudDriveService?.BaseAddress;
            if (string.IsNullOrEmpty(actualBaseAddress) || string.IsNullOrEmpty(FullPath))
            {
                return OriginalPath; // 回退到原始路径
            }

            try
            {
                // 解析 BaseAddress 得到 scheme 和 authority
                var uri = new Uri(actualBaseAddress);

                // 拼接新的 URL: BaseAddress/static/{scheme}/{authority}/False/{路径}
                var staticUrl = $"{actualBaseAddress.TrimEnd('/')}/static/{uri.Scheme}/{uri.Host}:{uri.Port}/False/{Uri.EscapeDataString(FullPath)}";

                // 如果有JWT令牌，将其作为token查询参数添加到URL中
                var jwtToken = _cloudDriveService?.CurrentJwtToken;
                if (!string.IsNullOrEmpty(jwtToken))
                {
                    // The separator is chosen from the URL built so far, in case the base already
                    // has a query. When a token is added, the flag below then joins with '&', as
                    // in "...?token=abc&from_xunlei=true".
                    var separator = staticUrl.Contains('?') ? '&' : '?';
                    staticUrl = $"{staticUrl}{separator}token={Uri.EscapeDataString(jwtToken)}";
                }

                // 如果是迅雷或明确要求from_xunlei，添加from_xunlei=true参数
                if (from_xunlei || (!string.IsNullOrEmpty(_userAgent) && _userAgent.Contains("Thunder/")))
                {
                    var separator = staticUrl.Contains('?') ? '&' : '?';
                    staticUrl = $"{staticUrl}{separator}from_xunlei=true";
                }

                return staticUrl;
            }
            catch
            {
                // 如果解析失败，回退到原始路径
                return OriginalPath;
            }
        }

        /// <summary>
        /// 获取预览文件URL（优先使用DownloadUrlPath，回退到原始逻辑）
        /// </summary>
        /// <param name="baseAddress">基础URL</param>
        /// <returns>预览URL</returns>
        public string GetPreviewFileUrl(string? baseAddress = null)
        {
            // 优先使用新方式：直接使用DownloadUrlPath
            if (_cloudDriveService != null && !string.IsNullOrEmpty(DownloadUrlPath))
            {
                // Same two-tier scheme as GetDownloadFileUrl, but this asks the service for a
                // preview link (preview: true).
                try
                {
                    var newUrl = _cloudDriveService.AssembleUrlFromPath(DownloadUrlPath, preview: true, baseAddress);
                    if (!string.IsNullOrEmpty(newUrl))
                    {
                        return newUrl;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[WARNING] GetPreviewFileUrl: Failed to assemble URL from cached path, falling back to old method: {ex.Message}");
                }
            }

            // 回退到原始逻辑
            var actualBaseAddress = baseAddress ?? _cloudDriveService?.BaseAddress;
            // The fallback here is PreviewUrl, not OriginalPath. Reached through GetPreviewUrl,
            // this means an empty PreviewUrl gives an empty result.
            if (string.IsNullOrEmpty(actualBaseAddress) || string.IsNullOrEmpty(FullPath))
            {
                return PreviewUrl; // 回退到原始路径
            }

            // The path segment is True instead of False, and no from_xunlei parameter is ever
            // added. Otherwise the URL is built as in GetDownloadFileUrl, and parse failures
            // return PreviewUrl.
            try
            {
                // 解析 BaseAddress 得到 scheme 和 authority
                var uri = new Uri(actualBaseAddress);
                Console.WriteLine($"Parsed URI: {uri.Scheme}://{uri.Host}:{uri.Port}");

                // 拼接新的 URL: BaseAddress/static/{scheme}/{authority}/True/{路径}
                var staticUrl = $"{actualBaseAddress.TrimEnd('/')}/static/{uri.Scheme}/{uri.Host}:{uri.Port}/True/{Uri.EscapeDataString(FullPath)}";

                // 如果有JWT令牌，将其作为token查询参数添加到URL中
                var jwtToken = _cloudDriveService?.CurrentJwtToken;
                if (!string.IsNullOrEmpty(jwtToken))
                {
                    var separator = staticUrl.Contains('?') ? '&' : '?';
                    staticUrl = $"{staticUrl}{separator}token={Uri.EscapeDataString(jwtToken)}";
                }

                return staticUrl;
            }
            catch
            {
                // 如果解析失败，回退到原始路径
                return PreviewUrl;
            }
        }

        /// <summary>
        /// 异步获取下载文件URL（优先使用DownloadUrlPath）
        /// </summary>
        /// <param name="baseAddress">基础URL</param>
        /// <returns>下载URL</returns>
        public async Task<string> GetDownloadFileUrlAsync(string? baseAddress = null)
        {
            // 优先使用新方式
            if (_cloudDriveService != null && !string.IsNullOrEmpty(DownloadUrlPath))
            {
                // The body has no await, so the returned task is already complete. If this attempt
                // gives nothing, GetDownloadFileUrl repeats the same service call before its
                // static fallback. It is called without from_xunlei, so only the stored user agent
                // can add that flag.
                try
                {
                    var newUrl = _cloudDriveService.AssembleUrlFromPath(DownloadUrlPath, preview: false, baseAddress);
                    if (!string.IsNullOrEmpty(newUrl))
                    {
                        return newUrl;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[WARNING] GetDownloadFileUrlAsync: Failed to assemble URL from cached path: {ex.Message}");
                }
            }

            // 回退到原始逻辑
            return GetDownloadFileUrl(baseAddress);
        }

        /// <summary>
        /// 异步获取预览文件URL（优先使用DownloadUrlPath）
        /// </summary>
        /// <param name="baseAddress">基础URL</param>
        /// <returns>预览URL</returns>
        public async Task<string> GetPreviewFileUrlAsync(string? baseAddress = null)
        {
            // 优先使用新方式
            if (_cloudDriveService != null && !string.IsNullOrEmpty(DownloadUrlPath))
            {
                // Works like GetDownloadFileUrlAsync, with preview links and GetPreviewFileUrl as
                // the fallback.
                try
                {
                    var newUrl = _cloudDriveService.AssembleUrlFromPath(DownloadUrlPath, preview: true, baseAddress);
                    if (!string.IsNullOrEmpty(newUrl))
                    {
                        return newUrl;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[WARNING] GetPreviewFileUrlAsync: Failed to assemble URL from cached path: {ex.Message}");
                }
            }

            // 回退到原始逻辑
            return GetPreviewFileUrl(baseAddress);
        }

        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public bool IsDirectory { get; set; }
        public long Size { get; set; }
        /// <summary>
        /// Defaults to the local time at construction. ModifiedTime, CreateTime and AccessTime
        /// instead stay at DateTime.MinValue until set.
        /// </summary>
        public DateTime ModifiedDate { get; set; } = DateTime.Now;
        public DateTime ModifiedTime { get; set; }
        public DateTime CreateTime { get; set; }
        public DateTime AccessTime { get; set; }
        /// <summary>
        /// Escaped as a whole into the fallback URLs. When it is empty, those methods return
        /// OriginalPath or PreviewUrl instead.
        /// </summary>
        public string FullPath { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public string FileType { get; set; } = string.Empty;
        public CloudDriveFile.Types.FileEncryptionType FileEncryptionType { get; set; }
        public bool CanLock { get; set; }
        public bool HasDetailProperties { get; set; }
        public bool IsCloudRoot { get; set; } = false;
        public bool IsSearchResult { get; set; } = false;
        /// <summary>
        /// Because these members are required, every object initializer must set CanSearch,
        /// CanOfflineDownload, CanAddShareLink, CanDeletePermanently and CloudAPI, so the = false
        /// initializers are always overwritten.
        /// </summary>
        public required bool CanSearch { get; set; } = false;
        public required bool CanOfflineDownload { get; set; } = false;
        public required bool CanAddShareLink { get; set; } = false;
        public required bool CanDeletePermanently { get; set; } = false;
        public required CloudAPI CloudAPI { get; set; }
        public string ThumbnailUrl { get; set; } = string.Empty;
        /// <summary>
        /// Returned as-is by GetPreviewUrl when non-empty, and used as the fallback of
        /// GetPreviewFileUrl.
        /// </summary>
        public string PreviewUrl { get; set; } = string.Empty;
        /// <summary>
        /// The fallback result of GetDownloadFileUrl when no static URL can be built.
        /// </summary>
        public string OriginalPath { get; set; } = string.Empty;
        /// <summary>
        /// 服务器返回的实际下载URL路径（如 "/static/http/localhost:19798/False/夸克api/文件名.mkv"）
        /// 用于构建真实的下载/预览URL
        /// </summary>
        public string DownloadUrlPath { get; set; } = string.Empty;
        public bool Selected { get; set; }

        /// <summary>
        /// 是否支持离线下载管理
        /// </summary>
        public bool SupportOfflineDownloadManagement { get; set; } = false;
    }
}
