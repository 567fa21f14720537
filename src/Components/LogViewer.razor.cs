using CloudDriveModern.Services;
using CloudDriveSrv.Protos;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Microsoft.Extensions.Localization;

namespace CloudDriveModern.Components
{
    public partial class LogViewer : IDisposable
    {
        [Inject] private ToastService ToastService { get; set; } = null!;
        [Inject] private CloudDriveService CloudDriveService { get; set; } = null!;
        [Inject] private LogViewerService LogService { get; set; } = null!;
        [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
        [Inject] private IStringLocalizer<CloudDriveModern.Resources.SharedResources> Localizer { get; set; } = null!;
        
        private ElementReference logViewerElement;
        private ElementReference logContentElement;
        
        [Parameter] public EventCallback<LogMessage> OnLogReceived { get; set; }

        private List<LogMessage> allLogMessages = new();
        private string selectedLogLevel = "Info"; // Default to Info level
        private bool autoScroll = true;
        private bool isScrolledToBottom = true;
        private bool isScrolling = false;
        private bool isLoadingSettings = false; // Flag to prevent unwanted saves during load
        
        // Performance optimization: batch message updates
        private readonly object _updateLock = new object();
        private bool _updatePending = false;
        private Timer? _updateTimer;
        private readonly int _updateDelayMs = 250; // Batch updates every 250ms
        private System.Threading.CancellationTokenSource? _updateCancellationTokenSource;
        
        // Performance optimization: limit number of rendered messages
        private const int MaxRenderedMessages = 100; // Only render last 100 messages in UI
        
        /// <summary>
        /// Bound to the select; any change made while settings are not loading is saved to the
        /// service in the background, so a failed save shows a toast and only logs the error
        /// instead of faulting the UI.
        /// </summary>
        private string SelectedLogLevel 
        { 
            get => selectedLogLevel;
            set 
            {
                if (selectedLogLevel != value)
                {
                    selectedLogLevel = value;
                    // Auto-save when level changes (but not during initial load)
                    if (!isLoadingSettings)
                    {
                        // Fire-and-forget keeps the bind setter synchronous; toasts inside
                        // SaveRealtimeLogLevel are marshalled back through InvokeAsync because
                        // this runs off the render context.
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                await SaveRealtimeLogLevel();
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"Error saving realtime log level: {ex.Message}");
                            }
                        });
                    }
                }
            }
        }
     
        protected override async Task OnInitializedAsync()
        {
            // Initialize the log service
            await LogService.InitializeAsync();
            
            // Load current realtime log level from settings
            await LoadRealtimeLogLevel();
            
            // Subscribe to log service events
            LogService.LogAdded += OnLogServiceLogAdded;
            LogService.LogsCleared += OnLogServiceLogsCleared;
            
            // Subscribing before reading the snapshot means a log added in between still triggers
            // a refresh instead of being missed.
            allLogMessages = LogService.GetAllLogs();
            StateHasChanged();
            await base.OnInitializedAsync();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                // Add JavaScript functions for scroll handling
                await JSRuntime.InvokeVoidAsync("eval", @"
                window.scrollToBottom = function(element) {
                    if (element && element.scrollHeight) {
                        element.scrollTop = element.scrollHeight;
                    }
                };
                
                window.isScrolledToBottom = function(element) {
                    if (!element || !element.scrollHeight) return true;
                    return Math.abs(element.scrollHeight - element.clientHeight - element.scrollTop) <= 5;
                };
            ");
                
                if (autoScroll && allLogMessages.Count > 0)
                {
                    // Small delay to ensure content is rendered
                    await Task.Delay(100);
                    await ScrollToBottom();
                }
            }
        }

        /// <summary>
        /// Add a new log message (called from parent component or via event handler)
        /// </summary>
        public void AddLogMessage(LogMessage logMessage)
        {
            try
            {
                LogService.AddLog(logMessage);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error adding log message: {ex.Message}");
            }
        }

        /// <summary>
        /// Refresh all displayed logs from the service
        /// </summary>
        public void RefreshLogs()
        {
            try
            {
                allLogMessages = LogService.GetAllLogs();
                StateHasChanged();
                
                if (autoScroll)
                {
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(100);
                        await ScrollToBottom();
                    });
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error refreshing logs: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle new log messages from LogService
        /// </summary>
        private void OnLogServiceLogAdded(object? sender, LogMessage logMessage)
        {
            // Run on background thread to avoid blocking the calling thread
            _ = Task.Run(() =>
            {
                try
                {
                    // Update local collection
                    allLogMessages = LogService.GetAllLogs();
                    
                    // Schedule batched UI update
                    ScheduleBatchedUpdate();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error in OnLogServiceLogAdded: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Handle log clear event from LogService
        /// </summary>
        private void OnLogServiceLogsCleared(object? sender, EventArgs e)
        {
            // Run on background thread to avoid blocking the calling thread
            _ = Task.Run(() =>
            {
                try
                {
                    // Clear local collection and update UI
                    allLogMessages = LogService.GetAllLogs();
                    // Clearing goes through the same batch as new logs, so the empty state can
                    // appear up to 250 ms after the clear.
                    ScheduleBatchedUpdate();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error in OnLogServiceLogsCleared: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Schedule a batched UI update to improve performance
        /// </summary>
        private void ScheduleBatchedUpdate()
        {
            lock (_updateLock)
            {
                // A pending batch will pick up the latest allLogMessages when it fires, so further
                // requests need no timer of their own.
                if (_updatePending)
                {
                    return; // Update already scheduled
                }
                
                _updatePending = true;
                
                // Cancel any previous update operations
                _updateCancellationTokenSource?.Cancel();
                _updateCancellationTokenSource?.Dispose();
                _updateCancellationTokenSource = new System.Threading.CancellationTokenSource();
                
                // Cancel previous timer if exists
                _updateTimer?.Dispose();
                
                // Schedule update after delay
                _updateTimer = new System.Threading.Timer(_ =>
                {
                    lock (_updateLock)
                    {
                        // The flag is cleared before rendering so a message arriving during this
                        // render schedules a fresh batch instead of being dropped until the next
                        // burst.
                        _updatePending = false;
                    }
                    
                    // Check if cancelled before performing update
                    var cancellationToken = _updateCancellationTokenSource?.Token ?? System.Threading.CancellationToken.None;
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        // Perform the UI update on the main thread using InvokeAsync
                        _ = InvokeAsync(async () =>
                        {
                            try
                            {
                                // Check cancellation before performing update
                                if (cancellationToken.IsCancellationRequested) return;
                                
                                StateHasChanged();
                                
                                // Auto-scroll if enabled and user is at bottom
                                if (autoScroll && isScrolledToBottom && !cancellationToken.IsCancellationRequested)
                                {
                                    // Small delay to ensure content is rendered
                                    await Task.Delay(50, cancellationToken);
                                    
                                    // Check cancellation again before scrolling
                                    if (!cancellationToken.IsCancellationRequested)
                                    {
                                        await ScrollToBottom();
                                    }
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                // Operation was cancelled, which is expected when disposing
                                return;
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"Error in batched update: {ex.Message}");
                            }
                        });
                    }
                    
                    // Clean up timer
                    lock (_updateLock)
                    {
                        if (!_updatePending)
                        {
                            _updateTimer?.Dispose();
                            _updateTimer = null;
                        }
                    }
                }, null, _updateDelayMs, System.Threading.Timeout.Infinite);
            }
        }

        /// <summary>
        /// Clear all logs
        /// </summary>
        private async Task ClearLogs()
        {
            await LogService.ClearLogsAsync();
            // After a clear there is nothing above the view, so following new messages resumes.
            isScrolledToBottom = true;
            
            if (autoScroll)
            {
                await Task.Delay(50);
                await ScrollToBottom();
            }
        }

        /// <summary>
        /// Export logs to JSON
        /// </summary>
        private async Task ExportLogs()
        {
            try
            {
                // At most 1000 entries are exported, more than the 100 shown.
                var json = LogService.ExportLogsAsJson(1000);
                var fileName = $"clouddrive-logs-{DateTime.Now:yyyy-MM-dd-HH-mm-ss}.json";
                
                // Trigger download using a data URL
                var base64Json = "data:application/json;base64," + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json));
                
                await JSRuntime.InvokeVoidAsync("eval", $@"
                const a = document.createElement('a');
                a.href = '{base64Json}';
                a.download = '{fileName}';
                document.body.appendChild(a);
                a.click();
                document.body.removeChild(a);
            ");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error exporting logs: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle scroll events to detect when user scrolls up
        /// </summary>
        private async void OnScroll()
        {
            // Scroll events arrive rapidly; while one interop check is in flight the others are
            // ignored, so the stored position may lag by one event.
            if (isScrolling) return;
            
            isScrolling = true;
            try
            {
                // Simple check to see if we're near the bottom
                var isAtBottom = await JSRuntime.InvokeAsync<bool>("isScrolledToBottom", logContentElement);
                isScrolledToBottom = isAtBottom;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error checking scroll position: {ex.Message}");
                // Fallback - assume we're at bottom
                isScrolledToBottom = true;
            }
            finally
            {
                isScrolling = false;
            }
        }

        /// <summary>
        /// Scroll to the bottom of the log
        /// </summary>
        private async Task ScrollToBottom()
        {
            try
            {
                await JSRuntime.InvokeVoidAsync("scrollToBottom", logContentElement);
                isScrolledToBottom = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error scrolling to bottom: {ex.Message}");
            }
        }

        /// <summary>
        /// Get abbreviated log level for display
        /// </summary>
        private string GetLogLevelAbbr(LogMessage.Types.LogLevel level)
        {
            return level switch
            {
                LogMessage.Types.LogLevel.Trace => "TRC",
                LogMessage.Types.LogLevel.Debug => "DBG",
                LogMessage.Types.LogLevel.Info => "INF",
                LogMessage.Types.LogLevel.Warn => "WRN",
                LogMessage.Types.LogLevel.Error => "ERR",
                _ => "UNK"
            };
        }

        /// <summary>
        /// Load realtime log level from system settings
        /// </summary>
        private async Task LoadRealtimeLogLevel()
        {
            try
            {
                // The loaded value is written to the backing field directly, but the flag also
                // stops the setter from echoing the loaded level back to the server as a save.
                isLoadingSettings = true; // Set flag before loading
                
                var settings = await CloudDriveService.GetSystemSettingsAsync();
                if (settings != null && settings.HasRealtimeLogLevel)
                {
                    // The enum name, e.g. "Warn", matches the option values in the select so the
                    // bound value displays correctly.
                    selectedLogLevel = settings.RealtimeLogLevel.ToString();
                }
                else
                {
                    // Default to Info if no setting found
                    selectedLogLevel = "Info";
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error loading realtime log level: {ex.Message}");
                selectedLogLevel = "Info"; // Fallback
            }
            finally
            {
                isLoadingSettings = false; // Always reset flag
            }
        }

        /// <summary>
        /// Save realtime log level to system settings
        /// </summary>
        private async Task SaveRealtimeLogLevel()
        {
            try
            {
                // Values that do not parse to a LogLevel are silently not saved and show no toast.
                if (Enum.TryParse<LogLevel>(selectedLogLevel, out var logLevel))
                {
                    var systemSettings = new SystemSettings
                    {
                        RealtimeLogLevel = logLevel
                    };
                    
                    var success = await CloudDriveService.SetSystemSettingsAsync(systemSettings);
                    if (success)
                    {
                        // Show success toast
                        await InvokeAsync(() => ToastService.ShowSuccess(Localizer["SettingSavedSuccessfully", Localizer["RealtimeLogLevel"]], 5000));
                    }
                    else
                    {
                        // Show error toast
                        await InvokeAsync(() => ToastService.ShowError(Localizer["FailedToSaveSetting", Localizer["RealtimeLogLevel"]], 5000));
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error saving realtime log level: {ex.Message}");
                
                // Show error toast
                await InvokeAsync(() => ToastService.ShowError(Localizer["FailedToSaveSetting", Localizer["RealtimeLogLevel"]], 5000));
            }
        }

        /// <summary>
        /// Unsubscribing first stops new batches from being scheduled; cancelling then prevents a
        /// queued render from touching a disposed component.
        /// </summary>
        public void Dispose()
        {
            // Unsubscribe from events
            LogService.LogAdded -= OnLogServiceLogAdded;
            LogService.LogsCleared -= OnLogServiceLogsCleared;
            
            // Clean up timer and cancellation token
            _updateCancellationTokenSource?.Cancel();
            _updateCancellationTokenSource?.Dispose();
            _updateCancellationTokenSource = null;
            
            _updateTimer?.Dispose();
            _updateTimer = null;
        }
    }
}
