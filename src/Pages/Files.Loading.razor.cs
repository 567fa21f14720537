/*
 * Loads one folder of the drive into a Blazor page and keeps its list, paging, sort, filter,
 * selection and view mode in shared component fields. On start it reads preferences from
 * localStorage and the folder and page from the address, then lists the folder through
 * CloudDriveService and rebuilds the filter, sort and count caches that rendering and selection
 * read. Moving to another folder changes the address through ViewService. Reloading the current
 * folder calls LoadFilesAsync directly. Script helpers for sizing, scrolling, drops and the
 * properties panel are set up after the first render. A captured path is compared with currentPath
 * after every await, so a listing for a folder the user has already left is dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using CloudDriveModern.Services;
using CloudDriveSrv.Protos;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using FileItem = CloudDriveModern.Services.FileItem;

namespace CloudDriveModern.Pages
{
    public partial class Files : ComponentBase, IDisposable
    {
        /// <summary>
        /// Listing handed over by NavigateToPath (search results) for the path it navigates to;
        /// LoadFilesAsync uses it once instead of asking the server.
        /// </summary>
        private (string Path, List<CloudDriveFile> Files)? _preloadedFiles;

        #region Lifecycle

        /// <summary>
        /// Event handlers are attached before the first await. Saved preferences, the address and
        /// the saved session state are all applied before the first load, so that load already uses
        /// the right path, page, sort and view mode. EnsureValidCurrentPage and SyncPageInputs run
        /// after the load because the number of pages depends on the listing.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            Navigation.LocationChanged += OnLocationChanged;
            ViewService.SidebarToggled += OnSidebarToggled;
            ViewService.PathChanged += OnPathChanged;
            ViewService.FilesStateSaveRequested += HandleFilesStateSaveRequestedAsync;
            PushMessageService.FileSystemChanged += OnFileSystemChanged;

            // 用户的分页偏好与属性面板状态（localStorage）
            try
            {
                // Any interop failure in this block is swallowed and leaves the defaults in place.
                // A missing or non-numeric page size keeps the default, because TryParse returns
                // false for null.
                var storedPageSize = await JSRuntime.InvokeAsync<string?>("localStorage.getItem", "files.pageSize");
                if (int.TryParse(storedPageSize, out var storedSize))
                {
                    pageSize = storedSize;
                }
                var storedPanel = await JSRuntime.InvokeAsync<string?>("localStorage.getItem", "files.propertiesPanelVisible");
                // Only the exact text "true" shows the panel, so a missing key hides it.
                showPropertiesPanel = storedPanel == "true";
                var storedWidth = await JSRuntime.InvokeAsync<string?>("localStorage.getItem", "files.propertiesPanelWidth");
                // The width is parsed with the invariant culture to match how
                // SavePropertiesPanelState writes it, so a value such as "320.5" reads the same in
                // any locale. Its 250–600 range is applied later by ApplySplitterPosition.
                if (double.TryParse(storedWidth, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var width))
                {
                    splitterPosition = width;
                }
            }
            catch { }

            // 初始路径与页码来自地址栏 (?page=files&path=...&p=...)
            var query = HttpUtility.ParseQueryString(Navigation.ToAbsoluteUri(Navigation.Uri).Query);
            // The path is taken as it appears in the query, with no normalizing. An absent or
            // empty path means the root.
            currentPath = string.IsNullOrEmpty(query["path"]) ? "/" : query["path"]!;
            // A non-number or a value below 1 becomes 1. For example, p=0 gives 1 and p=3 gives 3.
            // A page past the end is clamped after loading.
            currentPage = int.TryParse(query["p"], out var page) && page > 0 ? page : 1;
            (sortBy, sortAscending) = FolderSortingService.GetFolderSorting(currentPath);

            // 同一会话内上次离开 Files 时保存的状态：视图模式总是沿用，页码/选中/焦点仅用于同一目录
            var savedState = ViewService.LastFilesState;
            if (savedState != null)
            {
                if (savedState.ViewMode.HasValue)
                {
                    viewMode = savedState.ViewMode.Value;
                }
                if (string.Equals(NormalizePath(savedState.Path), NormalizePath(currentPath), StringComparison.OrdinalIgnoreCase))
                {
                    // The matching state is only parked here. RestoreFilesStateIfNeededAsync
                    // applies it inside LoadFilesAsync, once the listing exists to match selected
                    // and focused paths against.
                    pendingFilesStateRestore = savedState;
                }
            }

            // This token cancels the listing stream. LoadFilesAsync falls back to
            // CancellationToken.None while this field is still null.
            cancellationTokenSource = new CancellationTokenSource();
            ViewService.UpdateCurrentPath(currentPath);
            await LoadFilesAsync();
            EnsureValidCurrentPage();
            SyncPageInputs();
        }

        /// <summary>
        /// Runs after every render. The disposed check stops script calls once the component is
        /// being torn down.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (isDisposed)
            {
                return;
            }

            if (firstRender)
            {
                // One reference goes to three script helpers so they can call back into this
                // instance. If any init call throws, the remaining calls in the block are skipped
                // and the error is only logged.
                dotNetRef = DotNetObjectReference.Create(this);
                try
                {
                    await JSRuntime.InvokeVoidAsync("filesPageInstance.init", dotNetRef);
                    await JSRuntime.InvokeVoidAsync("containerSizeHelper.init", dotNetRef, "#main-files-content");
                    await JSRuntime.InvokeVoidAsync("responsiveHeaderHelper.init", dotNetRef, ".files-toolbar");
                    // Touch support is detected once by evaluating a script expression in the
                    // page.
                    isTouch = await JSRuntime.InvokeAsync<bool>("eval", "('ontouchstart' in window) || navigator.maxTouchPoints > 0");
                    await ApplySplitterPosition();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[ERROR] Files first render setup failed: {ex.Message}");
                }
                // This sits outside the try, so mobile detection still runs when the script setup
                // above failed.
                await RefreshMobileDetection();
            }

            // 移动/复制冲突：在目录选择模态框关闭后再显示冲突模态框
            if (pendingConflictModal && !showMoveToModal)
            {
                // The flag is cleared before awaiting, so a render triggered during
                // ShowConflictModal cannot open the modal a second time.
                pendingConflictModal = false;
                await ShowConflictModal(pendingConflictDetail);
            }

            if (_pendingScrollToTopAfterPageChange && !isLoading)
            {
                // This waits until loading has ended so the reset applies to the new page's
                // content. The flag is cleared first so it fires once.
                _pendingScrollToTopAfterPageChange = false;
                try
                {
                    await JSRuntime.InvokeVoidAsync("resetFilesContainerScrollImmediate", "#main-files-content", true);
                }
                catch { }
            }

            if (viewMode == ViewMode.Grid && firstRender)
            {
                // On the first render the grid columns are measured here. Later switches into grid
                // view measure them in SetViewMode.
                await UpdateGridColumns();
            }

            // The waterfall layout needs rendered items, so it waits for loading to finish and for
            // a non-empty list. The two flags stop a second start while one is running and after
            // one succeeded. A new listing, a sort, a filter or a view switch sets
            // isWaterfallInitialized back to false, which makes the next render lay items out
            // again.
            if (viewMode == ViewMode.Waterfall && !isWaterfallInitialized && !isWaterfallInitializing && !isLoading && files.Count > 0)
            {
                await InitializeWaterfallLayout();
                if (isWaterfallInitialized)
                {
                    // Thumbnail generation is started without awaiting it, so it does not hold up
                    // this render cycle.
                    _ = TriggerVideoThumbnailGeneration();
                }
            }
        }

        #endregion

        #region Loading and navigation

        /// <summary>
        /// Lists the current folder (GetSubFiles stream) into files. The page number is kept and
        /// only clamped; skipLoadingState reloads without showing the loading state.
        /// </summary>
        private async Task LoadFilesAsync(bool preserveSelection = false, bool skipLoadingState = false, bool forceRefresh = false)
        {
            // The path is captured once. Each later step compares it with currentPath, so a
            // listing that finishes after the user navigated elsewhere never overwrites the newer
            // folder.
            var path = string.IsNullOrEmpty(currentPath) ? "/" : currentPath;
            var token = cancellationTokenSource?.Token ?? CancellationToken.None;

            // With skipLoadingState the current list stays on screen during a background reload.
            if (!skipLoadingState)
            {
                isLoading = true;
                StateHasChanged();
            }

            try
            {
                List<CloudDriveFile> subFiles;
                // Preloaded files are used only for an exactly equal path, compared ordinally with
                // no normalizing, and are then cleared. When the path does not match they are left
                // untouched and the server is asked instead.
                if (_preloadedFiles is { } preloaded && string.Equals(preloaded.Path, path, StringComparison.Ordinal))
                {
                    subFiles = preloaded.Files;
                    _preloadedFiles = null;
                }
                else
                {
                    subFiles = await CloudDriveService.GetSubFilesAsync(path, forceRefresh, false, token);
                }

                // 加载期间已切换到其他目录：丢弃旧结果
                if (!string.Equals(path, currentPath, StringComparison.Ordinal))
                {
                    return;
                }

                // Selection is carried over by FullPath rather than by object, because the items
                // are rebuilt from the listing. Without preserveSelection every item starts
                // unselected.
                var selectedPaths = preserveSelection
                    ? new HashSet<string>(files.Where(f => f.Selected).Select(f => f.FullPath), StringComparer.Ordinal)
                    : new HashSet<string>(StringComparer.Ordinal);
                // Focus is remembered as a path before files is replaced and looked up again
                // afterwards. If that item is gone, focus becomes null.
                var focusedPath = currentFocusedFile?.FullPath;

                var newFiles = subFiles.Select(CloudDriveService.CreateFileItem).ToList();
                foreach (var file in newFiles)
                {
                    file.Selected = selectedPaths.Contains(file.FullPath);
                }

                files = newFiles;
                RemoveDuplicateFiles();
                currentFocusedFile = focusedPath != null ? files.FirstOrDefault(f => f.FullPath == focusedPath) : null;
                pathNotFound = false;
                InvalidateAllCaches();
                // 先重建过滤/排序与统计缓存，页码校正才有正确的总数
                _ = sortedFiles;
                // The page is clamped against the freshly counted listing. For example, staying on
                // page 5 after deletions leave only 3 pages corrects it here.
                EnsureValidCurrentPage();
                isWaterfallInitialized = false;

                // A failed lookup does not end up in the error handler below, because
                // LoadCurrentFolderAsync logs it and returns a placeholder folder.
                currentFolder = await LoadCurrentFolderAsync(path);

                NotifyFolderOrderChanged();
                // Pending saved state is restored only after both the listing and the folder
                // exist.
                await RestoreFilesStateIfNeededAsync();
                await SetPendingAncestorPageBeforeRender();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex) when (ex is Grpc.Core.RpcException { StatusCode: Grpc.Core.StatusCode.NotFound })
            {
                // A missing folder empties the list and sets pathNotFound, but only while the user
                // is still on that path. Any other RpcException status falls through to the
                // general handler, which shows a toast.
                if (string.Equals(path, currentPath, StringComparison.Ordinal))
                {
                    pathNotFound = true;
                    files = new List<FileItem>();
                    InvalidateAllCaches();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] LoadFilesAsync failed for {path}: {ex.Message}");
                ToastService.ShowError(ex.Message, 5000);
                // The toast appears even for a folder the user has already left. Only the list of
                // the current path is cleared.
                if (string.Equals(path, currentPath, StringComparison.Ordinal))
                {
                    files = new List<FileItem>();
                    InvalidateAllCaches();
                }
            }
            finally
            {
                // isLoading is cleared only for the current path. A stale load leaves it to the
                // newer load, which clears it when it ends. The early return for a changed path
                // also passes through here.
                if (string.Equals(path, currentPath, StringComparison.Ordinal))
                {
                    isLoading = false;
                    StateHasChanged();
                }
            }
        }

        /// <summary>
        /// The root keeps the placeholder with every capability off; other folders are looked up
        /// (FindFileByPath) and fall back to a placeholder when that fails.
        /// </summary>
        private async Task<FileItem> LoadCurrentFolderAsync(string path)
        {
            // The root never queries the server. For other folders, both a null result and an
            // exception end in the placeholder below.
            if (path != "/")
            {
                try
                {
                    var folder = await CloudDriveService.FindFileByPathAsync(path);
                    if (folder != null)
                    {
                        return folder;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[ERROR] FindFileByPath failed for {path}: {ex.Message}");
                }
            }

            // The placeholder is named after the last segment, so "/a/b/" is trimmed to "/a/b" and
            // named "b". Its three times are now, its CloudAPI is freshly created, and every
            // capability flag is false.
            return new FileItem { Name = path == "/" ? "Root" : Path.GetFileName(path.TrimEnd('/')), FullPath = path, IsDirectory = true, ModifiedTime = DateTime.Now, CreateTime = DateTime.Now, AccessTime = DateTime.Now, CanAddShareLink = false, CanDeletePermanently = false, CanOfflineDownload = false, CanSearch = false, CanLock = false, CloudAPI = new CloudAPI() };
        }

        /// <summary>
        /// Goes to a folder through the address (OnLocationChanged loads it). Preloaded files, such
        /// as search results, are shown for that path instead of a server listing.
        /// </summary>
        private async Task NavigateToPath(string path, List<CloudDriveFile>? preloadedFiles = null)
        {
            // A blank or whitespace-only path means the root.
            var targetPath = string.IsNullOrWhiteSpace(path) ? "/" : path;
            // Navigating without preloaded files clears any earlier ones, so old search results
            // are never shown on a later visit.
            _preloadedFiles = preloadedFiles != null ? (targetPath, preloadedFiles) : null;

            // The target equals the current folder after NormalizePath, so the address would not
            // change and the folder is reloaded in place.
            if (string.Equals(NormalizePath(targetPath), NormalizePath(currentPath), StringComparison.Ordinal))
            {
                await LoadFilesAsync();
                return;
            }

            // Any other folder always opens at page 1.
            ViewService.NavigateToFiles(targetPath, page: 1);
        }

        /// <summary>
        /// Writes the current page into the address (?page=files&amp;path=&amp;p=); replace keeps
        /// the correction out of the browser history. Nothing happens when the address already
        /// shows it or another view is shown.
        /// </summary>
        private void TryUpdateUrlPageQuery(bool replace)
        {
            if (isDisposed)
            {
                return;
            }

            try
            {
                var query = HttpUtility.ParseQueryString(Navigation.ToAbsoluteUri(Navigation.Uri).Query);
                // A page key naming another view means the files view is not the one in the
                // address, so it is left alone. An absent page key counts as the files view.
                if (!string.IsNullOrEmpty(query["page"]) && query["page"] != "files")
                {
                    return;
                }

                var path = string.IsNullOrEmpty(currentPath) ? "/" : currentPath;
                // Unlimited paging always writes p=1. Otherwise the page written is at least 1.
                var page = IsUnlimited ? 1 : Math.Max(1, currentPage);
                // The raw query values are compared first. When they already match, no navigation
                // fires, which avoids an extra LocationChanged event.
                if (query["path"] == path && query["p"] == page.ToString())
                {
                    return;
                }

                // The path is escaped as one data string, so "/a b" becomes "%2Fa%20b".
                Navigation.NavigateTo($"?page=files&path={Uri.EscapeDataString(path)}&p={page}", replace: replace);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Failed to update page query: {ex.Message}");
            }
        }

        /// <summary>
        /// Turns off deferral and sends every queued folder order to ViewService. The flag makes a
        /// nested call a no-op, for example one made from a notification handler. The queue is
        /// copied and cleared before any notification is sent, so orders queued during notification
        /// stay queued for a later flush and the dictionary is never changed while it is being
        /// enumerated.
        /// </summary>
        private Task FlushDeferredTreeSyncAsync()
        {
            if (_flushingTreeSync)
            {
                return Task.CompletedTask;
            }

            _flushingTreeSync = true;
            try
            {
                _deferTreeSync = false;
                var pending = _deferredTreeByPath.ToList();
                _deferredTreeByPath.Clear();
                foreach (var (path, folderOrder) in pending)
                {
                    ViewService.NotifyFolderOrderChanged(path, folderOrder);
                }
            }
            finally
            {
                _flushingTreeSync = false;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// This only stores the order. Nothing reaches ViewService until FlushDeferredTreeSyncAsync
        /// runs.
        /// </summary>
        private void QueueDeferredTreeSync(string path, List<string> folderOrder)
        {
            // 同一路径只保留最新的顺序
            _deferredTreeByPath[path] = folderOrder;
        }

        #endregion

        #region Filter, sort and view

        private IEnumerable<FileItem> FilterFilesOptimized(List<FileItem> source)
        {
            // The filter reads debouncedFilterText, not the live input. With an empty filter the
            // source list itself is returned, not a copy.
            if (string.IsNullOrWhiteSpace(debouncedFilterText))
            {
                return source;
            }

            // 名称或其拼音包含过滤词（不区分大小写）
            var filter = debouncedFilterText.Trim().ToLowerInvariant();
            // The filter is trimmed and lower-cased, so " AB " becomes "ab". The lower-casing
            // matters for the pinyin side, which uses a plain Contains. A null pinyin counts as
            // empty.
            return source.Where(f => f.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)
                                     || (PinyinSortService.ConvertToPinyin(f.Name) ?? string.Empty).ToLowerInvariant().Contains(filter)).ToList();
        }

        /// <summary>
        /// Each keystroke disposes the pending timer and starts a new one-shot timer of 300 ms. Its
        /// period is Timeout.Infinite, so it fires once. Only input followed by a 300 ms pause is
        /// applied.
        /// </summary>
        private void OnFilterInput(ChangeEventArgs e)
        {
            filterText = e.Value?.ToString() ?? string.Empty;
            debounceTimer?.Dispose();
            debounceTimer = new Timer(async _ =>
            {
                // The timer callback runs off the render context, so the changes go through
                // InvokeAsync. Applying the filter resets the list to page 1 and forces a new
                // waterfall layout.
                await InvokeAsync(() =>
                {
                    if (isDisposed) return;
                    debouncedFilterText = filterText;
                    currentPage = 1;
                    SyncPageInputs();
                    isWaterfallInitialized = false;
                    StateHasChanged();
                });
            }, null, 300, Timeout.Infinite);
        }

        /// <summary>
        /// Unlike OnFilterInput, this applies at once and drops the filtered cache. It neither
        /// resets the page nor calls StateHasChanged.
        /// </summary>
        private void ClearFilter()
        {
            debounceTimer?.Dispose();
            filterText = string.Empty;
            debouncedFilterText = string.Empty;
            _cachedFilteredFiles = null;
        }

        /// <summary>
        /// Clicking the active column flips the direction; another column starts ascending. The
        /// choice is kept per folder by FolderSortingService.
        /// </summary>
        private async Task SetSort(SortBy newSortBy)
        {
            // For example, clicking Name while it is ascending makes it descending. Clicking Size
            // from there gives Size ascending.
            if (sortBy == newSortBy)
            {
                sortAscending = !sortAscending;
            }
            else
            {
                sortBy = newSortBy;
                sortAscending = true;
            }

            // Caches are invalidated before the order is saved and announced, so
            // NotifyFolderOrderChanged sees the new order.
            InvalidateAllCaches();
            isWaterfallInitialized = false;
            await FolderSortingService.SetFolderSortingAsync(currentPath, sortBy, sortAscending);
            NotifyFolderOrderChanged();
            QueuePersistFilesState(150);
        }

        private async Task SetViewMode(ViewMode mode)
        {
            if (viewMode == mode)
            {
                return;
            }

            // Leaving waterfall view clears the script layout on its container. Errors from that
            // cleanup are ignored.
            if (viewMode == ViewMode.Waterfall)
            {
                try
                {
                    await JSRuntime.InvokeVoidAsync("waterfallHelper.cleanup", ".files-waterfall");
                }
                catch { }
            }

            viewMode = mode;
            isWaterfallInitialized = false;
            QueuePersistFilesState(150);
            StateHasChanged();

            if (viewMode == ViewMode.Grid)
            {
                // The yield lets the render above create the grid element before it is measured.
                // If width still reads 0, UpdateGridColumns returns and keeps the old column
                // count.
                await Task.Yield();
                await UpdateGridColumns();
            }
        }

        private async Task UpdateGridColumns()
        {
            try
            {
                // A missing grid element gives 0, which keeps the old column count.
                var width = await JSRuntime.InvokeAsync<int>("eval", "document.querySelector('.files-grid')?.clientWidth || 0");
                if (width <= 0)
                {
                    return;
                }

                // 每个网格卡片约 160px 宽
                var columns = Math.Max(1, width / 160);
                // The width is divided as integers, so 1000 px gives 6 columns and anything under
                // 320 px gives 1. The page re-renders only when the count changes.
                if (columns != gridColumns)
                {
                    gridColumns = columns;
                    StateHasChanged();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Failed to update grid columns: {ex.Message}");
            }
        }

        /// <summary>
        /// Focus, drop target and invalid drop are matched by object reference, not by path.
        /// </summary>
        private string ItemStateClass(FileItem file)
        {
            var classes = file.Selected ? "selected table-active border-primary" : "";
            if (ReferenceEquals(file, currentFocusedFile)) classes += " focused";
            if (ReferenceEquals(file, dragOverFolder)) classes += " drag-target bg-primary-subtle";
            if (ReferenceEquals(file, dragMoveTarget) && !isDragMoveValid) classes += " drag-invalid";
            return classes;
        }

        private static string FileIcon(FileItem file)
        {
            // Folders always get the folder icon whatever their FileType. Unknown types get the
            // generic file icon.
            if (file.IsDirectory) return "fas fa-folder text-warning";
            return file.FileType switch
            {
                "image" => "fas fa-file-image",
                "video" => "fas fa-file-video",
                "audio" => "fas fa-file-audio",
                "archive" => "fas fa-file-archive",
                "pdf" => "fas fa-file-pdf",
                "text" => "fas fa-file-alt",
                _ => "fas fa-file"
            };
        }

        private string SortIndicator(SortBy column)
        {
            return sortBy == column ? (sortAscending ? "▲" : "▼") : "";
        }

        private string GetCurrentFolderSurfaceVariant()
        {
            return viewMode switch
            {
                ViewMode.List => "list",
                ViewMode.Grid => "grid",
                _ => "waterfall"
            };
        }

        private string GetFolderSurfaceId(FileItem folder, string surfaceVariant)
        {
            // The same folder gets a different id in each view mode, because the surface variant
            // is part of it.
            return $"folder-drop-{surfaceVariant}-{folder.GetHashCode()}";
        }

        #endregion

        #region Selection and item actions

        /// <summary>
        /// Click: select only this item. Ctrl/Cmd: toggle it. Shift: select the range from the
        /// focused item to this one (added to the selection with Ctrl).
        /// </summary>
        private void HandleFileClick(FileItem file, MouseEventArgs e)
        {
            // 触摸结束后浏览器补发的 click 已由触摸处理
            if (DateTime.UtcNow < _suppressMobileClickUntil)
            {
                // The touch handlers below set this window to 600 ms.
                return;
            }

            // The range is taken from the current sorted and filtered order. For example, focus at
            // index 2 and a click at index 5 selects items 2 to 5, and Min/Max covers clicking
            // before the anchor the same way.
            if (e.ShiftKey && currentFocusedFile != null)
            {
                var ordered = sortedFiles.ToList();
                var from = ordered.IndexOf(currentFocusedFile);
                var to = ordered.IndexOf(file);
                // If either item is missing from the sorted list, for example because focus was
                // filtered out, the click is handled as a plain click below.
                if (from >= 0 && to >= 0)
                {
                    if (!e.CtrlKey && !e.MetaKey)
                    {
                        ClearAllSelections();
                    }
                    for (var i = Math.Min(from, to); i <= Math.Max(from, to); i++)
                    {
                        UpdateFileSelection(ordered[i], true);
                    }
                    // Focus stays on the anchor, so the next shift-click extends from the same
                    // item.
                    QueuePersistFilesState(150);
                    return;
                }
            }

            if (e.CtrlKey || e.MetaKey)
            {
                UpdateFileSelection(file, !file.Selected);
            }
            else
            {
                ClearAllSelections();
                UpdateFileSelection(file, true);
            }

            currentFocusedFile = file;
            QueuePersistFilesState(150);
        }

        private void HandleFileCheckboxChange(FileItem file, ChangeEventArgs e)
        {
            // Any value other than boolean true unchecks the item.
            UpdateFileSelection(file, e.Value is bool isChecked && isChecked);
            currentFocusedFile = file;
            QueuePersistFilesState(150);
        }

        private async Task HandleFileDoubleClick(FileItem file)
        {
            if (file.IsDirectory)
            {
                await NavigateToPath(file.FullPath);
                return;
            }

            await HandlePreviewFile(file);
        }

        private async Task HandleLongPress(FileItem file)
        {
            // The press is ignored if the component is gone, a drag is in progress, or the press
            // target changed since the press began.
            if (isDisposed || isDragging || !ReferenceEquals(longPressTarget, file))
            {
                return;
            }

            // The state changes and the re-render run through InvokeAsync on the renderer's
            // context.
            await InvokeAsync(() =>
            {
                // 长按进入多选模式并选中该项
                isLongPressActive = true;
                isMobileSelectMode = true;
                // This suppresses the click the browser sends after the long press ends.
                _suppressMobileClickUntil = DateTime.UtcNow.AddMilliseconds(600);
                UpdateFileSelection(file, true);
                currentFocusedFile = file;
                QueuePersistFilesState(150);
                StateHasChanged();
            });
        }

        private void HandleMobileSelectionTap(FileItem file)
        {
            _suppressMobileClickUntil = DateTime.UtcNow.AddMilliseconds(600);
            UpdateFileSelection(file, !file.Selected);
            currentFocusedFile = file;
            // 没有选中项时退出多选模式
            if (!HasSelectedFiles)
            {
                isMobileSelectMode = false;
            }
            QueuePersistFilesState(150);
            StateHasChanged();
        }

        /// <summary>
        /// A navigation tap also suppresses the follow-up click, for the same 600 ms.
        /// </summary>
        private async Task HandleMobileNavigationTap(FileItem file)
        {
            _suppressMobileClickUntil = DateTime.UtcNow.AddMilliseconds(600);
            currentFocusedFile = file;
            if (file.IsDirectory)
            {
                await NavigateToPath(file.FullPath);
                return;
            }

            await HandlePreviewFile(file);
        }

        private Task DeleteSelected()
        {
            // 调用方可能直接设置了 Selected，先重建选中缓存
            RefreshSelectionCache();
            if (!HasSelectedFiles)
            {
                return Task.CompletedTask;
            }

            // The selection is copied, so later selection changes do not alter what the
            // confirmation modal deletes. Nothing is deleted here.
            filesToDelete = SelectedFiles.ToList();
            showDeleteConfirmationModal = true;
            StateHasChanged();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Opens the download URL (/static/{scheme}/{host:port}/False/{path}?token=) of each
        /// selected file; folders are skipped.
        /// </summary>
        private async Task DownloadSelected()
        {
            RefreshSelectionCache();
            // Folders are dropped from the selection. If only folders were selected, the warning
            // is shown instead.
            var selectedFilesList = SelectedFiles.Where(f => !f.IsDirectory).ToList();
            if (selectedFilesList.Count == 0)
            {
                ToastService.ShowWarning(Localizer["PleaseSelectFile"], 5000);
                return;
            }

            // One new window is opened per file. A failure for one file shows a toast and the loop
            // continues with the rest.
            foreach (var file in selectedFilesList)
            {
                try
                {
                    await JSRuntime.InvokeVoidAsync("open", GetDownloadUrl(file), "_blank");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error downloading {file.Name}: {ex.Message}");
                    ToastService.ShowError($"{Localizer["DownloadError"]}: {ex.Message}", 5000);
                }
            }
        }

        private async Task PlaySelectedWith(string player)
        {
            // The play-with submenu is closed before anything else, so it also closes when no file
            // is found.
            await JSRuntime.InvokeVoidAsync("eval", "document.getElementById('play-with-submenu')?.classList.remove('show')");
            // Only the first selected non-folder item is played.
            var file = SelectedFiles.FirstOrDefault(f => !f.IsDirectory);
            if (file == null)
            {
                ToastService.ShowWarning(Localizer["PleaseSelectFile"], 5000);
                return;
            }

            if (player == "vidhub")
            {
                await OpenVidHub(file);
                return;
            }

            // An unrecognised player name falls back to the download URL. The address is opened
            // with _self rather than in a new window.
            var url = player switch
            {
                "potplayer" => GetPotplayerUrl(file),
                "vlc" => GetVlcUrl(file),
                "iina" => GetIinaUrl(file),
                "nplayer" => GetNplayerUrl(file),
                "infuse" => GetInfuseUrl(file),
                "mpv" => GetMpvplayUrl(file),
                _ => GetDownloadUrl(file)
            };

            try
            {
                await JSRuntime.InvokeVoidAsync("open", url, "_self");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error opening {player}: {ex.Message}");
            }
        }

        /// <summary>
        /// Images and the in-page playable video and audio formats open in the media viewer.
        /// </summary>
        private bool BrowserViewable(FileItem file)
        {
            if (file.IsDirectory)
            {
                return false;
            }

            // The extension is lower-cased and keeps its dot, so "Clip.MP4" is looked up as
            // ".mp4".
            var extension = Path.GetExtension(file.Name).ToLowerInvariant();
            return IsImageFile(file.Name) || VideoPlayableExtensions.Contains(extension) || AudioPlayableExtensions.Contains(extension);
        }

        private bool IsPlayableVideoFile(string fileName)
        {
            return VideoPlayableExtensions.Contains(Path.GetExtension(fileName).ToLowerInvariant());
        }

        private bool IsSubtitleFile(string fileName)
        {
            return SubtitleExtensions.Contains(Path.GetExtension(fileName).ToLowerInvariant());
        }

        private void OpenMediaViewer(FileItem file)
        {
            // The viewer uses a snapshot of the current sorted order, keeping only viewable items.
            // A file not in that snapshot makes IndexOf return -1, so the viewer opens at 0. An
            // empty snapshot keeps the viewer closed.
            viewableFiles = sortedFiles.Where(BrowserViewable).ToList();
            currentViewerIndex = Math.Max(0, viewableFiles.IndexOf(file));
            isViewerVisible = viewableFiles.Count > 0;
            StateHasChanged();
        }

        private void CloseMediaViewer()
        {
            isViewerVisible = false;
        }

        #endregion

        #region Scrolling, drop upload, properties panel

        private async Task ScrollToFocusedItem()
        {
            // This is a one-shot suppression: exactly one scroll request is skipped and the flag
            // is reset.
            if (_suppressScrollToFocusedOnce)
            {
                _suppressScrollToFocusedOnce = false;
                return;
            }

            if (isDisposed || currentFocusedFile == null)
            {
                return;
            }

            try
            {
                // The script's boolean result is not used. Failures are only logged.
                await JSRuntime.InvokeAsync<bool>("scrollFilesItemIntoView", currentFocusedFile.FullPath);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] ScrollToFocusedItem failed: {ex.Message}");
            }
        }

        private void ScheduleScrollToFocusedItem(int delayMs = 0)
        {
            // The delayed scroll runs on the renderer context, and a negative delay counts as 0.
            // It is not awaited, so the caller continues at once.
            _ = InvokeAsync(async () =>
            {
                await Task.Delay(Math.Max(0, delayMs));
                await ScrollToFocusedItem();
            });
        }

        /// <summary>
        /// Takes the files last dropped on the element dropZoneId (read by the script) and queues
        /// them for upload into targetPath, continuing the given progress toast.
        /// </summary>
        private async Task<int> ProcessSurfaceDropAsync(string dropZoneId, string targetPath, string preparingToastId)
        {
            var result = await JSRuntime.InvokeAsync<JsPickerResult?>("takeSurfaceDrop", dropZoneId);
            // Without files, the preparing toast is hidden here and only the empty folders, if
            // any, are created, giving 0. Otherwise the toast id and empty folders pass to
            // ProcessUploadSelectionsAsync, whose result is returned.
            if (result?.Files == null || result.Files.Count == 0)
            {
                ToastService.HideToast(preparingToastId);
                if (result?.EmptyDirs?.Count > 0)
                {
                    await EnsureEmptyDirectoriesAsync(targetPath, result.EmptyDirs);
                }
                return 0;
            }

            return await ProcessUploadSelectionsAsync(result.Files, targetPath, result.EmptyDirs, preparingToastId);
        }

        private async Task SavePropertiesPanelState()
        {
            try
            {
                await JSRuntime.InvokeVoidAsync("localStorage.setItem", "files.propertiesPanelVisible", showPropertiesPanel ? "true" : "false");
                // The width is written with the invariant culture, matching how OnInitializedAsync
                // parses it.
                await JSRuntime.InvokeVoidAsync("localStorage.setItem", "files.propertiesPanelWidth", splitterPosition.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            catch { }
        }

        /// <summary>
        /// Sets the properties panel width (250–600 px) through the --files-properties-width CSS
        /// variable.
        /// </summary>
        private async Task ApplySplitterPosition()
        {
            // The field itself is clamped, so a stored 900 becomes 600 and is saved that way the
            // next time the state is saved.
            splitterPosition = Math.Clamp(splitterPosition, 250, 600);
            try
            {
                await JSRuntime.InvokeVoidAsync("setCSSCustomProperty", "--files-properties-width", $"{splitterPosition}px");
            }
            catch { }
        }

        /// <summary>
        /// The value is divided by 1024 until it is below 1024 or the unit reaches TB. For example,
        /// 1536 gives "1.5 KB", 2^50 gives "1024.0 TB", and negative values stay in B.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            double value = bytes;
            int order = 0;
            while (value >= 1024 && order < sizes.Length - 1)
            {
                order++;
                value /= 1024;
            }
            return $"{value:F1} {sizes[order]}";
        }

        #endregion
    }
}
