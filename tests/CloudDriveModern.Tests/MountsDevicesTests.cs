/*
 * Drives the Mounts and Online devices pages through a signed-in Playwright page from the shared
 * app fixture, then checks both the page and the lines in the fixture's ServerLog. Each mount test
 * makes its own cloud folder under the fixture's DataRoot, named with a random suffix, so tests
 * that share the fixture and the fixed MountRoot parent do not collide. OpenAddFormAsync fills
 * only the source and hands back the add button, and AddMountAsync finishes the form and waits for
 * the new card. WaitForLogAsync polls the log, since log lines can arrive after the page has
 * already changed. The devices test opens a second browser context to get a second session it can
 * kick out.
 */
using System.Text.RegularExpressions;
using Microsoft.Playwright;
using static Microsoft.Playwright.Assertions;

namespace CloudDriveModern.Tests;

/// <summary>The mounts and online-devices jobs, through the UI against the stand-in.</summary>
[Collection("app")]
public class MountsDevicesTests(AppFixture app)
{
    /// <summary>
    /// Every mount point made here sits under this one shared temp folder, and the cards show it
    /// joined with the mount name, so only the name keeps mount points apart.
    /// </summary>
    private static readonly string MountRoot = Path.Combine(Path.GetTempPath(), "clouddrive-mounts");

    /// <summary>
    /// Appends the first 8 hex digits of a new GUID, e.g. "docs" becomes "docs3f9a1c2e", so that
    /// repeated runs against the same DataRoot and log do not reuse a folder, a mount point or a
    /// log line.
    /// </summary>
    private static string Unique(string name) => name + Guid.NewGuid().ToString("N")[..8];

    /// <summary>Waits until the stand-in has logged a line holding the text.</summary>
    private async Task WaitForLogAsync(string text)
    {
        // Polls up to 50 times at 100 ms, about five seconds, and stops early on a match. It takes
        // a fresh ToArray snapshot on each pass, so the log can keep growing while it is searched.
        for (var i = 0; i < 50 && !app.ServerLog.ToArray().Any(l => l.Contains(text)); i++) await Task.Delay(100);
        // Checked once more after the loop, so that a timeout fails the test rather than returning
        // quietly.
        Assert.Contains(app.ServerLog.ToArray(), l => l.Contains(text));
    }

    /// <summary>Opens the add form on the Mounts page with a fresh cloud folder as the source.</summary>
    private async Task<ILocator> OpenAddFormAsync(IPage page, string name)
    {
        // Creates the source folder on disk under DataRoot, so the path typed below names a real
        // cloud folder. If the folder already exists, CreateDirectory does nothing.
        Directory.CreateDirectory(Path.Combine(app.DataRoot, "mountcloud", name));
        await page.ClickAsync("nav >> text=Mounts");
        await page.ClickAsync(".header-actions >> text=Add mount point");
        await page.FillAsync("#sourceDir", $"/mountcloud/{name}");
        // Returns the modal's primary button without clicking it, so callers can first check
        // whether it is enabled.
        return page.Locator(".add-mount-modal .modal-footer .btn-primary");
    }

    /// <summary>
    /// Adds a mount called name at MountRoot and returns its card only once the card shows the full
    /// path MountRoot/name, so the card is ready for the caller's next click.
    /// </summary>
    private async Task<ILocator> AddMountAsync(IPage page, string name)
    {
        var add = await OpenAddFormAsync(page, name);
        await page.FillAsync("#mountName", name);
        await page.FillAsync("#mountPoint", MountRoot);
        // Tab leaves the field so the form takes in the value before the button is clicked, the
        // same as a user moving on.
        await page.PressAsync("#mountPoint", "Tab");
        await add.ClickAsync();
        var card = page.Locator(".mount-card").Filter(new() { HasText = name });
        await Expect(card.Locator(".mount-path")).ToHaveTextAsync($"{MountRoot}/{name}");
        return card;
    }

    [Fact]
    public async Task Add_a_mount_point_refusing_a_blank_name_or_mount_point()
    {
        var name = Unique("docs");
        var page = await app.SignInAsync();
        var add = await OpenAddFormAsync(page, name);
        // With only the source filled in, the add button starts out disabled.
        await Expect(add).ToBeDisabledAsync();
        await page.FillAsync("#mountPoint", MountRoot);
        await page.PressAsync("#mountPoint", "Tab");
        // Clearing the name after the mount point is set keeps the button disabled, so a mount
        // point alone is not enough to add.
        await page.FillAsync("#mountName", "");
        await Expect(add).ToBeDisabledAsync();

        await page.FillAsync("#mountName", name);
        await add.ClickAsync();
        var card = page.Locator(".mount-card").Filter(new() { HasText = name });
        await Expect(card.Locator(".mount-path")).ToHaveTextAsync($"{MountRoot}/{name}");
        await Expect(card).ToContainTextAsync($"/mountcloud/{name}");
        // The server log confirms that the add reached the backend, carrying both the mount path
        // and the source folder.
        await WaitForLogAsync($"Mount point {MountRoot}/{name} added for /mountcloud/{name}");
    }

    [Fact]
    public async Task Mount_unmount_edit_and_remove_through_the_confirmation()
    {
        var name = Unique("media");
        var page = await app.SignInAsync();
        var card = await AddMountAsync(page, name);

        await card.Locator(".mount-btn").ClickAsync();
        // The word-boundary regex matches "active" but not "inactive", so this waits for the
        // mounted state itself.
        await Expect(card.Locator(".status-badge")).ToHaveClassAsync(new Regex(@"\bactive\b"));
        await WaitForLogAsync($"{MountRoot}/{name} mounted");
        // While the mount is active, edit and delete are disabled, so it must be unmounted before
        // the edit below.
        await Expect(card.Locator(".edit-btn")).ToBeDisabledAsync();
        await Expect(card.Locator(".delete-btn")).ToBeDisabledAsync();
        await card.Locator(".unmount-btn").ClickAsync();
        await Expect(card.Locator(".status-badge")).ToHaveClassAsync(new Regex("inactive"));

        await card.Locator(".edit-btn").ClickAsync();
        // Edit reopens the same add-mount modal, and here only the Read-only option is ticked
        // before saving.
        await page.Locator(".add-mount-modal .checkbox-option").Filter(new() { HasText = "Read-only" }).Locator("input").CheckAsync();
        await page.ClickAsync(".add-mount-modal .modal-footer .btn-primary");
        await Expect(card.Locator(".property-tag.read-only")).ToBeVisibleAsync();

        await card.Locator(".delete-btn").ClickAsync();
        // The confirmation shows the full mount path before anything is removed.
        await Expect(page.Locator(".confirmation-modal code")).ToHaveTextAsync($"{MountRoot}/{name}");
        await page.ClickAsync(".confirmation-modal .confirmation-confirm");
        await Expect(card).ToHaveCountAsync(0);
        await WaitForLogAsync($"Mount point {MountRoot}/{name} removed");
        // Reloading, and waiting for the summary, shows that the removal came from the server and
        // not only from the page's own list.
        await page.ReloadAsync();
        await Expect(page.Locator(".mounts-summary")).ToBeVisibleAsync();
        await Expect(card).ToHaveCountAsync(0);
    }

    [Fact]
    public async Task A_mount_point_already_used_is_refused_and_the_form_stays_open()
    {
        var name = Unique("dup");
        var page = await app.SignInAsync();
        await AddMountAsync(page, name);
        // Reopening the form with the same name reuses the existing source folder, so only the
        // mount point clash can cause the refusal.
        var add = await OpenAddFormAsync(page, name);
        await page.FillAsync("#mountName", name);
        await page.FillAsync("#mountPoint", MountRoot);
        await page.PressAsync("#mountPoint", "Tab");
        await add.ClickAsync();
        // After the refusal the button is enabled again and the modal stays open, so the user can
        // correct the entries.
        await Expect(add).ToBeEnabledAsync();
        await Expect(page.Locator(".add-mount-modal")).ToBeVisibleAsync();
        await page.ClickAsync(".add-mount-modal .modal-footer >> text=Cancel");
        // After cancelling, a refresh shows exactly one card for the name, so the refused add
        // created nothing.
        await page.ClickAsync(".header-actions >> text=Refresh");
        await Expect(page.Locator(".mount-card").Filter(new() { HasText = name })).ToHaveCountAsync(1);
    }

    [Fact]
    public async Task See_two_devices_and_kick_one_out_which_is_signed_out()
    {
        // A freshly registered user means the two device cards expected below can only be this
        // test's two sessions.
        var (page, user) = await app.RegisterAsync("device-pass1");
        await page.FillAsync("#password", "device-pass1");
        await page.ClickAsync("form button[type=submit]");
        await Expect(page.Locator(".user-avatar")).ToBeVisibleAsync();

        // The second browser names itself, so its card can be told apart.
        var other = await (await app.Browser.NewContextAsync(new()
        {
            BaseURL = app.BaseUrl, UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) SecondBrowser/1.0",
        })).NewPageAsync();
        // A new context shares no cookies or storage with the first page, so this sign-in makes a
        // separate session.
        await other.GotoAsync("/");
        await other.FillAsync("#username", user);
        await other.FillAsync("#password", "device-pass1");
        await other.ClickAsync("form button[type=submit]");
        await Expect(other.Locator(".user-avatar")).ToBeVisibleAsync();

        await page.ClickAsync("nav >> text=Online devices");
        await Expect(page.Locator(".device-card")).ToHaveCountAsync(2);
        var otherCard = page.Locator(".device-card").Filter(new() { HasText = "SecondBrowser" });
        // The second browser's Windows user agent shows up as the card's device type.
        await Expect(otherCard.Locator(".device-type")).ToHaveTextAsync("Windows");

        // Accepts the confirm that the kick button raises; without a Dialog handler, Playwright
        // dismisses dialogs.
        page.Dialog += (_, dialog) => dialog.AcceptAsync();
        // Its own polls would also find the session gone; the push handler says it was the ForceExit.
        await other.RunAndWaitForConsoleMessageAsync(() => otherCard.Locator(".btn-warning").ClickAsync(),
            new() { Predicate = m => m.Text.Contains("after FORCE_EXIT") });
        // Only the first page's own device is left after the kick.
        await Expect(page.Locator(".device-card")).ToHaveCountAsync(1);
        await Expect(otherCard).ToHaveCountAsync(0);
        // The kicked browser gets up to 30 seconds to fall back to the sign-in form.
        await Expect(other.Locator("#username")).ToBeVisibleAsync(new() { Timeout = 30000 });
        // The session that did the kicking stays signed in.
        await Expect(page.Locator(".user-avatar")).ToBeVisibleAsync();
        await WaitForLogAsync($"of {user} signed out");
    }
}
