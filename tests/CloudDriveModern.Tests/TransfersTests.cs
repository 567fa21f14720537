/*
 * Drives the signed-in app in a browser through Playwright to check uploads, downloads, image
 * preview, encrypted folders, offline downloads, shared links and the Shared, Recent and Favorites
 * views. Results are checked against files under the fixture's DataRoot and lines in its server
 * log. Most UI tests start from OpenCloudAsync, which makes a fresh folder, seeds it, signs in,
 * installs an init script and opens Files on that folder. Uploads and offline downloads finish
 * asynchronously, so byte checks poll the disk through WaitForBytesAsync. The last tests call
 * UploadItem and RemoteUploadService directly, and FakeJs feeds the service a serialized upload
 * list in place of a browser.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using CloudDriveModern.Models;
using CloudDriveModern.Resources;
using CloudDriveModern.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Microsoft.Playwright;
using static Microsoft.Playwright.Assertions;

namespace CloudDriveModern.Tests;

/// <summary>
/// The file jobs of the Files view beside browsing (upload, download, preview, encrypted folders,
/// offline downloads, shared links) and the Shared, Recent and Favorites views, through the UI
/// against the stand-in; then the upload session rules.
/// </summary>
[Collection("app")]
public class TransfersTests(AppFixture app)
{
    /// <summary>Without the File System Access pickers the app picks files through a file input, which Playwright fills.</summary>
    internal const string InputPickers = "delete window.showOpenFilePicker; delete window.showDirectoryPicker;";

    /// <summary>A 1×1 PNG.</summary>
    private static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg==");

    /// <summary>A new cloud (top-level folder of DataRoot) holding the files, opened in Files by a signed-in user.</summary>
    private async Task<(IPage Page, string Cloud)> OpenCloudAsync(string initScript = InputPickers, params (string Name, byte[] Bytes)[] files)
    {
        // The name is "t" plus the first eight hex digits of a new Guid. Each test gets its own
        // folder, so tests sharing the "app" collection never list each other's files.
        var cloud = "t" + Guid.NewGuid().ToString("N")[..8];
        // The folder is made on disk before sign-in so that the Files view finds it when it first
        // loads.
        Directory.CreateDirectory(Path.Combine(app.DataRoot, cloud));
        foreach (var (name, bytes) in files) await File.WriteAllBytesAsync(Path.Combine(app.DataRoot, cloud, name), bytes);
        var page = await app.SignInAsync();
        // The script is added to the context after sign-in, so it runs on the navigation below and
        // on every later load in this context, reloads included.
        await page.Context.AddInitScriptAsync(initScript);
        // The path is escaped as a query value: a cloud named "tab12cd34" gives
        // "path=%2Ftab12cd34".
        await AppFixture.GotoWithPushStreamAsync(page, "/?page=files&path=" + Uri.EscapeDataString("/" + cloud));
        // Waiting for either the empty marker or any item means the listing has rendered, whether
        // or not files were seeded.
        await page.Locator("#files-empty, .file-item").First.WaitForAsync();
        return (page, cloud);
    }

    /// <summary>
    /// Items are matched by data-path, which holds the full path beginning with "/". The path goes
    /// into the selector unescaped, so it must not contain a single quote.
    /// </summary>
    private static ILocator Item(IPage page, string path) => page.Locator($".file-item[data-path='{path}']");

    /// <summary>
    /// Polls until the file exists with exactly the expected bytes, then asserts equality, so a
    /// timeout fails with a byte comparison.
    /// </summary>
    private static async Task WaitForBytesAsync(string path, byte[] expected)
    {
        // The loop runs at most 150 times, 100 ms apart, so it waits about 15 seconds in all.
        for (var i = 0; i < 150 && !(File.Exists(path) && File.ReadAllBytes(path).SequenceEqual(expected)); i++) await Task.Delay(100);
        Assert.Equal(expected, await File.ReadAllBytesAsync(path));
    }

    [Fact]
    public async Task Upload_two_files_and_a_folder_with_a_sub_folder()
    {
        var source = Directory.CreateTempSubdirectory("upload-").FullName;
        Directory.CreateDirectory(Path.Combine(source, "album", "disc"));
        var names = new[] { "one.bin", "two.txt", "album/cover.txt", "album/disc/track.bin" };
        // Names ending in .bin get 1,500,000 random bytes and the others get 100, so the upload
        // carries both large and tiny files.
        foreach (var name in names) await File.WriteAllBytesAsync(Path.Combine(source, name), RandomNumberGenerator.GetBytes(name.EndsWith(".bin") ? 1_500_000 : 100));
        var (page, cloud) = await OpenCloudAsync();

        // The chooser only appears because InputPickers removed the pickers, which makes the app
        // fall back to a file input.
        var chooser = await page.RunAndWaitForFileChooserAsync(() => page.ClickAsync("#files-btn-upload"));
        await chooser.SetFilesAsync([Path.Combine(source, "one.bin"), Path.Combine(source, "two.txt")]);
        chooser = await page.RunAndWaitForFileChooserAsync(() => page.ClickAsync("#files-btn-upload-folder"));
        // Handing Playwright the album directory uploads its whole tree. The names array lists the
        // relative paths expected under the cloud, down to album/disc/track.bin two levels deep.
        await chooser.SetFilesAsync(Path.Combine(source, "album"));

        // Each uploaded file must match its source byte for byte, in the same relative place under
        // the cloud.
        foreach (var name in names) await WaitForBytesAsync(Path.Combine(app.DataRoot, cloud, name), await File.ReadAllBytesAsync(Path.Combine(source, name)));
        await Expect(Item(page, $"/{cloud}/album")).ToBeVisibleAsync();
        await Expect(Item(page, $"/{cloud}/one.bin")).ToBeVisibleAsync();
    }

    [Fact]
    public async Task An_upload_cut_by_a_reload_resumes_from_its_file_handle()
    {
        // The picker hands out a handle of the origin's private file system, which a reload keeps.
        var bytes = Enumerable.Range(0, 1_500_000).Select(i => (byte)(i % 251)).ToArray();
        // The replaced picker writes 1,500,000 bytes of i % 251 into the origin's private file
        // system and returns that handle. The C# bytes array above builds the same content so that
        // the result can be compared.
        var (page, cloud) = await OpenCloudAsync("""
            window.showOpenFilePicker = async () => {
                const handle = await (await navigator.storage.getDirectory()).getFileHandle('resume.bin', { create: true });
                const writable = await handle.createWritable();
                await writable.write(new Uint8Array(1500000).map((_, i) => i % 251));
                await writable.close();
                return [handle];
            };
            """);
        // At 300 KB/s the 1.5 MB file needs about five seconds, so it is still uploading when the
        // reload comes 1.5 seconds later.
        await SetUploadSpeedLimitAsync(page, 300);
        try
        {
            // SetUploadSpeedLimitAsync left the page on settings, so the test navigates back to
            // the cloud before picking the file.
            await AppFixture.GotoWithPushStreamAsync(page, "/?page=files&path=" + Uri.EscapeDataString("/" + cloud));
            await page.ClickAsync("#files-btn-upload");
            await page.WaitForTimeoutAsync(1500);
            var target = Path.Combine(app.DataRoot, cloud, "resume.bin");
            // The partial upload must not yet exist at its final path. This proves the reload
            // below cuts a transfer that is still running.
            Assert.False(File.Exists(target));
            // Nothing is picked again after the reload, so the complete file can only come from
            // the saved handle.
            await page.ReloadAsync();
            await WaitForBytesAsync(target, bytes);
        }
        finally
        {
            // The limit is stored by the shared app, so it is set back to 0 in finally; otherwise
            // it would slow the uploads of later tests.
            await SetUploadSpeedLimitAsync(page, 0);
        }
    }

    private static async Task SetUploadSpeedLimitAsync(IPage page, int kilobytesPerSecond)
    {
        // The limit sits on the Tasks tab of the settings page.
        await page.GotoAsync("/?page=settings");
        await page.ClickAsync("#settings-tab-tasks");
        await page.FillAsync("#max-upload-speed", kilobytesPerSecond.ToString());
        // Tab moves focus out of the field, which makes the app save the value.
        await page.PressAsync("#max-upload-speed", "Tab");
        // Waiting for the toast means the limit is stored before the caller goes on.
        await Expect(page.Locator(".toast-body", new() { HasText = "MaxUploadSpeed saved successfully" })).ToBeVisibleAsync();
    }

    [Fact]
    public async Task Download_a_file_then_preview_an_image_and_open_its_properties()
    {
        var bytes = RandomNumberGenerator.GetBytes(200_000);
        var (page, cloud) = await OpenCloudAsync(InputPickers, ("data.bin", bytes), ("red.png", Png));

        await Item(page, $"/{cloud}/data.bin").ClickAsync();
        // The download starts from a new tab that the browser closes again.
        var download = await page.RunAndWaitForDownloadAsync(() => page.ClickAsync("#files-btn-download"));
        Assert.Equal(bytes, await File.ReadAllBytesAsync(await download.PathAsync()));
        // The second download button must add from_xunlei=true to the URL and still deliver the
        // same bytes.
        var xunlei = await page.RunAndWaitForDownloadAsync(() => page.ClickAsync("#files-btn-download-xunlei"));
        Assert.Contains("from_xunlei=true", xunlei.Url);
        Assert.Equal(bytes, await File.ReadAllBytesAsync(await xunlei.PathAsync()));

        await Item(page, $"/{cloud}/red.png").DblClickAsync();
        var image = page.Locator(".pswp img").First;
        // The preview image must come from a /static/ path that has a True segment and a token
        // query.
        await Expect(image).ToHaveAttributeAsync("src", new Regex("/static/.*/True/.*red\\.png\\?token="));
        // naturalWidth > 0 means the image actually decoded, not just that its src was set.
        await page.WaitForFunctionAsync("() => document.querySelector('.pswp img')?.naturalWidth > 0");
        await page.ClickAsync(".pswp__button--action[title='File properties']");
        await Expect(page.Locator(".overlay-properties .file-properties-panel")).ToContainTextAsync($"/{cloud}/red.png");
    }

    [Fact]
    public async Task Create_an_encrypted_folder_lock_it_and_unlock_it_with_its_password()
    {
        var (page, cloud) = await OpenCloudAsync();
        await page.ClickAsync("#files-btn-new-encrypted-folder");
        // The dialog focuses the name a moment after it opens; typing elsewhere before that would be moved there.
        await Expect(page.Locator("#folderNameInput")).ToBeFocusedAsync();
        await page.FillAsync("#folderNameInput", "vault");
        await page.FillAsync("#passwordInput", "s3cret");
        // A confirmation that differs from the password must keep Create disabled, which the next
        // assertion checks.
        await page.FillAsync("#confirmPasswordInput", "other");
        var create = page.Locator(".modal-footer button:has-text('Create')");
        await Expect(create).ToBeDisabledAsync();
        await page.FillAsync("#confirmPasswordInput", "s3cret");
        await create.ClickAsync();
        var vault = Item(page, $"/{cloud}/vault");
        await Expect(vault).ToBeVisibleAsync();
        // The file is written straight to disk inside the new folder, giving the properties panel
        // a known count of one.
        await File.WriteAllTextAsync(Path.Combine(app.DataRoot, cloud, "vault", "inside.txt"), "x");

        await vault.ClickAsync();
        await page.ClickAsync("#files-btn-properties");
        await Expect(page.Locator(".properties-total-files")).ToHaveTextAsync("1");
        await page.ClickAsync(".properties-lock");
        // The count falls from 1 to 0 after locking, so a locked folder hides its contents.
        await Expect(page.Locator(".properties-total-files")).ToHaveTextAsync("0");
        await page.FillAsync(".properties-unlock-password", "wrong");
        await page.ClickAsync(".properties-unlock");
        // A wrong password leaves the folder locked and shows an error.
        await Expect(page.Locator(".properties-error")).ToContainTextAsync("Wrong password");
        await page.FillAsync(".properties-unlock-password", "s3cret");
        await page.ClickAsync(".properties-unlock");
        // The lock button shows again only once the folder has been unlocked.
        await Expect(page.Locator(".properties-lock")).ToBeVisibleAsync();
        await vault.DblClickAsync();
        await Expect(Item(page, $"/{cloud}/vault/inside.txt")).ToBeVisibleAsync();
    }

    [Fact]
    public async Task Offline_downloads_finish_or_fail_and_can_be_restarted_and_removed()
    {
        var (page, cloud) = await OpenCloudAsync();
        // The URL points at a file that does not exist, so its offline download fails. The cloud
        // name in the URL keeps its log lines apart from those of other tests.
        var failing = $"{app.BaseUrl}/static/http/unsigned/False/{cloud}-missing.bin";
        await page.ClickAsync("#files-btn-offline-download");
        // One URL per line adds two downloads at once: one that succeeds and one that fails.
        await page.FillAsync("#urlsInput", $"{app.BaseUrl}/thunder-link.js\n{failing}");
        await page.ClickAsync("button:has-text('Add downloads')");
        await Expect(Item(page, $"/{cloud}/thunder-link.js")).ToBeVisibleAsync();
        Assert.Equal(await new HttpClient().GetByteArrayAsync($"{app.BaseUrl}/thunder-link.js"),
            await File.ReadAllBytesAsync(Path.Combine(app.DataRoot, cloud, "thunder-link.js")));
        // Counts server log lines reporting a failure of this URL. ToArray takes a snapshot of the
        // log, which goes on growing.
        int Failures() => app.ServerLog.ToArray().Count(line => line.Contains($"Offline download of {failing} failed"));
        // Waits up to about ten seconds for the first failure before opening the manager, so the
        // row already shows Error.
        for (var i = 0; i < 100 && Failures() < 1; i++) await Task.Delay(100);

        await page.ClickAsync("#files-btn-offline-manager");
        var rows = page.Locator(".offline-manager-modal .file-row");
        await Expect(rows.Filter(new() { HasText = "thunder-link.js" })).ToContainTextAsync("Completed");
        var failed = rows.Filter(new() { HasText = "missing.bin" });
        await Expect(failed).ToContainTextAsync("Error");

        // ":scope > .actions-cell" limits the search to the failed row's own action cell.
        await failed.Locator(":scope > .actions-cell [title='Restart download']").ClickAsync();
        await page.ClickAsync(".confirm-dialog .btn-warning:visible");
        for (var i = 0; i < 100 && Failures() < 2; i++) await Task.Delay(100);
        // A restart retries the download, which must log exactly one more failure, two in all.
        Assert.Equal(2, Failures());

        await failed.Locator(":scope > .actions-cell .remove-btn").ClickAsync();
        await page.ClickAsync(".confirm-dialog .btn-danger:visible");
        await Expect(failed).ToHaveCountAsync(0);
        // Removing the failed row leaves only the completed download.
        await Expect(rows).ToHaveCountAsync(1);
    }

    [Fact]
    public async Task Add_a_shared_link_but_not_one_that_is_not_http()
    {
        var (page, cloud) = await OpenCloudAsync();
        await page.ClickAsync("#files-btn-shared-link");
        var add = page.Locator("#addSharedLinkModal button.btn-primary");
        await page.FillAsync("#sharedLinkUrl", "ftp://share.example.com/s/holiday");
        // A non-http scheme is rejected as it is typed, before any submit.
        await Expect(page.Locator("#addSharedLinkModal")).ToContainTextAsync("Invalid shared link URL");
        await Expect(add).ToBeDisabledAsync();

        await page.FillAsync("#sharedLinkUrl", "https://share.example.com/s/holiday");
        await page.FillAsync("#sharedPassword", "1234");
        await add.ClickAsync();
        await Expect(Item(page, $"/{cloud}/holiday")).ToBeVisibleAsync();
        // Adding the link creates a folder named after the last segment of the URL path, here
        // "holiday", both in the view and on disk.
        Assert.True(Directory.Exists(Path.Combine(app.DataRoot, cloud, "holiday")));
    }

    [Fact]
    public async Task Open_shared_recent_and_favorites()
    {
        // No cloud is needed here; the test only signs in and visits each view.
        var page = await app.SignInAsync();
        await page.GotoAsync("/?page=shared");
        await Expect(page.GetByText("Shared by me")).ToBeVisibleAsync();
        await page.GotoAsync("/?page=recent");
        // This session opened no file, so Recent and Favorites show their empty states.
        await Expect(page.GetByText("No recent files")).ToBeVisibleAsync();
        await page.GotoAsync("/?page=favorites");
        await Expect(page.GetByText("No favorites yet")).ToBeVisibleAsync();
        await page.GetByText("Browse Files").ClickAsync();
        await Expect(page).ToHaveURLAsync(new Regex("files"));
        await Expect(page.Locator("#files-page")).ToBeVisibleAsync();
    }

    // ---- upload session rules ----

    [Theory]
    [InlineData(UploadItemStatus.Transfer, 25)]
    [InlineData(UploadItemStatus.Preprocessing, 75)]
    [InlineData(UploadItemStatus.Paused, 75)]
    [InlineData(UploadItemStatus.Finished, 100)]
    public void Upload_progress_follows_the_phase_of_the_upload(UploadItemStatus status, double percent)
    {
        // The expected values follow from these numbers: Transfer gives 25 (50 read of 200),
        // Preprocessing and Paused give 75 (150 hashed of 200), and Finished gives 100.
        var item = new UploadItem { FileSize = 200, BytesProgressRead = 50, BytesProgressHash = 150, Status = status };
        item.UpdatePercent();
        Assert.Equal(percent, item.Percent);
    }

    [Fact]
    public void Upload_progress_stays_within_0_and_100()
    {
        // Reading 15 bytes of a 10-byte file is capped at 100 percent.
        var overrun = new UploadItem { FileSize = 10, BytesProgressRead = 15, Status = UploadItemStatus.Transfer };
        overrun.UpdatePercent();
        Assert.Equal(100, overrun.Percent);
        // A zero-byte file gives 0 percent even when finished.
        var empty = new UploadItem { FileSize = 0, Status = UploadItemStatus.Finished };
        empty.UpdatePercent();
        Assert.Equal(0, empty.Percent);
    }

    [Fact]
    public async Task After_a_reload_ended_uploads_are_dropped_and_the_rest_wait_for_their_file()
    {
        // The anonymous object follows the shape of the saved upload list: four entries, one per
        // case the restore must handle.
        var saved = JsonSerializer.Serialize(new
        {
            Uploads = new[]
            {
                Saved("done", UploadItemStatus.Finished, handleId: null),
                Saved("failed", UploadItemStatus.Error, handleId: null),
                Saved("picked", UploadItemStatus.Transfer, handleId: null),
                Saved("handled", UploadItemStatus.Transfer, handleId: "fh-1"),
            },
            DeviceId = "dev-1",
        });
        var js = new FakeJs(saved);
        var navigation = new TestNavigation();
        // The services are built by hand. NoServices returns null for any service, and
        // TestNavigation gives a fixed base address.
        var cloud = new CloudDriveService(navigation, new GlobalErrorService(new NoServices()), js);
        var service = new RemoteUploadService(cloud, js, new ViewService(navigation), new ToastService(), new KeyLocalizer());
        // The restore reads the saved list through FakeJs, which stands for the browser side after
        // a reload.
        await service.EnsureRestorationAsync();

        var items = service.GetItems();
        // The Finished and Error entries are dropped, and the order of the rest is kept.
        Assert.Equal(["picked", "handled"], items.Select(i => i.UploadId));
        Assert.All(items, i => Assert.Equal(UploadItemStatus.Paused, i.Status));
        Assert.All(items, i => Assert.Equal("Please re-select this file to resume the upload.", i.ErrorMessage));
        // Only the entry saved with a HandleId needs a handle grant. The other has no handle, so
        // it waits for its file to be picked again.
        Assert.Equal([false, true], items.Select(i => i.NeedsHandleGrant));
        // Percent is recomputed on restore, and the first item shows 50 percent.
        Assert.Equal(50, items[0].Percent);
    }

    /// <summary>
    /// HasHandle is true exactly when a handleId is given. Each entry has read 50 of 100 bytes and
    /// hashed none.
    /// </summary>
    private static object Saved(string id, UploadItemStatus status, string? handleId) => new
    {
        UploadId = id, FileName = id + ".bin", TargetPath = "/cloud", FullPathOverride = (string?)null, FileSize = 100UL,
        Status = status, ErrorMessage = (string?)null, BytesProgressRead = 50UL, BytesProgressHash = 0UL,
        AddedAt = DateTimeOffset.Now, CompletedAt = (DateTimeOffset?)null, SessionKey = "sel-" + id, Md5BlockSize = (uint?)null,
        Hashes = new Dictionary<HashType, string>(), HandleId = handleId, HasHandle = handleId != null,
    };

    /// <summary>The browser side after a reload: the saved upload list, and no file sessions.</summary>
    private sealed class FakeJs(string persisted) : IJSRuntime
    {
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) =>
            InvokeAsync<TValue>(identifier, CancellationToken.None, args);

        /// <summary>
        /// Only getPersistedUploads returns the saved JSON. Any other call yields default(TValue),
        /// so the service finds no file session.
        /// </summary>
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args) =>
            new(identifier == "RemoteUploadHelpers.getPersistedUploads" ? (TValue)(object)persisted : default(TValue)!);
    }

    private sealed class TestNavigation : NavigationManager
    {
        /// <summary>
        /// A NavigationManager must be initialized before use. The base and current URIs are the
        /// same fixed local address.
        /// </summary>
        public TestNavigation() => Initialize("http://127.0.0.1:1/", "http://127.0.0.1:1/");
    }

    private sealed class NoServices : IServiceProvider
    {
        public object? GetService(Type serviceType) => null;
    }

    private sealed class KeyLocalizer : IStringLocalizer<SharedResources>
    {
        /// <summary>
        /// Each string's value is its own key, so assertions compare against resource keys, as the
        /// ErrorMessage check does.
        /// </summary>
        public LocalizedString this[string name] => new(name, name);
        public LocalizedString this[string name, params object[] arguments] => new(name, name);
        public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures) => [];
    }
}
