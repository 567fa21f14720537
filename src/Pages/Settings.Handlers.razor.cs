/*
 * Handlers for a Blazor settings page: most Save methods build a SystemSettings message carrying
 * one changed field and pass it to SaveSingleSetting, which sends it through CloudDriveService,
 * shows a localized toast, and on success copies the whole form into the cached systemSettings
 * object. The disk-cache handlers load stats, change the eviction strategy and purge the cache,
 * guarded by the fileBufferDiskCacheEnabled and isPurgingDiskCache flags. Startup page and
 * subtitle encoding never go to the server; they live in browser localStorage through JS interop.
 * The proxy editor snapshots its values when opened so Cancel can restore them, and the webhook
 * handlers drive an add/edit form and reload the list after each change.
 */
using CloudDriveSrv.Protos;
using Google.Protobuf.WellKnownTypes;
using Microsoft.JSInterop;
using Process = CloudDriveSrv.Protos.Process;
using StringList = CloudDriveSrv.Protos.StringList;

namespace CloudDriveModern.Pages
{
    public partial class Settings
    {
        /// <summary>
        /// Marks the view as loading and clears the old stats before the call, so the page shows a
        /// loading state instead of stale numbers; on failure the stats stay null, and the finally
        /// block always clears the flag and re-renders.
        /// </summary>
        private async System.Threading.Tasks.Task LoadFileBufferDiskCacheStats()
        {
            // A disabled cache has no stats to fetch, so the method leaves both fields untouched
            // and returns.
            if (!fileBufferDiskCacheEnabled) return;
            isLoadingDiskCacheStats = true;
            fileBufferDiskCacheStats = null;
            StateHasChanged();
            try
            {
                fileBufferDiskCacheStats = await CloudDriveService.GetFileBufferDiskCacheStatsAsync();
                if (fileBufferDiskCacheStats != null)
                {
                    // Keeps the strategy picker in step with the strategy the server reports,
                    // overwriting any local choice.
                    selectedEvictionStrategy = fileBufferDiskCacheStats.EvictionStrategy;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Failed to load disk cache stats: {ex.Message}");
                fileBufferDiskCacheStats = null;
            }
            finally
            {
                isLoadingDiskCacheStats = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// selectedEvictionStrategy is already bound to the new choice when this runs. On failure
        /// the choice reverts to the strategy from the last loaded stats; if no stats were loaded,
        /// the failed choice stays on screen. Success shows no toast.
        /// </summary>
        private async System.Threading.Tasks.Task OnEvictionStrategyChanged()
        {
            try
            {
                await CloudDriveService.SetDiskCacheEvictionStrategyAsync(selectedEvictionStrategy);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Failed to set eviction strategy: {ex.Message}");
                if (fileBufferDiskCacheStats != null)
                {
                    selectedEvictionStrategy = fileBufferDiskCacheStats.EvictionStrategy;
                    StateHasChanged();
                }
            }
        }

        /// <summary>
        /// The dialog cannot open while the cache is disabled or a purge is still running.
        /// </summary>
        private void ShowPurgeDiskCacheDialog()
        {
            if (!fileBufferDiskCacheEnabled || isPurgingDiskCache) return;
            showPurgeDiskCacheDialog = true;
            StateHasChanged();
        }

        private void CancelPurgeDiskCacheDialog()
        {
            showPurgeDiskCacheDialog = false;
            StateHasChanged();
        }

        /// <summary>
        /// Repeats the dialog's guard so a second confirm during a running purge does nothing. The
        /// flag is set and rendered before the await so the UI can show progress; the dialog closes
        /// in the finally block whether the purge succeeded or failed.
        /// </summary>
        private async System.Threading.Tasks.Task ConfirmPurgeDiskCache()
        {
            if (!fileBufferDiskCacheEnabled || isPurgingDiskCache) return;
            isPurgingDiskCache = true;
            StateHasChanged();
            try
            {
                await CloudDriveService.PurgeFileBufferDiskCacheAsync();
                ToastService.ShowSuccess(Localizer["PurgeDiskCacheSuccess"], 5000);
                // Refreshes the stats after a successful purge; isPurgingDiskCache is still true
                // during this reload and is cleared only in the finally block.
                await LoadFileBufferDiskCacheStats();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Failed to purge disk cache: {ex.Message}");
                ToastService.ShowError(Localizer["PurgeDiskCacheFailed"], 5000);
            }
            finally
            {
                isPurgingDiskCache = false;
                showPurgeDiskCacheDialog = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// The message carries only the upload delay; SaveSingleSetting does the sending and the
        /// toast.
        /// </summary>
        private async System.Threading.Tasks.Task SaveUploadDelay()
        {
            var settings = new SystemSettings 
            { 
                UploadDelaySecs = uploadDelaySecs
            };
            await SaveSingleSetting(settings, "UploadDelay");
        }

        private async System.Threading.Tasks.Task SaveStartDelay()
        {
            var settings = new SystemSettings 
            { 
                StartDelaySecs = startDelaySecs
            };
            await SaveSingleSetting(settings, "StartDelay");
        }

        /// <summary>
        /// Parses the comma-separated text, e.g. " .tmp, ,.bak " gives [".tmp", ".bak"]:
        /// RemoveEmptyEntries drops empty pieces, and the Where after Trim drops whitespace-only
        /// pieces such as " ". Blank text still assigns an empty StringList, so the message carries
        /// an empty list instead of no list.
        /// </summary>
        private async System.Threading.Tasks.Task SaveUploadIgnoredExtensions()
        {
            var settings = new SystemSettings();
            var ignoredExtensions = new StringList();
            
            if (!string.IsNullOrWhiteSpace(uploadIgnoredExtensionsText))
            {
                // Split by comma, trim whitespace, and remove empty entries
                var items = uploadIgnoredExtensionsText.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToList();
                
                ignoredExtensions.Values.AddRange(items);
            }
            
            settings.UploadIgnoredExtensions = ignoredExtensions;
            
            await SaveSingleSetting(settings, "UploadIgnoredExtensions");
        }

        /// <summary>
        /// Natural mode means the list is exactly one entry equal to "Natural", compared
        /// case-insensitively; a longer list that includes "Natural" does not count.
        /// </summary>
        private bool isOperatorPriorityNatural =>
            operatorPriorityOrderList.Count == 1 &&
            string.Equals(operatorPriorityOrderList[0], "Natural", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Several keys share a label ("Backup"/"BackupFile", "CopyTask"/"Copy"); any unknown key
        /// is shown as-is.
        /// </summary>
        private string GetOperatorDisplayName(string key)
        {
            return key switch
            {
                "Mount" => Localizer["MountTask"],
                "Backup" or "BackupFile" => Localizer["BackupTask"],
                "CopyTask" or "Copy" => Localizer["CopyTask"],
                "RemoteUpload" => Localizer["RemoteUploadTask"],
                "Natural" => Localizer["NaturalOrder"],
                _ => key
            };
        }

        /// <summary>
        /// Swaps the entry with its left neighbour, e.g. [A,B,C] with index 2 becomes [A,C,B].
        /// Index 0 or an out-of-range index is ignored, and the whole list is saved after every
        /// swap.
        /// </summary>
        private async System.Threading.Tasks.Task MoveOperatorLeft(int index)
        {
            if (isOperatorPriorityNatural) return; // cannot move in natural mode
            if (index <= 0 || index >= operatorPriorityOrderList.Count) return;
            var temp = operatorPriorityOrderList[index - 1];
            operatorPriorityOrderList[index - 1] = operatorPriorityOrderList[index];
            operatorPriorityOrderList[index] = temp;
            await SaveOperatorPriorityOrder();
            StateHasChanged();
        }

        /// <summary>
        /// Swaps the entry with its right neighbour, e.g. [A,B,C] with index 0 becomes [B,A,C]. The
        /// Count - 1 bound makes the last index a no-op, since it has no right neighbour.
        /// </summary>
        private async System.Threading.Tasks.Task MoveOperatorRight(int index)
        {
            if (isOperatorPriorityNatural) return; // cannot move in natural mode
            if (index < 0 || index >= operatorPriorityOrderList.Count - 1) return;
            var temp = operatorPriorityOrderList[index + 1];
            operatorPriorityOrderList[index + 1] = operatorPriorityOrderList[index];
            operatorPriorityOrderList[index] = temp;
            await SaveOperatorPriorityOrder();
            StateHasChanged();
        }

        /// <summary>
        /// Sends the whole current order as one list, keeping its sequence; the move, natural and
        /// reset handlers all save through here.
        /// </summary>
        private async System.Threading.Tasks.Task SaveOperatorPriorityOrder()
        {
            var settings = new SystemSettings();
            var list = new StringList();
            list.Values.AddRange(operatorPriorityOrderList);
            settings.OperatorPriorityOrder = list;
            await SaveSingleSetting(settings, "OperatorPriorityOrder");
        }

        /// <summary>
        /// Replaces the list with the single "Natural" entry, which makes isOperatorPriorityNatural
        /// true and blocks both move methods.
        /// </summary>
        private async System.Threading.Tasks.Task UseNaturalOperatorPriority()
        {
            operatorPriorityOrderList = new List<string> { "Natural" };
            await SaveOperatorPriorityOrder();
        }

        private async System.Threading.Tasks.Task ResetOperatorPriorityToDefault()
        {
            // Copies the defaults into a new list, so later swaps change only the copy and not
            // DefaultOperatorPriorityOrder.
            operatorPriorityOrderList = new List<string>(DefaultOperatorPriorityOrder);
            await SaveOperatorPriorityOrder();
        }

        /// <summary>
        /// Uses the same comma parsing as the ignored-extensions handler; blank text sends an empty
        /// StringList.
        /// </summary>
        private async System.Threading.Tasks.Task SaveProcessBlacklist()
        {
            var settings = new SystemSettings();
            var blackList = new StringList();
            
            if (!string.IsNullOrWhiteSpace(processBlacklistText))
            {
                // Split by comma, trim whitespace, and remove empty entries
                var items = processBlacklistText.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToList();
                
                blackList.Values.AddRange(items);
            }
            
            settings.ProcessBlackList = blackList;
            
            await SaveSingleSetting(settings, "ProcessBlacklist");
        }

        private async System.Threading.Tasks.Task SaveDeviceName()
        {
            var settings = new SystemSettings();
            // A blank name leaves DeviceName unset in the message instead of sending an empty
            // string.
            if (!string.IsNullOrWhiteSpace(deviceName))
            {
                settings.DeviceName = deviceName;
            }
            await SaveSingleSetting(settings, "DeviceName");
        }

        /// <summary>
        /// Unlike the device name, a null location is sent as an empty string.
        /// </summary>
        private async System.Threading.Tasks.Task SaveTempFileLocation()
        {
            var settings = new SystemSettings 
            { 
                TempFileLocation = tempFileLocation ?? ""
            };
            await SaveSingleSetting(settings, "TempFileLocation");
        }

        private async System.Threading.Tasks.Task SaveFileBufferDiskCacheLocation()
        {
            var settings = new SystemSettings 
            { 
                FileBufferDiskCacheLocation = fileBufferDiskCacheLocation ?? ""
            };
            await SaveSingleSetting(settings, "FileBufferDiskCacheLocation");
        }

        /// <summary>
        /// Saves displayDiskCacheMaxSize (MB) as bytes. A size above 0 turns the disk cache on.
        /// </summary>
        private async System.Threading.Tasks.Task SaveFileBufferDiskCacheMaxSize()
        {
            // Converts megabytes to bytes, e.g. 512 gives 512 × 1024 × 1024 = 536,870,912. A
            // negative entry clamps to 0, which turns the cache off.
            fileBufferDiskCacheMaxBytes = (ulong)(Math.Max(0, displayDiskCacheMaxSize) * 1024 * 1024);
            // Set before the save, so the stats reload below sees the new state and returns early
            // when the size is 0.
            fileBufferDiskCacheEnabled = fileBufferDiskCacheMaxBytes > 0;
            var settings = new SystemSettings 
            { 
                FileBufferDiskCacheMaxBytes = fileBufferDiskCacheMaxBytes
            };
            await SaveSingleSetting(settings, "FileBufferDiskCacheMaxBytes");
            await LoadFileBufferDiskCacheStats();
        }

        /// <summary>
        /// The form holds the channel as an int; the cast turns it into the UpdateChannel enum.
        /// </summary>
        private async System.Threading.Tasks.Task SaveUpdateChannel()
        {
            var settings = new SystemSettings 
            { 
                UpdateChannel = (UpdateChannel)updateChannel
            };
            await SaveSingleSetting(settings, "UpdateChannel");
        }

        private async System.Threading.Tasks.Task LoadStartupPage()
        {
            try
            {
                // Read from localStorage using JSRuntime
                var storedValue = await JSRuntime.InvokeAsync<string?>("localStorage.getItem", "startup-page");
                // A missing or empty localStorage entry falls back to "dashboard".
                if (!string.IsNullOrEmpty(storedValue))
                {
                    startupPage = storedValue;
                }
                else
                {
                    startupPage = "dashboard";
                }

                // Trigger UI refresh after updating field
                await InvokeAsync(StateHasChanged);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Failed to load startup page setting: {ex.Message}");
                startupPage = "dashboard";
            }
        }

        /// <summary>
        /// Stored only in this browser's localStorage, so the choice applies per browser and is not
        /// sent to the server.
        /// </summary>
        private async System.Threading.Tasks.Task SaveStartupPage()
        {
            try
            {
                // Save to localStorage using JSRuntime
                await JSRuntime.InvokeVoidAsync("localStorage.setItem", "startup-page", startupPage);
                ToastService.ShowSuccess(Localizer["SettingsSaved"], 5000);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Failed to save startup page setting: {ex.Message}");
                ToastService.ShowError(Localizer["FailedToSaveSettings"], 5000);
            }
        }

        /// <summary>
        /// Pushes the new encoding to the JS subtitleProxy right after storing it, so it takes
        /// effect without a reload. If the storage call throws, the proxy is not updated and an
        /// error toast is shown.
        /// </summary>
        private async System.Threading.Tasks.Task SaveSubtitleEncoding()
        {
            try
            {
                // Save to localStorage using JSRuntime
                await JSRuntime.InvokeVoidAsync("localStorage.setItem", "subtitle-default-encoding", subtitleDefaultEncoding);
                // Also update JavaScript proxy immediately
                await JSRuntime.InvokeVoidAsync("subtitleProxy.setDefaultEncoding", subtitleDefaultEncoding);
                ToastService.ShowSuccess(Localizer["SettingsSaved"], 5000);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Failed to save subtitle encoding setting: {ex.Message}");
                ToastService.ShowError(Localizer["FailedToSaveSettings"], 5000);
            }
        }

        private async System.Threading.Tasks.Task LoadSubtitleEncoding()
        {
            try
            {
                // Read from localStorage using JSRuntime
                var storedValue = await JSRuntime.InvokeAsync<string?>("localStorage.getItem", "subtitle-default-encoding");
                // A stored value is used only if it is a key of availableEncodings; anything else,
                // including a missing entry, becomes "gb2312".
                if (!string.IsNullOrEmpty(storedValue) && availableEncodings.ContainsKey(storedValue))
                {
                    subtitleDefaultEncoding = storedValue;
                }
                else
                {
                    subtitleDefaultEncoding = "gb2312";
                }

                // Update JavaScript proxy
                await JSRuntime.InvokeVoidAsync("subtitleProxy.setDefaultEncoding", subtitleDefaultEncoding);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Failed to load subtitle encoding setting: {ex.Message}");
                subtitleDefaultEncoding = "gb2312";
                // Has its own try so a failing proxy update in the fallback path is only logged
                // and does not escape the handler.
                try
                {
                    await JSRuntime.InvokeVoidAsync("subtitleProxy.setDefaultEncoding", subtitleDefaultEncoding);
                }
                catch (Exception ex2)
                {
                    Console.WriteLine($"[ERROR] Failed to update JavaScript subtitle proxy: {ex2.Message}");
                }
            }
        }

        /// <summary>
        /// The form keeps log levels as ints; each of the three log-level handlers casts its field
        /// to the LogLevel enum and sends only that field.
        /// </summary>
        private async System.Threading.Tasks.Task SaveFileLogLevel()
        {
            var settings = new SystemSettings 
            { 
                FileLogLevel = (LogLevel)fileLogLevel
            };
            await SaveSingleSetting(settings, "FileLogLevel");
        }

        private async System.Threading.Tasks.Task SaveTerminalLogLevel()
        {
            var settings = new SystemSettings 
            { 
                TerminalLogLevel = (LogLevel)terminalLogLevel
            };
            await SaveSingleSetting(settings, "TerminalLogLevel");
        }

        private async System.Threading.Tasks.Task SaveBackupLogLevel()
        {
            var settings = new SystemSettings 
            { 
                BackupLogLevel = (LogLevel)backupLogLevel
            };
            await SaveSingleSetting(settings, "BackupLogLevel");
        }

        private async System.Threading.Tasks.Task SaveUpdateProxy()
        {
            var settings = new SystemSettings();
            
            // Host and port are checked only for Http and Socks5, and a failed check returns
            // before anything is sent. These two messages are literal strings, not localized.
            if (updateProxyType == ProxyType.Http || updateProxyType == ProxyType.Socks5)
            {
                if (string.IsNullOrWhiteSpace(updateProxyHost))
                {
                    ToastService.ShowError("Proxy host is required for HTTP/SOCKS5.", 5000);
                    return;
                }
                if (updateProxyPort < 1 || updateProxyPort > 65535)
                {
                    ToastService.ShowError("Proxy port must be between 1 and 65535.", 5000);
                    return;
                }
            }

            ProxyInfo proxyInfo;
            // System and Noproxy send only the type. Any other type gets host and port, and gets
            // username and password only when they are non-empty.
            if (updateProxyType == ProxyType.System || updateProxyType == ProxyType.Noproxy)
            {
                proxyInfo = new ProxyInfo
                {
                    ProxyType = updateProxyType
                };
            }
            else
            {
                proxyInfo = new ProxyInfo
                {
                    ProxyType = updateProxyType,
                    Host = updateProxyHost ?? string.Empty,
                    Port = updateProxyPort
                };
                if (!string.IsNullOrEmpty(updateProxyUsername))
                    proxyInfo.Username = updateProxyUsername;
                if (!string.IsNullOrEmpty(updateProxyPassword))
                    proxyInfo.Password = updateProxyPassword;
            }
            
            settings.UpdateProxy = proxyInfo;
            
            await SaveSingleSetting(settings, "UpdateProxy");
        }

        /// <summary>
        /// Opening snapshots the current proxy fields so CancelUpdateProxy can restore them.
        /// Closing through the toggle keeps whatever is in the fields and neither restores nor
        /// saves.
        /// </summary>
        private void OnToggleUpdateProxy()
        {
            if (!showUpdateProxy)
            {
                // Opening: backup original values
                originalUpdateProxyType = updateProxyType;
                originalUpdateProxyHost = updateProxyHost;
                originalUpdateProxyPort = updateProxyPort;
                originalUpdateProxyUsername = updateProxyUsername;
                originalUpdateProxyPassword = updateProxyPassword;
                showUpdateProxy = true;
            }
            else
            {
                // Closing via arrow: just close (values already saved if user didn't cancel)
                showUpdateProxy = false;
            }
        }

        /// <summary>
        /// Restores the snapshot taken on open, hides the password again and closes the panel;
        /// nothing is sent to the server.
        /// </summary>
        private void CancelUpdateProxy()
        {
            updateProxyType = originalUpdateProxyType;
            updateProxyHost = originalUpdateProxyHost;
            updateProxyPort = originalUpdateProxyPort;
            updateProxyUsername = originalUpdateProxyUsername;
            updateProxyPassword = originalUpdateProxyPassword;
            showUpdateProxyPassword = false;
            showUpdateProxy = false;
            StateHasChanged();
        }

        /// <summary>
        /// settingName serves as both the toast argument and the log label. A false result and an
        /// exception both end in the same error toast. Only on success is the cached systemSettings
        /// refreshed from the form, and only when it exists.
        /// </summary>
        private async System.Threading.Tasks.Task SaveSingleSetting(SystemSettings settings, string settingName)
        {
            try
            {
                var success = await CloudDriveService.SetSystemSettingsAsync(settings);
                if (success)
                {
                    ToastService.ShowSuccess(Localizer["SettingSavedSuccessfully", settingName], 5000);
                    // Update local systemSettings object so that newly added settings are included
                    // when saving other settings later
                    if (systemSettings != null)
                    {
                        // Keeps the cached object in step with the form, so fields saved one at a
                        // time stay current when the full object is used later.
                        UpdateSystemSettingsFromForm();
                    }
                }
                else
                {
                    ToastService.ShowError(Localizer["FailedToSaveSetting", settingName], 5000);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error saving {settingName}: {ex.Message}");
                ToastService.ShowError(Localizer["FailedToSaveSetting", settingName], 5000);
            }
        }

        /// <summary>
        /// Copies every form field into the cached systemSettings. A negative cache TTL leaves the
        /// cached value unchanged, and blank text fields become null.
        /// </summary>
        private void UpdateSystemSettingsFromForm()
        {
            if (systemSettings == null) return;
            
            if (dirCacheTimeToLiveSecs >= 0)
                systemSettings.DirCacheTimeToLiveSecs = dirCacheTimeToLiveSecs;
            
            systemSettings.MaxPreProcessTasks = maxPreProcessTasks;
            systemSettings.MaxProcessTasks = maxProcessTasks;
            systemSettings.TempFileLocation = !string.IsNullOrWhiteSpace(tempFileLocation) ? tempFileLocation : null;
            systemSettings.FileBufferDiskCacheLocation = !string.IsNullOrWhiteSpace(fileBufferDiskCacheLocation) ? fileBufferDiskCacheLocation : null;
            systemSettings.FileBufferDiskCacheMaxBytes = fileBufferDiskCacheMaxBytes;
            systemSettings.UploadDelaySecs = uploadDelaySecs;
            systemSettings.StartDelaySecs = startDelaySecs;
            systemSettings.UpdateChannel = (UpdateChannel)updateChannel;
            systemSettings.MaxDownloadSpeedKBytesPerSecond = maxDownloadSpeedKBytesPerSecond;
            systemSettings.MaxUploadSpeedKBytesPerSecond = maxUploadSpeedKBytesPerSecond;
            systemSettings.DeviceName = !string.IsNullOrWhiteSpace(deviceName) ? deviceName : null;
            systemSettings.DirCachePersistence = dirCachePersistence;
            systemSettings.FileLogLevel = (LogLevel)fileLogLevel;
            systemSettings.TerminalLogLevel = (LogLevel)terminalLogLevel;
            systemSettings.BackupLogLevel = (LogLevel)backupLogLevel;
            
            // Update lists
            if (!string.IsNullOrWhiteSpace(uploadIgnoredExtensionsText))
            {
                var ignoredExtensions = new StringList();
                var items = uploadIgnoredExtensionsText.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToList();
                ignoredExtensions.Values.AddRange(items);
                systemSettings.UploadIgnoredExtensions = ignoredExtensions;
            }
            
            if (!string.IsNullOrWhiteSpace(processBlacklistText))
            {
                var blackList = new StringList();
                var items = processBlacklistText.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToList();
                blackList.Values.AddRange(items);
                systemSettings.ProcessBlackList = blackList;
            }
            
            // Builds the proxy the same way SaveUpdateProxy does, but without the host and port
            // checks.
            var proxyInfo = new ProxyInfo { ProxyType = updateProxyType };
            if (updateProxyType != ProxyType.System && updateProxyType != ProxyType.Noproxy)
            {
                proxyInfo.Host = updateProxyHost ?? string.Empty;
                proxyInfo.Port = updateProxyPort;
                if (!string.IsNullOrEmpty(updateProxyUsername))
                    proxyInfo.Username = updateProxyUsername;
                if (!string.IsNullOrEmpty(updateProxyPassword))
                    proxyInfo.Password = updateProxyPassword;
            }
            systemSettings.UpdateProxy = proxyInfo;
        }


        /// <summary>
        /// Asks for confirmation with the browser's confirm dialog; declining returns before any
        /// server call. The full default message is sent in one call, and the form fields are reset
        /// only when the server reports success.
        /// </summary>
        private async System.Threading.Tasks.Task ResetToDefaults()
        {
            var confirmed = await JSRuntime.InvokeAsync<bool>("confirm", Localizer["ConfirmResetSettings"].ToString());
            if (!confirmed) return;

            try
            {
                var defaultSettings = new SystemSettings
                {
                    DirCacheTimeToLiveSecs = 0,
                    MaxPreProcessTasks = 4,
                    MaxProcessTasks = 4,
                    TempFileLocation = "",
                    FileBufferDiskCacheLocation = "",
                    FileBufferDiskCacheMaxBytes = 0,
                    UploadDelaySecs = 5,
                    StartDelaySecs = 0,
                    UpdateChannel = UpdateChannel.Release,
                    MaxDownloadSpeedKBytesPerSecond = 0,
                    MaxUploadSpeedKBytesPerSecond = 0,
                    DeviceName = "",
                    DirCachePersistence = false,
                    FileLogLevel = LogLevel.Info,
                    TerminalLogLevel = LogLevel.Info,
                    BackupLogLevel = LogLevel.Info,
                    UpdateProxy = new ProxyInfo { ProxyType = ProxyType.System }
                };

                var success = await CloudDriveService.SetSystemSettingsAsync(defaultSettings);
                if (success)
                {
                    // Update form with default values
                    dirCacheTimeToLiveSecs = 0;
                    maxPreProcessTasks = 4;
                    maxProcessTasks = 4;
                    tempFileLocation = "";
                    fileBufferDiskCacheLocation = "";
                    fileBufferDiskCacheMaxBytes = 0;
                    uploadDelaySecs = 5;
                    startDelaySecs = 0;
                    processBlacklistText = "";
                    uploadIgnoredExtensionsText = "";
                    updateChannel = 0;
                    maxDownloadSpeedKBytesPerSecond = 0;
                    maxUploadSpeedKBytesPerSecond = 0;
                    // Display speeds and units are form-only values; they go back to 0 and "MB/s"
                    // to match the zero limits above.
                    displayDownloadSpeed = 0;
                    displayUploadSpeed = 0;
                    downloadSpeedUnit = "MB/s";
                    uploadSpeedUnit = "MB/s";
                    deviceName = "";
                    dirCachePersistence = false;
                    fileLogLevel = 2;
                    terminalLogLevel = 2;
                    backupLogLevel = 2;
                    updateProxyType = ProxyType.System;
                    updateProxyHost = "";
                    // The port is reset to 8080 even though the System proxy type sends no port.
                    updateProxyPort = 8080;
                    updateProxyUsername = "";
                    updateProxyPassword = "";
                    
                    // The cached object becomes the exact message that was sent, so later form
                    // updates start from the defaults.
                    systemSettings = defaultSettings;
                    
                    ToastService.ShowSuccess(Localizer["SettingsResetSuccessfully"], 5000);
                }
                else
                {
                    ToastService.ShowError(Localizer["FailedToResetSettings"], 5000);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error resetting settings: {ex.Message}");
                ToastService.ShowError(Localizer["FailedToResetSettings"], 5000);
            }
            
            // Runs after success, failure or an exception, though not after a declined
            // confirmation.
            StateHasChanged();
        }

        /// <summary>
        /// Only opens the folder picker; the chosen path arrives through OnTempFolderSelected, and
        /// closing goes through OnTempFolderSelectorClosed.
        /// </summary>
        private Task BrowseTempLocation()
        {
            showTempFolderSelector = true;
            StateHasChanged();
            return Task.CompletedTask;
        }

        private async Task OnTempFolderSelected(string selectedPath)
        {
            // An empty selection is ignored; a chosen path is saved at once.
            if (!string.IsNullOrEmpty(selectedPath))
            {
                tempFileLocation = selectedPath;
                await SaveTempFileLocation();
            }
        }

        private void OnTempFolderSelectorClosed()
        {
            showTempFolderSelector = false;
            StateHasChanged();
        }

        /// <summary>
        /// Opens the cache-location picker, which reports back through
        /// OnFileBufferDiskCacheLocationSelected and OnFileBufferDiskCacheLocationSelectorClosed.
        /// </summary>
        private System.Threading.Tasks.Task BrowseFileBufferDiskCacheLocation()
        {
            showDiskCacheFolderSelector = true;
            StateHasChanged();
            return System.Threading.Tasks.Task.CompletedTask;
        }

        private async Task OnFileBufferDiskCacheLocationSelected(string selectedPath)
        {
            // An empty selection is ignored; a chosen path is saved at once.
            if (!string.IsNullOrEmpty(selectedPath))
            {
                fileBufferDiskCacheLocation = selectedPath;
                await SaveFileBufferDiskCacheLocation();
            }
        }

        private void OnFileBufferDiskCacheLocationSelectorClosed()
        {
            showDiskCacheFolderSelector = false;
            StateHasChanged();
        }

        private string FormatFileSize(ulong bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            int order = 0;
            decimal len = bytes;
            // Steps up a unit while the rounded quotient is at least 1, and decimal Math.Round
            // rounds halves to even. So 600 bytes gives 600/1024 ≈ 0.586, which rounds to 1 and
            // prints "0.6 KB", while 512 bytes gives exactly 0.5, which rounds to 0 and prints
            // "512.0 B".
            while (Math.Round(len / 1024) >= 1)
            {
                len = len / 1024;
                order++;
            }
            // "n1" formats with one decimal and the current culture's separators.
            return $"{len:n1} {sizes[order]}";
        }
        
        private string FormatDateTime(Timestamp timestamp)
        {
            try
            {
                // Timestamp.ToDateTime returns UTC, so the conversion below turns it into local
                // time. Any exception, including a null timestamp, yields "Unknown".
                var dateTime = timestamp.ToDateTime();
                // Convert from UTC to local timezone
                var localDateTime = dateTime.ToLocalTime();
                return localDateTime.ToString("yyyy-MM-dd HH:mm:ss");
            }
            catch
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// Loads the server's template text into the editor and clears the file name. Turning edit
        /// mode off makes SaveWebhook take the add path with its duplicate check; an exception from
        /// the template call is not caught here.
        /// </summary>
        private async Task ShowAddWebhookPanel()
        {
            // Load default template when opening the dialog
            currentWebhookFileName = ""; // User will provide this
            currentWebhookConfig = await CloudDriveService.GetWebhookConfigTemplateAsync();
            showWebhookForm = true;
            isEditWebhookMode = false;
            StateHasChanged();
        }

        private async Task SaveWebhook()
        {
            // Both fields must be non-blank; otherwise an error toast is shown and the form stays
            // open.
            if (string.IsNullOrWhiteSpace(currentWebhookFileName))
            {
                ToastService.ShowError(Localizer["WebhookFileNameRequired"], 5000);
                return;
            }

            if (string.IsNullOrWhiteSpace(currentWebhookConfig))
            {
                ToastService.ShowError(Localizer["WebhookConfigurationRequired"], 5000);
                return;
            }

            // Check if filename already exists when adding
            if (!isEditWebhookMode && webhooks != null)
            {
                // Only in add mode, the name is checked case-insensitively against the loaded
                // webhooks list, so "Hook" clashes with "hook".
                var existingWebhook = webhooks.FirstOrDefault(w => w.FileName.Equals(currentWebhookFileName, StringComparison.OrdinalIgnoreCase));
                if (existingWebhook != null)
                {
                    ToastService.ShowError(Localizer["WebhookFileNameAlreadyExists"], 5000);
                    return;
                }
            }

            try
            {
                var request = new WebhookRequest 
                { 
                    FileName = currentWebhookFileName, 
                    Content = currentWebhookConfig 
                };

                bool success;
                if (isEditWebhookMode)
                {
                    success = await CloudDriveService.ChangeWebhookConfigAsync(request);
                }
                else
                {
                    success = await CloudDriveService.AddWebhookConfigAsync(request);
                }

                // On success the form closes and the list reloads; on failure it stays open with
                // its content, so the user can retry.
                if (success)
                {
                    ToastService.ShowSuccess(Localizer["WebhookSavedSuccessfully"], 5000);
                    showWebhookForm = false;
                    await LoadWebhooks();
                }
                else
                {
                    ToastService.ShowError(Localizer["FailedToSaveWebhook"], 5000);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error saving webhook: {ex.Message}");
                ToastService.ShowError(Localizer["FailedToSaveWebhook"], 5000);
            }
        }

        /// <summary>
        /// Closes the form without clearing its fields; the add and edit handlers refill them the
        /// next time the form opens.
        /// </summary>
        private void CancelWebhookForm()
        {
            showWebhookForm = false;
            StateHasChanged();
        }

        /// <summary>
        /// Fills the form from the existing entry and turns edit mode on, so saving uses
        /// ChangeWebhookConfigAsync and skips the duplicate-name check.
        /// </summary>
        private Task EditWebhook(WebhookInfo webhook)
        {
            currentWebhookFileName = webhook.FileName;
            currentWebhookConfig = webhook.Content;
            showWebhookForm = true;
            isEditWebhookMode = true;
            StateHasChanged();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Uses the browser confirm dialog; the list reloads only when the server reports a
        /// successful removal.
        /// </summary>
        private async Task ConfirmRemoveWebhook(string fileName)
        {
            var confirmed = await JSRuntime.InvokeAsync<bool>("confirm", Localizer["ConfirmRemoveWebhook"].ToString());
            if (confirmed)
            {
                try
                {
                    var success = await CloudDriveService.RemoveWebhookConfigAsync(fileName);
                    if (success)
                    {
                        ToastService.ShowSuccess(Localizer["WebhookRemovedSuccessfully"], 5000);
                        await LoadWebhooks();
                    }
                    else
                    {
                        ToastService.ShowError(Localizer["FailedToRemoveWebhook"], 5000);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error removing webhook: {ex.Message}");
                    ToastService.ShowError(Localizer["FailedToRemoveWebhook"], 5000);
                }
            }
        }
    }
}
