/*
 * Keeps a lazily loaded folder tree in step with the current path, per-folder sort settings and
 * pushed file system changes. LoadTree creates a root node at "/", fills its subfolders through
 * CloudDriveService, then EnsurePathExpandedAndFocused walks the CurrentPath segments and loads
 * and expands each ancestor. Every created node is stored in nodeCache by path, and the sorting
 * and file change handlers look nodes up there so they can reload a single folder, with a full
 * reload for the root. The isNavigating and skipNextAutoScroll flags keep the parameter update
 * caused by the component's own clicks from expanding and scrolling again, and a captured scroll
 * offset is restored after the next render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using CloudDriveSrv.Protos;
using CloudDriveModern.Services;
using System.Collections.Generic;

namespace CloudDriveModern.Shared;

public partial class TreeView : ComponentBase, IDisposable
{
    [Parameter] public string CurrentPath { get; set; } = "/";
    [Parameter] public EventCallback<string> OnPathChanged { get; set; }
    /// <summary>
    /// Keys are folder paths in NormalizePathKey form, and values are folder names in display
    /// order. Only LoadChildNodes reads this map.
    /// </summary>
    [Parameter] public Dictionary<string, List<string>> ExternalSortedFolders { get; set; }

    [Inject] private PushMessageService PushMessageService { get; set; }
    [Inject] private IStringLocalizer<CloudDriveModern.Resources.SharedResources> Localizer { get; set; }
    [Inject] private StringComparisonService StringComparisonService { get; set; }
    [Inject] private FolderSortingService FolderSortingService { get; set; }
    [Inject] private PinyinSortService PinyinSortService { get; set; }
    [Inject] private IJSRuntime JSRuntime { get; set; }
    [Inject] private CloudDriveService CloudDriveService { get; set; }
    
    /// <summary>
    /// Null until LoadTree runs, and set back to null while a root sorting change reloads the tree.
    /// </summary>
    private TreeNodeData rootNode;
    /// <summary>
    /// Starts true so the first render shows the spinner before OnInitializedAsync has loaded
    /// anything.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// Keys are full paths such as "/a/b" with no trailing slash. LoadChildNodes adds or overwrites
    /// entries for the children it creates, and only LoadTree and the root sorting handler clear
    /// the map.
    /// </summary>
    private Dictionary<string, TreeNodeData> nodeCache = new();
    /// <summary>
    /// Compared with CurrentPath in OnParametersSetAsync to tell a real path change from one the
    /// component made itself.
    /// </summary>
    private string focusedNodePath = "";
    private ElementReference treeViewElement;
    private ElementReference treeContentElement;
    /// <summary>
    /// Set while the click and expand handlers run, including their fixed delays; while it is set,
    /// OnParametersSetAsync skips auto-expansion.
    /// </summary>
    private bool isNavigating = false;
    private bool skipNextAutoScroll = false;
    /// <summary>
    /// Set together with pendingScrollTop by CaptureScrollPositionAsync and used once by
    /// OnAfterRenderAsync.
    /// </summary>
    private bool restoreScrollAfterRender;
    private double pendingScrollTop;

    // Capture the tree scroll position
    private async Task CaptureScrollPositionAsync()
    {
        try
        {
            // If this call fails, neither field changes, so no restore is scheduled for this
            // change.
            var scrollTop = await JSRuntime.InvokeAsync<double>("treeViewHelpers.getScrollTop");
            pendingScrollTop = scrollTop;
            restoreScrollAfterRender = true;
        }
        catch
        {
            // ignore capture failures
        }
    }

    /// <summary>
    /// LoadTree reads sort settings through GetFolderSorting, so the sorting service is initialized
    /// before the first load.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Initialize FolderSortingService
        await FolderSortingService.InitializeAsync();
        
        // 订阅文件夹排序变化事件
        FolderSortingService.FolderSortingChanged += OnFolderSortingChanged;
        
        // 订阅文件系统变化事件
        PushMessageService.FileSystemChanged += OnFileSystemChanged;
        await LoadTree();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Example: a click on /a/b sets focusedNodePath to "/a/b" and raises isNavigating, so when
        // the parent passes CurrentPath "/a/b" back, nothing is expanded again. A path change that
        // comes from elsewhere, such as /x, differs from focusedNodePath and expands and scrolls
        // to /x.
        if (rootNode != null && !string.IsNullOrEmpty(CurrentPath) && !isNavigating)
        {
            // Only auto-expand if the path actually changed (CurrentPath != focusedNodePath)
            bool pathChanged = CurrentPath != focusedNodePath;
            if (pathChanged && !skipNextAutoScroll)
            {
                await EnsurePathExpandedAndFocused(CurrentPath, autoScroll: true);
            }
        }
        else if (rootNode != null && string.IsNullOrEmpty(focusedNodePath))
        {
            // Initialize focusedNodePath if not set
            focusedNodePath = CurrentPath;
            // Reached when a root exists but CurrentPath is empty or a navigation is in progress,
            // and no node has been focused yet.
            StateHasChanged();
        }
        // Always reset skipNextAutoScroll after any parameter set
        skipNextAutoScroll = false;
    }

    /// <summary>
    /// A pending scroll restore takes priority over the first-render scroll.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (restoreScrollAfterRender)
        {
            // The flag is cleared before any await, so a render that happens during the delay
            // doesn't restore the offset a second time.
            restoreScrollAfterRender = false;
            try
            {
                // small delay to allow layout to be computed
                await Task.Delay(10);
                await JSRuntime.InvokeAsync<bool>("treeViewHelpers.restoreScrollTop", pendingScrollTop);
            }
            catch
            {
                // ignore restore failures
            }
        }
        else if (firstRender && !string.IsNullOrEmpty(CurrentPath) && CurrentPath != "/")
        {
            // Delay a bit to ensure everything is rendered
            await Task.Delay(200);
            // Five attempts, being more than three, makes ScrollToNodeWithRetry skip its
            // visibility check and always try to scroll.
            await ScrollToNodeWithRetry(CurrentPath, 5);
        }
    }

    /// <summary>
    /// Rebuilds the whole tree from a new root. Errors are only logged, and the finally block
    /// always clears isLoading so the spinner can't stay on screen.
    /// </summary>
    private async Task LoadTree()
    {
        try
        {
            isLoading = true;
            StateHasChanged();

            // Initialize root node
            rootNode = new TreeNodeData
            {
                Name = "Root",
                Path = "/",
                IsDirectory = true,
                IsExpanded = true,
                Children = new List<TreeNodeData>(),
                CloudAPI = null,
                IsCloudRoot = false
            };

            // Clearing the cache drops the nodes of the previous tree, so handlers can no longer
            // find them.
            nodeCache.Clear();
            nodeCache["/"] = rootNode;

            // Load root children
            await LoadChildNodes(rootNode);
            
            // Auto-expand to current path if needed
            if (!string.IsNullOrEmpty(CurrentPath))
            {
                await EnsurePathExpandedAndFocused(CurrentPath, autoScroll: true);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error loading tree: {ex.Message}");
        }
        finally
        {
            isLoading = false;
            StateHasChanged();
        }
    }

    private async Task LoadChildNodes(TreeNodeData node)
    {
        try
        {
            // Fetches the folder's entries and keeps only the directories. If the call throws,
            // Children and IsLoaded stay as they were, so a later expansion tries again.
            var files = await CloudDriveService.GetSubFilesAsync(node.Path, false, true);
            var directories = files.Where(f => f.IsDirectory).ToList();

            // Apply the sorting chosen for this folder
            var (sortBy, ascending) = FolderSortingService.GetFolderSorting(node.Path);
            IEnumerable<string> sortedNames = ApplyFolderSortingForTree(directories, sortBy, ascending);

            // An external sorting (e.g., from MultiSelectModal) comes first; folders it lacks follow
            var normalized = NormalizePathKey(node.Path);
            if (ExternalSortedFolders != null && ExternalSortedFolders.TryGetValue(normalized, out var external))
            {
                // Example: external ["c","a"] and sorted ["a","b","c"] give "c","a","b". External
                // names with no matching directory are skipped in the loop below.
                sortedNames = external.Concat(sortedNames.Except(external));
            }
            
            node.Children.Clear();
            foreach (var folderName in sortedNames)
            {
                var dir = directories.FirstOrDefault(f => f.Name == folderName);
                if (dir == null) continue;
                // Example: node "/a" with directory "b" gives "/a/b"; under the root the result is
                // "/b".
                var childPath = node.Path.TrimEnd('/') + "/" + dir.Name;
                if (node.Path == "/")
                {
                    childPath = "/" + dir.Name;
                }

                var childNode = new TreeNodeData
                {
                    Name = dir.Name,
                    Path = childPath,
                    IsDirectory = true,
                    IsExpanded = false,
                    Children = new List<TreeNodeData>(),
                    Parent = node,
                    ModifiedTime = dir.WriteTime?.ToDateTime() ?? DateTime.Now,
                    Size = dir.Size,
                    CloudAPI = dir.CloudAPI,
                    IsCloudRoot = dir.IsCloudRoot,
                    IsLoaded = false
                };

                node.Children.Add(childNode);
                nodeCache[childPath] = childNode;
            }

            // IsLoaded is set only after every child has been added.
            node.IsLoaded = true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error loading child nodes for {node.Path}: {ex.Message}");
        }
    }

    private List<string> ApplyAdvancedNameSorting(List<CloudDriveFile> folders, bool ascending)
    {
        if (!folders.Any())
            return new List<string>();

        // The comparer comes from StringComparisonService, and an empty input returns an empty
        // list without creating one.
        var comparer = StringComparisonService.CreateComparer(ascending);
        
        return ascending
            ? folders.OrderBy(f => f.Name, comparer).Select(f => f.Name).ToList()
            : folders.OrderByDescending(f => f.Name, comparer).Select(f => f.Name).ToList();
    }

    // Normalize a folder path for consistent dictionary lookups
    private static string NormalizePathKey(string path)
    {
        // Example: "/a/b/" becomes "/a/b"; null and "" become "/".
        if (string.IsNullOrEmpty(path)) return "/";
        // Keep root as-is, otherwise trim trailing slash
        if (path == "/") return "/";
        return path.TrimEnd('/');
    }

    /// <summary>
    /// Applies folder sorting logic for tree view
    /// </summary>
    /// <param name="folders">Folders to sort</param>
    /// <param name="sortBy">Sort criteria</param>
    /// <param name="ascending">Sort direction</param>
    /// <returns>List of sorted folder names</returns>
    private List<string> ApplyFolderSortingForTree(List<CloudDriveFile> folders, SortBy sortBy, bool ascending)
    {
        if (folders.Count == 0)
            return new List<string>();

        // The comparer is always built for ascending order, and the direction comes from OrderBy
        // or OrderByDescending. Type uses the same name ordering as Name. A missing timestamp
        // counts as DateTime.MinValue, so it sorts first ascending and last descending. Any other
        // SortBy value keeps the server's order.
        IEnumerable<CloudDriveFile> sortedFolders = sortBy switch
        {
            SortBy.Name => ascending
                ? folders.OrderBy(f => f.Name, StringComparisonService.CreateComparer(true))
                : folders.OrderByDescending(f => f.Name, StringComparisonService.CreateComparer(true)),
            
            SortBy.Size => ascending
                ? folders.OrderBy(f => f.Size)
                : folders.OrderByDescending(f => f.Size),
            
            SortBy.Type => ascending
                ? folders.OrderBy(f => f.Name, StringComparisonService.CreateComparer(true))
                : folders.OrderByDescending(f => f.Name, StringComparisonService.CreateComparer(true)),
            
            SortBy.ModifiedDate => ascending
                ? folders.OrderBy(f => f.WriteTime?.ToDateTime() ?? DateTime.MinValue)
                : folders.OrderByDescending(f => f.WriteTime?.ToDateTime() ?? DateTime.MinValue),
            
            SortBy.CreateTime => ascending
                ? folders.OrderBy(f => f.CreateTime?.ToDateTime() ?? DateTime.MinValue)
                : folders.OrderByDescending(f => f.CreateTime?.ToDateTime() ?? DateTime.MinValue),
            
            SortBy.AccessTime => ascending
                ? folders.OrderBy(f => f.AccessTime?.ToDateTime() ?? DateTime.MinValue)
                : folders.OrderByDescending(f => f.AccessTime?.ToDateTime() ?? DateTime.MinValue),
            
            _ => folders
        };
            
        return sortedFolders.Select(f => f.Name).ToList();
    }

    private async Task OnNodeClick(TreeNodeData node)
    {
        // Capture scroll position before navigation triggers re-render/auto adjustments
        await CaptureScrollPositionAsync();
        
        // focusedNodePath is set before OnPathChanged is raised, so when the parent passes back
        // the new CurrentPath, OnParametersSetAsync sees no change and doesn't scroll.
        isNavigating = true;
        skipNextAutoScroll = true;
        focusedNodePath = node.Path;
        
        if (OnPathChanged.HasDelegate)
        {
            await OnPathChanged.InvokeAsync(node.Path);
        }
        
        // Small delay to ensure the path change has been processed
        await Task.Delay(100);
        
        // isNavigating is held for the 100 ms delay while the parent handles the path change.
        isNavigating = false;
        // Do NOT reset skipNextAutoScroll here; OnParametersSetAsync will handle it
    }

    /// <summary>
    /// Toggles expansion without changing the selection. Collapsing keeps the loaded children, so
    /// expanding again doesn't fetch them again.
    /// </summary>
    private async Task OnNodeAutoExpand(TreeNodeData node)
    {
        if (node.IsDirectory)
        {
            // Capture scroll position before change
            await CaptureScrollPositionAsync();
            
            isNavigating = true;
            
            // Simply toggle expansion without changing selection
            node.IsExpanded = !node.IsExpanded;
            
            // Load children if expanding and not loaded yet
            if (node.IsExpanded && !node.IsLoaded)
            {
                // IsLoading is raised and rendered before the fetch so the node can show its own
                // spinner during the fetch.
                node.IsLoading = true;
                StateHasChanged();
                await LoadChildNodes(node);
                node.IsLoading = false;
            }
            
            // Update UI
            StateHasChanged();
            
            // The 200 ms delay keeps isNavigating set across the renders this expansion causes.
            await Task.Delay(200);
            isNavigating = false;
        }
    }

    private async Task OnNodeExpandOnly(TreeNodeData node)
    {
        // Unlike OnNodeAutoExpand this never collapses, and it does nothing for a node that is
        // already expanded.
        if (node.IsDirectory && !node.IsExpanded)
        {
            await CaptureScrollPositionAsync();
            isNavigating = true;
            
            node.IsExpanded = true;
            
            if (!node.IsLoaded)
            {
                node.IsLoading = true;
                StateHasChanged();
                await LoadChildNodes(node);
                node.IsLoading = false;
            }
            
            StateHasChanged();
            
            await Task.Delay(200);
            isNavigating = false;
        }
    }

    private async Task OnNodeFocus(TreeNodeData node)
    {
        focusedNodePath = node.Path;
        // Uses the default three attempts, so an already visible node isn't scrolled.
        await ScrollToNodeWithRetry(node.Path);
        StateHasChanged();
    }

    private async Task EnsurePathExpandedAndFocused(string path, bool autoScroll = true)
    {
        if (string.IsNullOrEmpty(path) || path == "/")
        {
            focusedNodePath = "/";
            if (autoScroll)
            {
                await EnsureUIUpdatedAndScroll("/");
            }
            return;
        }

        // Example: "/a//b/" splits to [a, b] because empty segments are removed.
        var pathParts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var currentPath = "/";
        var parentNode = rootNode;

        // Expand all parent nodes
        for (int i = 0; i < pathParts.Length - 1; i++)
        {
            var part = pathParts[i];
            currentPath = currentPath.TrimEnd('/') + "/" + part;
            
            if (parentNode != null && !parentNode.IsLoaded)
            {
                await LoadChildNodes(parentNode);
            }
            
            var childNode = parentNode?.Children.FirstOrDefault(c => c.Path == currentPath);
            if (childNode != null)
            {
                childNode.IsExpanded = true;
                parentNode = childNode;
            }
            else
            {
                break;
            }
        }

        // Ensure the target node is loaded (don't expand it, just load its children for lazy loading)
        if (pathParts.Length > 0)
        {
            var targetPart = pathParts[^1];
            currentPath = currentPath.TrimEnd('/') + "/" + targetPart;
            
            if (parentNode != null && !parentNode.IsLoaded)
            {
                await LoadChildNodes(parentNode);
            }
            
            // Find the target node and set it as the parent for potential expansion
            var targetNode = parentNode?.Children.FirstOrDefault(c => c.Path == currentPath);
            if (targetNode != null)
            {
                parentNode = targetNode;
            }
        }

        // Ensure the final parentNode (which might be the target node) is loaded for lazy expansion
        // This ensures the expand arrow and lazy loading work for the current path node
        if (parentNode != null && !parentNode.IsLoaded)
        {
            await LoadChildNodes(parentNode);
        }

        // Set focused node
        focusedNodePath = path;
        
        if (autoScroll)
        {
            await EnsureUIUpdatedAndScroll(path);
        }
        else
        {
            // Just update the UI without scrolling
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task RefreshTree()
    {
        await LoadTree();
    }

    private async Task EnsureUIUpdatedAndScroll(string nodePath)
    {
        // Force UI update
        await InvokeAsync(StateHasChanged);
        
        // Scroll with retry mechanism
        await ScrollToNodeWithRetry(nodePath);
    }

    private async Task ScrollToNodeWithRetry(string nodePath, int maxAttempts = 3)
    {
        // 超过 3 次就说明调用者非常确定需要 scroll，不需要进一步检测
        if (maxAttempts <= 3)
        {
            try
            {
                var alreadyVisible = await JSRuntime.InvokeAsync<bool>(
                    "treeViewHelpers.isElementVisible", treeContentElement, nodePath);

                if (alreadyVisible)
                    return;
            }
            catch
            {
                // 计算失败则仍然尝试滚动
            }
        }

        // 否则需要scroll或者不确定自己是否需要scroll
        for (int attempt = 0; attempt < maxAttempts; attempt++)
        {
            // Waits grow with the attempt number. With three attempts the waits before the
            // fallback total 25+25+50+50+75 = 225 ms; with five they total 625 ms.
            try
            {
                if (attempt > 0)
                {
                    await Task.Delay(25 * attempt);
                }
                
                // Try to find node element with retry
                var nodeElement = await JSRuntime.InvokeAsync<object>("treeViewHelpers.findNodeElement", treeContentElement, nodePath);
                if (nodeElement != null)
                {
                    await JSRuntime.InvokeVoidAsync("treeViewHelpers.scrollToElement", treeContentElement, nodeElement);
                    return;
                }

                await Task.Delay(25 * (attempt + 1)); // Increasing delay
            }
            catch
            {
                // Continue to next attempt
                await Task.Delay(25 * (attempt + 1));
            }
        }

        // Final fallback
        try
        {
            // The fallback gets only the path, not the container.
            await JSRuntime.InvokeVoidAsync("treeViewHelpers.scrollIntoViewFallback", nodePath);
        }
        catch { }
    }

    private TreeNodeData FindNodeByPath(string path)
    {
        // Matches the key exactly, so "/a/" won't find the node stored as "/a".
        return nodeCache.ContainsKey(path) ? nodeCache[path] : null;
    }
    
    // 添加文件夹排序变化事件处理方法
    private async void OnFolderSortingChanged(string folderPath, SortBy sortBy, bool ascending)
    {
        // Root 不能刷新，单独处理
        if (folderPath == "/" || folderPath == "")
        {
            await InvokeAsync(async () =>
            {
                // Unlike RefreshNodeAsync, the root case also nulls rootNode and empties the cache
                // before reloading.
                rootNode = null;
                nodeCache.Clear();
                isLoading = true;
                StateHasChanged();
                await LoadTree();
                StateHasChanged();
            });
            return;
        }
        
        // 非 Root 文件夹
        var node = FindNodeByPath(folderPath);
        if (node != null && node.IsLoaded)
        {
            await InvokeAsync(async () =>
            {
                await LoadChildNodes(node);
                StateHasChanged();
            });
        }
    }
    
    // 文件系统变化事件处理方法
    private async void OnFileSystemChanged(object? sender, FileSystemChangeEventArgs e)
    {
        try
        {
            bool isDirectoryRelated = false;
            var change = e.FileSystemChange;
            
            // 删除操作时无法确定被删除的是否为目录，总是处理
            if (change.ChangeType == FileSystemChange.Types.ChangeType.Delete)
            {
                // For a delete the entry's type isn't checked, so every delete counts as a
                // directory change.
                isDirectoryRelated = true;
            }
            else
            {
                // 对于其他操作，检查TheFile是否为目录
                isDirectoryRelated = change.TheFile?.IsDirectory ?? false;
            }
            
            // 如果不是目录相关操作，直接返回
            if (!isDirectoryRelated)
            {
                return;
            }
            
            // The change is shown by reloading the parent folder, because that folder lists the
            // changed directory.
            var parentPath = GetParentPath(change.Path);
            
            switch (change.ChangeType)
            {
                case FileSystemChange.Types.ChangeType.Create:
                    // 目录创建后，需要刷新父节点
                    await RefreshNodeAsync(parentPath);
                    break;
                    
                case FileSystemChange.Types.ChangeType.Delete:
                    // 删除后，需要刷新父节点
                    await RefreshNodeAsync(parentPath);
                    break;

                // Example: renaming /a/b to /c/b reloads /a and then /c; a rename within one
                // folder reloads it only once.
                case FileSystemChange.Types.ChangeType.Rename:
                    // 目录改名时TreeView需要同时刷新原父目录和新父目录
                    await RefreshNodeAsync(parentPath);
                    // 如果有新的路径（目录改名或移动），也需要刷新新路径的父目录
                    if (!string.IsNullOrEmpty(change.NewPath))
                    {
                        var newParentPath = GetParentPath(change.NewPath);
                        if (newParentPath != parentPath) // 避免重复刷新同一目录
                        {
                            await RefreshNodeAsync(newParentPath);
                        }
                    }
                    break;

                default:
                    // TreeView只关心目录的创建、删除和改名，其他变化不需要处理
                    break;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] TreeView OnFileSystemChanged failed: {ex.Message}");
        }
    }
    
    // 获取父目录路径 - 简化版本，让GetSubFilesAsync处理路径规范化
    private string GetParentPath(string filePath)
    {
        if (string.IsNullOrEmpty(filePath) || filePath == "/")
        {
            return "/";
        }

        // 简单的路径分割逻辑，让GetSubFilesAsync处理规范化
        var lastSlashIndex = filePath.LastIndexOf('/');
        // Example: "/a/b" gives "/a", while "/a" and "a" give "/". A trailing slash, as in
        // "/a/b/", gives "/a/b".
        if (lastSlashIndex <= 0)
        {
            return "/";
        }

        var parentPath = filePath.Substring(0, lastSlashIndex);
        return parentPath;
    }
    
    // IDisposable 实现
    public void Dispose()
    {
        // Unsubscribing means the services' events no longer reach this instance after disposal.
        FolderSortingService.FolderSortingChanged -= OnFolderSortingChanged;
        PushMessageService.FileSystemChanged -= OnFileSystemChanged;
    }

    // 添加公共方法：刷新特定节点
    public async Task RefreshNodeAsync(string folderPath)
    {
        try
        {
            // Root 节点特殊处理
            if (folderPath == "/" || folderPath == "")
            {
                await InvokeAsync(async () =>
                {
                    isLoading = true;
                    StateHasChanged();
                    await LoadTree();
                    StateHasChanged();
                });
                return;
            }

            // 非 Root 节点
            var node = FindNodeByPath(folderPath);
            if (node == null)
            {
                return;
            }

            if (node.IsExpanded)
            {
                // Expanded 节点：重新加载子节点
                await InvokeAsync(async () =>
                {
                    await LoadChildNodes(node);
                    StateHasChanged();
                });
                return;
            }

            // Collapsed 节点：快速检查子节点是否存在，以此更新图标状态
            await InvokeAsync(async () =>
            {
                await LoadChildNodesForIconState(node);
                StateHasChanged();
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"TreeView: Error in RefreshNodeAsync: {ex.Message}");
        }
    }
    
    // 为图标状态更新检查子节点是否存在
    private async Task LoadChildNodesForIconState(TreeNodeData node)
    {
        try
        {
            // 获取子文件列表
            var files = await CloudDriveService.GetSubFilesAsync(node.Path, false, true);
            
            // 检查是否存在目录子节点
            var hasDirectories = files.Any(f => f.IsDirectory);
            
            // 如果没有子目录，清空子节点并标记为已加载以显示空文件夹图标
            if (!hasDirectories)
            {
                node.Children.Clear();
                node.IsLoaded = true;
            }
            else
            {
                // 如果有子目录，确保IsLoaded为false以显示可展开图标
                // 但不自动加载子目录内容，保持懒加载行为
                node.IsLoaded = false;

                // 更新缓存
                nodeCache[node.Path] = node;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error checking child nodes for {node.Path}: {ex.Message}");
        }
    }
}
