// Part of the stand-in for the cloud-drive server (see Program.cs): the pause switch that copy
// tasks and uploads wait on.
namespace CloudDriveFileSrv;

/// <summary>An async pause switch: WaitAsync returns at once while open and waits while paused.</summary>
public sealed class Gate
{
    private TaskCompletionSource _open = Opened();

    private static TaskCompletionSource Opened()
    {
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        tcs.SetResult();
        return tcs;
    }

    public bool IsPaused => !_open.Task.IsCompleted;

    public void Pause()
    {
        lock (this)
            if (_open.Task.IsCompleted) _open = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public void Resume()
    {
        lock (this) _open.TrySetResult();
    }

    public Task WaitAsync(CancellationToken ct)
    {
        lock (this) return _open.Task.WaitAsync(ct);
    }
}
