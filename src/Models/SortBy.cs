namespace CloudDriveModern.Models;

/// <summary>
/// The key that a folder's file list is sorted by; stored by name in the saved sort settings.
/// </summary>
public enum SortBy
{
    Name,
    Size,
    Type,
    ModifiedDate,
    CreateTime,
    AccessTime
}
