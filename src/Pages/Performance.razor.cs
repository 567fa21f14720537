/*
 * Renders a live performance page: summary cards for CPU, memory, download and upload, a history
 * chart drawn with Chart.js on a canvas, a grid of system counters, and a modal listing open file
 * handles. Data comes from PerformanceDataService in one of two ways. When its inline monitor is
 * active, the page takes its current RunInfo and reacts to the service's update events. Otherwise
 * StartMonitoring loads once and then starts a one-second timer that polls through
 * LoadPerformanceData. The flags isMonitoring, isLoading and hasError decide which branch
 * BuildRenderTree draws and whether ticks and events are acted on, and the chart is driven by
 * JavaScript interop after each update.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Extensions.Localization;
using CloudDriveModern.Services;
using CloudDriveModern.Resources;
using CloudDriveSrv.Protos;

namespace CloudDriveModern.Pages;

/// <summary>
/// Implements IDisposable so Blazor calls Dispose when the page leaves the render tree, which is
/// where the timer, token source and event subscriptions are torn down.
/// </summary>
public class Performance : ComponentBase, IDisposable
{
    /// <summary>
    /// Added as a valueless attribute to every element built here, including inside the raw markup
    /// strings, so CSS selectors that require this attribute apply to this page's elements.
    /// </summary>
    private const string CssScope = "b-79q2u3h87f";

    /// <summary>
    /// The framework sets these properties after construction, so they are not usable in the
    /// constructor. The default! initializer only silences the nullable warning.
    /// </summary>
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResources> Localizer { get; set; } = default!;
    [Inject] private ViewService ViewService { get; set; } = default!;
    [Inject] private RuntimeInfoService RuntimeInfoService { get; set; } = default!;
    [Inject] private AuthenticationService AuthenticationService { get; set; } = default!;
    [Inject] private PerformanceDataService PerformanceDataService { get; set; } = default!;
    [Inject] private CloudDriveService CloudDriveService { get; set; } = default!;

    /// <summary>
    /// The timer is created only when the inline monitor is inactive. It is replaced on each
    /// StartMonitoring and set to null on pause, so a null timer means no polling is running.
    /// </summary>
    private System.Threading.Timer? _timer;
    /// <summary>
    /// Starts true. While it is false, timer ticks and inline-data events are ignored, and the
    /// header shows the paused badge and the Resume label.
    /// </summary>
    private bool isMonitoring = true;
    /// <summary>
    /// While this is true and the service holds no history, the spinner replaces all content. It
    /// also disables both header buttons and makes timer ticks return early.
    /// </summary>
    private bool isLoading = true; // Set initial loading state to true
    /// <summary>
    /// Set by a failed start or a failed poll, and cleared only at the top of StartMonitoring.
    /// </summary>
    private bool hasError = false;
    /// <summary>
    /// Shown in the error panel. It holds either an exception's message or the fixed timeout text.
    /// </summary>
    private string errorMessage = "";

    /// <summary>
    /// Holds the latest snapshot. It stays null until the first load or inline update, and while it
    /// is null the stat cards and system details are skipped, though the chart container still
    /// renders.
    /// </summary>
    private CloudDriveSrv.Protos.RunInfo? currentRunInfo;

    // Prevents overlapping periodic updates
    private readonly SemaphoreSlim _updateSemaphore = new(1, 1);
    /// <summary>
    /// Cancelled and replaced by StartMonitoring, cancelled on pause, and cancelled and disposed in
    /// Dispose. Its token flows into fetches and the chart delay, and UpdatePerformanceData returns
    /// early once it is cancelled.
    /// </summary>
    private CancellationTokenSource? _monitoringCts;

    // Open File Handles Modal
    private bool showOpenFileHandlesModal = false;

    /// <summary>
    /// Builds the markup by hand. Each integer argument is a sequence number that Blazor's diff
    /// uses to match frames between renders, so each must stay a fixed literal rather than a
    /// computed value, and no number is repeated within the method.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The title is passed as a RenderFragment child, and the localized name goes through
        // RuntimeInfoService.GetPageTitle before it is shown.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddContent(2, RuntimeInfoService.GetPageTitle(Localizer["Performance"].Value))));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "performance-page");
        builder.AddAttribute(6, CssScope);

        // Header with title, status and controls
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "page-header-compact");
        builder.AddAttribute(9, CssScope);

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "header-content");
        builder.AddAttribute(12, CssScope);
        builder.OpenElement(13, "h1");
        builder.AddAttribute(14, CssScope);
        builder.AddContent(15, Localizer["PerformanceMonitor"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n");
        builder.OpenElement(17, "span");
        // The class becomes either "monitoring-status active" or "monitoring-status paused",
        // following isMonitoring on each render.
        builder.AddAttribute(18, "class", "monitoring-status " + (isMonitoring ? "active" : "paused"));
        builder.AddAttribute(19, CssScope);
        builder.AddMarkupContent(20, $"<i class=\"fas fa-circle\" {CssScope}></i>\n");
        builder.AddContent(21, isMonitoring ? Localizer["Monitoring"].Value : Localizer["Paused"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n");

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "performance-controls");
        builder.AddAttribute(25, CssScope);

        builder.OpenElement(26, "button");
        builder.AddAttribute(27, "class", "btn btn-primary btn-sm");
        // EventCallback.Factory ties the handler to this component, so Blazor re-renders after
        // ToggleMonitoring's task completes. The button is disabled while isLoading, so it cannot
        // be clicked during a start sequence.
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMonitoring));
        builder.AddAttribute(29, "disabled", isLoading);
        builder.AddAttribute(30, CssScope);
        builder.OpenElement(31, "i");
        builder.AddAttribute(32, "class", "fas " + (isMonitoring ? "fa-pause" : "fa-play"));
        builder.AddAttribute(33, CssScope);
        builder.CloseElement();
        builder.AddMarkupContent(34, "\n");
        builder.AddContent(35, isMonitoring ? Localizer["Pause"].Value : Localizer["Resume"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(36, "\n");

        builder.OpenElement(37, "button");
        builder.AddAttribute(38, "class", "btn btn-secondary btn-sm");
        // ClearHistory empties the service's stored data and rebuilds the chart from that empty
        // state. Like the toggle, this button is disabled while loading.
        builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearHistory));
        builder.AddAttribute(40, "disabled", isLoading);
        builder.AddAttribute(41, CssScope);
        builder.AddMarkupContent(42, $"<i class=\"fas fa-trash\" {CssScope}></i>\n");
        builder.AddContent(43, Localizer["ClearHistory"].Value);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // The spinner shows only on a first load with no history. If history already exists, as
        // after Resume, the cards and chart stay visible during loading. The error panel is
        // reached only when that spinner case does not apply.
        if (isLoading && PerformanceDataService.HistoryCount == 0)
        {
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "loading-container");
            builder.AddAttribute(46, CssScope);
            builder.AddMarkupContent(47, $"<div class=\"loading-spinner\" {CssScope}><i class=\"fas fa-spinner fa-spin\" {CssScope}></i></div>\n");
            builder.OpenElement(48, "p");
            builder.AddAttribute(49, CssScope);
            builder.AddContent(50, Localizer["LoadingPerformance"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (hasError)
        {
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "error-container");
            builder.AddAttribute(53, CssScope);
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "error-message");
            builder.AddAttribute(56, CssScope);
            builder.AddMarkupContent(57, $"<i class=\"fas fa-exclamation-triangle\" {CssScope}></i>\n");
            builder.OpenElement(58, "span");
            builder.AddAttribute(59, CssScope);
            builder.AddContent(60, errorMessage);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(61, "\n");
            builder.OpenElement(62, "button");
            builder.AddAttribute(63, "class", "btn btn-primary");
            // Retry reruns the whole start sequence through StartMonitoring. That clears hasError,
            // replaces the token source, and either adopts inline data or starts a new timer.
            builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartMonitoring));
            builder.AddAttribute(65, CssScope);
            builder.AddMarkupContent(66, $"<i class=\"fas fa-retry\" {CssScope}></i>\n");
            builder.AddContent(67, Localizer["Retry"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // Summary cards
            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "performance-stats-compact");
            builder.AddAttribute(70, CssScope);
            // With no snapshot yet, the stats container renders empty.
            if (currentRunInfo != null)
            {
                // CPU
                builder.OpenElement(71, "div");
                builder.AddAttribute(72, "class", "stat-card-compact cpu");
                builder.AddAttribute(73, CssScope);
                builder.OpenElement(74, "div");
                builder.AddAttribute(75, "class", "stat-card-main");
                builder.AddAttribute(76, CssScope);
                builder.AddMarkupContent(77, $"<div class=\"stat-icon\" {CssScope}><i class=\"fas fa-microchip\" {CssScope}></i></div>\n");
                builder.OpenElement(78, "div");
                builder.AddAttribute(79, "class", "stat-content");
                builder.AddAttribute(80, CssScope);
                builder.OpenElement(81, "span");
                builder.AddAttribute(82, "class", "stat-title");
                builder.AddAttribute(83, CssScope);
                builder.AddContent(84, Localizer["CPUUsage"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(85, "\n");
                builder.OpenElement(86, "span");
                builder.AddAttribute(87, "class", "stat-value");
                builder.AddAttribute(88, CssScope);
                // F1 keeps one decimal, so 23.456 shows as 23.5%.
                builder.AddContent(89, $"{currentRunInfo.CpuUsage:F1}%");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(90, "\n");
                builder.OpenElement(91, "div");
                builder.AddAttribute(92, "class", "stat-progress-compact");
                builder.AddAttribute(93, CssScope);
                builder.OpenElement(94, "div");
                builder.AddAttribute(95, "class", "progress-bar");
                // The width is capped at 100 so a reading above 100 percent still fills the bar
                // without overflowing it.
                builder.AddAttribute(96, "style", "width: " + $"{Math.Min(currentRunInfo.CpuUsage, 100)}%");
                builder.AddAttribute(97, CssScope);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // Memory
                builder.OpenElement(98, "div");
                builder.AddAttribute(99, "class", "stat-card-compact memory");
                builder.AddAttribute(100, CssScope);
                builder.OpenElement(101, "div");
                builder.AddAttribute(102, "class", "stat-card-main");
                builder.AddAttribute(103, CssScope);
                builder.AddMarkupContent(104, $"<div class=\"stat-icon\" {CssScope}><i class=\"fas fa-memory\" {CssScope}></i></div>\n");
                builder.OpenElement(105, "div");
                builder.AddAttribute(106, "class", "stat-content");
                builder.AddAttribute(107, CssScope);
                builder.OpenElement(108, "span");
                builder.AddAttribute(109, "class", "stat-title");
                builder.AddAttribute(110, CssScope);
                builder.AddContent(111, Localizer["MemoryUsage"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(112, "\n");
                builder.OpenElement(113, "span");
                builder.AddAttribute(114, "class", "stat-value");
                builder.AddAttribute(115, CssScope);
                // The percentage and both sizes appear only when a total is known, because a zero
                // total would divide by zero; in that case only the used amount is shown.
                if (currentRunInfo.TotalMemoryKB > 0)
                {
                    // Example: 2,097,152 KB used of 8,388,608 KB gives 25.0%, followed by (2.0 GB
                    // / 8.0 GB).
                    double memoryPercent = (double)currentRunInfo.MemUsageKB / currentRunInfo.TotalMemoryKB * 100;
                    builder.AddContent(116, $"{memoryPercent:F1}%");
                    builder.OpenElement(117, "span");
                    builder.AddAttribute(118, "class", "memory-details");
                    builder.AddAttribute(119, CssScope);
                    builder.AddContent(120, "(");
                    // The snapshot reports kilobytes while FormatBytes expects bytes, hence the
                    // multiplication by 1024.
                    builder.AddContent(121, FormatBytes(currentRunInfo.MemUsageKB * 1024));
                    builder.AddContent(122, " / ");
                    builder.AddContent(123, FormatBytes(currentRunInfo.TotalMemoryKB * 1024));
                    builder.AddContent(124, ")");
                    builder.CloseElement();
                }
                else
                {
                    builder.AddContent(125, FormatBytes(currentRunInfo.MemUsageKB * 1024));
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(126, "\n");
                builder.OpenElement(127, "div");
                builder.AddAttribute(128, "class", "stat-progress-compact");
                builder.AddAttribute(129, CssScope);
                // Same guard as the text above: with no total, the progress track stays empty.
                if (currentRunInfo.TotalMemoryKB > 0)
                {
                    double memoryPercent = (double)currentRunInfo.MemUsageKB / currentRunInfo.TotalMemoryKB * 100;
                    builder.OpenElement(130, "div");
                    builder.AddAttribute(131, "class", "progress-bar");
                    builder.AddAttribute(132, "style", "width: " + $"{Math.Min(memoryPercent, 100)}%");
                    builder.AddAttribute(133, CssScope);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                // Download
                builder.OpenElement(134, "div");
                builder.AddAttribute(135, "class", "stat-card-compact download");
                builder.AddAttribute(136, CssScope);
                builder.OpenElement(137, "div");
                builder.AddAttribute(138, "class", "stat-card-main");
                builder.AddAttribute(139, CssScope);
                builder.AddMarkupContent(140, $"<div class=\"stat-icon\" {CssScope}><i class=\"fas fa-download\" {CssScope}></i></div>\n");
                builder.OpenElement(141, "div");
                builder.AddAttribute(142, "class", "stat-content");
                builder.AddAttribute(143, CssScope);
                builder.OpenElement(144, "span");
                builder.AddAttribute(145, "class", "stat-title");
                builder.AddAttribute(146, CssScope);
                builder.AddContent(147, Localizer["DownloadSpeed"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(148, "\n");
                builder.OpenElement(149, "span");
                builder.AddAttribute(150, "class", "stat-value");
                builder.AddAttribute(151, CssScope);
                // FormatBytesPerSecond scales by 1024 steps and appends "/s", so 1,572,864 shows
                // as 1.5 MB/s.
                builder.AddContent(152, FormatBytesPerSecond(currentRunInfo.DownloadBytesPerSecond));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(153, "\n");
                builder.OpenElement(154, "div");
                builder.AddAttribute(155, "class", "stat-progress-compact");
                builder.AddAttribute(156, CssScope);
                builder.OpenElement(157, "div");
                builder.AddAttribute(158, "class", "progress-bar");
                // The bar width uses GetNetworkSpeedPercentage's piecewise scale rather than a
                // share of some maximum, so 5 MB/s draws a bar about 47% wide.
                builder.AddAttribute(159, "style", "width: " + $"{GetNetworkSpeedPercentage(currentRunInfo.DownloadBytesPerSecond)}%");
                builder.AddAttribute(160, CssScope);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // Upload
                builder.OpenElement(161, "div");
                builder.AddAttribute(162, "class", "stat-card-compact upload");
                builder.AddAttribute(163, CssScope);
                builder.OpenElement(164, "div");
                builder.AddAttribute(165, "class", "stat-card-main");
                builder.AddAttribute(166, CssScope);
                builder.AddMarkupContent(167, $"<div class=\"stat-icon\" {CssScope}><i class=\"fas fa-upload\" {CssScope}></i></div>\n");
                builder.OpenElement(168, "div");
                builder.AddAttribute(169, "class", "stat-content");
                builder.AddAttribute(170, CssScope);
                builder.OpenElement(171, "span");
                builder.AddAttribute(172, "class", "stat-title");
                builder.AddAttribute(173, CssScope);
                builder.AddContent(174, Localizer["UploadSpeed"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(175, "\n");
                builder.OpenElement(176, "span");
                builder.AddAttribute(177, "class", "stat-value");
                builder.AddAttribute(178, CssScope);
                builder.AddContent(179, FormatBytesPerSecond(currentRunInfo.UploadBytesPerSecond));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(180, "\n");
                builder.OpenElement(181, "div");
                builder.AddAttribute(182, "class", "stat-progress-compact");
                builder.AddAttribute(183, CssScope);
                builder.OpenElement(184, "div");
                builder.AddAttribute(185, "class", "progress-bar");
                builder.AddAttribute(186, "style", "width: " + $"{GetNetworkSpeedPercentage(currentRunInfo.UploadBytesPerSecond)}%");
                builder.AddAttribute(187, CssScope);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            // History chart
            builder.OpenElement(188, "div");
            builder.AddAttribute(189, "class", "chart-container-compact");
            builder.AddAttribute(190, CssScope);
            builder.OpenElement(191, "div");
            builder.AddAttribute(192, "class", "chart-header-compact");
            builder.AddAttribute(193, CssScope);
            builder.OpenElement(194, "h3");
            builder.AddAttribute(195, CssScope);
            builder.AddContent(196, Localizer["PerformanceHistory"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(197, "\n");
            builder.OpenElement(198, "div");
            builder.AddAttribute(199, "class", "chart-legend-compact");
            builder.AddAttribute(200, CssScope);

            builder.OpenElement(201, "span");
            builder.AddAttribute(202, "class", "legend-item cpu");
            builder.AddAttribute(203, CssScope);
            builder.AddMarkupContent(204, $"<span class=\"legend-color\" {CssScope}></span>");
            builder.AddContent(205, Localizer["CPUUsage"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(206, "\n");

            builder.OpenElement(207, "span");
            builder.AddAttribute(208, "class", "legend-item memory");
            builder.AddAttribute(209, CssScope);
            builder.AddMarkupContent(210, $"<span class=\"legend-color\" {CssScope}></span>");
            builder.AddContent(211, Localizer["MemoryUsage"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(212, "\n");

            builder.OpenElement(213, "span");
            builder.AddAttribute(214, "class", "legend-item download");
            builder.AddAttribute(215, CssScope);
            builder.AddMarkupContent(216, $"<span class=\"legend-color\" {CssScope}></span>");
            builder.AddContent(217, Localizer["DownloadSpeed"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(218, "\n");

            builder.OpenElement(219, "span");
            builder.AddAttribute(220, "class", "legend-item upload");
            builder.AddAttribute(221, CssScope);
            builder.AddMarkupContent(222, $"<span class=\"legend-color\" {CssScope}></span>");
            builder.AddContent(223, Localizer["UploadSpeed"].Value);
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(224, "\n");
            // InitializeChart looks for this canvas id and passes it to the JavaScript chart
            // functions. The canvas exists only in this branch, so while the spinner or error
            // panel is showing, the chart has nowhere to draw.
            builder.AddMarkupContent(225, $"<div class=\"chart-wrapper-compact\" {CssScope}><canvas id=\"performanceChart\" width=\"800\" height=\"300\" {CssScope}></canvas></div>");
            builder.CloseElement();

            // System details
            if (currentRunInfo != null)
            {
                builder.OpenElement(226, "div");
                builder.AddAttribute(227, "class", "system-details-compact");
                builder.AddAttribute(228, CssScope);
                builder.OpenElement(229, "h3");
                builder.AddAttribute(230, CssScope);
                builder.AddContent(231, Localizer["SystemDetails"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(232, "\n");
                builder.OpenElement(233, "div");
                builder.AddAttribute(234, "class", "details-grid-compact");
                builder.AddAttribute(235, CssScope);

                builder.OpenElement(236, "div");
                builder.AddAttribute(237, "class", "detail-item");
                builder.AddAttribute(238, CssScope);
                builder.AddMarkupContent(239, $"<i class=\"fas fa-clock\" {CssScope}></i>\n");
                builder.OpenElement(240, "span");
                builder.AddAttribute(241, "class", "detail-label");
                builder.AddAttribute(242, CssScope);
                builder.AddContent(243, Localizer["Uptime"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(244, "\n");
                builder.OpenElement(245, "span");
                builder.AddAttribute(246, "class", "detail-value");
                builder.AddAttribute(247, CssScope);
                // FormatUptime reads this value as a count of seconds.
                builder.AddContent(248, FormatUptime(currentRunInfo.Uptime));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(249, "\n");

                builder.OpenElement(250, "div");
                builder.AddAttribute(251, "class", "detail-item clickable");
                // Clicking the file-handle item sets showOpenFileHandlesModal. The OpenFileHandles
                // component at the end of this method receives that flag as IsVisible.
                builder.AddAttribute(252, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowOpenFileHandlesModal));
                builder.AddAttribute(253, CssScope);
                builder.AddMarkupContent(254, $"<i class=\"fas fa-file\" {CssScope}></i>\n");
                builder.OpenElement(255, "span");
                builder.AddAttribute(256, "class", "detail-label");
                builder.AddAttribute(257, CssScope);
                builder.AddContent(258, Localizer["FileHandles"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(259, "\n");
                builder.OpenElement(260, "span");
                builder.AddAttribute(261, "class", "detail-value");
                builder.AddAttribute(262, CssScope);
                // N0 adds group separators and no decimals, so 12345 shows as 12,345 in a culture
                // that groups with commas.
                builder.AddContent(263, $"{currentRunInfo.FhTableCount:N0}");
                builder.CloseElement();
                builder.AddMarkupContent(264, $"\n<i class=\"fas fa-external-link-alt detail-action-icon\" {CssScope}></i>");
                builder.CloseElement();
                builder.AddMarkupContent(265, "\n");

                builder.OpenElement(266, "div");
                builder.AddAttribute(267, "class", "detail-item");
                builder.AddAttribute(268, CssScope);
                builder.AddMarkupContent(269, $"<i class=\"fas fa-folder\" {CssScope}></i>\n");
                builder.OpenElement(270, "span");
                builder.AddAttribute(271, "class", "detail-label");
                builder.AddAttribute(272, CssScope);
                builder.AddContent(273, Localizer["DirectoryCache"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(274, "\n");
                builder.OpenElement(275, "span");
                builder.AddAttribute(276, "class", "detail-value");
                builder.AddAttribute(277, CssScope);
                builder.AddContent(278, $"{currentRunInfo.DirCacheCount:N0}");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(279, "\n");

                builder.OpenElement(280, "div");
                builder.AddAttribute(281, "class", "detail-item");
                builder.AddAttribute(282, CssScope);
                builder.AddMarkupContent(283, $"<i class=\"fas fa-database\" {CssScope}></i>\n");
                builder.OpenElement(284, "span");
                builder.AddAttribute(285, "class", "detail-label");
                builder.AddAttribute(286, CssScope);
                builder.AddContent(287, Localizer["DatabaseCache"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(288, "\n");
                builder.OpenElement(289, "span");
                builder.AddAttribute(290, "class", "detail-value");
                builder.AddAttribute(291, CssScope);
                builder.AddContent(292, $"{currentRunInfo.DbDirCacheCount:N0}");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(293, "\n");

                builder.OpenElement(294, "div");
                builder.AddAttribute(295, "class", "detail-item");
                builder.AddAttribute(296, CssScope);
                builder.AddMarkupContent(297, $"<i class=\"fas fa-file-alt\" {CssScope}></i>\n");
                builder.OpenElement(298, "span");
                builder.AddAttribute(299, "class", "detail-label");
                builder.AddAttribute(300, CssScope);
                builder.AddContent(301, Localizer["TempFiles"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(302, "\n");
                builder.OpenElement(303, "span");
                builder.AddAttribute(304, "class", "detail-value");
                builder.AddAttribute(305, CssScope);
                builder.AddContent(306, $"{currentRunInfo.TempFileCount:N0}");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.AddMarkupContent(307, "\n\n\n");

        // The modal is rendered on every pass, outside the page div and whatever branch was taken
        // above. Its visibility follows showOpenFileHandlesModal, and OnClose resets the flag
        // through CloseOpenFileHandlesModal.
        builder.OpenComponent<CloudDriveModern.Components.OpenFileHandles>(308);
        builder.AddAttribute(309, "IsVisible", showOpenFileHandlesModal);
        builder.AddAttribute(310, "OnClose", EventCallback.Factory.Create(this, CloseOpenFileHandlesModal));
        builder.CloseComponent();
    }

    /// <summary>
    /// The steps run in order: login check, token handoff to CloudDriveService, event subscription,
    /// then StartMonitoring. Because the handlers are attached before the first load, inline events
    /// that arrive during that load are already handled.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Check authentication first
        if (!await AuthenticationService.IsAuthenticatedAsync())
        {
            // Returning here leaves the page with no subscriptions, no timer and no token source.
            ViewService.NavigateToLogin();
            return;
        }

        // Set the JWT token for this component
        var token = await AuthenticationService.GetTokenAsync();
        // With an empty token, SetJwtToken is not called at all.
        if (!string.IsNullOrEmpty(token))
        {
            CloudDriveService.SetJwtToken(token);
        }

        // Subscribe to performance data updates
        PerformanceDataService.PerformanceDataUpdated += OnPerformanceDataUpdated;
        // The service keeps references to both handlers, and through them to this page, until
        // Dispose removes them.
        PerformanceDataService.PerformanceHistoryUpdated += OnPerformanceHistoryUpdated;

        // Always start monitoring when component initializes
        await StartMonitoring();
    }

    /// <summary>
    /// Called on initialization, on Resume and from Retry. It shows the loading state, then either
    /// adopts the inline monitor's snapshot or loads once and starts polling. It then clears
    /// loading, re-renders, waits briefly and initializes the chart. A cancellation is only logged,
    /// so whatever isLoading and hasError held at that moment remain; any other failure fills the
    /// error panel and still attempts the chart.
    /// </summary>
    private async Task StartMonitoring()
    {
        try
        {
            // The old source is cancelled before it is disposed, so a fetch or delay from an
            // earlier run that still holds its token stops. The new source gives this run its own
            // token.
            _monitoringCts?.Cancel();
            _monitoringCts?.Dispose();
            _monitoringCts = new CancellationTokenSource();
            
            // Set monitoring state and update UI immediately
            isLoading = true;
            hasError = false;
            // Renders before the awaits below, so the buttons disable and the spinner can appear
            // at once.
            StateHasChanged();
            
            // Check if inline monitoring is already active
            if (PerformanceDataService.IsInlineMonitorActive)
            {
                // Use data from inline monitoring
                currentRunInfo = PerformanceDataService.PerformanceData;
            }
            else
            {
                // Load performance data
                await LoadPerformanceData(_monitoringCts.Token);
                
                // Start timer for periodic updates
                _timer?.Dispose();
                // The first tick comes one second after the initial load. The async lambda runs on
                // a thread-pool thread and nothing awaits it, so overlapping ticks are filtered by
                // the semaphore and UI work goes through InvokeAsync. The previous timer was
                // disposed just above, so only one timer polls.
                _timer = new Timer(async _ => await UpdatePerformanceData(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
            }
            
            // Hide loading indicator but keep chart visible
            isLoading = false;
            // This is set here as well as in the field initializer because Resume reaches this
            // method after a pause has set it to false. In the inline branch no timer exists, and
            // updates arrive through OnPerformanceDataUpdated instead.
            isMonitoring = true;
            StateHasChanged();
            
            // Initialize chart
            await Task.Delay(200, _monitoringCts.Token); // Small delay for cleaner chart initialization
            // The delay lets the render above place the canvas before InitializeChart looks for
            // it. The delay uses this run's token, so a pause during it skips chart setup.
            await InitializeChart();
        }
        catch (OperationCanceledException)
        {
            // Reached when a pause, Dispose or a newer StartMonitoring cancels this run's token.
            Console.WriteLine("[INFO] Performance monitoring was cancelled");
        }
        catch (Exception ex)
        {
            // On error, add test data so the chart isn't completely empty
            if (PerformanceDataService.HistoryCount == 0)
            {
                // AddTestData pushes ten synthetic samples into the service, so they show up in
                // the history chart.
                AddTestData();
            }
            
            hasError = true;
            // The raw exception message is shown, for example the UnauthorizedAccessException text
            // when LoadPerformanceData found no login.
            errorMessage = ex.Message;
            isLoading = false;
            StateHasChanged();
            
            // Still try to initialize chart even on error
            try
            {
                // This delay takes no token, so the chart attempt runs even if a pause happens in
                // between.
                await Task.Delay(200); // Small delay for cleaner chart initialization
                await InitializeChart();
            }
            catch
            {
                // Chart initialization failed
            }
        }
    }

    /// <summary>
    /// Builds ten samples from the sine and cosine of the index so the lines vary smoothly. For i =
    /// 0 the values are CPU 20.0, memory 575,488 KB of 8,388,608 KB, download 524,288 B/s and
    /// upload 262,144 B/s.
    /// </summary>
    private void AddTestData()
    {
        for (int i = 0; i < 10; i++)
        {
            // Math.Max(0, …) clamps before the cast to ulong, because casting a negative double to
            // ulong does not give a meaningful value.
            var testRunInfo = new CloudDriveSrv.Protos.RunInfo
            {
                CpuUsage = 20.0 + Math.Sin(i * 0.5) * 10.0, // 20-30% CPU
                MemUsageKB = (ulong)(512 * 1024 + Math.Cos(i * 0.3) * 50 * 1024), // ~512MB memory (in KB)
                TotalMemoryKB = 8 * 1024 * 1024, // 8GB total memory (in KB)
                DownloadBytesPerSecond = (ulong)Math.Max(0, 1024 * 1024 * (0.5 + Math.Sin(i * 0.8) * 0.3)), // 0.5-0.8MB/s
                UploadBytesPerSecond = (ulong)Math.Max(0, 512 * 1024 * (0.3 + Math.Cos(i * 0.6) * 0.2))  // 0.3-0.5MB/s
            };
            
            // Samples are passed one at a time in order of i, so the chart receives them as a
            // sequence.
            PerformanceDataService.UpdatePerformanceData(testRunInfo);
        }
    }

    /// <summary>
    /// Re-checks the login and refreshes the JWT on every call, which means on every timer tick. It
    /// then prefers a non-null inline snapshot and otherwise fetches with the caller's token.
    /// Failures propagate to the caller; a missing login first sends the user to the login page.
    /// </summary>
    private async Task LoadPerformanceData(CancellationToken cancellationToken = default)
    {
        try
        {
            if (!await AuthenticationService.IsAuthenticatedAsync())
            {
                // Thrown so the catch below handles redirect and rethrow in one place.
                throw new UnauthorizedAccessException("User not authenticated");
            }

            var token = await AuthenticationService.GetTokenAsync();
            if (!string.IsNullOrEmpty(token))
            {
                CloudDriveService.SetJwtToken(token);
            }

            // Check if inline monitoring is active
            if (PerformanceDataService.IsInlineMonitorActive)
            {
                // Use data from inline monitoring
                var inlineData = PerformanceDataService.PerformanceData;
                // If the inline monitor is active but has no snapshot yet, execution falls through
                // to a direct fetch.
                if (inlineData != null)
                {
                    currentRunInfo = inlineData;
                    return;
                }
            }

            // Otherwise fetch data with proper cancellation support
            currentRunInfo = await PerformanceDataService.FetchPerformanceDataAsync(cancellationToken);
        }
        catch (UnauthorizedAccessException)
        {
            ViewService.NavigateToLogin();
            // Rethrown after navigating, so StartMonitoring or UpdatePerformanceData still record
            // the error.
            throw;
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Timer callback that runs on a thread-pool thread about once per second. Only one poll runs
    /// at a time: it takes a fresh snapshot, re-renders through InvokeAsync, then pushes the new
    /// point to the chart. Errors set hasError and the message, but the timer keeps ticking.
    /// </summary>
    private async Task UpdatePerformanceData()
    {
        // Don't update if monitoring is disabled or already loading
        if (!isMonitoring || isLoading)
            return;

        // Skip this tick if an update is still running
        if (!await _updateSemaphore.WaitAsync(0))
            return;

        // WaitAsync(0) succeeded, so the semaphore is held from here. The finally block releases
        // it on every exit, including the early return for a cancelled token.
        try
        {
            // A null source is treated as no cancellation. After a pause cancels the source, its
            // token reports cancelled and the tick returns.
            var cancellation = _monitoringCts?.Token ?? CancellationToken.None;
            if (cancellation.IsCancellationRequested)
                return;

            // Only fetch data when inline monitoring is not providing it
            if (!PerformanceDataService.IsInlineMonitorActive)
            {
                // Only this path reaches the server, and the token lets a pause abort the fetch.
                await LoadPerformanceData(cancellation);
            }
            else
            {
                // Use data from inline monitoring
                currentRunInfo = PerformanceDataService.PerformanceData;
            }
            
            // InvokeAsync moves the render onto the component's dispatcher, because this code runs
            // on a timer thread.
            await InvokeAsync(StateHasChanged);
            
            // Update chart data
            await UpdateChart();
        }
        catch (OperationCanceledException)
        {
            Console.WriteLine("[INFO] Performance data update was cancelled");
        }
        catch (TimeoutException)
        {
            // Handle timeout specifically
            hasError = true;
            // A timeout gets a fixed message instead of the exception text.
            errorMessage = "Server response timeout. Retrying...";
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            // A later successful tick does not reset hasError, so the error panel stays until
            // Retry or Resume calls StartMonitoring.
            hasError = true;
            errorMessage = ex.Message; // Show actual error instead of generic message
            await InvokeAsync(StateHasChanged);
        }
        finally
        {
            // Release the semaphore
            _updateSemaphore.Release();
        }
    }

    /// <summary>
    /// Handles the service's per-sample event without assuming it runs on the render thread. The
    /// snapshot is adopted only while monitoring is on and the inline monitor is active. The render
    /// and chart update are then queued through InvokeAsync and not awaited.
    /// </summary>
    private void OnPerformanceDataUpdated(RunInfo performanceData)
    {
        // Update UI when inline monitoring provides new data
        // Only update while monitoring is running and inline monitoring is active
        if (performanceData is not null && isMonitoring && PerformanceDataService.IsInlineMonitorActive)
        {
            currentRunInfo = performanceData;
            // Use InvokeAsync to ensure proper thread context
            _ = InvokeAsync(async () =>
            {
                StateHasChanged();
                await UpdateChart();
            });
        }
    }

    /// <summary>
    /// Runs whether or not monitoring is paused and ignores the list it receives. The chart reads
    /// its data back from the service inside UpdateChart.
    /// </summary>
    private void OnPerformanceHistoryUpdated(List<PerformanceDataPoint> history)
    {
        // Update chart when inline monitoring provides complete history
        _ = InvokeAsync(async () =>
        {
            StateHasChanged();
            await UpdateChart();
        });
    }

    /// <summary>
    /// Pause cancels the run's token and drops the timer but keeps the token source object, which
    /// StartMonitoring disposes on Resume. Resume reruns the full start sequence.
    /// </summary>
    private async Task ToggleMonitoring()
    {
        if (isMonitoring)
        {
            // Pause monitoring
            isMonitoring = false;
            _monitoringCts?.Cancel();
            _timer?.Dispose();
            _timer = null;
        }
        else
        {
            // Resume monitoring
            await StartMonitoring();
        }
        // Renders after either branch so the badge and button label reflect the new isMonitoring.
        StateHasChanged();
    }

    /// <summary>
    /// Clears the service's stored data, then rebuilds the chart from what GetChartData returns
    /// afterwards instead of updating the existing series.
    /// </summary>
    private async Task ClearHistory()
    {
        PerformanceDataService.ClearData();
        await InitializeChart();
        StateHasChanged();
    }

    /// <summary>
    /// Three interop checks guard the call: Chart.js is defined, the canvas is present (with one
    /// retry after 500 ms), and then initializePerformanceChart runs with the canvas id and the
    /// service's chart data. Any exception is caught and ignored, leaving the page without a chart.
    /// </summary>
    private async Task InitializeChart()
    {
        try
        {
            // Verify Chart.js is actually available by testing it
            bool isChartAvailableResult = await JSRuntime.InvokeAsync<bool>("eval", "typeof Chart !== 'undefined'");
            if (!isChartAvailableResult)
            {
                // Chart.js not available
                return;
            }
            
            // Ensure canvas element exists in DOM
            bool canvasExistsResult = await JSRuntime.InvokeAsync<bool>("eval", "document.getElementById('performanceChart') !== null");
            if (!canvasExistsResult)
            {
                // Right after the spinner or error branch renders, the canvas is absent, so a
                // single later check is made.
                await Task.Delay(500); // Wait longer for DOM to be ready
                bool retryCanvasExists = await JSRuntime.InvokeAsync<bool>("eval", "document.getElementById('performanceChart') !== null");
                if (!retryCanvasExists)
                {
                    return;
                }
            }
            
            // Get chart data and initialize
            var chartData = PerformanceDataService.GetChartData(false);
            
            // IJSRuntime resolves the function name on the browser's window object and passes the
            // service's chart data as serialized JSON.
            await JSRuntime.InvokeVoidAsync("initializePerformanceChart", "performanceChart", chartData);
            
            // Verify chart was created
            await Task.Delay(100);
            bool chartCreated = await JSRuntime.InvokeAsync<bool>("eval", "window.performanceChart !== null && window.performanceChart !== undefined");
        }
        catch (Exception)
        {
            // Chart initialization failed
        }
    }

    /// <summary>
    /// Sends the service's latest update data to updatePerformanceChart. Exceptions are caught
    /// here, so a failed chart update never reaches UpdatePerformanceData's catch and never sets
    /// hasError.
    /// </summary>
    private async Task UpdateChart()
    {
        try
        {
            var updateData = PerformanceDataService.GetUpdateData(false);
            await JSRuntime.InvokeVoidAsync("updatePerformanceChart", updateData);
        }
        catch (Exception)
        {
            // Chart update failed
        }
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or reaches TB, then prints one decimal. For
    /// example, 1536 gives 1.5 KB and 5,368,709,120 gives 5.0 GB; values under 1024 stay in B.
    /// </summary>
    private static string FormatBytes(double bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        int order = 0;
        while (bytes >= 1024 && order < sizes.Length - 1)
        {
            order++;
            bytes /= 1024;
        }
        return $"{bytes:F1} {sizes[order]}";
    }

    /// <summary>
    /// Appends "/s" to FormatBytes' result, so 524,288 gives 512.0 KB/s.
    /// </summary>
    private static string FormatBytesPerSecond(double bytesPerSecond)
    {
        return FormatBytes(bytesPerSecond) + "/s";
    }

    /// <summary>
    /// Shows at most three units and drops the smallest once a larger one is present. For example,
    /// 90,061 seconds gives 1d 1h 1m, 3,725 gives 1h 2m 5s, and 42 gives 42s; fractional seconds
    /// are not shown.
    /// </summary>
    private static string FormatUptime(double uptimeSeconds)
    {
        var timeSpan = TimeSpan.FromSeconds(uptimeSeconds);
        
        if (timeSpan.Days > 0)
        {
            return $"{timeSpan.Days}d {timeSpan.Hours}h {timeSpan.Minutes}m";
        }
        else if (timeSpan.Hours > 0)
        {
            return $"{timeSpan.Hours}h {timeSpan.Minutes}m {timeSpan.Seconds}s";
        }
        else if (timeSpan.Minutes > 0)
        {
            return $"{timeSpan.Minutes}m {timeSpan.Seconds}s";
        }
        else
        {
            return $"{timeSpan.Seconds}s";
        }
    }

    /// <summary>
    /// Worked values on this scale: 0.5 MB/s gives 12.5; 5 MB/s gives 25 + 4/9 × 50 ≈ 47.2; 30 MB/s
    /// gives 75 + 20/40 × 25 = 87.5. Anything at or above 50 MB/s reaches 100, and zero or negative
    /// input returns 0.
    /// </summary>
    private static double GetNetworkSpeedPercentage(double bytesPerSecond)
    {
        // Convert bytes/second to MB/s for easier calculation
        double mbPerSecond = bytesPerSecond / (1024.0 * 1024.0);
        
        // Define speed thresholds:
        // 0-1 MB/s = 0-25% progress
        // 1-10 MB/s = 25-75% progress  
        // 10+ MB/s = 75-100% progress
        
        if (mbPerSecond <= 0)
            return 0;
        else if (mbPerSecond <= 1.0)
            return Math.Min(25, mbPerSecond * 25); // 0-25%
        else if (mbPerSecond <= 10.0)
            return Math.Min(75, 25 + ((mbPerSecond - 1.0) / 9.0) * 50); // 25-75%
        else
            return Math.Min(100, 75 + Math.Min(25, ((mbPerSecond - 10.0) / 40.0) * 25)); // 75-100%
    }

    /// <summary>
    /// Only flips the flag; OpenFileHandles receives it as IsVisible on the next render.
    /// </summary>
    private void ShowOpenFileHandlesModal()
    {
        showOpenFileHandlesModal = true;
        StateHasChanged();
    }

    /// <summary>
    /// Wired to the modal's OnClose callback in BuildRenderTree.
    /// </summary>
    private void CloseOpenFileHandlesModal()
    {
        showOpenFileHandlesModal = false;
        StateHasChanged();
    }

    /// <summary>
    /// Cancels and disposes the token source, disposes the timer, then detaches both handlers.
    /// Disposing a Timer does not wait for a callback already running, so one last tick may still
    /// finish after this.
    /// </summary>
    public void Dispose()
    {
        _monitoringCts?.Cancel();
        _monitoringCts?.Dispose();
        _timer?.Dispose();
        // _updateSemaphore stays undisposed: a poll still running releases it after this.
        PerformanceDataService.PerformanceDataUpdated -= OnPerformanceDataUpdated;
        PerformanceDataService.PerformanceHistoryUpdated -= OnPerformanceHistoryUpdated;
    }
}
