/*
 * Refreshes the file page after delete, rename, move, copy and cloud-storage changes, runs the
 * upload picker, and reacts to file-system change events. Most post-action handlers follow the
 * same steps: remember the current page, reload the directory while keeping the page, clamp the
 * page, and, only if the page moved, flag a scroll to top, sync the page inputs and replace the
 * URL page query. Uploads go from the JS picker to ProcessUploadSelectionsAsync, which enqueues
 * files with a progress toast and then creates empty folders. A move or copy that fails with
 * AlreadyExists stores its arguments in the pending fields, and OnConflictPolicySelected later
 * replays it with the chosen policy before HideConflictModal clears that state.
 */
using CloudDriveModern.Components;
using CloudDriveModern.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Extensions.Localization;
using CloudDriveModern.Resources;
using CloudDriveSrv.Protos;
using System.Text.Json;
using FileItem = CloudDriveModern.Services.FileItem;

namespace CloudDriveModern.Pages;

public partial class Files : IDisposable
{
    /// <summary>
    /// 强制页面重新加载文件树节点
    /// </summary>
    private async Task OnFilesDeleted()
    {
        // 获取被删除的文件夹信息，用于通知文件树
        var deletedFolders = SelectedFiles?.Where(f => f.IsDirectory).ToList() ?? new List<FileItem>();

        // deletedFolders was copied with ToList above, so it still holds the deleted directory
        // items after the selection is cleared here.
        ClearAllSelections();
        filesToDelete = null; // 清空要删除的文件
        // The page is recorded before the reload so a clamp can be detected. For example, if the
        // only items on the last page (5) were deleted and EnsureValidCurrentPage moves to page 4,
        // the block below runs.
        var beforePage = currentPage;
        await LoadFilesAsync(false, true); // 重新加载当前目录并保持页码
        EnsureValidCurrentPage();
        if (currentPage != beforePage)
        {
            // These steps run only when the page number actually changed: the scroll-to-top flag
            // is set, the page input controls are synced, and the URL page query is rewritten with
            // replace: true.
            _pendingScrollToTopAfterPageChange = true;
            SyncPageInputs();
            TryUpdateUrlPageQuery(replace: true);
        }

        // 如果删除了文件夹，通知文件树重新排序
        if (deletedFolders.Any())
        {
            // Only directory deletions notify the folder tree. Deleting plain files skips this
            // call.
            NotifyFolderOrderChanged();
        }

        StateHasChanged(); // 确保UI立即更新
    }

    // 重命名模态框可见性变化处理方法
    private void OnRenameModalVisibilityChanged(bool isVisible)
    {
        // fileToRename is kept while the modal is visible and cleared only when it hides, so an
        // open modal never loses its target.
        showRenameModal = isVisible;
        if (!isVisible)
        {
            fileToRename = null;
        }
        StateHasChanged();
    }

    // 文件重命名完成处理方法
    private async Task OnFileRenamed(FileItem renamedFile)
    {
        // These values must be captured before the reload. oldParentPath falls back to currentPath
        // when fileToRename is null or has an empty path, and it is used below to rebuild the
        // expected new path.
        var oldFocusedPath = currentFocusedFile?.FullPath;
        var oldFullPath = fileToRename?.FullPath;
        var oldParentPath = !string.IsNullOrEmpty(oldFullPath) ? GetParentPath(oldFullPath) : currentPath;
        var beforePage = currentPage;

        // The reload comes first because the focus target is looked up in the refreshed files
        // list, not in the items shown before the rename.
        await LoadFilesAsync(false, true);
        EnsureValidCurrentPage();
        if (currentPage != beforePage)
        {
            _pendingScrollToTopAfterPageChange = true;
            SyncPageInputs();
            TryUpdateUrlPageQuery(replace: true);
        }

        // Only renaming a directory notifies the folder tree.
        if (renamedFile.IsDirectory)
        {
            NotifyFolderOrderChanged();
        }

        // 重命名后：聚焦刚重命名的项（不仅仅是保持旧焦点）
        try
        {
            // The lookup tries three matches in order: the returned full path, then old parent
            // plus new name, then the new name alone within the current directory. All three
            // ignore case.
            var filesList = files;

            FileItem? focusTarget = null;

            // 优先：按重命名后的新路径定位
            focusTarget = filesList.FirstOrDefault(f => string.Equals(f.FullPath, renamedFile.FullPath, StringComparison.OrdinalIgnoreCase));

            // 代理模式常见：返回 OldPath 可能表现为“上级目录 + 新名称”（或仅返回名称）
            if (focusTarget == null && !string.IsNullOrEmpty(oldParentPath) && !string.IsNullOrEmpty(renamedFile.Name))
            {
                // The root is handled separately to avoid a double slash. With parent "/docs" and
                // name "b.txt" the result is "/docs/b.txt". With parent "/" it is "/b.txt".
                var expectedPath = oldParentPath == "/"
                    ? "/" + renamedFile.Name
                    : oldParentPath + "/" + renamedFile.Name;

                focusTarget = filesList.FirstOrDefault(f => string.Equals(f.FullPath, expectedPath, StringComparison.OrdinalIgnoreCase));
            }

            // 仍然找不到：按当前目录 + 新名称兜底（避免路径规范化差异导致找不到）
            if (focusTarget == null
                && !string.IsNullOrEmpty(renamedFile.Name)
                && string.Equals(NormalizePath(oldParentPath), NormalizePath(currentPath), StringComparison.Ordinal))
            {
                // This name-only match is allowed only when the old parent equals the current path
                // after normalization. That keeps the search to the directory that was just
                // reloaded.
                focusTarget = filesList.FirstOrDefault(f => string.Equals(f.Name, renamedFile.Name, StringComparison.OrdinalIgnoreCase));
            }

            // Selected is set before RefreshSelectionCache because the cache is rebuilt from the
            // Selected flags, so the renamed item joins the selection as well as taking focus.
            if (focusTarget != null)
            {
                // 重命名后选中并聚焦该项
                focusTarget.Selected = true;

                currentFocusedFile = focusTarget;

                RefreshSelectionCache();

                // 渲染后滚动到焦点项
                _ = Task.Run(async () =>
                {
                    // The scroll runs on a task that is not awaited, after a 300 ms delay, so the
                    // list has time to render the newly focused item before ScrollToFocusedItem
                    // runs.
                    await Task.Delay(300);
                    await ScrollToFocusedItem();
                });
            }
            else if (!string.IsNullOrEmpty(oldFocusedPath))
            {
                // 兜底：保持旧焦点
                var oldFocusTarget = filesList.FirstOrDefault(f =>
                    string.Equals(f.FullPath, oldFocusedPath, StringComparison.Ordinal));

                // The fallback to the old focus matches the path with Ordinal, which is
                // case-sensitive. The rename lookups above ignore case.
                if (oldFocusTarget != null)
                {
                    currentFocusedFile = oldFocusTarget;
                }
            }
        }
        catch
        {
            // 静默捕获异常
        }

        // The modal closes after the try block, so it also closes when the focus lookup throws,
        // because the catch above discards the error.
        showRenameModal = false;
        fileToRename = null;
        StateHasChanged();
    }

    /// <summary>
    /// The default picker selects files only; folder selection needs allowFolders set to true.
    /// </summary>
    private Task TriggerDefaultUploadPicker() => TriggerUploadPickerAsync(false);

    private async Task TriggerUploadPickerAsync(bool allowFolders)
    {
        // The toast id is declared outside the try so that every catch branch can hide the
        // preparing toast when it exists.
        string? preparingToastId = null;
        try
        {
            await HidePropertiesPanel();

            // The option names are passed to RemoteUploadHelpers.openPicker as written. Each mode
            // uses its own inputId, so the file and folder pickers use different inputs.
            var options = new
            {
                directory = allowFolders,
                multiple = true,
                inputId = allowFolders ? "upload-folder-picker" : "upload-file-picker"
            };

            // Show preparing toast for folder uploads (directory picker needs to enumerate files)
            if (allowFolders)
            {
                // A blank localized string falls back to the built-in English text. The same
                // pattern is used for the upload-count messages below.
                var preparingMessage = Localizer["PreparingFolderUpload"].Value;
                if (string.IsNullOrWhiteSpace(preparingMessage))
                    preparingMessage = "Preparing folder upload...";
                preparingToastId = ToastService.ShowProgress(preparingMessage, "info");
                
                // Update to show scanning progress
                ToastService.UpdateProgress(preparingToastId, 0, "Scanning files...");
            }

            // This call waits until the JS picker returns. A null result or an empty file list
            // means nothing was chosen.
            var result = await JSRuntime.InvokeAsync<JsPickerResult?>("RemoteUploadHelpers.openPicker", options);

            // Hide preparing toast before showing results
            if (preparingToastId != null)
            {
                // The preparing toast is hidden and its id set to null before processing. The
                // catch blocks then will not hide it a second time, and
                // ProcessUploadSelectionsAsync opens its own toast.
                ToastService.HideToast(preparingToastId);
                preparingToastId = null;
            }

            if (result == null || result.Files == null || result.Files.Count == 0)
            {
                return;
            }

            // Files are uploaded into currentPath. EmptyDirs is forwarded so that selected folders
            // with no files are also created on the server.
            await ProcessUploadSelectionsAsync(result.Files, currentPath, result.EmptyDirs);
        }
        catch (JSException jsEx) when (IsPickerCancelled(jsEx))
        {
            // User cancelled upload picker
            if (preparingToastId != null)
            {
                // A cancellation is recognized by IsPickerCancelled. It only hides the toast and
                // shows no error. This filtered catch sits before the general JSException catch so
                // that it is matched first.
                ToastService.HideToast(preparingToastId);
            }
        }
        catch (JSException jsEx)
        {
            if (preparingToastId != null)
            {
                ToastService.HideToast(preparingToastId);
            }
            // Any other JS error is logged and shown to the user. Non-JS exceptions, including the
            // rethrow from ProcessUploadSelectionsAsync, reach the last catch.
            System.Console.WriteLine($"[UPLOAD] Picker JS error: {jsEx.Message}");
            ToastService.ShowError($"Upload failed: {jsEx.Message}");
        }
        catch (Exception ex)
        {
            if (preparingToastId != null)
            {
                ToastService.HideToast(preparingToastId);
            }
            System.Console.WriteLine($"[UPLOAD] Picker failed: {ex.Message}");
            ToastService.ShowError($"Upload failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Processes upload selections. If there are multiple files and no existing toast is provided, shows a progress toast.
    /// If an existing toast ID is provided, reuses it to continue the same toast.
    /// </summary>
    private async Task<int> ProcessUploadSelectionsAsync(IEnumerable<JsUploadSelection> selections, string uploadPath, IEnumerable<string>? emptyDirs, string? existingToastId = null)
    {
        // A null sequence returns 0 before any toast is created.
        if (selections == null)
        {
            return 0;
        }

        // The selections are copied into a list once, so the count and the enqueue work on the
        // same items.
        var selectionList = selections.ToList();
        var totalFiles = selectionList.Count;

        // Use existing toast if provided, otherwise create new one
        string? progressToastId = existingToastId;
        
        // Show progress toast for multiple files if no existing toast
        if (totalFiles > 1)
        {
            // The progress toast is used only for more than one file. An existing toast is updated
            // in place, otherwise a new one is opened. For a single file, an existing toast is
            // hidden instead.
            var progressMessage = Localizer["AddingUploadFiles", totalFiles].Value;
            if (string.IsNullOrWhiteSpace(progressMessage))
                progressMessage = $"Adding {totalFiles} files to upload queue...";
            
            if (progressToastId != null)
            {
                // Update existing toast
                ToastService.UpdateMessage(progressToastId, progressMessage);
                ToastService.UpdateProgress(progressToastId, 0, "Starting...");
            }
            else
            {
                // Create new toast
                progressToastId = ToastService.ShowProgress(progressMessage, "info");
                ToastService.UpdateProgress(progressToastId, 0, "Starting...");
            }
        }
        else if (existingToastId != null)
        {
            // Single file with existing toast - hide it
            ToastService.HideToast(existingToastId);
        }

        try
        {
            // The path is normalized once and reused both for enqueuing and for creating empty
            // directories.
            var normalizedPath = NormalizePath(uploadPath);

            // Progress callback to update toast
            Action<int, int>? progressCallback = progressToastId != null 
                ? (processed, total) => 
                {
                    // The cast to double keeps integer division from giving 0. For example,
                    // processed 3 of total 8 gives 37.5, which the cast truncates to 37 percent.
                    var percentage = (int)((double)processed / total * 100);
                    ToastService.UpdateProgress(progressToastId, percentage, $"{processed}/{total} files");
                }
                : null;

            // The count returned by the service is what the completion message reports. Each
            // per-selection error is logged and its toast is raised through InvokeAsync on the
            // component's dispatcher.
            var count = await RemoteUploadService.EnqueueSelectionsAsync(
                selectionList,
                normalizedPath,
                ct: default,
                onProgress: progressCallback,
                onError: async (selection, ex) =>
                {
                    var fileName = selection?.FileName ?? "Unknown file";
                    Console.WriteLine($"[UPLOAD] Remote enqueue failed for {fileName}: {ex.Message}");
                    await InvokeAsync(() =>
                    {
                        ToastService.ShowError($"Upload failed: {fileName}: {ex.Message}");
                    });
                });

            if (emptyDirs != null)
            {
                // Empty directories are created after the files have been enqueued.
                await EnsureEmptyDirectoriesAsync(normalizedPath, emptyDirs);
            }

            // Show completion message
            if (progressToastId != null)
            {
                // Count 1 selects the singular resource key, and any other count selects the
                // plural key, with an English fallback for each.
                var uploadAddedMessage = count == 1 
                    ? Localizer["UploadFileAdded", count].Value 
                    : Localizer["UploadFilesAdded", count].Value;
                if (string.IsNullOrWhiteSpace(uploadAddedMessage))
                    uploadAddedMessage = count == 1 ? $"{count} upload added" : $"{count} uploads added";
                
                ToastService.CompleteProgress(progressToastId, uploadAddedMessage, "success");
            }

            return count;
        }
        catch
        {
            if (progressToastId != null)
            {
                // On failure the progress toast is hidden and the exception is rethrown.
                // TriggerUploadPickerAsync then reports it through its general catch.
                ToastService.HideToast(progressToastId);
            }
            throw;
        }
    }

    /// <summary>
    /// Each empty directory path is created one segment at a time under the base path. For base
    /// "/up" and dir "a\\b\\", the path becomes "a/b", so CreateFolderAsync("/up","a") runs first,
    /// then CreateFolderAsync("/up/a","b").
    /// </summary>
    private async Task EnsureEmptyDirectoriesAsync(string uploadPath, IEnumerable<string> emptyDirs)
    {
        if (emptyDirs == null)
        {
            return;
        }

        var basePath = NormalizePath(uploadPath);
        // This set holds the full paths already attempted, ignoring case. With "a/b" and "a/c",
        // "/up/a" is created only once.
        var created = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var dir in emptyDirs)
        {
            var sanitized = (dir ?? string.Empty).Replace('\\', '/').Trim('/');
            if (string.IsNullOrEmpty(sanitized))
            {
                continue;
            }

            var segments = sanitized.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var current = basePath;
            foreach (var seg in segments)
            {
                // The EndsWith check avoids "//" when the base is the root "/".
                var next = current.EndsWith("/") ? current + seg : current + "/" + seg;
                // Add returns false for a path that was already attempted. Creation is then
                // skipped, but the loop still descends so the deeper segments are handled.
                if (!created.Add(next))
                {
                    current = next;
                    continue;
                }

                try
                {
                    await CloudDriveService.CreateFolderAsync(current, seg);
                }
                catch (Exception ex)
                {
                    // A failed creation is only logged. The path stays in the set, and the loop
                    // still moves on to the next segment.
                    Console.WriteLine($"[EMPTYDIR] ensure failed at {next}: {ex.Message}");
                }

                current = next;
            }
        }
    }

    /// <summary>
    /// Cancellation is recognized only by the message text containing "abort", "cancel" or
    /// "dismiss", ignoring case.
    /// </summary>
    private static bool IsPickerCancelled(JSException ex)
    {
        var message = ex.Message ?? string.Empty;
        return message.Contains("abort", StringComparison.OrdinalIgnoreCase)
            || message.Contains("cancel", StringComparison.OrdinalIgnoreCase)
            || message.Contains("dismiss", StringComparison.OrdinalIgnoreCase);
    }

    private void ShowAddCloudStorageModal()
    {
        showAddCloudStorageModal = true;
        StateHasChanged();
    }

    private void HideAddCloudStorageModal()
    {
        showAddCloudStorageModal = false;
        StateHasChanged();
    }

    private void ShowOfflineDownloadManager()
    {
        showOfflineDownloadManager = true;
        StateHasChanged();
    }

    private void HideOfflineDownloadManager()
    {
        showOfflineDownloadManager = false;
        StateHasChanged();
    }

    // 处理添加云存储完成
    private async Task OnCloudStorageAdded()
    {
        showAddCloudStorageModal = false;
        // The storage modal is hidden before the reload. The sidebar is notified only when the
        // current path is "/" or empty.
        await LoadFilesAsync();

        // 如果在根目录，通知侧边栏刷新云盘列表
        if (currentPath == "/" || string.IsNullOrEmpty(currentPath))
        {
            NotifyFolderOrderChanged();
        }
    }

    // MoveTo相关方法
    private void ShowMoveToModal()
    {
        // The Move To modal opens only when something is selected. Otherwise this call does
        // nothing.
        if (HasSelectedFiles)
        {
            showMoveToModal = true;
            StateHasChanged();
        }
    }

    private void HideMoveToModal()
    {
        showMoveToModal = false;
        StateHasChanged();
    }

    // 统一的目标路径验证方法（用于移动和复制）
    private (bool isValid, string? errorMessage) ValidateMoveCopyDestination(string destinationPath, bool isMove = true)
    {
        // With no selection the destination counts as valid. The returned error is a resource key
        // chosen by isMove, not display text.
        if (!HasSelectedFiles)
        {
            return (true, null);
        }

        var selectedFiles = SelectedFiles.ToList();
        // Both paths are normalized so the Ordinal comparisons below are not thrown off by
        // differences in path form.
        var normalizedDest = NormalizePath(destinationPath);
        var normalizedCurrent = NormalizePath(currentPath);

        // 检查是否是当前目录
        if (string.Equals(normalizedDest, normalizedCurrent, StringComparison.Ordinal))
        {
            return (false, isMove ? "CannotMoveToSameFolder" : "CannotCopyToSameFolder");
        }

        // 检查是否是文件本身
        foreach (var file in selectedFiles)
        {
            // The first selected item that fails a check decides the error. For example, moving
            // folder "/a" to "/a/b" makes IsSubPath true and returns CannotMoveFolderToSubfolder.
            // Plain files skip the subfolder check.
            var normalizedFile = NormalizePath(file.FullPath);
            if (string.Equals(normalizedDest, normalizedFile, StringComparison.Ordinal))
            {
                return (false, isMove ? "CannotMoveToItself" : "CannotCopyToItself");
            }

            // 检查文件夹是否要被移动/复制到自己的子目录
            if (file.IsDirectory && IsSubPath(normalizedDest, normalizedFile))
            {
                return (false, isMove ? "CannotMoveFolderToSubfolder" : "CannotCopyFolderToSubfolder");
            }
        }

        return (true, null);
    }

    // 验证移动目标路径
    private (bool isValid, string? errorMessage) ValidateMoveDestination(string destinationPath)
    {
        return ValidateMoveCopyDestination(destinationPath, isMove: true);
    }

    // 验证复制目标路径
    private (bool isValid, string? errorMessage) ValidateCopyDestination(string destinationPath)
    {
        return ValidateMoveCopyDestination(destinationPath, isMove: false);
    }

    // 检查testPath是否是parentPath的子目录
    private bool IsSubPath(string testPath, string parentPath)
    {
        // An empty argument gives false. A root parent contains every path except "/" itself.
        if (string.IsNullOrEmpty(testPath) || string.IsNullOrEmpty(parentPath))
        {
            return false;
        }

        // 如果parentPath是根目录
        if (parentPath == "/" && testPath != "/")
        {
            return true;
        }

        // 检查testPath是否以parentPath开头（并且路径分隔符正确）
        return testPath.StartsWith(parentPath + "/", StringComparison.Ordinal);
    }

    // 显示冲突模态框
    private async Task ShowConflictModal(string conflictDetail)
    {
        try
        {
            // A disposed component returns at once. conflictingFiles is then replaced with a
            // single entry, the detail text, with null turned into an empty string.
            if (isDisposed) return;

            conflictingFiles = new List<string> { conflictDetail ?? string.Empty };
            showConflictModal = true;

            // 关键：由浏览器自定义右键菜单 contextmenu 直接触发的冲突链路里，
            // Blazor 有时不会实际重渲染出模态框。先让当前 JS / Blazor 回调栈结束，
            // 再下一拍显式重绘，保证冲突对话框一定会显示。
            await Task.Delay(50);
            // isDisposed is checked again inside InvokeAsync, since the component can be disposed
            // during the 50 ms delay.
            await InvokeAsync(() =>
            {
                try
                {
                    if (!isDisposed)
                    {
                        StateHasChanged();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[ERROR] StateHasChanged failed in ShowConflictModal: {ex.Message}");
                }
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] ShowConflictModal failed: {ex.Message}");
        }
    }

    // 隐藏冲突模态框
    private void HideConflictModal()
    {
        // Every pending field is reset so that the next conflict starts without arguments left
        // over from this one.
        showConflictModal = false;
        conflictingFiles.Clear();
        pendingFilePaths.Clear();
        pendingDestinationPath = "";
        pendingAction = "";
        pendingMoveAcrossClouds = null;
        StateHasChanged();
    }

    // 处理冲突解决选择
    private async Task OnConflictPolicySelected((MoveFileRequest.Types.ConflictPolicy policy, bool applyToAll) selection)
    {
        try
        {
            // The operation is replayed only when the pending paths, destination and action are
            // all set. applyToAll is passed as handleRecursively, and the stored
            // move-across-clouds flag is reused.
            if (pendingFilePaths.Any() && !string.IsNullOrEmpty(pendingDestinationPath) && !string.IsNullOrEmpty(pendingAction))
            {
                await PerformFileOperation(pendingFilePaths, pendingDestinationPath, pendingAction, selection.policy, selection.applyToAll, pendingMoveAcrossClouds);
            }
        }
        finally
        {
            // The finally block closes the modal and clears the pending state even when the replay
            // throws.
            HideConflictModal();
        }
    }

    private async Task OnMoveToFolderSelected(string destinationPath)
    {
        try
        {
            if (!HasSelectedFiles)
            {
                return;
            }

            // Paths, names and folders are copied into lists before ClearAllSelections, so they
            // stay available for the reload, the tree notification and the toast.
            var filePaths = SelectedFiles.Select(f => f.FullPath).ToList();
            var fileNames = SelectedFiles.Select(f => f.Name).ToList();
            var movingFolders = SelectedFiles.Where(f => f.IsDirectory).ToList(); // 记录被移动的文件夹

            // 使用默认冲突解决策略
            var result = await CloudDriveService.MoveFilesAsync(filePaths, destinationPath, null, false, true);

            if (result.Success)
            {
                // 移动成功后清空所有选择状态
                ClearAllSelections();

                var beforePage = currentPage;
                await LoadFilesAsync(false, true); // reload with latest backend pagination and keep page
                EnsureValidCurrentPage();
                if (currentPage != beforePage)
                {
                    _pendingScrollToTopAfterPageChange = true;
                    SyncPageInputs();
                    TryUpdateUrlPageQuery(replace: true);
                }

                // 如果移动了文件夹，通知文件树重新排序
                if (movingFolders.Any())
                {
                    NotifyFolderOrderChanged();

                    // 如果目标位置与当前路径不同，通知目标文件夹树
                    if (destinationPath != currentPath)
                    {
                        // The destination tree is notified with an empty list when folders were
                        // moved and the destination differs from currentPath as a raw string.
                        var destFiles = new List<string>(); // 简化版，路径级别已经通知
                        ViewService.NotifyFolderOrderChanged(destinationPath, destFiles);
                    }
                }

                ToastService.ShowSuccess($"{Localizer["MoveTaskAddSuccess"]}: {string.Join(", ", fileNames)} → {destinationPath}");
                StateHasChanged(); // 确保UI立即更新
            }
            else
            {
                Console.WriteLine($"[ERROR] Move failed: {result.ErrorMessage}");
                ToastService.ShowError($"{Localizer["MoveTaskAddedFailed"]}: {result.ErrorMessage}");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] OnMoveToFolderSelected failed: {ex.Message}");
            ToastService.ShowError($"{Localizer["MoveTaskAddedFailed"]}: {ex.Message}");
        }
        finally
        {
            // The modal is hidden on every exit, including the early return when nothing is
            // selected.
            HideMoveToModal();
        }
    }

    private async Task OnMoveCopyActionSelected((string destinationPath, string action) actionData)
    {
        try
        {
            if (!HasSelectedFiles)
            {
                return;
            }

            // The action string comes from the modal and must be "Move" or "Copy". Any other value
            // throws inside PerformFileOperation and is reported there as OperationFailed.
            var (destinationPath, action) = actionData;
            var filePaths = SelectedFiles.Select(f => f.FullPath).ToList();

            await PerformFileOperation(filePaths, destinationPath, action);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] OnMoveCopyActionSelected failed: {ex.Message}");
            ToastService.ShowError($"{Localizer["OperationFailed"]}: {ex.Message}");
        }
        finally
        {
            HideMoveToModal();
        }
    }

    private async Task PerformFileOperation(List<string> filePaths, string destinationPath, string action, MoveFileRequest.Types.ConflictPolicy? conflictPolicy = null, bool handleRecursively = true, bool? moveAcrossCloudsFlag = null)
    {
        try
        {
            // The names are used only in the success toast. If Path.GetFileName returns null, the
            // full path is used instead.
            var fileNames = filePaths.Select(f => Path.GetFileName(f) ?? f).ToList();

            FileOperationResult result;
            string successKey, failKey;

            if (action == "Move")
            {
                // A null moveAcrossCloudsFlag is sent as true. Copy has no such flag.
                result = await CloudDriveService.MoveFilesAsync(filePaths, destinationPath, conflictPolicy, handleRecursively, moveAcrossCloudsFlag ?? true);
                successKey = "MoveFilesSuccess";
                failKey = "MoveFilesFailed";
            }
            else if (action == "Copy")
            {
                result = await CloudDriveService.CopyFilesAsync(filePaths, destinationPath, conflictPolicy, handleRecursively);
                successKey = "CopyFilesSuccess";
                failKey = "CopyFilesFailed";
            }
            else
            {
                // An unknown action does not match the RpcException filter below, so it ends in
                // the general catch and shows an OperationFailed toast.
                throw new ArgumentException($"Unknown action: {action}");
            }

            if (result.Success)
            {
                // 移动成功后清空所有选择状态
                var shouldClearSelection = string.Equals(action, "Move", StringComparison.Ordinal);
                // Move clears the selection. Copy keeps the source paths and the focused path so
                // they can be selected and focused again after the reload.
                var preservedSelectedPaths = shouldClearSelection
                    ? new List<string>()
                    : new List<string>(filePaths); // Copy: keep selection at source folder
                var preservedFocusedPath = shouldClearSelection ? null : currentFocusedFile?.FullPath;

                if (shouldClearSelection)
                {
                    ClearAllSelections();
                }

                var beforePage = currentPage;
                await LoadFilesAsync(false, true); // reload with latest backend pagination and keep page
                EnsureValidCurrentPage();
                if (currentPage != beforePage)
                {
                    _pendingScrollToTopAfterPageChange = true;
                    SyncPageInputs();
                    TryUpdateUrlPageQuery(replace: true);
                }

                if (!shouldClearSelection && preservedSelectedPaths.Count > 0)
                {
                    try
                    {
                        // 恢复 Selected 标记（RefreshSelectionCache 基于 Selected 属性重建选中集合 + currentFocusedFile）
                        foreach (var path in preservedSelectedPaths)
                        {
                            // Only items present on the reloaded page are selected again, matched
                            // by exact Ordinal path.
                            var fileInNewPage = files.FirstOrDefault(f => string.Equals(f.FullPath, path, StringComparison.Ordinal));
                            if (fileInNewPage != null)
                            {
                                fileInNewPage.Selected = true;
                            }
                        }
                        // RefreshSelectionCache runs after the Selected flags are set, so
                        // _selectedFiles reflects them.
                        RefreshSelectionCache();

                        // 尝试恢复 previously focused file，否则回退到选中的第一个文件
                        var newFocus = (!string.IsNullOrEmpty(preservedFocusedPath)
                            ? files.FirstOrDefault(f => string.Equals(f.FullPath, preservedFocusedPath, StringComparison.Ordinal))
                            : null)
                            ?? _selectedFiles.FirstOrDefault();

                        if (newFocus != null)
                        {
                            // The scroll delay is 0 in Waterfall view and 150 ms in the other
                            // views.
                            currentFocusedFile = newFocus;
                            // 移动/复制可能导致页面内容变化，延迟滚动到项目
                            ScheduleScrollToFocusedItem(viewMode == Files.ViewMode.Waterfall ? 0 : 150);
                        }
                    }
                    catch { }
                }

                ToastService.ShowSuccess($"{Localizer[successKey]}: {string.Join(", ", fileNames)} → {destinationPath}");
                StateHasChanged(); // 确保UI立即更新
            }
            else
            {
                Console.WriteLine($"[ERROR] {action} failed: {result.ErrorMessage}");
                ToastService.ShowError($"{Localizer[failKey]}: {result.ErrorMessage}");
            }
        }
        catch (Grpc.Core.RpcException rpcEx) when (rpcEx.StatusCode == Grpc.Core.StatusCode.AlreadyExists && (action == "Move" || action == "Copy"))
        {
            // 存储操作信息，稍后在modal关闭之后显示冲突解决modal
            pendingFilePaths = filePaths;
            // The pending fields hold the arguments for a replay. A Move with no explicit flag
            // stores true, so the replay keeps the same cross-cloud setting that was used on the
            // first attempt.
            pendingDestinationPath = destinationPath;
            pendingAction = action;

            if (action == "Move" && !moveAcrossCloudsFlag.HasValue)
            {
                pendingMoveAcrossClouds = true;
            }

            // 保存冲突详细信息用于显示
            pendingConflictDetail = rpcEx.Status.Detail;

            // 设置标志，让它在MoveCopyModal关闭后显示冲突modal
            pendingConflictModal = true;

            // The Move To modal is closed here. The pendingConflictModal flag set above asks for
            // the conflict modal once that modal has closed.
            HideMoveToModal();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] PerformFileOperation failed: {ex.Message}");
            ToastService.ShowError($"{Localizer["OperationFailed"]}: {ex.Message}");
        }
    }

    /// <summary>
    /// The handler is async void, so all exceptions are caught inside it, since none can reach the
    /// event source.
    /// </summary>
    private async void OnFileSystemChanged(object? sender, FileSystemChangeEventArgs e)
    {
        try
        {
            if (isDisposed) return;

            var change = e.FileSystemChange;

            // Create and Delete count as affecting the current directory when the old parent
            // matches it. Rename also counts when the new parent matches. Any other change type
            // affects nothing and returns below.
            var parentPath = GetParentPath(change.Path);
            var newParentPath = !string.IsNullOrEmpty(change.NewPath) ? GetParentPath(change.NewPath) : null;

            // 检查变化是否发生在当前目录（通过 parent path）
            bool changeAffectsCurrentDirectory = false;
            switch (change.ChangeType)
            {
                case FileSystemChange.Types.ChangeType.Create:
                    changeAffectsCurrentDirectory = NormalizePath(parentPath) == NormalizePath(currentPath);
                    break;
                case FileSystemChange.Types.ChangeType.Delete:
                    changeAffectsCurrentDirectory = NormalizePath(parentPath) == NormalizePath(currentPath);
                    break;
                case FileSystemChange.Types.ChangeType.Rename:
                    changeAffectsCurrentDirectory =
                        NormalizePath(parentPath) == NormalizePath(currentPath) ||
                        (newParentPath != null && NormalizePath(newParentPath) == NormalizePath(currentPath));
                    break;
            }

            // 检查变化涉及的项目是否为文件夹（用于更新侧边栏）
            bool isDirectoryChange = false;
            bool shouldNotifyTree = false;
            string? treeNotificationPath = null;

            if (change.ChangeType == FileSystemChange.Types.ChangeType.Delete)
            {
                // Every Delete is treated as a directory change. The other types read IsDirectory
                // from TheFile, and a missing TheFile counts as not a directory.
                isDirectoryChange = true; // 删除的一律视为文件夹变化（容器通常只发送 Delete 事件带 Path）
            }
            else
            {
                isDirectoryChange = change.TheFile?.IsDirectory ?? false;
            }

            // 对于文件夹的变化，即使当前目录没有变化也要通知文件树
            if (isDirectoryChange)
            {
                switch (change.ChangeType)
                {
                    case FileSystemChange.Types.ChangeType.Create:
                        shouldNotifyTree = true;
                        treeNotificationPath = parentPath;
                        break;
                    case FileSystemChange.Types.ChangeType.Delete:
                        shouldNotifyTree = true;
                        treeNotificationPath = parentPath;
                        break;
                    case FileSystemChange.Types.ChangeType.Rename:
                        shouldNotifyTree = true;
                        // 通知旧路径父目录
                        treeNotificationPath = parentPath;
                        // 如果旧新父路径不同，也需要通知新父路径（通常在同一个父目录下）
                        break;
                }
            }

            // 如果当前目录没有变化但文件夹有变化，仍然通知文件树
            if (!changeAffectsCurrentDirectory && shouldNotifyTree && !string.IsNullOrEmpty(treeNotificationPath))
            {
                // A folder change outside the current directory only updates the tree and then
                // returns. A rename also notifies the new parent when it differs from the old one
                // as a raw string.
                await NotifyFolderTreeOfChanges(treeNotificationPath, change);
                // If rename, maybe notify new parent too if it's different
                if (change.ChangeType == FileSystemChange.Types.ChangeType.Rename && !string.IsNullOrEmpty(newParentPath) && newParentPath != parentPath)
                {
                    await NotifyFolderTreeOfChanges(newParentPath, change);
                }
                return;
            }

            if (!changeAffectsCurrentDirectory)
            {
                return;
            }

            // Each change type in the current directory goes to its own handler. After that, the
            // same tree notification runs when the change involved a directory.
            switch (change.ChangeType)
            {
                case FileSystemChange.Types.ChangeType.Create:
                    await HandleFileCreated(change);
                    break;
                case FileSystemChange.Types.ChangeType.Delete:
                    await HandleFileDeleted(change);
                    break;
                case FileSystemChange.Types.ChangeType.Rename:
                    await HandleFileRenamed(change, parentPath, newParentPath);
                    break;
            }

            // 如果是文件夹变化，通知相关的侧边栏更新
            if (shouldNotifyTree && !string.IsNullOrEmpty(treeNotificationPath))
            {
                await NotifyFolderTreeOfChanges(treeNotificationPath, change);

                // 如果是重命名，且父目录不同，通知新父目录
                if (change.ChangeType == FileSystemChange.Types.ChangeType.Rename &&
                    !string.IsNullOrEmpty(newParentPath) &&
                    newParentPath != parentPath)
                {
                    await NotifyFolderTreeOfChanges(newParentPath, change);
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are only logged, because this event handler has no caller to report them to.
            Console.WriteLine($"[ERROR] OnFileSystemChanged failed: {ex.Message}");
        }
    }
}
