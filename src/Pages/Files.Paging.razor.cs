/*
 * Paging, selection caching, debounced refreshes and saving of the file list's view state for the
 * Files page. Items flow from files through filteredFiles (re-filtered on filter text or count
 * change) and sortedFiles (sorted once into a list, which also precomputes total count and bytes
 * and drops the page cache) into pagedFiles, the slice for currentPage. Navigation methods clamp
 * currentPage, rewrite both page input boxes, update the URL query and reset scroll through JS,
 * then queue a debounced re-render and a debounced state save. Selection lives in a cache that
 * UpdateFileSelection keeps in step item by item and RefreshSelectionCache rebuilds from files
 * when flagged invalid. A pending saved state is restored only when its path matches currentPath,
 * with isRestoringState holding back saves until restoring is done.
 */
using CloudDriveModern.Components;
using CloudDriveModern.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace CloudDriveModern.Pages
{
    public partial class Files : ComponentBase, IDisposable
    {
        // === 轻量化优化：UI状态计算辅助属性 ===
        // 选中状态缓存
        private List<FileItem> _selectedFiles = new();
        
        // 防抖/节流机制
        private readonly object _updateLock = new object();

        // 获取选中项集合（使用缓存）
        private IEnumerable<FileItem> SelectedFiles
        {
            // Each selection getter rebuilds the cache on first read after
            // InvalidateSelectionCache, so reads between invalidations cost no scan of files.
            get
            {
                if (!_selectionCacheValid)
                    RefreshSelectionCache();
                // This is the cache list itself, not a copy, so its contents change in place on
                // the next refresh or selection update.
                return _selectedFiles;
            }
        }

        // 获取第一个选中的项目（使用缓存）
        private FileItem? FirstSelectedFile
        {
            get
            {
                if (!_selectionCacheValid)
                    RefreshSelectionCache();
                // After a full rebuild this is the first selected item in files order; after
                // incremental updates it is the earliest remaining entry in selection order.
                return _firstSelectedFile;
            }
        }

        // 获取选中文件数量（使用缓存）
        private int SelectedCount
        {
            get
            {
                if (!_selectionCacheValid)
                    RefreshSelectionCache();
                // Stays equal to the list's count only while selection changes go through
                // UpdateFileSelection, ClearAllSelections or a rebuild.
                return _selectedCount;
            }
        }

        // 检查是否有选中文件（使用缓存）
        private bool HasSelectedFiles
        {
            get
            {
                if (!_selectionCacheValid)
                    RefreshSelectionCache();
                return _hasSelectedFiles;
            }
        }

        // 是否存在选中但非目录的文件（用于控制"添加到收藏夹"入口的显示与可用性）
        private bool HasSelectedNonDirectoryFiles => HasSelectedFiles && SelectedFiles.Any(f => !f.IsDirectory);

        // 总项目数量（使用预计算缓存）
        private int TotalItemsCount => _cachedTotalItemsCount;

        // 总字节数（使用预计算缓存）
        private long TotalBytesValue => _cachedTotalBytesValue;

        /// <summary>
        /// Recomputed on every read and counts files only, so selecting two files of 100 and 250
        /// bytes plus a folder gives 350.
        /// </summary>
        private long SelectedBytesValue => SelectedFiles.Where(f => !f.IsDirectory).Sum(f => f.Size);

        /// <summary>
        /// Any pageSize of zero or below means one unbounded page; the "0" option in PageSizeString
        /// produces it. TotalPages then is 1, otherwise ceil(total / pageSize) with a floor of 1,
        /// e.g. 260 items at 50 per page gives 6, and 0 items gives 1.
        /// </summary>
        private bool IsUnlimited => pageSize <= 0;

        // 计算总页数
        private int TotalPages => IsUnlimited ? 1 : Math.Max(1, (int)Math.Ceiling((double)TotalItemsCount / (double)pageSize));

        // 当前页的项目（极致性能优化版：避免重复计算和不必要的复制）
        private IEnumerable<FileItem> pagedFiles
        {
            get
            {
                // In unbounded mode the whole sorted list is the page; reading sortedFiles fills
                // _materializedSortedFiles when it is still null.
                if (IsUnlimited)
                {
                    return _materializedSortedFiles ?? sortedFiles;
                }

                // 检查分页缓存是否需要刷新
                if (_cachedPagedFilesList == null ||
                    _lastPagedFilesPage != currentPage ||
                    _lastPagedFilesPageSize != pageSize ||
                    _materializedSortedFiles == null)
                {
                    // Reading sortedFiles here also rebuilds the sorted list and clears
                    // _cachedPagedFilesList when the sort key changed, which is how a new filter
                    // or sort invalidates this page cache.
                    var source = _materializedSortedFiles ?? sortedFiles.ToList();
                    if (source.Count == 0)
                    {
                        _cachedPagedFilesList = new List<FileItem>();
                    }
                    else
                    {
                        // Example: currentPage 3 with pageSize 50 gives startIndex 100, so the
                        // page holds items 101 to 150; Skip/Take just return fewer items past the
                        // end.
                        var startIndex = Math.Max(0, (currentPage - 1) * Math.Max(1, pageSize));
                        _cachedPagedFilesList = source.Skip(startIndex).Take(Math.Max(1, pageSize)).ToList();
                    }

                    // 更新缓存状态
                    _lastPagedFilesPage = currentPage;
                    // Recording page and size lets later reads with the same values return the
                    // cached list without slicing again.
                    _lastPagedFilesPageSize = pageSize;
                }

                return _cachedPagedFilesList;
            }
        }

        /// <summary>
        /// A List result is handed back as is since it already is an ICollection; any other
        /// sequence is copied once.
        /// </summary>
        private ICollection<FileItem> PagedFilesCollection => pagedFiles as ICollection<FileItem> ?? pagedFiles.ToList();

        // 页码大小字符串绑定，支持"无限"选项（值为 0）
        private string PageSizeString
        {
            // Non-positive sizes show as "0" so the select matches its unbounded option.
            get => pageSize > 0 ? pageSize.ToString() : "0";
            set
            {
                // Text that does not parse as an int is ignored and leaves every setting
                // unchanged.
                if (int.TryParse(value, out var newPageSize))
                {
                    pageSize = newPageSize;
                    // Going back to page 1 before clamping keeps the user from landing past the
                    // end of a smaller page count.
                    currentPage = 1; // 重置到第一页
                    EnsureValidCurrentPage();

                    // 瀑布流模式需要重置初始化状态，强制重新加载
                    if (viewMode == ViewMode.Waterfall)
                    {
                        isWaterfallInitialized = false;
                    }

                    // Inputs are rewritten after clamping so they show the page actually in use.
                    SyncPageInputs();
                    TriggerDebouncedHeaderUpdate();
                    TriggerDebouncedStateUpdate();
                    _pendingScrollToTopAfterPageChange = true;

                    // 持久化用户的分页偏好（与 pageX 解耦，仅这里写 key）
                    try
                    {
                        // The localStorage write runs through InvokeAsync without being awaited,
                        // and both try blocks swallow errors, so a storage failure does not stop
                        // the size change.
                        _ = InvokeAsync(async () =>
                        {
                            try
                            {
                                await JSRuntime.InvokeVoidAsync("localStorage.setItem", "files.pageSize", pageSize.ToString());
                            }
                            catch { }
                        });
                    }
                    catch { }
                }
            }
        }

        // 移动端页码指示器显示 "1-50 / 260"
        private string MobilePageIndicator()
        {
            // With one unbounded page only the total is shown.
            if (IsUnlimited)
            {
                return $"{TotalItemsCount}";
            }

            // Example: page 2 of 260 items at 50 per page shows "51–100 / 260"; page 6 shows
            // "251–260 / 260".
            var startIndex = GetFirstItemIndexOnPage();
            var endIndex = GetLastItemIndexOnPage();
            return $"{startIndex}–{endIndex} / {TotalItemsCount}";
        }

        // 获取当前页第一个项目的索引（从1开始）
        private int GetFirstItemIndexOnPage()
        {
            if (IsUnlimited)
            {
                return 1;
            }

            // One-based index: page 3 at 50 per page starts at 101.
            return (currentPage - 1) * pageSize + 1;
        }

        // 获取当前页最后一个项目的索引
        private int GetLastItemIndexOnPage()
        {
            if (IsUnlimited)
            {
                return TotalItemsCount;
            }

            // The last page is cut at the total, so page 6 of 260 items ends at 260 rather than
            // 300.
            return Math.Min(currentPage * pageSize, TotalItemsCount);
        }

        // 检查当前页的所有项目是否都被选中
        private bool AreAllPageSelected => pagedFiles.Any() && pagedFiles.All(f => f.Selected);

        // 确保当前页码有效：在数据层级上防止 currentPage 越界
        private void EnsureValidCurrentPage()
        {
            // 无论是"无限"还是普通分页，都要保证 currentPage 至少为 1，避免出现 0 或负数页
            if (currentPage < 1)
            {
                // Zero or negative pages are raised to 1 before any other check, in both modes.
                currentPage = 1;
            }

            // 无限模式仅有一页
            if (IsUnlimited)
            {
                currentPage = 1;
                return;
            }

            if (TotalPages <= 0)
            {
                currentPage = 1;
                return;
            }

            if (currentPage > TotalPages)
            {
                // Clamps down after the list shrinks, e.g. page 9 becomes 6 when 260 items at 50
                // per page leave 6 pages.
                currentPage = TotalPages;
            }
        }

        // 第一页
        private void FirstPage()
        {
            // FirstPage, PrevPage, NextPage and LastPage share one sequence: set the page, mark
            // scroll-to-top, clear focus, reset the waterfall, sync inputs, update the URL, reset
            // scroll in JS, then queue a render and a save. Unlike GoToPage they run it even when
            // the page does not change.
            if (IsUnlimited) return;
            currentPage = 1;
            _pendingScrollToTopAfterPageChange = true;
            // Clearing focus and suppressing the one-time scroll to the focused item keep the new
            // page from jumping back to an item on the old page.
            _suppressScrollToFocusedOnce = true;
            currentFocusedFile = null;
            
            // 瀑布流模式需要重置初始化状态，强制重新加载
            if (viewMode == ViewMode.Waterfall)
            {
                // Resetting the waterfall flag makes that view rebuild for the new page's items.
                isWaterfallInitialized = false;
            }
            
            SyncPageInputs();
            TryUpdateUrlPageQuery(false);
            try
            {
                // The returned task is discarded, so this try only covers errors raised while
                // starting the JS call.
                _ = JSRuntime.InvokeVoidAsync("resetFilesContainerScrollImmediate", "#main-files-content", true);
            }
            catch
            {
            }
            // The render waits 100 ms and the save 150 ms; further navigation within those windows
            // restarts both timers.
            TriggerDebouncedStateUpdate();
            QueuePersistFilesState(150);
        }

        // 上一页
        private void PrevPage()
        {
            if (IsUnlimited) return;

            // At page 1 the page stays 1, but scroll reset, URL update and save still run.
            if (currentPage > 1)
            {
                currentPage--;
            }
            _pendingScrollToTopAfterPageChange = true;
            _suppressScrollToFocusedOnce = true;
            currentFocusedFile = null;
            
            // 瀑布流模式需要重置初始化状态，强制重新加载
            if (viewMode == ViewMode.Waterfall)
            {
                isWaterfallInitialized = false;
            }
            
            SyncPageInputs();
            TryUpdateUrlPageQuery(false);
            try
            {
                _ = JSRuntime.InvokeVoidAsync("resetFilesContainerScrollImmediate", "#main-files-content", true);
            }
            catch
            {
            }
            TriggerDebouncedStateUpdate();
            QueuePersistFilesState(150);
        }

        // 下一页
        private void NextPage()
        {
            if (IsUnlimited) return;

            // Stops at TotalPages, so at the last page the rest of the sequence runs without
            // moving.
            if (currentPage < TotalPages)
            {
                currentPage++;
            }
            _pendingScrollToTopAfterPageChange = true;
            _suppressScrollToFocusedOnce = true;
            currentFocusedFile = null;
            
            // 瀑布流模式需要重置初始化状态，强制重新加载
            if (viewMode == ViewMode.Waterfall)
            {
                isWaterfallInitialized = false;
            }
            
            SyncPageInputs();
            TryUpdateUrlPageQuery(false);
            try
            {
                _ = JSRuntime.InvokeVoidAsync("resetFilesContainerScrollImmediate", "#main-files-content", true);
            }
            catch
            {
            }
            TriggerDebouncedStateUpdate();
            QueuePersistFilesState(150);
        }

        // 最后一页
        private void LastPage()
        {
            if (IsUnlimited) return;
            // TotalPages is read here, which uses the cached total from the last sortedFiles pass.
            currentPage = TotalPages;
            _pendingScrollToTopAfterPageChange = true;
            _suppressScrollToFocusedOnce = true;
            currentFocusedFile = null;
            
            // 瀑布流模式需要重置初始化状态，强制重新加载
            if (viewMode == ViewMode.Waterfall)
            {
                isWaterfallInitialized = false;
            }
            
            SyncPageInputs();
            TryUpdateUrlPageQuery(false);
            try
            {
                _ = JSRuntime.InvokeVoidAsync("resetFilesContainerScrollImmediate", "#main-files-content", true);
            }
            catch
            {
            }
            TriggerDebouncedStateUpdate();
            QueuePersistFilesState(150);
        }

        // 上一页/下一页按钮：Enter/Spacebar 触发
        private void HandlePrevNextKeyDown(KeyboardEventArgs e, bool isNext)
        {
            // Enter on either keypad and Space (reported as " ", "Spacebar" or code "Space"
            // depending on the browser) activate the button.
            if (e.Key == "Enter" || e.Key == "NumpadEnter" ||
                e.Key == " " || e.Key == "Spacebar" || e.Code == "Space")
            {
                if (isNext)
                {
                    NextPage();
                }
                else
                {
                    PrevPage();
                }
            }
        }

        /// <summary>
        /// Desktop page box: stores the raw text and navigates as soon as it parses. With 6 pages,
        /// typing "9" is clamped to 6, GoToPage runs and SyncPageInputs rewrites the text to "6".
        /// </summary>
        private string PageInputDesktopValue
        {
            get => pageInputDesktopText;
            set
            {
                // Null becomes empty so the getter never hands null to the binding.
                pageInputDesktopText = value ?? string.Empty;

                if (!string.IsNullOrWhiteSpace(value) && TryParseTargetPage(value, out var targetPage))
                {
                    GoToPage(targetPage);
                }
            }
        }

        /// <summary>
        /// Mobile box with its own text but the same parse-and-navigate rule as the desktop one.
        /// </summary>
        private string PageInputMobileValue
        {
            get => pageInputMobileText;
            set
            {
                pageInputMobileText = value ?? string.Empty;

                if (!string.IsNullOrWhiteSpace(value) && TryParseTargetPage(value, out var targetPage))
                {
                    GoToPage(targetPage);
                }
            }
        }

        /// <summary>
        /// Both boxes show the same current page; in unbounded mode both are blanked since no page
        /// number applies.
        /// </summary>
        private void SyncPageInputs()
        {
            if (IsUnlimited)
            {
                pageInputDesktopText = string.Empty;
                pageInputMobileText = string.Empty;
                return;
            }

            var pageString = currentPage.ToString();
            pageInputDesktopText = pageString;
            pageInputMobileText = pageString;
        }

        /// <summary>
        /// On Enter the text is parsed again; if typing already reached that page, GoToPage returns
        /// early, and the explicit render still shows the normalized text.
        /// </summary>
        private async Task HandleGoToPageKeyDownDesktop(KeyboardEventArgs e)
        {
            if (e.Key == "Enter" || e.Key == "NumpadEnter")
            {
                if (TryParseTargetPage(PageInputDesktopValue, out var targetPage))
                {
                    GoToPage(targetPage);
                }
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// On blur, leftover invalid or out-of-range text is corrected.
        /// </summary>
        private void HandlePageInputDesktopOnBlur(Microsoft.AspNetCore.Components.Web.FocusEventArgs _)
        {
            NormalizeAndSyncPageInput(pageInputDesktopText);
        }

        /// <summary>
        /// A null event value is passed on as empty text, which navigates nowhere.
        /// </summary>
        private void HandlePageInputDesktopOnInput(ChangeEventArgs e)
        {
            PageInputDesktopValue = e.Value?.ToString() ?? string.Empty;
        }

        private async Task HandleGoToPageKeyDownMobile(KeyboardEventArgs e)
        {
            if (e.Key == "Enter" || e.Key == "NumpadEnter")
            {
                if (TryParseTargetPage(PageInputMobileValue, out var targetPage))
                {
                    GoToPage(targetPage);
                }
                await InvokeAsync(StateHasChanged);
            }
        }

        private void HandlePageInputMobileOnBlur(Microsoft.AspNetCore.Components.Web.FocusEventArgs _)
        {
            NormalizeAndSyncPageInput(pageInputMobileText);
        }

        private void HandlePageInputMobileOnInput(ChangeEventArgs e)
        {
            PageInputMobileValue = e.Value?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Blank, non-numeric or unbounded-mode input just restores the boxes to the current page;
        /// numbers are clamped to 1..TotalPages, so "0" goes to page 1 and "99" to the last page.
        /// </summary>
        private void NormalizeAndSyncPageInput(string? input)
        {
            if (IsUnlimited)
            {
                SyncPageInputs();
                return;
            }

            if (string.IsNullOrWhiteSpace(input))
            {
                SyncPageInputs();
                return;
            }

            if (!int.TryParse(input, out var requestedPage))
            {
                SyncPageInputs();
                return;
            }

            var clampedPage = Math.Min(Math.Max(1, requestedPage), TotalPages);
            if (clampedPage != currentPage)
            {
                GoToPage(clampedPage);
            }
            else
            {
                SyncPageInputs();
                // Same page: the boxes are still rewritten and a render queued so corrected text
                // like "07" shows as "7".
                TriggerDebouncedStateUpdate();
            }
        }

        /// <summary>
        /// On failure page keeps currentPage and false is returned; on success the number is
        /// clamped, so "-3" gives 1.
        /// </summary>
        private bool TryParseTargetPage(string input, out int page)
        {
            page = currentPage;

            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            if (!int.TryParse(input, out var parsedPage))
            {
                return false;
            }

            if (parsedPage < 1)
            {
                parsedPage = 1;
            }

            // No upper clamp in unbounded mode; GoToPage ignores that mode anyway.
            if (!IsUnlimited && parsedPage > TotalPages)
            {
                parsedPage = TotalPages;
            }

            page = parsedPage;
            return true;
        }

        /// <summary>
        /// Returns early in unbounded mode or when the clamped page equals currentPage, so no
        /// scroll reset, URL update or save happens for a no-op.
        /// </summary>
        private void GoToPage(int page)
        {
            if (IsUnlimited) return;

            // Clamped again because callers may pass raw numbers, e.g. 0 becomes 1 and 40 becomes
            // TotalPages.
            var clampedPage = Math.Min(Math.Max(1, page), TotalPages);
            if (clampedPage == currentPage)
                return;

            currentPage = clampedPage;
            _pendingScrollToTopAfterPageChange = true;
            _suppressScrollToFocusedOnce = true;
            currentFocusedFile = null;
            
            // 瀑布流模式需要重置初始化状态，强制重新加载
            if (viewMode == ViewMode.Waterfall)
            {
                isWaterfallInitialized = false;
            }
            
            SyncPageInputs();
            TryUpdateUrlPageQuery(false);
            try
            {
                _ = JSRuntime.InvokeVoidAsync("resetFilesContainerScrollImmediate", "#main-files-content", true);
            }
            catch
            {
            }
            TriggerDebouncedStateUpdate();
            QueuePersistFilesState(150);
        }

        // 立即定位到顶部
        private void QueueImmediateScrollTop()
        {
            // 使用 JS 统一处理容器查找与滚动
            _ = InvokeAsync(async () =>
            {
                // Runs on the component's dispatcher; errors go to the console because the outer
                // task is discarded and nothing would observe them.
                try
                {
                    await JSRuntime.InvokeVoidAsync("resetPageScrollDelayed");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[ERROR] Immediate scrollTop failed: {ex.Message}");
                }
            });
        }

        // 页面全选：仅影响当前页
        private void HandleSelectAllChangePage(ChangeEventArgs e)
        {
            // Checked selects and unchecked clears only the items of pagedFiles, leaving
            // selections on other pages intact.
            bool isChecked = (bool)e.Value!;
            if (isChecked)
            {
                // 选中当前页的所有项目
                foreach (var file in pagedFiles)
                {
                    // Going through UpdateFileSelection keeps the cache in step and skips items
                    // already in the wanted state; each call queues a save, but the debounce folds
                    // them into one.
                    UpdateFileSelection(file, true);
                }
            }
            else
            {
                // 取消选中当前页的所有项目
                foreach (var file in pagedFiles)
                {
                    UpdateFileSelection(file, false);
                }
            }
            
            // 使用防抖机制更新Header状态
            TriggerDebouncedHeaderUpdate();
            // A render and a save are queued once after the whole loop rather than per item.
            TriggerDebouncedStateUpdate();
            QueuePersistFilesState(150);
        }

        // 状态栏文本：项目数、总大小、选中数与选中大小
        private string GetStatusBarText()
        {
            // Joins the parts with spaces in order: total count, total size, selected count,
            // selected size; with no parts it falls back to the localized "Folder" text. Totals
            // come from the values precomputed in sortedFiles.
            var statusList = new List<string>();
            if (TotalItemsCount > 0)
            {
                statusList.Add(Localizer["ItemCount", TotalItemsCount]);
            }
            if (TotalBytesValue > 0)
            {
                statusList.Add(FormatBytes(TotalBytesValue));
            }
            if (SelectedCount > 0)
            {
                statusList.Add(Localizer["SelectedCount", SelectedCount]);
                // Selected size is shown only when nonzero, so selecting only folders shows the
                // count alone.
                if (SelectedBytesValue > 0)
                {
                    statusList.Add(FormatBytes(SelectedBytesValue));
                }
            }
            return statusList.Any()
                ? string.Join(" ", statusList)
                : Localizer["Folder"];
        }

        // 刷新选中项缓存
        private void RefreshSelectionCache()
        {
            // Full rebuild: scans files in order, so the first selected item in that order becomes
            // _firstSelectedFile.
            _selectedFiles.Clear();
            _firstSelectedFile = null;
            _selectedCount = 0;

            foreach (var file in files)
            {
                if (file.Selected)
                {
                    _selectedFiles.Add(file);
                    if (_firstSelectedFile == null)
                    {
                        _firstSelectedFile = file;
                    }
                    _selectedCount++;
                }
            }

            _hasSelectedFiles = _selectedCount > 0;
            _selectionCacheValid = true;
        }

        // 清除所有选中项（使用缓存优化）
        private void ClearAllSelections()
        {
            // Clears Selected on every item and sets the cache to empty and valid directly,
            // skipping a rescan.
            foreach (var file in files)
            {
                file.Selected = false;
            }
            
            // 直接更新缓存，避免重新遍历
            _selectedFiles.Clear();
            _firstSelectedFile = null;
            _selectedCount = 0;
            _hasSelectedFiles = false;
            _selectionCacheValid = true;
        }

        // 失效选中项缓存
        private void InvalidateSelectionCache()
        {
            // Needed after Selected is changed outside UpdateFileSelection or after files is
            // replaced; the next selection read then rescans.
            _selectionCacheValid = false;
        }

        // 防抖状态更新
        private void TriggerDebouncedStateUpdate(int delayMs = 100)
        {
            // Debounce: each call disposes the pending timer and starts a new one-shot timer, so
            // only the last call within delayMs renders. Calls at 0, 40 and 90 ms with the default
            // delay give one render near 190 ms. The lock guards the timer swap.
            lock (_updateLock)
            {
                _pendingStateUpdate = true;
                _stateUpdateTimer?.Dispose();
                _stateUpdateTimer = new Timer(async _ =>
                {
                    if (_pendingStateUpdate)
                    {
                        _pendingStateUpdate = false;
                        // The timer fires on a thread-pool thread, so StateHasChanged must be
                        // marshalled through InvokeAsync.
                        await InvokeAsync(StateHasChanged);
                    }
                }, null, delayMs, Timeout.Infinite);
            }
        }

        // 防抖Header更新：触发JS端的布局重算
        private void TriggerDebouncedHeaderUpdate(int delayMs = 100)
        {
            // Same debounce pattern with its own flag and timer, so header layout and page renders
            // do not cancel each other.
            lock (_updateLock)
            {
                _pendingHeaderUpdate = true;
                _headerUpdateTimer?.Dispose();
                _headerUpdateTimer = new Timer(async _ =>
                {
                    if (_pendingHeaderUpdate)
                    {
                        _pendingHeaderUpdate = false;
                        await InvokeAsync(async () =>
                        {
                            try
                            {
                                // JS failures are logged rather than thrown, since no caller
                                // awaits this timer callback.
                                await JSRuntime.InvokeVoidAsync("responsiveHeaderHelper.recalculateLayout");
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"[ERROR] Failed to trigger header layout recalculation: {ex.Message}");
                            }
                        });
                    }
                }, null, delayMs, Timeout.Infinite);
            }
        }

        // 更新文件选中状态（优化版：同步更新缓存）
        private void UpdateFileSelection(FileItem file, bool selected)
        {
            // No-op when the state already matches, which keeps duplicate entries out of the list
            // and the count from drifting.
            if (file.Selected == selected) return;
            
            // Rebuilding first gives the incremental update below an accurate base to add to or
            // subtract from.
            if (!_selectionCacheValid)
                RefreshSelectionCache();
            
            file.Selected = selected;
            
            // 直接同步更新缓存，避免遍历
            if (selected)
            {
                _selectedFiles.Add(file);
                if (_firstSelectedFile == null)
                {
                    _firstSelectedFile = file;
                }
                _selectedCount++;
            }
            else
            {
                // List removal scans linearly, so clearing many items costs more than selecting
                // them.
                _selectedFiles.Remove(file);
                
                // 如果移除的是第一个选中的文件，需要重新找第一个
                if (_firstSelectedFile == file)
                {
                    // The new first item is the earliest remaining entry in the list, which may
                    // differ from files order.
                    _firstSelectedFile = _selectedFiles.FirstOrDefault();
                }
                _selectedCount--;
            }
            
            // 更新缓存状态
            _hasSelectedFiles = _selectedCount > 0;
            _selectionCacheValid = true;
            // Saves are held back while restoring; RestoreFilesStateIfNeededAsync queues one save
            // after it finishes.
            if (!isRestoringState)
            {
                QueuePersistFilesState(150);
            }
        }

        /// <summary>
        /// Same one-shot debounce as render updates, under its own lock, so a burst of changes
        /// writes state once. Nothing is queued after disposal or while restoring, and save errors
        /// are swallowed.
        /// </summary>
        private void QueuePersistFilesState(int delayMs = 150)
        {
            if (isDisposed || isRestoringState)
            {
                return;
            }

            lock (_filesStatePersistLock)
            {
                _pendingFilesStatePersist = true;
                _filesStatePersistTimer?.Dispose();
                _filesStatePersistTimer = new Timer(async _ =>
                {
                    if (!_pendingFilesStatePersist)
                    {
                        return;
                    }

                    _pendingFilesStatePersist = false;
                    try
                    {
                        await InvokeAsync(PersistFilesStateAsync);
                    }
                    catch
                    {
                    }
                }, null, delayMs, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Saves at once on request: the pending timer is cancelled first so a debounced save does
        /// not run again afterwards. isDisposed is checked again inside because disposal can happen
        /// before the dispatcher runs the work.
        /// </summary>
        private Task HandleFilesStateSaveRequestedAsync()
        {
            if (isDisposed)
            {
                return Task.CompletedTask;
            }

            return InvokeAsync(async () =>
            {
                if (isDisposed)
                {
                    return;
                }

                lock (_filesStatePersistLock)
                {
                    _pendingFilesStatePersist = false;
                    _filesStatePersistTimer?.Dispose();
                    _filesStatePersistTimer = null;
                }

                await PersistFilesStateAsync();
            });
        }

        /// <summary>
        /// Saving is synchronous; the completed task only fits the InvokeAsync delegate shape. Any
        /// error from the view service is ignored.
        /// </summary>
        private Task PersistFilesStateAsync()
        {
            if (isDisposed)
            {
                return Task.CompletedTask;
            }

            try
            {
                ViewService.SaveFilesState(BuildFilesPageState());
            }
            catch
            {
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Snapshot of path (blank becomes "/"), view, paging, focus, selected paths and sort,
        /// stamped with UTC time; a null files gives an empty selection list.
        /// </summary>
        private FilesPageState BuildFilesPageState()
        {
            return new FilesPageState
            {
                Path = string.IsNullOrWhiteSpace(currentPath) ? "/" : currentPath,
                ViewMode = viewMode,
                Page = currentPage,
                PageSize = pageSize,
                IsUnlimited = IsUnlimited,
                FocusedItemPath = currentFocusedFile?.FullPath,
                SelectedItemPaths = files?.Where(f => f.Selected).Select(f => f.FullPath).ToList() ?? new List<string>(),
                SortBy = sortBy,
                SortAscending = sortAscending,
                LastUpdatedUtc = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Applies the pending saved state once: it is dropped without use if its path differs from
        /// currentPath after NormalizePath, compared case-insensitively.
        /// </summary>
        private Task RestoreFilesStateIfNeededAsync()
        {
            if (pendingFilesStateRestore == null)
            {
                return Task.CompletedTask;
            }

            if (!string.Equals(NormalizePath(pendingFilesStateRestore.Path), NormalizePath(currentPath), StringComparison.OrdinalIgnoreCase))
            {
                pendingFilesStateRestore = null;
                return Task.CompletedTask;
            }

            isRestoringState = true;
            try
            {
                // Only a bounded page above 1 that differs from the current one is restored; it is
                // then clamped, so saved page 8 with 3 pages now lands on page 3.
                if (!pendingFilesStateRestore.IsUnlimited && pendingFilesStateRestore.Page > 1 && pendingFilesStateRestore.Page != currentPage)
                {
                    currentPage = Math.Max(1, pendingFilesStateRestore.Page);
                    EnsureValidCurrentPage();
                    SyncPageInputs();
                    TryUpdateUrlPageQuery(true);
                }

                // Saved selections are added to any existing ones, matching full paths
                // case-insensitively; nothing is deselected here.
                if (pendingFilesStateRestore.SelectedItemPaths?.Count > 0)
                {
                    var selectedPaths = new HashSet<string>(pendingFilesStateRestore.SelectedItemPaths, StringComparer.OrdinalIgnoreCase);
                    foreach (var file in files)
                    {
                        var shouldSelect = selectedPaths.Contains(file.FullPath);
                        if (shouldSelect)
                        {
                            // isRestoringState is set, so each selection here updates the cache
                            // without queuing its own save.
                            UpdateFileSelection(file, true);
                        }
                    }
                }

                if (!string.IsNullOrEmpty(pendingFilesStateRestore.FocusedItemPath))
                {
                    var focusedItem = files.FirstOrDefault(f => string.Equals(f.FullPath, pendingFilesStateRestore.FocusedItemPath, StringComparison.OrdinalIgnoreCase));
                    if (focusedItem != null)
                    {
                        currentFocusedFile = focusedItem;
                        _suppressScrollToFocusedOnce = false;
                        // The waterfall view scrolls with no delay, others after 120 ms; focus is
                        // set only if the saved item still exists.
                        ScheduleScrollToFocusedItem(viewMode == ViewMode.Waterfall ? 0 : 120);
                    }
                }
            }
            finally
            {
                // The finally block clears the restoring flag and consumes the pending state even
                // if restoring throws, so it is never applied twice.
                isRestoringState = false;
                pendingFilesStateRestore = null;
            }

            // One save after restoring records the state as actually applied, e.g. a clamped page.
            QueuePersistFilesState(250);
            return Task.CompletedTask;
        }

        private IComparer<string> GetStringComparer(bool ascending)
        {
            return StringComparisonService.CreateComparer(ascending);
        }

        private IEnumerable<FileItem> filteredFiles
        {
            // Only a change of debouncedFilterText or of files.Count triggers a new
            // FilterFilesOptimized pass; otherwise the previous result object is returned.
            get
            {
                // 缓存过滤结果，只有当debouncedFilterText或files真正变化时才重新计算
                if (_cachedFilteredFiles == null ||
                    _lastFilterText != debouncedFilterText ||
                    _lastDisplayedFilesCount != files.Count)
                {
                    _cachedFilteredFiles = FilterFilesOptimized(files);
                    _lastFilterText = debouncedFilterText;
                    _lastDisplayedFilesCount = files.Count;
                }
                return _cachedFilteredFiles;
            }
        }

        private IEnumerable<FileItem> sortedFiles
        {
            get
            {
                // The key joins sortBy, sortAscending, the filter text and files.Count with
                // underscores; any difference re-sorts.
                var cacheKey = $"{sortBy}_{sortAscending}_{debouncedFilterText}_{files.Count}";

                // 如果缓存有效且查询条件未变，直接返回物化后的集合，避免 LINQ 反复求值
                if (_materializedSortedFiles == null || _lastSortCacheKey != cacheKey)
                {
                    // A List from filtering is reused as is to avoid another copy.
                    var filtered = filteredFiles is List<FileItem> fl ? fl : filteredFiles.ToList();

                    // 只做一次排序并物化
                    _materializedSortedFiles = SortFilesOptimized(filtered);
                    _lastSortCacheKey = cacheKey;

                    // 预计算统计结果
                    _cachedTotalItemsCount = _materializedSortedFiles.Count;
                    _cachedTotalBytesValue = 0;
                    if (_cachedTotalItemsCount > 0)
                    {
                        long totalBytes = 0;
                        foreach (var f in _materializedSortedFiles)
                            if (!f.IsDirectory)
                                totalBytes += f.Size;
                        // Totals count every item but add sizes of files only: a folder plus files
                        // of 100 and 250 bytes gives 3 and 350. The page cache is then cleared so
                        // pagedFiles slices the new list.
                        _cachedTotalBytesValue = totalBytes;
                    }

                    // 排序结果更新后，分页结果一定要同步失效
                    _cachedPagedFilesList = null;
                }

                return _materializedSortedFiles;
            }
        }

        /// <summary>
        /// On moving up from a descendant, records the child of nextPath that lay on the previous
        /// path. From "/a/b/c" to "/a" the rest is "/b/c", trimmed to "b/c", so "b" is recorded;
        /// from "/a/b" to "/" it is "a". Returns false for blank, equal or non-prefix paths.
        /// </summary>
        private bool TryPrepareAncestorFocus(string previousPath, string nextPath)
        {
            // Pending fields are reset first so a false return leaves no old target behind.
            _pendingAncestorName = null;
            _pendingAncestorHandled = false;
            _pendingWaterfallAncestorScroll = false;
            _pendingWaterfallScrollDelayMs = 0;

            if (string.IsNullOrWhiteSpace(previousPath) || string.IsNullOrWhiteSpace(nextPath))
            {
                return false;
            }

            if (!previousPath.StartsWith(nextPath, StringComparison.Ordinal) ||
                string.Equals(previousPath, nextPath, StringComparison.Ordinal))
            {
                return false;
            }

            var relativePath = previousPath[nextPath.Length..];
            if (relativePath.StartsWith("/"))
            {
                relativePath = relativePath[1..];
            }

            var segments = relativePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var ancestorName = segments.FirstOrDefault();
            if (string.IsNullOrEmpty(ancestorName))
            {
                return false;
            }

            _pendingAncestorName = ancestorName;
            _pendingAncestorHandled = false;
            // Marks a waterfall-view scroll to the ancestor when that view is active.
            _pendingWaterfallAncestorScroll = viewMode == ViewMode.Waterfall;
            _pendingWaterfallScrollDelayMs = 0;
            _suppressScrollToFocusedOnce = false;

            // 返回上级是一次明确的用户动作，下一轮渲染前应直接落到祖先所在页，
            // 让空格选中逻辑所使用的 pagedFiles 与最终显示状态保持一致。
            return true;
        }

        /// <summary>
        /// Moves to the page holding the recorded ancestor folder before rendering and focuses it.
        /// The page is index / pageSize + 1, so index 120 at 50 per page gives page 3. The match is
        /// the first folder whose name equals the recorded one, ignoring case.
        /// </summary>
        private async Task SetPendingAncestorPageBeforeRender()
        {
            // Nothing to do without a recorded name, or in unbounded mode where every item is on
            // the one page.
            if (string.IsNullOrWhiteSpace(_pendingAncestorName) || IsUnlimited)
            {
                return;
            }

            try
            {
                // Reading sortedFiles here refreshes the sort and totals so the index matches what
                // will be shown.
                var materialized = sortedFiles?.ToList() ?? new List<FileItem>();
                if (materialized.Count == 0)
                {
                    return;
                }

                var index = materialized.FindIndex(f =>
                    f.IsDirectory && string.Equals(f.Name, _pendingAncestorName, StringComparison.OrdinalIgnoreCase));

                if (index < 0)
                {
                    return;
                }

                var page = index / Math.Max(1, pageSize) + 1;
                var pageChanged = false;
                if (page != currentPage)
                {
                    currentPage = page;
                    pageChanged = true;
                }
                // Inputs and URL are refreshed when the page moved, or on the first handling of
                // this target even if it did not.
                if (pageChanged || !_pendingAncestorHandled)
                {
                    SyncPageInputs();
                    TryUpdateUrlPageQuery(true);
                }

                _suppressScrollToFocusedOnce = false;

                // Focus takes the first matching folder in files order, which may differ from the
                // one found in the sorted list when names repeat.
                var ancestor = files.FirstOrDefault(f => f.IsDirectory && string.Equals(f.Name, _pendingAncestorName, StringComparison.OrdinalIgnoreCase));
                if (ancestor != null)
                {
                    currentFocusedFile = ancestor;
                    _suppressScrollToFocusedOnce = false;
                    // The scroll waits 200 ms in the waterfall view and 50 ms otherwise, letting
                    // the new page render first.
                    var scrollDelay = viewMode == ViewMode.Waterfall ? 200 : 50;
                    _ = InvokeAsync(async () =>
                    {
                        await Task.Delay(scrollDelay);
                        await ScrollToFocusedItem();
                    });
                }
                else
                {
                    // No folder to focus, so the waterfall scroll request is dropped.
                    _pendingWaterfallAncestorScroll = false;
                    _pendingWaterfallScrollDelayMs = 0;
                }
                _pendingAncestorHandled = true;
            }
            finally
            {
                // The name is cleared in all cases, so this runs once per move up.
                _pendingAncestorName = null;
            }

            // Present only so the method can be async without other awaits.
            await Task.CompletedTask;
        }

        // 动态调整虚拟化参数：根据设备类型和页大小
        private int GetListItemSize()
        {
            // 移动端使用双行卡片布局，需要更大的项目高度
            return isMobile ? 92 : 56; // 移动端双行卡片，桌面端单行
        }

        /// <summary>
        /// Caps overscan by page size: unbounded or 1000+ caps at 5, 500–999 at 10, 200–499 at 15,
        /// smaller pages keep the base of 10 (mobile) or 20. Example: pageSize 300 gives 10 on
        /// mobile and 15 on desktop.
        /// </summary>
        private int GetListOverscan()
        {
            // 根据设备类型和页大小调整overscan
            var baseOverscan = isMobile ? 10 : 20;

            // 大页面减少overscan以提升性能
            if (pageSize >= 1000 || IsUnlimited)
            {
                // Large or unlimited pages keep the overscan small to limit rendered rows.
                return Math.Min(baseOverscan, 5);
            }
            else if (pageSize >= 500)
            {
                return Math.Min(baseOverscan, 10);
            }
            else if (pageSize >= 200)
            {
                return Math.Min(baseOverscan, 15);
            }

            return baseOverscan;
        }
    }
}
