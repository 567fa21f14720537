using System.Buffers.Binary;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using CloudDriveModern.Pages;
using CloudDriveSrv.Protos;
using Google.Protobuf.WellKnownTypes;
using Microsoft.Playwright;
using static Microsoft.Playwright.Assertions;

namespace CloudDriveModern.Tests;

/// <summary>The account (Profile) and membership jobs through the UI, and the membership page's own checks.</summary>
[Collection("app")]
public class AccountMembershipTests(AppFixture app)
{
    [Fact]
    public async Task Password_change_refuses_a_wrong_old_password_and_the_new_one_signs_in()
    {
        var (page, user) = await NewAccountAsync("old-pass1");
        await OpenProfileAsync(page);
        await page.FillAsync("#profileOldPassword", "not-my-pass");
        await page.FillAsync("#profileNewPassword", "new-pass2");
        await page.FillAsync("#profileConfirmPassword", "new-pass2");
        await page.ClickAsync("#profile-password button[type=submit]");
        await Expect(page.Locator("#profile-password .alert-danger")).ToContainTextAsync("old password is wrong");

        // Only the old-password field is refilled, because the new and confirm fields still hold
        // "new-pass2" from the refused attempt.
        await page.FillAsync("#profileOldPassword", "old-pass1");
        await page.ClickAsync("#profile-password button[type=submit]");
        await Expect(page.Locator("#profile-password .alert-success")).ToHaveTextAsync("Password changed");
        // SignInAsync waits for the signed-in shell, so this call only completes if the new
        // password is accepted.
        await app.SignInAsync(user, "new-pass2");
    }

    [Fact]
    public async Task Two_factor_asks_for_a_code_at_sign_in_takes_a_recovery_code_once_and_turns_off()
    {
        var (page, user) = await NewAccountAsync("twofa-pass1");
        await OpenProfileAsync(page);
        await page.FillAsync("#profile2faPassword", "twofa-pass1");
        // The same submit button serves each step of the two-factor form: first with the password
        // to get a secret, then with a code to turn the feature on, and later with a code to turn
        // it off.
        await page.ClickAsync("#profile-2fa button[type=submit]");
        var secret = await page.Locator(".profile-2fa-secret").InnerTextAsync();
        await page.FillAsync("#profile2faEnableCode", Totp(secret));
        await page.ClickAsync("#profile-2fa button[type=submit]");
        await Expect(page.Locator(".profile-2fa-status")).ToHaveTextAsync("Two-factor authentication is on");
        var recovery = await page.Locator(".profile-recovery-codes code").First.InnerTextAsync();

        // SignInWithCodeAsync opens a new browser context each time, so these sign-ins leave
        // `page` signed in for the later turn-off step. The TOTP code passes, the recovery code
        // passes once, and the same recovery code is then refused.
        await Expect((await SignInWithCodeAsync(user, "twofa-pass1", Totp(secret))).Locator(".user-avatar")).ToBeVisibleAsync();
        await Expect((await SignInWithCodeAsync(user, "twofa-pass1", recovery)).Locator(".user-avatar")).ToBeVisibleAsync();
        var again = await SignInWithCodeAsync(user, "twofa-pass1", recovery);
        await Expect(again.Locator(".alert-danger")).ToContainTextAsync("Invalid 2FA code");

        await page.FillAsync("#profile2faCode", Totp(secret));
        await page.ClickAsync("#profile-2fa button[type=submit]");
        await Expect(page.Locator(".profile-2fa-status")).ToHaveTextAsync("Two-factor authentication is off");
        // With two-factor off, a plain sign-in with no code reaches the shell.
        await app.SignInAsync(user, "twofa-pass1");
    }

    [Fact]
    public async Task Email_changes_with_the_code_from_the_servers_log()
    {
        var (page, user) = await NewAccountAsync("mail-pass1");
        // The "N" format gives 32 hex digits with no hyphens, so each run moves the account to an
        // address no other account holds.
        var email = $"moved{Guid.NewGuid():N}@example.com";
        await OpenProfileAsync(page);
        await page.FillAsync("#profileNewEmail", email);
        await page.FillAsync("#profileEmailPassword", "mail-pass1");
        await page.ClickAsync(".profile-send-email-code");
        await Expect(page.Locator("#profile-email .alert-success")).ToContainTextAsync("verification code was sent");

        // The server prints the code to its output. ToArray takes a snapshot of the collected
        // lines before they are joined, and both addresses are escaped because their dots would
        // otherwise match any character. Group 1 captures the digits.
        var code = Regex.Match(string.Join("\n", app.ServerLog.ToArray()),
            $@"E-mail change code for {Regex.Escape(user)} \(to {Regex.Escape(email)}\): (\d+)").Groups[1].Value;
        await page.FillAsync("#profileEmailCode", code);
        await page.ClickAsync("#profile-email button[type=submit]");
        await Expect(page.Locator("#profile-email .alert-success")).ToHaveTextAsync("E-mail address changed");
        Assert.Contains(app.ServerLog.ToArray(), line => line.Contains($"E-mail of {user} changed to {email}"));
    }

    [Fact]
    public async Task Membership_shows_no_plan_refuses_codes_and_transfers_and_stays_unpaid_after_joining()
    {
        // This test uses the shared admin account, which is expected to hold no plan at this point
        // (zero plan badges).
        var page = await app.SignInAsync();
        await page.ClickAsync("nav >> text=Membership");
        await Expect(page.Locator(".user-name")).ToHaveTextAsync(AppFixture.User);
        await Expect(page.GetByText("All features for a month")).ToBeVisibleAsync();
        await Expect(page.Locator(".plan-badges .modern-badge")).ToHaveCountAsync(0);

        await page.FillAsync("input[placeholder='Enter activation code']", "NOT-A-CODE");
        await page.ClickAsync("button:has-text('Check code')");
        await Expect(page.Locator(".activation-alert")).ToContainTextAsync("Invalid activation code");
        await page.ClickAsync(".error-modal .error-footer .btn-secondary");

        await page.ClickAsync("button[title='Transfer balance']");
        await page.FillAsync("#transferToUserName", AppFixture.User);
        await page.FillAsync("#transferAmount", "5");
        await page.FillAsync("#transferPassword", AppFixture.Password);
        // With all three fields filled in, the submit button still stays disabled. The exact rules
        // behind the button are checked case by case in the theory further down.
        await Expect(page.Locator(".transfer-balance-modal .modal-footer .btn-primary")).ToBeDisabledAsync();
        await page.ClickAsync(".transfer-balance-modal button:has-text('Cancel')");

        // The copy button needs clipboard write permission, and the page function below needs read
        // permission for navigator.clipboard.readText.
        await page.Context.GrantPermissionsAsync(["clipboard-read", "clipboard-write"]);
        await page.ClickAsync("button[title='Get referral code']");
        var code = await page.Locator(".referral-code-display input").InputValueAsync();
        Assert.NotEmpty(code);
        await page.ClickAsync(".referral-modal .copy-button");
        // Polls in the page until the clipboard text equals the shown code, which is passed in as
        // the function's argument.
        await page.WaitForFunctionAsync("async code => await navigator.clipboard.readText() === code", code);
        await page.ClickAsync(".modal-footer button:has-text('Close')");

        await page.ClickAsync("button:has-text('Join plan')");
        await page.FillAsync("input[placeholder='Enter coupon code']", "NOT-A-COUPON");
        await page.ClickAsync("button:has-text('Apply')");
        await Expect(page.Locator(".alert-error")).ToHaveTextAsync("Invalid or expired coupon code");
        await page.FillAsync("input[placeholder='Enter coupon code']", "");
        await page.ClickAsync("button:has-text('Proceed to payment')");
        // The route is registered on the context before the click so that the popup opened by the
        // click is caught too. Its request to the .invalid host, which never resolves, is answered
        // with a fixed body.
        await page.Context.RouteAsync("https://payment.invalid/**", route => route.FulfillAsync(new() { Body = "checkout" }));
        var payment = await page.Context.RunAndWaitForPageAsync(() => page.GetByText("Pay with Alipay").ClickAsync());
        // The checkout URL carries the user, the plan id and the payment method. Only the prefix
        // is compared, so whatever follows the last slash is not checked.
        Assert.StartsWith("https://payment.invalid/checkout/" + AppFixture.User + "/premium-month/alipay/", payment.Url);
        await payment.CloseAsync();
        await page.ClickAsync("button:has-text('I have completed the payment')");
        await Expect(page.GetByText("Available plans")).ToBeVisibleAsync();
        await Expect(page.Locator(".plan-badges .modern-badge")).ToHaveCountAsync(0);
    }

    /// <summary>
    /// The cases run against a balance of 10. An amount of 5 passes, and 10 passes too because the
    /// balance itself is allowed. An amount of 10.5 exceeds the balance and fails. Zero fails,
    /// "five" cannot be read as a number, and a blank recipient fails even with a valid amount.
    /// </summary>
    [Theory]
    [InlineData("bob", "5", "pw", 10, true)]
    [InlineData("bob", "10", "pw", 10, true)]
    [InlineData("bob", "10.5", "pw", 10, false)]
    [InlineData("bob", "0", "pw", 10, false)]
    [InlineData("bob", "five", "pw", 10, false)]
    [InlineData(" ", "5", "pw", 10, false)]
    public void Transfer_needs_a_recipient_a_password_and_an_amount_above_zero_within_the_balance(
        string to, string amount, string password, double balance, bool valid)
    {
        // The page is constructed directly, with no rendering and no injected services. Only the
        // status and the three form fields the rule reads are set.
        var page = MembershipWith(new AccountStatusResult { AccountBalance = balance });
        Set(page, "transferToUserName", to);
        Set(page, "transferAmount", amount);
        Set(page, "transferPassword", password);
        Assert.Equal(valid, Call<bool>(page, "IsTransferFormValid"));
    }

    [Fact]
    public void Plans_without_an_end_are_lifetime_and_ended_plans_are_not_shown()
    {
        var lifetime = new AccountPlan { Description = "Lifetime" };
        var ended = new AccountPlan { Description = "Ended", EndTime = Timestamp.FromDateTime(DateTime.UtcNow.AddDays(-1)) };
        var running = new AccountPlan { Description = "Running", EndTime = Timestamp.FromDateTime(DateTime.UtcNow.AddDays(30)) };
        var page = MembershipWith(new AccountStatusResult { AccountPlan = ended, SecondPlan = running });
        // The ended plan (one day in the past) is dropped, leaving only the running one.
        Assert.Equal(["Running"], Call<List<AccountPlan>>(page, "GetValidPlans").Select(p => p.Description));

        page = MembershipWith(new AccountStatusResult { AccountPlan = lifetime, SecondPlan = running });
        // A plan without an EndTime counts as lifetime and is kept alongside the running plan.
        // Since neither plan ends within a week, HasExpiringPlan is false.
        Assert.Equal(["Lifetime", "Running"], Call<List<AccountPlan>>(page, "GetValidPlans").Select(p => p.Description));
        Assert.False(Call<bool>(page, "HasExpiringPlan"));
    }

    /// <summary>
    /// A plan ending in 3 days is expiring and gets "warning". One ending in 10 days gets neither.
    /// One that ended 2 days ago is not counted as expiring, yet its expiration class is still
    /// "warning".
    /// </summary>
    [Theory]
    [InlineData(3, true, "warning")]
    [InlineData(10, false, "")]
    [InlineData(-2, false, "warning")]
    public void Plans_ending_within_a_week_warn(int days, bool expiring, string expiryClass)
    {
        var end = Timestamp.FromDateTime(DateTime.UtcNow.AddDays(days));
        var page = MembershipWith(new AccountStatusResult { AccountPlan = new AccountPlan { EndTime = end } });
        Assert.Equal(expiring, Call<bool>(page, "IsPlanExpiring", end));
        Assert.Equal(expiring, Call<bool>(page, "HasExpiringPlan"));
        Assert.Equal(expiryClass, Call<string>(page, "GetExpirationClass", end));
    }

    /// <summary>Registers a new account and signs it in.</summary>
    private async Task<(IPage Page, string User)> NewAccountAsync(string password)
    {
        var (page, user) = await app.RegisterAsync(password);
        // RegisterAsync leaves its page on the login form after a sign-out. Closing that context
        // and signing in anew gives the test a context that holds only this account.
        await page.Context.CloseAsync();
        return (await app.SignInAsync(user, password), user);
    }

    private static async Task OpenProfileAsync(IPage page)
    {
        await page.ClickAsync(".user-avatar");
        await page.ClickAsync(".dropdown-menu >> text=Profile");
        // Waiting for the two-factor section keeps the following fills from running before the
        // profile view has rendered.
        await page.Locator("#profile-2fa").WaitForAsync();
    }

    /// <summary>Signs in through the login form, giving the code once the form asks for it.</summary>
    private async Task<IPage> SignInWithCodeAsync(string user, string password, string code)
    {
        var page = await app.OpenAsync();
        await page.FillAsync("#username", user);
        await page.FillAsync("#password", password);
        await page.ClickAsync("form button[type=submit]");
        // The code field only appears after the first submit, and FillAsync waits for it to show
        // up.
        await page.FillAsync("#totpCode", code);
        await page.ClickAsync("form button[type=submit]");
        return page;
    }

    /// <summary>The current RFC 6238 code of a base32 secret (HMAC-SHA1, 30 s, 6 digits).</summary>
    private static string Totp(string secret)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        // Base32 decoding: the '=' padding and surrounding whitespace are dropped, and each
        // character becomes its 5-bit index in the alphabet, written in binary. For example, 'C'
        // has index 2 and becomes "00010".
        var bits = string.Concat(secret.Trim().TrimEnd('=').Select(c => Convert.ToString(alphabet.IndexOf(char.ToUpperInvariant(c)), 2).PadLeft(5, '0')));
        // The bit string is cut into whole bytes, and any leftover bits under 8 are dropped. For
        // example, a 16-character secret gives 80 bits, which makes a 10-byte key.
        var key = Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
        var counter = new byte[8];
        // The counter is the number of whole 30-second steps since the Unix epoch, written as 8
        // big-endian bytes. For example, 95 seconds gives step 3.
        BinaryPrimitives.WriteInt64BigEndian(counter, DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        var hash = HMACSHA1.HashData(key, counter);
        // Dynamic truncation: the low 4 bits of the last hash byte pick an offset from 0 to 15.
        // Four bytes are read there, the top bit is cleared, and the result is taken modulo one
        // million.
        var number = (BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(hash[^1] & 0x0f)) & 0x7fffffff) % 1_000_000;
        // "D6" keeps leading zeros, so 4213 becomes "004213".
        return number.ToString("D6");
    }

    private static Membership MembershipWith(AccountStatusResult status)
    {
        var page = new Membership();
        Set(page, "AccountStatus", status);
        return page;
    }

    /// <summary>
    /// A private instance field is looked up by name. The null-forgiving operator means a renamed
    /// field ends in a NullReferenceException.
    /// </summary>
    private static void Set(Membership page, string field, object value) =>
        typeof(Membership).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(page, value);

    /// <summary>
    /// Invokes a private instance method by name and casts its result. An exception thrown inside
    /// the method arrives wrapped in a TargetInvocationException.
    /// </summary>
    private static T Call<T>(Membership page, string method, params object[] args) =>
        (T)typeof(Membership).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(page, args)!;
}
