/*
 * Defines the node of a file tree: name, path, size and modified time, flags for expansion and
 * loading, child nodes with a parent link, and an optional cloud API handle with a cloud-root
 * flag.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace CloudDriveModern.Shared;

public class TreeNodeData
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public bool IsDirectory { get; set; }
    public long Size { get; set; }
    /// <summary>
    /// Defaults to the local time at which the node is created.
    /// </summary>
    public DateTime ModifiedTime { get; set; } = DateTime.Now;
    public bool IsExpanded { get; set; }
    public bool IsLoaded { get; set; }
    public bool IsLoading { get; set; }
    public List<TreeNodeData> Children { get; set; } = new();
    public TreeNodeData? Parent { get; set; }
    public CloudDriveSrv.Protos.CloudAPI? CloudAPI { get; set; }
    public bool IsCloudRoot { get; set; }
}
