namespace CloudDriveModern.Services;

/// <summary>
/// Acts on the server's copy tasks for the Tasks view: a null key list means every task.
/// </summary>
public class CopyTaskService
{
    private readonly CloudDriveService _cloudDriveService;

    public CopyTaskService(CloudDriveService cloudDriveService)
    {
        _cloudDriveService = cloudDriveService;
    }

    public Task RemoveCopyTaskAsync(List<string>? keys) =>
        keys == null ? _cloudDriveService.RemoveAllCopyTasksAsync() : _cloudDriveService.RemoveCopyTasksAsync(keys);

    public Task PauseCopyTaskAsync(List<string>? keys) =>
        keys == null ? _cloudDriveService.PauseAllCopyTasksAsync() : _cloudDriveService.PauseCopyTasksAsync(keys);

    public Task ResumeCopyTaskAsync(List<string>? keys) =>
        keys == null ? _cloudDriveService.ResumeAllCopyTasksAsync() : _cloudDriveService.ResumeCopyTasksAsync(keys);

    /// <summary>Cancelling names a task by its source and destination, looked up from its key.</summary>
    public async Task CancelCopyTaskAsync(List<string> keys)
    {
        var tasks = (await _cloudDriveService.GetCopyTasksAsync()).CopyTasks;
        foreach (var task in tasks.Where(t => keys.Contains(t.TaskKey)))
        {
            await _cloudDriveService.CancelCopyTaskAsync(task.SourcePath, task.DestPath);
        }
    }
}
