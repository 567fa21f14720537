/*
 * Keeps one long-lived server push stream open for the browser app and turns its messages into
 * cached state, .NET events and toasts. StartAsync builds the CloudDriveService client, tries to
 * attach a sign-in token and launches HandlePushMessagesAsync. That loop runs until cancellation
 * or disposal: it waits while no token is available, reads the stream, and reconnects after a
 * delay that grows with each failure. HandlePushMessage routes each message to a handler that
 * updates task counts, the version, the update flags or the merge-task progress toasts, or clears
 * sign-in data on a forced exit. Components read the public properties and subscribe to the
 * events. StopAsync, RestartServiceAsync and Dispose end the loop by cancelling its token, and
 * NotifyAuthenticationChangedAsync refreshes the token and status after sign-in or sign-out.
 */
using CloudDriveSrv.Protos;
using Grpc.Core;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using System.Net.Http;
using CloudDriveModern;
using CloudDriveModern.Resources;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Localization;

namespace CloudDriveModern.Services
{
    /// <summary>
    /// Background service to handle push messages from CloudDrive2 server
    /// </summary>
    public partial class PushMessageService : IDisposable
    {
        // Track if About page is currently active (for suppressing duplicate hamburger notifications)
        public static bool IsAboutPageActive { get; set; } = false;
        
        // Tracking ID for update progress toast
        private string? _updateProgressToastId;
        
        /// <summary>
        /// Event fired when task count is updated
        /// </summary>
        public event EventHandler<TaskCountUpdatedEventArgs>? TaskCountUpdated;
        
        /// <summary>
        /// Event fired when server health status changes
        /// </summary>
        public event EventHandler<ServerHealthChangedEventArgs>? ServerHealthChanged;
        
        /// <summary>
        /// Event fired when file system changes occur
        /// </summary>
        public event EventHandler<FileSystemChangeEventArgs>? FileSystemChanged;
        
        /// <summary>
        /// Event fired when update status changes
        /// </summary>
        public event EventHandler<UpdateStatusEventArgs>? UpdateStatusChanged;
        
        /// <summary>
        /// Event fired when the server version changes
        /// </summary>
        public event EventHandler<VersionEventArgs>? VersionChanged;
        
        /// <summary>
        /// Event fired when a log message is received
        /// </summary>
        public event EventHandler<LogMessageEventArgs>? LogMessageReceived;
        
        // Flag indicating that both client (Blazor WASM) and cloud drive updates are ready
        public bool HasUpdateReady { get; private set; }
        // Flag indicating that an update is available
        public bool HasUpdateAvailable { get; private set; }
        
        /// <summary>
        /// Event fired when the update indicator (hamburger menu dot) should be refreshed
        /// </summary>
        public event EventHandler? UpdateIndicatorChanged;
        
        // Track current indicator state
        private bool _hasUpdateIndicator;
        
        // Centralized method to update indicator and notify
        private void UpdateIndicatorAndNotify()
        {
            // The dot reflects either flag, a ready update or an available one. Example:
            // HasUpdateAvailable is already true and HasUpdateReady turns true, so the combined
            // value stays true and no event is raised. The event fires only when the combined
            // value flips.
            var newIndicator = this.HasUpdateReady || this.HasUpdateAvailable;
            
            if (newIndicator != _hasUpdateIndicator)
            {
                _hasUpdateIndicator = newIndicator;
                // Subscriber exceptions are caught and logged, so a failing handler cannot abort
                // the push-message handler that called this method.
                try
                {
                    UpdateIndicatorChanged?.Invoke(this, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[ERROR] PushMessageService: Error notifying UpdateIndicatorChanged: {ex.Message}");
                }
            }
        }
        
        /// <summary>
        /// Gets the current task counts
        /// </summary>
        public int CopyTaskCount { get; private set; }
        public int DownloadTaskCount { get; private set; }
        public int UploadTaskCount { get; private set; }
        
        /// <summary>
        /// Gets the server health status
        /// </summary>
        public bool IsServerHealthy { get; private set; }
        
        // Merge task toast tracking
        private readonly Dictionary<string, string> _mergeTaskToastIds = new Dictionary<string, string>();
        /// <summary>
        /// Merge-task bookkeeping, all keyed by the string "source -&gt; dest". The map above links
        /// a task key to its live progress toast. This one links a toast id back to the two paths,
        /// so a toast button can cancel the right task. The two below hold the status at which the
        /// user closed a toast and the last status seen from the server.
        /// </summary>
        private readonly Dictionary<string, (string sourcePath, string destPath)> _mergeTaskByToastId = new Dictionary<string, (string sourcePath, string destPath)>();
        /// <summary>
        /// A task key stays here only while the server keeps reporting the status it had when its
        /// toast was closed; any other status clears the entry in HandleMergeTasksMessage.
        /// </summary>
        private readonly Dictionary<string, CloudDriveSrv.Protos.MergeTask.Types.TaskStatus> _mergeTaskSuppressedStatus = new Dictionary<string, CloudDriveSrv.Protos.MergeTask.Types.TaskStatus>();
        /// <summary>
        /// Written for every task in every MergeTasks batch, so HandleToastAction can read the
        /// status at the moment a toast is closed. Entries are not removed, so a task key seen
        /// again later is compared against its earlier status.
        /// </summary>
        private readonly Dictionary<string, CloudDriveSrv.Protos.MergeTask.Types.TaskStatus> _lastMergeTaskStatus = new Dictionary<string, CloudDriveSrv.Protos.MergeTask.Types.TaskStatus>();
        
        /// <summary>
        /// Gets the current server version
        /// </summary>
        public string CloudDriveVersion { get; private set; } = "";
        
        /// <summary>
        /// Gets the current server status message
        /// </summary>
        public string ServerStatusMessage { get; private set; } = "Connecting...";


        private readonly NavigationManager _navigationManager;
        private readonly IJSRuntime _jsRuntime;
        private readonly IServiceProvider _serviceProvider;
        private readonly GlobalErrorService _globalErrorService;
        private readonly ToastService _toastService;
        private readonly IStringLocalizer<SharedResources> _localizer;
        /// <summary>
        /// Created only in StartAsync. While it is null, SetAuthenticationTokenAsync returns false
        /// and NotifyAuthenticationChangedAsync does nothing, so the read loop only waits.
        /// </summary>
        private CloudDriveService? _cloudDriveService;
        /// <summary>
        /// Owned by the running loop. StopAsync cancels it and drops the reference, so a later
        /// StartAsync creates a fresh one.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;
        /// <summary>
        /// A non-null value marks the loop as started. StartAsync refuses to run again until
        /// StopAsync has awaited the task and set it back to null.
        /// </summary>
        private Task? _backgroundTask;
        /// <summary>
        /// Set once by Dispose. The read loop, StartAsync and NotifyAuthenticationChangedAsync all
        /// check it and stop early.
        /// </summary>
        private bool _disposed = false;
        
        // Connection state tracking
        private int _connectionRetryCount = 0;
        /// <summary>
        /// Failures 1 to 4 in a row show the generic "Reconnecting..." status; from the fifth on,
        /// the status shows the short reason from GetFriendlyErrorMessage. Every received message
        /// resets the counter.
        /// </summary>
        private const int MAX_RETRIES_BEFORE_STATUS_UPDATE = 5; // Only used for status messages
        
        /// <summary>
        /// Dependencies arrive by injection, while AuthenticationService is resolved from
        /// _serviceProvider each time it is needed. The toast action subscription made here is the
        /// one Dispose removes.
        /// </summary>
        public PushMessageService(
            NavigationManager navigationManager,
            IJSRuntime jsRuntime,
            IServiceProvider serviceProvider,
            GlobalErrorService globalErrorService,
            ToastService toastService,
            IStringLocalizer<SharedResources> localizer)
        {
            _navigationManager = navigationManager;
            _jsRuntime = jsRuntime;
            _serviceProvider = serviceProvider;
            _globalErrorService = globalErrorService;
            _toastService = toastService;
            _localizer = localizer;

            // Wire up toast action listener to support "cancel-merge" and other actions
            _toastService.OnToastAction += HandleToastAction;
        }
        
        /// <summary>
        /// Start the push message service
        /// </summary>
        public async Task StartAsync()
        {
            // A second call while the loop is running, or any call after Dispose, is ignored.
            // StopAsync must finish first before a restart can build a new client and loop.
            if (_backgroundTask != null || _disposed)
            {
                return;
            }
            
            // Create service instance
            _cloudDriveService = new CloudDriveService(_navigationManager, _globalErrorService, _jsRuntime);
            
            // Try to set authentication token, but don't fail if not authenticated yet
            var authSetSuccessfully = await SetAuthenticationTokenAsync();
            // Not being signed in is not treated as an error here. The loop started below keeps
            // polling every second until SetAuthenticationTokenAsync succeeds.
            if (!authSetSuccessfully)
            {
                Console.WriteLine("[DEBUG] PushMessageService: User not authenticated, will start service but wait for authentication");
                // Don't update server health here - let the authentication change notification handle it
            }
            else
            {
                // User authenticated successfully, update status to connecting
                UpdateServerHealth(false, "Connecting to server...");
            }
            
            // Create cancellation token for background task
            _cancellationTokenSource = new CancellationTokenSource();
            
            // Start background task for handling push messages
            _backgroundTask = HandlePushMessagesAsync(_cancellationTokenSource.Token);
        }
        
        /// <summary>
        /// Stop the push message service
        /// </summary>
        public async Task StopAsync()
        {
            if (_cancellationTokenSource != null)
            {
                // Cancelling first ends both the pending delay and the stream read in the loop, so
                // the await below returns quickly.
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource = null;
            }
            
            // The status is set to "Disconnecting..." even when no loop was ever started.
            UpdateServerHealth(false, "Disconnecting...");
            
            if (_backgroundTask != null)
            {
                try
                {
                    // On cancellation the loop normally ends by break rather than by throwing, so
                    // these catch blocks cover rarer cases. The finally block clears the task
                    // reference either way, so StartAsync can run again.
                    await _backgroundTask;
                }
                catch (OperationCanceledException)
                {
                    // Expected when cancellation token is triggered
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[ERROR] PushMessageService: Error stopping background task: {ex.Message}");
                }
                finally
                {
                    _backgroundTask = null;
                }
            }
        }
        
        /// <summary>
        /// Reads the push stream until cancelled. Without a token it waits for sign-in (the token is
        /// read again before every connect); after an error or a closed stream it reconnects after
        /// a delay that grows with the retries, up to 30 s.
        /// </summary>
        private async Task HandlePushMessagesAsync(CancellationToken cancellationToken)
        {
            // Each pass is one connection attempt. The condition is checked again after every
            // attempt and delay, so Dispose takes effect at the next pass even without
            // cancellation.
            while (!cancellationToken.IsCancellationRequested && !_disposed)
            {
                try
                {
                    // The token is set again before every connect, so a token obtained by a later
                    // sign-in is used on the next attempt. This wait path skips the backoff below
                    // and leaves _connectionRetryCount unchanged.
                    if (_cloudDriveService == null || !await SetAuthenticationTokenAsync())
                    {
                        await Task.Delay(1000, cancellationToken);
                        continue;
                    }

                    // The call object is disposed when this attempt ends, whether the stream
                    // closes normally or throws.
                    using var call = _cloudDriveService.GetPushMessageStream(cancellationToken);
                    await foreach (var message in call.ResponseStream.ReadAllAsync(cancellationToken))
                    {
                        // Any received message proves the link works, so the retry count resets
                        // and health becomes Connected. UpdateServerHealth raises its event only
                        // on the first message after a change, not on every message.
                        _connectionRetryCount = 0;
                        UpdateServerHealth(true, "Connected");
                        // Messages are handled one at a time in arrival order. HandlePushMessage
                        // catches its own errors, so one bad message does not break the stream.
                        await HandlePushMessage(message);
                    }
                    // Reached when the server closes the stream without an error. The retry count
                    // is not increased, so the next attempt waits as briefly as the current count
                    // allows.
                    UpdateServerHealth(false, "Reconnecting...");
                }
                catch (Exception) when (cancellationToken.IsCancellationRequested)
                {
                    // The exception filter matches only after cancellation was requested, so
                    // errors caused by stopping end the loop without being counted or logged.
                    break;
                }
                catch (Exception ex)
                {
                    // Any other failure counts toward both the backoff delay and the choice of
                    // status text.
                    _connectionRetryCount++;
                    Console.WriteLine($"[ERROR] PushMessageService: Push stream failed (attempt {_connectionRetryCount}): {ex.Message}");
                    UpdateServerHealth(false, _connectionRetryCount >= MAX_RETRIES_BEFORE_STATUS_UPDATE ? GetFriendlyErrorMessage(ex) : "Reconnecting...");
                }

                try
                {
                    // The delay in seconds is 2 raised to the retry count, with the exponent
                    // capped at 5 and the result at 30. Counts 0, 1, 2, 3 and 4 give 1, 2, 4, 8
                    // and 16 s; 5 or more gives 32, capped to 30 s. A cancelled delay throws and
                    // ends the loop.
                    await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, 1 << Math.Min(_connectionRetryCount, 5))), cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Handle individual push messages
        /// </summary>
        private async Task HandlePushMessage(CloudDrivePushMessage message)
        {
            try
            {
                // Message types not listed here fall to the default case and are ignored.
                switch (message.MessageType)
                {
                    case CloudDrivePushMessage.Types.MessageType.DownloaderCount:
                    case CloudDrivePushMessage.Types.MessageType.UploaderCount:
                    case CloudDrivePushMessage.Types.MessageType.CopyTaskCount:
                        // All three count types share one handler, because it reads every count
                        // from TransferTaskStatus whichever type arrived.
                        await HandleTaskCountMessage(message);
                        break;

                    case CloudDrivePushMessage.Types.MessageType.UpdateStatus:
                        HandleUpdateStatusMessage(message);
                        break;
                    case CloudDrivePushMessage.Types.MessageType.ForceExit:
                        await HandleForceExitMessage();
                        break;
                        
                    case CloudDrivePushMessage.Types.MessageType.FileSystemChange:
                        await HandleFileSystemChangeMessage(message);
                        break;
                        
                    case CloudDrivePushMessage.Types.MessageType.LogMessage:
                        HandleLogMessage(message);
                        break;
                    case CloudDrivePushMessage.Types.MessageType.MergeTasks:
                        HandleMergeTasksMessage(message);
                        break;

                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] PushMessageService: Error handling push message: {ex.Message}");
            }
        }

        // Handle toast actions coming from ToastService (e.g. cancel-merge)
        private void HandleToastAction(string toastId, string actionKey)
        {
            try
            {
                // Only toasts created by HandleMergeTasksMessage are in this map, so actions on
                // any other toast are ignored here.
                if (_mergeTaskByToastId.TryGetValue(toastId, out var pair))
                {
                    // Matches any action key that begins with "cancel-merge". The cancel request
                    // runs on a separate task, so the toast callback returns at once. The toast
                    // stays open until a later MergeTasks update reports a terminal status. If the
                    // request throws, the toast is completed as failed and its map entries are
                    // kept.
                    if (actionKey.StartsWith("cancel-merge", StringComparison.Ordinal))
                    {
                        Task.Run(async () =>
                        {
                            try
                            {
                                if (_cloudDriveService != null)
                                {
                                    // The value 95 only marks that cancelling was requested; the
                                    // next status update for the task replaces it.
                                    _toastService.UpdateProgress(toastId, 95, _localizer["CancellingMerge"]);
                                    await _cloudDriveService.CancelMergeTaskAsync(pair.sourcePath, pair.destPath);
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"[ERROR] PushMessageService: CancelMergeTask failed: {ex.Message}");
                                _toastService.CompleteProgress(toastId, _localizer["MergeFailed"], "error");
                            }
                        });
                    }
                    else if (actionKey == "close") // closed by user -> suppress further updates for this specific task only
                    {
                        // Builds the same "source -> dest" key that HandleMergeTasksMessage uses.
                        // If no status was ever recorded for it, Running is assumed.
                        var taskKey = pair.sourcePath + " -> " + pair.destPath;
                        var lastStatus = _lastMergeTaskStatus.TryGetValue(taskKey, out var s) ? s : CloudDriveSrv.Protos.MergeTask.Types.TaskStatus.Running;
                        // Suppress future updates for this task key while it remains unchanged
                        _mergeTaskSuppressedStatus[taskKey] = lastStatus;
                        // Remove mapping for this toast id only after suppression to prevent re-creation
                        _mergeTaskByToastId.Remove(toastId);
                        // With both maps cleared and suppression set, a later update with the same
                        // status is skipped. An update with a new status finds no toast and opens
                        // a new one only if it is Pending or Running.
                        _mergeTaskToastIds.Remove(taskKey);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] PushMessageService: HandleToastAction error: {ex.Message}");
            }
        }

        // Merge task progress handling
        private void HandleMergeTasksMessage(CloudDrivePushMessage message)
        {
            try
            {
                // One message may list several tasks, and each is handled on its own. An exception
                // from any task is caught by the outer handler and skips the rest of that batch.
                if (message.MergeTaskUpdate == null)
                {
                    Console.WriteLine("[WARNING] PushMessageService: MergeTasks message without data");
                    return;
                }

                foreach (var mergeTask in message.MergeTaskUpdate.MergeTasks)
                {
                    // Tasks are identified only by their two paths, so two tasks with the same
                    // source and destination share one toast and one status history.
                    var key = mergeTask.SourcePath + " -> " + mergeTask.DestPath;
                    var currentStatus = mergeTask.Status;
                    // If backend status changed since last observed, clear any suppression for this key
                    if (_lastMergeTaskStatus.TryGetValue(key, out var prevStatus) && prevStatus != currentStatus)
                    {
                        _mergeTaskSuppressedStatus.Remove(key);
                    }
                    _lastMergeTaskStatus[key] = currentStatus;

                    // If user closed the toast without completing, ignore further progress of this task only,
                    // but continue processing other tasks in the same batch
                    if (_mergeTaskSuppressedStatus.TryGetValue(key, out var suppressedStatus) && suppressedStatus == currentStatus)
                    {
                        // Still allow cleanup on terminal statuses: if terminal, clear suppression and remove mapping
                        if (currentStatus == CloudDriveSrv.Protos.MergeTask.Types.TaskStatus.Completed ||
                            currentStatus == CloudDriveSrv.Protos.MergeTask.Types.TaskStatus.Failed ||
                            currentStatus == CloudDriveSrv.Protos.MergeTask.Types.TaskStatus.Cancelled)
                        {
                            // On a terminal status the toast-id entry is dropped, but the
                            // suppression entry stays until the reported status changes.
                            _mergeTaskToastIds.Remove(key);
                        }
                        continue;
                    }

                    // A task without a toast gets one only while it is Pending or Running. Tracing
                    // the closed-toast example: a later Completed clears the suppression above,
                    // finds no toast here and is skipped, so no new toast appears.
                    if (!_mergeTaskToastIds.TryGetValue(key, out var toastId))
                    {
                        if (mergeTask.Status != CloudDriveSrv.Protos.MergeTask.Types.TaskStatus.Pending &&
                            mergeTask.Status != CloudDriveSrv.Protos.MergeTask.Types.TaskStatus.Running)
                        {
                            // Ignore terminal updates for unknown tasks to avoid stray toasts
                            continue;
                        }

                        var srcLeaf = GetPathLeaf(mergeTask.SourcePath);
                        // Compute operation string defensively: try OperationType (scalar from REST), else Move
                        string opType = "Move";
                        try
                        {
                            // OperationType is looked up by reflection, so a message type without
                            // that property falls back to Move. Convert.ToInt32 turns the enum
                            // value into its number for the comparison, and any value other than
                            // Copy is shown as Move.
                            var prop = mergeTask.GetType().GetProperty("OperationType");
                            if (prop != null)
                            {
                                var val = prop.GetValue(mergeTask);
                                var intVal = Convert.ToInt32(val);
                                opType = intVal == (int)CloudDriveSrv.Protos.MergeTask.Types.OperationType.Copy ? _localizer["Copy"] : _localizer["Move"];
                            }
                            else
                            {
                                opType = _localizer["Move"];
                            }
                        }
                        catch
                        {
                            opType = _localizer["Move"];
                        }
                        // Conflict policy (scalar)
                        var policyEnum = mergeTask.ConflictPolicy;
                        // A policy not listed shows the word "Policy" itself as its text.
                        string policyText = policyEnum switch {
                            CloudDriveSrv.Protos.MoveFileRequest.Types.ConflictPolicy.Overwrite => _localizer["Overwrite"],
                            CloudDriveSrv.Protos.MoveFileRequest.Types.ConflictPolicy.Rename => _localizer["Rename"],
                            CloudDriveSrv.Protos.MoveFileRequest.Types.ConflictPolicy.Skip => _localizer["Skip"],
                            _ => _localizer["Policy"]
                        };
                        // The only button is "cancel-merge", which HandleToastAction recognises
                        // through the toast id recorded below.
                        var actions = new List<ToastAction> { new ToastAction { ActionKey = "cancel-merge", Label = _localizer["Cancel"], Icon = "fa-stop", CssClass = "danger" } };
                        // Example: a source of "/a/photos/" puts the leaf "photos" into the
                        // localized MergingItem text, followed by the operation and the policy,
                        // separated by bullets.
                        var title = $"{_localizer["MergingItem", srcLeaf]} • {opType} • {_localizer["Policy"]}: {policyText}";
                        toastId = _toastService.ShowProgress(title, "info", actions);
                        // Both directions of the mapping are stored together, and every terminal
                        // branch below removes both.
                        _mergeTaskToastIds[key] = toastId;
                        _mergeTaskByToastId[toastId] = (mergeTask.SourcePath, mergeTask.DestPath);
                    }

                    // The leaf and the operation label are worked out again on every update, so
                    // the progress text follows the same rules as the title even for toasts
                    // created earlier.
                    var leafName = GetPathLeaf(mergeTask.SourcePath);
                    // Compute operation string defensively: try OperationType (scalar from REST), else Move
                    string progressOperationText = "Move";
                    try
                    {
                        var prop = mergeTask.GetType().GetProperty("OperationType");
                        if (prop != null)
                        {
                            var val = prop.GetValue(mergeTask);
                            var intVal = Convert.ToInt32(val);
                            progressOperationText = intVal == (int)CloudDriveSrv.Protos.MergeTask.Types.OperationType.Copy ? _localizer["Copy"] : _localizer["Move"];
                        }
                        else
                        {
                            progressOperationText = _localizer["Move"];
                        }
                    }
                    catch
                    {
                        progressOperationText = _localizer["Move"];
                    }
                    // The localized template receives the leaf name, the merged folder count and
                    // the merged file count as arguments 0, 1 and 2.
                    var progressText = progressOperationText + ": " + string.Format(_localizer["MergingProgressWithName"], leafName, mergeTask.MergedFolders, mergeTask.MergedFiles);

                    // Only the Pending (10) and Running (50) values reach UpdateProgress. Terminal
                    // statuses go through CompleteProgress below and never use their 100, and
                    // unknown statuses show 0.
                    var progress = mergeTask.Status switch
                    {
                        CloudDriveSrv.Protos.MergeTask.Types.TaskStatus.Pending => 10,
                        CloudDriveSrv.Protos.MergeTask.Types.TaskStatus.Running => 50,
                        CloudDriveSrv.Protos.MergeTask.Types.TaskStatus.Completed => 100,
                        CloudDriveSrv.Protos.MergeTask.Types.TaskStatus.Failed => 100,
                        CloudDriveSrv.Protos.MergeTask.Types.TaskStatus.Cancelled => 100,
                        _ => 0
                    };

                    // Each terminal branch completes the toast and removes the task from the toast
                    // and suppression maps. A repeated terminal update then finds no toast and is
                    // skipped by the check above.
                    if (mergeTask.Status == CloudDriveSrv.Protos.MergeTask.Types.TaskStatus.Completed)
                    {
                        _toastService.CompleteProgress(toastId, _localizer["MergeCompleted"], "success");
                        _mergeTaskToastIds.Remove(key);
                        _mergeTaskByToastId.Remove(toastId);
                        _mergeTaskSuppressedStatus.Remove(key);
                    }
                    else if (mergeTask.Status == CloudDriveSrv.Protos.MergeTask.Types.TaskStatus.Failed)
                    {
                        // A non-empty server error text is inserted into the localized
                        // MergeFailedWithError template; otherwise the plain failure text is used.
                        var msg = string.IsNullOrEmpty(mergeTask.ErrorMessage) ? _localizer["MergeFailed"] : string.Format(_localizer["MergeFailedWithError"], mergeTask.ErrorMessage);
                        _toastService.CompleteProgress(toastId, msg, "error");
                        _mergeTaskToastIds.Remove(key);
                        _mergeTaskByToastId.Remove(toastId);
                        _mergeTaskSuppressedStatus.Remove(key);
                    }
                    else if (mergeTask.Status == CloudDriveSrv.Protos.MergeTask.Types.TaskStatus.Cancelled)
                    {
                        // Show immediately as terminal negative state; remove cancel action
                        _toastService.CompleteProgress(toastId, _localizer["MergeCancelled"], "warning");
                        _mergeTaskToastIds.Remove(key);
                        _mergeTaskByToastId.Remove(toastId);
                        _mergeTaskSuppressedStatus.Remove(key);
                    }
                    else
                    {
                        _toastService.UpdateProgress(toastId, progress, progressText);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] PushMessageService: Error handling merge tasks: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the last path segment. "/a/b/" becomes "/a/b" and then "b"; "C:\x\y" becomes
        /// "C:/x/y" and then "y". A name with no slash is returned as it is, and "/" trims to
        /// empty, so the result is empty.
        /// </summary>
        private static string GetPathLeaf(string path)
        {
            if (string.IsNullOrEmpty(path)) return string.Empty;
            // Normalize any accidental backslashes to forward slashes
            var normalized = path.Replace('\\', '/');
            // Trim a trailing slash if present
            if (normalized.EndsWith('/')) normalized = normalized.TrimEnd('/');
            var idx = normalized.LastIndexOf('/');
            return idx >= 0 ? normalized[(idx + 1)..] : normalized;
        }
        
        /// <summary>
        /// Handle force exit messages
        /// </summary>
        private Task HandleForceExitMessage()
        {
            try
            {
                // Cached counts and health are cleared first, so listeners see the disconnected
                // state before any sign-in data is removed.
                ClearData();
                // Directly clear local authentication data
                var authService = _serviceProvider.GetService<AuthenticationService>();

                // Sign-in data is removed on a separate task, so this method returns at once and
                // the read loop keeps running. Once the token is gone, SetAuthenticationTokenAsync
                // fails and the loop waits for a new sign-in.
                if (authService != null)
                {
                    // Use Task.Run to avoid blocking and handle errors gracefully
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await authService.ClearAllLocalStorageAsync();

                            // Add a small delay to ensure cleanup completes
                            await Task.Delay(100);
                           
                            // The token is removed only after local storage is cleared and a 100
                            // ms pause. If either step throws, the page is reloaded instead.
                            await authService.RemoveTokenAsync();
                            
                            Console.WriteLine("[DEBUG] PushMessageService: Authentication cleared after FORCE_EXIT");
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"[ERROR] PushMessageService: Error clearing auth data in FORCE_EXIT: {ex.Message}");
                            
                            // Fallback: Try to reload the page to clear the app state
                            try
                            {
                                await _jsRuntime.InvokeVoidAsync("location.reload");
                                Console.WriteLine("[DEBUG] PushMessageService: Reloaded page as fallback");
                            }
                            catch (Exception reloadEx)
                            {
                                Console.WriteLine($"[ERROR] PushMessageService: Failed to reload page: {reloadEx.Message}");
                            }
                        }
                    });
                    
                    // Update server health to show disconnected
                    UpdateServerHealth(false, "Forced logout - redirecting to login");
                }
                else
                {
                    // Without an AuthenticationService nothing can clear sign-in data, so
                    // reloading the page is the only reset attempted. Health keeps the
                    // "Disconnected" text set by ClearData.
                    Console.WriteLine("[ERROR] PushMessageService: Could not resolve AuthenticationService for FORCE_EXIT");
                    
                    // Fallback: Try to reload the page
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await _jsRuntime.InvokeVoidAsync("location.reload");
                            Console.WriteLine("[DEBUG] PushMessageService: Reloaded page as fallback");
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"[ERROR] PushMessageService: Failed to reload page: {ex.Message}");
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // Reached only if ClearData or resolving the service throws. A page reload is then
                // the last attempt to reset the app.
                Console.WriteLine($"[ERROR] PushMessageService: Failed to handle FORCE_EXIT message: {ex.Message}");
                
                // Last resort: Try to reload the page
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await _jsRuntime.InvokeVoidAsync("location.reload");
                    }
                    catch (Exception reloadEx)
                    {
                        Console.WriteLine($"[ERROR] PushMessageService: Could not reload page either: {reloadEx.Message}");
                    }
                });
            }
            
            // All the work above is fire-and-forget, so the returned task is always already
            // complete.
            return Task.CompletedTask;
        }
        
        /// <summary>
        /// Handle task count update messages
        /// </summary>
        private Task HandleTaskCountMessage(CloudDrivePushMessage message)
        {
            // Without TransferTaskStatus the counts, version and update flag all stay as they are.
            if (message.TransferTaskStatus == null)
            {
                Console.WriteLine("[WARNING] PushMessageService: Task count message without TransferTaskStatus data");
                return Task.CompletedTask;
            }
            
            var transferStatus = message.TransferTaskStatus;
            bool shouldNotify = false;
            bool indicatorChanged = false;
            
            // Update server version if available
            if (!string.IsNullOrEmpty(transferStatus.ClouddriveVersion) && 
                this.CloudDriveVersion != transferStatus.ClouddriveVersion)
            {
                // CloudDriveVersion is updated from two message types, this one and UpdateStatus.
                // VersionChanged fires only when a non-empty version differs from the cached one.
                this.CloudDriveVersion = transferStatus.ClouddriveVersion;
                this.VersionChanged?.Invoke(this, new VersionEventArgs { Version = this.CloudDriveVersion });
            }
            
            // Update task counts from TransferTaskStatus
            var newCopyCount = (int)transferStatus.CopyTaskCount;
            // The three counts are compared one by one, but at most one TaskCountUpdated event is
            // raised per message, and it carries all three current values.
            var newDownloadCount = (int)transferStatus.DownloadCount;
            var newUploadCount = (int)transferStatus.UploadCount;
            
            if (CopyTaskCount != newCopyCount)
            {
                CopyTaskCount = newCopyCount;
                shouldNotify = true;
            }
            
            if (DownloadTaskCount != newDownloadCount)
            {
                DownloadTaskCount = newDownloadCount;
                shouldNotify = true;
            }
            
            if (UploadTaskCount != newUploadCount)
            {
                UploadTaskCount = newUploadCount;
                shouldNotify = true;
            }
            
            // Update update availability status
            if (HasUpdateAvailable != transferStatus.HasUpdate)
            {
                // HasUpdateAvailable mirrors the server's HasUpdate flag. UpdateIndicatorAndNotify
                // raises its event only if the combined indicator flips.
                HasUpdateAvailable = transferStatus.HasUpdate;
                indicatorChanged = true;
            }
            
            if (shouldNotify)
            {
                NotifyTaskCountUpdated();
            }
            
            if (indicatorChanged)
            {
                UpdateIndicatorAndNotify();
            }
            
            return Task.CompletedTask;
        }
        
        /// <summary>
        /// Handle file system change messages
        /// </summary>
        private Task HandleFileSystemChangeMessage(CloudDrivePushMessage message)
        {
            if (message.FileSystemChange == null)
                return Task.CompletedTask;
            
            var fileSystemChange = message.FileSystemChange;
            
            // Only broadcast file system change events if user is on Files page
            if (IsOnFilesPage())
            {
                // Changes that arrive while the user is on any other page are dropped, not queued,
                // so a Files page opened later never receives them.
                FileSystemChanged?.Invoke(this, new FileSystemChangeEventArgs { FileSystemChange = fileSystemChange });
            }
            
            return Task.CompletedTask;
        }

        private void HandleLogMessage(CloudDrivePushMessage message)
        {
            // Server sends time-based service logs ("Service Running", "System Package")
            var logMessage = message.LogMessage;
            if (logMessage == null)
            {
                Console.WriteLine("[WARNING] PushMessageService: Log message without LogMessage data");
                return;
            }
            
            // Fire an event so any page can react (e.g., AboutPage subscribes when open)
            try
            {
                // Every log message is passed on unfiltered; exceptions thrown by subscribers are
                // logged and ignored.
                LogMessageReceived?.Invoke(this, new LogMessageEventArgs { LogMessage = logMessage });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] PushMessageService: Error handling log message event: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Handle update status messages
        /// </summary>
        private void HandleUpdateStatusMessage(CloudDrivePushMessage message)
        {
            if (message.UpdateStatus == null)
            {
                Console.WriteLine("[WARNING] PushMessageService: Update status message without UpdateStatus data");
                return;
            }
            
            var updateStatus = message.UpdateStatus;
            
            // Update server version if available
            if (!string.IsNullOrEmpty(updateStatus.ClouddriveVersion) && 
                this.CloudDriveVersion != updateStatus.ClouddriveVersion)
            {
                this.CloudDriveVersion = updateStatus.ClouddriveVersion;
                this.VersionChanged?.Invoke(this, new VersionEventArgs { Version = this.CloudDriveVersion });
            }

            // The previous value is kept so the indicator is refreshed only when readiness
            // actually changes.
            var oldHasUpdateReady = this.HasUpdateReady;
            // HasUpdateReady is true only in the ReadyToUpdate phase, so any later phase,
            // including Downloading or UpdateSuccess, clears it.
            this.HasUpdateReady = updateStatus.UpdatePhase == CloudDriveSrv.Protos.UpdateStatus.Types.UpdatePhase.ReadyToUpdate;
            
            // Fire event for UI components to react to all UpdateStatus messages
            this.UpdateStatusChanged?.Invoke(this, new UpdateStatusEventArgs { UpdateStatus = updateStatus });

            if (oldHasUpdateReady != this.HasUpdateReady)
            {
                UpdateIndicatorAndNotify();
            }
            
            // Let UI components handle the update status messages
            // This service just monitors and forwards the events
            switch (updateStatus.UpdatePhase)
            {
                case CloudDriveSrv.Protos.UpdateStatus.Types.UpdatePhase.ReadyToUpdate:
                    Console.WriteLine("[INFO] PushMessageService: Update is ready to install");
                    break;
                    
                case CloudDriveSrv.Protos.UpdateStatus.Types.UpdatePhase.UpdateSuccess:
                    Console.WriteLine("[INFO] PushMessageService: Update completed successfully, server will restart");
                    // Only show countdown message if not on About page (to avoid duplication)
                    if (!PushMessageService.IsAboutPageActive)
                    {
                        Console.WriteLine("[DEBUG] PushMessageService: About page not active, showing update success countdown");
                        ShowUpdateSuccessCountdown();
                    }
                    else
                    {
                        Console.WriteLine("[DEBUG] PushMessageService: About page is active, skipping update success countdown");
                    }
                    break;

                case CloudDriveSrv.Protos.UpdateStatus.Types.UpdatePhase.Downloading:
                case CloudDriveSrv.Protos.UpdateStatus.Types.UpdatePhase.Updating:
                case CloudDriveSrv.Protos.UpdateStatus.Types.UpdatePhase.UpdateFailed:
                    // Only these three phases reach ShowUpdateToast, and only when the About page
                    // is not open. Phases not listed in this switch produce no toast.
                    Console.WriteLine($"[DEBUG] PushMessageService: Update phase {updateStatus.UpdatePhase}, IsAboutPageActive={PushMessageService.IsAboutPageActive}");
                    // Only show toast if not on About page (to avoid duplication)
                    if (!PushMessageService.IsAboutPageActive)
                    {
                        Console.WriteLine("[DEBUG] PushMessageService: About page not active, showing update toast");
                        ShowUpdateToast(updateStatus);
                    }
                    else
                    {
                        Console.WriteLine("[DEBUG] PushMessageService: About page is active, skipping update toast");
                    }
                    break;
                    
                case CloudDriveSrv.Protos.UpdateStatus.Types.UpdatePhase.NoUpdate:
                    // Don't show anything for already up-to-date status
                    break;
            }
        }
        
        /// <summary>
        /// Show update success message and reload the page after a delay
        /// </summary>
        private void ShowUpdateSuccessCountdown()
        {
            try
            {
                // Clear the progress toast if it exists
                if (_updateProgressToastId != null)
                {
                    // If a download or install toast is open, it is turned into the success
                    // message and its id cleared; otherwise a separate 10-second success toast is
                    // shown.
                    _toastService.CompleteProgress(_updateProgressToastId, "Update completed successfully! Page will reload automatically.", "success");
                    _updateProgressToastId = null;
                }
                else
                {
                    _toastService.ShowSuccess("Update completed successfully! Page will reload automatically.", 10000);
                }

                // The reload runs 10 seconds later on a continuation, whether or not the user
                // still has the toast open.
                Task.Delay(10000).ContinueWith(async _ =>
                    {
                        try
                        {
                            await _jsRuntime.InvokeVoidAsync("location.reload");
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"[ERROR] PushMessageService: Error reloading page: {ex.Message}");
                        }
                    });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] PushMessageService: Error showing update countdown: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Show update notification toast
        /// </summary>
        private void ShowUpdateToast(CloudDriveSrv.Protos.UpdateStatus updateStatus)
        {
            try
            {
                // Server text is used when present; the phase-based defaults apply only when the
                // message is empty.
                var message = !string.IsNullOrEmpty(updateStatus.Message) 
                    ? updateStatus.Message 
                    : updateStatus.UpdatePhase switch
                    {
                        CloudDriveSrv.Protos.UpdateStatus.Types.UpdatePhase.Downloading => "Downloading latest version...",
                        CloudDriveSrv.Protos.UpdateStatus.Types.UpdatePhase.Updating => "Installing update, please wait...",
                        CloudDriveSrv.Protos.UpdateStatus.Types.UpdatePhase.UpdateFailed => "Update failed, please try again later",
                        _ => "Update status changed"
                    };
                
                // Handle downloading phase with progress
                switch (updateStatus.UpdatePhase)
                {
                    case CloudDriveSrv.Protos.UpdateStatus.Types.UpdatePhase.Downloading:
                        // One progress toast is reused across Downloading messages. Its id is kept
                        // until UpdateSuccess or UpdateFailed completes it, or until ClearData
                        // forgets it.
                        if (_updateProgressToastId == null)
                        {
                            // Create progress toast with manual progress (no timer)
                            _updateProgressToastId = _toastService.ShowProgress("Update Progress", "info");
                            Console.WriteLine($"[DEBUG] PushMessageService: Created update progress toast with ID: {_updateProgressToastId}");
                        }
                        
                        // Update progress based on downloaded bytes
                        if (updateStatus.HasDownloadedBytes && updateStatus.HasTotalBytes && updateStatus.TotalBytes > 0)
                        {
                            // This is an integer percentage that rounds down: 52,428,800 of
                            // 104,857,600 bytes gives 50, shown as "50 MB / 100 MB - 50%". The
                            // TotalBytes > 0 check prevents division by zero, and without both
                            // byte fields the toast shows 50 with the plain message.
                            var downloadProgress = (int)((updateStatus.DownloadedBytes * 100) / updateStatus.TotalBytes);
                            var progressText = $"{FormatBytes(updateStatus.DownloadedBytes)} / {FormatBytes(updateStatus.TotalBytes)}";
                            var progressMessage = $"Downloading update... ({progressText} - {downloadProgress}%)";
                            
                            _toastService.UpdateProgress(_updateProgressToastId, downloadProgress, progressMessage);
                        }
                        else
                        {
                            // Fallback to simple message
                            _toastService.UpdateProgress(_updateProgressToastId, 50, message);
                        }
                        break;
                    case CloudDriveSrv.Protos.UpdateStatus.Types.UpdatePhase.Updating:
                        // Show progress indicator during installation phase
                        if (_updateProgressToastId != null)
                        {
                            // The value 90 marks the install phase on an existing toast; a toast
                            // created here gets no progress value of its own.
                            _toastService.UpdateProgress(_updateProgressToastId, 90, "Installing update, please wait...");
                        }
                        else
                        {
                            // Create new toast without auto-dismiss timer
                            _updateProgressToastId = _toastService.ShowProgress("Installing update, please wait...", "info");
                        }
                        break;
                    case CloudDriveSrv.Protos.UpdateStatus.Types.UpdatePhase.UpdateFailed:
                        // Show error state
                        if (_updateProgressToastId != null)
                        {
                            // The open toast is completed as an error and its id cleared, so a
                            // later Downloading message starts a new progress toast.
                            _toastService.CompleteProgress(_updateProgressToastId, "Update failed - please try again later", "error");
                            _updateProgressToastId = null; // Clear tracking
                        }
                        else
                        {
                            // Fallback to regular error toast with persistence
                            _toastService.ShowError(message, 5000);
                        }
                        break;
                    default:
                        _toastService.ShowInfo(message, 5000);
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] PushMessageService: Error showing update toast: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Format bytes into human readable format
        /// </summary>
        private string FormatBytes(ulong bytes)
        {
            // Divides by 1024 until the value is below 1024 or the unit reaches TB, then prints up
            // to two decimals. 1536 gives "1.5 KB", 1023 gives "1023 B" and 0 gives "0 B".
            string[] suffix = { "B", "KB", "MB", "GB", "TB" };
            double formattedSize = bytes;
            int order = 0;
            while (formattedSize >= 1024 && order < suffix.Length - 1)
            {
                order++;
                formattedSize /= 1024;
            }
            return $"{formattedSize:0.##} {suffix[order]}";
        }
        
        /// <summary>
        /// Check if user is currently on the Files page (root path)
        /// </summary>
        private bool IsOnFilesPage()
        {
            try
            {
                // Only the URI path is checked, lower-cased, so the query string and letter case
                // do not matter. Any path starting with "/files" counts, and a malformed URI
                // counts as not on the page.
                var currentUri = _navigationManager.Uri;
                var uri = new Uri(currentUri);
                var path = uri.AbsolutePath.ToLowerInvariant();
                
                // Files page is indicated by root path "/" or "/files"
                return path == "/" || path.StartsWith("/files");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] PushMessageService: Failed to check if on Files page: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Notify about task count updates
        /// </summary>
        private void NotifyTaskCountUpdated()
        {
            try
            {
                var eventArgs = new TaskCountUpdatedEventArgs
                {
                    CopyTaskCount = CopyTaskCount,
                    DownloadTaskCount = DownloadTaskCount,
                    UploadTaskCount = UploadTaskCount
                };
                
                TaskCountUpdated?.Invoke(this, eventArgs);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] PushMessageService: Error notifying task count update: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Update server health status
        /// </summary>
        private void UpdateServerHealth(bool isHealthy, string statusMessage)
        {
            // Listeners are notified only when the health flag or the text actually changes, so
            // the loop can call this for every message without raising repeated events.
            if (IsServerHealthy != isHealthy || ServerStatusMessage != statusMessage)
            {
                IsServerHealthy = isHealthy;
                ServerStatusMessage = statusMessage;

                try
                {
                    var eventArgs = new ServerHealthChangedEventArgs
                    {
                        IsHealthy = isHealthy,
                        StatusMessage = statusMessage
                    };
                    
                    ServerHealthChanged?.Invoke(this, eventArgs);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[ERROR] PushMessageService: Error notifying server health change: {ex.Message}");
                }
            }
        }
        
        /// <summary>
        /// Get user-friendly error message based on exception
        /// </summary>
        private string GetFriendlyErrorMessage(Exception ex)
        {
            // The checks are ordered, case-sensitive substring matches on the raw message, and the
            // first match wins. A message containing both "Failed to fetch" and "timeout" yields
            // "Network unavailable".
            var message = ex.Message;
            
            // Common connection issues
            if (message.Contains("ERR_CONNECTION_REFUSED"))
                return "Connection refused";
            if (message.Contains("ERR_NETWORK_CHANGED"))
                return "Network changed";
            if (message.Contains("ERR_INTERNET_DISCONNECTED"))
                return "No internet";
            if (message.Contains("ERR_INCOMPLETE_CHUNKED_ENCODING"))
                return "Server disconnected";
            if (message.Contains("Failed to fetch"))
                return "Network unavailable";
            if (message.Contains("network error"))
                return "Network error";
            if (message.Contains("timeout"))
                return "Connection timeout";
            
            // Default fallback
            return "Connection failed";
        }

        /// <summary>
        /// Set authentication token for gRPC calls
        /// </summary>
        private async Task<bool> SetAuthenticationTokenAsync()
        {
            try
            {
                // Before StartAsync has created the client there is nothing to attach a token to.
                if (_cloudDriveService == null)
                {
                    return false;
                }
                    
                // Directly check authentication status instead of relying on events
                var authenticationService = _serviceProvider.GetService<AuthenticationService>();
                if (authenticationService == null)
                {
                    Console.WriteLine("[ERROR] PushMessageService: Could not resolve AuthenticationService");
                    return false;
                }
                
                // Sign-in status is asked for afresh on each call rather than cached. True is
                // returned only when the client exists, the service resolves, the user is signed
                // in and a non-empty token was set on the client.
                var isAuthenticated = await authenticationService.IsAuthenticatedAsync();
                if (!isAuthenticated)
                {
                    Console.WriteLine("[DEBUG] PushMessageService: User not authenticated, skipping token setup");
                    return false;
                }
                
                var token = await authenticationService.GetTokenAsync();
                
                if (!string.IsNullOrEmpty(token))
                {
                    // The same client object is reused, so the read loop's next connect uses this
                    // token.
                    _cloudDriveService.SetJwtToken(token);
                    return true;
                }
                else
                {
                    Console.WriteLine("[WARNING] PushMessageService: No JWT token available for authentication");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] PushMessageService: Failed to set authentication token: {ex.Message}");
                return false;
            }
        }
        
        

        /// <summary>
        /// Notify service when authentication status changes
        /// </summary>
        public async Task NotifyAuthenticationChangedAsync()
        {
            try
            {
                // Before StartAsync there is no client to update, and after Dispose nothing should
                // change, so the call does nothing in either case.
                if (_disposed || _cloudDriveService == null)
                {
                    return;
                }
                    
                // The read loop also sets the token before each connect. This call refreshes the
                // client token and the displayed status at once.
                var authSuccess = await SetAuthenticationTokenAsync();
                
                if (!authSuccess)
                {
                    // User signed out - update all cached values
                    Console.WriteLine("[DEBUG] PushMessageService: User signed out, service will wait for authentication");
                    // Signing out clears counts and health but leaves the loop running. Once a
                    // connect finds no token, the loop waits in its one-second poll.
                    ClearData();
                    // Don't stop or dispose the service - just let it wait
                }
                else
                {
                    // Update status to connecting while service handles reconnection
                    UpdateServerHealth(false, "Reconnecting...");
                    // No auto-restart needed - service will naturally attempt to reconnect when needed
                    Console.WriteLine("[DEBUG] PushMessageService: User authenticated, service will attempt to reconnect");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] PushMessageService: Error in NotifyAuthenticationChangedAsync: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Restart the push message service (used when user authentication changes)
        /// </summary>
        public async Task RestartServiceAsync()
        {
            try
            {
                // Clear all cached state before restarting
                ClearData();
                
                // StopAsync awaits the old loop and clears _backgroundTask. StartAsync requires
                // that before it will create a new client and loop.
                await StopAsync();
                await StartAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] PushMessageService: Error restarting service: {ex.Message}");
            }
        }

        /// <summary>
        /// Resets the cached counts and health and forgets the update progress toast id. It then
        /// raises both events every time, even when the values were already cleared. Merge-task
        /// maps, update flags and the version are left as they are.
        /// </summary>
        public void ClearData()
        {
            try
            {
                CopyTaskCount = 0;
                DownloadTaskCount = 0;
                UploadTaskCount = 0;
                IsServerHealthy = false;
                ServerStatusMessage = "Disconnected";
                _updateProgressToastId = null;
                
                // Notify UI components about the cleared state
                try
                {
                    TaskCountUpdated?.Invoke(this, new TaskCountUpdatedEventArgs 
                    { 
                        CopyTaskCount = 0, 
                        DownloadTaskCount = 0, 
                        UploadTaskCount = 0 
                    });
                    
                    ServerHealthChanged?.Invoke(this, new ServerHealthChangedEventArgs 
                    { 
                        IsHealthy = false, 
                        StatusMessage = "Disconnected" 
                    });
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[ERROR] PushMessageService: Error notifying UI of data clearing: {ex.Message}");
                }
                
                Console.WriteLine("[DEBUG] PushMessageService: All cached data cleared successfully");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] PushMessageService: Error clearing data: {ex.Message}");
            }
        }
        
        public void Dispose()
        {
            if (_disposed)
                return;
                
            // Setting the flag first makes a concurrent StartAsync or
            // NotifyAuthenticationChangedAsync return early, and lets the loop exit at its next
            // check.
            _disposed = true;

            try
            {
                _toastService.OnToastAction -= HandleToastAction;
            }
            catch { }
            
            // StopAsync requests cancellation before its first await; its returned task is not
            // awaited here.
            StopAsync();
            
            try
            {
                // The client created by StartAsync is disposed last, after the loop has been told
                // to stop.
                _cloudDriveService?.Dispose();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] PushMessageService: Error disposing CloudDriveService: {ex.Message}");
            }
        }
    }
}
