namespace CloudDriveModern.Services;

/// <summary>
/// Acts on the server's upload list for the Tasks view: no key list means every upload.
/// </summary>
public class UploadTaskService
{
    private readonly CloudDriveService _cloudDriveService;

    public UploadTaskService(CloudDriveService cloudDriveService)
    {
        _cloudDriveService = cloudDriveService;
    }

    public Task CancelUploadFilesAsync(List<string>? keys = null) =>
        keys == null ? _cloudDriveService.CancelAllUploadFilesAsync() : _cloudDriveService.CancelUploadFilesAsync(keys);

    public Task PauseUploadFilesAsync(List<string>? keys = null) =>
        keys == null ? _cloudDriveService.PauseAllUploadFilesAsync() : _cloudDriveService.PauseUploadFilesAsync(keys);

    public Task ResumeUploadFilesAsync(List<string>? keys = null) =>
        keys == null ? _cloudDriveService.ResumeAllUploadFilesAsync() : _cloudDriveService.ResumeUploadFilesAsync(keys);

    /// <summary>The server drops an upload from its list when it is cancelled.</summary>
    public Task RemoveUploadTasksAsync(List<string> keys) => _cloudDriveService.CancelUploadFilesAsync(keys);

    /// <summary>A failed or cancelled upload is retried by resuming it.</summary>
    public Task RetryUploadFilesAsync(List<string> keys) => _cloudDriveService.ResumeUploadFilesAsync(keys);
}
