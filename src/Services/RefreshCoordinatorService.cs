namespace CloudDriveModern.Services;

/// <summary>
/// Shared by the Tasks view's tabs, which refresh on their own timers.
/// </summary>
public class RefreshCoordinatorService
{
}
