namespace CloudDriveModern.Models;

/// <summary>
/// The state of one upload in the browser's upload queue.
/// </summary>
public enum UploadItemStatus
{
    Queued,
    Preprocessing,
    Transfer,
    Paused,
    Finished,
    Skipped,
    Cancelled,
    Error,
    DestConflict
}
