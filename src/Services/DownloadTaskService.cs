namespace CloudDriveModern.Services;

/// <summary>
/// The download list of the Tasks view, read from the server.
/// </summary>
public class DownloadTaskService
{
    private readonly CloudDriveService _cloudDriveService;

    public DownloadTaskService(CloudDriveService cloudDriveService)
    {
        _cloudDriveService = cloudDriveService;
    }
}
