/*
 * Backs the Tasks page, which lists copy, download and upload tasks from CloudDriveService and
 * keeps them current. OnInitializedAsync picks the tab from the query string, awaits one full
 * load, then starts a PeriodicTimer loop that calls RefreshTasksAsync on every tick until
 * refreshCts is cancelled. Copy and download lists are fetched whole, while uploads go through
 * LoadUploadTasksAsync, which pages on the server or, when any filter is set, fetches everything
 * and filters and pages locally. After each load UpdateSelectionState trims the selection sets to
 * tasks that still exist, and the remaining helpers turn enums, byte counts and timestamps into
 * display text, icons and CSS classes.
 */
using CloudDriveSrv.Protos;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CloudDriveModern.Pages
{
    public partial class Tasks: ComponentBase,IDisposable
    {
        [Inject] private CloudDriveService CloudDriveService { get; set; } = null!;
        [Inject] private RuntimeInfoService RuntimeInfoService { get; set; } = null!;

        string? errorMessage=null;
        private string activeTab = "copy";     // copy / download / upload, also taken from ?tab=
        private bool isLoading = true;
        /// <summary>
        /// Read only when a loop starts, because the PeriodicTimer takes its period once; a new
        /// value needs a new loop.
        /// </summary>
        private int updateIntervalSeconds = 2;
        /// <summary>
        /// Shared by the initial load, the periodic loop and upload reloads;
        /// OnUpdateIntervalChanged replaces it, so callers read the field at call time.
        /// </summary>
        private CancellationTokenSource refreshCts= new CancellationTokenSource();
        private Task? refreshLoopTask;

        public void Dispose()
        {
            refreshCts.Cancel();
            NavigationManager.LocationChanged -= OnLocationChanged;
        }
        /// <summary>
        /// 0 when idle, 1 while RefreshTasksAsync runs; swapped atomically so a refresh that starts
        /// while another is running returns at once instead of waiting.
        /// </summary>
        private int _refreshInProgress = 0;     // 忙复用

        private bool isRefreshPaused = false;  // 暂停刷新标志

        #region 复制相关初始化
        private int copyTasksCount = 0; // 显示 “复制” 任务页当前所有任务总数（未过滤）
        private int completedCopyTasksCount = 0; // 已完成任务数
        private HashSet<string> selectedCopyTaskKeys = new();
        private readonly HashSet<string> expandedErrorLists = new(); // 展开错误列表的复制任务

        #endregion

        #region 下载相关初始化
        private int downloadTasksCount = 0; // 下载任务页内所有任务总数(未过滤)

        private double downloadGlobalSpeed = 0.0; // 下载速度
        #endregion

        #region 上传相关初始化
        /// <summary>
        /// Taken from the server's TotalCount, so it changes with the server-side status and
        /// operator filters but ignores the text filter.
        /// </summary>
        private int uploadTasksCount = 0;   // 去除 close 筛选条件与 DropDown[上传状态] 筛选条件外的所有任务数(未过滤)

        #region uploadTasks "上传" 任务页数字统计
        private uint uploadTotalCount = 0;              // uploadTasks 内任务数(已过滤)
        private uint uploadTotalCountUnfiltered = 0;    // uploadTasks 内任务总数(未过滤)
        private double uploadGlobalSpeed = 0.0;         // uploadTasks 内速度
        private ulong uploadTotalBytes = 0;             // uploadTasks 内全部文件总字节数
        private ulong uploadFinishedBytes = 0;          // uploadTasks 内已上传文件字节数
        #endregion

        // 上传速度: 列表不带速度, 由两次加载之间已传字节的增量算出
        private Dictionary<string, ulong> lastUploadBytes = new();
        /// <summary>
        /// Start of the current speed sample; LoadUploadTasksAsync moves it forward only when at
        /// least half a second has passed.
        /// </summary>
        private DateTime lastUploadSampleTime = DateTime.UtcNow;

        private int uploadCurrentPage = 1;
        private int uploadItemsPerPage = 20;
        /// <summary>
        /// Derived from uploadTotalCount and uploadItemsPerPage, never below 1, and used to clamp
        /// page changes.
        /// </summary>
        private int totalPages = 1;                 // 上传分页总页数
        private HashSet<string> selectedUploadTasks = new();

        private bool showUploadFilters = false;     // 是否显示筛选框
        private string uploadFilter = string.Empty;                 // 文本筛选(含拼音)
        private string uploadStatusFilterString = string.Empty;     // DropDown[上传状态] 选中值
        private string uploadOperatorFilterString = string.Empty;   // DropDown[来源] 选中值
        private HashSet<string> selectedUploadStatuses = new();     // 状态筛选键 (GetUploadStatusFilterKey)
        private HashSet<string> selectedUploadOperatorTypes = new(); // 来源筛选键 (GetUploadOperatorFilterKey)
        private bool isAllUploadTasksSelected = false;
        // 全局筛选状态
        private UploadFileInfo.Types.Status? uploadStatusFilter = null;
        private UploadFileInfo.Types.OperatorType? uploadOperatorTypeFilter = null;
        private bool isAllCopyTasksSelected = false;

        #endregion

        #region 加载与自动刷新
        /// <summary>
        /// The tab is applied before the first render, and the first load is awaited so isLoading
        /// stays true until data is in; the loop starts only afterwards, so it never races that
        /// first load.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            ApplyTabFromUri();
            NavigationManager.LocationChanged += OnLocationChanged;
            await RefreshTasksAsync(refreshCts.Token);
            isLoading = false;
            StartRefreshLoop();
        }

        /// <summary>
        /// ViewService.NavigateToTasks(tab) opens the page at ?page=tasks&amp;tab=copy|download|upload.
        /// </summary>
        private void ApplyTabFromUri()
        {
            var tab = System.Web.HttpUtility.ParseQueryString(new Uri(NavigationManager.Uri).Query)["tab"];
            if (tab is "copy" or "download" or "upload")
                activeTab = tab;
        }

        /// <summary>
        /// The event can fire outside the renderer's context, hence StateHasChanged goes through
        /// InvokeAsync.
        /// </summary>
        private void OnLocationChanged(object? sender, Microsoft.AspNetCore.Components.Routing.LocationChangedEventArgs e)
        {
            ApplyTabFromUri();
            InvokeAsync(StateHasChanged);
        }

        private void StartRefreshLoop()
        {
            refreshLoopTask = RunRefreshLoopAsync(refreshCts.Token);
        }

        /// <summary>
        /// Ticks every updateIntervalSeconds until refreshCts is cancelled; a paused tick only redraws.
        /// </summary>
        private async Task RunRefreshLoopAsync(CancellationToken cancellationToken)
        {
            try
            {
                using var timer = new PeriodicTimer(TimeSpan.FromSeconds(updateIntervalSeconds));
                // Cancelling the token makes WaitForNextTickAsync throw
                // OperationCanceledException, caught below so the loop ends quietly on Dispose or
                // an interval change.
                while (await timer.WaitForNextTickAsync(cancellationToken))
                {
                    if (!isRefreshPaused)
                        await RefreshTasksAsync(cancellationToken);
                    // Runs even on a paused tick, so selection state and the page are redrawn
                    // without fetching.
                    UpdateSelectionState();
                    await InvokeAsync(StateHasChanged);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Loads the three lists (the summary cards show all of them).
        /// </summary>
        private async Task RefreshTasksAsync(CancellationToken cancellationToken)
        {
            // If a refresh is already in progress this call is dropped, not queued; a resume via
            // ToggleRefresh can therefore be skipped while a tick's refresh is still running.
            if (Interlocked.Exchange(ref _refreshInProgress, 1) == 1)
                return;
            try
            {
                // The three lists load one after another; a failure in any of them jumps to the
                // catch, leaving later lists at their previous values.
                var copyResult = await CloudDriveService.GetCopyTasksAsync(cancellationToken);
                copyTasks = copyResult.CopyTasks.ToList();
                copyTasksCount = copyTasks.Count;
                // Counted over the whole copy list, before any selection or display filtering.
                completedCopyTasksCount = copyTasks.Count(t => t.Finished);

                var downloadResult = await CloudDriveService.GetDownloadFileListAsync(cancellationToken);
                downloadTasks = downloadResult.DownloadFiles.ToList();
                downloadTasksCount = downloadTasks.Count;
                downloadGlobalSpeed = downloadTasks.Sum(t => t.BytesPerSecond);

                await LoadUploadTasksAsync(cancellationToken);
                UpdateSelectionState();
                errorMessage = null;
            }
            catch (Exception ex)
            {
                // A cancelled token means disposal or a loop restart, so the resulting exception
                // is not shown as an error.
                if (!cancellationToken.IsCancellationRequested)
                    errorMessage = ex.Message;
            }
            finally
            {
                Interlocked.Exchange(ref _refreshInProgress, 0);
            }
        }

        /// <summary>
        /// Without filters the server pages the list. With filters every upload that the server's
        /// status/operator filters let through is fetched, the page's own filters (text with pinyin,
        /// status and operator keys) applied, and the matches paged here.
        /// </summary>
        private async Task LoadUploadTasksAsync(CancellationToken cancellationToken)
        {
            // Snapshot of every input that shapes the result; after the awaits it is compared
            // again so a load started before a page or filter change cannot overwrite newer state.
            var query = (uploadCurrentPage, uploadItemsPerPage, uploadFilter, uploadStatusFilterString, uploadOperatorFilterString);
            var filtered = HasUploadFilters;
            // With filters the server returns page 1 with int.MaxValue items, i.e. every task its
            // own status/operator filters pass; the text filter is never sent, it is applied
            // locally.
            var result = await CloudDriveService.GetUploadFileListAsync(filtered ? 1 : uploadCurrentPage, filtered ? int.MaxValue : uploadItemsPerPage,
                string.Empty, uploadStatusFilter, uploadOperatorTypeFilter, cancellationToken);
            // A second call with page size 1 is made only to read TotalCount, the count under no
            // server filter at all.
            var unfilteredCount = filtered ? (await CloudDriveService.GetUploadFileListAsync(1, 1, cancellationToken: cancellationToken)).TotalCount : result.TotalCount;
            if (query != (uploadCurrentPage, uploadItemsPerPage, uploadFilter, uploadStatusFilterString, uploadOperatorFilterString))
                return; // 加载期间分页或筛选已变, 结果作废

            var tasks = result.UploadFiles.ToList();
            if (filtered)
            {
                tasks = ApplyUploadTextFilter(tasks.Where(t => MatchesUploadStatusFilter(t) && MatchesUploadOperatorFilter(t)).ToList());
                uploadTotalCount = (uint)tasks.Count;
                // Example: 45 matches, 20 per page, page 3 skips 40 and takes the last 5.
                tasks = tasks.Skip((uploadCurrentPage - 1) * uploadItemsPerPage).Take(uploadItemsPerPage).ToList();
            }
            else
            {
                uploadTotalCount = result.TotalCount;
            }
            uploadTasks = tasks;
            uploadTotalCountUnfiltered = unfilteredCount;
            uploadTasksCount = (int)unfilteredCount;
            // Example: 45 tasks at 20 per page gives ceil(2.25) = 3 pages; 0 tasks still gives 1.
            totalPages = Math.Max(1, (int)Math.Ceiling(uploadTotalCount / (double)uploadItemsPerPage));
            // Keeps the page inside the range when the list shrinks; the tasks already stored were
            // sliced with the old page number.
            uploadCurrentPage = Math.Min(uploadCurrentPage, totalPages);

            // LINQ's Sum has no ulong overload, so values go through decimal and back. Both totals
            // cover only the tasks on the current page.
            uploadTotalBytes = (ulong)tasks.Sum(t => (decimal)t.Size);
            uploadFinishedBytes = (ulong)tasks.Sum(t => (decimal)t.TransferedBytes);
            var now = DateTime.UtcNow;
            var seconds = (now - lastUploadSampleTime).TotalSeconds;
            if (seconds >= 0.5)
            {
                // Per task, only a rise in TransferedBytes since the previous sample counts; tasks
                // new to the page count 0. Example: 1,000,000 bytes before, 3,000,000 now, 2
                // seconds apart gives 1,000,000 B/s.
                uploadGlobalSpeed = tasks.Sum(t => lastUploadBytes.TryGetValue(t.Key, out var before) && t.TransferedBytes > before ? (double)(t.TransferedBytes - before) : 0) / seconds;
                // DistinctBy keeps ToDictionary from throwing if the same key appears twice.
                lastUploadBytes = tasks.DistinctBy(t => t.Key).ToDictionary(t => t.Key, t => t.TransferedBytes);
                lastUploadSampleTime = now;
            }
        }

        /// <summary>
        /// Reload after a paging or filter change, outside the periodic refresh.
        /// </summary>
        private async Task ReloadUploadTasksAsync()
        {
            // Uses the current refreshCts token and does not pass through the _refreshInProgress
            // flag; a reload made stale by a later change is dropped by the snapshot check.
            try
            {
                await LoadUploadTasksAsync(refreshCts.Token);
                UpdateSelectionState();
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }
        }

        /// <summary>
        /// Drops selected keys whose tasks are gone (the selected-task handlers look each key up) and
        /// sets the select-all checkboxes.
        /// </summary>
        private void UpdateSelectionState()
        {
            if (copyTasks != null)
            {
                // Removes keys of tasks no longer in the list, so the selected-task handlers only
                // see existing tasks.
                selectedCopyTaskKeys.IntersectWith(copyTasks.Select(GetCopyTaskKey));
                var unfinished = copyTasks.Where(t => !t.Finished).ToList();
                // Finished tasks are left out of select-all; with no unfinished task the box stays
                // unchecked.
                isAllCopyTasksSelected = unfinished.Count > 0 && unfinished.All(t => selectedCopyTaskKeys.Contains(GetCopyTaskKey(t)));
            }
            if (uploadTasks != null)
            {
                // Upload selection is limited to the current page, since uploadTasks holds only
                // that page.
                selectedUploadTasks.IntersectWith(uploadTasks.Select(t => t.Key));
                isAllUploadTasksSelected = uploadTasks.Count > 0 && uploadTasks.All(t => selectedUploadTasks.Contains(t.Key));
            }
        }

        private void OnUpdateIntervalChanged(ChangeEventArgs e)
        {
            // Non-numeric, zero or negative values are ignored and the current loop keeps running.
            if (!int.TryParse(e.Value?.ToString(), out var seconds) || seconds <= 0)
                return;
            updateIntervalSeconds = seconds;
            // A cancelled source can't be reused: the loop restarts on a fresh one at the new interval.
            refreshCts.Cancel();
            refreshCts = new CancellationTokenSource();
            StartRefreshLoop();
        }

        private async Task ToggleRefresh()
        {
            // Pausing only stops fetching; the loop keeps ticking. Resuming fetches at once rather
            // than waiting for the next tick.
            isRefreshPaused = !isRefreshPaused;
            if (!isRefreshPaused)
                await RefreshTasksAsync(refreshCts.Token);
        }
        #endregion

        #region 页签, 分页与筛选
        private void SetActiveTab(string tab)
        {
            activeTab = tab;
        }

        /// <summary>
        /// Clicking outside the copy list clears its selection and select-all.
        /// </summary>
        private void HandleCopyTasksOutsideClick()
        {
            selectedCopyTaskKeys.Clear();
            isAllCopyTasksSelected = false;
        }

        private void HandleUploadTasksOutsideClick()
        {
            selectedUploadTasks.Clear();
            isAllUploadTasksSelected = false;
        }

        private async Task ChangeUploadPage(int page)
        {
            // Clamped to 1..totalPages; selection is cleared because selected keys belong to the
            // page being left.
            uploadCurrentPage = Math.Clamp(page, 1, totalPages);
            selectedUploadTasks.Clear();
            await ReloadUploadTasksAsync();
        }

        private async Task ChangeUploadItemsPerPage(ChangeEventArgs e)
        {
            if (!int.TryParse(e.Value?.ToString(), out var itemsPerPage) || itemsPerPage <= 0)
                return;
            uploadItemsPerPage = itemsPerPage;
            // Page size changes reset to page 1, since the old page number may not exist at the
            // new size.
            uploadCurrentPage = 1;
            await ReloadUploadTasksAsync();
        }

        /// <summary>
        /// True if any local filter is set, switching LoadUploadTasksAsync to fetch-all and page
        /// locally.
        /// </summary>
        private bool HasUploadFilters => !string.IsNullOrWhiteSpace(uploadFilter) || selectedUploadStatuses.Count > 0 || selectedUploadOperatorTypes.Count > 0;

        private void ToggleUploadFilters()
        {
            showUploadFilters = !showUploadFilters;
        }

        private async Task OnUploadFilterChanged(ChangeEventArgs e)
        {
            uploadFilter = e.Value?.ToString() ?? string.Empty;
            uploadCurrentPage = 1;
            await ReloadUploadTasksAsync();
        }

        /// <summary>
        /// The option values are the filter keys; those naming a server status also filter on the server.
        /// </summary>
        private async Task OnUploadStatusFilterChanged(ChangeEventArgs e)
        {
            uploadStatusFilterString = e.Value?.ToString() ?? string.Empty;
            // The dropdown takes one value, so the set holds zero or one key, matched against
            // GetUploadStatusFilterKey.
            selectedUploadStatuses = uploadStatusFilterString.Length == 0 ? new() : new() { uploadStatusFilterString };
            // "Finish" is mapped to the enum name Finished before parsing; a key that parses to no
            // status leaves the server filter null and filters only locally.
            uploadStatusFilter = Enum.TryParse<UploadFileInfo.Types.Status>(uploadStatusFilterString == "Finish" ? "Finished" : uploadStatusFilterString, out var status) ? status : null;
            uploadCurrentPage = 1;
            await ReloadUploadTasksAsync();
        }

        private async Task OnUploadOperatorTypeFilterChanged(ChangeEventArgs e)
        {
            uploadOperatorFilterString = e.Value?.ToString() ?? string.Empty;
            selectedUploadOperatorTypes = uploadOperatorFilterString.Length == 0 ? new() : new() { uploadOperatorFilterString };
            // Option values are parsed as OperatorType names; a value that doesn't parse filters
            // only locally through selectedUploadOperatorTypes.
            uploadOperatorTypeFilter = Enum.TryParse<UploadFileInfo.Types.OperatorType>(uploadOperatorFilterString, out var operatorType) ? operatorType : null;
            uploadCurrentPage = 1;
            await ReloadUploadTasksAsync();
        }

        private UploadFileInfo.Types.Status GetTaskStatusEnum(UploadFileInfo task) => task.Status;

        /// <summary>
        /// The status dropdown's value for a task: the status name, "Finish" for Finished.
        /// </summary>
        private string GetUploadStatusFilterKey(UploadFileInfo task)
        {
            var status = GetTaskStatusEnum(task);
            // Finished maps to "Finish", the same spelling OnUploadStatusFilterChanged turns back
            // into Finished.
            return status == UploadFileInfo.Types.Status.Finished ? "Finish" : status.ToString();
        }

        private static string GetUploadOperatorFilterKey(UploadFileInfo task) => task.OperatorType.ToString();

        private void ToggleErrorList(CloudDriveSrv.Protos.CopyTask task)
        {
            // Remove returns false when the key was absent, in which case it is added, so each
            // call flips the state.
            if (!expandedErrorLists.Remove(GetCopyTaskKey(task)))
                expandedErrorLists.Add(GetCopyTaskKey(task));
        }

        private bool IsErrorListExpanded(CloudDriveSrv.Protos.CopyTask task) => expandedErrorLists.Contains(GetCopyTaskKey(task));
        #endregion

        #region 显示
        private static string GetCopyTaskKey(CloudDriveSrv.Protos.CopyTask task) => task.TaskKey;

        private (bool showPause, bool showResume) GetSelectedPauseResumeVisibility()
        {
            // Empty when copyTasks is null or nothing is selected, giving (false, false).
            var selected = copyTasks?.Where(t => selectedCopyTaskKeys.Contains(GetCopyTaskKey(t))).ToList() ?? new();
            // Pause shows if any selected task is running, resume if any is paused; a mixed
            // selection shows both.
            return (selected.Any(t => !t.Paused), selected.Any(t => t.Paused));
        }

        private static string FormatFileSize(ulong bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double size = bytes;
            var unit = 0;
            // Divides by 1024 until below 1024 or at TB. Example: 1536 gives 1.5 KB; values under
            // 1024 print as whole bytes such as "512 B".
            while (size >= 1024 && unit < units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            return unit == 0 ? $"{bytes} B" : $"{size:F1} {units[unit]}";
        }

        /// <summary>
        /// Negative speeds are treated as 0 before the cast to ulong.
        /// </summary>
        private static string FormatSpeed(double bytesPerSecond) => FormatFileSize((ulong)Math.Max(0, bytesPerSecond)) + "/s";

        private static string FormatPercentage(double percentage) => $"{percentage:F1}%";

        private static string GetFileName(string path)
        {
            // Trailing separators are trimmed first, so "a/b/" gives "b"; a null path gives an
            // empty string.
            var trimmed = (path ?? string.Empty).TrimEnd('/', '\\');
            var index = trimmed.LastIndexOfAny(new[] { '/', '\\' });
            return index >= 0 ? trimmed[(index + 1)..] : trimmed;
        }

        private static string GetElapsedTime(Google.Protobuf.WellKnownTypes.Timestamp? start, Google.Protobuf.WellKnownTypes.Timestamp? end)
        {
            if (start == null)
                return "-";
            // A missing end time means still running, measured up to now; a negative span from
            // clock skew is clamped to zero.
            var elapsed = (end?.ToDateTime() ?? DateTime.UtcNow) - start.ToDateTime();
            if (elapsed < TimeSpan.Zero)
                elapsed = TimeSpan.Zero;
            // Past one day the days come first and hh is the hour within the day. Example: 1 day
            // 2h 3m 4s prints "1d 02:03:04".
            return elapsed.TotalDays >= 1 ? $"{(int)elapsed.TotalDays}d {elapsed:hh\\:mm\\:ss}" : elapsed.ToString(@"hh\:mm\:ss");
        }

        // Progress values are percentages (0-100), also used as CSS widths.
        private static double Percent(ulong done, ulong total) => total == 0 ? 0 : Math.Round(Math.Min(100.0, done * 100.0 / total), 1);

        private double GetUploadGlobalProgress() => Percent(uploadFinishedBytes, uploadTotalBytes);

        private static double GetUploadTaskProgress(UploadFileInfo task) => Percent(task.TransferedBytes, task.Size);

        private static double GetCopyTaskProgress(CloudDriveSrv.Protos.CopyTask task) => Percent(task.UploadedBytes, task.TotalBytes);

        private string GetTaskModeText(CloudDriveSrv.Protos.CopyTask.Types.TaskMode mode) =>
            mode == CloudDriveSrv.Protos.CopyTask.Types.TaskMode.Move ? Localizer["Move"] : Localizer["Copy"];

        /// <summary>
        /// Lowercased enum name used as a CSS class, e.g. Running gives "running".
        /// </summary>
        private static string GetTaskStatusClass(MergeTask.Types.TaskStatus status) => status.ToString().ToLowerInvariant();

        /// <summary>
        /// Any status beyond the four listed gets the ban icon.
        /// </summary>
        private static string GetCopyTaskStatusIcon(MergeTask.Types.TaskStatus status) => status switch
        {
            MergeTask.Types.TaskStatus.Pending => "fa-hourglass-half",
            MergeTask.Types.TaskStatus.Running => "fa-sync-alt fa-spin",
            MergeTask.Types.TaskStatus.Completed => "fa-check-circle",
            MergeTask.Types.TaskStatus.Failed => "fa-times-circle",
            _ => "fa-ban"
        };

        /// <summary>
        /// Any status beyond the four listed is shown as Cancelled.
        /// </summary>
        private string GetLocalizedTaskStatus(MergeTask.Types.TaskStatus status) => status switch
        {
            MergeTask.Types.TaskStatus.Pending => Localizer["InQueue"],
            MergeTask.Types.TaskStatus.Running => Localizer["Active"],
            MergeTask.Types.TaskStatus.Completed => Localizer["Completed"],
            MergeTask.Types.TaskStatus.Failed => Localizer["Error"],
            _ => Localizer["Cancelled"]
        };

        /// <summary>
        /// Prefixed with "status-", e.g. Transfer gives "status-transfer".
        /// </summary>
        private static string GetUploadTaskStatusClass(UploadFileInfo.Types.Status status) => "status-" + status.ToString().ToLowerInvariant();

        /// <summary>
        /// Statuses not listed, FatalError among them, fall back to the exclamation icon.
        /// </summary>
        private static string GetStatusIcon(UploadFileInfo.Types.Status status) => status switch
        {
            UploadFileInfo.Types.Status.WaitforPreprocessing => "fas fa-hourglass-start",
            UploadFileInfo.Types.Status.Preprocessing => "fas fa-cog fa-spin",
            UploadFileInfo.Types.Status.Transfer => "fas fa-arrow-up",
            UploadFileInfo.Types.Status.Pause => "fas fa-pause",
            UploadFileInfo.Types.Status.Finished => "fas fa-check-circle",
            UploadFileInfo.Types.Status.Skipped => "fas fa-forward",
            UploadFileInfo.Types.Status.Cancelled => "fas fa-ban",
            _ => "fas fa-exclamation-circle"
        };

        /// <summary>
        /// Unlisted statuses fall back to the Error text.
        /// </summary>
        private string GetLocalizedUploadStatus(UploadFileInfo.Types.Status status) => status switch
        {
            UploadFileInfo.Types.Status.WaitforPreprocessing => Localizer["WAITINGFORPREPROCESSING"],
            UploadFileInfo.Types.Status.Preprocessing => Localizer["PREPROCESSING"],
            UploadFileInfo.Types.Status.Transfer => Localizer["Uploading"],
            UploadFileInfo.Types.Status.Pause => Localizer["Paused"],
            UploadFileInfo.Types.Status.Finished => Localizer["Completed"],
            UploadFileInfo.Types.Status.Skipped => Localizer["Skipped"],
            UploadFileInfo.Types.Status.Cancelled => Localizer["Cancelled"],
            UploadFileInfo.Types.Status.FatalError => Localizer["FatalError"],
            _ => Localizer["Error"]
        };

        /// <summary>
        /// Any operator type other than Mount, Copy and BackupFile is shown as RemoteUpload.
        /// </summary>
        private string GetOperatorTypeText(UploadFileInfo.Types.OperatorType operatorType) => operatorType switch
        {
            UploadFileInfo.Types.OperatorType.Mount => Localizer["Mount"],
            UploadFileInfo.Types.OperatorType.Copy => Localizer["Copy"],
            UploadFileInfo.Types.OperatorType.BackupFile => Localizer["Backup"],
            _ => Localizer["RemoteUpload"]
        };
        #endregion
    }
}
