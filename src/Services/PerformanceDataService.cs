/*
 * Keeps the latest running-info and task-count snapshots fetched through CloudDriveService, plus a
 * rolling history of performance points for charts. FetchPerformanceDataAsync and
 * FetchTaskCountsAsync call the service with a 5-second limit and pass any result to
 * UpdatePerformanceData or UpdateTaskCounts, which store it and raise events.
 * UpdatePerformanceData also appends a history point and trims points older than two minutes.
 * Readers get filtered copies of the history for a two-minute or one-minute window, or
 * chart-shaped anonymous objects built from those copies. ClearData resets everything and notifies
 * subscribers with null or empty values.
 */
using CloudDriveSrv.Protos;
using Microsoft.Extensions.Logging;

namespace CloudDriveModern.Services;

/// <summary>
/// 全局性能数据服务 - 维护性能数据的单一数据源
/// </summary>
public class PerformanceDataService : IDisposable
{
    /// <summary>
    /// Source of the running info and task counts used by the two Fetch methods.
    /// </summary>
    private readonly CloudDriveService _cloudDriveService;
    private readonly ILogger<PerformanceDataService> _logger;
    
    /// <summary>
    /// Latest snapshot, null until the first update and again after ClearData.
    /// </summary>
    private RunInfo? _performanceData;
    /// <summary>
    /// Latest task counts, null until the first update and again after ClearData.
    /// </summary>
    private GetAllTasksCountResult? _taskCounts;
    private bool _isDisposed = false;
    /// <summary>
    /// Changed only through IsInlineMonitorActive, which raises InlineMonitorStatusChanged on a
    /// real change.
    /// </summary>
    private bool _isInlineMonitorActive = false;

    // 时间范围常量
    private static readonly TimeSpan MaxHistoryDuration = TimeSpan.FromMinutes(2.0); // 最大保存2.0分钟数据
    /// <summary>
    /// History is trimmed to MaxHistoryDuration, so this window only has data while it is no longer
    /// than that one.
    /// </summary>
    private static readonly TimeSpan MiniHistoryDuration = TimeSpan.FromMinutes(1.0); // 内联UI只显示1.0分钟

    // 性能数据事件
    public event Action<RunInfo>? PerformanceDataUpdated;
    public event Action<GetAllTasksCountResult>? TaskCountsUpdated;
    /// <summary>
    /// Receives a fresh list of the two-minute window on each new point, and an empty list from
    /// ClearData.
    /// </summary>
    public event Action<List<PerformanceDataPoint>>? PerformanceHistoryUpdated;
    public event Action<bool>? InlineMonitorStatusChanged;

    // 性能历史数据
    private readonly List<PerformanceDataPoint> _performanceHistory = new();

    public PerformanceDataService(CloudDriveService cloudDriveService, ILogger<PerformanceDataService> logger)
    {
        _cloudDriveService = cloudDriveService;
        _logger = logger;
    }

    /// <summary>
    /// 获取当前性能数据
    /// </summary>
    public RunInfo? PerformanceData => _performanceData;

    /// <summary>
    /// 获取任务计数数据
    /// </summary>
    public GetAllTasksCountResult? TaskCounts => _taskCounts;

    /// <summary>
    /// 获取性能历史数据（2.0分钟 - 用于主折线图）
    /// </summary>
    public List<PerformanceDataPoint> PerformanceHistory => GetFilteredHistory(MaxHistoryDuration);

    /// <summary>
    /// 获取迷你性能历史数据（1.0分钟 - 用于内联UI）
    /// </summary>
    public List<PerformanceDataPoint> MiniPerformanceHistory => GetFilteredHistory(MiniHistoryDuration);

    /// <summary>
    /// 根据指定的时间范围过滤历史数据
    /// </summary>
    private List<PerformanceDataPoint> GetFilteredHistory(TimeSpan duration)
    {
        // Uses DateTime.Now, the same clock that stamps points, and keeps a point exactly at the
        // cutoff; ToList hands out a copy, so callers never hold the live list.
        var cutoffTime = DateTime.Now - duration;
        return _performanceHistory.Where(p => p.Timestamp >= cutoffTime).ToList();
    }

    /// <summary>
    /// 获取性能历史数据数量
    /// </summary>
    public int HistoryCount => _performanceHistory.Count;

    /// <summary>
    /// 更新性能数据
    /// </summary>
    public void UpdatePerformanceData(RunInfo performanceData)
    {
        // The snapshot is stored even when null, but a null input adds no history point;
        // PerformanceDataUpdated still fires with it.
        _performanceData = performanceData;

        if (performanceData != null)
        {
            // MemUsageKB 524288 gives 512 MB; with TotalMemoryKB 2097152 the percentage is 25. The
            // double cast keeps the division fractional, and a zero total yields 0 instead of
            // dividing by zero.
            var dataPoint = new PerformanceDataPoint
            {
                Timestamp = DateTime.Now,
                CpuUsage = performanceData.CpuUsage,
                MemoryUsageMB = performanceData.MemUsageKB / 1024.0,
                MemoryUsagePercentage = performanceData.TotalMemoryKB > 0 ? (double)performanceData.MemUsageKB / performanceData.TotalMemoryKB * 100 : 0,
                DownloadSpeed = performanceData.DownloadBytesPerSecond,
                UploadSpeed = performanceData.UploadBytesPerSecond
            };

            // Points are always appended with the current time, so the list stays in time order;
            // ExpireOldHistoryData depends on that to trim only from the front.
            _performanceHistory.Add(dataPoint);
            
            // 过期旧数据 - 删除超过最大保存时间的数据
            ExpireOldHistoryData();

            // 通知历史数据更新（使用主图表的2.0分钟数据）
            PerformanceHistoryUpdated?.Invoke(GetFilteredHistory(MaxHistoryDuration));
        }

        // Raised after the history event, so a handler of this event already sees the trimmed
        // history.
        PerformanceDataUpdated?.Invoke(performanceData);
    }

    /// <summary>
    /// 更新任务计数
    /// </summary>
    public void UpdateTaskCounts(GetAllTasksCountResult taskCounts)
    {
        _taskCounts = taskCounts;
        TaskCountsUpdated?.Invoke(taskCounts);
    }

    /// <summary>
    /// 过期 - 删除超过最大保存时间的数据（主图表使用）
    /// </summary>
    private void ExpireOldHistoryData()
    {
        // Scans from the oldest point and stops at the first one inside the window. For example,
        // at 10:05:00 the cutoff is 10:03:00, so points at 10:02:30 and 10:02:50 are removed and
        // the scan stops at 10:03:10.
        var cutoffTime = DateTime.Now - MaxHistoryDuration;
        var expiredCount = 0;

        // 从最旧的数据点开始删除
        while (_performanceHistory.Count > 0 && _performanceHistory[0].Timestamp < cutoffTime)
        {
            _performanceHistory.RemoveAt(0);
            expiredCount++;
        }

        if (expiredCount > 0)
        {
            _logger.LogDebug("Expired {Count} old performance history data points", expiredCount);
        }
    }

    /// <summary>
    /// 获取当前性能数据 - 带核心超时保护
    /// </summary>
    public async Task<RunInfo?> FetchPerformanceDataAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // The linked source cancels on either the caller's token or the 5-second limit; both
            // surface as OperationCanceledException, which is logged as a warning and turned into
            // a null result.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            linkedCts.CancelAfter(TimeSpan.FromSeconds(5)); // 5秒核心超时
            
            var result = await _cloudDriveService.GetRunningInfoAsync(linkedCts.Token);
            // Runs only when the call succeeds, so a failed or timed-out fetch leaves the stored
            // snapshot and history unchanged.
            UpdatePerformanceData(result);
            return result;
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("Performance data fetch was cancelled or timed out");
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching performance data");
            return null;
        }
    }

    /// <summary>
    /// 获取任务计数 - 带核心超时保护
    /// </summary>
    public async Task<GetAllTasksCountResult?> FetchTaskCountsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Same 5-second linked timeout as the performance fetch; on cancellation or error the
            // stored counts stay as they were and null is returned.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            linkedCts.CancelAfter(TimeSpan.FromSeconds(5)); // 5秒核心超时
            
            var result = await _cloudDriveService.GetAllTasksCountAsync(linkedCts.Token);
            UpdateTaskCounts(result);
            return result;
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("Task counts fetch was cancelled or timed out");
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching task counts");
            return null;
        }
    }

    /// <summary>
    /// 管理内嵌监视器状态以优化数据收集
    /// </summary>
    public bool IsInlineMonitorActive
    {
        get => _isInlineMonitorActive;
        set
        {
            // Assigning the current value again raises no event.
            if (_isInlineMonitorActive != value)
            {
                _isInlineMonitorActive = value;
                InlineMonitorStatusChanged?.Invoke(value);
            }
        }
    }

    /// <summary>
    /// 清除所有数据
    /// </summary>
    public void ClearData()
    {
        // Subscribers must accept null payloads, because both snapshot events fire with null here.
        _performanceData = null;
        _taskCounts = null;
        _performanceHistory.Clear();
        // 通过清空和触发历史记录通知来重置所有数据显示
        PerformanceDataUpdated?.Invoke(null);
        TaskCountsUpdated?.Invoke(null);
        PerformanceHistoryUpdated?.Invoke(new List<PerformanceDataPoint>());
    }
    /// <summary>
    /// 如果图表使用，获取图表格式的数据（用于组件初始化）
    /// </summary>
    public object GetChartData(bool isMiniChart = false)
    {
        // Labels use seconds for the one-minute mini chart and minutes for the two-minute chart.
        // Speeds go from bytes per second to MB/s, so 2097152 becomes 2.0. Percentages share axis
        // "y" and speeds use "y1".
        var data = isMiniChart ? MiniPerformanceHistory : PerformanceHistory;

        return new
        {
            labels = data.Select(p => p.Timestamp.ToString(isMiniChart ? "HH:mm:ss" : "HH:mm")).ToArray(),
            datasets = new object[]
            {
                new
                {
                    label = "CPU Usage (%)",
                    data = data.Select(p => p.CpuUsage).ToArray(),
                    borderColor = "#ff6b6b",
                    backgroundColor = "rgba(255, 107, 107, 0.1)",
                    fill = true,
                    tension = 0.4,
                    yAxisID = "y"
                },
                new
                {
                    label = "Memory Usage (%)",
                    data = data.Select(p => p.MemoryUsagePercentage).ToArray(),
                    borderColor = "#9c27b0",
                    backgroundColor = "rgba(156, 39, 176, 0.1)",
                    fill = true,
                    tension = 0.4,
                    yAxisID = "y"
                },
                new
                {
                    label = "Download Speed (MB/s)",
                    data = data.Select(p => p.DownloadSpeed / (1024.0 * 1024.0)).ToArray(),
                    borderColor = "#2196f3",
                    backgroundColor = "rgba(33, 150, 243, 0.1)",
                    fill = false,
                    tension = 0.4,
                    yAxisID = "y1"
                },
                new
                {
                    label = "Upload Speed (MB/s)",
                    data = data.Select(p => p.UploadSpeed / (1024.0 * 1024.0)).ToArray(),
                    borderColor = "#4caf50",
                    backgroundColor = "rgba(76, 175, 80, 0.1)",
                    fill = false,
                    tension = 0.4,
                    yAxisID = "y1"
                }
            }
        };
    }

    /// <summary>
    /// 如果图表使用，获取图表格式的数据（用于组件更新）
    /// </summary>
    public object GetUpdateData(bool isMiniChart = false)
    {
        // Same four series in the same order as GetChartData, without the styling, so an existing
        // chart can swap in new arrays.
        var data = isMiniChart ? MiniPerformanceHistory : PerformanceHistory;

        return new
        {
            labels = data.Select(p => p.Timestamp.ToString(isMiniChart ? "HH:mm:ss" : "HH:mm")).ToArray(),
            cpuData = data.Select(p => p.CpuUsage).ToArray(),
            memoryData = data.Select(p => p.MemoryUsagePercentage).ToArray(),
            downloadSpeedData = data.Select(p => p.DownloadSpeed / (1024.0 * 1024.0)).ToArray(), // Convert to MB/s
            uploadSpeedData = data.Select(p => p.UploadSpeed / (1024.0 * 1024.0)).ToArray() // Convert to MB/s
        };
    }

    /// <summary>
    /// 清理资源
    /// </summary>
    public void Dispose()
    {
        // The flag makes a repeated Dispose a no-op; nulling the events drops every current
        // subscriber of those three events.
        if (!_isDisposed)
        {
            // 清除事件订阅者以防止内存泄漏
            PerformanceDataUpdated = null;
            TaskCountsUpdated = null;
            PerformanceHistoryUpdated = null;
            
            // 清理历史数据
            _performanceHistory.Clear();
            
            _isDisposed = true;
        }
    }
}
