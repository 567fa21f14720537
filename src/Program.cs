using System.Threading.Tasks;
using Grpc.Core;
using System;
using System.Globalization;
using System.Net.Http;
using System.Linq;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using CloudDriveModern;
using CloudDriveModern.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

internal class Program
{
    /// <summary>
    /// Both handlers are attached before any other work, so failures during configuration loading
    /// are covered too.
    /// </summary>
    static async Task Main(string[] args)
    {
        // Add global exception handler to suppress connection errors
        AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
        {
            // UnhandledException cannot cancel termination or recovery, so returning early only
            // skips the error line for connection failures.
            if (e.ExceptionObject is Exception exception)
            {
                if (IsConnectionError(exception))
                {
                    Console.WriteLine($"[DEBUG] Global exception handler: Network error caught and suppressed: {exception.Message}");
                    // Connection errors are normal when servers are unavailable - don't log as errors
                    return;
                }
                
                // Log other exceptions normally
                Console.WriteLine($"[ERROR] Global exception handler: Unhandled exception: {exception}");
            }
        };

        // Add task exception handler for async exceptions
        TaskScheduler.UnobservedTaskException += (sender, e) =>
        {
            // GetBaseException unwraps an AggregateException to its innermost error, so the
            // message and type name checked are those of the actual failure.
            var exception = e.Exception?.GetBaseException();
            if (exception != null)
            {
                if (IsConnectionError(exception))
                {
                    Console.WriteLine($"[DEBUG] Task exception handler: Network error caught and suppressed: {exception.Message}");
                    // Only connection errors are marked observed. Other task exceptions are logged
                    // but left unobserved.
                    e.SetObserved(); // Mark as observed to prevent console logging
                    // Connection errors are normal when servers are unavailable - suppress them
                    return;
                }
                
                // Log other task exceptions normally
                Console.WriteLine($"[ERROR] Task exception handler: Unhandled task exception: {exception}");
            }
        };

        var builder = WebAssemblyHostBuilder.CreateDefault(args);
        builder.RootComponents.Add<App>("#app");
        builder.RootComponents.Add<HeadOutlet>("head::after");

        // Be explicit about HttpClient registration for Razor components
        builder.Services.AddScoped(sp => new HttpClient
        {
            BaseAddress = new Uri(builder.HostEnvironment.BaseAddress)
        });

        // A separate client is needed because the registered HttpClient cannot be resolved until
        // Build runs.
        using var http = new HttpClient
        {
            BaseAddress = new Uri(builder.HostEnvironment.BaseAddress)
        };

        // The response and stream are disposed only when Main returns, after RunAsync.
        using var response = await http.GetAsync("appsettings.json");
        using var stream = await response.Content.ReadAsStreamAsync();
        builder.Configuration.AddJsonStream(stream);

        builder.Services.AddLocalization();
        builder.Services.AddScoped<CultureService>();

        // used for displaying folder names with pinyin
        builder.Services.AddScoped<PinyinSortService>();

        // used for changing the render style
        builder.Services.AddScoped<ViewService>();
        // used for sorting file names
        builder.Services.AddScoped<FolderSortingService>();
        builder.Services.AddScoped<StringComparisonService>();
        // used for capturing UI unhandled exceptions
        builder.Services.AddSingleton<GlobalErrorService>();
        // used for exposing toast messages to PageAlert
        builder.Services.AddSingleton<ToastService>();
        // used for capturing server log
        builder.Services.AddSingleton<LogViewerService>();
        // used for detecting the runtime information
        builder.Services.AddSingleton<RuntimeInfoService>();
        // used for server switch
        builder.Services.AddSingleton<ServerManagerService>();
       
        builder.Services.AddScoped<CloudDriveService>();
        builder.Services.AddScoped<RemoteUploadService>();
        builder.Services.AddSingleton<AuthenticationService>(sp => 
            new AuthenticationService(
                sp.GetRequiredService<Microsoft.JSInterop.IJSRuntime>(),
                sp.GetRequiredService<ServerManagerService>()
            )
        );
        // used for push messages from server to client
        builder.Services.AddSingleton<PushMessageService>();
        // used for account transfer status polling
        builder.Services.AddScoped<AccountStatusService>();
        
        // Performance data service for modern UX scaling
        builder.Services.AddScoped<PerformanceDataService>();

        // used by the Tasks view
        builder.Services.AddScoped<RefreshCoordinatorService>();
        builder.Services.AddScoped<CopyTaskService>();
        builder.Services.AddScoped<UploadTaskService>();
        builder.Services.AddScoped<DownloadTaskService>();


        var app = builder.Build();

        // CultureService is resolved after Build but before RunAsync, so the first render already
        // uses the saved culture.
        var cultureService = app.Services.GetRequiredService<CultureService>();
        var cultureCode = await cultureService.GetCultureAsync();
        var culture = new CultureInfo(cultureCode);
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;

        // Start PushMessageService (fire and forget)
        try
        {
            // This try covers only resolving the service and the synchronous start of StartAsync.
            // A fault in the returned task is not caught here and is left to the
            // UnobservedTaskException handler.
            var pushService = app.Services.GetRequiredService<PushMessageService>();
            // Start it ignoring result - the service handles its own checks
            _ = pushService.StartAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] Failed to start PushMessageService: {ex.Message}");
        }

        await app.RunAsync();
    }

    // Helper method to identify connection-related errors that should be suppressed
    internal static bool IsConnectionError(Exception exception)
    {
        // The patterns are case-sensitive ordinal substring checks against the message only.
        var message = exception.Message;
        // This catches HttpRequestException and any other type whose name contains "HttpRequest",
        // even if the message matches none of the patterns.
        var typeName = exception.GetType().Name;
        
        // Check for common connection error patterns
        var isConnectionError = message.Contains("TypeError: Failed to fetch") ||
               message.Contains("net::ERR_CONNECTION_REFUSED") ||
               message.Contains("ERR_NETWORK") ||
               message.Contains("NetworkError") ||
               message.Contains("HttpRequestException") ||
               message.Contains("Connection refused") ||
               message.Contains("Connection timeout") ||
               typeName.Contains("HttpRequest");
               
        // Check for gRPC connection errors
        if (!isConnectionError)
        {
            // This is reached only when no message or type pattern matched. Cancelled counts as a
            // connection error, so any cancelled call is also suppressed.
            if (exception is Grpc.Core.RpcException rpcEx)
            {
                // UNAVAILABLE, DEADLINE_EXCEEDED and CANCELLED are connection-related
                isConnectionError = rpcEx.StatusCode == StatusCode.Unavailable ||
                                  rpcEx.StatusCode == StatusCode.DeadlineExceeded ||
                                  rpcEx.StatusCode == StatusCode.Cancelled;
            }
        }
        
        return isConnectionError;
    }
}
