/*
 * Sets up and refreshes the page's waterfall layout, builds download, playlist and external-player
 * links, reacts to URL, sidebar and container-size changes, and handles drag and drop for both
 * external uploads and moving items between folders. Waterfall setup guards itself with
 * isWaterfallInitializing and sets isWaterfallInitialized on success, and the resize and sidebar
 * handlers read both flags before asking the JS helper to refresh. Every player link is built from
 * GetDownloadUrl or GetPlayListUrl, and FindMatchingSubtitle adds a subtitle link for two of the
 * schemes. A location change resets paging, sorting, filters and tree-sync state before
 * LoadFilesAsync runs. The drag handlers share dragEnterCount, dragOverFolder and isDragOver, plus
 * the isFileDragActive, draggingFiles, dragMoveTarget and isDragMoveValid move state.
 */
using CloudDriveModern.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CloudDriveModern.Pages
{
    public partial class Files : ComponentBase, IDisposable
    {
        /// <summary>
        /// 后台异步初始化瀑布流容器伸缩系数
        /// </summary>
        private async Task InitializeWaterfallLayout()
        {
            // Re-entry guard: a second call made while one is still awaiting JS returns at once,
            // so cleanup and initialize never run twice over the same container.
            if (isWaterfallInitializing)
            {
                return; // 防止重复初始化
            }

            // These are set inside the try but acted on only after finally has cleared
            // isWaterfallInitializing, so the scheduled scroll starts with that flag already off.
            bool shouldSchedulePendingScroll = false;
            int pendingDelay = 0;

            try
            {
                // The flag is set inside the try so that every early return below still reaches
                // finally, which clears it.
                isWaterfallInitializing = true;
                // Check if component is disposed
                if (isDisposed)
                {
                    return;
                }

                // Only initialize if we're still in waterfall mode and not loading
                if (isLoading || viewMode != ViewMode.Waterfall)
                {
                    return;
                }

                // Check if we have files to display
                if (!files.Any())
                {
                    return;
                }

                // First check if the waterfall container element exists
                var hasContainer = false;
                try
                {
                    // The JS eval returns a plain boolean. If interop throws, hasContainer stays
                    // false and the method returns just below.
                    hasContainer = await JSRuntime.InvokeAsync<bool>("eval",
                        "document.querySelector('.files-waterfall') !== null");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[ERROR] Failed to detect waterfall container: {ex.Message}");
                }

                if (!hasContainer)
                {
                    return;
                }

                // Ensure size remains consistent before re-initialization
                try
                {
                    // A null or empty result keeps the existing currentWaterfallSize, which the
                    // width lookup further down uses as its preset key.
                    var restoredSize = await JSRuntime.InvokeAsync<string>("waterfallSizeHelpers.initializeSize");
                    if (!string.IsNullOrEmpty(restoredSize))
                    {
                        currentWaterfallSize = restoredSize;
                    }
                }
                catch (Exception sizeEx)
                {
                    Console.WriteLine($"[ERROR] Failed to initialize waterfall size before layout: {sizeEx.Message}");
                }

                // Clean up existing waterfall layout first
                try
                {
                    // A failure here is only logged, and initialization carries on.
                    await JSRuntime.InvokeVoidAsync("waterfallHelper.cleanup", ".files-waterfall");
                }
                catch (Exception cleanupEx)
                {
                    Console.WriteLine($"[ERROR] Failed to clean up waterfall layout: {cleanupEx.Message}");
                }

                // Small delay to ensure DOM is stable with files-waterfall class
                await Task.Delay(150);

                // Check again if component is disposed after delays
                if (isDisposed)
                {
                    return;
                }

                // Check again if container exists after delays
                var containerStillExists = false;
                try
                {
                    // The container is checked again because it can be gone after the awaits and
                    // the delay above. An interop error counts as not present.
                    containerStillExists = await JSRuntime.InvokeAsync<bool>("eval",
                        "document.querySelector('.files-waterfall') !== null");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[ERROR] Failed to re-check waterfall container: {ex.Message}");
                }

                if (!containerStillExists)
                {
                    return;
                }

                // Get width from size presets
                var sizeWidth = 280;
                try
                {
                    // The eval falls back to 280 when the preset key is missing or its width is
                    // falsy. If interop itself throws, the initial 280 is kept.
                    sizeWidth = await JSRuntime.InvokeAsync<int>("eval",
                        $"window.waterfallSizeHelpers.sizePresets['{currentWaterfallSize}']?.width || 280");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[ERROR] Failed to get waterfall width, using default: {ex.Message}");
                }

                // Initialize layout using our JS helper
                bool initialized = false;
                try
                {
                    // The width bounds are the preset ±60, with the minimum floored at 200. For
                    // example, width 280 gives min 220 and max 340, and width 220 gives min 200
                    // (not 160) and max 280.
                    initialized = await JSRuntime.InvokeAsync<bool>("waterfallHelper.initializeLayout", ".files-waterfall", new
                    {
                        width = sizeWidth,
                        minWidth = Math.Max(200, sizeWidth - 60),
                        maxWidth = sizeWidth + 60,
                        align = "center",
                        fixHeight = 160,
                        selector = ".waterfall-item"
                    });
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[ERROR] Failed to initialize waterfall layout helper: {ex.Message}");
                }

                // A false or failed result returns without touching isWaterfallInitialized.
                // Refreshes then stay blocked if it was already false, as OnSidebarToggled
                // arranges before calling here.
                if (!initialized)
                {
                    return;
                }

                isWaterfallInitialized = true;

                // A pending scroll to the focused item is consumed only after a successful init.
                // Its delay is copied and reset to 0 so it is not reused.
                if (_pendingWaterfallAncestorScroll && currentFocusedFile != null)
                {
                    pendingDelay = _pendingWaterfallScrollDelayMs;
                    _pendingWaterfallScrollDelayMs = 0;
                    shouldSchedulePendingScroll = true;
                }
            }
            catch (Exception ex)
            {
                // Reached only by an exception outside the separately caught interop calls, for
                // example from Task.Delay or from enumerating files.
                isWaterfallInitialized = false;
                Console.WriteLine($"Failed to initialize waterfall layout: {ex.Message}");
            }
            finally
            {
                isWaterfallInitializing = false;
            }

            if (shouldSchedulePendingScroll && currentFocusedFile != null)
            {
                var scheduleDelay = pendingDelay;
                // Fire-and-forget on the component dispatcher. Task.Yield lets the current call
                // finish before ScheduleScrollToFocusedItem runs with the captured delay.
                _ = InvokeAsync(async () =>
                {
                    await Task.Yield();
                    ScheduleScrollToFocusedItem(scheduleDelay);
                });
            }
        }



        private bool IsImageFile(string fileName)
        {
            // Path.GetExtension keeps the leading dot, so "photo.JPG" becomes ".jpg" after ToLower
            // and matches. A name with no extension gives "" and falls to false.
            var extension = Path.GetExtension(fileName).ToLower();
            return extension switch
            {
                ".jpg" or ".png" or ".gif" or ".bmp" or ".svg" or ".jpeg" or ".webp" => true,
                _ => false
            };
        }




        /// <summary>
        /// 获取文件下载链接
        /// </summary>
        private string GetDownloadUrl(FileItem file, bool from_xunlei = false)
        {
            // Passes null as the first argument and forwards the flag. In this file only
            // DownloadWithXunlei passes true.
            return file.GetDownloadFileUrl(null, from_xunlei);
        }

        private string GetPlayListUrl()
        {
            // Returns empty when there is no current folder or no server base address. The
            // prefix-based playlist helpers below then yield only their scheme prefix.
            if (string.IsNullOrEmpty(currentPath)) return string.Empty;

            // 从 CloudDriveService 获取 BaseAddress
            var baseAddress = CloudDriveService.BaseAddress;
            if (string.IsNullOrEmpty(baseAddress)) return string.Empty;

            try
            {
                // 解析 BaseAddress 获取协议、域名和端口
                var uri = new Uri(baseAddress);
                var scheme = uri.Scheme;
                var host = uri.Host;
                var port = uri.Port;

                // 对当前路径进行URL编码
                var encodedPath = Uri.EscapeDataString(currentPath.TrimStart('/'));

                // 构造播放列表URL
                var playlistUrl = $"{baseAddress.TrimEnd('/')}/static/{scheme}/{host}:{port}/True/{encodedPath}.clfsplaylist.m3u";

                // 添加JWT token参数
                var jwtToken = CloudDriveService.CurrentJwtToken;
                // The token goes into the query. EscapeDataString escapes '?' in the path, so a
                // '?' can only come from the base address, and normally "?token=" is appended.
                if (!string.IsNullOrEmpty(jwtToken))
                {
                    var tokenSeparator = playlistUrl.Contains('?') ? "&" : "?";
                    playlistUrl += $"{tokenSeparator}token={Uri.EscapeDataString(jwtToken)}";
                }

                return playlistUrl;
            }
            catch
            {
                // Any failure, such as a base address that is not an absolute URI, yields an empty
                // string instead of an exception.
                return string.Empty;
            }
        }
        private string GetPotplayerUrl(FileItem file)
        {
            // The scheme is prepended to the raw, unescaped download URL, so the result carries
            // both schemes in sequence.
            return $"potplayer://{GetDownloadUrl(file)}";
        }

        private string GetVlcUrl(FileItem file)
        {
            return $"vlc://{GetDownloadUrl(file)}";
        }

        private string GetIinaUrl(FileItem file)
        {
            // Unlike the prefix-only schemes, this passes the download URL escaped, as the value
            // of a url query parameter.
            return $"iina://weblink?url={Uri.EscapeDataString(GetDownloadUrl(file))}";
        }

        private string GetNplayerUrl(FileItem file)
        {
            // Joined with a hyphen instead of "://", so the result's scheme is the prefix fused
            // with the original one, ending for example in "-https".
            return $"nplayer-{GetDownloadUrl(file)}";
        }

        private string GetInfuseUrl(FileItem file)
        {
            var videoUrl = GetDownloadUrl(file);
            // Both URLs are escaped as query values. The sub parameter is added only when
            // FindMatchingSubtitle finds a file in the current listing.
            var subtitleFile = FindMatchingSubtitle(file);
            if (subtitleFile != null)
            {
                var subtitleUrl = GetDownloadUrl(subtitleFile);
                return $"infuse://x-callback-url/play?url={Uri.EscapeDataString(videoUrl)}&sub={Uri.EscapeDataString(subtitleUrl)}";
            }
            return $"infuse://x-callback-url/play?url={Uri.EscapeDataString(videoUrl)}";
        }

        private string GetMpvplayUrl(FileItem file)
        {
            return $"mpvplay://{GetDownloadUrl(file)}";
        }
        private string GetVidHubUrl(FileItem file)
        {
            var videoUrl = GetDownloadUrl(file);
            // Same shape as GetInfuseUrl with a different scheme and action: an escaped url, then
            // an optional escaped sub appended with '&'.
            var url = $"open-vidhub://x-callback-url/open?url={Uri.EscapeDataString(videoUrl)}";

            // 检查是否有同名字幕文件
            var subtitleFile = FindMatchingSubtitle(file);
            if (subtitleFile != null)
            {
                var subtitleUrl = GetDownloadUrl(subtitleFile);
                url += $"&sub={Uri.EscapeDataString(subtitleUrl)}";
            }

            return url;
        }

        /// <summary>
        /// 查找与视频文件同名的字幕文件
        /// </summary>
        private FileItem? FindMatchingSubtitle(FileItem videoFile)
        {
            // Folders never match. Only the in-memory files list is searched, and the first match
            // in list order wins. For video "Movie.mkv" (base "Movie"), "Movie.srt",
            // "Movie.en.ass" and "Movie_zh.srt" match, while "Movie2.srt" does not, provided
            // IsSubtitleFile accepts the name.
            if (videoFile.IsDirectory) return null;

            // 获取视频文件名（不含扩展名）
            var videoNameWithoutExt = System.IO.Path.GetFileNameWithoutExtension(videoFile.Name);

            // 在当前文件列表中查找匹配的字幕文件
            return files.FirstOrDefault(f =>
                !f.IsDirectory &&
                IsSubtitleFile(f.Name) &&
                (
                    // 完全匹配
                    System.IO.Path.GetFileNameWithoutExtension(f.Name).Equals(videoNameWithoutExt, StringComparison.OrdinalIgnoreCase) ||
                    // 字幕文件以视频文件名开头（支持 video.srt, video_zh.srt, video.en.ass 等格式）
                    System.IO.Path.GetFileNameWithoutExtension(f.Name).StartsWith(videoNameWithoutExt + ".", StringComparison.OrdinalIgnoreCase) ||
                    System.IO.Path.GetFileNameWithoutExtension(f.Name).StartsWith(videoNameWithoutExt + "_", StringComparison.OrdinalIgnoreCase)
                )
            );
        }

        /// <summary>
        /// Opens the custom-scheme URL in the current window via window.open with "_self". Errors
        /// are only logged.
        /// </summary>
        private async Task OpenVidHub(FileItem file)
        {
            try
            {
                var url = GetVidHubUrl(file);
                await JSRuntime.InvokeVoidAsync("open", url, "_self");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error opening VidHub: {ex.Message}");
            }
        }
        private string GetPotplayerPlayListUrl()
        {
            return $"potplayer://{GetPlayListUrl()}";
        }

        private string GetVlcPlayListUrl()
        {
            return $"vlc://{GetPlayListUrl()}";
        }

        private string GetIinaPlayListUrl()
        {
            return $"iina://weblink?url={Uri.EscapeDataString(GetPlayListUrl())}";
        }

        private string GetNplayerPlayListUrl()
        {
            return $"nplayer-{GetPlayListUrl()}";
        }

        private string GetInfusePlayListUrl()
        {
            // Parses the playlist URL and swaps only its scheme, keeping host, path and query,
            // instead of wrapping the whole URL the way the other playlist helpers do.
            var infuseUri = new UriBuilder(GetPlayListUrl());
            infuseUri.Scheme = "infuse";
            return infuseUri.ToString();
        }

        private string GetMpvplayPlayListUrl()
        {
            return $"mpvplay://{GetPlayListUrl()}";
        }
        private string GetVidHubPlayListUrl()
        {
            var playlistUrl = GetPlayListUrl();
            // Escaped as a query value, unlike the prefix-only playlist helpers above.
            return $"open-vidhub://x-callback-url/open?url={Uri.EscapeDataString(playlistUrl)}";
        }

        private async Task OpenVidHubPlaylist()
        {
            try
            {
                // Uses the same window.open "_self" approach as OpenVidHub.
                var url = GetVidHubPlayListUrl();
                await JSRuntime.InvokeVoidAsync("open", url, "_self");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error opening VidHub playlist: {ex.Message}");
            }
        }

        private async Task DownloadWithXunlei()
        {
            try
            {
                // Folders are filtered out. If only folders are selected, the warning toast shows
                // and nothing is sent to JS.
                var selectedFilesList = SelectedFiles.Where(f => !f.IsDirectory).ToList();
                if (selectedFilesList.Count == 0)
                {
                    ToastService.ShowWarning(Localizer["PleaseSelectFile"], 5000);
                    return;
                }

                // Each entry carries the link built with from_xunlei set to true, plus the file's
                // name and size.
                var urlList = selectedFilesList.Select(file => new { url = GetDownloadUrl(file, true), name = file.Name, size = file.Size }).ToArray();
                // The batch name is the last segment of the current folder. For example,
                // "/Media/Shows/" trims to "/Media/Shows" and gives "Shows", while root "/" gives
                // "". It is null for a single file.
                string? parentFolderName = selectedFilesList.Count > 1 ? Path.GetFileName(currentPath.TrimEnd('/')) : null;

                // A single file is sent without batchName, and several files are grouped under it.
                if (selectedFilesList.Count == 1)
                {
                    await JSRuntime.InvokeVoidAsync("thunderLink.newTask", new
                    {
                        version = "1",
                        urlList = urlList
                    });
                }
                else
                {
                    await JSRuntime.InvokeVoidAsync("thunderLink.newTask", new
                    {
                        version = "1",
                        batchName = parentFolderName,
                        urlList = urlList
                    });
                }
            }
            catch (Exception ex)
            {
                // The error is both logged and shown to the user in a toast with the localized
                // prefix.
                Console.WriteLine($"Error downloading with Xunlei: {ex.Message}");
                ToastService.ShowError($"{Localizer["DownloadError"]}: {ex.Message}", 5000);
            }
        }

        /// <summary>
        /// 检测侧边栏宽度变化并刷新瀑布流布局
        /// 处理侧边栏折叠/展开时的布局重新计算
        /// </summary>
        private async Task CheckForSidebarWidthChange()
        {
            // The width is read via eval of offsetWidth and falls back to 250 when the sidebar is
            // missing or measures 0. A refresh needs a prior reading (0 means none yet), a
            // different width, and a layout that is ready and not initializing. For example,
            // readings of 250 then 64 refresh, but the first reading never does.
            try
            {
                // 获取当前侧边栏宽度
                var currentSidebarWidth = await JSRuntime.InvokeAsync<int>("eval",
                    "document.querySelector('.app-sidebar')?.offsetWidth || 250");

                // 如果侧边栏宽度发生变化且瀑布流已初始化
                if (lastKnownSidebarWidth != 0 &&
                    lastKnownSidebarWidth != currentSidebarWidth &&
                    isWaterfallInitialized &&
                    !isWaterfallInitializing)
                {
                    await JSRuntime.InvokeVoidAsync("waterfallHelper.refreshLayout", ".files-waterfall");
                }

                // Recorded after every successful read, so the first call only sets the baseline.
                lastKnownSidebarWidth = currentSidebarWidth;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WATERFALL] Failed to check sidebar width change: {ex.Message}");
            }
        }

        private async Task LoadFilesWithDelay(string path, int delayMilliseconds)
        {
            // Waits the given number of milliseconds, then hands off to NavigateToPath.
            await Task.Delay(delayMilliseconds);
            await NavigateToPath(path);
        }

        /// <summary>
        /// 在参数变化时检查侧边栏宽度
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            // Each parameter update re-measures the sidebar and may refresh the waterfall.
            await CheckForSidebarWidthChange();
        }

        private async void OnLocationChanged(object? sender, Microsoft.AspNetCore.Components.Routing.LocationChangedEventArgs e)
        {
            // Any page value other than "files" aborts. The path defaults to "/", and p is used
            // only as a positive integer. For example, "?path=%2FMedia&p=3" gives "/Media" and
            // page 3, while "p=0" or "p=abc" leave newPage null.
            var uri = Navigation.ToAbsoluteUri(e.Location);
            var query = uri.Query;
            var queryDict = System.Web.HttpUtility.ParseQueryString(query);

            // 导航到其他视图（?page=settings 等）时不加载根目录
            if (!string.IsNullOrEmpty(queryDict["page"]) && queryDict["page"] != "files")
            {
                return;
            }

            // 获取本次导航请求的 path（若缺失则置为根目录）
            var requestedPath = "/";

            int? newPage = null;

            var pathParam = queryDict["path"];
            if (!string.IsNullOrEmpty(pathParam))
            {
                requestedPath = pathParam;
            }

            var pageParam = queryDict["p"];
            if (!string.IsNullOrWhiteSpace(pageParam) && int.TryParse(pageParam, out var parsedPage) && parsedPage > 0)
            {
                newPage = parsedPage;
            }

            try
            {
                string newPath;
                try
                {
                    // ParseQueryString has already decoded the value once. This second unescape
                    // falls back to the raw value if it throws.
                    newPath = System.Uri.UnescapeDataString(requestedPath);
                }
                catch
                {
                    newPath = requestedPath;
                }

                var oldPath = currentPath ?? string.Empty;
                // The comparison is ordinal, so "/Media" and "/media" count as different. A null
                // currentPath compares as empty, so the first navigation to "/" counts as a
                // change.
                var pathChanged = !string.Equals(newPath, oldPath, StringComparison.Ordinal);
                if (pathChanged)
                {
                    // Must run before currentPath is overwritten, because it needs the old path.
                    // Its result drives the scroll wait, the tree-flush suspension and whether
                    // scroll is reset.
                    var isUpNavigation = TryPrepareAncestorFocus(oldPath, newPath);

                    // Cancels whatever the previous token was guarding and installs a fresh token
                    // for this navigation.
                    cancellationTokenSource?.Cancel();
                    cancellationTokenSource = new CancellationTokenSource();

                    if (viewMode == ViewMode.Waterfall)
                    {
                        try
                        {
                            // Not awaited, so the old layout is torn down without delaying the
                            // state reset that follows.
                            _ = JSRuntime.InvokeVoidAsync("waterfallHelper.cleanup", ".files-waterfall");
                        }
                        catch { }
                    }

                    if (isUpNavigation)
                    {
                        _suspendTreeFlushForFocus = true;
                    }

                    // Tree syncing is deferred and its queue emptied so that entries from the old
                    // folder are not applied. FlushDeferredTreeSyncAsync below runs after loading.
                    _deferTreeSync = true;
                    _deferredTreeByPath.Clear();

                    currentPath = newPath;
                    // ViewService gets requestedPath as read from the query, while currentPath
                    // holds the further unescaped form.
                    ViewService.UpdateCurrentPath(requestedPath); // 同步原始 path 到 ViewService
                    // With no page in the URL, a new folder starts at page 1, and
                    // EnsureValidCurrentPage then runs on the chosen value.
                    if (newPage.HasValue)
                    {
                        currentPage = newPage.Value;
                    }
                    else
                    {
                        currentPage = 1;
                    }
                    EnsureValidCurrentPage();
                    SyncPageInputs();
                    pathNotFound = false;

                    // Sorting is stored per folder, so the new path's preference replaces the
                    // previous folder's before loading.
                    var (sortByPreference, sortAscendingPreference) = FolderSortingService.GetFolderSorting(currentPath);
                    sortBy = sortByPreference;
                    sortAscending = sortAscendingPreference;

                    // Clear any search/filter state so waterfall initializes from the
                    // correct item count (matching the full list, not a stale filtered subset).
                    ClearFilter();

                    // Renders the reset state before the awaits that follow.
                    StateHasChanged();

                    try
                    {
                        // A failure here is logged and navigation continues.
                        await JSRuntime.InvokeVoidAsync("videoThumbnailHelper.cancelAllTasks");
                    }
                    catch (Exception cancelEx)
                    {
                        Console.WriteLine($"Failed to cancel video thumbnail tasks during location change: {cancelEx.Message}");
                    }

                    // Loading and its follow-up run on the component dispatcher. The second
                    // argument tells LoadFilesAsync whether the URL carried a page number.
                    await InvokeAsync(async () =>
                    {
                        try
                        {
                            await LoadFilesAsync(false, newPage.HasValue);
                            EnsureValidCurrentPage();
                            SyncPageInputs();
                            // The page is re-validated once the loaded item count is known, then
                            // synced back to the URL.
                            TryUpdateUrlPageQuery(replace: true);

                            // 上级导航时等待滚动条动画完成 (~320ms CSS ease)。
                            // 必须在滚动动画结束后才展示横向树行，避免滚动条动画中 content-body 高度
                            // 短暂变化导致树行瞬间出现/消失（"整行移动再消失"洗牌感）。
                            if (_deferTreeSync && viewMode == ViewMode.List && isUpNavigation)
                            {
                                try
                                {
                                    // Waits for #main-files-content scrolling to settle. Interop
                                    // errors are ignored so the tree flush below still happens.
                                    await JSRuntime.InvokeAsync<bool>(
                                        "waitForScrollIdle", "#main-files-content", 320, 1800);
                                }
                                catch { }
                            }

                            // Runs for every path change, after the optional scroll wait.
                            await FlushDeferredTreeSyncAsync();

                            // 非上级导航时立即重置滚动位置
                            if (!isUpNavigation)
                            {
                                try
                                {
                                    _ = JSRuntime.InvokeVoidAsync("resetFilesContainerScrollImmediate", "#main-files-content");
                                }
                                catch { }
                            }
                        }
                        finally
                        {
                            // Cleared in finally so that a failed load cannot leave tree flushing
                            // suspended.
                            if (isUpNavigation)
                            {
                                _suspendTreeFlushForFocus = false;
                            }
                        }
                    });
                }
                else
                {
                    // Same folder: only a different explicit page changes anything. It resets
                    // scroll and re-renders, and this branch does not reload.
                    if (newPage.HasValue && newPage.Value != currentPage)
                    {
                        currentPage = newPage.Value;
                        EnsureValidCurrentPage();
                        SyncPageInputs();
                        try
                        {
                            _ = JSRuntime.InvokeVoidAsync("resetFilesContainerScrollImmediate", "#main-files-content");
                        }
                        catch { }
                        await InvokeAsync(StateHasChanged);
                    }
                    else if (string.IsNullOrWhiteSpace(pageParam) && currentPage > 1)
                    {
                        // URL 中缺少页码参数但当前页大于1时，将当前页码写回 URL
                        TryUpdateUrlPageQuery(replace: true);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Failed to navigate to path: {ex.Message}");
            }
        }

        /// <summary>
        /// An async void event handler, so exceptions from the dispatched work are caught here
        /// because no caller can observe them.
        /// </summary>
        private async void OnSidebarToggled()
        {
            // 当侧边栏切换时，如果当前是瀑布流模式，重新初始化布局
            if (viewMode == ViewMode.Waterfall)
            {
                try
                {
                    // Clearing isWaterfallInitialized before the delay blocks refreshes from
                    // OnContainerSizeChange and CheckForSidebarWidthChange until initialization
                    // succeeds again.
                    await InvokeAsync(async () =>
                    {
                        // 重置瀑布流初始化状态，强制重新初始化
                        isWaterfallInitialized = false;

                        // 稍微延迟以确保侧边栏动画完成
                        await Task.Delay(100);

                        await InitializeWaterfallLayout();
                    });
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[ERROR] Failed to refresh waterfall layout after sidebar toggle: {ex.Message}");
                }
            }
        }

        private void OnPathChanged(string newPath)
        {
            // Null and empty both mean root, so "" against "/" is not a change. A real change
            // resets to page 1 and navigates through ViewService instead of setting currentPath
            // directly.
            var normalizedNewPath = string.IsNullOrEmpty(newPath) ? "/" : newPath;
            var normalizedCurrentPath = string.IsNullOrEmpty(currentPath) ? "/" : currentPath;

            if (normalizedNewPath != normalizedCurrentPath)
            {
                currentPage = 1;
                SyncPageInputs();
                ViewService.NavigateToFiles(normalizedNewPath, page: 1);
            }
        }

        /// <summary>
        /// Invokable from JS. It refreshes the waterfall only when the layout is ready and idle,
        /// re-checks the sidebar width (which may refresh again), and recomputes grid columns in
        /// grid mode.
        /// </summary>
        [JSInvokable]
        public async Task OnContainerSizeChange()
        {
            if (viewMode == ViewMode.Waterfall)
            {
                // 重新计算瀑布流布局
                try
                {
                    if (isWaterfallInitialized && !isWaterfallInitializing)
                    {
                        await JSRuntime.InvokeVoidAsync("waterfallHelper.refreshLayout", ".files-waterfall");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[ERROR] Failed to refresh layout: {ex.Message}");
                }
            }

            // 检测侧边栏宽度变化
            await CheckForSidebarWidthChange();

            if (viewMode == ViewMode.Grid)
            {
                // 更新网格列数
                await UpdateGridColumns();
            }
        }

        private void OnDragOver(DragEventArgs e)
        {
            // File move drag uses folder-level drag events
        }

        private void OnDragEnter(DragEventArgs e)
        {
            // The counter pairs with OnDragLeave, because enter and leave also fire on child
            // elements. For example, entering the container gives 1 and entering a child gives 2.
            // Leaving the container onto the child drops it to 1, so the border stays, and leaving
            // the child drops it to 0, which clears it.
            dragEnterCount++;
            // Only show border if not over a folder — folder drop zone takes priority
            if (dragOverFolder == null)
            {
                isDragOver = true;
                InvokeAsync(StateHasChanged);
            }
        }

        private void OnDragLeave(DragEventArgs e)
        {
            // Only hide when truly leaving the container, not when entering child elements
            dragEnterCount--;
            // Clamped at 0 so that an unmatched leave cannot push the count negative.
            if (dragEnterCount <= 0)
            {
                dragEnterCount = 0;
                isDragOver = false;
                dragOverFolder = null;
                InvokeAsync(StateHasChanged);
            }
        }

        private void OnDrop(DragEventArgs e)
        {
            // This will be handled by OnFolderDrop for specific folders
            isDragOver = false;
            dragOverFolder = null;
            dragEnterCount = 0;
            InvokeAsync(StateHasChanged);
        }

        // Targeted drag events for specific folders

        private void OnFolderDragOver(DragEventArgs e, FileItem folder)
        {
            if (!folder.IsDirectory) return;

            // During an internal move, the folder becomes the candidate target and the cursor
            // reflects ValidateMoveTarget. dragOverFolder is set only for valid targets, so
            // invalid folders get no highlight.
            if (isFileDragActive)
            {
                // File move drag: set target and validate
                dragMoveTarget = folder;
                isDragMoveValid = ValidateMoveTarget(folder, draggingFiles);
                e.DataTransfer.DropEffect = isDragMoveValid ? "move" : "none";
                if (isDragMoveValid)
                {
                    dragOverFolder = folder;
                }
            }
            else
            {
                // For external drags, the folder takes the highlight and the container border is
                // hidden.
                dragOverFolder = folder;
                isDragOver = false; // Hide content area feedback when over folder
            }
            // Dragover fires repeatedly while hovering, so this requests a render on each event.
            InvokeAsync(StateHasChanged);
        }

        private void OnFolderDragEnter(DragEventArgs e, FileItem folder)
        {
            // Mirrors OnFolderDragOver but does not set DropEffect.
            if (!folder.IsDirectory) return;
            // Folder-level enter (e.g., first time hovering a folder card)
            if (isFileDragActive)
            {
                dragMoveTarget = folder;
                isDragMoveValid = ValidateMoveTarget(folder, draggingFiles);
                if (isDragMoveValid)
                {
                    dragOverFolder = folder;
                }
            }
            else
            {
                dragOverFolder = folder;
                isDragOver = false;
            }
            InvokeAsync(StateHasChanged);
        }

        private void OnFolderDragLeave(DragEventArgs e, FileItem folder)
        {
            // When leaving the current target, isDragMoveValid returns to true, its idle value.
            if (isFileDragActive)
            {
                // Only clear if this folder was the active move target
                if (dragMoveTarget == folder)
                {
                    dragMoveTarget = null;
                    isDragMoveValid = true;
                }
                if (dragOverFolder == folder)
                {
                    dragOverFolder = null;
                }
            }
            else if (dragOverFolder == folder)
            {
                // For external drags, leaving a folder while still inside the container restores
                // the container border.
                dragOverFolder = null;
                // Show content area feedback again since we left the folder
                if (dragEnterCount > 0)
                {
                    isDragOver = true;
                }
            }
            InvokeAsync(StateHasChanged);
        }

        private async Task OnFolderDrop(DragEventArgs e, FileItem folder)
        {
            if (!folder.IsDirectory) return;

            if (isFileDragActive)
            {
                // File move drop
                if (!isDragMoveValid || draggingFiles.Count == 0)
                {
                    // An invalid target or an empty drag list ends here without a move, resetting
                    // the target state.
                    dragMoveTarget = null;
                    isDragMoveValid = true;
                    _ = InvokeAsync(StateHasChanged);
                    return;
                }

                try
                {
                    // Count and names are captured before the move. One file yields a toast
                    // quoting its name, and three yield "Moved 3 files".
                    var fileCount = draggingFiles.Count;
                    var fileNames = draggingFiles.Select(f => f.Name).ToList();

                    // Perform the move; a refusal has shown its error already
                    if (!await MoveFilesToFolder(draggingFiles, folder.FullPath)) return;

                    // Show success toast
                    var toastMessage = fileCount == 1
                        ? $"Moved '{fileNames[0]}' to '{folder.Name}'"
                        : $"Moved {fileCount} files to '{folder.Name}'";
                    ToastService.ShowSuccess(toastMessage, 5000);

                    // Refresh file list
                    await LoadFilesAsync(forceRefresh: true);
                }
                catch (Exception ex)
                {
                    ToastService.ShowError($"Failed to move files: {ex.Message}", 5000);
                }
                finally
                {
                    // Runs even when the move returned false early or threw, so the target state
                    // is always reset.
                    dragMoveTarget = null;
                    isDragMoveValid = true;
                    await InvokeAsync(StateHasChanged);
                }
            }
            else
            {
                // External file upload to folder
                dragOverFolder = null;
                // External drop: all highlight state is cleared and rendered before the upload is
                // prepared.
                isDragOver = false;
                dragEnterCount = 0;
                await InvokeAsync(StateHasChanged);

                // Falls back to fixed English text when the localized entry is blank.
                var preparingMessage = Localizer["PreparingDropUpload"].Value;
                if (string.IsNullOrWhiteSpace(preparingMessage))
                {
                    preparingMessage = "Preparing upload...";
                }

                // The progress toast starts at 0 and its id goes to ProcessSurfaceDropAsync. On
                // failure it is hidden here and the exception is rethrown.
                var preparingToastId = ToastService.ShowProgress(preparingMessage, "info", null);
                ToastService.UpdateProgress(preparingToastId, 0, "Processing files...");
                try
                {
                    // The drop zone id comes from the folder plus the current surface variant, and
                    // the folder's full path is the upload destination.
                    var surfaceVariant = GetCurrentFolderSurfaceVariant();
                    var dropZoneId = GetFolderSurfaceId(folder, surfaceVariant);
                    await ProcessSurfaceDropAsync(dropZoneId, folder.FullPath, preparingToastId);
                }
                catch
                {
                    ToastService.HideToast(preparingToastId);
                    throw;
                }
            }
        }

        private void OnContentDragOver(DragEventArgs e)
        {
            // Skip if dragging over a folder — folder drop zone takes priority
            // During file move, folder handles validation and cursor state
            if (dragOverFolder == null && !isFileDragActive)
            {
                // The container is highlighted only when no folder is hovered and no internal move
                // is running.
                isDragOver = true;
                InvokeAsync(StateHasChanged);
            }
        }

        private void OnContentDragEnter(DragEventArgs e)
        {
            // The counter is incremented even during internal moves, which keeps enter and leave
            // balanced.
            dragEnterCount++;
            if (dragOverFolder == null && !isFileDragActive)
            {
                isDragOver = true;
                InvokeAsync(StateHasChanged);
            }
        }

        private void OnContentDragLeave(DragEventArgs e)
        {
            dragEnterCount--;
            // While a folder is still hovered, a count of 0 changes nothing here, and the folder
            // handlers manage the feedback.
            if (dragEnterCount <= 0 && dragOverFolder == null)
            {
                isDragOver = false;
                dragEnterCount = 0;
                InvokeAsync(StateHasChanged);
            }
        }

        private async Task OnContentDrop(DragEventArgs e)
        {
            // Drag feedback is reset first for both branches below.
            isDragOver = false;
            dragOverFolder = null;
            dragEnterCount = 0;

            // Handle file move drop from content area
            if (isFileDragActive && draggingFiles != null && draggingFiles.Count > 0)
            {
                // Cancel the file move when dropping on content area (not on a folder)
                draggingFiles = new List<FileItem>();
                // Dropping an internal move onto the open area cancels it. draggingFiles is
                // replaced with a new list and no move is made.
                isFileDragActive = false;
                dragMoveTarget = null;
                isDragMoveValid = true;
                await InvokeAsync(StateHasChanged);
                return;
            }

            await InvokeAsync(StateHasChanged);

            var preparingMessage = Localizer["PreparingDropUpload"].Value;
            if (string.IsNullOrWhiteSpace(preparingMessage))
            {
                preparingMessage = "Preparing upload...";
            }

            var preparingToastId = ToastService.ShowProgress(preparingMessage, "info", null);
            ToastService.UpdateProgress(preparingToastId, 0, "Processing files...");

            try
            {
                // The destination is the folder currently shown, and the surface id is fixed to
                // "files-content".
                await ProcessSurfaceDropAsync("files-content", currentPath, preparingToastId);
            }
            catch
            {
                ToastService.HideToast(preparingToastId);
                throw;
            }
        }

        // Drag-to-move: start drag
        private void OnFileDragStart(DragEventArgs e, FileItem file)
        {
            // Check if the dragged file is part of a selection — if so, drag all selected files
            if (file.Selected && HasSelectedFiles)
            {
                // Dragging a selected item moves the whole selection, copied into a new list.
                // Dragging an unselected item moves only that item, even if others are selected.
                draggingFiles = SelectedFiles.ToList();
            }
            else
            {
                draggingFiles = new List<FileItem> { file };
            }

            isFileDragActive = true;
            isDragMoveValid = true;
            // Set synchronously inside the event handler, before the dispatched JS calls below.
            e.DataTransfer.EffectAllowed = "move";

            InvokeAsync(async () =>
            {
                try
                {
                    // Both JS calls run on the dispatcher and are not awaited by the handler.
                    // Failures are only logged.
                    await JSRuntime.InvokeVoidAsync("eval",
                        "if(window.__filesScrollState){window.__filesScrollState.suppressTopResetUntil=0}");
                    // Tags the drag payload with the "file-move" text.
                    await JSRuntime.InvokeVoidAsync("setDragData", "text/plain", "file-move");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[ERROR] Failed to set drag data: {ex.Message}");
                }
            });
            InvokeAsync(StateHasChanged);
        }

        private void OnFileDragEnd(DragEventArgs e)
        {
            // Returns all move state to idle once the drag ends.
            isFileDragActive = false;
            draggingFiles.Clear();
            dragMoveTarget = null;
            isDragMoveValid = true;
            InvokeAsync(StateHasChanged);
        }

        private bool ValidateMoveTarget(FileItem targetFolder, List<FileItem> filesToMove)
        {
            // Any single item that fails a rule rejects the whole move, and an empty list is
            // valid.
            if (!targetFolder.IsDirectory)
                return false;

            // Where paths use '/', moving "/A" into "/A/B" fails the subfolder rule because "/A/B"
            // starts with "/A/", while "/AB" passes it. Moving "/A/x.txt" into "/A" fails as
            // already there, because GetDirectoryName gives "/A".
            foreach (var file in filesToMove)
            {
                // Can't move to itself
                if (file.FullPath == targetFolder.FullPath)
                    return false;

                // Can't move a folder into its own subfolder
                if (file.IsDirectory && targetFolder.FullPath.StartsWith(file.FullPath.TrimEnd('/') + "/"))
                    return false;

                // Already in this folder
                if (Path.GetDirectoryName(file.FullPath)?.TrimEnd('/') == targetFolder.FullPath.TrimEnd('/'))
                    return false;
            }

            // Reached only when no item broke any of the three rules.
            return true;
        }
    }
}
