/*
 * Loads the settings page's state from the cloud drive service and holds editable copies of those
 * settings in fields that the page binds to. On initialization the page awaits its loaders one
 * after another. Each loader in this file sets its own loading flag, calls the service, copies the
 * reply into fields, and clears the flag in a finally block, so a failed call still ends its
 * spinner. Failures are written to the console, and some loaders also show an error toast. Saving
 * the web server config and generating a certificate both reload that config afterwards, so the
 * fields show what the service now reports.
 */
using Google.Protobuf.Collections;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;
using CloudDriveSrv.Protos;
using CloudDriveModern.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using CloudDriveModern.Resources;
namespace CloudDriveModern.Pages;

public partial class Settings
{
    [Inject]
    private NavigationManager NavigationManager { get; set; } = default!;

    [Inject]
    private ToastService ToastService { get; set; } = default!;

    [Inject]
    private ViewService ViewService { get; set; } = default!;

    [Inject]
    private IJSRuntime JSRuntime { get; set; } = default!;

    [Inject]
    private CloudDriveService CloudDriveService { get; set; } = default!;

    [Inject]
    private IStringLocalizer<SharedResources> Localizer { get; set; } = default!;
    
    /// <summary>
    /// Starts true so the page shows its spinner from the very first render until
    /// LoadSystemSettings clears it in its finally block.
    /// </summary>
    private bool isLoading = true;
    
    /// <summary>
    /// "system" selects the initial tab; SetActiveTab replaces it with whatever string it is given,
    /// without checking it against known tabs.
    /// </summary>
    private string activeTab = "system";

    // System settings
    private ulong maxPreProcessTasks = 4;
    /// <summary>
    /// These defaults survive whenever the service reply leaves the matching optional field unset,
    /// because LoadSystemSettings only assigns fields whose Has flag is true.
    /// </summary>
    private ulong maxProcessTasks = 4;
    private string tempFileLocation = "";
    private string fileBufferDiskCacheLocation = "";
    private string diskCacheSizeUnit = "MB";
    private ulong uploadDelaySecs = 5;
    /// <summary>
    /// LoadSystemSettings fills both texts by joining the service's lists with ", ", so a list
    /// holding a and b becomes "a, b".
    /// </summary>
    private string processBlacklistText = "";  // For textarea binding
    private string uploadIgnoredExtensionsText = "";  // For textarea binding
    private string startupPage = "dashboard";
    private string downloadSpeedUnit = "MB/s";
    private string uploadSpeedUnit = "MB/s";
    private string deviceName = "";
    /// <summary>
    /// Log levels are kept as ints; LoadSystemSettings casts the service's values to int, and 2
    /// remains when a level is unset.
    /// </summary>
    private int fileLogLevel = 2;
    private int terminalLogLevel = 2;
    private int backupLogLevel = 2;

    // Update proxy configuration fields
    private string updateProxyHost = "";
    /// <summary>
    /// 8080 stays in place when the service reports a proxy port of 0, because LoadSystemSettings
    /// ignores a zero port.
    /// </summary>
    private uint updateProxyPort = 8080;
    private string updateProxyUsername = "";
    private string updateProxyPassword = "";

    // Original values for comparison
    private string originalUpdateProxyHost = "";
    private uint originalUpdateProxyPort = 8080;
    private string originalUpdateProxyUsername = "";
    private string originalUpdateProxyPassword = "";

    // Subtitle configuration
    private string subtitleDefaultEncoding = "gb2312";

    // Media settings
    private int slideshowSecondsSetting = 5;
    private bool videoThumbnailEnabledSetting = true;
    private int videoThumbnailConcurrencySetting = 2;

    // Encoding options for subtitle processing
    private readonly Dictionary<string, string> availableEncodings = new()
    {
        { "gb2312", "GB-2312 (Chinese Simplified)" },
        { "gbk", "GBK (Chinese Extended)" },
        { "gb18030", "GB18030 (Chinese National Standard)" },
        { "big5", "Big5 (Chinese Traditional)" },
        { "shift_jis", "Shift JIS (Japanese)" },
        { "euc-jp", "EUC-JP (Japanese)" },
        { "euc-kr", "EUC-KR (Korean)" },
        { "iso-8859-1", "ISO-8859-1 (Latin-1)" },
        { "iso-8859-2", "ISO-8859-2 (Latin-2)" },
        { "iso-8859-15", "ISO-8859-15 (Latin-9)" },
        { "windows-1252", "Windows-1252 (Western European)" },
        { "windows-1251", "Windows-1251 (Cyrillic)" },
        { "koi8-r", "KOI8-R (Russian)" }
    };

    // Webhook configuration state
    private string currentWebhookFileName = "";
    private string currentWebhookConfig = "";
    
    // Web server settings
    private uint httpPort = 19798;
    private uint httpsPort = 19799;
    private bool enableHttps = true;
    private string certFile = "";
    private string keyFile = "";
    /// <summary>
    /// LoadWebServerConfig fills only certFile and keyFile, never these two; SaveWebServerConfig
    /// sends them only when they hold non-blank text.
    /// </summary>
    private string certContent = "";
    private string keyContent = "";

    // Operator priority order
    private List<string> operatorPriorityOrderList = new(DefaultOperatorPriorityOrder);

    /// <summary>
    /// The instance initializer above copies this array into a new List, so reordering
    /// operatorPriorityOrderList never changes these defaults.
    /// </summary>
    private static readonly string[] DefaultOperatorPriorityOrder = new[]
    {
        "Mount",
        "Backup",
        "CopyTask",
        "RemoteUpload"
    };

    /// <summary>
    /// The system settings load last: the page shows its spinner until they end it, so no field
    /// can be edited before its loaded value arrives. The disk-cache stats need them loaded.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Each loader finishes before the next one starts, so a slow service call delays every
        // loader after it.
        await LoadStartupPage();
        await LoadSubtitleEncoding();
        await LoadWebServerConfig();
        await LoadWebhooks();
        await LoadLogFiles();
        await LoadSystemSettings();
        await LoadFileBufferDiskCacheStats();
    }

    /// <summary>
    /// Copies the service's settings into the editable fields. Fields the service leaves unset
    /// keep their defaults.
    /// </summary>
    private async Task LoadSystemSettings()
    {
        isLoading = true;
        try
        {
            // A null reply leaves every field at its previous value, but the finally block still
            // clears isLoading.
            systemSettings = await CloudDriveService.GetSystemSettingsAsync();
            if (systemSettings != null)
            {
                var s = systemSettings;
                // The Has checks tell an absent value from a zero. For example, a reply without
                // MaxProcessTasks keeps 4 rather than overwriting it with 0.
                if (s.HasDirCacheTimeToLiveSecs) dirCacheTimeToLiveSecs = s.DirCacheTimeToLiveSecs;
                if (s.HasMaxPreProcessTasks) maxPreProcessTasks = s.MaxPreProcessTasks;
                if (s.HasMaxProcessTasks) maxProcessTasks = s.MaxProcessTasks;
                tempFileLocation = s.TempFileLocation ?? "";
                fileBufferDiskCacheLocation = s.FileBufferDiskCacheLocation ?? "";
                if (s.HasFileBufferDiskCacheMaxBytes) fileBufferDiskCacheMaxBytes = s.FileBufferDiskCacheMaxBytes;
                // This runs even when the reply omits the max size, so it then reflects the
                // previous value; a max of 0 means the cache is disabled.
                fileBufferDiskCacheEnabled = fileBufferDiskCacheMaxBytes > 0;
                // Converts bytes to mebibytes for display; for example, 1073741824 / 1024 / 1024
                // gives 1024.0.
                displayDiskCacheMaxSize = fileBufferDiskCacheMaxBytes / 1024.0 / 1024.0;
                if (s.HasUploadDelaySecs) uploadDelaySecs = s.UploadDelaySecs;
                if (s.HasStartDelaySecs) startDelaySecs = s.StartDelaySecs;
                if (s.HasUpdateChannel) updateChannel = (int)s.UpdateChannel;
                if (s.HasMaxDownloadSpeedKBytesPerSecond) maxDownloadSpeedKBytesPerSecond = s.MaxDownloadSpeedKBytesPerSecond;
                if (s.HasMaxUploadSpeedKBytesPerSecond) maxUploadSpeedKBytesPerSecond = s.MaxUploadSpeedKBytesPerSecond;
                deviceName = s.DeviceName ?? "";
                if (s.HasDirCachePersistence) dirCachePersistence = s.DirCachePersistence;
                if (s.HasFileLogLevel) fileLogLevel = (int)s.FileLogLevel;
                if (s.HasTerminalLogLevel) terminalLogLevel = (int)s.TerminalLogLevel;
                if (s.HasBackupLogLevel) backupLogLevel = (int)s.BackupLogLevel;
                if (s.UploadIgnoredExtensions != null)
                    uploadIgnoredExtensionsText = string.Join(", ", s.UploadIgnoredExtensions.Values);
                if (s.ProcessBlackList != null)
                    processBlacklistText = string.Join(", ", s.ProcessBlackList.Values);
                // An empty list from the service keeps the current order, so the page never
                // replaces the default order with an empty one.
                if (s.OperatorPriorityOrder != null && s.OperatorPriorityOrder.Values.Count > 0)
                    operatorPriorityOrderList = s.OperatorPriorityOrder.Values.ToList();
                if (s.UpdateProxy != null)
                {
                    updateProxyType = s.UpdateProxy.ProxyType;
                    updateProxyHost = s.UpdateProxy.Host;
                    if (s.UpdateProxy.Port > 0) updateProxyPort = s.UpdateProxy.Port;
                    updateProxyUsername = s.UpdateProxy.Username;
                    updateProxyPassword = s.UpdateProxy.Password;
                }
            }
        }
        catch (Exception ex)
        {
            // Fields assigned before the exception keep their new values; only the fields after
            // the failing step remain at their earlier values.
            Console.WriteLine($"Error loading settings: {ex.Message}");
            ToastService.ShowError(Localizer["ErrorLoadingConfiguration"], 5000);
        }
        finally
        {
            isLoading = false;
        }
    }

    private void SetActiveTab(string tab)
    {
        activeTab = tab;
    }

    private void CloseSpeedTest()
    {
        _showSpeedTest = false;
    }

    private async Task LoadWebServerConfig()
    {
        isLoadingWebServerConfig = true;
        // Renders the loading state before the await, so the spinner appears while the service
        // call runs.
        StateHasChanged();
        
        try
        {
            webServerConfig = await CloudDriveService.GetWebServerConfigAsync();
            
            if (webServerConfig != null)
            {
                httpPort = webServerConfig.HttpPort;
                httpsPort = webServerConfig.HttpsPort;
                enableHttps = webServerConfig.EnableHttps;
                certFile = webServerConfig.CertFile ?? "";
                keyFile = webServerConfig.KeyFile ?? "";
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error loading web server config: {ex.Message}");
            ToastService.ShowError(Localizer["FailedToLoadWebServerConfig"], 5000);
            // Only the reply object is cleared; the port and certificate fields keep whatever
            // values they held before the failure.
            webServerConfig = null;
        }
        finally
        {
            isLoadingWebServerConfig = false;
            StateHasChanged();
        }
    }

    private async Task SaveWebServerConfig()
    {
        // Ignores a second save while one is still in flight, for example from a double click.
        if (isSavingWebServerConfig)
            return;
            
        isSavingWebServerConfig = true;
        StateHasChanged();
        
        try
        {
            var request = new SetWebServerConfigRequest
            {
                HttpPort = httpPort,
                HttpsPort = httpsPort,
                EnableHttps = enableHttps
            };
            
            // Blank or whitespace-only values are left out of the request rather than sent as
            // empty strings.
            if (!string.IsNullOrWhiteSpace(certFile))
                request.CertFile = certFile;
                
            if (!string.IsNullOrWhiteSpace(keyFile))
                request.KeyFile = keyFile;
                
            if (!string.IsNullOrWhiteSpace(certContent))
                request.CertContent = certContent;
                
            if (!string.IsNullOrWhiteSpace(keyContent))
                request.KeyContent = keyContent;
                
            await CloudDriveService.SetWebServerConfigAsync(request);
            // The success toast appears before the reload. LoadWebServerConfig catches its own
            // errors, so a failed reload shows its own toast and never reaches this method's catch
            // block.
            ToastService.ShowSuccess(Localizer["WebServerConfigSaved"], 5000);
            
            // Reload the config
            await LoadWebServerConfig();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error saving web server config: {ex.Message}");
            ToastService.ShowError(Localizer["FailedToSaveWebServerConfig"], 5000);
        }
        finally
        {
            isSavingWebServerConfig = false;
            StateHasChanged();
        }
    }

    private async Task GenerateSelfSignedCert()
    {
        // Ignores a second request while a certificate is being generated.
        if (isGeneratingCert)
            return;
        
        // 检查是否已有证书，如果有则提示覆盖
        if (!string.IsNullOrWhiteSpace(certFile) && !string.IsNullOrWhiteSpace(keyFile) &&
            (certFile.Trim().EndsWith("certs/server.crt") || certFile.Trim() == "certs/server.crt") &&
            (keyFile.Trim().EndsWith("certs/server.key") || keyFile.Trim() == "certs/server.key"))
        {
            // 显示确认对话框
            var confirmed = await JSRuntime.InvokeAsync<bool>("confirm", Localizer["ConfirmOverwriteCertificate"].ToString());
            // The confirmation is asked only when both paths end with certs/server.crt and
            // certs/server.key. Any other paths proceed without asking, and cancelling returns
            // before the busy flag is set.
            if (!confirmed)
            {
                return;
            }
        }
        
        isGeneratingCert = true;
        StateHasChanged();
        
        try
        {
            var request = new GenerateSelfSignedCertRequest
            {
                RestartServers = true
            };
            
            await CloudDriveService.GenerateSelfSignedCertAsync(request);
            ToastService.ShowSuccess(Localizer["CertificateGenerated"], 5000);
            
            // Reload the config to show the new certificate paths
            await LoadWebServerConfig();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error generating certificate: {ex.Message}");
            ToastService.ShowError(Localizer["FailedToGenerateCertificate"], 5000);
        }
        finally
        {
            isGeneratingCert = false;
            StateHasChanged();
        }
    }

    private async Task LoadLogFiles()
    {
        isLoadingLogFiles = true;
        // InvokeAsync runs StateHasChanged on the renderer's synchronization context, so the
        // spinner renders before the service call.
        await InvokeAsync(StateHasChanged);

        try
        {
            var logFileResult = await CloudDriveService.ListLogFilesAsync();
            // A null reply or null list yields a null logFiles; the loop below then walks an empty
            // list, so the total becomes FormatFileSize(0).
            logFiles = logFileResult?.LogFiles?.ToList();
            ulong totalSizeBytes = 0;
            foreach (var file in logFiles ?? new List<LogFileRecord>())
            {
                // Sizes add up as ulong; for example, files of 1024 and 2048 bytes give 3072
                // before formatting.
                totalSizeBytes += file.FileSizeBytes;
            }
            logDirTotalSize = FormatFileSize(totalSizeBytes);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error loading log files: {ex.Message}");
            // The earlier logDirTotalSize is left untouched here, so after a failure it can still
            // show the previous total.
            logFiles = null;
        }
        finally
        {
            isLoadingLogFiles = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task LoadWebhooks()
    {
        isLoadingWebhooks = true;
        await InvokeAsync(StateHasChanged);
        
        try
        {
            var webhookList = await CloudDriveService.GetWebhookConfigsAsync();
            // A null reply or null list leaves webhooks null, the same value the catch block sets
            // on failure.
            webhooks = webhookList?.Webhooks?.ToList();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error loading webhooks: {ex.Message}");
            webhooks = null;
        }
        finally
        {
            isLoadingWebhooks = false;
            await InvokeAsync(StateHasChanged);
        }
    }
}
