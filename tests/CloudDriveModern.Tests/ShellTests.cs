/*
 * Drives the web client in a browser through Playwright to check sign-in validation, the lockout
 * after repeated failures, registration with a password reset, both sign-out choices, sidebar
 * navigation, saved language and theme, and the dashboard's storage count. Every test shares one
 * AppFixture through the "app" collection. That fixture opens pages, signs in, registers users,
 * and exposes the server log and data directory. Tests that sign out end by signing in again. The
 * test that opens an extra sign-in page closes its browser context afterwards.
 */
using System.Text.RegularExpressions;
using Microsoft.Playwright;
using static Microsoft.Playwright.Assertions;

namespace CloudDriveModern.Tests;

/// <summary>The start, sign-in, shell and dashboard jobs, through the UI against the stand-in.</summary>
[Collection("app")]
public class ShellTests(AppFixture app)
{
    [Fact]
    public async Task Start_shows_the_login_form()
    {
        var page = await app.OpenAsync();
        await Expect(page.Locator("#username")).ToBeVisibleAsync();
        await Expect(page.Locator("#password")).ToBeVisibleAsync();
    }

    [Fact]
    public async Task Sign_in_refuses_blank_and_wrong_password_and_remember_me_survives_a_reload()
    {
        var page = await app.OpenAsync();
        // A username made only of spaces counts as blank, so the message naming both fields
        // appears even though the password is filled in.
        await page.FillAsync("#username", "   ");
        await page.FillAsync("#password", AppFixture.Password);
        await page.ClickAsync("form button[type=submit]");
        await Expect(page.Locator(".alert-danger")).ToContainTextAsync("username and password");

        await page.FillAsync("#username", AppFixture.User);
        await page.FillAsync("#password", "wrong");
        await page.ClickAsync("form button[type=submit]");
        await Expect(page.Locator(".alert-danger")).ToContainTextAsync("Invalid username or password");

        await page.FillAsync("#password", AppFixture.Password);
        await page.ClickAsync("form button[type=submit]");
        await Expect(page.Locator(".user-avatar")).ToBeVisibleAsync();
        await page.ReloadAsync();
        await Expect(page.Locator(".user-avatar")).ToBeVisibleAsync();
        // No #username field after the reload shows that the remembered session was restored
        // instead of the form being shown again.
        await Expect(page.Locator("#username")).ToHaveCountAsync(0);
    }

    [Fact]
    public async Task Ten_wrong_passwords_refuse_the_next_sign_in_also_after_a_reload()
    {
        var page = await app.OpenAsync();
        await page.FillAsync("#username", AppFixture.User);
        for (var attempt = 1; attempt <= 10; attempt++)
        {
            await page.FillAsync("#password", "wrong");
            await page.ClickAsync("form button[type=submit]");
            // Waiting until localStorage's loginAttempts equals this attempt's number keeps each
            // click from racing the previous one. After the loop the stored count reads '10'.
            await page.WaitForFunctionAsync($"localStorage.getItem('loginAttempts') === '{attempt}'");
        }

        // The reload drops in-page state, so the refusal below can only come from what was kept in
        // the browser's storage. The correct password is refused too.
        await page.ReloadAsync();
        await page.FillAsync("#username", AppFixture.User);
        await page.FillAsync("#password", AppFixture.Password);
        await page.ClickAsync("form button[type=submit]");
        await Expect(page.Locator(".alert-danger")).ToContainTextAsync("Too many login attempts");
        await Expect(page.Locator("#username")).ToBeVisibleAsync();
    }

    [Fact]
    public async Task Register_then_sign_in_and_reset_a_forgotten_password()
    {
        var (page, user) = await app.RegisterAsync("first-pass1");
        // A second page proves the new account can sign in. Its context is closed, and the
        // original page goes on to the reset flow.
        await (await app.SignInAsync(user, "first-pass1")).Context.CloseAsync();

        await page.ReloadAsync();
        await page.GetByText("Forgot password?").ClickAsync();
        await page.FillAsync("#resetEmail", user);
        await page.ClickAsync("form button[type=submit]");
        await page.Locator("#resetCode").WaitForAsync();
        // The reset code is taken from the server's captured output. The pattern picks the digits
        // on the line naming this user, so codes logged for other users are not matched.
        var code = Regex.Match(string.Join("\n", app.ServerLog.ToArray()), $@"Reset code for {Regex.Escape(user)}: (\d+)").Groups[1].Value;
        await page.FillAsync("#resetCode", code);
        await page.FillAsync("#newPassword", "second-pass2");
        await page.FillAsync("#confirmNewPassword", "second-pass2");
        await page.ClickAsync("form button[type=submit]");
        // After a successful reset the form returns to sign-in with the reset user's name already
        // filled in.
        await Expect(page.Locator("#username")).ToHaveValueAsync(user);
        await app.SignInAsync(user, "second-pass2");
    }

    [Theory]
    [InlineData("Log out of the web client only", false)]
    [InlineData("Log out completely", true)]
    public async Task Sign_out_returns_to_the_login_form(string choice, bool serverSignedOut)
    {
        var page = await app.SignOutAsync(choice);
        await page.ReloadAsync();
        await Expect(page.Locator("#username")).ToBeVisibleAsync();
        // While the server itself stays signed in, the form only asks for a token and offers no Register.
        await Expect(page.GetByText("Create a new account")).ToHaveCountAsync(serverSignedOut ? 1 : 0);
        // The subtitle tells the two cases apart: "Please log in" after a full sign-out, and
        // "Welcome back" when only the web client signed out.
        await Expect(page.Locator(".login-subtitle")).ToContainTextAsync(serverSignedOut ? "Please log in" : "Welcome back");
        await app.SignInAsync();
    }

    [Fact]
    public async Task Views_switch_from_the_sidebar_back_home_and_a_direct_url()
    {
        var page = await app.SignInAsync();
        await page.ClickAsync("nav >> text=Online devices");
        await Expect(page).ToHaveURLAsync(new Regex("page=devices"));
        await page.ClickAsync(".go-back-btn");
        // The dashboard may show either page=dashboard or a bare root path, so both URL forms are
        // accepted.
        await Expect(page).ToHaveURLAsync(new Regex("page=dashboard|/$"));
        await page.ClickAsync("nav >> text=API tokens");
        await Expect(page).ToHaveURLAsync(new Regex("page=api-tokens"));
        await page.ClickAsync(".go-back-btn");
        await Expect(page).ToHaveURLAsync(new Regex("page=dashboard|/$"));
        await page.ClickAsync("nav >> text=Mounts");
        // Mounts is left through the home button rather than the back button, and success is
        // checked by the welcome text instead of the URL.
        await page.ClickAsync(".home-btn");
        await Expect(page.GetByText("Welcome to CloudDrive")).ToBeVisibleAsync();

        // Opening the query URL directly, with no sidebar click, must still select the settings
        // view.
        await page.GotoAsync("/?page=settings");
        await Expect(page.Locator("#settings-tab-system")).ToBeVisibleAsync();
    }

    [Fact]
    public async Task Language_and_theme_choices_survive_a_reload()
    {
        var page = await app.SignInAsync();
        await page.ClickAsync(".language-btn");
        await page.ClickAsync(".language-switcher .dropdown-menu >> text=中文");
        await Expect(page.GetByText("欢迎使用 CloudDrive")).ToBeVisibleAsync();
        await page.ClickAsync(".theme-btn");
        await page.ClickAsync(".theme-selector .dropdown-menu >> text=深色");
        await Expect(page.Locator("html")).ToHaveAttributeAsync("data-theme", "dark");

        // Both choices must come back after the reload, so they have to be stored outside the
        // page's memory.
        await page.ReloadAsync();
        await Expect(page.GetByText("欢迎使用 CloudDrive")).ToBeVisibleAsync();
        await Expect(page.Locator("html")).ToHaveAttributeAsync("data-theme", "dark");
    }

    [Fact]
    public async Task Dashboard_shows_the_stand_ins_counts()
    {
        Directory.CreateDirectory(Path.Combine(app.DataRoot, "dashcloud"));
        var page = await app.SignInAsync();
        // The expected number is the count of subdirectories under DataRoot, including the one
        // just created. If dashcloud is the only one, the card must contain "1".
        var storages = Directory.GetDirectories(app.DataRoot).Length.ToString();
        await Expect(page.Locator(".function-card").Filter(new() { HasText = "Connected storages" }))
            .ToContainTextAsync(storages);
    }
}
