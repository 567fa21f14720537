/*
 * Runs browser-side file uploads that a remote server pulls over a long-lived gRPC channel, and
 * keeps a UI list of those uploads. Enqueue calls register each upload with the server and bind it
 * to a browser session key, then EnforceSchedulingAsync resumes at most MaxConcurrentUploads of
 * them. The server pushes read, hash and status messages through RunChannelAsync, and these are
 * answered by JS interop calls and progress reports. The item list sits under _lock and is
 * persisted to the browser after each change, so that RestoreOngoingUploadsAsync can rebuild it
 * after a reload. It also re-binds sessions, or asks the user for file access with toasts that
 * share their action keys with OnToastAction.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using CloudDriveSrv.Protos;
using Google.Protobuf;
using Grpc.Core;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using CloudDriveModern.Resources;
using System.Text.Json;

namespace CloudDriveModern.Services
{
    public class RemoteUploadService : IAsyncDisposable
    {
        /// <summary>
        /// After the user closes or follows the summary toast, UpdateSummaryToast shows no new one
        /// for this long, while uploads are still active.
        /// </summary>
        private static readonly TimeSpan SummaryToastSuppressionDuration = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Upload id to its live browser binding. Read and hash requests are only answered for ids
        /// found here; a missing id first tries an on-demand handle restore.
        /// </summary>
        private readonly ConcurrentDictionary<string, UploadSession> _sessions = new();
        /// <summary>
        /// Guards _itemsOrder, _itemsById and _pendingRestores, and the UploadItem objects inside
        /// them. Every read or write of those goes through lock (_lock).
        /// </summary>
        private readonly object _lock = new();
        /// <summary>
        /// Single-entry gate so that concurrent EnsureDeviceIdAsync calls resolve one device id
        /// between them.
        /// </summary>
        private readonly SemaphoreSlim _deviceIdLock = new(1, 1);
        private readonly CloudDriveService _cloud;
        private readonly IJSRuntime _js;
        private readonly ToastService _toast;
        private readonly IStringLocalizer<SharedResources> _localizer;
        private readonly ViewService _viewService;
        /// <summary>
        /// Cancels the current RunChannelAsync loop. EnsureChannel replaces it whenever it starts a
        /// new channel task.
        /// </summary>
        private CancellationTokenSource? _channelCts;
        /// <summary>
        /// The running channel loop. Once it has completed, faulted or been cancelled,
        /// EnsureChannel starts a new one.
        /// </summary>
        private Task? _channelTask;
        /// <summary>
        /// Display and scheduling order. EnforceSchedulingAsync hands out the free slots in this
        /// order, so items added earlier are resumed first.
        /// </summary>
        private readonly List<UploadItem> _itemsOrder = new();
        /// <summary>
        /// Same UploadItem objects as _itemsOrder, indexed by upload id. Both collections are
        /// always changed together under _lock.
        /// </summary>
        private readonly Dictionary<string, UploadItem> _itemsById = new();
        /// <summary>
        /// Uploads read from browser storage that still need their sessions checked by
        /// ProcessPendingRestoresAsync. It is emptied once that pass ends.
        /// </summary>
        private readonly List<PendingRestore> _pendingRestores = new();
        /// <summary>
        /// Uploads that have a stored file handle but no live session yet. They stay here until a
        /// grant, a cancel, a terminal status or ClearFinished removes them, and
        /// PersistOngoingUploadsAsync keeps saving them meanwhile.
        /// </summary>
        private readonly ConcurrentDictionary<string, PendingRestore> _awaitingHandleGrant = new();
        /// <summary>
        /// Upload id to the id of its grant-access toast. This is the inverse of the next map, and
        /// the two are always added to and removed from as a pair.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _handleGrantToastByUpload = new();
        private readonly ConcurrentDictionary<string, string> _handleGrantUploadByToast = new();
        /// <summary>
        /// Number of uploads EnforceSchedulingAsync lets run at once. Items in Transfer or
        /// Preprocessing take up slots as well.
        /// </summary>
        private const int MaxConcurrentUploads = 2;
        /// <summary>
        /// 128 MiB, which is 134,217,728 bytes. StartAsync streams a file of at most this size into
        /// the browser session; larger files take the cleanupSession path.
        /// </summary>
        private const long ClientHashingSizeThreshold = 128L * 1024 * 1024;
        /// <summary>
        /// Id of the one summary toast on screen, or null when none is shown.
        /// </summary>
        private string? _summaryToastId;
        /// <summary>
        /// Resolved lazily by EnsureDeviceIdAsync, or taken from persisted state. It is saved with
        /// every PersistedState so the channel reopens under the same device after a reload.
        /// </summary>
        private string? _deviceId;
        /// <summary>
        /// Set while RestoreOngoingUploadsAsync rebuilds the lists, so PersistOngoingUploadsAsync
        /// does not write a half-built state over the stored one.
        /// </summary>
        private bool _isRestoring = false;
        private bool _restoreCompleted = false;
        /// <summary>
        /// Task that EnsureRestorationAsync hands back to callers while a restore is running.
        /// </summary>
        private Task? _restoreTask;
        /// <summary>
        /// When true, UpdateSummaryToast returns at once. EnqueueSelectionsAsync sets it so that a
        /// batch ends with a single toast refresh.
        /// </summary>
        private bool _suppressToastUpdates;
        /// <summary>
        /// Used to keep the summary toast visible for at least 5 seconds before it is hidden
        /// because nothing is active.
        /// </summary>
        private DateTimeOffset? _summaryToastShownAt;
        /// <summary>
        /// Text of the summary toast on screen. The toast is only replaced when the new text
        /// differs from this.
        /// </summary>
        private string? _summaryToastMessage;
        private DateTimeOffset? _summaryToastSuppressedUntil;

        /// <summary>
        /// Reads the persisted JSON, rebuilds the item lists from the non-terminal uploads, then
        /// lets ProcessPendingRestoresAsync re-bind each one. The JS call is outside any catch, so
        /// if it throws, the task faults and _restoreCompleted stays false, and the next
        /// EnsureRestorationAsync starts over.
        /// </summary>
        public async Task RestoreOngoingUploadsAsync()
        {
            LogDebug("RestoreOngoingUploadsAsync: starting");
            var hasRestorableUploads = false;
            _isRestoring = true;
            try
            {
                var json = await _js.InvokeAsync<string>("RemoteUploadHelpers.getPersistedUploads");
                LogDebug($"RestoreOngoingUploadsAsync: persisted bytes={json?.Length ?? 0}");
                if (string.IsNullOrWhiteSpace(json))
                {
                    LogDebug("RestoreOngoingUploadsAsync: no persisted uploads");
                    _restoreCompleted = true;
                    return;
                }

                PersistedState? state = null;
                try
                {
                    // Matching is case-insensitive, so stored JSON written with camelCase or
                    // PascalCase property names reads back the same. Malformed JSON is treated
                    // below the same as an empty state.
                    state = JsonSerializer.Deserialize<PersistedState>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                }
                catch
                {
                    state = null;
                    LogDebug("RestoreOngoingUploadsAsync: failed to deserialize state");
                }

                if (state == null || state.Uploads.Count == 0)
                {
                    LogDebug("RestoreOngoingUploadsAsync: deserialized state empty");
                    _restoreCompleted = true;
                    return;
                }

                // The stored device id is reused so the channel opens under the same id as before
                // the reload. A blank value leaves _deviceId untouched.
                if (!string.IsNullOrWhiteSpace(state.DeviceId))
                {
                    _deviceId = state.DeviceId;
                    LogDebug($"RestoreOngoingUploadsAsync: restored deviceId={state.DeviceId}");
                }

                // All three collections are rebuilt in one locked block, so readers never see
                // items without their pending-restore entries.
                lock (_lock)
                {
                    _itemsOrder.Clear();
                    _itemsById.Clear();
                    _pendingRestores.Clear();
                    foreach (var up in state.Uploads)
                    {
                        // Finished, cancelled, skipped and failed uploads are dropped. Only
                        // Queued, Preprocessing, Transfer or Paused entries come back.
                        if (up.Status is UploadItemStatus.Finished or UploadItemStatus.Cancelled or UploadItemStatus.Skipped or UploadItemStatus.Error)
                        {
                            continue; // skip historical
                        }

                        var item = new UploadItem
                        {
                            UploadId = up.UploadId,
                            FileName = up.FileName,
                            TargetPath = up.TargetPath,
                            FullPathOverride = up.FullPathOverride,
                            FileSize = up.FileSize,
                            Status = up.Status,
                            ErrorMessage = up.ErrorMessage,
                            BytesProgressRead = up.BytesProgressRead,
                            BytesProgressHash = up.BytesProgressHash,
                            AddedAt = up.AddedAt,
                            CompletedAt = up.CompletedAt
                        };

                        if (up.Hashes.Count > 0)
                        {
                            foreach (var h in up.Hashes)
                            {
                                item.Hashes[h.Key] = h.Value;
                            }
                        }

                        // Recomputes the percentage from the restored byte counters, so the UI
                        // shows earlier progress before the server reports again.
                        item.UpdatePercent();
                        _itemsOrder.Add(item);
                        _itemsById[item.UploadId] = item;

                        // Each restored item gets a PendingRestore with both flags false.
                        // ProcessPendingRestoresAsync sets them once it finds a live session.
                        _pendingRestores.Add(new PendingRestore
                        {
                            Upload = up,
                            SessionRestored = false,
                            HandleRestored = false
                        });
                    }

                    hasRestorableUploads = _itemsOrder.Count > 0;
                }
            }
            finally
            {
                // Cleared before ProcessPendingRestoresAsync runs, because that method's
                // NotifyChanged calls must be able to persist the rebuilt state.
                _isRestoring = false;
            }

            LogDebug($"RestoreOngoingUploadsAsync: hasRestorableUploads={hasRestorableUploads}");

            if (!hasRestorableUploads)
            {
                _restoreCompleted = true;
                _restoreTask = Task.CompletedTask;
                return;
            }

            await ProcessPendingRestoresAsync();
            _restoreCompleted = true;
            LogDebug("RestoreOngoingUploadsAsync: completed");
            _restoreTask = Task.CompletedTask;
        }

        /// <summary>
        /// Checks each pending upload for a live browser session under its stored key. Found: a new
        /// UploadSession is built and any grant prompt is cleared. Not found: the item is paused
        /// with a re-select message and, if it had a handle, is parked in _awaitingHandleGrant.
        /// Afterwards the channel is opened if anything is non-terminal, and scheduling runs only
        /// when at least one session came back.
        /// </summary>
        private async Task ProcessPendingRestoresAsync()
        {
            List<PendingRestore> pending;
            lock (_lock)
            {
                // Copied under the lock, so the awaited JS calls below run without holding _lock.
                pending = _pendingRestores.ToList();
            }
            LogDebug($"ProcessPendingRestoresAsync: pending={pending.Count}");

            // With nothing pending but items already in the list, the UI and summary toast are
            // still refreshed.
            if (pending.Count == 0)
            {
                bool hasItems;
                lock (_lock)
                {
                    hasItems = _itemsOrder.Count > 0;
                }
                if (hasItems)
                {
                    NotifyChanged();
                    UpdateSummaryToast();
                }
                return;
            }

            var locallyPaused = 0;
            var anyRestored = false;

            foreach (var restore in pending)
            {
                var upload = restore.Upload;
                var sessionKey = upload.SessionKey;
                var hasSession = false;
                LogDebug($"ProcessPendingRestoresAsync: attempt uploadId={upload.UploadId}, sessionKey={sessionKey}, hasHandle={upload.HasHandle}, handleId={(string.IsNullOrEmpty(upload.HandleId) ? "<none>" : upload.HandleId)}");

                try
                {
                    // A failed interop call counts as "no session", so the upload falls into the
                    // paused branch instead of ending the loop.
                    hasSession = await _js.InvokeAsync<bool>("RemoteUploadHelpers.hasSession", sessionKey);
                }
                catch
                {
                    hasSession = false;
                    LogDebug($"ProcessPendingRestoresAsync: hasSession check failed for {upload.UploadId}");
                }
                LogDebug($"ProcessPendingRestoresAsync: hasSession({sessionKey}) -> {hasSession}");

                if (hasSession)
                {
                    LogDebug($"ProcessPendingRestoresAsync: session restored for {upload.UploadId}");
                    var session = new UploadSession
                    {
                        UploadId = upload.UploadId,
                        SessionKey = sessionKey,
                        FileName = upload.FileName,
                        FileSize = upload.FileSize,
                        Md5BlockSize = upload.Md5BlockSize,
                        TargetPath = upload.TargetPath,
                        DestinationFullPath = upload.FullPathOverride ?? CombinePath(upload.TargetPath, upload.FileName),
                        HandleId = upload.HasHandle ? upload.HandleId : null
                    };
                    _sessions[upload.UploadId] = session;
                    restore.SessionRestored = true;
                    restore.HandleRestored = !string.IsNullOrEmpty(session.HandleId);
                    anyRestored = true;
                    // A session is live again, so any wait for a file-access grant and its toast
                    // are no longer needed.
                    _awaitingHandleGrant.TryRemove(upload.UploadId, out _);
                    DismissHandleGrantToast(upload.UploadId);

                    lock (_lock)
                    {
                        if (_itemsById.TryGetValue(upload.UploadId, out var it))
                        {
                            it.NeedsHandleGrant = false;
                        }
                    }
                }
                else
                {
                    locallyPaused++;
                    lock (_lock)
                    {
                        if (_itemsById.TryGetValue(upload.UploadId, out var j))
                        {
                            j.Status = UploadItemStatus.Paused;
                            // ??= keeps an error message that was restored, and only adds the
                            // re-select hint when there is none.
                            j.ErrorMessage ??= "Please re-select this file to resume the upload.";
                            // Only uploads that stored a handle can be resumed by granting access.
                            // The others need the file selected again.
                            j.NeedsHandleGrant = upload.HasHandle && !string.IsNullOrEmpty(upload.HandleId);
                            j.UpdatePercent();
                        }
                    }

                    // Parking the upload here keeps it in persisted state even without a session.
                    // It also lets HandleReadRequestAsync and the grant toast retry the handle
                    // later.
                    if (upload.HasHandle && !string.IsNullOrEmpty(upload.HandleId))
                    {
                        _awaitingHandleGrant[upload.UploadId] = restore;
                    }
                }
            }

            lock (_lock)
            {
                _pendingRestores.Clear();
            }
            LogDebug($"ProcessPendingRestoresAsync: finished, anyRestored={anyRestored}, locallyPaused={locallyPaused}");

            bool hasActiveRemaining;
            lock (_lock)
            {
                // A non-terminal item is enough to open the channel, even if every item is paused,
                // so the server can deliver status changes and read requests.
                hasActiveRemaining = _itemsOrder.Any(i => !i.IsTerminal);
            }

            if (hasActiveRemaining)
            {
                LogDebug("ProcessPendingRestoresAsync: active uploads found, ensuring channel");
                EnsureChannel();
            }

            if (anyRestored)
            {
                LogDebug("ProcessPendingRestoresAsync: enforcing scheduling after restore");
                await EnforceSchedulingAsync();
            }

            NotifyChanged();
            UpdateSummaryToast();
        }

        /// <summary>
        /// Writes the current non-terminal uploads to browser storage. Those with a live session
        /// are written from their item and session. Those still awaiting a handle grant are written
        /// from the stored record, with the item's current status and progress laid over it. A
        /// non-terminal item in neither set is left out of the written state. All failures are
        /// swallowed, since this also runs as a fire-and-forget from NotifyChanged.
        /// </summary>
        private async Task PersistOngoingUploadsAsync()
        {
            // While a restore is running, items exist but have no sessions yet, so writing now
            // would store an empty list over the saved uploads.
            if (_isRestoring) return;
            try
            {
                PersistedState state;
                lock (_lock)
                {
                    var uploads = new List<PersistedUpload>();
                    foreach (var item in _itemsOrder.Where(i => !i.IsTerminal))
                    {
                        // Uploads without a session are skipped here. Those waiting for a handle
                        // are added by the second loop.
                        if (!_sessions.TryGetValue(item.UploadId, out var session))
                        {
                            continue;
                        }

                        uploads.Add(new PersistedUpload(
                            item.UploadId,
                            item.FileName,
                            item.TargetPath,
                            item.FullPathOverride,
                            item.FileSize,
                            item.Status,
                            item.ErrorMessage,
                            item.BytesProgressRead,
                            item.BytesProgressHash,
                            item.AddedAt,
                            item.CompletedAt,
                            session.SessionKey,
                            session.Md5BlockSize,
                            new Dictionary<HashType, string>(item.Hashes),
                            session.HandleId,
                            !string.IsNullOrEmpty(session.HandleId)
                        ));
                    }

                    foreach (var pending in _awaitingHandleGrant.Values)
                    {
                        var upload = pending.Upload;
                        // Avoids writing an upload twice when it has both a session and an entry
                        // in _awaitingHandleGrant.
                        var alreadyCaptured = uploads.Any(u => u.UploadId == upload.UploadId);
                        if (!alreadyCaptured)
                        {
                            if (_itemsById.TryGetValue(upload.UploadId, out var queuedItem))
                            {
                                // The with-expression keeps the stored session key, block size,
                                // hashes and handle, and takes the newer status and progress from
                                // the item.
                                uploads.Add(upload with
                                {
                                    Status = queuedItem.Status,
                                    ErrorMessage = queuedItem.ErrorMessage,
                                    BytesProgressRead = queuedItem.BytesProgressRead,
                                    BytesProgressHash = queuedItem.BytesProgressHash,
                                    CompletedAt = queuedItem.CompletedAt
                                });
                            }
                            else
                            {
                                // If the item has already been removed from the list, the stored
                                // record is written unchanged.
                                uploads.Add(upload);
                            }
                        }
                    }

                    state = new PersistedState(uploads, _deviceId);
                }

                // Serialized outside the lock, since only the snapshot built above is read.
                var payload = JsonSerializer.Serialize(state);
                await _js.InvokeVoidAsync("RemoteUploadHelpers.savePersistedUploads", payload);
                LogDebug($"PersistOngoingUploadsAsync: stored uploads={state.Uploads.Count}");
            }
            catch { }
        }
        public event Action? UploadsChanged;
        /// <summary>
        /// Returns clones made under the lock, so callers can enumerate or keep the list without
        /// holding _lock or seeing later changes.
        /// </summary>
        public IReadOnlyList<UploadItem> GetItems()
        {
            lock (_lock) return _itemsOrder.Select(i => i.Clone()).ToList();
        }
        /// <summary>
        /// Raises UploadsChanged and then persists without awaiting. A throwing subscriber cannot
        /// stop the persist step.
        /// </summary>
        private void NotifyChanged()
        {
            try { UploadsChanged?.Invoke(); } catch { }
            _ = PersistOngoingUploadsAsync();
        }

        /// <summary>
        /// Browser-side binding of one upload, built on start, on restore or on a handle grant. The
        /// JS helpers are reached through SessionKey.
        /// </summary>
        private class UploadSession
        {
            public string UploadId { get; init; } = string.Empty;
            public string SessionKey { get; init; } = string.Empty;
            public string FileName { get; init; } = string.Empty;
            public ulong FileSize { get; init; }
            public CancellationTokenSource Cts { get; } = new();
            public uint? Md5BlockSize { get; init; }
            public string TargetPath { get; init; } = string.Empty;
            public string DestinationFullPath { get; init; } = string.Empty;
            /// <summary>
            /// Last reported progress of each hash type, from 0 to 1, keyed by the numeric hash
            /// type. HandleHashRequestAsync averages these values.
            /// </summary>
            public Dictionary<uint, double> HashProgress { get; } = new(); // per hash type 0..1
            /// <summary>
            /// Highest hash byte count shown so far. Because the average can fall when a new hash
            /// type starts at 0, the displayed value only moves forward from here.
            /// </summary>
            public ulong MonotonicHashBytesDisplay { get; set; }
            /// <summary>
            /// Browser file-handle id, when the file was picked with a persistable handle. It is
            /// removed through JS when the upload ends or is cleared.
            /// </summary>
            public string? HandleId { get; set; }
        }

        /// <summary>
        /// Object that JS calls back through a DotNetObjectReference. Each Report call is passed to
        /// the delegate given to the constructor.
        /// </summary>
        private sealed class ProgressChannel
        {
            private readonly Func<double, bool, string?, string?[]?, Task> _onReport;
            public ProgressChannel(Func<double, bool, string?, string?[]?, Task> onReport) { _onReport = onReport; }
            /// <summary>
            /// Called from JS with overall progress from 0 to 1, a final flag, the finished hash
            /// value and optional block hashes.
            /// </summary>
            [JSInvokable]
            public async Task Report(double progress, bool isFinal, string? hash, string?[]? blockHashes)
            {
                await _onReport(progress, isFinal, hash, blockHashes);
            }
            /// <summary>
            /// Each call creates a new reference. The service itself never disposes it.
            /// </summary>
            public DotNetObjectReference<ProgressChannel> CreateCallback() => DotNetObjectReference.Create(this);
        }

        /// <summary>
        /// Subscribes to toast actions so that summary and grant toasts can react. It then starts
        /// the restore without awaiting it; callers that need the restored list await
        /// EnsureRestorationAsync.
        /// </summary>
        public RemoteUploadService(CloudDriveService cloud, IJSRuntime js, ViewService viewService, ToastService toast, IStringLocalizer<SharedResources> localizer)
        {
            _cloud = cloud; _js = js; _viewService = viewService; _toast = toast; _localizer = localizer;
            _toast.OnToastAction += OnToastAction;
            _restoreTask = RestoreOngoingUploadsAsync();
        }

        /// <summary>
        /// Returns a finished task once a restore has completed. It returns the running task while
        /// one is in progress. Otherwise, for example after a faulted attempt, it starts a new
        /// restore.
        /// </summary>
        public Task EnsureRestorationAsync()
        {
            if (_restoreCompleted)
            {
                return Task.CompletedTask;
            }

            if (_restoreTask != null && !_restoreTask.IsCompleted)
            {
                return _restoreTask;
            }

            var task = RestoreOngoingUploadsAsync();
            _restoreTask = task;
            return task;
        }

        /// <summary>
        /// Event handler for every toast, so it must be async void. The outer catch keeps
        /// exceptions from escaping into the toast service.
        /// </summary>
        private async void OnToastAction(string toastId, string actionKey)
        {
            try
            {
                // Summary toast actions are handled first. Both of its actions hold the summary
                // back for SummaryToastSuppressionDuration so it does not pop up again at once.
                if (!string.IsNullOrEmpty(_summaryToastId) && toastId == _summaryToastId)
                {
                    if (actionKey == "view-upload-tasks")
                    {
                        try { _viewService.NavigateToTasks("upload"); } catch { }
                        try { if (!string.IsNullOrEmpty(_summaryToastId)) _toast.HideToast(_summaryToastId); } catch { }
                        _summaryToastId = null;
                        _summaryToastMessage = null;
                        _summaryToastShownAt = null;
                        _summaryToastSuppressedUntil = DateTimeOffset.UtcNow.Add(SummaryToastSuppressionDuration);
                    }
                    else if (actionKey == "close")
                    {
                        // On close the toast service has already removed the toast, so only local
                        // state is reset.
                        _summaryToastId = null;
                        _summaryToastMessage = null;
                        _summaryToastShownAt = null;
                        _summaryToastSuppressedUntil = DateTimeOffset.UtcNow.Add(SummaryToastSuppressionDuration);
                    }
                    return;
                }

                // Grant toasts carry the upload id in the action key. For an id "42", the key
                // "grant-handle:42" is cut after the prefix to give "42".
                if (actionKey.StartsWith("grant-handle:", StringComparison.Ordinal))
                {
                    var uploadId = actionKey["grant-handle:".Length..];
                    if (!string.IsNullOrEmpty(uploadId))
                    {
                        await TryRestoreHandleAsync(uploadId);
                    }
                    return;
                }

                if (actionKey.StartsWith("cancel-upload:", StringComparison.Ordinal))
                {
                    var uploadId = actionKey["cancel-upload:".Length..];
                    if (!string.IsNullOrEmpty(uploadId))
                    {
                        await CancelAsync(uploadId);
                    }
                    return;
                }

                // A grant toast closed by the user: only the id maps are cleaned up, and the
                // upload stays in _awaitingHandleGrant.
                if (actionKey == "close")
                {
                    RemoveHandleGrantToastById(toastId);
                }
            }
            catch { }
        }

        /// <summary>
        /// Registers the upload with the server first, which supplies the upload id, and then binds
        /// the browser file to the session key "upl-{uploadId}". Binding is done from a file input
        /// when its id and index are given, otherwise by streaming the file when it is at most 128
        /// MiB, otherwise by cleanupSession. It returns before any item is added, and EnqueueAsync
        /// adds that item.
        /// </summary>
        public async Task<string> StartAsync(IBrowserFile file, string targetPath, HashSet<HashType>? requiredHashes = null, uint? md5BlockSize = null, CancellationToken ct = default, string? sourceInputId = null, int? sourceFileIndex = null, string? relativePath = null)
        {
            requiredHashes ??= new HashSet<HashType>(new[] { HashType.Md5, HashType.Sha1 });
            var blockHashes = new Dictionary<uint, string>();
            var needEd2k = true;
            // Different paths for root vs subfolder:
            // - Root: use file.Name (e.g., "document.pdf")
            // - Subfolder: use relativePath (e.g., "Folder/document.pdf")
            var archiveRelativePath = !string.IsNullOrWhiteSpace(relativePath) 
                ? relativePath.TrimStart('/') 
                : file.Name;
            // For example, with a target of "/photos" and a relative path "/trip/a.jpg", TrimStart
            // gives "trip/a.jpg" and the full path becomes "/photos/trip/a.jpg".
            var fullPath = CombinePath(targetPath, archiveRelativePath);
            // An empty block-hash map and needEd2k set to true are always sent. requiredHashes
            // does not reach the server call.
            var reply = await _cloud.StartRemoteUploadAsync(fullPath, (ulong)file.Size, blockHashes, needEd2k, ct);
            var uploadId = reply.UploadId;
            var sessionKey = $"upl-{uploadId}";
            if (!string.IsNullOrEmpty(sourceInputId) && sourceFileIndex.HasValue)
            {
                await _js.InvokeVoidAsync("RemoteUploadHelpers.initializeSessionFromInput", sessionKey, sourceInputId, sourceFileIndex.Value);
            }
            else
            {
                if (file.Size <= ClientHashingSizeThreshold)
                {
                    await using var stream = file.OpenReadStream(file.Size, default);
                    // With leaveOpen false, the stream reference also owns the stream once JS has
                    // read it.
                    using var streamRef = new DotNetStreamReference(stream, leaveOpen: false);
                    await _js.InvokeVoidAsync("RemoteUploadHelpers.initializeSessionFromStream", sessionKey, streamRef);
                }
                else
                {
                    await _js.InvokeVoidAsync("RemoteUploadHelpers.cleanupSession", sessionKey);
                }
            }
            var session = new UploadSession
            {
                UploadId = uploadId,
                SessionKey = sessionKey,
                FileName = file.Name,
                FileSize = (ulong)file.Size,
                Md5BlockSize = md5BlockSize,
                TargetPath = targetPath,
                DestinationFullPath = fullPath
            };
            // The session is stored before the channel opens, so a read request arriving right
            // away finds it.
            _sessions[uploadId] = session;
            EnsureChannel();
            return uploadId;
        }

        // JS-based selection path (no intermediate .NET buffering)
        public async Task<string> EnqueueFromJsAsync(JsUploadSelection selection, string targetPath, HashSet<HashType>? requiredHashes = null, uint? md5BlockSize = null, CancellationToken ct = default)
        {
            LogDebug($"EnqueueFromJsAsync: sessionKey={selection.SessionKey}, file={selection.FileName}, target={targetPath}, hasHandle={selection.HasHandle}");
            // Unlike StartAsync, the file is already bound in the browser under the selection's
            // session key. Persisting runs before scheduling, so the new upload is stored before
            // the server is told to resume it.
            var uploadId = await StartFromJsSessionAsync(selection, targetPath, requiredHashes, md5BlockSize, ct);
            var s = _sessions[uploadId];
            var item = new UploadItem { UploadId = uploadId, FileName = s.FileName, TargetPath = s.TargetPath, FullPathOverride = s.DestinationFullPath, FileSize = s.FileSize, Status = UploadItemStatus.Queued, AddedAt = DateTimeOffset.Now };
            lock (_lock) { _itemsOrder.Add(item); _itemsById[uploadId] = item; }
            await PersistOngoingUploadsAsync();
            await EnforceSchedulingAsync();
            NotifyChanged();
            UpdateSummaryToast();
            return uploadId;
        }

        /// <summary>
        /// Enqueues each selection in turn and returns how many succeeded. For example, five
        /// selections where one throws return 4. A failure goes to onError when given, otherwise to
        /// the console, and the loop continues either way. Toast updates are held back during the
        /// batch.
        /// </summary>
        public async Task<int> EnqueueSelectionsAsync(IEnumerable<JsUploadSelection> selections, string targetPath, HashSet<HashType>? requiredHashes = null, uint? md5BlockSize = null, CancellationToken ct = default, Action<int, int>? onProgress = null, Func<JsUploadSelection, Exception, Task>? onError = null)
        {
            if (selections == null)
            {
                return 0;
            }

            // A list is used as-is; any other sequence is materialized once so that Count and the
            // loop see the same items.
            var selectionList = selections as IList<JsUploadSelection> ?? selections.ToList();
            var count = 0;
            var total = selectionList.Count;
            // The earlier flag is kept and put back in finally, so nested batches do not turn
            // suppression off for an outer batch.
            var suppressToast = _suppressToastUpdates;
            _suppressToastUpdates = true;

            try
            {
                foreach (var selection in selectionList)
                {
                    if (selection == null) continue;
                    try
                    {
                        await EnqueueFromJsAsync(selection, targetPath, requiredHashes, md5BlockSize, ct);
                        count++;
                        onProgress?.Invoke(count, total);
                    }
                    catch (Exception ex)
                    {
                        LogDebug($"EnqueueSelectionsAsync: failed to enqueue sessionKey={selection.SessionKey} file={selection.FileName} error={ex.Message}");
                        if (onError != null)
                        {
                            try { await onError(selection, ex); } catch { }
                            continue;
                        }

                        try { Console.WriteLine($"[UPLOAD] Failed to enqueue {selection.FileName}: {ex.Message}"); } catch { }
                    }
                }
                LogDebug($"EnqueueSelectionsAsync: enqueued count={count}");
                return count;
            }
            finally
            {
                _suppressToastUpdates = suppressToast;
                // The summary toast is refreshed once at the end, and only when this call is not
                // nested inside another suppressed batch and something was added.
                if (!_suppressToastUpdates && count > 0)
                {
                    UpdateSummaryToast();
                }
            }
        }

        /// <summary>
        /// Joins a server folder path and a name with exactly one slash between them. Examples: ""
        /// or "/" with "a.txt" give "/a.txt", "/x/" gives "/x/a.txt", and "/x" gives "/x/a.txt".
        /// The name is not checked for a leading slash.
        /// </summary>
        private static string CombinePath(string folder, string name)
        {
            if (string.IsNullOrEmpty(folder)) return "/" + name;
            if (folder == "/") return "/" + name;
            return folder.EndsWith('/') ? folder + name : folder + "/" + name;
        }

        /// <summary>
        /// Validates the selection and confirms that the browser holds a session for its key. It
        /// then starts the upload on the server and stores an UploadSession. The selection's key is
        /// reused as the session key, and the handle id is kept only when HasHandle is set.
        /// </summary>
        private async Task<string> StartFromJsSessionAsync(JsUploadSelection selection, string targetPath, HashSet<HashType>? requiredHashes, uint? md5BlockSize, CancellationToken ct)
        {
            ArgumentNullException.ThrowIfNull(selection);
            // The validation failures throw ArgumentException. In a batch, EnqueueSelectionsAsync
            // catches them per selection.
            if (string.IsNullOrWhiteSpace(selection.SessionKey)) throw new ArgumentException("SessionKey is required", nameof(selection));
            if (string.IsNullOrWhiteSpace(selection.FileName)) throw new ArgumentException("FileName is required", nameof(selection));

            // ensure the selection exists for this session bind; if restored and not bound, caller should prompt to re-select
            var hasSession = await _js.InvokeAsync<bool>("RemoteUploadHelpers.hasSession", selection.SessionKey);
            LogDebug($"StartFromJsSessionAsync: hasSession({selection.SessionKey}) -> {hasSession}");
            // Without a browser session no read request could be answered, so the server upload is
            // never created.
            if (!hasSession)
                throw new InvalidOperationException($"Upload session not found for key {selection.SessionKey}");

            requiredHashes ??= new HashSet<HashType>(new[] { HashType.Md5, HashType.Sha1 });
            var blockHashes = new Dictionary<uint, string>();
            var needEd2k = true; // Always get ED2K hash for client-side verification
            // When uploading to root, path should be /filename.ext (no extra slash)
            // When uploading to subfolder, path should be /folder/filename.ext
            // Use RelativePath if available (for folder uploads), otherwise use FileName (for root files)
            var relativePath = string.IsNullOrWhiteSpace(selection.RelativePath) 
                ? selection.FileName 
                : selection.RelativePath.TrimStart('/');
            // For example, a FileName of "b.txt" with no RelativePath and a target of "/" gives
            // "/b.txt".
            var fullPath = CombinePath(targetPath, relativePath);
            var reply = await _cloud.StartRemoteUploadAsync(fullPath, (ulong)selection.Size, blockHashes, needEd2k, ct);
            var uploadId = reply.UploadId;
            LogDebug($"StartFromJsSessionAsync: server started uploadId={uploadId} fullPath={fullPath} size={selection.Size}");

            var session = new UploadSession
            {
                UploadId = uploadId,
                SessionKey = selection.SessionKey,
                FileName = selection.FileName,
                FileSize = (ulong)selection.Size,
                Md5BlockSize = md5BlockSize,
                TargetPath = targetPath,
                DestinationFullPath = fullPath,
                HandleId = selection.HasHandle ? selection.HandleId : null
            };
            _sessions[uploadId] = session;
            EnsureChannel();
            return uploadId;
        }

        public async Task<string> EnqueueAsync(IBrowserFile file, string targetPath, HashSet<HashType>? requiredHashes = null, uint? md5BlockSize = null, CancellationToken ct = default, string? sourceInputId = null, int? sourceFileIndex = null, string? relativePath = null)
        {
            var uploadId = await StartAsync(file, targetPath, requiredHashes, md5BlockSize, ct, sourceInputId, sourceFileIndex, relativePath);
            var s = _sessions[uploadId];
            var item = new UploadItem { UploadId = uploadId, FileName = s.FileName, TargetPath = s.TargetPath, FullPathOverride = s.DestinationFullPath, FileSize = s.FileSize, Status = UploadItemStatus.Queued, AddedAt = DateTimeOffset.Now };
            lock (_lock) { _itemsOrder.Add(item); _itemsById[uploadId] = item; }
            await PersistOngoingUploadsAsync();
            await EnforceSchedulingAsync();
            NotifyChanged();
            UpdateSummaryToast();
            return uploadId;
        }

        /// <summary>
        /// Starts a channel loop unless one is still running. A completed or faulted task counts as
        /// not running, so this also restarts a channel that failed.
        /// </summary>
        private void EnsureChannel()
        {
            if (_channelTask != null && !_channelTask.IsCompleted)
            {
                LogDebug($"EnsureChannel: channel already running (status={_channelTask.Status})");
                return;
            }

            LogDebug("EnsureChannel: starting channel task");
            // Cancels whatever token the previous loop may still be holding before it is replaced.
            _channelCts?.Cancel();
            _channelCts = new CancellationTokenSource();
            var ct = _channelCts.Token;
            // Run on the thread pool so that the streaming loop never blocks the caller. If ct is
            // already cancelled, the task never starts.
            _channelTask = Task.Run(async () => { await RunChannelAsync(ct); }, ct);
        }

        /// <summary>
        /// Opens the server stream for this device and dispatches each message by whichever field
        /// is set. Reads and hashes run as fire-and-forget tasks so that the stream keeps draining
        /// while they wait on JS and gRPC. Status changes are applied inline and in order.
        /// </summary>
        private async Task RunChannelAsync(CancellationToken ct)
        {
            var deviceId = await EnsureDeviceIdAsync();
            LogDebug($"RunChannelAsync: opening channel for device={deviceId}");
            // The call is disposed when the loop exits by any path.
            using var call = _cloud.OpenRemoteUploadChannel(deviceId, ct);
            try
            {
                while (await call.ResponseStream.MoveNext(ct))
                {
                    var msg = call.ResponseStream.Current;
                    if (msg.ReadData != null)
                    {
                        LogDebug($"RunChannelAsync: received read request uploadId={msg.UploadId} offset={msg.ReadData.Offset} length={msg.ReadData.Length}");
                        // Not awaited, so several reads can be in flight at once. Their exceptions
                        // are observed nowhere.
                        _ = HandleReadRequestAsync(msg.UploadId, msg.ReadData, ct);
                    }
                    else if (msg.HashData != null)
                    {
                        LogDebug($"RunChannelAsync: received hash request uploadId={msg.UploadId} type={msg.HashData.HashType}");
                        _ = HandleHashRequestAsync(msg.UploadId, msg.HashData, ct);
                    }
                    else if (msg.StatusChanged != null)
                    {
                        LogDebug($"RunChannelAsync: status update uploadId={msg.UploadId} status={msg.StatusChanged.Status}");
                        HandleStatusChanged(msg.UploadId, msg.StatusChanged);
                    }
                    else
                    {
                        LogDebug($"RunChannelAsync: unknown message for uploadId={msg.UploadId}");
                    }
                }
                LogDebug("RunChannelAsync: response stream completed");
            }
            catch (RpcException ex) when (ex.StatusCode == StatusCode.Cancelled)
            {
                LogDebug("RunChannelAsync: channel cancelled");
            }
            catch (Exception ex)
            {
                LogDebug($"RunChannelAsync: exception {ex.GetType().Name} {ex.Message}");
                // Other errors fault the channel task, which EnsureChannel treats as finished and
                // replaces on its next call.
                throw;
            }
        }

        /// <summary>
        /// Checks the cached value, then checks again under the semaphore, so concurrent callers
        /// make only one JS call and agree on one id. If JS fails or returns blank, a new GUID in
        /// "N" format (32 hex digits, no dashes) is used.
        /// </summary>
        private async Task<string> EnsureDeviceIdAsync()
        {
            if (!string.IsNullOrWhiteSpace(_deviceId))
            {
                return _deviceId!;
            }

            await _deviceIdLock.WaitAsync();
            try
            {
                if (!string.IsNullOrWhiteSpace(_deviceId))
                {
                    return _deviceId!;
                }

                string jsValue;
                try
                {
                    jsValue = await _js.InvokeAsync<string>("RemoteUploadHelpers.getDeviceId");
                }
                catch
                {
                    jsValue = string.Empty;
                }

                if (string.IsNullOrWhiteSpace(jsValue))
                {
                    jsValue = Guid.NewGuid().ToString("N");
                }

                _deviceId = jsValue;
                LogDebug($"EnsureDeviceIdAsync: resolved deviceId={jsValue}");
                return jsValue;
            }
            finally
            {
                // Released in finally so that a JS failure cannot leave later callers waiting
                // forever.
                _deviceIdLock.Release();
            }
        }

        /// <summary>
        /// Applies a server status to the matching item and refreshes the UI. On a terminal status
        /// it also drops the grant wait and toast, frees the browser session and handle, and
        /// reschedules to fill the freed slot. Updates for unknown ids change no item, but a
        /// terminal one still runs the cleanup.
        /// </summary>
        private void HandleStatusChanged(string uploadId, RemoteUploadStatusChanged statusChanged)
        {
            LogDebug($"HandleStatusChanged: uploadId={uploadId} status={statusChanged.Status} error={statusChanged.ErrorMessage}");
            lock (_lock)
            {
                if (!_itemsById.TryGetValue(uploadId, out var item)) return;
                item.Status = MapStatus(statusChanged.Status);
                if (!string.IsNullOrEmpty(statusChanged.ErrorMessage))
                    item.ErrorMessage = statusChanged.ErrorMessage;
                if (item.IsTerminal)
                    item.CompletedAt = DateTimeOffset.Now;
                item.UpdatePercent();
            }
            NotifyChanged();
            UpdateSummaryToast();

            // cleanup js session when terminal
            if (IsTerminal(statusChanged.Status))
            {
                // Cleanup reads the proto status, not the mapped one. Both Error and FatalError
                // count as terminal here.
                _awaitingHandleGrant.TryRemove(uploadId, out var pending);
                DismissHandleGrantToast(uploadId);
                LogDebug($"HandleStatusChanged: terminal status for {uploadId}, cleaning up session");
                if (_sessions.TryRemove(uploadId, out var s))
                {
                    try { _ = _js.InvokeVoidAsync("RemoteUploadHelpers.cleanupSession", s.SessionKey); } catch { }
                    if (!string.IsNullOrEmpty(s.HandleId))
                    {
                        try { _ = _js.InvokeVoidAsync("RemoteUploadHelpers.removeHandle", s.HandleId); } catch { }
                    }
                }
                else if (!string.IsNullOrEmpty(pending?.Upload?.HandleId))
                {
                    try { _ = _js.InvokeVoidAsync("RemoteUploadHelpers.removeHandle", pending.Upload!.HandleId); } catch { }
                }
                // Not awaited, because this runs inside the channel loop, which must keep reading.
                _ = EnforceSchedulingAsync();
            }
        }

        private static bool IsTerminal(UploadFileInfo.Types.Status s)
            => s == UploadFileInfo.Types.Status.Finished || s == UploadFileInfo.Types.Status.Cancelled || s == UploadFileInfo.Types.Status.Skipped ||
                s == UploadFileInfo.Types.Status.Error || s == UploadFileInfo.Types.Status.FatalError;

        /// <summary>
        /// WaitforPreprocessing and any unlisted server status show as Queued, and FatalError shows
        /// as Error.
        /// </summary>
        private static UploadItemStatus MapStatus(UploadFileInfo.Types.Status s)
        {
            return s switch
            {
                // Map server statuses to visible UI statuses
                UploadFileInfo.Types.Status.WaitforPreprocessing => UploadItemStatus.Queued,
                UploadFileInfo.Types.Status.Preprocessing => UploadItemStatus.Preprocessing,
                UploadFileInfo.Types.Status.Transfer => UploadItemStatus.Transfer,
                UploadFileInfo.Types.Status.Pause => UploadItemStatus.Paused,
                UploadFileInfo.Types.Status.Finished => UploadItemStatus.Finished,
                UploadFileInfo.Types.Status.Skipped => UploadItemStatus.Skipped,
                UploadFileInfo.Types.Status.Cancelled => UploadItemStatus.Cancelled,
                UploadFileInfo.Types.Status.Error => UploadItemStatus.Error,
                UploadFileInfo.Types.Status.FatalError => UploadItemStatus.Error,
                _ => UploadItemStatus.Queued
            };
        }

        /// <summary>
        /// Answers one server read request. It clamps the range to the file, fetches the bytes from
        /// the browser as a JS stream or through the readData fallback, and sends them with
        /// RemoteReadDataAsync. A request for an upload with no session first tries a handle
        /// restore, and is dropped if that fails.
        /// </summary>
        private async Task HandleReadRequestAsync(string uploadId, RemoteReadDataRequest req, CancellationToken ct)
        {
            if (!_sessions.TryGetValue(uploadId, out var us))
            {
                await TryRestoreHandleOnDemandAsync(uploadId);
                if (!_sessions.TryGetValue(uploadId, out us)) return;
            }
            var offset = req.Offset;
            // Subtracting ulongs wraps on overflow. For example, FileSize 100 and offset 150 wrap
            // to 2^64 − 50, which casts to −50 and is clamped to 0.
            long remaining = (long)(us.FileSize - offset);
            if (remaining < 0) remaining = 0;

            long requestedLong = (long)req.Length;
            // Zero or oversized lengths are cut to what is left. For example, FileSize 1000,
            // offset 800 and length 4096 become 200.
            if (requestedLong <= 0 || requestedLong > remaining)
            {
                requestedLong = remaining;
            }

            if (requestedLong <= 0 && remaining > 0)
            {
                requestedLong = Math.Min(remaining, 256L * 1024);
            }

            // Clamped to int because the JS calls and the pooled buffer take an int length.
            var requestedLength = requestedLong > 0 ? (int)Math.Min(requestedLong, int.MaxValue) : 0;
            // Estimated before reading. With offset 800 and length 200 on a 1000-byte file, 1000 ≥
            // 1000 makes this the last chunk. The stream path recomputes it from the bytes
            // actually read.
            var expectLast = (offset + (ulong)Math.Max(requestedLength, 0)) >= us.FileSize;

            var startTicks = Stopwatch.GetTimestamp();
            IJSStreamReference? jsStream = null;
            if (requestedLength > 0)
            {
                try
                {
                    // A failed stream request is not an error: jsStream stays null and the
                    // readData fallback below is used.
                    jsStream = await _js.InvokeAsync<IJSStreamReference>("RemoteUploadHelpers.readDataStream", us.SessionKey, (long)offset, requestedLength);
                }
                catch
                {
                    jsStream = null;
                }
            }

            var t1Ticks = Stopwatch.GetTimestamp();

            var upload = new RemoteReadDataUpload
            {
                UploadId = uploadId,
                Offset = req.Offset,
                LazyRead = req.LazyRead,
                IsLastChunk = expectLast
            };

            // Nothing to read, such as a request at or beyond the end of the file, is still
            // answered with an empty upload, so the server gets a reply for the offset.
            if (requestedLength <= 0)
            {
                upload.Length = 0;
                var grpcStartZero = Stopwatch.GetTimestamp();
                var replyZero = await _cloud.RemoteReadDataAsync(upload, ct);
                var grpcEndZero = Stopwatch.GetTimestamp();
                LogPerf($"[UPLOAD][READ] offset={offset} len=0 js={ElapsedMs(startTicks, t1Ticks):F1}ms grpc={ElapsedMs(grpcStartZero, grpcEndZero):F1}ms total={ElapsedMs(startTicks, grpcEndZero):F1}ms");
                UpdateProgressPostRead(uploadId, req, replyZero, upload.Length);
                return;
            }

            if (jsStream != null)
            {
                // The await using disposes the JS stream reference even if reading throws.
                await using var jsStreamScope = jsStream;
                var streamTick = Stopwatch.GetTimestamp();
                await using var stream = await jsStream.OpenReadStreamAsync(maxAllowedSize: long.MaxValue, cancellationToken: ct);
                // Rent may return a larger array, so only the first totalRead bytes are copied
                // out.
                var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(requestedLength);
                var totalRead = 0;
                try
                {
                    while (totalRead < requestedLength)
                    {
                        var read = await stream.ReadAsync(buffer.AsMemory(totalRead, requestedLength - totalRead), ct);
                        // A zero-byte read means the browser stream ended early. The shorter data
                        // is sent, and its length and last-chunk flag reflect that.
                        if (read == 0)
                        {
                            break;
                        }
                        totalRead += read;
                    }

                    var streamEndTicks = Stopwatch.GetTimestamp();
                    upload.Data = ByteString.CopyFrom(buffer, 0, totalRead);
                    upload.Length = (ulong)totalRead;
                    upload.IsLastChunk = (offset + (ulong)totalRead) >= us.FileSize;
                    LogPerf($"[UPLOAD][READ] stream read len={totalRead} js={ElapsedMs(startTicks, t1Ticks):F1}ms stream={ElapsedMs(streamTick, streamEndTicks):F1}ms");
                }
                finally
                {
                    // The buffer goes back to the pool only after ByteString.CopyFrom has copied
                    // it, so the protobuf message does not share pooled memory.
                    System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
                }
            }
            else
            {
                // The fallback accepts either raw bytes or a base64 string. If neither holds data,
                // the upload goes out with no data and a length of 0.
                var js = await _js.InvokeAsync<JsReadResult>("RemoteUploadHelpers.readData", us.SessionKey, (long)offset, requestedLength);
                var jsTick = Stopwatch.GetTimestamp();
                if (js.Bytes is { Length: > 0 })
                {
                    upload.Data = ByteString.CopyFrom(js.Bytes);
            upload.Length = (ulong)js.Bytes.Length;
            upload.IsLastChunk = js.IsLast;
                }
                else if (!string.IsNullOrEmpty(js.Base64))
                {
                    var decodeStart = Stopwatch.GetTimestamp();
                    var bytes = Convert.FromBase64String(js.Base64!);
                    var decodeEnd = Stopwatch.GetTimestamp();
                    upload.Data = ByteString.CopyFrom(bytes);
                    upload.Length = (ulong)bytes.Length;
                    upload.IsLastChunk = js.IsLast;
                    LogPerf($"[UPLOAD][READ] base64 decode len={bytes.Length} in {ElapsedMs(decodeStart, decodeEnd):F1} ms");
                }
                var jsEndTicks = Stopwatch.GetTimestamp();
                LogPerf($"[UPLOAD][READ] fallback js={ElapsedMs(jsTick, jsEndTicks):F1}ms");
            }

            var grpcStart = Stopwatch.GetTimestamp();
            // The reply may report how many bytes the server accepted, and UpdateProgressPostRead
            // prefers that number over the length sent.
            var reply = await _cloud.RemoteReadDataAsync(upload, ct);
            var grpcEnd = Stopwatch.GetTimestamp();

            UpdateProgressPostRead(uploadId, req, reply, upload.Length);
            LogPerf($"[UPLOAD][READ] offset={offset} len={(int)upload.Length} js={ElapsedMs(startTicks, t1Ticks):F1}ms grpc={ElapsedMs(grpcStart, grpcEnd):F1}ms total={ElapsedMs(startTicks, grpcEnd):F1}ms");
        }

        /// <summary>
        /// Moves the item's read progress to the end of what the server confirmed. During
        /// Preprocessing the hash progress moves too. Both counters only grow, so an older reply
        /// arriving late never moves a bar backwards.
        /// </summary>
        private void UpdateProgressPostRead(string uploadId, RemoteReadDataRequest req, RemoteReadDataReply? reply, ulong fallbackLength)
        {
            try
            {
                lock (_lock)
                {
                    if (_itemsById.TryGetValue(uploadId, out var it))
                    {
                        // update read progress
                        var bytesForProgress = reply?.BytesReceived ?? fallbackLength;
                        // For example, offset 4096 with BytesReceived 1024 gives 5120. With no
                        // reply, the sent length is used instead.
                        var monotonicReadIndex = req.Offset + bytesForProgress;
                        if (monotonicReadIndex > it.BytesProgressRead) it.BytesProgressRead = monotonicReadIndex;
                        // when preprocessing (hashing), treat progress as hash progress too
                        if (it.Status == UploadItemStatus.Preprocessing && monotonicReadIndex > it.BytesProgressHash)
                            it.BytesProgressHash = monotonicReadIndex;
                        it.UpdatePercent();
                    }
                }
                NotifyChanged();
                UpdateSummaryToast();
            }
            catch { }
        }

        /// <summary>
        /// Starts a browser-side hash of the whole session for one hash type and passes a
        /// ProgressChannel for JS to call back. Each callback is first sent to the server, and only
        /// after that is UI progress updated. Requests with a block size of 0 are sent to JS as
        /// null.
        /// </summary>
        private async Task HandleHashRequestAsync(string uploadId, RemoteHashDataRequest req, CancellationToken ct)
        {
            if (!_sessions.TryGetValue(uploadId, out var us))
            {
                await TryRestoreHandleOnDemandAsync(uploadId);
                if (!_sessions.TryGetValue(uploadId, out us)) return;
            }
            var hashType = req.HashType;
            var blockSize = req.BlockSize > 0 ? (int?)req.BlockSize : null;
            var progressChan = new ProgressChannel(async (progress, isFinal, value, blockHashes) =>
            {
                // BytesHashed is the fraction times the size. For example, 0.25 of 4000 bytes
                // gives 1000. The numeric hash type is cast straight to the proto enum.
                var prog = new RemoteHashProgressUpload
                {
                    UploadId = uploadId,
                    BytesHashed = (ulong)Math.Round(progress * us.FileSize),
                    TotalBytes = us.FileSize,
                    HashType = (CloudDriveFile.Types.HashType)hashType
                };
                if (!string.IsNullOrEmpty(value)) prog.HashValue = value!;
                if (blockHashes != null && blockHashes.Length > 0)
                {
                    prog.BlockHashes.AddRange(blockHashes);
                }
                // If this server call throws, the UI update below is skipped for that callback,
                // because the try only begins after it.
                await _cloud.RemoteHashProgressAsync(prog, ct);
                try
                {
                    // track per-hash progress and compute average across active hash types
                    us.HashProgress[hashType] = progress;
                    lock (_lock)
                    {
                        if (_itemsById.TryGetValue(uploadId, out var it))
                        {
                            // average progress across all required hash types (e.g., md5/sha1/ed2k)
                            var avg = us.HashProgress.Values.DefaultIfEmpty(0).Average();
                            // For example, MD5 at 1.0 and SHA-1 at 0.5 on 1000 bytes average to
                            // 750. If an ED2K entry later joins at 0, the average falls to 500,
                            // but the next line keeps the display at 750.
                            var targetBytes = (ulong)Math.Round(avg * us.FileSize);
                            if (targetBytes < us.MonotonicHashBytesDisplay) targetBytes = us.MonotonicHashBytesDisplay;
                            us.MonotonicHashBytesDisplay = targetBytes;
                            it.BytesProgressHash = targetBytes;
                            if (!string.IsNullOrEmpty(prog.HashValue)) it.SetHash((HashType)hashType, prog.HashValue);
                            it.UpdatePercent();
                        }
                    }
                    NotifyChanged();
                    UpdateSummaryToast();
                }
                catch { }
            });

            // JS will callback progressChan
            await _js.InvokeVoidAsync("RemoteUploadHelpers.computeHash", us.SessionKey, hashType, blockSize, progressChan.CreateCallback());
        }

        /// <summary>
        /// Counts items by status and sums the sizes and processed bytes of the active ones, all
        /// under one lock so the numbers agree. Queued items add their size but no processed bytes.
        /// Paused items count the larger of their read and hash progress, and every processed value
        /// is capped at the file size.
        /// </summary>
        private UploadSummary CaptureSummarySnapshot()
        {
            lock (_lock)
            {
                var total = _itemsOrder.Count;
                var finished = 0;
                var error = 0;
                var cancelled = 0;
                var skipped = 0;
                var paused = 0;
                var preparing = 0;
                var transfer = 0;
                var queued = 0;

                ulong activeBytes = 0;
                ulong activeProcessed = 0;

                foreach (var item in _itemsOrder)
                {
                    switch (item.Status)
                    {
                        case UploadItemStatus.Finished:
                            finished++;
                            break;
                        case UploadItemStatus.Error:
                            error++;
                            break;
                        case UploadItemStatus.Cancelled:
                            cancelled++;
                            break;
                        case UploadItemStatus.Skipped:
                            skipped++;
                            break;
                        case UploadItemStatus.Paused:
                            paused++;
                            activeBytes += item.FileSize;
                            activeProcessed += Math.Min(Math.Max(item.BytesProgressRead, item.BytesProgressHash), item.FileSize);
                            break;
                        case UploadItemStatus.Preprocessing:
                            preparing++;
                            activeBytes += item.FileSize;
                            activeProcessed += Math.Min(item.BytesProgressHash, item.FileSize);
                            break;
                        case UploadItemStatus.Transfer:
                            transfer++;
                            activeBytes += item.FileSize;
                            activeProcessed += Math.Min(item.BytesProgressRead, item.FileSize);
                            break;
                        case UploadItemStatus.Queued:
                            queued++;
                            activeBytes += item.FileSize;
                            break;
                    }
                }

                // Active means not finished, failed, cancelled or skipped. Paused items count as
                // active, so a list of only paused uploads keeps the summary toast.
                var active = queued + preparing + transfer + paused;

                return new UploadSummary(total, active, finished, error, cancelled, skipped, paused, preparing, transfer, queued, activeBytes, activeProcessed);
            }
        }
        private readonly record struct UploadSummary(int TotalCount, int ActiveCount, int FinishedCount, int ErrorCount, int CancelledCount, int SkippedCount, int PausedCount, int PreparingCount, int TransferCount, int QueuedCount, ulong ActiveBytes, ulong ActiveProcessedBytes);

        /// <summary>
        /// One stored upload waiting to be re-bound. The flags record whether its browser session
        /// and its file handle were recovered.
        /// </summary>
        private sealed class PendingRestore
        {
            public required PersistedUpload Upload { get; init; }
            public bool SessionRestored { get; set; }
            public bool HandleRestored { get; set; }
        }

        /// <summary>
        /// The shape stored in browser storage, one record per upload. HasHandle repeats whether
        /// HandleId is non-empty, and restore code checks both.
        /// </summary>
        private sealed record PersistedUpload(
            string UploadId,
            string FileName,
            string TargetPath,
            string? FullPathOverride,
            ulong FileSize,
            UploadItemStatus Status,
            string? ErrorMessage,
            ulong BytesProgressRead,
            ulong BytesProgressHash,
            DateTimeOffset AddedAt,
            DateTimeOffset? CompletedAt,
            string SessionKey,
            uint? Md5BlockSize,
            Dictionary<HashType, string> Hashes,
            string? HandleId,
            bool HasHandle);

        /// <summary>
        /// Root of the stored JSON. It keeps DeviceId so the channel reopens under the same device.
        /// </summary>
        private sealed record PersistedState(
            List<PersistedUpload> Uploads,
            string? DeviceId);

        /// <summary>
        /// Result of the readData fallback. The data arrives either as raw bytes or as base64 text,
        /// and HandleReadRequestAsync tries the bytes first.
        /// </summary>
        private sealed class JsReadResult
        {
            public byte[] Bytes { get; set; } = Array.Empty<byte>();
            public string? Base64 { get; set; }
            public bool IsLast { get; set; }
        }

        /// <summary>
        /// Shows at most one persistent warning toast per upload, with grant and cancel actions
        /// whose keys OnToastAction parses. Localized texts that come back blank fall back to
        /// English defaults.
        /// </summary>
        private void EnsureHandleGrantToast(PersistedUpload upload)
        {
            if (string.IsNullOrEmpty(upload.UploadId))
            {
                return;
            }

            if (_handleGrantToastByUpload.ContainsKey(upload.UploadId))
            {
                return;
            }

            var message = _localizer["UploadGrantHandlePrompt", upload.FileName].Value;
            if (string.IsNullOrWhiteSpace(message))
            {
                message = $"Grant file access to resume \"{upload.FileName}\".";
            }

            var actionLabel = _localizer["UploadGrantHandleAction"].Value;
            if (string.IsNullOrWhiteSpace(actionLabel))
            {
                actionLabel = "Grant Access";
            }

            var cancelLabel = _localizer["UploadGrantHandleCancelAction"].Value;
            if (string.IsNullOrWhiteSpace(cancelLabel))
            {
                cancelLabel = "Cancel Upload";
            }

            var actions = new List<ToastAction>
            {
                new ToastAction
                {
                    ActionKey = $"grant-handle:{upload.UploadId}",
                    Label = actionLabel,
                    Icon = "fa-unlock"
                },
                new ToastAction
                {
                    ActionKey = $"cancel-upload:{upload.UploadId}",
                    Label = cancelLabel,
                    Icon = "fa-times",
                    CssClass = "danger"
                }
            };

            var toastId = _toast.ShowPersistent("warning", message, actions: actions.ToArray());
            // If a parallel call registered a toast for this upload first, the new toast is hidden
            // again, so only one remains.
            if (!_handleGrantToastByUpload.TryAdd(upload.UploadId, toastId))
            {
                try { _toast.HideToast(toastId); } catch { }
                return;
            }

            _handleGrantUploadByToast[toastId] = upload.UploadId;
        }

        /// <summary>
        /// Hides the upload's grant toast and clears both map entries. Uploads without a toast are
        /// ignored.
        /// </summary>
        private void DismissHandleGrantToast(string uploadId)
        {
            if (_handleGrantToastByUpload.TryRemove(uploadId, out var toastId))
            {
                _handleGrantUploadByToast.TryRemove(toastId, out _);
                try { _toast.HideToast(toastId); } catch { }
            }
        }

        /// <summary>
        /// Called after the user has closed a toast, so only the maps are cleared and nothing is
        /// hidden. A later EnsureHandleGrantToast can then show it again.
        /// </summary>
        private void RemoveHandleGrantToastById(string toastId)
        {
            if (_handleGrantUploadByToast.TryRemove(toastId, out var uploadId))
            {
                _handleGrantToastByUpload.TryRemove(uploadId, out _);
            }
        }

        /// <summary>
        /// Called when the server asks for data of an upload that has no session. If the stored
        /// handle is reported gone, the upload is cancelled on the server and removed everywhere.
        /// If the handle reopens, a session is built and the item re-queued, and the caller
        /// re-checks _sessions and answers the request. Otherwise the user is asked for access by
        /// toast.
        /// </summary>
        private async Task TryRestoreHandleOnDemandAsync(string uploadId)
        {
            if (!_awaitingHandleGrant.TryGetValue(uploadId, out var pending)) return;
            var upload = pending.Upload;
            if (string.IsNullOrEmpty(upload.HandleId)) return;
            var sessionKey = upload.SessionKey;
            var restored = false;
            var handleGone = false;
            try
            {
                restored = await _js.InvokeAsync<bool>("RemoteUploadHelpers.restoreSessionFromHandle", sessionKey, upload.HandleId, true);
            }
            catch (Exception ex)
            {
                restored = false;
                var msg = ex.Message ?? "";
                // Only these two markers in the JS error text mean the handle is gone for good.
                // Any other failure leads to the grant toast instead of a cancel.
                if (msg.Contains("HANDLE_NOT_FOUND") || msg.Contains("HANDLE_STALE"))
                {
                    handleGone = true;
                }
            }

            if (handleGone)
            {
                try
                {
                    // Local removal only happens after the server cancel succeeds. If it throws,
                    // the catch leaves the item and its pending grant in place.
                    await _cloud.RemoteUploadControlAsync(upload.UploadId, RemoteUploadControlRequest.ControlOneofCase.Cancel);
                    lock (_lock)
                    {
                        if (_itemsById.TryGetValue(upload.UploadId, out var item))
                        {
                            _itemsOrder.Remove(item);
                            _itemsById.Remove(upload.UploadId);
                        }
                    }
                    _sessions.TryRemove(upload.UploadId, out _);
                    _awaitingHandleGrant.TryRemove(upload.UploadId, out _);
                    DismissHandleGrantToast(upload.UploadId);
                    await PersistOngoingUploadsAsync();
                }
                catch { }
                return;
            }

            if (restored)
            {
                var session = new UploadSession
                {
                    UploadId = upload.UploadId,
                    SessionKey = sessionKey,
                    FileName = upload.FileName,
                    FileSize = upload.FileSize,
                    Md5BlockSize = upload.Md5BlockSize,
                    TargetPath = upload.TargetPath,
                    DestinationFullPath = upload.FullPathOverride ?? CombinePath(upload.TargetPath, upload.FileName),
                    HandleId = upload.HandleId
                };
                _sessions[upload.UploadId] = session;
                _awaitingHandleGrant.TryRemove(upload.UploadId, out _);
                DismissHandleGrantToast(upload.UploadId);

                lock (_lock)
                {
                    if (_itemsById.TryGetValue(upload.UploadId, out var it))
                    {
                        it.Status = UploadItemStatus.Queued;
                        it.NeedsHandleGrant = false;
                        it.ErrorMessage = null;
                        it.UpdatePercent();
                    }
                }
                NotifyChanged();
                UpdateSummaryToast();
                await PersistOngoingUploadsAsync();
            }
            else
            {
                EnsureHandleGrantToast(upload);
            }
        }

        /// <summary>
        /// Shows, replaces or hides the single summary toast from a fresh snapshot. With no items,
        /// or none active, the toast is hidden once it has been shown for at least 5 seconds, or at
        /// once if its show time is unknown. While the suppression window runs nothing is shown. An
        /// unchanged message keeps the current toast; a changed one replaces it.
        /// </summary>
        private void UpdateSummaryToast()
        {
            if (_suppressToastUpdates)
            {
                return;
            }

            var summary = CaptureSummarySnapshot();
            var now = DateTimeOffset.UtcNow;

            if (summary.TotalCount == 0)
            {
                if (!string.IsNullOrEmpty(_summaryToastId))
                {
                    var dur = _summaryToastShownAt.HasValue ? DateTimeOffset.UtcNow - _summaryToastShownAt.Value : TimeSpan.MaxValue;
                    if (dur >= TimeSpan.FromSeconds(5))
                    {
                        try { _toast.HideToast(_summaryToastId); } catch { }
                        _summaryToastId = null;
                        _summaryToastMessage = null;
                        _summaryToastShownAt = null;
                    }
                }
                return;
            }

            if (summary.ActiveCount <= 0)
            {
                if (!string.IsNullOrEmpty(_summaryToastId))
                {
                    var dur = _summaryToastShownAt.HasValue ? DateTimeOffset.UtcNow - _summaryToastShownAt.Value : TimeSpan.MaxValue;
                    if (dur >= TimeSpan.FromSeconds(5))
                    {
                        try { _toast.HideToast(_summaryToastId); } catch { }
                        _summaryToastId = null;
                        _summaryToastMessage = null;
                        _summaryToastShownAt = null;
                    }
                }
                return;
            }

            if (_summaryToastSuppressedUntil.HasValue && now < _summaryToastSuppressedUntil.Value)
            {
                return;
            }

            // translated summary text (localized count of uploads + hint into upload tasks page)
            var summaryMessage = summary.TotalCount == 1
                ? _localizer["UploadSummaryCountSingular", summary.TotalCount].Value
                : _localizer["UploadSummaryCountPlural", summary.TotalCount].Value;
            // Blank localized hints are left out, so the message then holds only the count
            // sentence.
            var hint = _localizer["UploadSummaryTasksHint"].Value;
            // Append a short localized hint to help users discover the Upload Tasks page
            var toastMessage = string.IsNullOrWhiteSpace(hint) ? summaryMessage : (summaryMessage + " • " + hint);
            // The toast is only replaced when the text changes. With the count fixed, for example
            // 3 uploads, progress updates do not make it flicker.
            if (!string.IsNullOrEmpty(_summaryToastId) && string.Equals(_summaryToastMessage, toastMessage, StringComparison.Ordinal))
            {
                return;
            }

            if (!string.IsNullOrEmpty(_summaryToastId))
            {
                try
                {
                    _toast.HideToast(_summaryToastId);
                }
                catch
                {
                }
                _summaryToastId = null;
                _summaryToastMessage = null;
                _summaryToastShownAt = null;
            }

            // The action key must match the one OnToastAction checks for the summary toast.
            // Showing a new toast also ends any suppression window.
            _summaryToastId = _toast.ShowPersistent("info", toastMessage, actions: new[]
            {
                new ToastAction
                {
                    ActionKey = "view-upload-tasks",
                    Label = _localizer["UploadSummaryViewTasks"].Value,
                    Icon = "fa-tasks"
                }
            });
            _summaryToastMessage = toastMessage;
            _summaryToastShownAt = now;
            _summaryToastSuppressedUntil = null;
        }

        /// <summary>
        /// The server is told to pause first. If that throws, nothing changes locally. Otherwise
        /// the item shows Paused before the server confirms it.
        /// </summary>
        public async Task PauseAsync(string uploadId, CancellationToken ct = default)
        {
            LogDebug($"PauseAsync: uploadId={uploadId}");
            await _cloud.RemoteUploadControlAsync(uploadId, RemoteUploadControlRequest.ControlOneofCase.Pause, ct);
            lock (_lock) { if (_itemsById.TryGetValue(uploadId, out var x)) x.Status = UploadItemStatus.Paused; }
            NotifyChanged();
            // Pausing frees a slot, so scheduling runs to fill it. Paused items are left paused by
            // that pass.
            await EnforceSchedulingAsync();
            UpdateSummaryToast();
        }
        /// <summary>
        /// Only marks the item Queued. The server resume call is left to EnforceSchedulingAsync,
        /// which sends it only if a slot is free, so resuming an upload beyond the limit leaves it
        /// queued. Terminal items are left untouched.
        /// </summary>
        public async Task ResumeAsync(string uploadId, CancellationToken ct = default)
        {
            LogDebug($"ResumeAsync: uploadId={uploadId}");
            // optimistic UI update to avoid waiting for the server status callback
            lock (_lock)
            {
                if (_itemsById.TryGetValue(uploadId, out var x) && !x.IsTerminal)
                {
                    x.Status = UploadItemStatus.Queued;
                    x.NeedsHandleGrant = false;
                }
            }
            NotifyChanged();
            await EnforceSchedulingAsync(ct);
            UpdateSummaryToast();
        }
        /// <summary>
        /// Cancels on the server first, then marks the item cancelled, drops any grant wait and its
        /// toast, and reschedules. The session is kept; only its handle is removed here, and the
        /// rest of the cleanup comes with the terminal status or ClearFinished.
        /// </summary>
        public async Task CancelAsync(string uploadId, CancellationToken ct = default)
        {
            LogDebug($"CancelAsync: uploadId={uploadId}");
            await _cloud.RemoteUploadControlAsync(uploadId, RemoteUploadControlRequest.ControlOneofCase.Cancel, ct);
            UploadSession? session;
            lock (_lock)
            {
                if (_itemsById.TryGetValue(uploadId, out var x))
                {
                    x.Status = UploadItemStatus.Cancelled;
                    x.CompletedAt = DateTimeOffset.Now;
                }
            }
            _awaitingHandleGrant.TryRemove(uploadId, out _);
            DismissHandleGrantToast(uploadId);
            NotifyChanged();
            await EnforceSchedulingAsync();
            UpdateSummaryToast();

            if (_sessions.TryGetValue(uploadId, out session) && !string.IsNullOrEmpty(session.HandleId))
            {
                try { await _js.InvokeVoidAsync("RemoteUploadHelpers.removeHandle", session.HandleId); } catch { }
            }
        }

        /// <summary>
        /// User-triggered grant for one waiting upload. It returns false when the upload is not
        /// waiting, has no handle or session key, or the browser does not reopen the handle. On
        /// success it re-creates the session, re-queues the item, asks the server to resume, and
        /// restarts the channel so pending server requests are sent again. Scheduling then runs.
        /// </summary>
        public async Task<bool> TryRestoreHandleAsync(string uploadId, CancellationToken ct = default)
        {
            if (string.IsNullOrEmpty(uploadId)) return false;
            if (!_awaitingHandleGrant.TryGetValue(uploadId, out var pending) || pending?.Upload == null) return false;
            var upload = pending.Upload;
            if (string.IsNullOrEmpty(upload.HandleId) || string.IsNullOrEmpty(upload.SessionKey)) return false;
            bool restored;
            try
            {
                restored = await _js.InvokeAsync<bool>("RemoteUploadHelpers.restoreSessionFromHandle", upload.SessionKey, upload.HandleId, true);
            }
            catch { restored = false; }
            if (!restored)
            {
                return false;
            }

            var session = new UploadSession
            {
                UploadId = upload.UploadId,
                SessionKey = upload.SessionKey,
                FileName = upload.FileName,
                FileSize = upload.FileSize,
                Md5BlockSize = upload.Md5BlockSize,
                TargetPath = upload.TargetPath,
                DestinationFullPath = upload.FullPathOverride ?? CombinePath(upload.TargetPath, upload.FileName),
                HandleId = upload.HandleId
            };
            _sessions[uploadId] = session;
            _awaitingHandleGrant.TryRemove(uploadId, out _);
            DismissHandleGrantToast(uploadId);

            lock (_lock)
            {
                if (_itemsById.TryGetValue(uploadId, out var item))
                {
                    item.NeedsHandleGrant = false;
                    if (!item.IsTerminal)
                    {
                        item.ErrorMessage = null;
                        item.Status = UploadItemStatus.Queued;
                    }
                    item.UpdatePercent();
                }
            }

            NotifyChanged();
            UpdateSummaryToast();
            await PersistOngoingUploadsAsync();

            try
            {
                // A failed resume call is ignored. The scheduling pass below sends another resume
                // if the item is queued and a slot is free.
                await _cloud.RemoteUploadControlAsync(uploadId, RemoteUploadControlRequest.ControlOneofCase.Resume, ct);
            }
            catch { }

            // Setting the task to null makes EnsureChannel start a new loop even though the
            // cancelled one has not finished yet.
            _channelCts?.Cancel();
            _channelTask = null;
            EnsureChannel();
            await EnforceSchedulingAsync(ct);
            return true;
        }
        /// <summary>
        /// Removes every terminal item from the list, then drops their grant waits, toasts, browser
        /// sessions and handles, and cancels their session tokens. The list is persisted before the
        /// sessions are removed, but terminal items are never written anyway.
        /// </summary>
        public void ClearFinished()
        {
            List<string> removed;
            lock (_lock)
            {
                removed = _itemsOrder.Where(i => i.IsTerminal).Select(i => i.UploadId).ToList();
                _itemsOrder.RemoveAll(i => i.IsTerminal);
                foreach (var id in removed)
                    _itemsById.Remove(id);
            }

            foreach (var uploadId in removed)
            {
                _awaitingHandleGrant.TryRemove(uploadId, out _);
                DismissHandleGrantToast(uploadId);
            }
             _ = PersistOngoingUploadsAsync();

            foreach (var id in removed)
            {
                if (_sessions.TryRemove(id, out var s))
                {
                    try { _ = _js.InvokeVoidAsync("RemoteUploadHelpers.cleanupSession", s.SessionKey); } catch { }
                    if (!string.IsNullOrEmpty(s.HandleId))
                    {
                        try { _ = _js.InvokeVoidAsync("RemoteUploadHelpers.removeHandle", s.HandleId); } catch { }
                    }
                    try { s.Cts.Cancel(); } catch { }
                }
            }
            NotifyChanged();
            UpdateSummaryToast();
        }

        /// <summary>
        /// Hands out MaxConcurrentUploads slots in list order. For example, with [Transfer A,
        /// Paused B, Queued C, Queued D], A takes one slot and B is skipped. C gets a resume call
        /// and shows as Preprocessing, taking the last slot, while D stays queued. A failed resume
        /// is ignored, and the item still shows as Preprocessing.
        /// </summary>
        private async Task EnforceSchedulingAsync(CancellationToken ct = default)
        {
            List<UploadItem> snapshot;
            // A copy is taken so that the awaited server calls below run without holding _lock.
            lock (_lock) { snapshot = _itemsOrder.ToList(); }
            LogDebug($"EnforceSchedulingAsync: snapshotCount={snapshot.Count}");
            // This count is only logged. The loop below gives the slots to the first
            // MaxConcurrentUploads non-terminal, non-paused items in list order. Items
            // that are already running use up a slot without a resume call.
            var active = snapshot.Count(i => i.Status == UploadItemStatus.Transfer || i.Status == UploadItemStatus.Preprocessing);
            LogDebug($"EnforceSchedulingAsync: active={active}, max={MaxConcurrentUploads}");
            var allowed = MaxConcurrentUploads;
            foreach (var item in snapshot)
            {
                if (item.IsTerminal || item.Status == UploadItemStatus.Paused || allowed <= 0) continue;
                if (item.Status == UploadItemStatus.Queued)
                {
                    LogDebug($"EnforceSchedulingAsync: requesting resume for {item.UploadId} (was {item.Status})");
                    try
                    {
                        await _cloud.RemoteUploadControlAsync(item.UploadId, RemoteUploadControlRequest.ControlOneofCase.Resume, ct);
                    }
                    catch { }
                    // UI optimistic preprocessing for hashing stage when moving into inflight
                    lock (_lock)
                    {
                        // The status is checked again under the lock, so a status the server set
                        // during the await is not overwritten.
                        if (_itemsById.TryGetValue(item.UploadId, out var it))
                        {
                            if (it.Status == UploadItemStatus.Queued)
                                it.Status = UploadItemStatus.Preprocessing;
                        }
                    }
                    NotifyChanged();
                }
                allowed--;
            }
            UpdateSummaryToast();
        }

        /// <summary>
        /// Unsubscribes from toasts, then cancels the channel and waits for it to end, ignoring its
        /// fault. Afterwards each browser session is cleaned up, all lists are cleared and the
        /// summary toast is hidden. The semaphore is disposed last, after nothing can call
        /// EnsureDeviceIdAsync any more.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            try { _toast.OnToastAction -= OnToastAction; } catch { }
            _channelCts?.Cancel(); if (_channelTask != null) { try { await _channelTask; } catch { } }
            foreach (var kv in _sessions)
            {
                try { await _js.InvokeVoidAsync("RemoteUploadHelpers.cleanupSession", kv.Value.SessionKey); } catch { }
                kv.Value.Cts.Cancel();
            }
            _sessions.Clear(); lock (_lock) { _itemsOrder.Clear(); _itemsById.Clear(); }
            if (!string.IsNullOrEmpty(_summaryToastId))
            {
                try { _toast.HideToast(_summaryToastId); } catch { }
                _summaryToastId = null;
            }
            _deviceIdLock.Dispose();
        }
        /// <summary>
        /// Converts a Stopwatch tick difference to milliseconds. For example, a difference of half
        /// of Stopwatch.Frequency gives 500.
        /// </summary>
        private static double ElapsedMs(long startTicks, long endTicks)
            => (endTicks - startTicks) * 1000.0 / Stopwatch.Frequency;

        private static void LogPerf(string message)
        {
        }

        private static void LogDebug(string message)
        {
        }

        private static string FormatBytes(ulong bytes)
        {
            string[] suffixes = { "B", "KB", "MB", "GB", "TB" }; double d = bytes; int i = 0; while (d >= 1024 && i < suffixes.Length - 1) { d /= 1024; i++; } return $"{d:0.##} {suffixes[i]}";
        }
    }
}
