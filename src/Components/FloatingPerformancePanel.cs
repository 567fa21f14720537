/*
 * Shows a floating panel with server CPU, memory and network figures and the number of copy,
 * download and upload tasks, all taken from CloudDriveService. When the parent shows the panel,
 * OnParametersSetAsync runs LoadInitialData once and then starts a three-second Timer. Each tick
 * runs LoadTaskCounts and LoadPerformanceData on the renderer's context and re-renders.
 * BuildRenderTree reads the fields those loaders fill (performanceData, isLoading and the three
 * task counters) and picks a loading, metrics or error view. Hiding the panel or disposing the
 * component stops the timer.
 */
using CloudDriveModern.Services;
using CloudDriveModern.Resources;
using CloudDriveSrv.Protos;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using System.Threading;
using System.Threading.Tasks;
using System;

namespace CloudDriveModern.Components;

public class FloatingPerformancePanel : ComponentBase, IDisposable
{
    [Parameter]
    public bool IsVisible { get; set; }
    
    [Parameter]
    public EventCallback<bool> OnVisibilityChanged { get; set; }
    
    [Inject] private IStringLocalizer<SharedResources> Localizer { get; set; } = null!;
    [Inject] private CloudDriveService CloudDriveService { get; set; } = null!;
    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
    
    /// <summary>
    /// Latest snapshot from GetRunningInfoAsync. It stays null until a load succeeds, and null
    /// after loading makes BuildRenderTree show the error message.
    /// </summary>
    private RunInfo? performanceData;
    /// <summary>
    /// Starts true, so any render before the first load finishes shows the loading indicator rather
    /// than the error view.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// Offset in pixels, written into the root element's transform on every render; nothing shown
    /// here changes it from (50, 80).
    /// </summary>
    private (double X, double Y) position = (50, 80);
    private ElementReference panelElement;
    /// <summary>
    /// Non-null only while polling is active. OnParametersSetAsync tests it to tell whether the
    /// timer needs to be restarted.
    /// </summary>
    private Timer? updateTimer;
    
    // Task counts
    private int copyTasks = 0;
    private int downloadTasks = 0;
    private int uploadTasks = 0;
    
    /// <summary>
    /// Sequence numbers passed to each builder call identify that call site when Blazor diffs
    /// renders. They must stay constant and rise in source order, so inserting markup means
    /// renumbering everything after it.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "floating-performance-panel");
        // With the default position this yields "transform: translate(50px, 80px);".
        __builder.AddAttribute(2, "style", string.Format("transform: translate({0}px, {1}px);", position.X, position.Y));
        __builder.AddAttribute(3, "b-f05d9f7vyc");
        // Stores the rendered root element in panelElement after each render.
        __builder.AddElementReferenceCapture(4, __value => {
            panelElement = __value;
        }
        );
        __builder.OpenElement(5, "div");
        __builder.AddAttribute(6, "class", "panel-header");
        __builder.AddAttribute(7, "b-f05d9f7vyc");
        __builder.OpenElement(8, "span");
        __builder.AddAttribute(9, "class", "panel-title");
        __builder.AddAttribute(10, "b-f05d9f7vyc");
        __builder.AddContent(11, Localizer["PerformanceMetrics"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(12, "\n        ");
        __builder.OpenElement(13, "button");
        __builder.AddAttribute(14, "class", "control-btn close-btn");
        // The close button only asks the parent to hide the panel; see ClosePanel.
        __builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ClosePanel));
        __builder.AddAttribute(16, "title", Localizer["Close"]);
        __builder.AddAttribute(17, "b-f05d9f7vyc");
        __builder.AddMarkupContent(18, "<i class=\"fas fa-times\" b-f05d9f7vyc></i>");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(19, "\n    \n    \n    ");
        __builder.OpenElement(20, "div");
        __builder.AddAttribute(21, "class", "panel-content");
        __builder.AddAttribute(22, "b-f05d9f7vyc");
        // Exactly one of three views is rendered: loading while the first load runs, metrics once
        // a snapshot exists, otherwise the error text.
        if (isLoading)
        {
            __builder.OpenElement(23, "div");
            __builder.AddAttribute(24, "class", "loading-indicator");
            __builder.AddAttribute(25, "b-f05d9f7vyc");
            __builder.AddMarkupContent(26, "<i class=\"fas fa-circle-notch fa-spin\" b-f05d9f7vyc></i>\n                ");
            __builder.OpenElement(27, "span");
            __builder.AddAttribute(28, "b-f05d9f7vyc");
            __builder.AddContent(29, Localizer["LoadingMetrics"]);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else if (performanceData != null)
        {
            __builder.OpenElement(30, "div");
            __builder.AddAttribute(31, "class", "metric-item");
            __builder.AddAttribute(32, "b-f05d9f7vyc");
            __builder.OpenElement(33, "div");
            __builder.AddAttribute(34, "class", "metric-header");
            __builder.AddAttribute(35, "b-f05d9f7vyc");
            __builder.AddMarkupContent(36, "<i class=\"fas fa-microchip metric-icon cpu-icon\" b-f05d9f7vyc></i>\n                    ");
            __builder.OpenElement(37, "span");
            __builder.AddAttribute(38, "b-f05d9f7vyc");
            __builder.AddContent(39, Localizer["CPUUsage"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(40, "\n                    ");
            __builder.OpenElement(41, "span");
            // CPU value picks the colour class through GetValueClass, e.g. 45.3 gives
            // "metric-value medium".
            __builder.AddAttribute(42, "class", "metric-value " + GetValueClass(performanceData.CpuUsage));
            __builder.AddAttribute(43, "b-f05d9f7vyc");
            __builder.AddContent(44, performanceData.CpuUsage.ToString("F1"));
            __builder.AddContent(45, "%");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(46, "\n                ");
            __builder.OpenElement(47, "div");
            __builder.AddAttribute(48, "class", "metric-chart");
            __builder.AddAttribute(49, "b-f05d9f7vyc");
            __builder.OpenElement(50, "div");
            __builder.AddAttribute(51, "class", "chart-bar");
            __builder.AddAttribute(52, "b-f05d9f7vyc");
            __builder.OpenElement(53, "div");
            __builder.AddAttribute(54, "class", "chart-fill cpu-fill");
            // The bar width uses the raw CPU value, not the one-decimal text, so 45.25 gives
            // "width: 45.25%".
            __builder.AddAttribute(55, "style", "width: " + performanceData.CpuUsage.ToString() + "%");
            __builder.AddAttribute(56, "b-f05d9f7vyc");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.OpenElement(57, "div");
            __builder.AddAttribute(58, "class", "metric-item");
            __builder.AddAttribute(59, "b-f05d9f7vyc");
            __builder.OpenElement(60, "div");
            __builder.AddAttribute(61, "class", "metric-header");
            __builder.AddAttribute(62, "b-f05d9f7vyc");
            __builder.AddMarkupContent(63, "<i class=\"fas fa-memory metric-icon memory-icon\" b-f05d9f7vyc></i>\n                    ");
            __builder.OpenElement(64, "span");
            __builder.AddAttribute(65, "b-f05d9f7vyc");
            __builder.AddContent(66, Localizer["MemoryUsage"]);
            __builder.CloseElement();
            // Memory is a percentage of total, guarded so a zero total gives 0 instead of dividing
            // by zero. E.g. 2,097,152 KB used of 8,388,608 KB gives 25.0, class "low".
            double memoryPercent = ((performanceData.TotalMemoryKB > 0) ? ((double)performanceData.MemUsageKB / (double)performanceData.TotalMemoryKB * 100.0) : 0.0);
            __builder.OpenElement(67, "span");
            __builder.AddAttribute(68, "class", "metric-value " + GetValueClass(memoryPercent));
            __builder.AddAttribute(69, "b-f05d9f7vyc");
            __builder.AddContent(70, memoryPercent.ToString("F1"));
            __builder.AddContent(71, "%");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(72, "\n                ");
            __builder.OpenElement(73, "div");
            __builder.AddAttribute(74, "class", "metric-chart");
            __builder.AddAttribute(75, "b-f05d9f7vyc");
            __builder.OpenElement(76, "div");
            __builder.AddAttribute(77, "class", "chart-bar");
            __builder.AddAttribute(78, "b-f05d9f7vyc");
            __builder.OpenElement(79, "div");
            __builder.AddAttribute(80, "class", "chart-fill memory-fill");
            __builder.AddAttribute(81, "style", "width: " + memoryPercent.ToString() + "%");
            __builder.AddAttribute(82, "b-f05d9f7vyc");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(83, "\n                ");
            __builder.OpenElement(84, "div");
            __builder.AddAttribute(85, "class", "metric-details");
            __builder.AddAttribute(86, "b-f05d9f7vyc");
            // KB values are multiplied by 1024 in long arithmetic so FormatBytes receives bytes.
            // E.g. 2,097,152 KB becomes "2.0 GB".
            __builder.AddContent(87, FormatBytes((long)performanceData.MemUsageKB * 1024L));
            __builder.AddContent(88, " / ");
            __builder.AddContent(89, FormatBytes((long)performanceData.TotalMemoryKB * 1024L));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.OpenElement(90, "div");
            __builder.AddAttribute(91, "class", "metric-item");
            __builder.AddAttribute(92, "b-f05d9f7vyc");
            __builder.OpenElement(93, "div");
            __builder.AddAttribute(94, "class", "metric-header");
            __builder.AddAttribute(95, "b-f05d9f7vyc");
            __builder.AddMarkupContent(96, "<i class=\"fas fa-network-wired metric-icon network-icon\" b-f05d9f7vyc></i>\n                    ");
            __builder.OpenElement(97, "span");
            __builder.AddAttribute(98, "b-f05d9f7vyc");
            __builder.AddContent(99, Localizer["NetworkActivity"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(100, "\n                ");
            __builder.OpenElement(101, "div");
            __builder.AddAttribute(102, "class", "network-metrics");
            __builder.AddAttribute(103, "b-f05d9f7vyc");
            __builder.OpenElement(104, "div");
            __builder.AddAttribute(105, "class", "network-item download");
            __builder.AddAttribute(106, "b-f05d9f7vyc");
            __builder.AddMarkupContent(107, "<i class=\"fas fa-arrow-down\" b-f05d9f7vyc></i>\n                        ");
            __builder.OpenElement(108, "span");
            __builder.AddAttribute(109, "b-f05d9f7vyc");
            // Per-second rates go through the same FormatBytes scaling, with "/s" appended after.
            __builder.AddContent(110, FormatBytes((long)performanceData.DownloadBytesPerSecond));
            __builder.AddContent(111, "/s");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(112, "\n                    ");
            __builder.OpenElement(113, "div");
            __builder.AddAttribute(114, "class", "network-item upload");
            __builder.AddAttribute(115, "b-f05d9f7vyc");
            __builder.AddMarkupContent(116, "<i class=\"fas fa-arrow-up\" b-f05d9f7vyc></i>\n                        ");
            __builder.OpenElement(117, "span");
            __builder.AddAttribute(118, "b-f05d9f7vyc");
            __builder.AddContent(119, FormatBytes((long)performanceData.UploadBytesPerSecond));
            __builder.AddContent(120, "/s");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.OpenElement(121, "div");
            __builder.AddAttribute(122, "class", "metric-item");
            __builder.AddAttribute(123, "b-f05d9f7vyc");
            __builder.OpenElement(124, "div");
            __builder.AddAttribute(125, "class", "metric-header");
            __builder.AddAttribute(126, "b-f05d9f7vyc");
            __builder.AddMarkupContent(127, "<i class=\"fas fa-tasks metric-icon tasks-icon\" b-f05d9f7vyc></i>\n                    ");
            __builder.OpenElement(128, "span");
            __builder.AddAttribute(129, "b-f05d9f7vyc");
            __builder.AddContent(130, Localizer["ActiveTasks"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(131, "\n                    ");
            __builder.OpenElement(132, "span");
            __builder.AddAttribute(133, "class", "metric-value");
            __builder.AddAttribute(134, "b-f05d9f7vyc");
            // The header total is the sum of the three counters, which keep their last loaded
            // values.
            __builder.AddContent(135, copyTasks + downloadTasks + uploadTasks);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(136, "\n                ");
            __builder.OpenElement(137, "div");
            __builder.AddAttribute(138, "class", "task-metrics");
            __builder.AddAttribute(139, "b-f05d9f7vyc");
            __builder.OpenElement(140, "div");
            __builder.AddAttribute(141, "class", "task-item copy");
            __builder.AddAttribute(142, "b-f05d9f7vyc");
            __builder.AddMarkupContent(143, "<i class=\"fas fa-copy\" b-f05d9f7vyc></i>\n                        ");
            __builder.OpenElement(144, "span");
            __builder.AddAttribute(145, "b-f05d9f7vyc");
            __builder.AddContent(146, Localizer["Copy"]);
            __builder.AddContent(147, ": ");
            __builder.AddContent(148, copyTasks);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(149, "\n                    ");
            __builder.OpenElement(150, "div");
            __builder.AddAttribute(151, "class", "task-item download");
            __builder.AddAttribute(152, "b-f05d9f7vyc");
            __builder.AddMarkupContent(153, "<i class=\"fas fa-download\" b-f05d9f7vyc></i>\n                        ");
            __builder.OpenElement(154, "span");
            __builder.AddAttribute(155, "b-f05d9f7vyc");
            __builder.AddContent(156, Localizer["Download"]);
            __builder.AddContent(157, ": ");
            __builder.AddContent(158, downloadTasks);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(159, "\n                    ");
            __builder.OpenElement(160, "div");
            __builder.AddAttribute(161, "class", "task-item upload");
            __builder.AddAttribute(162, "b-f05d9f7vyc");
            __builder.AddMarkupContent(163, "<i class=\"fas fa-upload\" b-f05d9f7vyc></i>\n                        ");
            __builder.OpenElement(164, "span");
            __builder.AddAttribute(165, "b-f05d9f7vyc");
            __builder.AddContent(166, Localizer["Upload"]);
            __builder.AddContent(167, ": ");
            __builder.AddContent(168, uploadTasks);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else
        {
            // Reached when loading has finished but no snapshot was ever obtained, for example
            // when the first GetRunningInfoAsync call threw.
            __builder.OpenElement(169, "div");
            __builder.AddAttribute(170, "class", "error-message");
            __builder.AddAttribute(171, "b-f05d9f7vyc");
            __builder.AddMarkupContent(172, "<i class=\"fas fa-exclamation-triangle\" b-f05d9f7vyc></i>\n                ");
            __builder.OpenElement(173, "span");
            __builder.AddAttribute(174, "b-f05d9f7vyc");
            __builder.AddContent(175, Localizer["UnableToLoadPerformanceData"]);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// Runs whenever the parent passes parameters, so each visibility change lands here.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // First showing with no data: load once, then begin polling.
        if (IsVisible && performanceData == null)
        {
            await LoadInitialData();
            StartPerformanceMonitoring();
        }
        else if (IsVisible && updateTimer == null)
        {
            // Shown again after being hidden: data already exists, so only the timer restarts and
            // the last snapshot stays on screen until the first tick.
            StartPerformanceMonitoring();
        }
        else if (!IsVisible)
        {
            // Hidden: the timer is disposed and cleared, so a later showing takes the restart
            // branch above.
            StopPerformanceMonitoring();
        }
    }
    
    /// <summary>
    /// Drives the first fill of the panel, flipping isLoading around the two loaders.
    /// </summary>
    private async Task LoadInitialData()
    {
        isLoading = true;
        // Renders before the awaits so the loading indicator appears while the service calls are
        // pending.
        StateHasChanged();
        
        // Counts load before the snapshot. Both loaders catch their own errors, so isLoading is
        // always cleared afterwards.
        await LoadTaskCounts();
        await LoadPerformanceData();
        
        // After this, the render shows metrics if performanceData was set and the error view
        // otherwise.
        isLoading = false;
        StateHasChanged();
    }
    
    /// <summary>
    /// Copies the three counts from one service call into the fields BuildRenderTree reads.
    /// </summary>
    private async Task LoadTaskCounts()
    {
        try
        {
            var taskCounts = await CloudDriveService.GetAllTasksCountAsync();
            downloadTasks = (int)taskCounts.DownloadCount;
            uploadTasks = (int)taskCounts.UploadCount;
            copyTasks = (int)taskCounts.CopyTaskCount;
        }
        catch (Exception ex)
        {
            // On failure the counters keep their previous values, which start at zero.
            Console.WriteLine($"Error loading task counts: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Replaces the snapshot only on success; a failed call leaves the previous snapshot in place.
    /// </summary>
    private async Task LoadPerformanceData()
    {
        try
        {
            performanceData = await CloudDriveService.GetRunningInfoAsync();
        }
        catch (Exception ex)
        {
            // Failures are only logged, so after one good load the panel keeps showing the last
            // snapshot rather than the error view.
            Console.WriteLine($"Error loading performance data: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Polls every three seconds; the zero due time makes the first tick fire right away.
    /// </summary>
    private void StartPerformanceMonitoring()
    {
        // Timer callbacks run on a thread-pool thread, not the renderer's.
        updateTimer = new Timer(async _ =>
        {
            // Skips the refresh if the parameter has turned false before the timer is stopped.
            if (IsVisible)
            {
                // InvokeAsync moves the field updates and StateHasChanged onto the renderer's
                // synchronization context, which StateHasChanged requires.
                await InvokeAsync(async () =>
                {
                    await LoadTaskCounts();
                    await LoadPerformanceData();
                    StateHasChanged();
                });
            }
        }, null, TimeSpan.Zero, TimeSpan.FromSeconds(3));
    }
    
    /// <summary>
    /// Safe to call when no timer exists, because of the null-conditional dispose.
    /// </summary>
    private void StopPerformanceMonitoring()
    {
        updateTimer?.Dispose();
        // Clearing the field lets OnParametersSetAsync detect that polling must restart.
        updateTimer = null;
    }
    
    /// <summary>
    /// Does not change IsVisible itself. The parent has to pass false back, which reaches
    /// OnParametersSetAsync and stops the timer.
    /// </summary>
    private async Task ClosePanel()
    {
        // Notifies the parent through OnVisibilityChanged, passing false.
        await OnVisibilityChanged.InvokeAsync(false);
    }
    
    /// <summary>
    /// Maps a percentage to a CSS class for colouring.
    /// </summary>
    private string GetValueClass(double value)
    {
        // Bounds are exclusive upward: 29.9 is "low", 30 is "medium", 70 is "high".
        if (value < 30) return "low";
        if (value < 70) return "medium";
        return "high";
    }
    
    /// <summary>
    /// Scales a byte count by powers of 1024 and formats it with one decimal.
    /// </summary>
    private string FormatBytes(long bytes)
    {
        // Zero returns early as "0 B" instead of "0.0 B".
        if (bytes == 0) return "0 B";
        
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        int index = 0;
        double len = bytes;
        
        // Divides until the value drops below 1024 or the largest unit, TB, is reached. E.g.
        // 1,572,864 goes to 1536 then 1.5, giving "1.5 MB". Larger values stay in TB.
        while (len >= 1024 && index < sizes.Length - 1)
        {
            len /= 1024;
            index++;
        }
        
        // Negative input skips the loop and is printed in B, e.g. -5 gives "-5.0 B".
        return $"{len:F1} {sizes[index]}";
    }
    
    /// <summary>
    /// Blazor calls this when the component is removed, because the class implements IDisposable.
    /// It stops the timer so no more ticks fire.
    /// </summary>
    public void Dispose()
    {
        StopPerformanceMonitoring();
    }
}
