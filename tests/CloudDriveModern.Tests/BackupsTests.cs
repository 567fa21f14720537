using System.Reflection;
using CloudDriveModern.Pages;
using CloudDriveModern.Resources;
using CloudDriveModern.Services;
using CloudDriveSrv.Protos;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Microsoft.Playwright;
using static Microsoft.Playwright.Assertions;

namespace CloudDriveModern.Tests;

/// <summary>The backup jobs, through the UI against the stand-in; then the wizard's and the gate's rules.</summary>
[Collection("app")]
public class BackupsTests(AppFixture app)
{
    /// <summary>A cloud of its own with Photos (a.txt, b.log) and an empty Backups folder.</summary>
    private string NewCloud()
    {
        // The string is "bk" plus 32 hex digits, cut to 12 characters: "bk" and the first 10 hex
        // digits.
        var cloud = $"bk{Guid.NewGuid():N}"[..12];
        Directory.CreateDirectory(Path.Combine(app.DataRoot, cloud, "Backups"));
        // CreateDirectory returns the created folder's DirectoryInfo, whose FullName is used to
        // write a.txt inside Photos.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(app.DataRoot, cloud, "Photos")).FullName, "a.txt"), "a");
        File.WriteAllText(Path.Combine(app.DataRoot, cloud, "Photos", "b.log"), "b");
        return cloud;
    }

    private async Task<IPage> OpenBackupsAsync()
    {
        var page = await app.SignInAsync();
        await page.GotoAsync("/?page=backups");
        // The add button appearing marks the backups page as rendered.
        await page.Locator(".header-actions .btn-primary").WaitForAsync();
        return page;
    }

    /// <summary>Walks the open folder picker down the given folders and confirms.</summary>
    private static async Task PickAsync(IPage page, params string[] folders)
    {
        var picker = page.Locator(".folder-selector-modal");
        foreach (var folder in folders)
        {
            await picker.Locator(".folder-item", new() { HasText = folder }).ClickAsync();
            // The breadcrumb must show the clicked folder before the next name is looked up, or
            // the next click could hit the previous listing.
            await Expect(picker.Locator(".breadcrumb-container")).ToContainTextAsync(folder);
        }
        await picker.GetByRole(AriaRole.Button, new() { Name = "Confirm" }).ClickAsync();
    }

    /// <summary>Adds /cloud/Photos → /cloud/Backups with the wizard; the watcher off unless asked.</summary>
    private static async Task<ILocator> AddBackupAsync(IPage page, string cloud, bool watch = false)
    {
        await page.ClickAsync(".header-actions .btn-primary");
        await page.ClickAsync(".wizard-step-content .input-group button");
        await PickAsync(page, cloud, "Photos");
        await page.ClickAsync(".wizard-step-content button:has-text('Add destination')");
        await page.ClickAsync(".destination-item button.btn-outline-secondary");
        await PickAsync(page, cloud, "Backups");
        await page.ClickAsync(".modal-footer button:has-text('Next')");
        // On the step after the folders, the first checkbox is the watcher. It is cleared unless
        // `watch` is set, so that only scans copy files.
        if (!watch) await page.Locator(".wizard-step-content input[type=checkbox]").First.UncheckAsync();
        await page.ClickAsync(".modal-footer button:has-text('Next')");
        await page.ClickAsync(".modal-footer button:has-text('Next')");
        await page.ClickAsync(".modal-footer button:has-text('Finish')");
        // The card is found by its source path text, which stays unique because each cloud name is
        // new.
        var card = page.Locator(".backup-card", new() { HasText = $"/{cloud}/Photos" });
        await Expect(card).ToBeVisibleAsync();
        return card;
    }

    private static async Task WaitForFileAsync(string path, bool exists = true)
    {
        // Polls for up to 100 × 100 ms (about 10 s) until the file's existence matches `exists`.
        // The final assert reports the state if time runs out. Passing false waits for a file to
        // disappear.
        for (var i = 0; i < 100 && File.Exists(path) != exists; i++) await Task.Delay(100);
        Assert.Equal(exists, File.Exists(path));
    }

    [Fact]
    public async Task Add_with_the_wizard_refuses_a_blank_source_and_copies_into_the_destination()
    {
        var cloud = NewCloud();
        var page = await OpenBackupsAsync();
        await page.ClickAsync(".header-actions .btn-primary");
        // With no source chosen, the wizard's Next button is disabled. Cancel then closes the
        // wizard again before the real run.
        await Expect(page.Locator(".modal-footer button:has-text('Next')")).ToBeDisabledAsync();
        await page.ClickAsync(".modal-footer button:has-text('Cancel')");

        var card = await AddBackupAsync(page, cloud);
        // The destination shown is the chosen folder plus the source folder's name:
        // /cloud/Backups/Photos.
        await Expect(card.Locator(".destination-path-compact")).ToContainTextAsync($"/{cloud}/Backups/Photos");
        await WaitForFileAsync(Path.Combine(app.DataRoot, cloud, "Backups", "Photos", "a.txt"));
        await WaitForFileAsync(Path.Combine(app.DataRoot, cloud, "Backups", "Photos", "b.log"));
    }

    [Fact]
    public async Task Status_shows_the_walk_and_a_rescan_copies_a_new_file()
    {
        var cloud = NewCloud();
        var page = await OpenBackupsAsync();
        var card = await AddBackupAsync(page, cloud);
        await card.Locator(".backup-status-toggle").ClickAsync();
        // The first walk finds both seeded files and copies both.
        await Expect(card.Locator(".backup-status-panel")).ToContainTextAsync("Found 2 files, copied 2");

        File.WriteAllText(Path.Combine(app.DataRoot, cloud, "Photos", "c.txt"), "c");
        await card.Locator("button:has-text('Restart scan')").ClickAsync();
        await WaitForFileAsync(Path.Combine(app.DataRoot, cloud, "Backups", "Photos", "c.txt"));
        // After c.txt is added, the rescan counts all 3 files but copies only 1, since a.txt and
        // b.log are already in the destination.
        await Expect(card.Locator(".backup-status-panel")).ToContainTextAsync("Found 3 files, copied 1");
    }

    [Fact]
    public async Task Disable_enable_add_and_remove_a_destination_and_keep_a_filter()
    {
        var cloud = NewCloud();
        // Mirror serves as the second destination, added from the card later on.
        Directory.CreateDirectory(Path.Combine(app.DataRoot, cloud, "Mirror"));
        var page = await OpenBackupsAsync();
        var card = await AddBackupAsync(page, cloud);

        await card.Locator("button:has-text('Disable')").ClickAsync();
        await Expect(card.Locator("button:has-text('Enable')")).ToBeVisibleAsync();
        await card.Locator("button:has-text('Enable')").ClickAsync();
        await Expect(card.Locator("button:has-text('Disable')")).ToBeVisibleAsync();

        await card.Locator("button:has-text('Settings')").ClickAsync();
        var settings = page.Locator(".backup-settings-modal");
        // Playwright locators are resolved each time they are used, so this one still finds the
        // checkbox after the settings modal is reopened further down.
        var syncDeletes = settings.Locator("label:has-text('Sync deletions to destination') input");
        await settings.Locator(".tab-btn:has-text('Full scan rules')").ClickAsync();
        await syncDeletes.CheckAsync();
        await settings.Locator(".modal-footer button:has-text('Apply')").ClickAsync();

        await card.Locator(".destinations-title-compact .backup-action-btn").ClickAsync();
        await card.Locator(".destination-item-adding button.btn-outline-secondary").ClickAsync();
        await PickAsync(page, cloud, "Mirror");
        await card.Locator(".destination-item-adding button.btn-primary").ClickAsync();
        var mirror = card.Locator(".destination-item-compact", new() { HasText = $"/{cloud}/Mirror/Photos" });
        // Adding the destination enables it at once, and a.txt is copied there without a rescan.
        await Expect(mirror).ToContainTextAsync("Enabled");
        await WaitForFileAsync(Path.Combine(app.DataRoot, cloud, "Mirror", "Photos", "a.txt"));
        await mirror.Locator("input.destination-checkbox").UncheckAsync();
        await Expect(mirror).ToContainTextAsync("Disabled");
        // The small action button on the destination row removes it from the card.
        await mirror.Locator("button.backup-action-btn-small").ClickAsync();
        await Expect(mirror).ToHaveCountAsync(0);

        await card.Locator("button:has-text('Settings')").ClickAsync();
        await settings.Locator(".tab-btn:has-text('File filter rules')").ClickAsync();
        await settings.Locator("button:has-text('Add rule')").ClickAsync();
        await settings.Locator(".dropdown-item:has-text('Extensions')").ClickAsync();
        await settings.Locator(".inline-input").FillAsync("log");
        // Enter adds the typed "log" as an extension rule. After Apply, the card shows "1 rules".
        await settings.Locator(".inline-input").PressAsync("Enter");
        await settings.Locator(".modal-footer button:has-text('Apply')").ClickAsync();
        await Expect(card).ToContainTextAsync("1 rules");
        await card.Locator("button:has-text('Settings')").ClickAsync();
        await settings.Locator(".tab-btn:has-text('File filter rules')").ClickAsync();
        await Expect(settings.Locator(".filter-rule-item .item-text")).ToHaveTextAsync("log");
        await settings.Locator(".tab-btn:has-text('Full scan rules')").ClickAsync();
        // The sync-deletions option set in the first visit to the settings was kept.
        await Expect(syncDeletes).ToBeCheckedAsync();
        await settings.Locator(".modal-footer button:has-text('Cancel')").ClickAsync();

        File.WriteAllText(Path.Combine(app.DataRoot, cloud, "Photos", "c.log"), "c");
        File.WriteAllText(Path.Combine(app.DataRoot, cloud, "Photos", "d.txt"), "d");
        await card.Locator("button:has-text('Restart scan')").ClickAsync();
        await WaitForFileAsync(Path.Combine(app.DataRoot, cloud, "Backups", "Photos", "d.txt"));
        // The absence of c.log is checked only after d.txt, written at the same moment, has
        // arrived through the same rescan. The extension rule keeps c.log out.
        Assert.False(File.Exists(Path.Combine(app.DataRoot, cloud, "Backups", "Photos", "c.log")));
    }

    [Fact]
    public async Task Remove_a_backup_after_confirming()
    {
        var cloud = NewCloud();
        var page = await OpenBackupsAsync();
        var card = await AddBackupAsync(page, cloud);
        await card.Locator("button:has-text('Remove')").ClickAsync();
        await page.ClickAsync(".backups-modal-backdrop button:has-text('Confirm removal')");
        await Expect(card).ToHaveCountAsync(0);
        // Reloading shows that the removal was kept by the server and not only dropped from the
        // view. The files already copied stay on disk.
        await page.ReloadAsync();
        await page.Locator(".header-actions .btn-primary").WaitForAsync();
        await Expect(card).ToHaveCountAsync(0);
        Assert.True(File.Exists(Path.Combine(app.DataRoot, cloud, "Backups", "Photos", "a.txt")));
    }

    // ---- rules, through the page's own methods ----

    private static T Call<T>(Backups page, string method, params object?[] args) =>
        (T)typeof(Backups).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(page, args)!;

    private static void Set(object target, string name, object? value)
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
        // Properties are tried first and fields second, so one helper sets both the page's
        // injected members and its private state.
        if (target.GetType().GetProperty(name, flags) is { } property) property.SetValue(target, value);
        else target.GetType().GetField(name, flags)!.SetValue(target, value);
    }

    /// <summary>A page whose account status cache holds the given roles (null: no status at all).</summary>
    private static (Backups Page, List<string> Errors) PageWithRoles(params AccountRole[]? roles)
    {
        // Both service arguments are given as null, so these tests depend on the calls below being
        // answered from the seeded _cachedAccountStatus.
        var accounts = new AccountStatusService(null!, null!, NullLogger<AccountStatusService>.Instance);
        // With null roles, the cache is left empty, which stands for no account status at all.
        if (roles != null)
        {
            var status = new AccountStatusResult { UserName = "u" };
            status.AccountRoles.AddRange(roles);
            Set(accounts, "_cachedAccountStatus", status);
        }
        var errors = new List<string>();
        var globalErrors = new GlobalErrorService(null!);
        globalErrors.OnErrorOccurred += (message, type) => errors.Add($"{type}: {message}");
        var page = new Backups();
        Set(page, "AccountStatusService", accounts);
        Set(page, "GlobalErrorService", globalErrors);
        // A real resource-based localizer is used, so the message asserted below is the text from
        // the resources.
        Set(page, "Localizer", new StringLocalizer<SharedResources>(new ResourceManagerStringLocalizerFactory(
            Options.Create(new LocalizationOptions()), NullLoggerFactory.Instance)));
        return (page, errors);
    }

    [Theory]
    [InlineData("   ", false)]
    [InlineData("/c/Photos", true)]
    public void Wizard_step_one_needs_a_source(string source, bool valid)
    {
        // Passing the null literal to the params parameter gives a null array rather than an array
        // holding null.
        var (page, _) = PageWithRoles(null);
        Set(page, "newBackupSourcePath", source);
        Assert.Equal(valid, Call<bool>(page, "IsCurrentWizardStepValid"));
        if (!valid)
        {
            Call<object?>(page, "WizardNextStep");
            // The refused Next leaves the wizard on step 1.
            Assert.Equal(1, typeof(Backups).GetField("wizardCurrentStep", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(page));
        }
    }

    [Fact]
    public async Task Add_is_allowed_without_an_account_status_or_without_a_max_backups_role()
    {
        // The feature is allowed in three cases: with no status, with roles but none named
        // max_backups, and with max_backups set to 3.
        Assert.True(await Call<Task<bool>>(PageWithRoles(null).Page, "IsFeatureEnabledAsync", "max_backups"));
        Assert.True(await Call<Task<bool>>(PageWithRoles(new AccountRole { RoleName = "max_cloud_apis", Value = 0 }).Page,
            "IsFeatureEnabledAsync", "max_backups"));
        Assert.True(await Call<Task<bool>>(PageWithRoles(new AccountRole { RoleName = "max_backups", Value = 3 }).Page,
            "IsFeatureEnabledAsync", "max_backups"));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(null)]
    public async Task Add_is_refused_with_the_upgrade_message_when_max_backups_is_zero_or_has_no_value(int? value)
    {
        var role = new AccountRole { RoleName = "max_backups" };
        // In the null case, Value is left unset on the role.
        if (value is { } v) role.Value = v;
        var (page, errors) = PageWithRoles(role);
        await Call<Task>(page, "ShowAddBackupWizard");
        // Exactly one error is raised. Its type and text show that the gate refused the add with
        // the upgrade message.
        Assert.Equal("PermissionDenied: Your current plan does not allow this operation. Please upgrade your plan to continue."
            + " Click 'Upgrade Plan' to go to the Membership page.", Assert.Single(errors));
        // The wizard flag stays false, so the refused check never opens the wizard.
        Assert.False((bool)typeof(Backups).GetField("showAddBackupWizard", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(page)!);
    }
}
