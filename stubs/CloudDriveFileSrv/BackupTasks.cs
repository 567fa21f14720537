// Part of the stand-in for the cloud-drive server (see Program.cs): its backup tasks and the walks
// that copy a source folder to its destinations.
using System.Text.RegularExpressions;
using CloudDriveSrv.Protos;
using Google.Protobuf.WellKnownTypes;

namespace CloudDriveFileSrv;

/// <summary>
/// The backup tasks. A walk copies new or changed files from the source folder to each enabled
/// destination (both app paths, as the app's cloud folder picker gives them: "/cloud/x" =
/// DataRoot/cloud/x; a linked local folder is a cloud of its own), applying the task's file rules
/// and its replace, delete and completion rules. Walks run when a task is added, enabled or
/// rescanned, on its interval and time schedules while enabled, and after changes the file-system
/// watcher sees.
/// </summary>
public sealed class BackupTasks : IDisposable
{
    public sealed class Item
    {
        public Backup Backup { get; set; } = new();
        public BackupStatus.Types.Status Status { get; set; }
        public string StatusMessage { get; set; } = "";
        public List<TaskError> Errors { get; } = new();
        public FileSystemWatcher? Watcher { get; set; }
        public bool WatcherFailed { get; set; }
        public Timer? Debounce { get; set; }
        public DateTime LastWalk { get; set; } = DateTime.UtcNow;
        public bool Walking { get; set; }
        public bool WalkAgain { get; set; }
        /// <summary>Per destination path: the files (relative paths) this task put there.</summary>
        public Dictionary<string, HashSet<string>> Copied { get; } = new();
    }

    private readonly Store _store;
    private readonly ILogger<BackupTasks> _log;
    private readonly Timer _tick;
    private DateTime _lastTick = DateTime.Now;

    public object Lock { get; } = new();
    public Dictionary<string, Item> Tasks { get; } = new(StringComparer.Ordinal);

    public BackupTasks(Store store, ILogger<BackupTasks> log)
    {
        _store = store;
        _log = log;
        _tick = new Timer(_ => Tick(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    public void Dispose()
    {
        _tick.Dispose();
        lock (Lock)
            foreach (var task in Tasks.Values) StopWatcher(task);
    }

    /// <summary>The folder under DataRoot of an app path, or null when the path leaves DataRoot.</summary>
    public string? Real(string appPath)
    {
        var root = Path.TrimEndingDirectorySeparator(_store.DataRoot);
        var full = Path.GetFullPath(Path.Combine(root, (appPath ?? "").Replace('\\', '/').TrimStart('/')));
        return full == root || full.StartsWith(root + Path.DirectorySeparatorChar) ? full : null;
    }

    public BackupStatus StatusOf(Item task)
    {
        var status = new BackupStatus
        {
            Backup = task.Backup.Clone(),
            Status = task.Backup.IsEnabled || task.Walking ? task.Status : BackupStatus.Types.Status.Disabled,
            StatusMessage = task.StatusMessage,
            WatcherStatus = !task.Backup.IsEnabled || !task.Backup.FileSystemWatchEnabled ? BackupStatus.Types.FileWatchStatus.WatcherDisabled
                : task.WatcherFailed ? BackupStatus.Types.FileWatchStatus.WatcherError
                : task.Watcher != null ? BackupStatus.Types.FileWatchStatus.Watching
                : BackupStatus.Types.FileWatchStatus.WatcherIdle,
        };
        status.Errors.AddRange(task.Errors);
        return status;
    }

    /// <summary>Starts or stops the task's watcher to match its settings. Call under Lock.</summary>
    public void UpdateWatcher(Item task)
    {
        var wanted = task.Backup.IsEnabled && task.Backup.FileSystemWatchEnabled;
        if (!wanted) { StopWatcher(task); return; }
        if (task.Watcher != null) return;
        try
        {
            var watcher = new FileSystemWatcher(Real(task.Backup.SourcePath) ?? "") { IncludeSubdirectories = true };
            FileSystemEventHandler changed = (_, _) => task.Debounce?.Change(TimeSpan.FromSeconds(2), Timeout.InfiniteTimeSpan);
            watcher.Created += changed;
            watcher.Changed += changed;
            watcher.Deleted += changed;
            watcher.Renamed += (_, _) => task.Debounce?.Change(TimeSpan.FromSeconds(2), Timeout.InfiniteTimeSpan);
            task.Debounce = new Timer(_ => Walk(task.Backup.SourcePath));
            watcher.EnableRaisingEvents = true;
            task.Watcher = watcher;
            task.WatcherFailed = false;
        }
        catch (Exception e) when (e is ArgumentException or IOException or PlatformNotSupportedException)
        {
            task.WatcherFailed = true;
            AddError(task, "File-system watcher: " + e.Message);
        }
    }

    public void StopWatcher(Item task)
    {
        task.Watcher?.Dispose();
        task.Watcher = null;
        task.Debounce?.Dispose();
        task.Debounce = null;
        task.WatcherFailed = false;
    }

    private static void AddError(Item task, string message)
    {
        task.Errors.Add(new TaskError { Time = Timestamp.FromDateTime(DateTime.UtcNow), Message = message });
        if (task.Errors.Count > 100) task.Errors.RemoveAt(0);
    }

    /// <summary>Runs the intervals and time schedules of the enabled tasks.</summary>
    private void Tick()
    {
        var now = DateTime.Now;
        var since = _lastTick;
        _lastTick = now;
        List<string> due;
        lock (Lock)
            due = Tasks.Values.Where(t => t.Backup.IsEnabled && !t.Walking && (
                    t.Backup.WalkingThroughIntervalSecs > 0 && DateTime.UtcNow - t.LastWalk >= TimeSpan.FromSeconds(t.Backup.WalkingThroughIntervalSecs)
                    || t.Backup.IsTimeSchedulesEnabled && t.Backup.TimeSchedules.Any(s => s.IsEnabled && ScheduleDue(s, since, now))))
                .Select(t => t.Backup.SourcePath).ToList();
        foreach (var source in due) Walk(source);
    }

    private static bool ScheduleDue(TimeSchedule schedule, DateTime since, DateTime now)
    {
        var at = now.Date + new TimeSpan((int)schedule.Hour, (int)schedule.Minute, (int)schedule.Second);
        if (at > now) at = at.AddDays(-1);
        var days = schedule.DaysOfWeek?.DaysOfWeek_;
        return at > since && (days == null || days.Count == 0 || days.Contains((uint)at.DayOfWeek));
    }

    /// <summary>Starts a walk of the task in the background (or one more after the running one).</summary>
    public void Walk(string sourcePath)
    {
        Item? task;
        lock (Lock)
        {
            if (!Tasks.TryGetValue(sourcePath, out task)) return;
            if (task.Walking) { task.WalkAgain = true; return; }
            task.Walking = true;
            task.Status = BackupStatus.Types.Status.WalkingThrough;
            task.StatusMessage = "Walking through the source folder";
        }
        Task.Run(() =>
        {
            while (true)
            {
                Backup backup;
                lock (Lock) backup = task.Backup.Clone();
                try { RunWalk(task, backup); }
                catch (Exception e)
                {
                    lock (Lock)
                    {
                        task.Status = BackupStatus.Types.Status.Error;
                        task.StatusMessage = e.Message;
                        AddError(task, e.Message);
                    }
                    _log.LogWarning("Backup of {Source} failed: {Error}", backup.SourcePath, e.Message);
                }
                lock (Lock)
                {
                    task.LastWalk = DateTime.UtcNow;
                    if (!task.WalkAgain || !Tasks.ContainsKey(sourcePath)) { task.Walking = false; return; }
                    task.WalkAgain = false;
                }
            }
        });
    }

    private void RunWalk(Item task, Backup backup)
    {
        var source = Real(backup.SourcePath) ?? "";
        if (!Directory.Exists(source)) throw new DirectoryNotFoundException("The source folder does not exist: " + source);
        var files = new List<string>();
        Scan(backup, source, "", files);
        lock (Lock)
        {
            task.Status = BackupStatus.Types.Status.Scanned;
            task.StatusMessage = $"Found {files.Count} files";
        }

        int copied = 0, skipped = 0, deleted = 0, failed = 0;
        var present = files.ToHashSet();
        var done = files.ToHashSet();
        foreach (var destination in backup.Destinations.Where(d => d.IsEnabled))
        {
            var root = Real(destination.DestinationPath) ?? throw new IOException("Invalid destination: " + destination.DestinationPath);
            Directory.CreateDirectory(root);
            HashSet<string> mine;
            lock (Lock)
            {
                if (!task.Copied.TryGetValue(destination.DestinationPath, out mine!))
                    task.Copied[destination.DestinationPath] = mine = new HashSet<string>();
            }
            foreach (var rel in files)
            {
                var from = Path.Combine(source, rel);
                var to = Path.Combine(root, rel);
                try
                {
                    var src = new FileInfo(from);
                    var dst = new FileInfo(to);
                    if (dst.Exists)
                    {
                        if (dst.Length == src.Length && dst.LastWriteTimeUtc == src.LastWriteTimeUtc
                            || backup.FileReplaceRule == FileReplaceRule.Skip) { skipped++; continue; }
                        if (backup.FileReplaceRule == FileReplaceRule.KeepHistoryVersion) dst.MoveTo(Versioned(to));
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                    src.CopyTo(to, true);
                    File.SetLastWriteTimeUtc(to, src.LastWriteTimeUtc);
                    lock (Lock) mine.Add(rel);
                    copied++;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    failed++;
                    done.Remove(rel);
                    lock (Lock) AddError(task, $"{rel}: {e.Message}");
                }
            }
            if (backup.SyncDeleteFromDest && backup.FileDeleteRule != FileDeleteRule.Keep && backup.FileCompletionRule == FileCompletionRule.None)
            {
                List<string> gone;
                lock (Lock) gone = mine.Where(rel => !present.Contains(rel)).ToList();
                foreach (var rel in gone)
                {
                    var to = Path.Combine(root, rel);
                    if (File.Exists(to))
                    {
                        if (backup.FileDeleteRule == FileDeleteRule.MoveToVersionHistory) File.Move(to, Versioned(to));
                        else File.Delete(to);
                        deleted++;
                    }
                    lock (Lock) mine.Remove(rel);
                }
            }
            lock (Lock)
            {
                var stored = task.Backup.Destinations.FirstOrDefault(d => d.DestinationPath == destination.DestinationPath);
                if (stored != null) stored.LastFinishTime = Timestamp.FromDateTime(DateTime.UtcNow);
            }
        }

        if (backup.FileCompletionRule != FileCompletionRule.None && backup.Destinations.Any(d => d.IsEnabled))
        {
            foreach (var rel in done) File.Delete(Path.Combine(source, rel));
            if (backup.FileCompletionRule == FileCompletionRule.DeleteSourceAndEmptyFolder)
                foreach (var dir in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
                    if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
        }

        var message = $"Found {files.Count} files, copied {copied}, unchanged or skipped {skipped}"
            + (deleted > 0 ? $", deleted {deleted}" : "") + (failed > 0 ? $", failed {failed}" : "");
        lock (Lock)
        {
            task.Status = failed > 0 ? BackupStatus.Types.Status.Error : BackupStatus.Types.Status.Finished;
            task.StatusMessage = message;
        }
        _log.LogInformation("Backup of {Source}: {Message}", backup.SourcePath, message);
    }

    /// <summary>name.ext → name.yyyyMMddHHmmss.ext, for the replaced or deleted copy kept as history.</summary>
    private static string Versioned(string path) =>
        Path.Combine(Path.GetDirectoryName(path)!,
            $"{Path.GetFileNameWithoutExtension(path)}.{DateTime.Now:yyyyMMddHHmmss}{Path.GetExtension(path)}");

    /// <summary>Collects the files (relative paths) under dir that the file rules let through.</summary>
    private static void Scan(Backup backup, string root, string rel, List<string> files)
    {
        var dir = new DirectoryInfo(Path.Combine(root, rel));
        var options = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = 0 };
        foreach (var file in dir.EnumerateFiles("*", options))
            if (Included(backup, file.Name, file.Length, false)) files.Add(Path.Combine(rel, file.Name));
        foreach (var sub in dir.EnumerateDirectories("*", options))
            if (sub.LinkTarget == null && Included(backup, sub.Name, 0, true)) Scan(backup, root, Path.Combine(rel, sub.Name), files);
    }

    /// <summary>A black-list rule drops what it matches; a white-list rule drops what it doesn't.</summary>
    private static bool Included(Backup backup, string name, long size, bool isFolder)
    {
        foreach (var rule in backup.FileBackupRules)
        {
            if (!rule.IsEnabled || (isFolder ? !rule.ApplyToFolder : !rule.ApplyToFile)) continue;
            if (rule.RuleCase == FileBackupRule.RuleOneofCase.MinSize && isFolder) continue;
            if (Matches(rule, name, size) == rule.IsBlackList) return false;
        }
        return true;
    }

    private static string[] Items(string list) =>
        list.Split([',', ';', '|', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries);

    private static bool Matches(FileBackupRule rule, string name, long size)
    {
        switch (rule.RuleCase)
        {
            case FileBackupRule.RuleOneofCase.Extensions:
                return Items(rule.Extensions).Select(e => e.TrimStart('*').TrimStart('.')).Where(e => e != "")
                    .Any(e => name.EndsWith("." + e, StringComparison.OrdinalIgnoreCase));
            case FileBackupRule.RuleOneofCase.FileNames:
                return Items(rule.FileNames).Any(pattern => Regex.IsMatch(name,
                    "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase));
            case FileBackupRule.RuleOneofCase.Regex:
                try { return Regex.IsMatch(name, rule.Regex, RegexOptions.None, TimeSpan.FromSeconds(1)); }
                catch (ArgumentException) { return false; }
            case FileBackupRule.RuleOneofCase.MinSize:
                return (ulong)size >= rule.MinSize;
            default:
                return false;
        }
    }
}
