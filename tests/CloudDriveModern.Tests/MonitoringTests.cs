using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using CloudDriveModern.Services;
using CloudDriveSrv.Protos;
using Google.Protobuf.WellKnownTypes;
using Microsoft.JSInterop;
using Microsoft.Playwright;
using static Microsoft.Playwright.Assertions;

namespace CloudDriveModern.Tests;

/// <summary>The performance, logs, about and restart jobs through the UI, and the log viewer service's own rules.</summary>
[Collection("app")]
public class MonitoringTests(AppFixture app)
{
    /// <summary>
    /// Shared by every HoldDownloadAsync call; each response it returns is disposed by its caller,
    /// which ends that download.
    /// </summary>
    private static readonly HttpClient Http = new();
    // Until Chart.js takes it, window.performanceChart is the canvas of that id.
    private const string PointCount = "window.performanceChart?.data ? window.performanceChart.data.labels.length : -1";

    [Fact]
    public async Task Performance_chart_fills_pauses_clears_and_lists_a_file_the_server_holds_open()
    {
        var page = await app.SignInAsync();
        await page.ClickAsync("nav >> text=Performance monitor");
        // Waits for two points, pauses, and expects the count unchanged over 2.5 s; Clear history
        // then empties it to zero.
        await page.WaitForFunctionAsync($"() => ({PointCount}) >= 2");
        await page.ClickAsync("button:has-text('Pause')");
        var points = await page.EvaluateAsync<int>(PointCount);
        await page.WaitForTimeoutAsync(2500);
        Assert.Equal(points, await page.EvaluateAsync<int>(PointCount));
        await page.ClickAsync("button:has-text('Clear history')");
        await page.WaitForFunctionAsync($"() => ({PointCount}) == 0");

        // While this download is held the file is expected in the open file handles list opened
        // from the clickable detail item.
        using var held = await HoldDownloadAsync(page, "perfcloud", "held.bin");
        await page.ClickAsync(".detail-item.clickable");
        await Expect(page.Locator(".openfilehandles-modal")).ToContainTextAsync("/perfcloud/held.bin");
    }

    [Fact]
    public async Task Header_bar_and_floating_panel_show_the_servers_live_values()
    {
        var page = await app.SignInAsync();
        // Hidden while its first load is held, the bar starts no timer: nothing polls it afterwards.
        var released = new TaskCompletionSource();
        // Holds the bar's first load until released; the bar is closed meanwhile, so it is hidden
        // when that load returns.
        await page.RouteAsync("**/GetAllTasksCount", async route => { await released.Task; await route.ContinueAsync(); });
        await page.ClickAsync(".performance-toggle");
        await page.ClickAsync(".inline-performance-bar .close-btn");
        await Expect(page.Locator(".inline-performance-bar")).ToHaveCountAsync(0);
        var polls = 0;
        // A poll of the closed bar is expected to log an "Error loading" console line; none may
        // appear in the 3 s after the held load is let through.
        page.Console += (_, message) => { if (message.Text.Contains("Error loading")) polls++; };
        released.SetResult();
        // Later loads go straight to the server once the bar is reopened.
        await page.UnrouteAsync("**/GetAllTasksCount");
        await page.WaitForTimeoutAsync(3000);
        Assert.Equal(0, polls);

        await page.ClickAsync(".performance-toggle");
        var bar = page.Locator(".inline-performance-bar");
        // The bar shows CPU as a whole percent, the floating panel with one decimal.
        await Expect(bar.Locator(".inline-metric.cpu")).ToHaveTextAsync(new Regex(@"^\s*\d+%$"));
        await page.ClickAsync(".inline-performance-bar .expand-btn");
        var panel = page.Locator(".floating-performance-panel");
        await Expect(panel.Locator(".metric-value").First).ToHaveTextAsync(new Regex(@"^\d+\.\d%$"));

        // While held, the bar and panel show one download; once the response is disposed and the
        // download ends, the bar falls back to 0.
        using (await HoldDownloadAsync(page, "barcloud", "held.bin"))
        {
            await Expect(bar.Locator(".inline-metric.download-tasks")).ToHaveTextAsync(new Regex(@"^\s*1$"));
            await Expect(panel).ToContainTextAsync("Download: 1", new() { Timeout = 10_000 });
        }
        await Expect(bar.Locator(".inline-metric.download-tasks")).ToHaveTextAsync(new Regex(@"^\s*0$"));
    }

    [Fact]
    public async Task Logs_show_live_lines_keep_the_chosen_level_and_export()
    {
        var page = await app.SignInAsync();
        // Check for updates on About logs "Update check: no update", which the viewer is expected
        // to show live after going back, and which the export file also holds.
        await page.GotoAsync("/?page=logs");
        await page.Locator(".log-viewer").WaitForAsync();
        await page.ClickAsync(".user-avatar");
        await page.ClickAsync(".dropdown-menu >> text=About");
        await page.ClickAsync("button:has-text('Check for updates')");
        await page.ClickAsync(".go-back-btn");
        await Expect(page.Locator(".log-content")).ToContainTextAsync("Update check: no update");

        var download = await page.RunAndWaitForDownloadAsync(() => page.ClickAsync(".btn-export"));
        Assert.Contains("Update check: no update", await File.ReadAllTextAsync((await download.PathAsync())!));

        // Warn must survive a reload, then Info is set again so the shared server is not left at
        // Warn.
        await page.SelectOptionAsync(".log-level-select", "Warn");
        var saved = page.Locator(".toast-notification", new() { HasText = "Real-time log level saved successfully" });
        await Expect(saved).ToBeVisibleAsync();
        await page.ReloadAsync();
        await Expect(page.Locator(".log-level-select")).ToHaveValueAsync("Warn");
        await page.SelectOptionAsync(".log-level-select", "Info");
        await Expect(saved).ToBeVisibleAsync();
    }

    [Fact]
    public async Task About_shows_version_and_platform_and_finds_no_update()
    {
        var page = await app.SignInAsync();
        await page.ClickAsync(".user-avatar");
        await page.ClickAsync(".dropdown-menu >> text=About");
        await Expect(page.Locator(".version-badge").First).ToHaveTextAsync("1.0.0.0");
        // The test and the server run on the same machine, so the test's own OS description is
        // what About should show.
        await Expect(page.GetByText(RuntimeInformation.OSDescription)).ToBeVisibleAsync();
        await page.ClickAsync("button:has-text('Check for updates')");
        await Expect(page.GetByText("Your system is up to date")).ToBeVisibleAsync();
    }

    [Fact]
    public async Task About_updates_to_the_version_the_settings_name()
    {
        // Placed beside data in the fixture's temporary root, so the second server's folders go
        // when the fixture deletes it; its output lines go to a list that is not kept.
        var root = Path.Combine(Path.GetDirectoryName(app.DataRoot)!, $"server-{Guid.NewGuid():N}");
        var (server, url) = await AppFixture.StartServerAsync(root, [], "--Update:NewVersion", "2.0.0", "--Update:Description", "Stand-in release");
        try
        {
            // A context of the shared browser, so the assembly's after-test hook also closes it
            // should the test fail first.
            var context = await app.Browser.NewContextAsync(new() { BaseURL = url });
            var page = await context.NewPageAsync();
            page.Dialog += (_, dialog) => dialog.AcceptAsync();
            await page.GotoAsync("/");
            await page.FillAsync("#username", AppFixture.User);
            await page.FillAsync("#password", AppFixture.Password);
            await page.ClickAsync("form button[type=submit]");
            await Expect(page.Locator(".user-avatar .update-indicator")).ToBeVisibleAsync();
            await page.GotoAsync("/?page=about");
            await Expect(page.GetByText("Update available")).ToBeVisibleAsync();
            await Expect(page.GetByText("Stand-in release")).ToBeVisibleAsync();

            await page.ClickAsync("button:has-text('Update now')");
            await Expect(page.GetByText("Downloading update...")).ToBeVisibleAsync();
            // Downloading and installing may take up to 20 s; afterwards the app finds no update
            // and drops the indicator.
            await Expect(page.Locator(".version-badge").First).ToHaveTextAsync("2.0.0", new() { Timeout = 20_000 });
            await Expect(page.GetByText("Your system is up to date")).ToBeVisibleAsync();
            await Expect(page.Locator(".update-indicator")).ToHaveCountAsync(0);
            await context.CloseAsync();
        }
        finally
        {
            // Killed in finally, so a failed assertion does not leave the second server running.
            server.Kill(true);
            await server.WaitForExitAsync();
        }
    }

    [Fact]
    public async Task Restart_from_the_header_reconnects_and_reloads()
    {
        var page = await app.SignInAsync();
        page.Dialog += (_, dialog) => dialog.AcceptAsync();
        var reloaded = new TaskCompletionSource();
        // The restart ends in a page reload; the Load event marks it, awaited for up to 40 s.
        page.Load += (_, _) => reloaded.TrySetResult();
        await page.ClickAsync(".user-avatar");
        await page.ClickAsync(".dropdown-menu >> text=Restart service");
        await Expect(page.Locator(".toast-notification")).ToContainTextAsync("Restarting service");
        await reloaded.Task.WaitAsync(TimeSpan.FromSeconds(40));
        await Expect(page.Locator(".user-avatar")).ToBeVisibleAsync();
        Assert.Contains(app.ServerLog.ToArray(), line => line.Contains("Service restart"));
    }

    [Fact]
    public void Log_history_keeps_the_newest_5000_lines()
    {
        var logs = NewLogService();
        for (var i = 0; i < 5003; i++) logs.AddLog(Line(LogMessage.Types.LogLevel.Info, $"line {i}"));
        Assert.Equal(5000, logs.TotalLogCount);
        Assert.Equal("line 3", logs.GetAllLogs()[0].Message);
        Assert.Equal(["line 5001", "line 5002"], logs.GetRecentLogs(2).Select(l => l.Message));
        var export = logs.ExportLogsAsJson(3);
        Assert.Contains("\"totalLogs\": 3", export);
        Assert.Contains("line 5000", export);
        Assert.DoesNotContain("line 4999", export);
    }

    [Fact]
    public void Logs_filter_by_least_level_and_by_text_in_message_or_fields()
    {
        var logs = NewLogService();
        logs.AddLog(Line(LogMessage.Types.LogLevel.Debug, "Starting"));
        logs.AddLog(Line(LogMessage.Types.LogLevel.Warn, "Disk almost full"));
        var withField = Line(LogMessage.Types.LogLevel.Info, "Upload done");
        withField.Fields["target"] = "/disk/a.txt";
        logs.AddLog(withField);
        logs.AddLog(Line(LogMessage.Types.LogLevel.Error, "Crash"));

        // A least level of Warn keeps Warn and Error, in the order added.
        Assert.Equal(["Disk almost full", "Crash"], logs.GetLogsByLevel(LogMessage.Types.LogLevel.Warn).Select(l => l.Message));
        // Search ignores case by default and also looks in field values: "Disk almost full"
        // matches by message, "Upload done" by its target field.
        Assert.Equal(["Disk almost full", "Upload done"], logs.SearchLogs("DISK").Select(l => l.Message));
        Assert.Empty(logs.SearchLogs("DISK", caseSensitive: true));
        // A single space returns all four lines, including "Starting" and "Crash", which contain
        // no space, so a blank query filters nothing.
        Assert.Equal(4, logs.SearchLogs(" ").Count);
    }

    [Fact]
    public async Task Cleared_or_disposed_logs_take_no_old_or_new_lines()
    {
        var logs = NewLogService();
        var cleared = false;
        logs.LogsCleared += (_, _) => cleared = true;
        logs.AddLog(Line(LogMessage.Types.LogLevel.Info, "before"));
        // Clearing raises LogsCleared and empties the history; after Dispose, AddLog takes no new
        // line.
        await logs.ClearLogsAsync();
        Assert.True(cleared);
        Assert.Empty(logs.GetAllLogs());

        logs.Dispose();
        logs.AddLog(Line(LogMessage.Types.LogLevel.Info, "after"));
        Assert.Equal(0, logs.TotalLogCount);
    }

    private static LogMessage Line(LogMessage.Types.LogLevel level, string message) =>
        new() { Level = level, Message = message, Timestamp = Timestamp.FromDateTime(DateTime.UtcNow) };

    private static LogViewerService NewLogService() =>
        new(new NoJs(), new PushMessageService(null!, null!, null!, null!, new ToastService(), null!));

    /// <summary>A browser that answers every call with nothing (the log service keeps its copy in localStorage).</summary>
    private sealed class NoJs : IJSRuntime
    {
        /// <summary>
        /// Every call yields default, so reading the stored copy finds nothing and each service
        /// starts empty.
        /// </summary>
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) => ValueTask.FromResult(default(TValue)!);

        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args) =>
            ValueTask.FromResult(default(TValue)!);
    }

    /// <summary>Starts a download of a new 100 MB file of DataRoot with the page's token and reads none of it, so the server holds the file open.</summary>
    private async Task<HttpResponseMessage> HoldDownloadAsync(IPage page, string cloud, string name)
    {
        Directory.CreateDirectory(Path.Combine(app.DataRoot, cloud));
        // SetLength sizes the file at 100 << 20 = 104,857,600 bytes without writing it, too large
        // for the download to finish while nothing is read.
        await using (var file = File.Create(Path.Combine(app.DataRoot, cloud, name))) file.SetLength(100 << 20);
        // The app keeps its token in sessionStorage or localStorage; the download address takes it
        // as a query value.
        var token = await page.EvaluateAsync<string>("sessionStorage.getItem('token') || localStorage.getItem('token')");
        var host = new Uri(app.BaseUrl).Authority;
        // The cloud path is escaped into one path segment, its slashes as %2F.
        var url = $"{app.BaseUrl}/static/http/{host}/False/{Uri.EscapeDataString($"/{cloud}/{name}")}?token={token}";
        // ResponseHeadersRead returns once the headers arrive, leaving the body unread so the
        // server keeps the file open.
        var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        return response;
    }
}
