// Part of the stand-in for the cloud-drive server (see Program.cs): the copy tasks that copy items
// in the background, and the merge tasks of moved folders.
using System.Diagnostics;
using CloudDriveSrv.Protos;
using Google.Protobuf.WellKnownTypes;

namespace CloudDriveFileSrv;

/// <summary>
/// The copy tasks (one per copied item, run one at a time in the background with progress, pause
/// and cancel) and the merge tasks (a moved folder merged into a folder of the same name).
/// Copies keep to the upload speed limit of the system settings.
/// </summary>
public sealed class CopyTasks(Drive drive, TaskCounts counts, PushHub push, ServerConfig config, ILogger<CopyTasks> log)
{
    private sealed class Job(CopyTask task, MoveFileRequest.Types.ConflictPolicy policy)
    {
        /// <summary>Guarded by lock (this).</summary>
        public CopyTask Task { get; } = task;
        public MoveFileRequest.Types.ConflictPolicy Policy { get; } = policy;
        public Gate Gate { get; } = new();
        public CancellationTokenSource Cts { get; } = new();
    }

    private sealed record MergeRun(MergeTask Task, CancellationTokenSource Cts);

    private readonly List<Job> _jobs = [];
    private readonly List<MergeRun> _merges = [];
    private readonly SemaphoreSlim _oneAtATime = new(1, 1);

    // ---- copy tasks ----

    public void Add(string source, string target, MoveFileRequest.Types.ConflictPolicy policy)
    {
        var job = new Job(new CopyTask
        {
            TaskKey = Guid.NewGuid().ToString("N"), SourcePath = source, DestPath = target,
            TaskMode = CopyTask.Types.TaskMode.Copy, Status = MergeTask.Types.TaskStatus.Pending,
            StartTime = Timestamp.FromDateTime(DateTime.UtcNow),
        }, policy);
        lock (_jobs) _jobs.Add(job);
        _ = Task.Run(() => Run(job, job.Cts.Token));
        Changed();
    }

    public List<CopyTask> All()
    {
        lock (_jobs) return _jobs.Select(j => { lock (j) return j.Task.Clone(); }).ToList();
    }

    private List<Job> Select(IEnumerable<string>? keys)
    {
        lock (_jobs) return keys == null ? _jobs.ToList() : _jobs.Where(j => keys.Contains(j.Task.TaskKey)).ToList();
    }

    private Job? Find(string source, string dest)
    {
        lock (_jobs) return _jobs.LastOrDefault(j => j.Task.SourcePath == source && j.Task.DestPath == dest);
    }

    /// <summary>Pauses (or resumes) the unfinished tasks with these keys, or all of them.</summary>
    public void Pause(IEnumerable<string>? keys, bool pause)
    {
        foreach (var job in Select(keys))
        {
            lock (job)
            {
                if (job.Task.Finished) continue;
                job.Task.Paused = pause;
                if (pause) job.Gate.Pause(); else job.Gate.Resume();
            }
        }
    }

    public void Pause(string source, string dest, bool pause)
    {
        if (Find(source, dest) is { } job) Pause([job.Task.TaskKey], pause);
    }

    public void Cancel(string source, string dest) => Find(source, dest)?.Cts.Cancel();

    /// <summary>Removes the tasks with these keys (all when null), cancelling the unfinished ones.</summary>
    public void Remove(IEnumerable<string>? keys)
    {
        var removed = Select(keys);
        lock (_jobs) _jobs.RemoveAll(removed.Contains);
        foreach (var job in removed) job.Cts.Cancel();
        Changed();
    }

    private void Changed()
    {
        lock (_jobs) counts.SetCopyTasks(_jobs.Count(j => !j.Task.Finished));
    }

    private static void Update(Job job, Action<CopyTask> change)
    {
        lock (job) change(job.Task);
    }

    private static void Error(Job job, string message) => Update(job, t =>
        t.Errors.Add(new TaskError { Time = Timestamp.FromDateTime(DateTime.UtcNow), Message = message }));

    private async Task Run(Job job, CancellationToken ct)
    {
        string source, target;
        lock (job) (source, target) = (job.Task.SourcePath, job.Task.DestPath);
        try
        {
            await _oneAtATime.WaitAsync(ct);
            try
            {
                Update(job, t => t.Status = MergeTask.Types.TaskStatus.Running);
                var info = drive.Require(source);
                var (folders, files, bytes) = Measure(info);
                Update(job, t => (t.TotalFolders, t.TotalFiles, t.TotalBytes) = (folders, files, bytes));
                await CopyItem(job, info, target, true, ct);
                Update(job, t => t.Status = t.FailedFiles + t.FailedFolders > 0
                    ? MergeTask.Types.TaskStatus.Failed : MergeTask.Types.TaskStatus.Completed);
            }
            finally
            {
                _oneAtATime.Release();
            }
        }
        catch (OperationCanceledException)
        {
            Update(job, t =>
            {
                t.Status = MergeTask.Types.TaskStatus.Cancelled;
                t.CancelledFiles = t.TotalFiles - t.UploadedFiles - t.FailedFiles - t.SkippedFiles;
            });
        }
        catch (Exception ex)
        {
            log.LogWarning("Copy of {Source} failed: {Error}", source, ex.Message);
            Error(job, ex.Message);
            Update(job, t => t.Status = MergeTask.Types.TaskStatus.Failed);
        }
        finally
        {
            Update(job, t =>
            {
                t.Finished = true;
                t.Paused = false;
                t.EndTime = Timestamp.FromDateTime(DateTime.UtcNow);
            });
            Changed();
        }
    }

    private static (ulong Folders, ulong Files, ulong Bytes) Measure(FileSystemInfo info)
    {
        if (info is FileInfo file) return (0, 1, (ulong)file.Length);
        var dir = (DirectoryInfo)info;
        var folders = (ulong)dir.EnumerateDirectories("*", SearchOption.AllDirectories).LongCount();
        var files = dir.EnumerateFiles("*", SearchOption.AllDirectories).Where(f => f.Name != Drive.EncryptedMarker).ToList();
        return (folders + 1, (ulong)files.Count, (ulong)files.Sum(f => f.Length));
    }

    private async Task CopyItem(Job job, FileSystemInfo info, string target, bool top, CancellationToken ct)
    {
        var policy = job.Policy;
        var disk = drive.Disk(target);
        if (info is DirectoryInfo dir)
        {
            try
            {
                if (File.Exists(disk))
                {
                    if (policy == MoveFileRequest.Types.ConflictPolicy.Skip) return;
                    if (policy == MoveFileRequest.Types.ConflictPolicy.Rename)
                        disk = drive.Disk(target = Drive.Combine(Drive.Parent(target), drive.FreeName(Drive.Parent(target), Drive.NameOf(target))));
                    else File.Delete(disk);
                }
                var created = !Directory.Exists(disk);
                Directory.CreateDirectory(disk);
                if (top && created) drive.Created(target);
                foreach (var child in dir.EnumerateFileSystemInfos())
                {
                    if (child.Name == Drive.EncryptedMarker) File.Copy(child.FullName, Path.Combine(disk, child.Name), true);
                    else await CopyItem(job, child, Drive.Combine(target, child.Name), false, ct);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Update(job, t => t.FailedFolders++);
                Error(job, $"{target}: {ex.Message}");
            }
            return;
        }

        var file = (FileInfo)info;
        await job.Gate.WaitAsync(ct);
        if (File.Exists(disk) || Directory.Exists(disk))
        {
            switch (policy)
            {
                case MoveFileRequest.Types.ConflictPolicy.Skip:
                    Update(job, t => { t.SkippedFiles++; t.UploadedBytes += (ulong)file.Length; });
                    return;
                case MoveFileRequest.Types.ConflictPolicy.Rename:
                    target = Drive.Combine(Drive.Parent(target), drive.FreeName(Drive.Parent(target), Drive.NameOf(target)));
                    disk = drive.Disk(target);
                    break;
                default:
                    if (Directory.Exists(disk)) Directory.Delete(disk, true);
                    break;
            }
        }

        ulong copied = 0;
        try
        {
            using (OpenFiles.Open(target, "copy"))
            await using (var from = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16, true))
            await using (var to = new FileStream(disk, FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 16, true))
            {
                var buffer = new byte[1 << 20];
                int read;
                while (true)
                {
                    var limit = SpeedMeter.UploadLimit(config);
                    var chunk = limit > 0 ? (int)Math.Clamp(limit / 4, 4096, buffer.Length) : buffer.Length;
                    if ((read = await from.ReadAsync(buffer.AsMemory(0, chunk), ct)) == 0) break;
                    await job.Gate.WaitAsync(ct);
                    var started = Stopwatch.GetTimestamp();
                    await to.WriteAsync(buffer.AsMemory(0, read), ct);
                    copied += (ulong)read;
                    Update(job, t => t.UploadedBytes += (ulong)read);
                    SpeedMeter.Upload.Add(read);
                    await SpeedMeter.Throttle(read, limit, started, ct);
                }
            }
            File.SetLastWriteTimeUtc(disk, file.LastWriteTimeUtc);
            Update(job, t => t.UploadedFiles++);
            if (top) drive.Created(target);
        }
        catch (Exception ex)
        {
            Update(job, t => t.UploadedBytes -= copied);
            try { File.Delete(disk); } catch (IOException) { }
            if (ex is OperationCanceledException) throw;
            Update(job, t => t.FailedFiles++);
            Error(job, $"{target}: {ex.Message}");
        }
    }

    // ---- merge tasks ----

    public void CancelMerge(string source, string dest)
    {
        lock (_merges) _merges.LastOrDefault(m => m.Task.SourcePath == source && m.Task.DestPath == dest)?.Cts.Cancel();
    }

    /// <summary>Moves the contents of folder <paramref name="source"/> into the existing folder <paramref name="target"/>.</summary>
    public async Task<MergeTask> Merge(string source, string target, MoveFileRequest.Types.ConflictPolicy policy)
    {
        var merge = new MergeRun(new MergeTask
        {
            SourcePath = source, DestPath = target, Status = MergeTask.Types.TaskStatus.Running,
            OperationType = MergeTask.Types.OperationType.Move, ConflictPolicy = policy,
        }, new CancellationTokenSource());
        lock (_merges) _merges.Add(merge);
        PushMerge(merge);
        try
        {
            await Task.Run(() => MergeFolder(merge, source, target, true), merge.Cts.Token);
            lock (merge) merge.Task.Status = MergeTask.Types.TaskStatus.Completed;
        }
        catch (OperationCanceledException)
        {
            lock (merge) merge.Task.Status = MergeTask.Types.TaskStatus.Cancelled;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            lock (merge) (merge.Task.Status, merge.Task.ErrorMessage) = (MergeTask.Types.TaskStatus.Failed, ex.Message);
        }
        PushMerge(merge);
        lock (merge) return merge.Task.Clone();
    }

    private void MergeFolder(MergeRun merge, string source, string target, bool top)
    {
        foreach (var child in new DirectoryInfo(drive.Disk(source)).EnumerateFileSystemInfos())
        {
            merge.Cts.Token.ThrowIfCancellationRequested();
            var from = Drive.Combine(source, child.Name);
            var to = Drive.Combine(target, child.Name);
            var existing = File.Exists(drive.Disk(to)) ? (FileSystemInfo)new FileInfo(drive.Disk(to))
                : Directory.Exists(drive.Disk(to)) ? new DirectoryInfo(drive.Disk(to)) : null;
            if (existing is DirectoryInfo && child is DirectoryInfo)
            {
                MergeFolder(merge, from, to, false);
                lock (merge) merge.Task.MergedFolders++;
                continue;
            }
            if (existing != null)
            {
                if (merge.Task.ConflictPolicy == MoveFileRequest.Types.ConflictPolicy.Skip) continue;
                if (merge.Task.ConflictPolicy == MoveFileRequest.Types.ConflictPolicy.Rename)
                    to = Drive.Combine(target, drive.FreeName(target, child.Name));
                else if (existing is DirectoryInfo dir) dir.Delete(true);
                else existing.Delete();
            }
            if (child is DirectoryInfo) Directory.Move(child.FullName, drive.Disk(to));
            else File.Move(child.FullName, drive.Disk(to), true);
            lock (merge)
            {
                if (child is DirectoryInfo) merge.Task.MergedFolders++; else merge.Task.MergedFiles++;
            }
            if (top && existing == null) drive.Created(to);
        }
        var left = new DirectoryInfo(drive.Disk(source));
        if (left.EnumerateFileSystemInfos().Any()) return;
        left.Delete();
        if (top) drive.Deleted(source);
    }

    private void PushMerge(MergeRun merge)
    {
        var update = new GetMergeTasksResult();
        lock (merge) update.MergeTasks.Add(merge.Task.Clone());
        push.Send(new CloudDrivePushMessage { MessageType = CloudDrivePushMessage.Types.MessageType.MergeTasks, MergeTaskUpdate = update });
    }
}
