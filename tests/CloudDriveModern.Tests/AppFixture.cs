using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Playwright;

namespace CloudDriveModern.Tests;

/// <summary>
/// Starts the stand-in server on a free loopback port with a temporary DataRoot, and a headless
/// Chromium; the job tests share both.
/// </summary>
public sealed class AppFixture : IAsyncLifetime
{
    public const string User = "admin@example.com";
    public const string Password = "admin123";
    internal static AppFixture? Current { get; private set; }

    private Process? _server;
    private IPlaywright? _playwright;
    public IBrowser Browser { get; private set; } = null!;
    public string BaseUrl { get; private set; } = "";
    private readonly string _root = Directory.CreateTempSubdirectory("clouddrive-test-").FullName;
    public string DataRoot => Path.Combine(_root, "data");

    public async Task InitializeAsync()
    {
        Current = this;
        (_server, BaseUrl) = await StartServerAsync(_root, ServerLog);

        // On a loaded machine the app renders slowly; an assertion waits up to 15 s instead of 5 s.
        Assertions.SetDefaultExpectTimeout(15_000);
        _playwright = await Playwright.CreateAsync();
        Browser = await _playwright.Chromium.LaunchAsync(new()
        {
            ExecutablePath = "/usr/bin/chromium",
            Headless = true,
            Args = ["--no-sandbox", "--disable-gpu", "--disable-background-networking",
                    "--disable-component-update", "--disable-sync", "--no-first-run"],
        });
    }

    public List<string> ServerLog { get; } = new();

    /// <summary>
    /// Starts a stand-in with its DataRoot and StateDir under <paramref name="root"/> and the given settings on a
    /// free loopback port, its output lines going to <paramref name="log"/>, and waits until it answers.
    /// </summary>
    public static async Task<(Process Server, string Url)> StartServerAsync(string root, List<string> log, params string[] settings)
    {
        var url = $"http://127.0.0.1:{FreePort()}";
        var serverDll = AppContext.BaseDirectory.Replace(
            Path.Combine("tests", "CloudDriveModern.Tests"), Path.Combine("stubs", "CloudDriveFileSrv")) + "CloudDriveFileSrv.dll";
        var start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = Path.GetDirectoryName(serverDll)!,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var arg in new[] { serverDll, "--urls", url, "--DataRoot", Path.Combine(root, "data"), "--StateDir", Path.Combine(root, "state") }.Concat(settings))
            start.ArgumentList.Add(arg);
        var server = Process.Start(start)!;
        server.OutputDataReceived += (_, e) => log.Add(e.Data ?? "");
        server.ErrorDataReceived += (_, e) => log.Add(e.Data ?? "");
        server.BeginOutputReadLine();
        server.BeginErrorReadLine();

        using var http = new HttpClient();
        for (var i = 0; ; i++)
        {
            try
            {
                if ((await http.GetAsync(url + "/")).IsSuccessStatusCode) return (server, url);
            }
            catch (HttpRequestException) when (i < 300) { }
            await Task.Delay(100);
        }
    }

    /// <summary>Registers a new account through the login form, which is left filled with the account's name.</summary>
    public async Task<(IPage Page, string User)> RegisterAsync(string password)
    {
        var user = $"user{Guid.NewGuid():N}@example.com";
        var page = await SignOutAsync();
        await page.GetByText("Create a new account").ClickAsync();
        await page.FillAsync("#registerEmail", user);
        await page.FillAsync("#registerPassword", password);
        await page.FillAsync("#confirmPassword", password);
        await page.ClickAsync("form button[type=submit]");
        await Assertions.Expect(page.Locator("#username")).ToHaveValueAsync(user);
        return (page, user);
    }

    /// <summary>A new browser context (its own storage) on the app's start page, wide enough for the whole Files toolbar.</summary>
    public async Task<IPage> OpenAsync()
    {
        var context = await Browser.NewContextAsync(new() { BaseURL = BaseUrl, ViewportSize = new() { Width = 3400, Height = 720 }, ScreenSize = new() { Width = 3400, Height = 720 } });
        var page = await context.NewPageAsync();
        await page.GotoAsync("/");
        return page;
    }

    /// <summary>Signs in through the login form and waits for the signed-in shell.</summary>
    public async Task<IPage> SignInAsync(string user = User, string password = Password)
    {
        var page = await OpenAsync();
        await page.FillAsync("#username", user);
        await page.FillAsync("#password", password);
        await page.ClickAsync("form button[type=submit]");
        await page.Locator(".sidebar, nav").First.WaitForAsync();
        return page;
    }

    /// <summary>
    /// Signs in, then signs out from the header with the given choice; back on the login form. Only a
    /// full logout signs the server itself out, so that the form offers Register again.
    /// </summary>
    public async Task<IPage> SignOutAsync(string choice = "Log out completely")
    {
        var page = await SignInAsync();
        await page.ClickAsync(".user-avatar");
        await page.GetByText("Sign out").ClickAsync();
        await page.GetByText(choice).ClickAsync();
        await page.ClickAsync("button:has-text('Logout')");
        await page.Locator("#username").WaitForAsync();
        return page;
    }

    /// <summary>
    /// Opens an address of the app and waits until its push stream answers: the app opens the stream
    /// a moment after it starts, and a change made before that is never pushed to it.
    /// </summary>
    public static Task GotoWithPushStreamAsync(IPage page, string url) =>
        page.RunAndWaitForResponseAsync(() => page.GotoAsync(url), response => response.Url.EndsWith("/PushMessage"));

    public async Task DisposeAsync()
    {
        if (Browser != null) await Browser.CloseAsync();
        _playwright?.Dispose();
        if (_server is { HasExited: false })
        {
            _server.Kill(true);
            await _server.WaitForExitAsync();
        }
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

[CollectionDefinition("app")]
public sealed class AppCollection : ICollectionFixture<AppFixture>
{
}
