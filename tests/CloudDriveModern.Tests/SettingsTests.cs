/*
 * Drives the Settings tabs through a signed-in page and checks each saved value twice: after a
 * reload, and in the files the server writes under StateDir. OpenSettingsAsync adds a dialog
 * handler that answers each browser confirm according to the confirm field and records the
 * dialog's message in confirmed; a test that wants a refusal replaces both fields before the click
 * that raises the dialog. Names of files and values include a fresh GUID, so tests sharing one
 * state folder do not touch each other's files. Tests under the closing divider check single rules
 * such as duplicate names, cancel, a zero cache size and a declined overwrite.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Microsoft.Playwright;
using static Microsoft.Playwright.Assertions;

namespace CloudDriveModern.Tests;

/// <summary>The settings jobs, through the UI against the stand-in, and the rules they rest on.</summary>
[Collection("app")]
public class SettingsTests(AppFixture app)
{
    /// <summary>The stand-in's StateDir, next to DataRoot (as AppFixture starts it).</summary>
    private string StateDir => Path.Combine(Path.GetDirectoryName(app.DataRoot)!, "state");

    /// <summary>How browser confirms are answered; the text of the last one.</summary>
    private bool confirm = true;
    /// <summary>
    /// Completes with the first dialog that arrives after it is created. TrySetResult ignores later
    /// dialogs, so a test must swap in a new source to wait for the next one.
    /// </summary>
    private TaskCompletionSource<string> confirmed = new();

    /// <summary>Signs in, opens Settings from the sidebar and the given tab.</summary>
    private async Task<IPage> OpenSettingsAsync(string tab)
    {
        var page = await app.SignInAsync();
        // The handler lasts as long as the page and reads both fields each time a dialog opens, so
        // changing them later takes effect without adding the handler again.
        page.Dialog += async (_, dialog) =>
        {
            await (confirm ? dialog.AcceptAsync() : dialog.DismissAsync());
            confirmed.TrySetResult(dialog.Message);
        };
        await page.ClickAsync("nav button.nav-link:has-text('Settings')");
        await page.ClickAsync($"#settings-tab-{tab}");
        return page;
    }

    /// <summary>Types a value and leaves the field, as a user does, so the change is saved.</summary>
    private static async Task ChangeAsync(IPage page, string selector, string value)
    {
        await page.FillAsync(selector, value);
        await page.PressAsync(selector, "Tab");
    }

    /// <summary>
    /// Toast messages show up in this overlay, and tests match on their text.
    /// </summary>
    private static ILocator Toasts(IPage page) => page.Locator(".toast-overlay");

    [Fact]
    public async Task Upload_delay_device_name_and_log_level_survive_a_reload_and_reset_restores_defaults()
    {
        var page = await OpenSettingsAsync("system");
        // Takes the first 12 characters of "box-" plus 32 hex digits, e.g. "box-1a2b3c4d".
        var name = $"box-{Guid.NewGuid():N}"[..12];
        await ChangeAsync(page, "#upload-delay", "17");
        await ChangeAsync(page, "#device-name", name);
        await page.ClickAsync("#settings-tab-logs");
        await page.SelectOptionAsync("#file-log-level", "0");
        // The toast shows that the select saved straight away, with no Tab needed.
        await Expect(Toasts(page)).ToContainTextAsync("FileLogLevel saved successfully");

        await page.ReloadAsync();
        await Expect(page.Locator("#upload-delay")).ToHaveValueAsync("17");
        await Expect(page.Locator("#device-name")).ToHaveValueAsync(name);
        await page.ClickAsync("#settings-tab-logs");
        await Expect(page.Locator("#file-log-level")).ToHaveValueAsync("0");

        await page.ClickAsync("#settings-tab-system");
        await page.ClickAsync("#reset-settings");
        await Expect(Toasts(page)).ToContainTextAsync("Settings reset successfully");
        await page.ReloadAsync();
        // The defaults after a reset are an upload delay of 5, an empty device name and a file log
        // level of 2.
        await Expect(page.Locator("#upload-delay")).ToHaveValueAsync("5");
        await Expect(page.Locator("#device-name")).ToHaveValueAsync("");
        await page.ClickAsync("#settings-tab-logs");
        await Expect(page.Locator("#file-log-level")).ToHaveValueAsync("2");
    }

    [Fact]
    public async Task Startup_page_files_opens_my_files_at_the_bare_address()
    {
        var page = await OpenSettingsAsync("system");
        await page.SelectOptionAsync("#startup-page", "files");
        await Expect(Toasts(page)).ToContainTextAsync("Settings saved");
        await page.GotoAsync("/");
        // Once this is saved, the bare address lands on the files view at the root, page 1,
        // written in the address as path=%2F&p=1.
        await Expect(page).ToHaveURLAsync(new Regex("page=files&path=%2F&p=1$"));
        await Expect(page.Locator("#files-breadcrumb")).ToBeVisibleAsync();
    }

    [Fact]
    public async Task Update_proxy_refuses_port_zero_and_keeps_an_http_proxy()
    {
        var page = await OpenSettingsAsync("update");
        await page.ClickAsync("#toggle-update-proxy");
        await page.SelectOptionAsync("#update-proxy-type", "Http");
        // The host is only stored and validated here, never reached.
        await page.FillAsync("#update-proxy-host", "proxy.example");
        await page.FillAsync("#update-proxy-port", "0");
        await page.ClickAsync("#save-update-proxy");
        // A port of 0 is refused with the 1 to 65535 range, and nothing is saved.
        await Expect(Toasts(page)).ToContainTextAsync("Proxy port must be between 1 and 65535");

        await page.FillAsync("#update-proxy-port", "3128");
        await page.ClickAsync("#save-update-proxy");
        await Expect(Toasts(page)).ToContainTextAsync("UpdateProxy saved successfully");
        await page.ReloadAsync();
        await page.ClickAsync("#settings-tab-update");
        // The proxy fields sit behind the toggle, which must be opened again after the reload
        // before they can be read.
        await page.ClickAsync("#toggle-update-proxy");
        await Expect(page.Locator("#update-proxy-type")).ToHaveValueAsync("Http");
        await Expect(page.Locator("#update-proxy-host")).ToHaveValueAsync("proxy.example");
        await Expect(page.Locator("#update-proxy-port")).ToHaveValueAsync("3128");
    }

    [Fact]
    public async Task Disk_cache_shows_its_usage_keeps_the_eviction_strategy_and_purges()
    {
        // A fresh cache folder under StateDir, holding one 2048-byte file, gives a known usage of
        // 2.0 KB and 1 file.
        var cache = Directory.CreateDirectory(Path.Combine(StateDir, $"cache-{Guid.NewGuid():N}")).FullName;
        File.WriteAllBytes(Path.Combine(cache, "block.bin"), new byte[2048]);
        var page = await OpenSettingsAsync("diskcache");
        await ChangeAsync(page, "#disk-cache-location", cache);
        // A nonzero maximum keeps the disk cache on; a test further down shows that 0 turns it
        // off.
        await ChangeAsync(page, "#disk-cache-max-size", "100");
        // The usage is read on request, so it is refreshed after the location changes.
        await page.ClickAsync("#refresh-disk-cache-stats");
        await Expect(page.Locator("#disk-cache-usage")).ToHaveTextAsync("Used space: 2.0 KB, files: 1");

        await page.SelectOptionAsync("#eviction-strategy", "Fifo");
        await page.ReloadAsync();
        await page.ClickAsync("#settings-tab-diskcache");
        await Expect(page.Locator("#eviction-strategy")).ToHaveValueAsync("Fifo");

        await page.ClickAsync("#purge-disk-cache");
        // Purging takes a second, confirming click in the page before anything is deleted.
        await page.ClickAsync("#confirm-purge-disk-cache");
        await Expect(Toasts(page)).ToContainTextAsync("Disk cache cleared");
        await Expect(page.Locator("#disk-cache-usage")).ToHaveTextAsync("Used space: 0.0 B, files: 0");
        // The cache folder itself remains, but it holds no entries.
        Assert.Empty(Directory.GetFileSystemEntries(cache));
    }

    [Fact]
    public async Task Web_server_port_is_kept_and_a_self_signed_certificate_is_written()
    {
        var page = await OpenSettingsAsync("webserver");
        // A random port from 20000 to 29999 makes the reload check prove that a new value was
        // stored and not an older one left over.
        var port = Random.Shared.Next(20000, 30000).ToString();
        await page.FillAsync("#http-port", port);
        await page.ClickAsync("#save-web-server-config");
        await Expect(Toasts(page)).ToContainTextAsync("Web server configuration saved");

        await page.ClickAsync("#generate-cert");
        await Expect(Toasts(page)).ToContainTextAsync("Certificate generated");
        // The generated files are recorded as paths relative to StateDir, which is where they are
        // read from below.
        await Expect(page.Locator("#cert-file")).ToHaveValueAsync("certs/server.crt");
        await Expect(page.Locator("#key-file")).ToHaveValueAsync("certs/server.key");
        using var cert = X509Certificate2.CreateFromPemFile(
            Path.Combine(StateDir, "certs", "server.crt"), Path.Combine(StateDir, "certs", "server.key"));
        // Equal subject and issuer marks the certificate as self-signed, and loading it together
        // with the key file gives it its private key.
        Assert.Equal(cert.Subject, cert.Issuer);
        Assert.True(cert.HasPrivateKey);

        await page.ReloadAsync();
        await page.ClickAsync("#settings-tab-webserver");
        await Expect(page.Locator("#http-port")).ToHaveValueAsync(port);
    }

    [Fact]
    public async Task Webhook_is_added_from_the_template_edited_and_removed()
    {
        var page = await OpenSettingsAsync("webhooks");
        var name = $"hook-{Guid.NewGuid():N}.toml";
        var file = Path.Combine(StateDir, "webhooks", name);
        await page.ClickAsync("#add-webhook");
        // A new webhook starts from a template whose content has a [hook] section.
        await Expect(page.Locator("#webhook-content")).ToHaveValueAsync(new Regex(@"\[hook\]"));
        await page.ClickAsync("#save-webhook");
        // Saving without a file name is refused with a toast.
        await Expect(Toasts(page)).ToContainTextAsync("Webhook file name is required");

        await page.FillAsync("#webhook-file-name", name);
        await page.ClickAsync("#save-webhook");
        // The item is found by its data-name attribute, so the GUID name picks out only this
        // test's hook.
        var item = page.Locator($".webhook-item[data-name='{name}']");
        await Expect(item).ToBeVisibleAsync();
        Assert.Contains("[hook]", File.ReadAllText(file));

        await item.Locator(".edit-webhook").ClickAsync();
        await page.FillAsync("#webhook-content", "edited = true");
        await page.ClickAsync("#save-webhook");
        // Waiting for the form to close makes sure the save is done before the file is read.
        await Expect(page.Locator("#webhook-form")).ToHaveCountAsync(0);
        Assert.Equal("edited = true", File.ReadAllText(file));

        await item.Locator(".remove-webhook").ClickAsync();
        await Expect(item).ToHaveCountAsync(0);
        // Removing the hook deletes its file from StateDir/webhooks.
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task Log_files_are_listed_the_speed_test_measures_and_the_api_keys_tab_opens()
    {
        var page = await OpenSettingsAsync("logs");
        // Takes the first file in StateDir/logs, so at least one log file must exist or First
        // throws.
        var log = new DirectoryInfo(Path.Combine(StateDir, "logs")).GetFiles().First();
        await Expect(page.Locator("#log-file-list")).ToContainTextAsync(log.Name);

        await page.ClickAsync("#open-speed-test");
        await page.ClickAsync("#speed-test-start");
        // Accepts a number followed by a unit from B/s up to GB/s, e.g. "12.5 MB/s", since the
        // measured speed changes from run to run.
        await Expect(page.Locator("#speed-test-download")).ToHaveTextAsync(new Regex(@"^[\d.]+ [KMG]?B/s$"));
        await page.ClickAsync("#speed-test-close");
        await Expect(page.Locator(".speed-test-modal")).ToHaveCountAsync(0);

        await page.Locator(".settings-tabs .tab-button", new() { HasText = "API keys" }).ClickAsync();
        await Expect(page.GetByText("Existing tokens")).ToBeVisibleAsync();
    }

    // ---- rules the jobs rest on ----

    [Fact]
    public async Task A_webhook_file_name_that_exists_is_refused_on_add()
    {
        var name = $"dup-{Guid.NewGuid():N}.toml";
        Directory.CreateDirectory(Path.Combine(StateDir, "webhooks"));
        // The file is written before the page opens, so the add below meets an existing name.
        File.WriteAllText(Path.Combine(StateDir, "webhooks", name), "first = true");
        var page = await OpenSettingsAsync("webhooks");
        await page.ClickAsync("#add-webhook");
        await page.FillAsync("#webhook-file-name", name);
        await page.ClickAsync("#save-webhook");
        await Expect(Toasts(page)).ToContainTextAsync("A webhook with this file name already exists");
        // The refused add left the existing file's content unchanged.
        Assert.Equal("first = true", File.ReadAllText(Path.Combine(StateDir, "webhooks", name)));
    }

    [Fact]
    public async Task Cancel_puts_the_proxy_fields_back()
    {
        var page = await OpenSettingsAsync("update");
        await page.ClickAsync("#toggle-update-proxy");
        // Reads whatever type is stored now, so the check does not depend on what earlier tests
        // saved.
        var type = await page.InputValueAsync("#update-proxy-type");
        await page.SelectOptionAsync("#update-proxy-type", "Socks5");
        await page.FillAsync("#update-proxy-host", "never.example");
        await page.ClickAsync("#cancel-update-proxy");
        await page.ClickAsync("#toggle-update-proxy");
        await Expect(page.Locator("#update-proxy-type")).ToHaveValueAsync(type);
    }

    [Fact]
    public async Task Disk_cache_size_zero_turns_the_disk_cache_off()
    {
        var page = await OpenSettingsAsync("diskcache");
        await ChangeAsync(page, "#disk-cache-max-size", "0");
        // A size of 0 shows the disabled notice and removes the purge button.
        await Expect(page.Locator("#disk-cache-disabled")).ToBeVisibleAsync();
        await Expect(page.Locator("#purge-disk-cache")).ToHaveCountAsync(0);
        await ChangeAsync(page, "#disk-cache-max-size", "50");
        // Setting a nonzero size again brings the purge button back.
        await Expect(page.Locator("#purge-disk-cache")).ToBeVisibleAsync();
    }

    [Fact]
    public async Task Declining_to_overwrite_the_generated_certificate_keeps_it()
    {
        var page = await OpenSettingsAsync("webserver");
        await page.ClickAsync("#generate-cert");
        await Expect(Toasts(page)).ToContainTextAsync("Certificate generated");
        var certFile = Path.Combine(StateDir, "certs", "server.crt");
        var certText = File.ReadAllText(certFile);
        (confirm, confirmed) = (false, new());
        await page.ClickAsync("#generate-cert");
        // Waits up to 10 seconds for the confirm and checks that its message mentions overwrite.
        Assert.Contains("overwrite", await confirmed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // There is no event for a write that does not happen, so a one-second pause gives any late
        // write time to land before the file is compared.
        await page.WaitForTimeoutAsync(1000);
        Assert.Equal(certText, File.ReadAllText(certFile));
    }
}
