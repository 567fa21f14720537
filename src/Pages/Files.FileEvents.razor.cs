using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Google.Protobuf.WellKnownTypes;
using CloudDriveModern.Services;
using CloudDriveModern.Resources;
using Microsoft.Extensions.Localization;
using System.IO;
using System.Collections.Concurrent;

namespace CloudDriveModern.Pages
{
    public partial class Files : ComponentBase, IDisposable
    {
        #region Injected Services

        [Inject]
        private RuntimeInfoService RuntimeInfoService { get; set; }

        [Inject]
        private RemoteUploadService RemoteUploadService { get; set; }

        [Inject]
        private IJSRuntime JSRuntime { get; set; }

        [Inject]
        private ToastService ToastService { get; set; }

        [Inject]
        private PushMessageService PushMessageService { get; set; }

        [Inject]
        private PinyinSortService PinyinSortService { get; set; }

        [Inject]
        private IStringLocalizer<SharedResources> Localizer { get; set; }

        [Inject]
        private StringComparisonService StringComparisonService { get; set; }

        [Inject]
        private FolderSortingService FolderSortingService { get; set; }

        [Inject]
        private ViewService ViewService { get; set; }

        [Inject]
        private NavigationManager Navigation { get; set; }

        [Inject]
        private AuthenticationService AuthService { get; set; }

        [Inject]
        private CloudDriveService CloudDriveService { get; set; }

        #endregion
        
        #region File System Event Handlers
        
        private async Task HandleFileCreated(CloudDriveSrv.Protos.FileSystemChange change)
        {
            if (change.TheFile == null) return;
            
            var newFileItem = CloudDriveService.CreateFileItem(change.TheFile);
            
            // Check if file already exists in our list
            if (!files.Any(f => f.FullPath == newFileItem.FullPath))
            {
                files.Add(newFileItem);
                await RefreshDisplayedFiles();
                
                StateHasChanged();
                
                // Handle view-specific refresh
                if (viewMode == ViewMode.Waterfall)
                {
                    // For waterfall view, trigger layout update after delay to ensure DOM update
                    await Task.Delay(150);
                    try
                    {
                        var currentWidth = await JSRuntime.InvokeAsync<int>("eval", 
                            $"window.waterfallSizeHelpers.sizePresets['{currentWaterfallSize}']?.width || 280");
                        await JSRuntime.InvokeVoidAsync("waterfallHelper.updateSize", ".files-waterfall", currentWidth);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[WATERFALL] Failed to update size after file creation: {ex.Message}");
                        await RefreshWaterfallLayoutIfNeeded();
                    }
                }
            }
        }
        
        private async Task HandleFileDeleted(CloudDriveSrv.Protos.FileSystemChange change)
        {
            // Find and remove the deleted file
            var existingFile = files.FirstOrDefault(f => f.FullPath == change.Path);
            
            if (existingFile != null)
            {
                files.Remove(existingFile);
                
                // Clear all selections to ensure UI consistency
                files.ForEach(f => f.Selected = false);
                
                await RefreshDisplayedFiles();
                
                StateHasChanged();
                
                // Handle view-specific refresh
                if (viewMode == ViewMode.Waterfall)
                {
                    // For waterfall view, trigger layout update after delay to ensure DOM update
                    await Task.Delay(150);
                    try
                    {
                        var currentWidth = await JSRuntime.InvokeAsync<int>("eval", 
                            $"window.waterfallSizeHelpers.sizePresets['{currentWaterfallSize}']?.width || 280");
                        await JSRuntime.InvokeVoidAsync("waterfallHelper.updateSize", ".files-waterfall", currentWidth);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[WATERFALL] Failed to update size after file deletion: {ex.Message}");
                        await RefreshWaterfallLayoutIfNeeded();
                    }
                }
            }
        }
        
        private async Task HandleFileRenamed(CloudDriveSrv.Protos.FileSystemChange change, string oldParentPath, string newParentPath)
        {
            if (string.IsNullOrEmpty(change.NewPath)) return;

            var currentPathNormalized = NormalizePath(currentPath);
            var oldParentNormalized = NormalizePath(oldParentPath);
            var newParentNormalized = NormalizePath(newParentPath);
            var normalizedOldPath = NormalizePath(change.Path);
            var normalizedNewPath = NormalizePath(change.NewPath);

            // A rename within the current folder is handled as an in-place replacement so the item
            // keeps its list position and selection; moves between folders take the remove/add
            // path below.
            if (oldParentNormalized == newParentNormalized && oldParentNormalized == currentPathNormalized)
            {
                var updatedFile = change.TheFile != null ? CloudDriveService.CreateFileItem(change.TheFile) : null;
                // Without the file payload there is nothing to replace the entry with, so the
                // listing is left as it is.
                if (updatedFile == null)
                {
                    return;
                }

                // Prefer identity by file Id, then the old path, then the new path.
                var existingFile = files.FirstOrDefault(f =>
                    string.Equals(f.Id, updatedFile.Id, StringComparison.OrdinalIgnoreCase));
                // Lookup falls back from Id to the old path and then to the new path, so an event
                // for an entry already updated (same Id or already at the new path) still finds
                // one entry instead of adding a second.
                if (existingFile == null)
                {
                    existingFile = files.FirstOrDefault(f =>
                        string.Equals(NormalizePath(f.FullPath), normalizedOldPath, StringComparison.OrdinalIgnoreCase));
                }
                if (existingFile == null)
                {
                    existingFile = files.FirstOrDefault(f =>
                        string.Equals(NormalizePath(f.FullPath), normalizedNewPath, StringComparison.OrdinalIgnoreCase));
                }

                if (existingFile != null)
                {
                    var existingIndex = files.IndexOf(existingFile);
                    if (existingIndex >= 0)
                    {
                        var wasSelected = files[existingIndex].Selected;
                        files[existingIndex] = updatedFile;
                        // Selection is copied from the old item because the new FileItem from
                        // CreateFileItem would otherwise drop the user's selection.
                        files[existingIndex].Selected = wasSelected;
                    }
                }
                else if (!files.Any(f => string.Equals(f.Id, updatedFile.Id, StringComparison.OrdinalIgnoreCase))
                         && !files.Any(f => string.Equals(NormalizePath(f.FullPath), normalizedNewPath, StringComparison.OrdinalIgnoreCase)))
                {
                    files.Add(updatedFile);
                }

                // Duplicates can still arise when two entries share an Id under different paths;
                // the selection cache is rebuilt only if something was removed.
                if (RemoveDuplicateFiles())
                {
                    RefreshSelectionCache();
                }

                await RefreshDisplayedFiles();

                StateHasChanged();
                return;
            }

            // Moved out of the current folder: remove the entry at the old path.
            if (oldParentNormalized == currentPathNormalized)
            {
                var removedFile = files.FirstOrDefault(f =>
                    string.Equals(NormalizePath(f.FullPath), normalizedOldPath, StringComparison.OrdinalIgnoreCase));
                if (removedFile != null)
                {
                    files.Remove(removedFile);
                }
            }

            if (newParentNormalized == currentPathNormalized && change.TheFile != null)
            {
                var newFileItem = CloudDriveService.CreateFileItem(change.TheFile);
                // Added only when no entry with the same Id exists, so an event repeated for the
                // same move is ignored.
                if (!files.Any(f => string.Equals(f.Id, newFileItem.Id, StringComparison.OrdinalIgnoreCase)))
                {
                    files.Add(newFileItem);
                }
            }

            if (RemoveDuplicateFiles())
            {
                RefreshSelectionCache();
            }

            await RefreshDisplayedFiles();

            StateHasChanged();
        }

        private string GetParentPath(string filePath)
        {
            // Null, empty, "/" and top-level paths such as "/a" all map to the root "/"; "/a/b"
            // gives "/a".
            if (string.IsNullOrEmpty(filePath) || filePath == "/")
                return "/";
            
            var lastSlash = filePath.LastIndexOf('/');
            if (lastSlash <= 0)
                return "/";
            
            return filePath.Substring(0, lastSlash);
        }

        private string NormalizePath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return "/";
                
            // Remove trailing slash for consistent comparison
            return path.TrimEnd('/');
        }

        /// <summary>
        /// Removes duplicate files from the files collection based on IDs.
        /// </summary>
        /// <returns>True if duplicates were removed</returns>
        private bool RemoveDuplicateFiles()
        {
            if (files.Count <= 1) return false;
            
            var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var removedCount = 0;
            
            // Use reverse iteration for better performance with RemoveAt
            for (int i = files.Count - 1; i >= 0; i--)
            {
                var file = files[i];
                var fileId = file.Id;
                
                // Remove duplicate if ID is not null/empty and ID already seen
                if (!string.IsNullOrEmpty(fileId) && !seenIds.Add(fileId))
                {
                    files.RemoveAt(i);
                    removedCount++;
                }
            }
            
            return removedCount > 0;
        }
        
        /// <summary>
        /// Notifies FolderTree of changes in the current directory using dedicated ViewService notifications.
        /// This method ensures non-blocking calls that don't affect the UI thread.
        /// </summary>
        /// <param name="parentPath">The parent directory that changed</param>
        /// <param name="change">The file system change</param>
        private async Task NotifyFolderTreeOfChanges(string parentPath, CloudDriveSrv.Protos.FileSystemChange change)
        {
            try
            {
                // Only notify for folder additions/removals in the current directory
                bool isFolderChange = false;
                
                // A delete is treated as a possible folder change because the change carries no
                // reliable directory flag; non-folder creates and renames return early without
                // fetching anything.
                if (change.ChangeType == CloudDriveSrv.Protos.FileSystemChange.Types.ChangeType.Delete)
                {
                    // For delete operations, we can't reliably determine if it was a folder
                    // from the change object, so we'll assume it could be a folder
                    // and let FolderTree handle the actual check
                    isFolderChange = true;
                }
                else
                {
                    // For creation/rename operations, check TheFile
                    isFolderChange = change.TheFile?.IsDirectory == true;
                }
                
                if (!isFolderChange)
                {
                    return;
                }
                
                // Get folder-specific sorting settings from service (single source of truth)
                var (parentSortBy, parentSortAscending) = FolderSortingService.GetFolderSorting(parentPath);
                
                // Get current directory items to determine new order
                List<string> folderOrder;
                try
                {
                    // The parent folder is listed again from the server so the tree order reflects
                    // the server state and not the local list.
                    var currentFiles = await CloudDriveService.GetSubFilesAsync(parentPath, false, true);
                    
                    // Filter only folders
                    var folders = currentFiles.Where(f => f.IsDirectory).ToList();
                    
                    // Convert to FileItem objects
                    var folderItems = folders.Select(f => CloudDriveService.CreateFileItem(f)).ToList();
                    
                    // Sort folders using the same logic as parent
                    var sortedFolders = SortFoldersForTree(folderItems, parentSortBy, parentSortAscending);
                    
                    // Extract folder names in the new order
                    folderOrder = sortedFolders.Select(f => f.Name).ToList();
                    
                    // Notify ViewService of folder order change
                    ViewService.NotifyFolderOrderChanged(parentPath, folderOrder);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[ERROR] Failed to get folder list for tree notification: {ex.Message}");
                    // Notify with empty order as fallback
                    ViewService.NotifyFolderOrderChanged(parentPath, new List<string>());
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] NotifyFolderTreeOfChanges failed: {ex.Message}");
                // Silently ignore - this is a non-critical operation
            }
        }
        
        /// <summary>
        /// Sort folders for tree view using the same algorithm as main view
        /// </summary>
        private List<FileItem> SortFoldersForTree(List<FileItem> folders, SortBy sortBy, bool sortAscending)
        {
            return sortBy switch
            {
                SortBy.Name => sortAscending 
                    ? folders.OrderBy(f => f.Name, GetStringComparer(true)).ToList()
                    : folders.OrderByDescending(f => f.Name, GetStringComparer(true)).ToList(),
                    
                SortBy.Size => sortAscending 
                    ? folders.OrderBy(f => f.Size).ToList()
                    : folders.OrderByDescending(f => f.Size).ToList(),
                    
                SortBy.Type => sortAscending 
                    ? folders.OrderBy(f => f.Type, StringComparer.OrdinalIgnoreCase).ToList()
                    : folders.OrderByDescending(f => f.Type, StringComparer.OrdinalIgnoreCase).ToList(),
                    
                SortBy.ModifiedDate => sortAscending 
                    ? folders.OrderBy(f => f.ModifiedTime).ToList()
                    : folders.OrderByDescending(f => f.ModifiedTime).ToList(),
                    
                _ => folders // Default to original order
            };
        }
        
        /// <summary>
        /// Asynchronously refreshes the displayed files list and related UI components.
        /// </summary>
        /// <returns>A task that represents the asynchronous refresh operation.</returns>
        private async Task RefreshDisplayedFiles()
        {
            // Invalidate cache since files list changed
            _cachedFilteredFiles = null;
            _materializedSortedFiles = null;
            // All four cache fields are reset together so the next render recomputes the
            // filtered, sorted and paged lists.
            _cachedPagedFilesList = null;
            _lastSortCacheKey = string.Empty; // Force cache refresh
            
            // Notify Blazor that the state has changed
            await InvokeAsync(() => StateHasChanged());
            
            // Refresh waterfall layout if in waterfall mode
            if (viewMode == ViewMode.Waterfall)
            {
                // Add delay to ensure DOM has been updated before applying layout
                await Task.Delay(100);
                await RefreshWaterfallLayoutIfNeeded();
            }
        }
        
        /// <summary>
        /// Notify FolderTree of current folder order change - called when sorting changes
        /// </summary>
        private void NotifyFolderOrderChanged()
        {
            try
            {
                // Only notify for directory sorting changes
                var folders = files.Where(f => f.IsDirectory).ToList();
                
                if (folders.Count > 0)
                {
                    // Sort folders using the same logic as the parent component
                    var sortedFolders = SortFoldersForTree(folders, sortBy, sortAscending);
                    
                    // Extract folder names in the new order
                    var folderOrder = sortedFolders.Select(f => f.Name).ToList();
                    
                    // Notify ViewService of folder order change (non-blocking)
                    if (folderOrder.Any())
                    {
                        // While _deferTreeSync is set the order is queued rather than sent right
                        // away; an empty folder list sends nothing at all.
                        if (_deferTreeSync)
                            QueueDeferredTreeSync(currentPath, folderOrder);
                        else
                            ViewService.NotifyFolderOrderChanged(currentPath, folderOrder);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Files.razor: Error notifying folder order changed: {ex.Message}");
                // Silently ignore - this is a non-critical operation
            }
        }
        
        #endregion
        
        #region Video Thumbnail Support
        
        /// <summary>
        /// JSInvokable method called from JavaScript to generate video thumbnails.
        /// </summary>
        [JSInvokable]
        public async Task<string?> GenerateVideoThumbnailAsync(string videoPath)
        {
            try
            {
                // Find the video file in our current files list
                var videoFile = files.FirstOrDefault(f => f.FullPath == videoPath);
                if (videoFile == null)
                {
                    return null;
                }
                
                // Generate download URL for the video
                var downloadUrl = GetDownloadUrl(videoFile, from_xunlei: false);
                if (string.IsNullOrEmpty(downloadUrl))
                {
                    return null;
                }
                
                // Call JavaScript to generate thumbnail
                var thumbnailDataUrl = await JSRuntime.InvokeAsync<string>(
                    "videoThumbnailHelper.generateThumbnail", 
                    downloadUrl, 
                    1 // First second of video
                );
                
                return thumbnailDataUrl;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Video thumbnail generation failed for {videoPath}: {ex.Message}");
                return null;
            }
        }
        
        /// <summary>
        /// JSInvokable method called from JavaScript to check video type support.
        /// </summary>
        [JSInvokable]
        public async Task<bool> IsVideoTypeSupportedAsync(string videoPath)
        {
            try
            {
                var videoFile = files.FirstOrDefault(f => f.FullPath == videoPath);
                if (videoFile == null)
                    return false;
                    
                var downloadUrl = GetDownloadUrl(videoFile, from_xunlei: false);
                if (string.IsNullOrEmpty(downloadUrl))
                    return false;
                
                var isSupported = await JSRuntime.InvokeAsync<bool>(
                    "videoThumbnailHelper.isVideoTypeSupported", 
                    downloadUrl
                );
                return isSupported;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Video type support check failed for {videoPath}: {ex.Message}");
                return false;
            }
        }
        
        private bool ShouldGenerateVideoThumbnail(FileItem file)
        {
            return videoThumbnailEnabled &&
                   !file.IsDirectory &&
                   string.IsNullOrEmpty(file.ThumbnailUrl) && 
                   string.IsNullOrEmpty(file.PreviewUrl) &&
                   IsPlayableVideoFile(file.Name);
        }
        
        private async Task TriggerVideoThumbnailGeneration()
        {
            try
            {
                if (viewMode != ViewMode.Waterfall)
                {
                    return;
                }
                
                // Find video files that need thumbnails from current page
                var videoFiles = pagedFiles?.Where(ShouldGenerateVideoThumbnail).ToList();
                if (videoFiles == null || !videoFiles.Any())
                {
                    return;
                }
                
                // For first load, give video elements time to render before viewport detection
                await Task.Delay(200);
                
                // Determine which videos are currently visible vs hidden
                var (visibleVideoFiles, hiddenVideoFiles) = await GetVisibleAndHiddenVideoFiles(videoFiles);

                // Queue visible videos with highest priority to ensure they load first
                foreach (var file in visibleVideoFiles)
                {
                    try
                    {
                        // The element id must match the one built in GetVisibleAndHiddenVideoFiles
                        // and in the markup, since all three use file.GetHashCode() and JS looks
                        // the element up by it.
                        var videoElementId = $"video-thumb-waterfall-{file.GetHashCode()}";
                        
                        // Queue with highest priority (0) for visible videos
                        await JSRuntime.InvokeVoidAsync("videoThumbnailHelper.queueThumbnailGenerationPriority", 
                            videoElementId, file.FullPath, file.Name, true, 0, dotNetRef);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Failed to trigger priority video thumbnail for {file.Name}: {ex.Message}");
                    }
                }

                // Then queue hidden videos with lower priority
                foreach (var file in hiddenVideoFiles)
                {
                    try
                    {
                        var videoElementId = $"video-thumb-waterfall-{file.GetHashCode()}";
                        
                        // Queue with lower priority for scrolled down videos
                        await JSRuntime.InvokeVoidAsync("videoThumbnailHelper.queueThumbnailGeneration", 
                            videoElementId, file.FullPath, file.Name, true, 0, dotNetRef);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Failed to trigger video thumbnail for {file.Name}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"TriggerVideoThumbnailGeneration failed: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Determines which video files are currently visible in viewport and which are scrolled out.
        /// Used to prioritize thumbnail loading by showing visible videos first.
        /// </summary>
        private async Task<(List<FileItem> visibleVideoFiles, List<FileItem> hiddenVideoFiles)> GetVisibleAndHiddenVideoFiles(List<FileItem> videoFiles)
        {
            try
            {
                var visibleFiles = new List<FileItem>();
                var hiddenFiles = new List<FileItem>();
                
                foreach (var file in videoFiles)
                {
                    // This id is derived from GetHashCode of the FileItem instance, so a FileItem
                    // replaced in the list (as HandleFileRenamed does) yields a different id than
                    // the one it had before.
                    var videoElementId = $"video-thumb-waterfall-{file.GetHashCode()}";
                    
                    // Check if video element is currently in viewport
                    var isVisible = await JSRuntime.InvokeAsync<bool>(
                        "videoThumbnailHelper.isElementInViewport", 
                        videoElementId);
                    
                    if (isVisible)
                    {
                        visibleFiles.Add(file);
                    }
                    else
                    {
                        hiddenFiles.Add(file);
                    }
                }
                
                return (visibleFiles, hiddenFiles);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to detect visible video files: {ex.Message}");
                // Fallback: treat all files as visible
                return (videoFiles, new List<FileItem>());
            }
        }
        
        #endregion
    }
}
