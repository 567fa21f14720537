/*
 * Checks the System tasks view in the browser, and checks its filter and selection rules by
 * calling private members of the Tasks component through reflection. ConnectAsync opens a gRPC-Web
 * channel to the app's address and fetches a bearer token. The tests use that token with
 * SetSystemSettingsAsync to throttle uploads, so that a task stays running long enough to be
 * paused or seen. Each throttled test sets the limit back to 0 in finally, so later tests in the
 * shared fixture are not slowed. Each test makes a GUID-named cloud folder under DataRoot, so its
 * own tasks can be picked out.
 */
using System.Reflection;
using CloudDriveModern.Pages;
using CloudDriveSrv.Protos;
using Grpc.Core;
using Grpc.Net.Client;
using Grpc.Net.Client.Web;
using Microsoft.Playwright;
using static Microsoft.Playwright.Assertions;

namespace CloudDriveModern.Tests;

/// <summary>
/// The Tasks view's jobs (copy, upload and download tabs, sidebar counts), through the UI against the stand-in.
/// </summary>
[Collection("app")]
public class TasksTests(AppFixture app)
{
    private async Task<(CloudDriveFileSrv.CloudDriveFileSrvClient Client, Metadata Auth)> ConnectAsync()
    {
        // gRPC-Web over HTTP/1.1 through GrpcWebHandler, so the calls use the same web address
        // that the page does.
        var channel = GrpcChannel.ForAddress(app.BaseUrl, new() { HttpHandler = new GrpcWebHandler(new HttpClientHandler()) { HttpVersion = System.Net.HttpVersion.Version11 } });
        var client = new CloudDriveFileSrv.CloudDriveFileSrvClient(channel);
        var token = await client.GetTokenAsync(new() { UserName = AppFixture.User, Password = AppFixture.Password });
        // Every later call passes this metadata, which sends the token as a Bearer Authorization
        // header.
        return (client, new Metadata { { "Authorization", "Bearer " + token.Token } });
    }

    private static async Task OpenTabAsync(IPage page, string tab)
    {
        await page.ClickAsync("nav >> text=System tasks");
        // The summary card's class names the tab to open, e.g. copy, upload or download.
        await page.ClickAsync($".summary-card.{tab}");
    }

    [Fact]
    public async Task Copy_of_a_large_folder_pauses_resumes_and_is_removed_when_finished()
    {
        var cloud = $"copy{Guid.NewGuid():N}";
        Directory.CreateDirectory(Path.Combine(app.DataRoot, cloud, "dest"));
        Directory.CreateDirectory(Path.Combine(app.DataRoot, cloud, "big"));
        for (var i = 0; i < 10; i++)
            await File.WriteAllBytesAsync(Path.Combine(app.DataRoot, cloud, "big", $"f{i}.bin"), new byte[1 << 20]);
        var (client, auth) = await ConnectAsync();
        await client.SetSystemSettingsAsync(new() { MaxUploadSpeedKBytesPerSecond = 500 }, auth);
        try
        {
            var page = await app.SignInAsync();
            await page.GotoAsync("/?page=files&path=" + Uri.EscapeDataString("/" + cloud));
            await FilesTests.MoveOrCopyAsync(page, "Copy", "dest", $"/{cloud}/big");
            // The sidebar shows one running copy for this test.
            await Expect(page.Locator("nav .task-count.copy")).ToHaveTextAsync("1");
            await OpenTabAsync(page, "copy");
            var task = page.Locator(".copy-task-compact", new() { HasText = $"/{cloud}/big" });
            // The 10.0 MB total shows that the whole folder was counted.
            await Expect(task.Locator(".progress-text-compact")).ToContainTextAsync("10.0 MB");

            // Clicking the row selects it for the bulk pause that follows.
            await task.ClickAsync();
            await page.ClickAsync(".bulk-actions .action-btn.pause");
            await Expect(task.Locator(".paused-badge-compact")).ToBeVisibleAsync();
            await task.ClickAsync();
            await page.ClickAsync(".bulk-actions .action-btn.resume");
            await Expect(task.Locator(".paused-badge-compact")).ToHaveCountAsync(0);

            // Lifting the limit lets the copy finish within the assertion's wait.
            await client.SetSystemSettingsAsync(new() { MaxUploadSpeedKBytesPerSecond = 0 }, auth);
            await Expect(task.Locator(".status-badge-compact")).ToHaveTextAsync("Completed");
            // Once no copy is running, the sidebar count disappears instead of showing 0.
            await Expect(page.Locator("nav .task-count.copy")).ToHaveCountAsync(0);
            await page.ClickAsync("text=Remove completed");
            await Expect(task).ToHaveCountAsync(0);
            // The folder was copied into dest as dest/big, with all ten files.
            Assert.Equal(10, Directory.GetFiles(Path.Combine(app.DataRoot, cloud, "dest", "big")).Length);
        }
        finally
        {
            await client.SetSystemSettingsAsync(new() { MaxUploadSpeedKBytesPerSecond = 0 }, auth);
        }
    }

    [Fact]
    public async Task Upload_pauses_resumes_filters_and_cancels()
    {
        var cloud = $"up{Guid.NewGuid():N}";
        Directory.CreateDirectory(Path.Combine(app.DataRoot, cloud));
        var source = Directory.CreateTempSubdirectory("upload-").FullName;
        var files = new[] { "alpha.bin", "北京.txt" }.Select(name => Path.Combine(source, name)).ToArray();
        // At 200,000 bytes each and 1 KB/s, each upload would need roughly 200 seconds.
        foreach (var file in files) await File.WriteAllBytesAsync(file, new byte[200_000]);
        // At 1 KB/s the uploads stay running until the test ends.
        var (client, auth) = await ConnectAsync();
        await client.SetSystemSettingsAsync(new() { MaxUploadSpeedKBytesPerSecond = 1 }, auth);
        try
        {
            var page = await app.SignInAsync();
            await page.Context.AddInitScriptAsync(TransfersTests.InputPickers);
            await page.GotoAsync("/?page=files&path=" + Uri.EscapeDataString("/" + cloud));
            // The upload button opens a file chooser, and Playwright hands it both files.
            var chooser = await page.RunAndWaitForFileChooserAsync(() => page.ClickAsync("#files-btn-upload"));
            await chooser.SetFilesAsync(files);
            await OpenTabAsync(page, "upload");
            var alpha = page.Locator(".upload-task-row", new() { HasText = $"/{cloud}/alpha.bin" });

            await alpha.ClickAsync();
            await page.ClickAsync(".bulk-actions .action-btn.pause");
            await Expect(alpha.Locator(".col-status")).ToHaveTextAsync("Paused");

            await page.ClickAsync(".filter-toggle");
            await page.FillAsync(".search-box input", cloud);
            // Filtering by the GUID folder leaves only this test's two rows.
            await Expect(page.Locator(".upload-task-row")).ToHaveCountAsync(2);
            // The first select filters by status: Pause keeps only alpha.bin, Finish keeps
            // nothing, and the empty value clears the filter.
            await page.SelectOptionAsync(".filter-select >> nth=0", "Pause");
            await Expect(page.Locator(".upload-task-row .file-name")).ToHaveTextAsync(["alpha.bin"]);
            await page.SelectOptionAsync(".filter-select >> nth=0", "Finish");
            await Expect(page.Locator(".upload-section .empty-state")).ToBeVisibleAsync();
            await page.SelectOptionAsync(".filter-select >> nth=0", "");
            await Expect(page.Locator(".upload-task-row")).ToHaveCountAsync(2);

            await alpha.ClickAsync();
            await page.ClickAsync(".bulk-actions .action-btn.resume");
            // Only the absence of Paused is checked, since the state the task resumes into varies.
            await Expect(alpha.Locator(".col-status")).Not.ToHaveTextAsync("Paused");
            await alpha.ClickAsync();
            await page.ClickAsync(".bulk-actions .action-btn.cancel");
            await Expect(alpha).ToHaveCountAsync(0);
            // Cancelling removes the row and leaves no uploaded file behind in the cloud folder.
            Assert.False(File.Exists(Path.Combine(app.DataRoot, cloud, "alpha.bin")));
        }
        finally
        {
            await client.SetSystemSettingsAsync(new() { MaxUploadSpeedKBytesPerSecond = 0 }, auth);
        }
    }

    [Fact]
    public async Task Download_tab_lists_a_running_download()
    {
        var cloud = $"down{Guid.NewGuid():N}";
        Directory.CreateDirectory(Path.Combine(app.DataRoot, cloud));
        // 64 << 20 bytes is 64 MiB, large enough that the download is still running while the page
        // is checked.
        await File.WriteAllBytesAsync(Path.Combine(app.DataRoot, cloud, "movie.bin"), new byte[64 << 20]);
        var (client, auth) = await ConnectAsync();
        // Metadata stores keys in lower case, so this lookup finds the Authorization entry; the
        // [7..] slice drops "Bearer " (7 characters) to leave the bare token.
        var token = auth.GetValue("authorization")![7..];
        using var http = new HttpClient();
        // ResponseHeadersRead returns as soon as the headers arrive and leaves the body unread, so
        // the download stays open until the response is disposed at the end of the test.
        using var download = await http.GetAsync($"{app.BaseUrl}/static/http/x/False/{cloud}/movie.bin?token={token}",
            HttpCompletionOption.ResponseHeadersRead);
        download.EnsureSuccessStatusCode();

        var page = await app.SignInAsync();
        await OpenTabAsync(page, "download");
        await Expect(page.Locator(".download-tasks-table-desktop .file-name", new() { HasText = "movie.bin" })).ToBeVisibleAsync();
    }

    // ---- rules of the page's own filters and selection ----

    private static object? Call(object target, string name, params object?[] args) =>
        target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(target, args);

    /// <summary>
    /// Writes a private instance field by name; a wrong name makes GetField return null, and the
    /// dereference then throws.
    /// </summary>
    private static void Set(object target, string name, object? value) =>
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(target, value);

    /// <summary>
    /// Builds a task whose DestPath is the full path and whose SourcePath is the bare file name,
    /// with Transfer as the status unless one is given.
    /// </summary>
    private static UploadFileInfo Upload(string path, UploadFileInfo.Types.Status status = UploadFileInfo.Types.Status.Transfer) =>
        new() { Key = path, DestPath = path, SourcePath = Path.GetFileName(path), Status = status, OperatorType = UploadFileInfo.Types.OperatorType.RemoteUpload };

    /// <summary>
    /// jing matches 北京 by pinyin, ALPHA matches regardless of case, /c/ matches both paths, blank
    /// text keeps every task, and zzz keeps none.
    /// </summary>
    [Theory]
    [InlineData("jing", "/c/北京.txt")]
    [InlineData("ALPHA", "/c/Alpha.bin")]
    [InlineData("/c/", "/c/Alpha.bin,/c/北京.txt")]
    [InlineData("  ", "/c/Alpha.bin,/c/北京.txt")]
    [InlineData("zzz", "")]
    public void Text_filter_matches_names_and_paths_and_their_pinyin_ignoring_case(string filter, string expected)
    {
        // The component is created without rendering, and its filter is called directly on fields
        // set by hand.
        var page = new Tasks();
        Set(page, "uploadFilter", filter);
        // The list is passed as the method's only argument, and the result is cast back to a list.
        var kept = (List<UploadFileInfo>)Call(page, "ApplyUploadTextFilter", new List<UploadFileInfo> { Upload("/c/Alpha.bin"), Upload("/c/北京.txt") })!;
        Assert.Equal(expected, string.Join(",", kept.Select(t => t.DestPath)));
    }

    [Fact]
    public void Copy_select_all_skips_finished_tasks_and_upload_select_all_takes_every_task()
    {
        var page = new Tasks();
        Set(page, "copyTasks", new List<CloudDriveSrv.Protos.CopyTask> { new() { TaskKey = "run" }, new() { TaskKey = "done", Finished = true } });
        Set(page, "uploadTasks", new List<UploadFileInfo> { Upload("/c/a"), Upload("/c/b", UploadFileInfo.Types.Status.Finished) });
        // The ChangeEventArgs value true stands for ticking the select-all box.
        Call(page, "ToggleSelectAllCopyTasks", new Microsoft.AspNetCore.Components.ChangeEventArgs { Value = true });
        Call(page, "ToggleSelectAllUploadTasks", new Microsoft.AspNetCore.Components.ChangeEventArgs { Value = true });
        // Copy select-all takes only the unfinished task's key, while upload select-all takes both
        // paths, the finished one included.
        Assert.Equal(["run"], (HashSet<string>)typeof(Tasks).GetField("selectedCopyTaskKeys", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(page)!);
        Assert.Equal(["/c/a", "/c/b"], (HashSet<string>)typeof(Tasks).GetField("selectedUploadTasks", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(page)!);
    }
}
