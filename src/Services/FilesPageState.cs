using static CloudDriveModern.Pages.Files;
using System.Collections.Generic;

namespace CloudDriveModern.Services;

/// <summary>
/// Represents the state of the Files page including navigation, view mode, pagination, and selection
/// </summary>
public sealed class FilesPageState
{
    /// <summary>
    /// The current path being displayed
    /// </summary>
    public string Path { get; set; } = "/";
    
    /// <summary>
    /// The current view mode (grid or list)
    /// </summary>
    public ViewMode? ViewMode { get; set; }
    
    /// <summary>
    /// Whether unlimited mode (infinite scroll) is active
    /// </summary>
    public bool IsUnlimited { get; set; }
    
    /// <summary>
    /// The current page number
    /// </summary>
    public int Page { get; set; } = 1;
    
    /// <summary>
    /// The page size for pagination
    /// </summary>
    public int PageSize { get; set; } = 100;
    
    /// <summary>
    /// The path of the currently focused item (for keyboard navigation)
    /// </summary>
    public string? FocusedItemPath { get; set; }
    
    /// <summary>
    /// List of selected item paths
    /// </summary>
    public List<string> SelectedItemPaths { get; set; } = new();
    
    /// <summary>
    /// Current sorting field
    /// </summary>
    public SortBy SortBy { get; set; }
    
    /// <summary>
    /// Whether sorting is ascending
    /// </summary>
    public bool SortAscending { get; set; } = true;
    
    /// <summary>
    /// Timestamp of when this state was last updated
    /// </summary>
    public DateTime LastUpdatedUtc { get; set; } = DateTime.UtcNow;
}
