/*
 * Keeps a capped in-memory history of log messages and copies its newest part into browser
 * localStorage through JS interop. Messages arrive from PushMessageService events or from AddLog.
 * Every read and write of the queue happens under one lock, so the query methods work on
 * consistent snapshots and return new lists. Stored logs come back only when InitializeAsync runs,
 * and each call appends them again. New entries raise LogAdded on a thread-pool task and cause a
 * save every 50 entries, and Dispose unsubscribes and issues one last save.
 */
using CloudDriveSrv.Protos;
using System.Collections.Concurrent;
using Microsoft.JSInterop;
using System.Text.Json;
using Google.Protobuf.WellKnownTypes;

namespace CloudDriveModern.Services
{
    /// <summary>
    /// Log viewer service that keeps a bounded log history with persistence
    /// and filtering capabilities.
    /// </summary>
    public class LogViewerService : IDisposable
    {
        private readonly IJSRuntime _jsRuntime;
        private readonly PushMessageService _pushMessageService;
        /// <summary>
        /// The oldest entries sit at the head. The queue is also guarded by _lockObject, so an
        /// enqueue and its trim are never interleaved with a snapshot read.
        /// </summary>
        private readonly ConcurrentQueue<LogMessage> _logHistory;
        private readonly object _lockObject = new();
        private bool _disposed;
        
        /// <summary>
        /// Memory keeps up to 5000 entries, but only the newest 1000 are stored, so only those
        /// survive a reload.
        /// </summary>
        private const int MaxHistorySize = 5000;
        private const int MaxPersistedLogs = 1000;
        private const string LocalStorageKey = "cloudDriveLogHistory";

        // Events
        public event EventHandler<LogMessage>? LogAdded;
        public event EventHandler? LogsCleared;
        
        // Properties
        public int TotalLogCount => _logHistory.Count;
        /// <summary>
        /// Read without the lock. LastOrDefault walks the queue to reach the newest entry and
        /// returns null when the queue is empty.
        /// </summary>
        public LogMessage? LatestLog => _logHistory.LastOrDefault();

        /// <summary>
        /// The subscription made here keeps PushMessageService holding a reference to this service
        /// until Dispose removes it.
        /// </summary>
        public LogViewerService(IJSRuntime jsRuntime, PushMessageService pushMessageService)
        {
            _jsRuntime = jsRuntime;
            _pushMessageService = pushMessageService;
            _logHistory = new ConcurrentQueue<LogMessage>();
            
            // Subscribe to log messages
            _pushMessageService.LogMessageReceived += OnLogMessageReceived;
        }

        /// <summary>
        /// Initialize the log viewer and load persisted logs
        /// </summary>
        public async Task InitializeAsync()
        {
            try
            {
                await LoadPersistedLogsAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[LogViewerService] Error loading persisted logs: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles pushed messages. Null args, or any message arriving after Dispose, are ignored.
        /// </summary>
        private void OnLogMessageReceived(object? sender, LogMessageEventArgs e)
        {
            if (e?.LogMessage != null && !_disposed)
            {
                AddLogInternal(e.LogMessage);
            }
        }

        /// <summary>
        /// Add a log message to the viewer
        /// </summary>
        public void AddLog(LogMessage logMessage)
        {
            AddLogInternal(logMessage);
        }

        private void AddLogInternal(LogMessage logMessage)
        {
            // Null messages and anything that arrives after Dispose are dropped silently.
            if (logMessage == null || _disposed) return;

            lock (_lockObject)
            {
                // Enqueue and trim happen together under the lock. At 5000 entries, adding one
                // makes 5001 and the oldest is removed, so readers never see more than
                // MaxHistorySize.
                _logHistory.Enqueue(logMessage);

                // Keep only the most recent logs
                while (_logHistory.Count > MaxHistorySize)
                {
                    _logHistory.TryDequeue(out _);
                }
            }

            // Fire event asynchronously to avoid blocking
            _ = Task.Run(() => {
                try
                {
                    LogAdded?.Invoke(this, logMessage);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[LogViewerService] Error firing LogAdded event: {ex.Message}");
                }
            });

            // Persist logs every 50 entries
            if (_logHistory.Count % 50 == 0)
            {
                // Count is read after the lock is released. Saves fire at 50, 100 and so on. Once
                // the queue is held at 5000, which is a multiple of 50, every further add starts a
                // save of the newest 1000.
                _ = Task.Run(async () => {
                    try
                    {
                        await PersistLogsAsync();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[LogViewerService] Error persisting logs: {ex.Message}");
                    }
                });
            }
        }

        /// <summary>
        /// Get all logs from history
        /// </summary>
        public List<LogMessage> GetAllLogs()
        {
            lock (_lockObject)
            {
                // The copy is made under the lock, so callers can iterate or change the result
                // freely.
                return _logHistory.ToList();
            }
        }

        /// <summary>
        /// Get logs filtered by level
        /// </summary>
        public List<LogMessage> GetLogsByLevel(LogMessage.Types.LogLevel minLevel)
        {
            lock (_lockObject)
            {
                // Compares the underlying numbers of LogLevel, so "at least" follows the numeric
                // order of the enum's members.
                return _logHistory.Where(log => log.Level >= minLevel).ToList();
            }
        }

        /// <summary>
        /// Get recent logs (last N entries)
        /// </summary>
        public List<LogMessage> GetRecentLogs(int count = 100)
        {
            lock (_lockObject)
            {
                // TakeLast returns everything when count exceeds the history, and an empty list
                // when count is zero or negative.
                return _logHistory.TakeLast(count).ToList();
            }
        }

        /// <summary>
        /// Get logs within a time range
        /// </summary>
        public List<LogMessage> GetLogsByTimeRange(DateTime startTime, DateTime endTime)
        {
            lock (_lockObject)
            {
                return _logHistory.Where(log => 
                {
                    // ToDateTime yields a UTC DateTime, and DateTime comparison ignores Kind, so
                    // local-time bounds are compared as if they were UTC. Both ends of the range
                    // are inclusive.
                    var logDateTime = log.Timestamp.ToDateTime();
                    return logDateTime >= startTime && logDateTime <= endTime;
                }).ToList();
            }
        }

        /// <summary>
        /// Search logs by text
        /// </summary>
        public List<LogMessage> SearchLogs(string searchTerm, bool caseSensitive = false)
        {
            // A null, empty or whitespace-only term means no filter, so the full history is
            // returned.
            if (string.IsNullOrWhiteSpace(searchTerm))
                return GetAllLogs();

            var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            
            lock (_lockObject)
            {
                // A log matches when the term occurs in its message or in any field key or value.
                return _logHistory.Where(log => 
                    log.Message.Contains(searchTerm, comparison) ||
                    log.Fields.Any(field => 
                        field.Key.Contains(searchTerm, comparison) || 
                        field.Value.Contains(searchTerm, comparison))
                ).ToList();
            }
        }

        /// <summary>
        /// Clear all logs
        /// </summary>
        public async Task ClearLogsAsync()
        {
            // Memory is emptied first. ClearPersistedLogsAsync swallows its own errors, so
            // LogsCleared is still raised if storage could not be cleared, and unlike LogAdded it
            // runs on the caller's thread.
            lock (_lockObject)
            {
                _logHistory.Clear();
            }

            // Clear persisted logs
            await ClearPersistedLogsAsync();

            LogsCleared?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Export logs as JSON
        /// </summary>
        public string ExportLogsAsJson(int? maxLogs = null)
        {
            List<LogMessage> logsToExport;
            
            lock (_lockObject)
            {
                // With maxLogs set, only the newest entries are exported. For example, maxLogs 10
                // out of 5000 takes entries 4991 to 5000.
                logsToExport = maxLogs.HasValue 
                    ? _logHistory.TakeLast(maxLogs.Value).ToList()
                    : _logHistory.ToList();
            }

            var exportData = new
            {
                ExportedAt = DateTime.UtcNow,
                TotalLogs = logsToExport.Count,
                Logs = logsToExport.Select(log => new
                {
                    Timestamp = log.Timestamp.ToDateTime(),
                    Level = log.Level.ToString(),
                    Message = log.Message,
                    Fields = log.Fields.ToDictionary(f => f.Key, f => f.Value)
                })
            };

            // CamelCase renames the property names (exportedAt, totalLogs, logs, timestamp, level,
            // message, fields). It does not rename the keys of the fields dictionary, which keep
            // their original spelling.
            return JsonSerializer.Serialize(exportData, new JsonSerializerOptions 
            { 
                WriteIndented = true, 
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase 
            });
        }

        /// <summary>
        /// Get log statistics
        /// </summary>
        public LogStatistics GetLogStatistics()
        {
            lock (_lockObject)
            {
                // One snapshot feeds every count so the totals agree. OldestLog is the head of the
                // queue and NewestLog its tail, and both are null when the queue is empty.
                var logs = _logHistory.ToList();
                
                return new LogStatistics
                {
                    TotalCount = logs.Count,
                    TraceCount = logs.Count(l => l.Level == LogMessage.Types.LogLevel.Trace),
                    DebugCount = logs.Count(l => l.Level == LogMessage.Types.LogLevel.Debug),
                    InfoCount = logs.Count(l => l.Level == LogMessage.Types.LogLevel.Info),
                    WarnCount = logs.Count(l => l.Level == LogMessage.Types.LogLevel.Warn),
                    ErrorCount = logs.Count(l => l.Level == LogMessage.Types.LogLevel.Error),
                    OldestLog = logs.FirstOrDefault(),
                    NewestLog = logs.LastOrDefault()
                };
            }
        }

        private async Task LoadPersistedLogsAsync()
        {
            try
            {
                // Runs in the browser through JS interop. A missing key comes back as null, which
                // ends the load with nothing added.
                var itemsJson = await _jsRuntime.InvokeAsync<string>("localStorage.getItem", LocalStorageKey);
                
                if (string.IsNullOrEmpty(itemsJson))
                    return;

                var persistedData = JsonSerializer.Deserialize<PersistedLogData>(itemsJson, new JsonSerializerOptions 
                { 
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase 
                });
                
                if (persistedData?.Logs == null)
                    return;

                lock (_lockObject)
                {
                    foreach (var logEntry in persistedData.Logs)
                    {
                        // Unknown or missing level names fall back to Info, and a null message
                        // becomes an empty string. Timestamp.FromDateTime accepts only UTC values
                        // and throws otherwise. The catch below then logs the error and stops the
                        // load, keeping the entries already enqueued.
                        var logMessage = new LogMessage
                        {
                            Message = logEntry.Message ?? "",
                            Level = System.Enum.TryParse<LogMessage.Types.LogLevel>(logEntry.Level, out var level) 
                                ? level 
                                : LogMessage.Types.LogLevel.Info,
                            Timestamp = Timestamp.FromDateTime(logEntry.Timestamp)
                        };

                        if (logEntry.Fields != null)
                        {
                            foreach (var field in logEntry.Fields)
                            {
                                logMessage.Fields.Add(field.Key, field.Value);
                            }
                        }

                        // Stored entries are appended, in stored order, after whatever the queue
                        // already holds.
                        _logHistory.Enqueue(logMessage);
                    }
                }

                Console.WriteLine($"[LogViewerService] Loaded {persistedData.Logs.Count} persisted logs");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[LogViewerService] Error loading persisted logs: {ex.Message}");
            }
        }

        private async Task PersistLogsAsync()
        {
            try
            {
                List<LogMessage> logsToPersist;
                
                lock (_lockObject)
                {
                    // Only the snapshot is taken under the lock. Mapping, serializing and the
                    // interop call all happen outside it, so adds are not blocked in the meantime.
                    logsToPersist = _logHistory.TakeLast(MaxPersistedLogs).ToList();
                }

                var persistedData = new PersistedLogData
                {
                    Logs = logsToPersist.Select(log => new PersistedLogEntry
                    {
                        Timestamp = log.Timestamp.ToDateTime(),
                        Level = log.Level.ToString(),
                        Message = log.Message,
                        Fields = log.Fields.ToDictionary(f => f.Key, f => f.Value)
                    }).ToList(),
                    SavedAt = DateTime.UtcNow
                };

                var itemsJson = JsonSerializer.Serialize(persistedData, new JsonSerializerOptions 
                { 
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase 
                });

                // Overwrites the previous stored copy under the same key. Any failure is logged
                // and dropped.
                await _jsRuntime.InvokeVoidAsync("localStorage.setItem", LocalStorageKey, itemsJson);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[LogViewerService] Error persisting logs: {ex.Message}");
            }
        }

        private async Task ClearPersistedLogsAsync()
        {
            try
            {
                // Removes the key entirely, so the next load finds nothing and returns early.
                await _jsRuntime.InvokeVoidAsync("localStorage.removeItem", LocalStorageKey);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[LogViewerService] Error clearing persisted logs: {ex.Message}");
            }
        }

        public void Dispose()
        {
            // Repeat calls do nothing.
            if (_disposed) return;
            
            _disposed = true;
            // The final save runs in the background, and Dispose returns before it finishes. The
            // queue is not cleared here, so that save still sees the current history.
            _pushMessageService.LogMessageReceived -= OnLogMessageReceived;
            
            // Persist logs one final time
            _ = Task.Run(async () => await PersistLogsAsync());
        }
    }

    /// <summary>
    /// Data structure for persisting logs to localStorage
    /// </summary>
    public class PersistedLogData
    {
        /// <summary>
        /// With camelCase naming this serializes as {"logs":[...],"savedAt":...}, the same shape
        /// LoadPersistedLogsAsync reads back.
        /// </summary>
        public List<PersistedLogEntry> Logs { get; set; } = new();
        public DateTime SavedAt { get; set; }
    }

    /// <summary>
    /// Persisted log entry structure
    /// </summary>
    public class PersistedLogEntry
    {
        public DateTime Timestamp { get; set; }
        /// <summary>
        /// Holds the enum name, for example "Warn", which Enum.TryParse turns back into a LogLevel
        /// on load.
        /// </summary>
        public string Level { get; set; } = "";
        public string Message { get; set; } = "";
        public string AnsiMessage { get; set; } = "";
        public Dictionary<string, string> Fields { get; set; } = new();
    }

    /// <summary>
    /// Log statistics for analysis
    /// </summary>
    public class LogStatistics
    {
        /// <summary>
        /// Filled from one snapshot in GetLogStatistics. The per-level counts cover only the five
        /// levels listed, so they sum to less than TotalCount if LogLevel has other members.
        /// </summary>
        public int TotalCount { get; set; }
        public int TraceCount { get; set; }
        public int DebugCount { get; set; }
        public int InfoCount { get; set; }
        public int WarnCount { get; set; }
        public int ErrorCount { get; set; }
        public LogMessage? OldestLog { get; set; }
        public LogMessage? NewestLog { get; set; }
    }
}
