/*
 * Shows a modal list of open file handles fetched from CloudDriveService, reloaded on a repeating
 * timer while the modal is visible. Changes to IsVisible reach OnParametersSetAsync, which does
 * the first load and starts the timer when the modal is shown, and stops the timer and resets the
 * initialized flag when it is hidden. The pause toggle and the interval selector both go through
 * StartRefreshTimer. It disposes any existing timer before creating a new one, so the field holds
 * at most one timer. Sorting runs at render time over the last loaded list, so changing the sort
 * never fetches again.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using CloudDriveSrv.Protos;
using CloudDriveModern.Services;
using CloudDriveModern.Resources;
using Microsoft.Extensions.Localization;
using System.Collections.Concurrent;

namespace CloudDriveModern.Components
{
    public partial class OpenFileHandles : ComponentBase, IDisposable
    {
        /// <summary>
        /// Set by the parent; OnParametersSetAsync reads it to start or stop loading and the timer.
        /// </summary>
        [Parameter] public bool IsVisible { get; set; }
        [Parameter] public EventCallback OnClose { get; set; }

        [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
        [Inject] private ToastService ToastService { get; set; } = default!;
        [Inject] private IStringLocalizer<SharedResources> Localizer { get; set; } = default!;
        [Inject] private CloudDriveService CloudDriveService { get; set; } = default!;
        
        /// <summary>
        /// Replaced as a whole on each successful load and kept unchanged when a load fails.
        /// </summary>
        private List<OpenFileHandle> openFileHandles = new();
        private bool isLoading = false;
        private string? error = null;
        
        // 单一的刷新间隔设置
        private int updateIntervalSeconds = 1; // 默认1秒
        
        // 简化的刷新控制
        private System.Threading.Timer? refreshTimer;
        /// <summary>
        /// Not reset on hide, so a list paused before closing is loaded once when reopened but gets
        /// no timer.
        /// </summary>
        private bool isRefreshPaused = false;
        /// <summary>
        /// Blazor calls OnParametersSetAsync on every parent re-render, so without this flag each
        /// re-render would fetch again and restart the timer.
        /// </summary>
        private bool isInitialized = false;
        
        // 排序状态
        private string currentSortField = "openTime";
        /// <summary>
        /// With the default field of openTime, this lists the newest handles first.
        /// </summary>
        private bool isDescending = true;
        
        protected override async Task OnParametersSetAsync()
        {
            if (IsVisible && !isInitialized)
            {
                // Set before the await, so a parameter set that arrives during the load sees it
                // and does not start a second load.
                isInitialized = true;
                await LoadOpenFileHandles();
                if (!isRefreshPaused)
                {
                    StartRefreshTimer();
                }
            }
            else if (!IsVisible)
            {
                isInitialized = false;
                StopRefreshTimer();
            }
        }
        
        private async Task LoadOpenFileHandles()
        {
            // 只有在首次加载时显示加载状态
            if (!openFileHandles.Any())
            {
                // The spinner only appears while nothing is listed, so reloads over existing data
                // don't flash it; an empty result brings the spinner back on each reload.
                isLoading = true;
            }
            
            error = null;
            // Renders the cleared error and the loading state before the call is awaited.
            StateHasChanged();
            
            try
            {
                var response = await CloudDriveService.GetOpenFileHandlesAsync();
                openFileHandles = response.OpenFileHandles.ToList();
            }
            catch (Exception ex)
            {
                error = ex.Message;
                Console.WriteLine($"[ERROR] Failed to load open file handles: {ex.Message}");
            }
            finally
            {
                isLoading = false;
                // Runs in finally, so the spinner clears and the view re-renders after both
                // success and failure.
                StateHasChanged();
            }
        }
        
        private async Task RefreshList()
        {
            await LoadOpenFileHandles();
        }
        
        // 启动刷新定时器 - 简化逻辑
        private void StartRefreshTimer()
        {
            // 停止现有定时器
            refreshTimer?.Dispose();
            refreshTimer = null;
            
            // 只有在未暂停且模态框可见时才启动
            if (!isRefreshPaused && IsVisible)
            {
                // The due time and the period both equal the interval, so the first reload comes
                // one interval after start, not at once; with the default of 1 second, reloads
                // come at about 1, 2 and 3 seconds.
                refreshTimer = new System.Threading.Timer(async _ =>
                {
                    // 双重检查，确保在定时器回调时状态仍然正确
                    if (!isRefreshPaused && IsVisible)
                    {
                        // The timer callback runs on a thread-pool thread; InvokeAsync moves the
                        // load onto the component's dispatcher, where the StateHasChanged calls
                        // inside LoadOpenFileHandles must run.
                        await InvokeAsync(async () =>
                        {
                            await LoadOpenFileHandles();
                        });
                    }
                }, null, TimeSpan.FromSeconds(updateIntervalSeconds), TimeSpan.FromSeconds(updateIntervalSeconds));
            }
        }
        
        // 停止刷新定时器
        private void StopRefreshTimer()
        {
            Console.WriteLine($"[DEBUG] StopRefreshTimer called");
            refreshTimer?.Dispose();
            refreshTimer = null;
        }
        
        // 切换刷新状态
        private void ToggleRefresh()
        {
            // Stops the timer first, then restarts it only on resume; resuming does not load at
            // once, so the next load comes one interval later.
            Console.WriteLine($"[DEBUG] ToggleRefresh called. Current state: isRefreshPaused={isRefreshPaused}");
            
            // 先切换状态
            isRefreshPaused = !isRefreshPaused;
            Console.WriteLine($"[DEBUG] New state: isRefreshPaused={isRefreshPaused}");
            
            // 立即停止当前定时器
            StopRefreshTimer();
            
            // 如果不是暂停状态，重新启动定时器
            if (!isRefreshPaused)
            {
                Console.WriteLine($"[DEBUG] Starting refresh timer");
                StartRefreshTimer();
            }
            else
            {
                Console.WriteLine($"[DEBUG] Keeping timer stopped (paused)");
            }
            
            StateHasChanged();
        }
        
        // 更新间隔变更处理
        private void OnUpdateIntervalChanged(ChangeEventArgs e)
        {
            // Values that don't parse as a number are ignored and keep the current interval.
            if (int.TryParse(e.Value?.ToString(), out int newInterval))
            {
                updateIntervalSeconds = newInterval;
                // 如果当前正在运行，重新启动以应用新间隔
                if (!isRefreshPaused && IsVisible)
                {
                    // While paused or hidden, the new value is only stored and takes effect at the
                    // next start.
                    StartRefreshTimer();
                }
            }
        }
        
        // 排序控制
        private void OnSortOrderChanged(ChangeEventArgs e)
        {
            // A null value falls back to openTime, the same key the switch uses by default.
            currentSortField = e.Value?.ToString() ?? "openTime";
            StateHasChanged();
        }
        
        private void ToggleSortDirection()
        {
            isDescending = !isDescending;
            StateHasChanged();
        }
        
        /// <summary>
        /// Each branch orders by one key, and isDescending picks the direction; unknown field names
        /// sort by open time. Elapsed time is now minus open time, so it runs opposite to open
        /// time: sorting it descending puts handles opened 10 minutes ago before ones opened 2
        /// minutes ago.
        /// </summary>
        private IEnumerable<OpenFileHandle> GetSortedHandles()
        {
            var handles = openFileHandles.AsEnumerable();
            
            return currentSortField switch
            {
                "filePath" => isDescending 
                    ? handles.OrderByDescending(h => h.FilePath)
                    : handles.OrderBy(h => h.FilePath),
                
                "processPath" => isDescending
                    ? handles.OrderByDescending(h => h.ProcessPath)
                    : handles.OrderBy(h => h.ProcessPath),
                
                "processId" => isDescending
                    ? handles.OrderByDescending(h => h.ProcessId)
                    : handles.OrderBy(h => h.ProcessId),
                
                "openTime" => isDescending
                    ? handles.OrderByDescending(h => h.OpenTime.ToDateTime())
                    : handles.OrderBy(h => h.OpenTime.ToDateTime()),
                
                "elapsedTime" => isDescending
                    ? handles.OrderByDescending(h => DateTime.UtcNow - h.OpenTime.ToDateTime())
                    : handles.OrderBy(h => DateTime.UtcNow - h.OpenTime.ToDateTime()),
                
                _ => isDescending
                    ? handles.OrderByDescending(h => h.OpenTime.ToDateTime())
                    : handles.OrderBy(h => h.OpenTime.ToDateTime())
            };
        }
        
        // 关闭模态框
        private async Task CloseModal()
        {
            // 停止所有定时器
            StopRefreshTimer();
            // The timer stops before the parent is told, so no tick reloads while the parent hides
            // the modal.
            await OnClose.InvokeAsync();
        }
        
        // 文件图标
        private string GetFileIcon(string filePath, bool isDirectory)
        {
            if (isDirectory)
                return "fas fa-folder";
            
            // Lowercased so that ".MP4" and ".mp4" map to the same icon; a name with no extension
            // gives an empty string and gets the default icon.
            var extension = Path.GetExtension(filePath).ToLowerInvariant();
            return extension switch
            {
                ".mp4" or ".mkv" or ".mov" or ".avi" or ".wmv" => "fas fa-video",
                ".mp3" or ".aac" or ".wav" or ".flac" => "fas fa-music",
                ".jpg" or ".png" or ".gif" or ".bmp" or ".jpeg" => "fas fa-image",
                ".pdf" => "fas fa-file-pdf",
                ".doc" or ".docx" => "fas fa-file-word",
                ".xls" or ".xlsx" => "fas fa-file-excel",
                ".ppt" or ".pptx" => "fas fa-file-powerpoint",
                ".zip" or ".rar" or ".7z" => "fas fa-file-archive",
                ".txt" => "fas fa-file-alt",
                ".exe" => "fas fa-cog",
                _ => "fas fa-file"
            };
        }
        
        // 进程名称
        private string GetProcessName(string processPath)
        {
            if (string.IsNullOrEmpty(processPath))
                return "Unknown";
            
            try
            {
                // A path ending in "app.exe" gives "app"; if Path throws, the catch returns the
                // raw path.
                var fileName = Path.GetFileNameWithoutExtension(processPath);
                return fileName;
            }
            catch
            {
                return processPath;
            }
        }
        
        // 格式化时间
        private string FormatDateTime(DateTime dateTime)
        {
            var now = DateTime.Now;
            var diff = now - dateTime;
            
            // Times a day or more old show month, day and time; anything newer shows the time with
            // seconds, because the hour branch and the fallback return the same format.
            if (diff.TotalDays >= 1)
            {
                return dateTime.ToString("MM/dd HH:mm");
            }
            if (diff.TotalHours >= 1)
            {
                return dateTime.ToString("HH:mm:ss");
            }
            return dateTime.ToString("HH:mm:ss");
        }
        
        // 格式化持续时间
        private string FormatElapsedTime(DateTime openTime)
        {
            // Uses UTC now, so openTime is expected in UTC, as the timestamp conversion gives. For
            // example, 1 day 3 h 20 m gives "1d 3h", 2 h 5 m gives "2h 5m", 90 s gives "1m 30s",
            // and less than a minute shows only seconds.
            var elapsed = DateTime.UtcNow - openTime;
            
            if (elapsed.TotalDays >= 1)
            {
                // TotalDays is cut down to whole days, and Hours is the remaining hour part, from
                // 0 to 23.
                return $"{(int)elapsed.TotalDays}d {elapsed.Hours}h";
            }
            if (elapsed.TotalHours >= 1)
            {
                return $"{elapsed.Hours}h {elapsed.Minutes}m";
            }
            if (elapsed.TotalMinutes >= 1)
            {
                return $"{elapsed.Minutes}m {elapsed.Seconds}s";
            }
            return $"{elapsed.Seconds}s";
        }
        
        // 确保组件销毁时清理定时器
        public void Dispose()
        {
            // Stops the timer so that no ticks reload a component that has been removed.
            StopRefreshTimer();
        }
    }
}
