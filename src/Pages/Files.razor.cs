/*
 * Declares the instance state of the Files page component as fields and constants only, with no
 * logic in this part of the partial class. The fields fall into groups: selection caches that
 * spare a scan of the file list on each render, System.Threading.Timer handles paired with pending
 * flags for delayed or throttled work, drag-and-drop and touch long-press tracking, visibility
 * flags for modals and menus, and cached filtered, sorted and paged file lists. The class
 * implements IDisposable and holds several disposable members: timers, a CancellationTokenSource
 * and a DotNetObjectReference.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using System.IO.Compression;
using CloudDriveModern.Services;
using CloudDriveModern.Components;
using Google.Protobuf;
using TinyPinyin.Core;
using System.Web;
using Microsoft.JSInterop;

namespace CloudDriveModern.Pages
{
    public partial class Files : ComponentBase, IDisposable
    {
        /// <summary>
        /// 指示指定的路径是否不存在。当发生此情况时，我们显示"文件未找到"消息。
        /// </summary>
        private bool pathNotFound = false;
        private FilesPageState? pendingFilesStateRestore;
        /// <summary>异步路径（如 /a/files）恢复期间，在 DataLoaded 前不显示根目录列表。</summary>
        private bool restorePageFromState;
        /// <summary>仅在客户端 ApplyState 覆盖视图模式时为 true，避免 SSR 阶段误应用。</summary>
        private bool applyViewModeFromState;
        /// <summary>异步恢复文件页期间收起侧栏等依赖布局的 UI。</summary>
        private bool isRestoringState;

        /// <summary>Files 会话状态防抖写入（保留最近模式）。</summary>
        private System.Threading.Timer? _filesStatePersistTimer;
        /// <summary>
        /// Paired with _filesStatePersistTimer in the same timer-plus-flag shape as
        /// _stateUpdateTimer/_pendingStateUpdate and _headerUpdateTimer/_pendingHeaderUpdate below.
        /// </summary>
        private bool _pendingFilesStatePersist;

        /// <summary>
        /// 缓存的首个选中文件，用于业务逻辑（预览、下载、属性等）。
        /// 只有单个选中时才设置，range selection 时取第一个。
        /// </summary>
        private FileItem? _firstSelectedFile;

        /// <summary>
        /// 缓存的选中数量，用于标题栏导航按钮显示。
        /// </summary>
        private int _selectedCount;

        /// <summary>
        /// 缓存的是否有选中文件，用于标题栏导航按钮显示。
        /// 这个字段避免在每次渲染时通过 LINQ 查询 FileManager.Files。
        /// </summary>
        private bool _hasSelectedFiles;

        /// <summary>
        /// 选中状态缓存是否有效。当存在带 IsSelected=true 的文件时为 true。
        /// </summary>
        private bool _selectionCacheValid;

        /// <summary>列表瀑布流再次添加前进/后退后、新条目就绪时，将滚动位置归零（上一页保持原位）。</summary>
        private bool _pendingScrollToTopAfterPageChange;

        // 状态更新节流
        private System.Threading.Timer? _stateUpdateTimer;
        /// <summary>
        /// System.Threading.Timer callbacks run on thread-pool threads, outside the Blazor
        /// renderer's synchronization context. Component state changes and StateHasChanged calls
        /// made from these callbacks must therefore go through InvokeAsync.
        /// </summary>
        private System.Threading.Timer? _headerUpdateTimer;
        private bool _pendingStateUpdate;
        private bool _pendingHeaderUpdate;

        /// <summary>
        /// A System.Threading.Timer callback that is already queued can still run after the timer
        /// is disposed. A disposal flag is the state such a callback can read to see that the
        /// component is gone.
        /// </summary>
        private bool isDisposed = false;

        #region 拖放相关
        private bool isDragOver;
        private FileItem? dragOverFolder;
        private int dragEnterCount;
        private bool isFileDragActive;
        private FileItem? dragMoveTarget;
        #endregion

        // 用于控制上传通知组件的显示
        private bool showErrorNotification = false;
        private int uploadCounter = 0;
        private System.Threading.Timer? debounceTimer;

        private bool isMobileSelectMode = false;

        // 触摸长按相关
        private System.Threading.Timer? longPressTimer;
        private FileItem? longPressTarget;
        private bool isLongPressActive;
        private double touchStartX;
        private double touchStartY;
        private bool isDragging;
        /// <summary>
        /// Compared in the same coordinate units as touchStartX and touchStartY, which are also
        /// doubles.
        /// </summary>
        private const double DRAG_THRESHOLD = 10d;
        /// <summary>
        /// Milliseconds, the unit System.Threading.Timer takes for its due time; 500 is half a
        /// second.
        /// </summary>
        private const int LONG_PRESS_MS = 500;
        private bool _lastTouchOnFileName;


        /// <summary>
        /// A CancellationTokenSource cannot be un-cancelled. Once cancelled, it has to be replaced
        /// rather than reused for new work.
        /// </summary>
        private CancellationTokenSource? cancellationTokenSource;

        #region 删除文件相关

        private bool _suppressScrollToFocusedOnce = false;
        #endregion

        #region 当前被SHIFT/CTRL按键选中并聚焦的文件项
        private FileItem? currentFocusedFile;
        #endregion

        #region 搜索模态窗口
        private bool showSearchModal = false;
        private bool isSearching = false;

        private bool fuzzyMatch = false;

        /// <summary>
        /// The renderer fills in ElementReference values, so searchInputRef, waterfallViewBtnRef
        /// and filesContentRef can only be used for JS interop after their elements have rendered,
        /// from OnAfterRender onward.
        /// </summary>
        private ElementReference searchInputRef;

        private bool shouldPreventDefault;
        #endregion

        /// <summary>
        /// Lets JavaScript call [JSInvokable] methods on this instance. The reference keeps the
        /// component reachable from the JS side until it is disposed.
        /// </summary>
        private DotNetObjectReference<Files>? dotNetRef;
        private ElementReference waterfallViewBtnRef;
        private ElementReference filesContentRef;

        private string? longPressHandlerId = null;

        private bool isWaterfallInitialized;
        private bool isWaterfallInitializing;
        private int lastKnownSidebarWidth;

        // 分批加载相关
        private const int BATCH_SIZE = 50; // 每批加载50个文件
        /// <summary>
        /// 200 is four batches of BATCH_SIZE (4 × 50).
        /// </summary>
        private const int INITIAL_LOAD_SIZE = 200; // 初始加载200个文件

        /// <summary>
        /// 50 items above plus 50 below the visible range gives up to 100 extra items around the
        /// viewport.
        /// </summary>
        private const int VIRTUAL_SCROLL_BUFFER = 50; // 预加载缓冲区（在可见区域上下各加载50个）

        private int currentLoadedCount = 0; // 当前已加载的文件数量

        // 缓存过滤后的文件和总结果数 — SortedFiles getter 用于渲染层（可继续流式）
        // 统计属性使用物化的 List，避免影响流式
        private IEnumerable<FileItem>? _cachedFilteredFiles;
        /// <summary>
        /// A List can be counted and enumerated repeatedly without re-running a deferred LINQ
        /// query, which an IEnumerable such as _cachedFilteredFiles may do on every enumeration.
        /// </summary>
        private List<FileItem>? _materializedSortedFiles;
        private int _cachedTotalItemsCount = 0;
        /// <summary>
        /// A long, because a sum of byte sizes passes int.MaxValue (2,147,483,647, just under 2
        /// GiB) with only a few large files.
        /// </summary>
        private long _cachedTotalBytesValue = 0;
        private List<FileItem>? _cachedPagedFilesList;

        #region 侧边栏拆分条，拖拽相关字段
        private bool isDraggingSplitter = false;
        private IEnumerable<FileItem>? _cachedSortedFiles;
        /// <summary>
        /// Initialized to SortBy.Name, while sortBy further down is left at SortBy's default zero
        /// value. The two only agree at start if Name is that zero member.
        /// </summary>
        private SortBy _lastSortBy = SortBy.Name;
        private int _lastDisplayedFilesCount = 0;
        #endregion

        #region 右侧边栏，属性相关
        private bool showPropertiesPanel = false;
        #endregion

        #region 移动端相关
        // 添加属性来跟踪设备类型
        private bool isMobile;
        private bool isTouch;
        #endregion

        private ViewMode viewMode;
        private SortBy sortBy;

        /// <summary>列表视图列偏好是否已从 SessionStorage 加载（仅执行一次，避免重复代理调用卡死）。当前会话保存，刷新页面后清空；不跨会话持久化。</summary>
        private bool _listColumnStyleLoaded = false;
        /// <summary>
        /// Both default to true, so both time columns show until they are set otherwise.
        /// </summary>
        private bool showCreateTimeColumn = true;
        private bool showAccessTimeColumn = true;
        private bool showColumnMenu = false;
        private double columnMenuX;
        private double columnMenuY;

        #region 模态框相关
        private bool showCreateFolderModal = false; // 用于控制创建文件夹模态框的显示

        private bool showCreateEncryptedFolderModal = false; // 用于控制创建加密文件夹模态框的显示

        private bool showOfflineDownloadModal = false;

        private bool showAddSharedLinkModal = false;


        private bool showDeleteConfirmationModal = false;
        /// <summary>
        /// Nullable list: null and an empty list are separate states here.
        /// </summary>
        private List<FileItem>? filesToDelete;

        private bool showRenameModal = false;
        private FileItem? fileToRename;

        private bool showMoveToModal = false;

        private bool showAddCloudStorageModal = false;

        /// <summary>
        /// 冲突面板显示状态
        /// </summary>
        private bool showConflictModal = false;

        /// <summary>
        /// 离线下载管理器模态框
        /// </summary>
        private bool showOfflineDownloadManager = false;

        private bool pendingConflictModal;
        /// <summary>
        /// A nullable bool has three states (null, true and false), so checks must treat null
        /// separately from false.
        /// </summary>
        private bool? pendingMoveAcrossClouds;

        private bool showOverflowMenu = false; // 二级菜单显示状态

        private bool showAddDropdown = false; // 新增下拉菜单显示状态
        #endregion





        // 检测标题栏是否需要响应式布局
        private bool isHeaderResponsive;

        /// <summary>
        /// 网格视图渲染计数器，用于生成唯一的列表键
        /// </summary>
        private int gridRenderCount = 0;

        /// <summary>
        /// 瀑布流视图渲染计数器，用于生成唯一的瀑布流键
        /// </summary>
        private int waterfallRenderCount = 0;

        private bool _rampingGrid;
        private bool _rampingWaterfall;

        private int _listRenderVersion;

        private bool _initializingDropdown;

        private bool _headerLayoutPending;

        /// <summary>返回再次进入目录后，瀑布流加载更多期间把 newFiles 对准此祖先名（进入点或更深几级）。</summary>
        private string? _pendingAncestorName;
        /// <summary>瀑布流中是否已按 <see cref="_pendingAncestorName"/> 做过一次 scrollIntoView。</summary>
        private bool _pendingAncestorHandled;
        /// <summary>待瀑布流加载稳定后滚到上次选中文件夹。</summary>
        private bool _pendingWaterfallAncestorScroll;
        private int _pendingWaterfallScrollDelayMs;

        private bool _deferTreeSync;
        private bool _suspendTreeFlushForFocus;
        private bool _flushingTreeSync;

        private bool isViewerVisible;
        /// <summary>
        /// Defaults to 0, which is also a valid first index, so this value alone does not mark
        /// whether anything is being viewed.
        /// </summary>
        private int currentViewerIndex;

        /// <summary>手机端文件信息弹窗</summary>
        private bool showMobileStatusModal;

        /// <summary>移动端搜索激活状态</summary>
        private bool showMobileSearch;
    }
}
