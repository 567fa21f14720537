namespace CloudDriveModern.Resources;

/// <summary>
/// Marker type for the shared localized strings in SharedResources.resx (and its culture variants).
/// </summary>
public class SharedResources
{
}
