/*
 * Holds the state of the Files page: the current path and folder, the loaded, displayed,
 * virtualized and viewable file lists, paging inputs, filter and sort cache keys, touch and drag
 * state, upload tracking and a pending conflicting operation. Static extension tables classify
 * files as video, audio or subtitle, and separate the formats that can be played directly from the
 * ones that are only recognised. A helper works out how many waterfall columns there are through
 * JS interop, with two fallbacks.
 */
using System.Threading.Channels;
using CloudDriveSrv.Protos;
using Google.Protobuf.Collections;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using TinyPinyin.Core;
using static CloudDriveSrv.Protos.CloudDriveFileSrv;
using FileItem = CloudDriveModern.Services.FileItem;
namespace CloudDriveModern.Pages
{
    public partial class Files
    {
        private bool isLoading = true;
        private string currentPath = "/";
        private bool videoThumbnailEnabled = true;
        /// <summary>
        /// The root folder is the starting point, with every capability flag off, so search,
        /// sharing, locking and offline download begin disabled until a real folder replaces it.
        /// </summary>
        public required FileItem currentFolder = new FileItem { Name = "Root", FullPath = "/", IsDirectory = true, ModifiedTime = DateTime.Now, CreateTime = DateTime.Now, AccessTime = DateTime.Now, CanAddShareLink = false, CanDeletePermanently = false, CanOfflineDownload = false, CanSearch = false, CanLock = false, CloudAPI = new CloudAPI()};
        List<FileItem> files = new List<FileItem>();
        readonly object _filesStatePersistLock = new();
        private List<FileItem> displayedFiles = new List<FileItem>();
        private int currentPage = 1;
        private int pageSize = 100;
        private string pageInputDesktop = string.Empty;
        private string pageInputMobile = string.Empty;
        private string pageInputDesktopText = "1";
        private string pageInputMobileText = "1";
        /// <summary>
        /// DateTime.MinValue and -1 are the starting values, in place until a touch is recorded.
        /// </summary>
        private DateTime _touchStartAtUtc = DateTime.MinValue;
        private DateTime _suppressMobileClickUntil = DateTime.MinValue;
        private double _touchStartScrollTop = -1;
        private int gridColumns = 6; // 每行显示的列数
        private List<FileItem> draggingFiles = new();
        private bool isDragMoveValid = true; // 拖拽校验结果
        private List<string> uploadErrors = new List<string>();
        private Dictionary<string, string> activeUploads = new();
        private string filterText = "";
        private string debouncedFilterText = "";
        private string searchString = "";
        bool addResultToMountedSearchFolder = true;
        /// <summary>
        /// These three fields remember the inputs of the last sort and page. The -1 values cannot
        /// equal a real page (which starts at 1) or a real page size (which starts at 100), so the
        /// first comparison always finds a change.
        /// </summary>
        private string _lastSortCacheKey = string.Empty;
        private int _lastPagedFilesPage = -1;
        private int _lastPagedFilesPageSize = -1;
        double splitterPosition = 250;
        private string currentWaterfallSize = "M"; // 瀑布流尺寸：S/M/L
        private string _lastFilterText = "";
        private bool _lastSortAscending = true;
        private List<FileItem> _virtualizedFiles = new();

        private bool sortAscending = true;
        private string _cachedListColumnStyle = "";
        private bool showSizeColumn = true;
        private bool showTypeColumn = true;
        private bool showModifiedColumn = true;

        private List<string> conflictingFiles = new List<string>();
        private string pendingConflictDetail = "";
        private List<string> pendingFilePaths = new List<string>();
        private string pendingDestinationPath = "";
        private string pendingAction = "";
        private List<string> hiddenButtonIds = new List<string>();

        /// <summary>
        /// Entries are lowercase and carry the leading dot, so any extension checked against them
        /// needs the same form.
        /// </summary>
        public static readonly string[] VideoExtensions = new string[]
        {
            ".mkv", ".mp4", ".avi", ".mpg", ".mpeg", ".mov", ".rm", ".webm", ".m4v",
            ".ts", ".mpeg", ".wmv", ".mts", ".m2ts", ".3gp", ".flv", ".f4v", ".rmvb",
            ".vob",
            ".asf"
        };

        // 可嵌入播放器或浏览器兼容的视频容器（强制「播放文件」用该格式）
        public static readonly string[] VideoPlayableExtensions = new string[]
        {
            ".mkv",
            ".mp4",
            ".mov",
            ".webm",
            ".m4v"
        };

        public static readonly string[] AudioExtensions = new[]
        {
            ".wav", ".wave", ".mp3", ".ogg", ".oga", ".flac", ".ape",

            ".dts", ".dff", ".dsf",

            // 有损压缩 (Lossy Compressed)
            ".amr",
            
            // Apple 音频格式
            ".m4a",  // MPEG-4 Audio
        };

        /// <summary>
        /// This is a subset of AudioExtensions. It leaves out .ape, .dts, .dff, .dsf and .amr,
        /// which are recognised as audio but not listed as playable.
        /// </summary>
        public static readonly string[] AudioPlayableExtensions = new[]
        {
            ".wav",
            ".wave",
            ".mp3",
            ".ogg",
            ".oga",
            ".flac",
            ".m4a",
        };

        public static readonly string[] SubtitleExtensions = new[]
        {
            ".srt",        // SubRip Subtitle (最常见)
            ".ass",        // Advanced SubStation Alpha
            ".ssa",        // SubStation Alpha
            ".vtt",        // WebVTT (网页视频标准)
            ".sub",        // MicroDVD Subtitle / VOBsub Subtitle
            ".sbv",        // YouTube SubViewer Caption
            ".dfxp",       // Distribution Format Exchange Profile
            ".ttml",       // Timed Text Markup Language
            ".rt",         // RealText Subtitle
            ".smi",        // SAMI (Synchronized Accessible Media Interchange)
            ".sami"        // 同上
        };

        List<FileItem> viewableFiles = new List<FileItem>();
        List<FileItem> stableViewableFiles = new List<FileItem>(); // 搜索时使用的稳定数据源

        public enum ViewMode
        {
            Grid,
            List,
            Waterfall
        }

        /// <summary>
        /// This is the deserialization target for the result of the JS file picker: the chosen
        /// upload entries plus the empty directories. Both are nullable, so a missing property
        /// stays null instead of becoming an empty list.
        /// </summary>
        private sealed class JsPickerResult
        {
            public List<CloudDriveModern.Services.JsUploadSelection>? Files { get; set; }
            public List<string>? EmptyDirs { get; set; }
        }

        /// <summary>
        /// The lowercase property names match the JSON keys coming from JS, since System.Text.Json
        /// compares names case-sensitively by default.
        /// </summary>
        private sealed class ScrollState
        {
            public double top { get; set; }
            public double height { get; set; }
            public double client { get; set; }
            public double maxTop { get; set; }
            public bool atTop { get; set; }
            public bool atBottom { get; set; }
            public bool nearBottom { get; set; }
        }

        Dictionary<string, List<string>> _deferredTreeByPath = new();

        /// <summary>
        /// Outside waterfall mode this returns 3 without calling JS. In waterfall mode it asks the
        /// JS helper for the column count. If that call fails, it estimates the count from the
        /// container width, and if that also fails it returns 3.
        /// </summary>
        private async Task<int> GetWaterfallColumnCount()
        {
            try
            {
                if (viewMode != ViewMode.Waterfall)
                    return 3;
                // 调用新的auto-columns函数，内部会作用于.files-waterfall grid
                var result = await JSRuntime.InvokeAsync<int>("waterfallHelper.getColumnCount", ".files-waterfall");
                // The result is clamped so that a return of 0 or a negative number from JS still
                // gives at least one column.
                return Math.Max(1, result);
            }
            catch
            {
                try
                {
                    // 回退到原有实现
                    var w = await JSRuntime.InvokeAsync<int>("eval", "document.querySelector('.files-waterfall')?.offsetWidth || 1000");
                    const int cardWidth = 280;
                    // This uses integer division. For example, 1000 / 280 gives 3 and 1920 / 280
                    // gives 6. A width of 200 gives 0, which the clamp raises to 1.
                    return Math.Max(1, w / cardWidth);
                }
                catch { return 3; }
            }
        }
    }
}
