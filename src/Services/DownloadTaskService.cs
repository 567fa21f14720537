namespace CloudDriveModern.Services;

/// <summary>
/// Injected into the Tasks view beside the other task services; it holds the client and no members
/// of its own (the view reads the download list through CloudDriveService).
/// </summary>
public class DownloadTaskService
{
    private readonly CloudDriveService _cloudDriveService;

    public DownloadTaskService(CloudDriveService cloudDriveService)
    {
        _cloudDriveService = cloudDriveService;
    }
}
