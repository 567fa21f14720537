/*
 * Shows a compact status strip with CPU, memory, network rates and copy, download and upload task
 * counts, refreshed on a one-second timer. Initialisation marks the shared performance service as
 * having an active inline monitor, loads task counts and then running info, and only then starts
 * the timer. Each timer tick runs both loads on the renderer's context behind a one-slot
 * semaphore, so a tick is skipped while an earlier poll is still running. Every successful load
 * also publishes its result to the shared service. Clicking a metric navigates through the view
 * service, the two buttons raise the parent's callbacks, and disposal cancels polling, stops the
 * timer and clears the active flag.
 */
using CloudDriveModern.Resources;
using CloudDriveModern.Services;
using CloudDriveSrv.Protos;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace CloudDriveModern.Components;

public class InlinePerformanceBar : ComponentBase, IDisposable
{
    [Inject] private IStringLocalizer<SharedResources> Localizer { get; set; } = null!;
    [Inject] private PerformanceDataService PerformanceDataService { get; set; } = null!;
    [Inject] private CloudDriveService CloudDriveService { get; set; } = null!;
    [Inject] public ViewService ViewService { get; set; } = null!;
    [Inject] private IServiceProvider ServiceProvider { get; set; } = null!;
    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;

    [Parameter] public EventCallback<bool> OnExpandClicked { get; set; }
    [Parameter] public EventCallback<bool> OnHideClicked { get; set; }

    /// <summary>
    /// Stays null until the first successful running-info load, and while null the render shows
    /// only the loading placeholder and the buttons.
    /// </summary>
    private RunInfo? performanceData;
    private Timer? updateTimer;
    private CancellationTokenSource? _monitoringCts;
    /// <summary>
    /// Used only with a zero timeout, so a tick that finds a poll in progress returns at once
    /// instead of queuing behind it.
    /// </summary>
    private readonly SemaphoreSlim _updateSemaphore = new(1, 1);

    /// <summary>
    /// These counts keep their last loaded values (0 before any load) when a count request fails or
    /// times out.
    /// </summary>
    private int copyTasks;
    private int downloadTasks;
    private int uploadTasks;

    /// <summary>
    /// Each metric gets its own outer sequence number (2 to 8) and is wrapped in a region, so the
    /// loading branch (9 to 13) and the controls (14 to 25) never share a sequence number with a
    /// metric.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "inline-performance-bar");

        if (performanceData != null)
        {
            // Worked example: 2,097,152 KB used of 8,388,608 KB total gives 25, shown as "25%"
            // with class "low". A total of 0 shows 0% instead of dividing by zero.
            double memoryPercent = performanceData.TotalMemoryKB > 0
                ? (double)performanceData.MemUsageKB / performanceData.TotalMemoryKB * 100
                : 0;
            string performanceTitle = Localizer["PerformanceMonitor"];
            string tasksTitle = Localizer["SystemTasks"];

            RenderMetric(builder, 2, "cpu", "fas fa-microchip", performanceTitle,
                GetValueClass(performanceData.CpuUsage), $"{performanceData.CpuUsage.ToString("F0")}%", NavigateToPerformance);
            RenderMetric(builder, 3, "memory", "fas fa-memory", performanceTitle,
                GetValueClass(memoryPercent), $"{memoryPercent.ToString("F0")}%", NavigateToPerformance);
            RenderMetric(builder, 4, "download", "fas fa-arrow-down", performanceTitle,
                null, FormatBytesCompact((long)performanceData.DownloadBytesPerSecond), NavigateToPerformance);
            RenderMetric(builder, 5, "upload", "fas fa-arrow-up", performanceTitle,
                null, FormatBytesCompact((long)performanceData.UploadBytesPerSecond), NavigateToPerformance);
            RenderMetric(builder, 6, "copy-tasks", "fas fa-copy", tasksTitle,
                null, copyTasks.ToString(), NavigateToCopyTasksTab);
            RenderMetric(builder, 7, "download-tasks", "fas fa-download", tasksTitle,
                null, downloadTasks.ToString(), NavigateToDownloadTasksTab);
            RenderMetric(builder, 8, "upload-tasks", "fas fa-upload", tasksTitle,
                null, uploadTasks.ToString(), NavigateToUploadTasksTab);
        }
        else
        {
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "inline-metric loading");
            builder.AddMarkupContent(11, "<i class=\"fas fa-circle-notch fa-spin\"></i> ");
            builder.OpenElement(12, "span");
            builder.AddContent(13, (string)Localizer["Loading"]);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "inline-controls");
        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "class", "inline-btn close-btn");
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideBar));
        builder.AddAttribute(19, "title", (string)Localizer["HidePerformanceBar"]);
        builder.AddMarkupContent(20, "<i class=\"fas fa-times\"></i>");
        builder.CloseElement();
        builder.OpenElement(21, "button");
        builder.AddAttribute(22, "class", "inline-btn expand-btn");
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExpandPanel));
        builder.AddAttribute(24, "title", (string)Localizer["Expand"]);
        builder.AddMarkupContent(25, "<i class=\"fas fa-expand-alt\"></i>");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// OpenRegion gives this helper its own sequence space, so its fixed numbers 0 to 10 can repeat
    /// for every metric. A null valueClass leaves the class attribute off the value span. The click
    /// handler is wrapped in an EventCallback bound to this component, so the component re-renders
    /// after a click.
    /// </summary>
    private void RenderMetric(RenderTreeBuilder builder, int sequence, string metricClass, string iconClass,
        string title, string? valueClass, string value, Action onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", $"inline-metric {metricClass}");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddAttribute(3, "style", "cursor: pointer;");
        builder.OpenElement(4, "i");
        builder.AddAttribute(5, "class", iconClass);
        builder.AddAttribute(6, "title", title);
        builder.CloseElement();
        builder.AddMarkupContent(7, " ");
        builder.OpenElement(8, "span");
        if (valueClass != null)
        {
            builder.AddAttribute(9, "class", valueClass);
        }
        builder.AddContent(10, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void NavigateToCopyTasksTab()
    {
        NavigateToTasksTab("copy");
    }

    private void NavigateToDownloadTasksTab()
    {
        NavigateToTasksTab("download");
    }

    private void NavigateToUploadTasksTab()
    {
        NavigateToTasksTab("upload");
    }

    /// <summary>
    /// The tab names passed here are "copy", "download" and "upload".
    /// </summary>
    private void NavigateToTasksTab(string tab)
    {
        ViewService.NavigateToTasks(tab);
    }

    private void NavigateToPerformance()
    {
        // 导航到性能详情页
        ViewService.NavigateToView("performance");
    }

    protected override async Task OnInitializedAsync()
    {
        // Created before the first load so that the loads and the check after them can see a
        // cancellation made by Dispose while the first load was still awaiting.
        _monitoringCts = new CancellationTokenSource();
        
        // 设置全局状态：inline monitor正在使用
        PerformanceDataService.IsInlineMonitorActive = true;
        
        // 先加载初始数据
        await LoadInitialData();

        // 然后启动定时器, unless the bar was disposed while the first load ran
        if (!_monitoringCts.IsCancellationRequested)
            StartPerformanceMonitoring();
    }
    
    /// <summary>
    /// Counts load first, but only the running-info load calls StateHasChanged, so new counts
    /// appear on screen in that later render.
    /// </summary>
    private async Task LoadInitialData()
    {
        await LoadTaskCounts();
        await LoadPerformanceData();
    }

    private async Task LoadTaskCounts()
    {
        try
        {
            // Skips the request once Dispose has cancelled monitoring.
            if (_monitoringCts?.Token.IsCancellationRequested == true)
                return;

            // 创建超时的 CancellationToken
            using var combinedCts = CancellationTokenSource.CreateLinkedTokenSource(
                _monitoringCts?.Token ?? CancellationToken.None);
            // The linked source is cancelled either when monitoring is cancelled or after five
            // seconds, whichever comes first.
            combinedCts.CancelAfter(TimeSpan.FromSeconds(5)); // 5秒超时

            var countsResult = await CloudDriveService.GetAllTasksCountAsync(combinedCts.Token);
            // The three counts from the response are narrowed to int for display.
            copyTasks = (int)countsResult.CopyTaskCount;
            downloadTasks = (int)countsResult.DownloadCount;
            uploadTasks = (int)countsResult.UploadCount;

            // 更新共享的任务计数缓存
            PerformanceDataService.UpdateTaskCounts(countsResult);
        }
        catch (OperationCanceledException)
        {
            // 静默处理取消或超时的情况
            Console.WriteLine("[INFO] Task counts update was cancelled or timed out");
        }
        catch (Exception ex)
        {
            // Other failures are logged, and the count fields keep their previous values.
            Console.WriteLine($"Error loading task counts: {ex.Message}");
        }
    }

    private async Task LoadPerformanceData()
    {
        try
        {
            if (_monitoringCts?.Token.IsCancellationRequested == true)
                return;

            // 创建超时的 CancellationToken
            using var combinedCts = CancellationTokenSource.CreateLinkedTokenSource(
                _monitoringCts?.Token ?? CancellationToken.None);
            combinedCts.CancelAfter(TimeSpan.FromSeconds(5)); // 5秒超时
            
            // 获取实时性能数据
            performanceData = await CloudDriveService.GetRunningInfoAsync();

            // 更新共享的性能数据
            PerformanceDataService.UpdatePerformanceData(performanceData);

            // 在独立的UI线程更新中，确保组件状态更新
            StateHasChanged();
        }
        catch (OperationCanceledException)
        {
            // 静默处理取消或超时的情况
            Console.WriteLine("[INFO] Performance data update was cancelled or timed out");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error loading performance data: {ex.Message}");
        }
    }

    /// <summary>
    /// A due time of zero makes the first tick fire immediately, right after the initial load has
    /// finished.
    /// </summary>
    private void StartPerformanceMonitoring()
    {
        // 每秒更新一次
        updateTimer = new Timer(async _ =>
        {
            // 尝试获取更新锁，如果已有更新进行中则跳过
            if (!await _updateSemaphore.WaitAsync(0)) return;
            
            try
            {
                // Runs both loads on the renderer's context, so field writes and StateHasChanged
                // cannot race a render in progress.
                await InvokeAsync(async () =>
                {
                    await LoadTaskCounts();
                    await LoadPerformanceData();
                });
            }
            finally
            {
                // Releasing in finally keeps a failed poll from leaving the gate closed, which
                // would skip every later tick.
                _updateSemaphore.Release();
            }
        }, null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
    }
    
    
    /// <summary>
    /// Leaves hiding to the parent by raising its callback with true.
    /// </summary>
    private async Task HideBar()
    {
        await OnHideClicked.InvokeAsync(true);
    }

    private async Task ExpandPanel()
    {
        // The parent opens the floating panel; the bar itself stays.
        await OnExpandClicked.InvokeAsync(true);
    }

    /// <summary>
    /// Thresholds: 29.9 gives "low", 30 to 69.9 gives "medium", and 70 or more gives "high".
    /// </summary>
    private string GetValueClass(double value)
    {
        if (value < 30) return "low";
        if (value < 70) return "medium";
        return "high";
    }


    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches T. For example, 1536
    /// becomes 1.5 and "1.5K", 153600 becomes 150 and "150K", and 500 stays "500B".
    /// </summary>
    private string FormatBytesCompact(long bytes)
    {
        if (bytes == 0) return "0";

        string[] suffixes = { "B", "K", "M", "G", "T" };
        int counter = 0;
        double number = bytes;

        while (number >= 1024 && counter < suffixes.Length - 1)
        {
            number /= 1024;
            counter++;
        }

        // Values below 10 keep one decimal place and larger ones are rounded to whole units, which
        // keeps the text short.
        return number < 10 ? $"{number:F1}{suffixes[counter]}" : $"{number:F0}{suffixes[counter]}";
    }


    /// <summary>
    /// Cancelling first makes a load already in flight stop early or skip its request before the
    /// timer itself is disposed.
    /// </summary>
    public void Dispose()
    {
        _monitoringCts?.Cancel();
        _monitoringCts?.Dispose();
        // Disposing the timer stops future ticks, but a callback that has already started runs on
        // to its end.
        updateTimer?.Dispose();
        // _updateSemaphore stays undisposed: a poll still running releases it after this.
        
        // 清除全局状态：inline monitor已停止使用
        PerformanceDataService.IsInlineMonitorActive = false;
    }
}
