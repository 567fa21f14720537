/*
 * Partial of the Files page that handles drag-and-drop moves, the resizable properties panel, the
 * responsive header, panel and toolbar actions, search and teardown. Several [JSInvokable] methods
 * are called back from JavaScript through dotNetRef, so they first check flags such as isDisposed,
 * isDraggingSplitter or isFileDragActive before acting. Actions that change the folder's contents
 * end by reloading the list through LoadFilesAsync, and folder changes are announced with
 * NotifyFolderOrderChanged so the navigation tree can reload. A name conflict during a move is not
 * resolved here: the move's arguments are stored in the pending* fields and the conflict modal is
 * shown instead. Dispose stops timers, starts the JavaScript cleanups without waiting for them,
 * releases dotNetRef and unsubscribes from the service events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using CloudDriveModern.Services;
using CloudDriveSrv.Protos;

namespace CloudDriveModern.Pages
{
    public partial class Files : ComponentBase, IDisposable
    {
        /// <summary>
        /// Moves the dragged items into destinationPath, choosing the move mode from the first
        /// item's cloud only; a mixed selection is judged entirely by that first item. Returns
        /// whether the move was done; a refusal or failure has shown its error.
        /// </summary>
        private async Task<bool> MoveFilesToFolder(List<FileItem> filesToMove, string destinationPath)
        {
            // Adaptive move: default to moving across clouds, override when clearly cross-cloud
            bool usedMoveAcrossClouds = true;
            // The flag starts as true and is only lowered by the check below, so an exception
            // thrown before that check still hands true to the conflict handler.
            try
            {
                // Track moving folders to refresh tree navigation later
                var movingFolders = filesToMove.Where(f => f.IsDirectory).ToList();
                // Paths keep the order of the dragged items; the same list is rebuilt for the
                // conflict handler, because locals from this block are out of scope in the catch.
                var filePaths = filesToMove.Select(f => f.FullPath).ToList();

                // Determine if the first selected source differs from destination
                var isCrossCloud = false;
                // Any failure in this lookup leaves isCrossCloud false, so the move then runs with
                // the flag set to true.
                try
                {
                    var firstSource = filesToMove.FirstOrDefault();
                    if (firstSource != null)
                    {
                        // Should this lookup return null, reading CloudAPI on the next lines
                        // throws and lands in the catch below.
                        var destItem = await CloudDriveService.FindFileByPathAsync(destinationPath);
                        var srcApi = firstSource.CloudAPI;
                        var dstApi = destItem.CloudAPI;
                        if (srcApi != null && dstApi != null)
                        {
                            // Two clouds are the same only when both Name and UserName match
                            // exactly. For example, Name "A" with user "u1" against Name "A" with
                            // user "u2" counts as cross-cloud and passes false. Ordinal comparison
                            // also treats a difference in letter case as a different cloud.
                            isCrossCloud = (!string.Equals(srcApi.Name, dstApi.Name, StringComparison.Ordinal) ||
                                            !string.Equals(srcApi.UserName, dstApi.UserName, StringComparison.Ordinal));
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[ERROR] Failed to determine cross-cloud in DnD: {ex.Message}");
                }

                usedMoveAcrossClouds = !isCrossCloud; // same-cloud -> true, otherwise false

                // This throws on name conflicts and answers other refusals in its result;
                // everything after the check runs only when the move succeeded.
                var result = await CloudDriveService.MoveFilesAsync(filePaths, destinationPath, null, false, usedMoveAcrossClouds);
                // A refusal returns before the reload, so the list on screen is left exactly as it
                // was.
                if (!result.Success)
                {
                    ToastService.ShowError($"{Localizer["MoveTaskAddedFailed"]}: {result.ErrorMessage}");
                    return false;
                }
                
                // Reloading removes the moved items from the current listing before the tree is
                // told about any folder changes.
                await LoadFilesAsync();

                // If we moved folders, notify a parent folder order change so NavigationTree refreshes
                if (movingFolders.Any())
                {
                    // 刷新当前与目标文件夹的排序与列表缓存；
                    // 前端树组件监听到事件后会自动重载目录排序与节点
                    NotifyFolderOrderChanged();
                    // The current folder is already covered by the call above, so the destination
                    // only needs its own notice when it is a different folder.
                    if (destinationPath != currentPath)
                    {
                        var destChildren = new List<string>(); // 目录排序在后端，这里不直接传列表
                        ViewService.NotifyFolderOrderChanged(destinationPath, destChildren);
                    }
                }
                return true;
            }
            catch (Grpc.Core.RpcException ex) when (ex.StatusCode == Grpc.Core.StatusCode.AlreadyExists)
            {
                // Prompt conflict handling for drag-and-drop move with current adaptive decision
                pendingFilePaths = filesToMove.Select(f => f.FullPath).ToList();
                // These fields carry the same paths, destination, action and flag, so the conflict
                // modal can repeat this exact move once the user has chosen how to resolve it.
                pendingDestinationPath = destinationPath;
                pendingAction = "Move";
                pendingMoveAcrossClouds = usedMoveAcrossClouds; // reflect adaptive decision
                pendingConflictDetail = ex.Status.Detail;
                pendingConflictModal = true;
                // The component re-renders so that the modal opens now; the method then falls
                // through to return false.
                StateHasChanged();
            }
            catch (Exception ex)
            {
                // Every other failure is logged and shown for five seconds, and the method reports
                // that no move was done.
                Console.WriteLine($"[ERROR] Failed to move files via drag-and-drop: {ex.Message}");
                ToastService.ShowError($"{Localizer["MoveFailedTitle"]}: {ex.Message}", 5000);
            }
            return false;
        }
        
        // Splitter functionality
        private async Task OnSplitterMouseDown(MouseEventArgs e)
        {
            // Listeners are attached only while the component is alive and its .NET reference
            // exists, because the JavaScript side calls back through dotNetRef.
            if (isDisposed || dotNetRef == null)
            {
                return;
            }
            
            // The flag is raised before the listeners are attached, so the first move callback is
            // not rejected.
            isDraggingSplitter = true;
            await JSRuntime.InvokeVoidAsync("addSplitterEventListeners", dotNetRef);
        }
        
        /// <summary>
        /// Touch dragging takes the same path as the mouse, and it shares the same JavaScript
        /// listeners and callbacks.
        /// </summary>
        private async Task OnSplitterTouchStart(TouchEventArgs e)
        {
            if (isDisposed || dotNetRef == null)
            {
                return;
            }
            
            isDraggingSplitter = true;
            await JSRuntime.InvokeVoidAsync("addSplitterEventListeners", dotNetRef);
        }
        
        /// <summary>
        /// JavaScript calls this for each pointer move with the pointer's X coordinate. The panel
        /// width is measured from the right edge of the window and kept within 250 to 600 pixels.
        /// </summary>
        [JSInvokable]
        public async Task OnSplitterMouseMove(double clientX)
        {
            if (!isDraggingSplitter) return;
            
            // Calculate new position based on mouse position
            var windowWidth = await JSRuntime.InvokeAsync<double>("getWindowWidth");
            // Example: with a 1400px window, clientX 1000 gives a width of 400, while clientX 1300
            // gives 100, which is raised to 250.
            double minWidth = 250;
            double maxWidth = 600;
            
            // Calculate width in pixels from the right side
            var newWidthInPixels = Math.Max(minWidth, Math.Min(maxWidth, windowWidth - clientX));
            
            // Moves of 5 pixels or less are ignored, so the layout update, the saved state and the
            // render do not run for every small jitter. For example, going from 400 to 403 does
            // nothing.
            if (Math.Abs(newWidthInPixels - splitterPosition) > 5)
            {
                // Update splitter position
                splitterPosition = newWidthInPixels;
                
                // Update layout styles
                await UpdateLayoutStyles();
                
                // Save the new splitter position
                await SavePropertiesPanelState();

                // Reinitialize waterfall layout to prevent overlapping
                if (viewMode == ViewMode.Waterfall)
                {
                    // A failed waterfall relayout is only logged, so dragging goes on.
                    try
                    {
                        await InitializeWaterfallLayout();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[ERROR] Failed to reinitialize waterfall layout during splitter drag: {ex.Message}");
                    }
                }

                StateHasChanged();
            }
        }
        
        /// <summary>
        /// Clearing the flag makes any late move callbacks return at once, even before the
        /// listeners are removed.
        /// </summary>
        [JSInvokable]
        public async Task OnSplitterMouseUp()
        {
            isDraggingSplitter = false;
            await JSRuntime.InvokeVoidAsync("removeSplitterEventListeners");
        }
        
        /// <summary>
        /// Layout during a drag is applied only through ApplySplitterPosition.
        /// </summary>
        private async Task UpdateLayoutStyles()
        {
            await ApplySplitterPosition();
        }
        
        // Responsive Header Methods
        [JSInvokable]
        public async Task OnHeaderResize(bool isOverflow, List<string> hiddenButtons)
        {
            // Resize callbacks from JavaScript that arrive after Dispose are dropped.
            if (isDisposed) return;
            
            // SequenceEqual compares the lists in order, so the same hidden buttons reported in a
            // different order still count as a change and cause a render.
            var stateChanged = isHeaderResponsive != isOverflow || 
                              !hiddenButtonIds.SequenceEqual(hiddenButtons);
                              
            if (stateChanged)
            {
                isHeaderResponsive = isOverflow;
                // A null list is stored as an empty one, so IsButtonHidden and later comparisons
                // always have a list to work with.
                hiddenButtonIds = hiddenButtons ?? new List<string>();
                // This runs as a JavaScript callback, so the render is routed through InvokeAsync
                // onto the component's dispatcher.
                await InvokeAsync(StateHasChanged);
            }
        }
        
        /// <summary>
        /// The overflow menu's visibility only flips here; nothing else is re-rendered by this
        /// method.
        /// </summary>
        private void ToggleOverflowMenu()
        {
            showOverflowMenu = !showOverflowMenu;
        }
        
        /// <summary>
        /// Called from JavaScript as well, so the render goes through InvokeAsync; the call is not
        /// awaited.
        /// </summary>
        [JSInvokable]
        public void CloseOverflowMenu()
        {
            showOverflowMenu = false;
            InvokeAsync(StateHasChanged);
        }
        
        /// <summary>
        /// Opening and closing the add dropdown only changes this flag.
        /// </summary>
        private void ToggleAddDropdown()
        {
            showAddDropdown = !showAddDropdown;
        }
        
        private void CloseAddDropdown()
        {
            showAddDropdown = false;
        }
        
        // Navigation Tree drop handler
        [JSInvokable]
        public async Task HandleTreeNodeDrop(string targetPath, string dragDataJson)
        {
            // Drops onto the tree are handled only when the file list has an active drag with at
            // least one item.
            try
            {
                if (isFileDragActive && draggingFiles != null && draggingFiles.Count > 0)
                {
                    // Validate drop target
                    if (targetPath == currentPath)
                    {
                        // Dropping onto the folder being shown is refused with a warning, and the
                        // drag state is left as it is.
                        ToastService.ShowWarning("Cannot move files to the same folder", 5000);
                        return;
                    }
                    
                    // The folders are captured before the drag state is cleared below.
                    var movingFolders = draggingFiles.Where(f => f.IsDirectory).ToList();
                    // The result of the move is not checked: the tree notices and the drag reset
                    // below run whether or not the move succeeded.
                    await MoveFilesToFolder(draggingFiles, targetPath);

                    // Recalculate folder orders for both current and target folders
                    if (movingFolders.Any())
                    {
                        // Both the source and the target folder get notices with empty lists,
                        // because the order itself is worked out elsewhere.
                        ViewService.NotifyFolderOrderChanged(currentPath, new List<string>());
                        ViewService.NotifyFolderOrderChanged(targetPath, new List<string>());
                    }
                    
                    // Clear dragging state
                    draggingFiles = new List<FileItem>();
                    // These values put the drag state back to idle, with isDragMoveValid back at
                    // its default of true.
                    isFileDragActive = false;
                    dragMoveTarget = null;
                    isDragMoveValid = true;
                }
                else
                {
                    // A drop with no active file drag only shows this error.
                    ToastService.ShowError("No files selected for moving", 5000);
                }
            }
            catch (Exception ex)
            {
                // Most move failures are already handled inside MoveFilesToFolder, so this catch
                // only sees errors from the checks, the notices or the reset.
                Console.WriteLine($"[ERROR] TreeNode drop handler: {ex.Message}");
                ToastService.ShowError($"Failed to move files: {ex.Message}", 5000);
            }
        }
        
        /// <summary>
        /// JavaScript asks this before allowing a drop. It refuses when there is no active drag,
        /// when the target is the current folder or empty, or when the target lies inside a dragged
        /// folder.
        /// </summary>
        [JSInvokable]
        public bool ValidateTreeNodeDrop(string targetPath)
        {
            // Validate if current drag operation can be dropped at target path
            if (!isFileDragActive || draggingFiles == null || draggingFiles.Count == 0)
            {
                return false;
            }
            
            // Cannot drop to the same folder
            if (targetPath == currentPath)
            {
                return false;
            }
            
            // Cannot drop to invalid path
            if (string.IsNullOrEmpty(targetPath))
            {
                return false;
            }
            
            // Check if any of the dragged files would create a circular reference
            foreach (var file in draggingFiles)
            {
                // The trailing slash keeps sibling folders that share a prefix apart. Dragging
                // "/a/b" refuses "/a/b/c", while "/a/bc" does not start with "/a/b/" and passes.
                if (file.IsDirectory && targetPath.StartsWith(file.FullPath + "/"))
                {
                    return false; // Cannot move folder into its own subfolder
                }
            }
            
            return true;
        }
        
        /// <summary>
        /// This reads the ids last reported by OnHeaderResize.
        /// </summary>
        private bool IsButtonHidden(string buttonId)
        {
            return hiddenButtonIds.Contains(buttonId);
        }
        
        /// <summary>
        /// A failed recalculation is only logged, and the header keeps its current layout.
        /// </summary>
        private async Task TriggerHeaderLayoutRecalculation()
        {
            try
            {
                await JSRuntime.InvokeVoidAsync("responsiveHeaderHelper.recalculateLayout");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Failed to trigger header layout recalculation: {ex.Message}");
            }
        }

        // Mobile device detection methods
        [JSInvokable]
        public static Task UpdateMobileDetection()
        {
            // Static method called by JavaScript to notify static cache changes
            // The actual update happens in NavigationManagerService
            return Task.CompletedTask;
        }

        /// <summary>
        /// The JavaScript expression gives false when window.mobileDetection is missing, so a
        /// missing helper means desktop rather than an error.
        /// </summary>
        private async Task RefreshMobileDetection()
        {
            // Refresh current page's mobile detection status
            try
            {
                // The old value is kept so that a render happens only when the detected state has
                // changed.
                var oldIsMobile = isMobile;
                isMobile = await JSRuntime.InvokeAsync<bool>("eval", "window.mobileDetection && window.mobileDetection.isMobile() || false");
                
                // Trigger UI update if status changed
                if (oldIsMobile != isMobile)
                {
                    StateHasChanged();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] RefreshMobileDetection failed: {ex.Message}");
            }
        }

        // Play With submenu methods
        private async Task TogglePlayFolderSubmenu()
        {
            try
            {
                // Opening this submenu first removes 'show' from the Play With submenu, so at most
                // one of the two is open at a time.
                await JSRuntime.InvokeVoidAsync("eval", @"
                const target = document.getElementById('play-folder-submenu');
                if (target) {
                    // Close other submenu first
                    const otherSubmenu = document.getElementById('play-with-submenu');
                    if (otherSubmenu) {
                        otherSubmenu.classList.remove('show');
                    }
                    
                    // Toggle this submenu
                    target.classList.toggle('show');
                }
            ");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error toggling Play Folder submenu: {ex.Message}");
            }
        }

        private async Task TogglePlayWithSubmenu()
        {
            try
            {
                // This is the mirror of TogglePlayFolderSubmenu, with the two element ids swapped.
                await JSRuntime.InvokeVoidAsync("eval", @"
                const target = document.getElementById('play-with-submenu');
                if (target) {
                    // Close other submenu first
                    const otherSubmenu = document.getElementById('play-folder-submenu');
                    if (otherSubmenu) {
                        otherSubmenu.classList.remove('show');
                    }
                    
                    // Toggle this submenu
                    target.classList.toggle('show');
                }
            ");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error toggling Play With submenu: {ex.Message}");
            }
        }

        /// <summary>
        /// Dispose can run more than once, and every step after the guard runs at most once.
        /// </summary>
        public void Dispose()
        {
            // A second call returns here, so the token source and timers are never disposed twice.
            if (isDisposed) return;
            
            // The flag is set first, so JavaScript callbacks that check isDisposed stop acting
            // while the teardown runs.
            isDisposed = true;
            
            // Cancel any ongoing operations
            cancellationTokenSource?.Cancel();
            // The token is cancelled before its source is disposed, so work still running sees the
            // cancellation.
            cancellationTokenSource?.Dispose();
            // The timers are disposed so that none of their callbacks fire after teardown.
            debounceTimer?.Dispose();
            longPressTimer?.Dispose();
            _stateUpdateTimer?.Dispose();
            _headerUpdateTimer?.Dispose();
            
            // Cleanup async global handler
            try
            {
                // Each JavaScript cleanup is started without being awaited, so disposal never
                // waits on the browser. The empty catch only stops exceptions thrown
                // synchronously, and nothing is called when JSRuntime is null.
                _ = JSRuntime?.InvokeVoidAsync("eval", @"
                if (window.filesPageResizeHandler) {
                    window.removeEventListener('resize', window.filesPageResizeHandler);
                    window.removeEventListener('orientationchange', window.filesPageResizeHandler);
                    delete window.filesPageResizeHandler;
                }
            ");
            } catch { }
            
            // Cleanup JavaScript resources asynchronously to avoid blocking component disposal
            try
            {
                // Each cleanup has its own try, so a failure in one does not skip the ones after
                // it.
                _ = JSRuntime?.InvokeVoidAsync("containerSizeHelper.cleanup");
            } catch { }
            
            try
            {
                _ = JSRuntime?.InvokeVoidAsync("fileDragDrop.dispose");
            } catch { }
            
            try
            {
                _ = JSRuntime?.InvokeVoidAsync("responsiveHeaderHelper.cleanup");
            } catch { }
            
            try
            {
                if (!string.IsNullOrEmpty(longPressHandlerId))
                {
                    // The id is cleared after the dispose call is issued, so the handler is
                    // released only once.
                    _ = JSRuntime?.InvokeVoidAsync("disposeLongPressHandler", longPressHandlerId);
                    longPressHandlerId = null;
                }
            } catch { }
            
            // The .NET reference is released after the earlier JavaScript cleanups have been
            // started, so callbacks that arrive after this point can no longer reach the
            // component.
            dotNetRef?.Dispose();
            
            try
            {
                // Waterfall cleanup is started last among the JavaScript calls, right before the
                // event handlers are unsubscribed.
                _ = JSRuntime?.InvokeVoidAsync("waterfallLayout.cleanup");
            } catch { }
            // Unsubscribe from location changes
            Navigation.LocationChanged -= OnLocationChanged;
            
            // Unsubscribe from sidebar toggle events
            ViewService.SidebarToggled -= OnSidebarToggled;
            
            // Unsubscribe from path change events
            ViewService.PathChanged -= OnPathChanged;
            // Unsubscribe from files state save requests
            ViewService.FilesStateSaveRequested -= HandleFilesStateSaveRequestedAsync;
            // Unsubscribe from pushed file system change events
            PushMessageService.FileSystemChanged -= OnFileSystemChanged;
        }
        
        // Handle layout changes from external sources (like sidebar toggle)
        public async Task HandleExternalLayoutChange()
        {
            // Only waterfall and grid views respond to outside layout changes; other view modes do
            // nothing here.
            try
            {
                if (viewMode == ViewMode.Waterfall)
                {
                    // Check if sidebar width has changed before triggering layout refresh
                    await CheckForSidebarWidthChange();
                    
                    // Just refresh layout without full reinitialization to preserve scroll position
                    await Task.Delay(100); // Small delay to ensure DOM has settled
                    // A refresh keeps the scroll position, unlike the full reinitialization used
                    // when the properties panel is toggled.
                    await RefreshWaterfallLayoutIfNeeded();
                }
                else if (viewMode == ViewMode.Grid)
                {
                    // For grid view, just update the grid columns
                    await UpdateGridColumns();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[LAYOUT] Failed to handle external layout change: {ex.Message}");
            }
        }
        
        // Refresh waterfall layout without full reinitialization to avoid overlapping layout issues
        private async Task RefreshWaterfallLayoutIfNeeded()
        {
            // Failures here are only logged, so a failed refresh leaves the current layout in
            // place.
            try
            {
                // The refresh is skipped when there are no files, when the layout has not been
                // built yet, or while it is being built, so it never runs alongside
                // InitializeWaterfallLayout.
                if (viewMode == ViewMode.Waterfall && files.Any() && 
                    isWaterfallInitialized && !isWaterfallInitializing)
                {
                    // Simply refresh the layout calculations without DOM cleanup
                    await JSRuntime.InvokeVoidAsync("waterfallHelper.refreshLayout", ".files-waterfall");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WATERFALL] Failed to refresh layout: {ex.Message}");
            }
        }
        
        // Property Panel functionality
        private async Task TogglePropertiesPanel()
        {
            // If opening and not mobile, ensure splitter position is synced from storage before updating layout
            if (!showPropertiesPanel && !isMobile)
            {
                // The stored width is applied only when opening on a non-mobile device; closing
                // skips this step.
                await ApplySplitterPosition();
            }
            
            // The new state is saved before the render and before the waterfall is rebuilt.
            showPropertiesPanel = !showPropertiesPanel;
            
            // Save the panel state to localStorage
            await SavePropertiesPanelState();
            
            // The render happens before the delay, so the panel's CSS transition starts before the
            // waterfall is measured again.
            StateHasChanged();
            
            // Recalculate waterfall layout when properties panel is toggled
            if (viewMode == ViewMode.Waterfall)
            {
                // Clearing isWaterfallInitialized forces InitializeWaterfallLayout to build the
                // layout again instead of treating it as already done; a failure is only logged.
                try
                {
                    // Force a fresh layout calculation without clearing DOM
                    isWaterfallInitialized = false;
                    
                    // Small delay to allow CSS transition to start
                    await Task.Delay(100);
                    
                    // Re-initialize waterfall layout without clearing content to avoid scroll reset
                    await InitializeWaterfallLayout();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[ERROR] Failed to refresh waterfall layout after properties panel toggle: {ex.Message}");
                }
            }
        }
        
        /// <summary>
        /// Unlike TogglePropertiesPanel, this always closes the panel and never syncs the splitter
        /// width.
        /// </summary>
        private async Task HidePropertiesPanel()
        {
            showPropertiesPanel = false;
            
            // Save the panel state to localStorage
            await SavePropertiesPanelState();
            
            StateHasChanged();
            
            // Recalculate waterfall layout when properties panel is hidden
            if (viewMode == ViewMode.Waterfall)
            {
                // This uses the same rebuild sequence as TogglePropertiesPanel: reset the flag,
                // wait 100 ms, then initialize again.
                try
                {
                    // Force a fresh layout calculation without clearing DOM
                    isWaterfallInitialized = false;
                    
                    // Small delay to allow CSS transition to start
                    await Task.Delay(100);
                    
                    // Re-initialize waterfall layout without clearing content to avoid scroll reset
                    await InitializeWaterfallLayout();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[ERROR] Failed to refresh waterfall layout after properties panel toggle: {ex.Message}");
                }
            }
        }
        
        // Properties Panel Actions
        private async Task HandleDownloadFile(FileItem file)
        {
            // DownloadSelected works on the selection, so the previous selection is replaced by
            // this single file and stays that way afterwards.
            try
            {
                // Clear all selections first, then select only the file to download
                ClearAllSelections();
                file.Selected = true;
                await DownloadSelected();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to download file: {ex.Message}");
            }
        }

        private async Task HandlePreviewFile(FileItem file)
        {
            try
            {
                // Files the browser can show open in the page's media viewer after a 100 ms pause;
                // all other files open their preview URL in a new tab.
                if (BrowserViewable(file))
                {
                    // Add a small delay to ensure UI is ready
                    await Task.Delay(100);
                    OpenMediaViewer(file);
                    return;
                }

                // Fallback to opening file preview URL in new tab
                var previewUrl = file.GetPreviewFileUrl(CloudDriveService?.BaseAddress);
                // "open" resolves to window.open, and "_blank" opens a new tab, with the URL built
                // from the service's base address.
                await JSRuntime.InvokeVoidAsync("open", previewUrl, "_blank");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to preview file: {ex.Message}");
            }
        }

        private async Task HandlePlayFile(FileItem file)
        {
            try
            {
                // Playback goes through PlaySelectedWith with the player id "vlc", and the file
                // parameter is not passed on.
                await PlaySelectedWith("vlc");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to play file: {ex.Message}");
            }
        }

        private async Task HandleOpenFolder(FileItem folder)
        {
            try
            {
                // If navigation throws, the panel is not hidden, because the exception skips the
                // next line.
                await NavigateToPath(folder.FullPath);
                await HidePropertiesPanel();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to open folder: {ex.Message}");
            }
        }

        private async Task HandleDeleteFile(FileItem file)
        {
            try
            {
                // Clear all selections first, then select only the file to delete
                ClearAllSelections();
                // The selection is narrowed to this one file before DeleteSelected runs, and the
                // panel is hidden only after it returns without throwing.
                file.Selected = true;
                await DeleteSelected();
                await HidePropertiesPanel();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to delete file: {ex.Message}");
            }
        }
        
        // Properties Panel Rename Handler
        private void HandleRenameFile(FileItem file)
        {
            try
            {
                // The rename modal reads the file from fileToRename, so the field is set before
                // the flag that opens the modal.
                fileToRename = file;
                showRenameModal = true;
                StateHasChanged();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to show rename modal: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Both the lock and unlock handlers just reload the folder, and the file argument is not
        /// used.
        /// </summary>
        private async Task HandleUnlockedFile(FileItem file)
        {
            // 重新加载文件列表刷新当前文件夹状态（子节点过滤、图标等）
            await LoadFilesAsync();
        }

        private async Task HandleLockedFile(FileItem file)
        {
            // 重新加载文件列表刷新当前文件夹状态（子节点过滤、图标等）
            await LoadFilesAsync();
        }

        private async Task HandleCopyPath(FileItem file)
        {
            try
            {
                // With a null file, the path of the current folder is copied instead.
                var pathToCopy = file?.FullPath ?? currentPath;
                await JSRuntime.InvokeVoidAsync("copyToClipboard", pathToCopy);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to copy path: {ex.Message}");
            }
        }

        private async Task RefreshCurrentFolder()
        {
            // The selection and focus are recorded as paths, because after the reload they are
            // matched against the new items by path, not by object.
            try
            {
                // 记录刷新前的选中与焦点项路径（用于保持或刷新后恢复）
                var preservedSelectedPaths = files
                    .Where(f => f.Selected)
                    .Select(f => f.FullPath)
                    .Where(path => !string.IsNullOrEmpty(path))
                    .ToList();
                // The focused path is read now, before LoadFilesAsync can replace the items in
                // files.
                var preservedFocusedPath = currentFocusedFile?.FullPath;

                // 刷新前的页码
                var beforePage = currentPage;

                // The reload shows its loading state and asks to keep the selection, while the
                // steps below restore it again by path.
                await LoadFilesAsync(preserveSelection: true, skipLoadingState: false);

                // 校正页码边界，避免污染会话状态
                EnsureValidCurrentPage();
                // Only a page that EnsureValidCurrentPage has changed scrolls to the top and
                // rewrites the URL query; an unchanged page keeps its scroll position.
                if (currentPage != beforePage)
                {
                    // 页码被校正时，保持行为一致：回到顶部并同步 URL
                    _pendingScrollToTopAfterPageChange = true;
                    SyncPageInputs();
                    TryUpdateUrlPageQuery(true);
                }

                // 刷新后尽量保留选择：若服务端保留了选择则沿用；
                // 若未保留（网络层清空了），当前实现会在 LoadFilesAsync 内恢复 _selectedFilesCache
                try
                {
                    // 恢复之前选中的路径集合
                    if (preservedSelectedPaths.Count > 0)
                    {
                        // Ordinal path matching re-selects every item that still exists, and paths
                        // that are gone after the reload are skipped.
                        foreach (var path in preservedSelectedPaths)
                        {
                            var fileToReselect = files.FirstOrDefault(f => string.Equals(f.FullPath, path, StringComparison.Ordinal));
                            if (fileToReselect != null)
                            {
                                fileToReselect.Selected = true;
                            }
                        }

                        // 刷新状态缓存与头部按钮状态
                        RefreshSelectionCache();
                        // Header and state updates are debounced to 100 ms, and saving the state
                        // runs after them at 150 ms.
                        TriggerDebouncedHeaderUpdate(100);
                        TriggerDebouncedStateUpdate(100);
                        QueuePersistFilesState(150);
                    }

                    // 基于刷新前的焦点路径或当前选中项，恢复焦点并滚动到焦点项
                    FileItem? refocusedTarget = null;
                    // Focus goes back to the previously focused path if that item still exists.
                    // Failing that, it goes to the first selected item, and failing both, no focus
                    // is set.
                    if (!string.IsNullOrEmpty(preservedFocusedPath))
                    {
                        refocusedTarget = files.FirstOrDefault(f => string.Equals(f.FullPath, preservedFocusedPath, StringComparison.Ordinal));
                    }
                    if (refocusedTarget == null)
                    {
                        refocusedTarget = _selectedFiles.FirstOrDefault();
                    }
                    if (refocusedTarget != null)
                    {
                        currentFocusedFile = refocusedTarget;
                        // Waterfall view scrolls with no delay, and the other views wait 150 ms.
                        ScheduleScrollToFocusedItem(viewMode == ViewMode.Waterfall ? 0 : 150);
                    }
                }
                catch { }

                // The empty catch above means a failed restore still reaches this render.
                StateHasChanged();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to refresh folder: {ex.Message}");
            }
        }

        // Header Action Methods
        private void ShowCreateFolderModal()
        {
            // The create-folder modal opens and closes with no other state change.
            showCreateFolderModal = true;
            StateHasChanged();
        }

        private void HideCreateFolderModal()
        {
            showCreateFolderModal = false;
            StateHasChanged();
        }

        /// <summary>
        /// The new folder's path is rebuilt from its name, its index is found in the sorted list,
        /// and the page and focus then move to it.
        /// </summary>
        private async Task OnFolderCreated(string newFolderName)
        {
            // 刷新当前目录，保持当前页
            await LoadFilesAsync();

            // 先尝试将新建文件夹在缓存中对齐页码并请求平滑滚动
            try
            {
                // Example: currentPath "/docs/" becomes "/docs/New", and the root "/" trims to ""
                // and gives "/New".
                var createdFullPath = currentPath.TrimEnd('/') + "/" + newFolderName;
                var sorted = sortedFiles.ToList();
                var newIndex = sorted.FindIndex(f => f.FullPath == createdFullPath);
                if (newIndex >= 0)
                {
                    // With unlimited paging, or a page size of 0, the page is left alone and only
                    // the focus moves.
                    if (!IsUnlimited && pageSize > 0)
                    {
                        // The index is zero-based. Example: index 45 with a page size of 20 gives
                        // 45 / 20 = 2, plus 1, which is page 3.
                        var targetPage = (newIndex / pageSize) + 1;
                        if (targetPage != currentPage)
                        {
                            currentPage = targetPage;
                            EnsureValidCurrentPage();
                            SyncPageInputs();
                            TryUpdateUrlPageQuery(true);
                            // After a page change, waterfall view is marked for a full rebuild.
                            if (viewMode == ViewMode.Waterfall)
                            {
                                // 触发瀑布流重新初始化
                                isWaterfallInitialized = false;
                            }
                        }
                    }

                    // The item from the sorted list becomes the focus, and the scroll is scheduled
                    // with the same delays as RefreshCurrentFolder.
                    currentFocusedFile = sorted[newIndex];
                    ScheduleScrollToFocusedItem(viewMode == ViewMode.Waterfall ? 0 : 150);
                }
            }
            catch { }

            // 通知树刷新以显示新创建的文件夹
            NotifyFolderOrderChanged();
        }

        private void ShowCreateEncryptedFolderModal()
        {
            showCreateEncryptedFolderModal = true;
            StateHasChanged();
        }

        private void HideCreateEncryptedFolderModal()
        {
            showCreateEncryptedFolderModal = false;
            StateHasChanged();
        }

        /// <summary>
        /// This follows the same steps as OnFolderCreated: reload, find the new folder by path,
        /// move to its page, focus it, then notify the tree.
        /// </summary>
        private async Task OnEncryptedFolderCreated(string newFolderName)
        {
            // 刷新当前目录，保持当前页
            await LoadFilesAsync();

            // 先尝试将新建文件夹在缓存中对齐页码并请求平滑滚动
            try
            {
                var createdFullPath = currentPath.TrimEnd('/') + "/" + newFolderName;
                var sorted = sortedFiles.ToList();
                var newIndex = sorted.FindIndex(f => f.FullPath == createdFullPath);
                if (newIndex >= 0)
                {
                    if (!IsUnlimited && pageSize > 0)
                    {
                        // The page is computed as in OnFolderCreated, for example index 45 with a
                        // page size of 20 gives page 3.
                        var targetPage = (newIndex / pageSize) + 1;
                        if (targetPage != currentPage)
                        {
                            currentPage = targetPage;
                            EnsureValidCurrentPage();
                            SyncPageInputs();
                            TryUpdateUrlPageQuery(true);
                            if (viewMode == ViewMode.Waterfall)
                            {
                                // 触发瀑布流重新初始化
                                isWaterfallInitialized = false;
                            }
                        }
                    }

                    // If the folder was not found, no focus is set, but the tree is still notified
                    // below.
                    currentFocusedFile = sorted[newIndex];
                    ScheduleScrollToFocusedItem(viewMode == ViewMode.Waterfall ? 0 : 150);
                }
            }
            catch { }

            // 通知树刷新以显示新创建的文件夹
            NotifyFolderOrderChanged();
        }

        /// <summary>
        /// The offline download modal opens and closes with no other state change.
        /// </summary>
        private void ShowOfflineDownloadModal()
        {
            showOfflineDownloadModal = true;
            StateHasChanged();
        }

        private void HideOfflineDownloadModal()
        {
            showOfflineDownloadModal = false;
            StateHasChanged();
        }

        /// <summary>
        /// New offline downloads can appear in the current folder, so the whole list is reloaded.
        /// </summary>
        private async Task OnOfflineDownloadsAdded()
        {
            await LoadFilesAsync();
        }

        private void ShowAddSharedLinkModal()
        {
            showAddSharedLinkModal = true;
            StateHasChanged();
        }

        /// <summary>
        /// The modal reports its own visibility here, so closing it from inside the modal also
        /// updates the page's flag.
        /// </summary>
        private void OnAddSharedLinkModalVisibilityChanged(bool isVisible)
        {
            showAddSharedLinkModal = isVisible;
            StateHasChanged();
        }

        /// <summary>
        /// The list is reloaded after a shared link is added.
        /// </summary>
        private async Task OnSharedLinkAdded()
        {
            // Refresh the current directory after adding a shared link
            await LoadFilesAsync();
        }

        // Search functionality
        private async Task ShowSearchModal()
        {
            // Opening the modal clears the previous term, but fuzzy matching and the
            // mounted-folder option keep the values they had.
            searchString = ""; // Clear previous search
            showSearchModal = true;
            StateHasChanged();
            
            // Focus search input
            await Task.Delay(100);
            // The 100 ms pause lets the modal render first, so searchInputRef refers to an input
            // that exists; a failed focus is only logged.
            try
            {
                await searchInputRef.FocusAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Failed to focus search input: {ex.Message}");
            }
        }

        /// <summary>
        /// Closing resets every search option to its default: fuzzy off and adding results to the
        /// mounted search folder on.
        /// </summary>
        private void HideSearchModal()
        {
            showSearchModal = false;
            searchString = "";
            isSearching = false;
            fuzzyMatch = false;
            addResultToMountedSearchFolder = true;
            StateHasChanged();
        }

        private async Task PerformSearch()
        {
            // A blank or whitespace-only term is ignored without any render.
            if (string.IsNullOrWhiteSpace(searchString))
                return;

            try
            {
                // The render shows the in-progress state while the search call is running.
                isSearching = true;
                StateHasChanged();

                // Call the search API
                var results = await CloudDriveService.SearchFilesAsync(
                    searchString.Trim(), 
                    currentPath, 
                    false, 
                    fuzzyMatch,
                    addResultToMountedSearchFolder
                );

                // Store results and navigate to search results folder
                var searchResultsPath = currentPath + "/[Search]" + searchString.Trim();
                
                // Navigate to the search results folder and display the results
                await NavigateToPath(searchResultsPath, results);
                
                // The modal is closed only on success; a failed search leaves it open with the
                // term still in place.
                HideSearchModal();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Search failed: {ex.Message}");
            }
            finally
            {
                // The busy flag is always cleared, even when the search or the navigation throws.
                isSearching = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// The Enter key sets shouldPreventDefault and starts a search only when none is running,
        /// so repeated Enter presses do not start searches in parallel.
        /// </summary>
        private async Task OnSearchKeyDown(KeyboardEventArgs e)
        {
            if (e.Key == "Enter")
            {
                shouldPreventDefault = true;
                if (!string.IsNullOrWhiteSpace(searchString) && !isSearching)
                {
                    await PerformSearch();
                }
            }
            else
            {
                shouldPreventDefault = false;
            }
        }

        /// <summary>
        /// Besides typed text, turning on fuzzy matching also keeps the modal open when the
        /// backdrop is clicked.
        /// </summary>
        private void OnSearchBackdropClick()
        {
            // Only close if nothing was entered and no search is in progress
            if (string.IsNullOrWhiteSpace(searchString) && !fuzzyMatch && !isSearching)
            {
                HideSearchModal();
            }
        }

        /// <summary>
        /// Handle delete confirmation modal visibility change
        /// </summary>
        /// <param name="isVisible">Whether the modal is visible</param>
        private void OnDeleteConfirmationModalVisibilityChanged(bool isVisible)
        {
            // On close, filesToDelete is dropped so the next open does not reuse an old list.
            showDeleteConfirmationModal = isVisible;
            
            if (!isVisible)
            {
                // Modal was closed, clear files to delete
                filesToDelete = null;
            }
            
            StateHasChanged();
        }
    }
}
