/*
 * Holds the state of the Settings component as private fields: visibility flags for dialogs,
 * selectors and modals, values edited on the page, results typed by the service's protobuf
 * messages, and busy flags for loading, purging, vacuuming, saving and certificate generation.
 * Each field starts at false, zero, null or a fixed string.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using System.Collections.Generic;
using System.IO;
using static CloudDriveSrv.Protos.CloudDriveFileSrv;
using CloudDriveSrv.Protos;
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Text.Json;
using CloudDriveModern.Models;

namespace CloudDriveModern.Pages
{
    public partial class Settings : ComponentBase
    {
        /// <summary>
        /// Has no initializer, so it is null until assigned.
        /// </summary>
        private SystemSettings systemSettings;
        private bool showCachePersistenceDialog = false;
        private bool previousCachePersistenceValue = false;
        private bool targetCachePersistenceValue = false;
        private bool showTempFolderSelector = false;
        private bool showDiskCacheFolderSelector = false;
        private bool showPurgeDiskCacheDialog = false;
        private bool showRealtimeLogModal = false;
        private bool showUpdateProxy = false;
        /// <summary>
        /// Unsigned, so a negative time-to-live cannot be stored; it starts at zero.
        /// </summary>
        private ulong dirCacheTimeToLiveSecs = 0;

        // File Buffer Disk Cache settings
        private ulong fileBufferDiskCacheMaxBytes = 0;
        private bool fileBufferDiskCacheEnabled = false;
        /// <summary>
        /// Held as a double in MB beside the byte count above, so fractional megabytes can be
        /// shown.
        /// </summary>
        private double displayDiskCacheMaxSize = 0; // in MB
        private EvictionStrategy selectedEvictionStrategy;

        /// <summary>
        /// Starts null, so code must check for null before reading the stats.
        /// </summary>
        private FileBufferDiskCacheStats? fileBufferDiskCacheStats = null;
        private bool isLoadingDiskCacheStats = false;
        private bool isPurgingDiskCache = false;

        private ulong startDelaySecs = 0;
        private int updateChannel = 0;

        /// <summary>
        /// Both limits start at zero and are kept apart from the display values below, which the
        /// comments give in KB/s.
        /// </summary>
        private double maxDownloadSpeedKBytesPerSecond = 0;
        private double maxUploadSpeedKBytesPerSecond = 0;

        private double displayDownloadSpeed = 0; // in KB/s
        private double displayUploadSpeed = 0; // in KB/s

        private bool dirCachePersistence = false;
        private GetDirCacheDbSizeResult? dbSize;
        private VacuumProgressResult? vacuumProgress;
        private bool isVacuuming = false;
        private bool showVacuumSection = false;
        private bool showDiskCacheStats = false;
        private ProxyType updateProxyType;
        private bool showUpdateProxyPassword = false;
        private ProxyType originalUpdateProxyType; // 记录进入页面时的代理类型
        private bool slideshowLoopSetting = false;

        // 日志文件相关
        private bool isLoadingLogFiles = false;
        /// <summary>
        /// Starts null rather than empty, so a list that was never loaded differs from a loaded
        /// list with no files.
        /// </summary>
        private List<LogFileRecord>? logFiles = null;
        /// <summary>
        /// Total size of the loaded log files, formatted for display.
        /// </summary>
        private string logDirTotalSize = "0 B";

        // Webhooks
        private bool isLoadingWebhooks = false;
        /// <summary>
        /// As with the log files, null and an empty list are two distinct states.
        /// </summary>
        private List<WebhookInfo>? webhooks = null;
        private bool showWebhookForm = false;
        private bool isEditWebhookMode = false;

        // 网站外部服务选项 (HTTP/WebSocket/gRPC)
        private bool isLoadingWebServerConfig = false;
        private WebServerConfig? webServerConfig = null;
        private bool isGeneratingCert = false;
        private bool isSavingWebServerConfig = false;
        
        // 文件系统顺序拖拽
        private int? operatorDragFromIndex;

        // 网速测试
        private bool _showSpeedTest = false;
    }
}
