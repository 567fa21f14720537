// Part of the stand-in for the cloud-drive server (see Program.cs): the gRPC service's backup-task
// RPCs.
using CloudDriveSrv.Protos;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using StringValue = CloudDriveSrv.Protos.StringValue;

namespace CloudDriveFileSrv;

/// <summary>This part: the backup tasks (stored in BackupTasks, which also runs their walks).</summary>
public partial class FileSrv
{
    private BackupTasks Backups(ServerCallContext context)
    {
        sessions.Require(context);
        return Service<BackupTasks>(context);
    }

    private static BackupTasks.Item BackupOf(BackupTasks backups, string sourcePath) =>
        backups.Tasks.TryGetValue(sourcePath ?? "", out var task) ? task
            : throw new RpcException(new Status(StatusCode.NotFound, "No backup of " + sourcePath));

    /// <summary>Checks the destinations: app paths under DataRoot, not inside the source folder (on disk).</summary>
    private static List<BackupDestination> CheckDestinations(BackupTasks backups, string source, IEnumerable<BackupDestination> destinations)
    {
        var result = new List<BackupDestination>();
        foreach (var destination in destinations)
        {
            if (string.IsNullOrWhiteSpace(destination.DestinationPath)) throw Invalid("A destination folder is required");
            var real = backups.Real(destination.DestinationPath) ?? throw Invalid("Invalid destination: " + destination.DestinationPath);
            if (real == source || real.StartsWith(source + Path.DirectorySeparatorChar))
                throw Invalid("A destination can't be inside the source folder");
            var clean = destination.Clone();
            clean.DestinationPath = AppPath(destination.DestinationPath);
            result.RemoveAll(d => d.DestinationPath == clean.DestinationPath);
            result.Add(clean);
        }
        return result;
    }

    private static Backup CheckBackup(BackupTasks backups, Backup request)
    {
        if (string.IsNullOrWhiteSpace(request.SourcePath)) throw Invalid("A source folder is required");
        var backup = request.Clone();
        backup.SourcePath = AppPath(request.SourcePath);
        var source = backups.Real(backup.SourcePath);
        if (source == null || !Directory.Exists(source)) throw Invalid("The source folder does not exist");
        var destinations = CheckDestinations(backups, source, request.Destinations);
        backup.Destinations.Clear();
        backup.Destinations.AddRange(destinations);
        return backup;
    }

    public override Task<BackupList> BackupGetAll(Empty request, ServerCallContext context)
    {
        var backups = Backups(context);
        var result = new BackupList();
        lock (backups.Lock) result.Backups.AddRange(backups.Tasks.Values.Select(backups.StatusOf));
        return Task.FromResult(result);
    }

    public override Task<BackupStatus> BackupGetStatus(StringValue request, ServerCallContext context)
    {
        var backups = Backups(context);
        lock (backups.Lock) return Task.FromResult(backups.StatusOf(BackupOf(backups, request.Value)));
    }

    /// <summary>Stores the task and walks it at once when it is enabled.</summary>
    public override Task<Empty> BackupAdd(Backup request, ServerCallContext context)
    {
        var backups = Backups(context);
        var backup = CheckBackup(backups, request);
        lock (backups.Lock)
        {
            if (backups.Tasks.ContainsKey(backup.SourcePath))
                throw new RpcException(new Status(StatusCode.AlreadyExists, "This folder is already backed up"));
            var task = new BackupTasks.Item { Backup = backup };
            backups.Tasks[backup.SourcePath] = task;
            backups.UpdateWatcher(task);
        }
        log.LogInformation("Backup of {Source} added", backup.SourcePath);
        if (backup.IsEnabled) backups.Walk(backup.SourcePath);
        return Task.FromResult(new Empty());
    }

    /// <summary>Replaces the whole task (the source path names it).</summary>
    public override Task<Empty> BackupUpdate(Backup request, ServerCallContext context)
    {
        var backups = Backups(context);
        lock (backups.Lock)
        {
            var task = BackupOf(backups, request.SourcePath);
            var backup = CheckBackup(backups, request);
            foreach (var destination in backup.Destinations)
                destination.LastFinishTime ??= task.Backup.Destinations.FirstOrDefault(d => d.DestinationPath == destination.DestinationPath)?.LastFinishTime;
            var watchChanged = backup.FileSystemWatchEnabled != task.Backup.FileSystemWatchEnabled || backup.IsEnabled != task.Backup.IsEnabled;
            task.Backup = backup;
            if (watchChanged) backups.StopWatcher(task);
            backups.UpdateWatcher(task);
        }
        return Task.FromResult(new Empty());
    }

    public override Task<Empty> BackupRemove(StringValue request, ServerCallContext context)
    {
        var backups = Backups(context);
        lock (backups.Lock)
        {
            var task = BackupOf(backups, request.Value);
            backups.StopWatcher(task);
            backups.Tasks.Remove(task.Backup.SourcePath);
        }
        log.LogInformation("Backup of {Source} removed", request.Value);
        return Task.FromResult(new Empty());
    }

    /// <summary>Enabling also walks the task.</summary>
    public override Task<Empty> BackupSetEnabled(BackupSetEnabledRequest request, ServerCallContext context)
    {
        var backups = Backups(context);
        lock (backups.Lock)
        {
            var task = BackupOf(backups, request.SourcePath);
            task.Backup.IsEnabled = request.IsEnabled;
            if (!request.IsEnabled) task.Status = BackupStatus.Types.Status.Idle;
            backups.UpdateWatcher(task);
        }
        if (request.IsEnabled) backups.Walk(request.SourcePath);
        return Task.FromResult(new Empty());
    }

    /// <summary>Adds the destinations (a path already there takes the new enabled flag) and walks the task.</summary>
    public override Task<Empty> BackupAddDestination(BackupModifyRequest request, ServerCallContext context)
    {
        var backups = Backups(context);
        bool enabled;
        lock (backups.Lock)
        {
            var task = BackupOf(backups, request.SourcePath);
            foreach (var destination in CheckDestinations(backups, task.Backup.SourcePath, request.Destinations))
            {
                if (task.Backup.Destinations.FirstOrDefault(d => d.DestinationPath == destination.DestinationPath) is { } stored)
                    stored.IsEnabled = destination.IsEnabled;
                else task.Backup.Destinations.Add(destination);
            }
            enabled = task.Backup.IsEnabled;
        }
        if (enabled) backups.Walk(request.SourcePath);
        return Task.FromResult(new Empty());
    }

    public override Task<Empty> BackupRemoveDestination(BackupModifyRequest request, ServerCallContext context)
    {
        var backups = Backups(context);
        lock (backups.Lock)
        {
            var task = BackupOf(backups, request.SourcePath);
            foreach (var destination in request.Destinations)
            {
                var path = AppPath(destination.DestinationPath);
                var stored = task.Backup.Destinations.Where(d => d.DestinationPath == path).ToList();
                foreach (var d in stored) task.Backup.Destinations.Remove(d);
                task.Copied.Remove(path);
            }
        }
        return Task.FromResult(new Empty());
    }

    public override Task<Empty> BackupRestartWalkingThrough(StringValue request, ServerCallContext context)
    {
        var backups = Backups(context);
        lock (backups.Lock) BackupOf(backups, request.Value);
        backups.Walk(request.Value);
        return Task.FromResult(new Empty());
    }
}
