using System.Text.RegularExpressions;
using Microsoft.Playwright;
using static Microsoft.Playwright.Assertions;

namespace CloudDriveModern.Tests;

/// <summary>The cloud storage jobs (list, add by form, QR code and OAuth, configure, remove) and the promotions, through the UI against the stand-in.</summary>
[Collection("app")]
public class CloudStoragesTests(AppFixture app)
{
    /// <summary>
    /// Eight hex characters of a new GUID, enough to keep the folders of different tests and runs
    /// apart.
    /// </summary>
    private static string Unique() => Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Signs in through a new browser context, then opens Cloud storages and waits for its
    /// container before any card is looked up.
    /// </summary>
    private async Task<IPage> OpenCloudStoragesAsync()
    {
        var page = await app.SignInAsync();
        // Every browser dialog on this page is accepted, so a confirm prompt lets the action go
        // ahead instead of stopping the test.
        page.Dialog += (_, dialog) => dialog.AcceptAsync();
        await page.GetByText("Cloud storages").First.ClickAsync();
        await page.Locator(".cloudstorages-container").WaitForAsync();
        return page;
    }

    /// <summary>
    /// Opens the add dialog from the primary header button, then picks the tile whose data-kind is
    /// the given kind.
    /// </summary>
    private static async Task ChooseKindAsync(IPage page, string kind)
    {
        await page.ClickAsync(".header-actions button.btn-primary");
        await page.ClickAsync($"[data-kind='{kind}']");
    }

    /// <summary>
    /// The text match is by substring, so the leading slash anchors the folder name at its start; a
    /// folder whose name only contains this one further in does not match.
    /// </summary>
    private static ILocator Card(IPage page, string folder) =>
        page.Locator(".cloudstorage-card").Filter(new() { Has = page.Locator(".provider-name", new() { HasTextString = "/" + folder }) });

    /// <summary>
    /// Counts every folder of DataRoot with the prefix, other tests' ones included, so callers
    /// compare with a count taken before the add.
    /// </summary>
    private int Folders(string prefix) => Directory.GetDirectories(app.DataRoot, prefix + "*").Length;

    [Fact]
    public async Task The_list_shows_each_cloud_with_its_used_and_total_space()
    {
        var folder = "space-" + Unique();
        Directory.CreateDirectory(Path.Combine(app.DataRoot, folder));
        // 2048 zero bytes, which the card is expected to show as 2 KB used (2048 / 1024).
        await File.WriteAllBytesAsync(Path.Combine(app.DataRoot, folder, "a.bin"), new byte[2048]);

        var page = await OpenCloudStoragesAsync();
        var card = Card(page, folder);
        await Expect(card.Locator(".account-name")).ToHaveTextAsync(folder);
        await Expect(card.Locator(".space-info")).ToContainTextAsync("Used space: 2 KB");
        await Expect(card.Locator(".space-info")).ToContainTextAsync("Total space:");
        await Expect(card.Locator(".usage-text")).ToContainTextAsync("% used");
    }

    [Fact]
    public async Task Add_WebDAV_S3_and_a_local_folder_each_appear_in_the_list_and_in_files()
    {
        var user = "u" + Unique();
        var bucket = "b" + Unique();
        var local = Directory.CreateTempSubdirectory("cd-local-");
        try
        {
            var page = await OpenCloudStoragesAsync();
            await ChooseKindAsync(page, "webdav");
            await page.FillAsync("#webdavUrl", "https://dav.example.org/remote");
            await page.FillAsync("#webdavUserName", user);
            await page.ClickAsync(".add-cloud-submit");
            // The WebDAV folder is named from the user name and the URL's host:
            // webdav-{user}@dav.example.org.
            await Expect(Card(page, $"webdav-{user}@dav.example.org")).ToBeVisibleAsync();

            await ChooseKindAsync(page, "s3");
            await page.FillAsync("#s3AccessKeyId", "AKIA" + bucket);
            await page.FillAsync("#s3SecretAccessKey", "secret");
            await page.FillAsync("#s3Bucket", bucket);
            await page.ClickAsync(".add-cloud-submit");
            // The first S3 submit leaves out the region, so the form answers with its
            // required-fields message; filling it then lets the add through.
            await Expect(page.Locator(".add-cloud-error")).ToHaveTextAsync("Please fill in all required fields");
            await page.FillAsync("#s3Region", "us-east-1");
            await page.ClickAsync(".add-cloud-submit");
            await Expect(Card(page, "s3-" + bucket)).ToBeVisibleAsync();

            await ChooseKindAsync(page, "localfolder");
            await page.FillAsync("#localFolderPath", local.FullName);
            await page.ClickAsync(".add-cloud-submit");
            // The card is found by the folder's last name, while its account name shows the full
            // path.
            await Expect(Card(page, local.Name).Locator(".account-name")).ToHaveTextAsync(local.FullName);

            Assert.True(Directory.Exists(Path.Combine(app.DataRoot, "s3-" + bucket)));
            // The local folder appears in DataRoot as a link under its own name pointing at the
            // full path, not as a copy.
            Assert.Equal(local.FullName, new DirectoryInfo(Path.Combine(app.DataRoot, local.Name)).LinkTarget);
            foreach (var folder in new[] { $"webdav-{user}@dav.example.org", "s3-" + bucket, local.Name })
                await Expect(page.Locator(".tree-node-name", new() { HasTextString = folder })).ToBeVisibleAsync();
            await Card(page, "s3-" + bucket).GetByText("Open").ClickAsync();
            // Open goes to the Files page at the cloud's path, its slash escaped as %2F in the
            // query.
            await Expect(page).ToHaveURLAsync(new Regex("page=files&path=%2Fs3-" + bucket));
        }
        finally
        {
            // Only the folder outside DataRoot is removed; the link and the other clouds stay in
            // DataRoot.
            local.Delete(true);
        }
    }

    [Fact]
    public async Task Add_by_QR_code_shows_the_code_then_the_scan_then_the_cloud()
    {
        var before = Folders("cloud189-");
        var page = await OpenCloudStoragesAsync();
        await ChooseKindAsync(page, "189");
        await Expect(page.Locator(".add-cloud-storage-modal svg")).ToBeVisibleAsync();
        await Expect(page.Locator(".add-cloud-storage-modal")).ToContainTextAsync("Scanned: confirm the sign-in on the phone");
        await Expect(page.Locator(".add-cloud-storage-modal")).ToHaveCountAsync(0, new() { Timeout = 10000 });
        // One more card and one more cloud189 folder than before the add.
        await Expect(page.Locator(".cloudstorage-card .provider-name", new() { HasTextString = "/cloud189-" })).ToHaveCountAsync(before + 1);
        Assert.Equal(before + 1, Folders("cloud189-"));
    }

    [Fact]
    public async Task An_OAuth_add_finishes_from_its_callback_URL_and_the_list_shows_the_cloud()
    {
        var before = Folders("baidupan-");
        var page = await OpenCloudStoragesAsync();
        var authorize = new TaskCompletionSource<string>();
        // Every request leaving the app's origin is aborted, and the first one's address, the
        // provider's authorize address, is captured.
        await page.Context.RouteAsync(url => !url.StartsWith(app.BaseUrl), route => { authorize.TrySetResult(route.Request.Url); return route.AbortAsync(); });
        await ChooseKindAsync(page, "baidupan");
        await page.ClickAsync(".oauth-button");
        // The state parameter holds the callback address the app expects, since the callback below
        // is that value with the tokens appended.
        var state = System.Web.HttpUtility.ParseQueryString(new Uri(await authorize.Task).Query)["state"]!;
        // The values a provider would add to its callback; random so each run adds a different
        // cloud.
        var tokens = $"&oauth_type=baidupan&refresh_token=r{Unique()}&access_token=a{Unique()}&expires_in=3600";

        // A callback address made outside this browser, without the state it keeps, adds nothing.
        var forged = await page.Context.NewPageAsync();
        await forged.GotoAsync("/?page=cloudstorages" + tokens);
        await Expect(forged.Locator("body")).ToContainTextAsync("This authorization was not started in this browser");
        Assert.Equal(before, Folders("baidupan-"));

        // The callback opens in a second page of the same context; the first page, still showing
        // its dialog, is expected to close it and list the new cloud.
        var callback = await page.Context.NewPageAsync();
        await callback.GotoAsync(state + tokens);
        await Expect(page.Locator(".add-cloud-storage-modal")).ToHaveCountAsync(0);
        await Expect(page.Locator(".cloudstorage-card .provider-name", new() { HasTextString = "/baidupan-" })).ToHaveCountAsync(before + 1);
        Assert.Equal(before + 1, Folders("baidupan-"));
    }

    [Fact]
    public async Task Changed_settings_are_kept_and_a_removed_cloud_and_its_folder_are_gone()
    {
        var folder = "cfg-" + Unique();
        Directory.CreateDirectory(Path.Combine(app.DataRoot, folder));
        var page = await OpenCloudStoragesAsync();

        await Card(page, folder).GetByText("Manage").ClickAsync();
        // Both values are saved from the footer's primary button; the dialog closing shows the
        // save went through.
        await page.FillAsync("#maxDownloadThreads", "7");
        await page.FillAsync("#maxBufferPoolSizeMB", "512");
        await page.ClickAsync(".modal-footer button.btn-primary");
        await Expect(page.Locator("#maxDownloadThreads")).ToHaveCountAsync(0);
        // Reopening reads the settings back, proving the server kept them.
        await Card(page, folder).GetByText("Manage").ClickAsync();
        await Expect(page.Locator("#maxDownloadThreads")).ToHaveValueAsync("7");
        await Expect(page.Locator("#maxBufferPoolSizeMB")).ToHaveValueAsync("512");
        // The outline button puts the form back to its defaults, 4 download threads among them,
        // before the secondary button closes the dialog.
        await page.ClickAsync(".modal-footer button.btn-outline");
        await Expect(page.Locator("#maxDownloadThreads")).ToHaveValueAsync("4");
        await page.ClickAsync(".modal-footer button.btn-secondary");

        // Delete goes through the accepted confirm; the card, the tree node and the folder are all
        // expected gone.
        await Card(page, folder).GetByText("Delete").ClickAsync();
        await Expect(Card(page, folder)).ToHaveCountAsync(0);
        await Expect(page.Locator(".tree-node-name", new() { HasTextString = folder })).ToHaveCountAsync(0);
        Assert.False(Directory.Exists(Path.Combine(app.DataRoot, folder)));
    }

    [Fact]
    public async Task A_promotion_is_agreed_to_and_marked_done_on_each_promotions_page()
    {
        var page = await app.SignInAsync();
        // Outside requests are aborted so the promotion pages never reach the network.
        await page.Context.RouteAsync(url => !url.StartsWith(app.BaseUrl), route => route.AbortAsync());
        // Each row names the page, the title it shows and the line the server is expected to log
        // once the purchase is reported.
        foreach (var (view, title, logged) in new[]
        {
            ("cloud115-promotions", "115 VIP, one month", "Promotion: action: cloud 115open"),
            ("aliyun-promotions", "Aliyun Drive Open, one year", "Promotion: result updated: cloud 阿里云盘Open"),
        })
        {
            await page.GotoAsync("/?page=" + view);
            await Expect(page.Locator(".promotion-container")).ToContainTextAsync(title);
            await page.GetByText("Agree and continue").ClickAsync();
            await Expect(page.Locator(".qr-container svg")).ToBeVisibleAsync();
            await page.GetByText("I have completed the purchase").ClickAsync();
            await Expect(page).ToHaveURLAsync(new Regex("page=membership"));
            // The server logs after the click returns, so the log is polled up to 50 times at 100
            // ms, 5 s in all; ToArray copies the list, which the server's output handlers keep
            // adding to.
            for (var i = 0; i < 50 && !app.ServerLog.ToArray().Any(line => line.Contains(logged)); i++) await Task.Delay(100);
            Assert.Contains(app.ServerLog.ToArray(), line => line.Contains(logged));
        }
    }

    [Fact]
    public async Task Direct_links_stay_locked_without_the_direct_link_role()
    {
        var folder = "dl-" + Unique();
        Directory.CreateDirectory(Path.Combine(app.DataRoot, folder));
        var page = await OpenCloudStoragesAsync();
        await Card(page, folder).GetByText("Manage").ClickAsync();
        // The signed-in account's plan is expected to lack direct links, so the option is shown
        // disabled with its explanation.
        await Expect(page.GetByText("Direct links require a membership plan that includes them")).ToBeVisibleAsync();
        await Expect(page.Locator("label:has-text('Support direct links') input")).ToBeDisabledAsync();
    }

    [Fact]
    public async Task Add_forms_refuse_missing_fields_and_show_the_server_refusal()
    {
        var page = await OpenCloudStoragesAsync();
        await ChooseKindAsync(page, "googledrive-token");
        await page.FillAsync("#googleRefreshToken", "rt");
        await page.FillAsync("#googleClientId", "id");
        // Refresh token and client id are filled but another required field is left empty, so the
        // form refuses before anything is sent.
        await page.ClickAsync(".add-cloud-submit");
        await Expect(page.Locator(".add-cloud-error")).ToHaveTextAsync("Please fill in all required fields");

        // Go back returns to the kind list inside the open dialog, so the local folder tile is
        // clicked directly rather than through ChooseKindAsync.
        await page.GetByText("Go back").ClickAsync();
        await page.ClickAsync("[data-kind='localfolder']");
        // A temp path that is never created; the server refuses it and adds no entry to DataRoot.
        var missing = Path.Combine(Path.GetTempPath(), "cd-missing-" + Unique());
        await page.FillAsync("#localFolderPath", missing);
        await page.ClickAsync(".add-cloud-submit");
        await Expect(page.Locator(".add-cloud-error")).ToHaveTextAsync("The folder does not exist");
        Assert.False(Path.Exists(Path.Combine(app.DataRoot, Path.GetFileName(missing))));
    }
}
