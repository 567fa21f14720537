/*
 * Drives the WebDAV page and the API tokens page through Playwright as a signed-in user. The tests
 * check that settings, users and tokens appear in the UI, survive reloads and can be removed, and
 * that the forms refuse bad input. The tests share one app, so names get a random suffix from
 * Unique. OpenWebDavAsync first brings the server to the wanted state, and UserCard finds a user's
 * card by its text. Some checks read the fixture's server log or create a folder under DataRoot.
 */
using System.Text.RegularExpressions;
using Microsoft.Playwright;
using static Microsoft.Playwright.Assertions;

namespace CloudDriveModern.Tests;

/// <summary>The WebDAV settings, WebDAV users and API token jobs, through the UI against the stand-in.</summary>
[Collection("app")]
public class WebDavTokensTests(AppFixture app)
{
    /// <summary>
    /// Appends the first eight hex digits of a new Guid, e.g. "dav_" becomes "dav_3f9a0c1e".
    /// </summary>
    private static string Unique(string name) => name + Guid.NewGuid().ToString("N")[..8];

    /// <summary>Opens the WebDAV page and switches the server on or off if it is not so already.</summary>
    private static async Task OpenWebDavAsync(IPage page, bool serverOn)
    {
        await page.ClickAsync("nav >> text=WebDAV server");
        var status = page.Locator(".webdav-status-card .status-indicator");
        await Expect(status).ToBeVisibleAsync();
        // The toggle is clicked only when the class disagrees with the wanted state, so calling
        // this twice with the same state changes nothing. If the element has no class attribute,
        // nothing is clicked.
        if (await status.GetAttributeAsync("class") is { } css && css.Contains("enabled") != serverOn)
            await page.ClickAsync(".status-actions .btn");
        // Waits for the class to reflect the wanted state, so the caller continues only once the
        // switch has taken effect.
        await Expect(status).ToHaveClassAsync(new Regex(serverOn ? @"\benabled" : "disabled"));
    }

    /// <summary>
    /// Filtering by text matches any card that contains the name, which is why the names carry a
    /// unique suffix.
    /// </summary>
    private static ILocator UserCard(IPage page, string name) => page.Locator(".user-card").Filter(new() { HasText = name });

    [Fact]
    public async Task WebDav_server_built_in_account_and_anonymous_access_survive_a_reload()
    {
        var page = await app.SignInAsync();
        await OpenWebDavAsync(page, serverOn: true);
        // The built-in account and anonymous access cards are told apart only by their position.
        var account = page.Locator(".config-card").Nth(0);
        var anonymous = page.Locator(".config-card").Nth(1);
        await account.Locator(".form-control").FillAsync("/shared");
        // Tab moves focus out of the field so that the typed root is saved, as with the other text
        // fields here.
        await account.Locator(".form-control").PressAsync("Tab");
        await account.Locator(".checkbox-label input").CheckAsync();
        await anonymous.Locator(".switch input").CheckAsync();
        await anonymous.Locator(".form-control").FillAsync("/public");
        await anonymous.Locator(".form-control").PressAsync("Tab");
        await Expect(page.Locator(".server-url")).ToContainTextAsync("/dav");

        // The reload proves each value was stored, not just shown.
        await page.ReloadAsync();
        await Expect(page.Locator(".webdav-status-card .status-indicator")).ToHaveClassAsync(new Regex(@"\benabled"));
        await Expect(account.Locator(".form-control")).ToHaveValueAsync("/shared");
        await Expect(account.Locator(".checkbox-label input")).ToBeCheckedAsync();
        await Expect(anonymous.Locator(".switch input")).ToBeCheckedAsync();
        await Expect(anonymous.Locator(".form-control")).ToHaveValueAsync("/public");

        // Switching the server off and reloading checks that the off state is stored as well.
        await OpenWebDavAsync(page, serverOn: false);
        await page.ReloadAsync();
        await Expect(page.Locator(".webdav-status-card .status-indicator")).ToHaveClassAsync(new Regex("disabled"));
    }

    [Fact]
    public async Task Add_edit_disable_and_delete_a_WebDav_user()
    {
        var name = Unique("dav_");
        var page = await app.SignInAsync();
        await OpenWebDavAsync(page, serverOn: true);
        await page.ClickAsync(".users-header .btn-primary");
        var form = page.Locator(".webdav-user-modal");
        await form.Locator("input[type=text]").First.FillAsync(name);
        await form.Locator("input[type=password]").FillAsync("dav-pass1");
        await form.Locator(".modal-footer .btn-primary").ClickAsync();
        // A new user defaults to read/write access.
        await Expect(UserCard(page, name)).ToContainTextAsync("Read/write");

        await UserCard(page, name).Locator("[title='Edit user']").ClickAsync();
        // The first checkbox in the edit form makes the user read-only.
        await form.Locator(".checkbox-label input").First.CheckAsync();
        await form.Locator(".modal-footer .btn-primary").ClickAsync();
        await Expect(UserCard(page, name)).ToContainTextAsync("Read-only");
        await UserCard(page, name).Locator("[title='Disable']").ClickAsync();
        await Expect(UserCard(page, name).Locator(".user-status")).ToHaveClassAsync(new Regex("disabled"));

        await page.ReloadAsync();
        await Expect(UserCard(page, name)).ToContainTextAsync("Read-only");
        await Expect(UserCard(page, name).Locator(".user-status")).ToHaveClassAsync(new Regex("disabled"));
        await UserCard(page, name).Locator("[title='Delete user']").ClickAsync();
        await page.ClickAsync(".confirmation-modal .btn-danger");
        await Expect(UserCard(page, name)).ToHaveCountAsync(0);
        // The server log must record the removal of this user.
        Assert.Contains(app.ServerLog.ToArray(), l => l.Contains($"WebDAV user {name} removed"));
    }

    [Fact]
    public async Task Create_edit_and_delete_an_API_token()
    {
        var name = Unique("token-");
        // The folder is made on disk so that the folder selector can offer it as the token's root.
        Directory.CreateDirectory(Path.Combine(app.DataRoot, "tokencloud"));
        var page = await app.SignInAsync();
        await page.ClickAsync("nav >> text=API tokens");
        await page.ClickAsync(".api-tokens-header-actions .btn-primary");
        var form = page.Locator(".create-token-modal");
        await form.Locator("input.form-control").First.FillAsync(name);
        await form.Locator(".btn-inside-input").ClickAsync();
        await page.Locator(".folder-selector-modal").GetByText("tokencloud", new() { Exact = true }).ClickAsync();
        await page.ClickAsync(".folder-selector-modal >> button:has-text('Confirm')");
        await Expect(form.Locator(".form-control-with-button")).ToHaveValueAsync("/tokencloud");
        // Unchecking never-expire shows the amount and unit inputs, which are then set to 2 Days.
        await form.Locator(".never-expire input").UncheckAsync();
        await form.Locator(".expires-value-input").FillAsync("2");
        await form.Locator(".expires-unit-select").SelectOptionAsync(new SelectOptionValue { Label = "Days" });
        // Adding Create folders turns the token's label to Read/write on its card.
        await form.Locator(".permission-item").Filter(new() { HasText = "Create folders" }).ClickAsync();
        await form.Locator(".modal-footer .btn-primary").ClickAsync();

        var card = page.Locator(".token-card").Filter(new() { HasText = name });
        await Expect(card).ToContainTextAsync("/tokencloud");
        await Expect(card).ToContainTextAsync("Read/write");
        await Expect(card.Locator(".expiry-time")).ToHaveTextAsync("2 Days");
        // The token must be shown as at least 16 lowercase hex digits.
        await Expect(card.Locator(".token-text")).ToHaveTextAsync(new Regex("^[0-9a-f]{16,}$"));

        await card.Locator("[title='Edit token']").ClickAsync();
        var edit = page.Locator(".edit-token-modal");
        await edit.Locator(".permission-item").Filter(new() { HasText = "Delete files" }).First.ClickAsync();
        await edit.Locator(".never-expire input").CheckAsync();
        await edit.Locator(".modal-footer .btn-primary").ClickAsync();
        // Waits for the modal to close, so the save is done before the reload.
        await Expect(edit).ToHaveCountAsync(0);
        await page.ReloadAsync();
        // The card locator is evaluated again after the reload, so it finds the reloaded card.
        await card.Locator("[title='Edit token']").ClickAsync();
        await Expect(edit.Locator(".permission-item").Filter(new() { HasText = "Delete files" }).First.Locator("input")).ToBeCheckedAsync();
        await Expect(edit.Locator(".never-expire input")).ToBeCheckedAsync();
        await edit.Locator(".modal-footer .btn-secondary").ClickAsync();

        await card.Locator("[title='Delete token']").ClickAsync();
        await page.ClickAsync(".confirmation-modal .btn-danger");
        await Expect(card).ToHaveCountAsync(0);
        await page.ReloadAsync();
        // Waiting for the header first means the zero count below checks a page that has rendered.
        await Expect(page.Locator(".tokens-header")).ToBeVisibleAsync();
        await Expect(card).ToHaveCountAsync(0);
    }

    [Fact]
    public async Task WebDav_user_form_refuses_bad_names_a_relative_root_a_missing_password_and_a_taken_name()
    {
        var name = Unique("taken_");
        var page = await app.SignInAsync();
        await OpenWebDavAsync(page, serverOn: true);
        await page.ClickAsync(".users-header .btn-primary");
        var form = page.Locator(".webdav-user-modal");
        var username = form.Locator("input[type=text]").First;
        var password = form.Locator("input[type=password]");
        var root = form.Locator("input[type=text]").Nth(1);
        var add = form.Locator(".modal-footer .btn-primary");

        await username.FillAsync("bad name");
        await password.FillAsync("dav-pass1");
        await add.ClickAsync();
        // A name with a space is refused with this message once Add is clicked.
        await Expect(form.Locator(".invalid-feedback")).ToHaveTextAsync("Username may only contain letters, numbers and underscores");
        await username.FillAsync("ab");
        // A two-letter name keeps Add disabled.
        await Expect(add).ToBeDisabledAsync();
        await username.FillAsync(name);
        await root.FillAsync("shared");
        // A root without a leading "/" keeps Add disabled.
        await Expect(add).ToBeDisabledAsync();
        await root.FillAsync("/");
        await password.FillAsync("");
        // An empty password keeps Add disabled.
        await Expect(add).ToBeDisabledAsync();
        await password.FillAsync("dav-pass1");
        await add.ClickAsync();
        await Expect(UserCard(page, name)).ToHaveCountAsync(1);

        await page.ClickAsync(".users-header .btn-primary");
        await username.FillAsync(name);
        await password.FillAsync("dav-pass2");
        await add.ClickAsync();
        // A second user with a taken name is refused with "already exists", and only one card
        // remains.
        await Expect(form.Locator(".alert-danger")).ToContainTextAsync("already exists");
        await Expect(UserCard(page, name)).ToHaveCountAsync(1);
    }

    [Fact]
    public async Task Token_form_needs_a_name_and_a_group_toggle_grants_all_then_clears_all()
    {
        var page = await app.SignInAsync();
        await page.ClickAsync("nav >> text=API tokens");
        await page.ClickAsync(".api-tokens-header-actions .btn-primary");
        var form = page.Locator(".create-token-modal");
        var create = form.Locator(".modal-footer .btn-primary");
        await Expect(create).ToBeDisabledAsync();
        await form.Locator("input.form-control").First.FillAsync("   ");
        // A name made only of spaces keeps Create disabled, just like an empty one.
        await Expect(create).ToBeDisabledAsync();
        await form.Locator("input.form-control").First.FillAsync("named");
        await Expect(create).ToBeEnabledAsync();

        var files = form.Locator(".permission-group").First;
        var toggle = files.Locator(".tri-state-toggle");
        // The first permission group starts partly selected. Its toggle moves to all, then to
        // none, and the item checkboxes follow each time.
        await Expect(toggle).ToHaveClassAsync(new Regex(@"\bsome\b"));
        await toggle.ClickAsync();
        await Expect(toggle).ToHaveClassAsync(new Regex(@"\ball\b"));
        await Expect(files.Locator(".permission-item input:not(:checked)")).ToHaveCountAsync(0);
        await toggle.ClickAsync();
        await Expect(toggle).ToHaveClassAsync(new Regex(@"\bnone\b"));
        await Expect(files.Locator(".permission-item input:checked")).ToHaveCountAsync(0);
    }
}
