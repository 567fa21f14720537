// Part of the stand-in for the cloud-drive server (see Program.cs): the task counts (and update
// flag) that GetAllTasksCount answers and the push sends.
using CloudDriveSrv.Protos;

namespace CloudDriveFileSrv;

/// <summary>
/// The counts of running downloads, uploads and copy tasks, with whether an update is offered and the
/// version installed (ServerConfig's update state); each change is pushed to the app with the message
/// type of the count that changed.
/// </summary>
public sealed class TaskCounts(PushHub push, ServerConfig config)
{
    private readonly object Lock = new();
    private readonly GetAllTasksCountResult _current = new();

    /// <summary>The counts as they are now (GetAllTasksCount, the first message of a push stream).</summary>
    public GetAllTasksCountResult Current
    {
        get { lock (Lock) return Snapshot(); }
    }

    /// <summary>Call under Lock.</summary>
    private GetAllTasksCountResult Snapshot()
    {
        var snapshot = _current.Clone();
        snapshot.HasUpdate = config.Update().HasUpdate;
        snapshot.ClouddriveVersion = config.Version;
        return snapshot;
    }

    /// <summary>Pushes the counts once an update is installed, so the app drops its update flag.</summary>
    public void UpdateChanged() =>
        push.Send(new CloudDrivePushMessage { MessageType = CloudDrivePushMessage.Types.MessageType.CopyTaskCount, TransferTaskStatus = Current });

    public void SetDownloads(int count) => Set(CloudDrivePushMessage.Types.MessageType.DownloaderCount, r => r.DownloadCount, (r, v) => r.DownloadCount = v, count);
    public void SetUploads(int count) => Set(CloudDrivePushMessage.Types.MessageType.UploaderCount, r => r.UploadCount, (r, v) => r.UploadCount = v, count);
    public void SetCopyTasks(int count) => Set(CloudDrivePushMessage.Types.MessageType.CopyTaskCount, r => r.CopyTaskCount, (r, v) => r.CopyTaskCount = v, count);

    private void Set(CloudDrivePushMessage.Types.MessageType type, Func<GetAllTasksCountResult, uint> get,
        Action<GetAllTasksCountResult, uint> set, int count)
    {
        GetAllTasksCountResult snapshot;
        lock (Lock)
        {
            if (get(_current) == (uint)count) return;
            set(_current, (uint)count);
            snapshot = Snapshot();
        }
        push.Send(new CloudDrivePushMessage { MessageType = type, TransferTaskStatus = snapshot });
    }
}
