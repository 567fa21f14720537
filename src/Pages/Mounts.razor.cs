/*
 * Code-behind for a Blazor page that lists mount points and lets the user mount, unmount, edit,
 * add and delete them through CloudDriveService. LoadMountData fetches the service's mount points
 * and capability flags, turns each mount point into a MountInfo row and recomputes the active and
 * total counters. Mount and unmount calls patch the matching row in place, while add and edit
 * callbacks reload the whole list. A boolean per modal, plus editingMountPoint and mountToDelete,
 * drives which dialog is shown. Dispose sets isDisposed and cancels the shared token so that
 * awaits still in flight skip their state and UI updates.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using CloudDriveSrv.Protos;
using CloudDriveModern.Services;
using CloudDriveModern.Resources;
using CloudDriveModern.Shared;
using System.IO;

namespace CloudDriveModern.Pages
{
    public partial class Mounts : ComponentBase, IDisposable
    {
        [Inject] private NavigationManager Navigation { get; set; } = null!;
        [Inject] private IStringLocalizer<SharedResources> Localizer { get; set; } = null!;
        [Inject] private RuntimeInfoService RuntimeInfoService { get; set; } = null!;
        [Inject] private CloudDriveService CloudDriveService { get; set; } = null!;

        /// <summary>
        /// Starts true, so the page assumes both mount kinds are allowed until the service answers
        /// in LoadMountData.
        /// </summary>
        private bool canMountBothLocalAndNetwork = true;
        private List<MountInfo> mounts = new List<MountInfo>();
        private string selectedFilter = "all";
        
        private bool hasDriveLetters = false;
        private int activeMounts;
        private int totalDrives;
        private System.Threading.Timer? refreshTimer;
        /// <summary>
        /// Lets only one SafeRefreshMounts reload run at a time; a second caller waits until the
        /// first releases it.
        /// </summary>
        private readonly SemaphoreSlim uiUpdateSemaphore = new SemaphoreSlim(1, 1);
        private bool isLoading;
        
        // Modal states
        private bool showAddMountModal = false;
        
        // Edit mode states
        private bool showEditMountModal = false;
        private CloudDriveSrv.Protos.MountPoint? editingMountPoint = null;
        
        // Delete confirmation states
        private bool showDeleteConfirmModal = false;
        private MountInfo? mountToDelete = null;
        private bool isDisposed = false;
        /// <summary>
        /// Created in OnInitializedAsync and shared by every service call; until then callers pass
        /// default, a token that never cancels.
        /// </summary>
        private CancellationTokenSource? cancellationTokenSource;

        protected override async Task OnInitializedAsync()
        {
            try
            {
                
                // Initialize cancellation token source
                cancellationTokenSource = new CancellationTokenSource();
                // LoadMountData catches its own exceptions, so on failure the page renders with
                // the field defaults.
                await LoadMountData();
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("[DEBUG] Mounts: OnInitializedAsync was cancelled");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Mounts: OnInitializedAsync failed: {ex.Message}");
                // Continue with default values
            }
        }

        private async Task RefreshMounts()
        {
            // The flag is set and a render requested before awaiting, so the loading state is
            // visible while the reload runs.
            isLoading = true;
            StateHasChanged();
            
            try
            {
                await LoadMountData();
            }
            finally
            {
                // Runs in finally so the loading state is cleared even if the reload throws.
                isLoading = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Service failures are not rethrown; callers decide when to re-render.
        /// </summary>
        private async Task LoadMountData()
        {
            try
            {
                // Check if we can mount both local and network drives
                canMountBothLocalAndNetwork = await CloudDriveService.CanMountBothLocalAndCloudAsync();
                
                // Check if has drive letters in local mode
                hasDriveLetters = await CloudDriveService.HasDriveLettersAsync();
                
                // Get real mount points from the service
                var mountPointsResult = await CloudDriveService.GetMountPointsAsync(cancellationTokenSource?.Token ?? default);
                
                // If the component was disposed while awaiting, nothing on it is touched.
                if (isDisposed) return;
                
                // A null or empty result leaves the previous mounts list unchanged.
                if (mountPointsResult.MountPoints != null && mountPointsResult.MountPoints.Any())
                {
                    // Convert real mount points to MountInfo
                    mounts = mountPointsResult.MountPoints.Select(m => new MountInfo
                    {
                        Id = m.MountPoint_ ?? "",
                        Name = Path.GetFileName(m.MountPoint_ ?? "") ?? Localizer["UnknownMount"],
                        MountPath = m.MountPoint_ ?? "",
                        SourceDir = m.SourceDir ?? "",
                        DriveType = m.LocalMount ? "Local" : "Network",
                        IsActive = m.IsMounted,
                        ReadOnly = m.ReadOnly,
                        AutoMount = m.AutoMount,
                        Uid = m.Uid,
                        Gid = m.Gid,
                        Permissions = m.Permissions ?? "",
                        FailReason = m.FailReason ?? ""
                    }).ToList();
                }
            }
            catch (OperationCanceledException)
            {
                // Expected when navigation occurs during async operation
                Console.WriteLine("[DEBUG] LoadMountData was cancelled - navigation occurred");
                // Returning here also skips the counter update below, so the counters keep their
                // previous values.
                return; // Don't update UI if cancelled
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DEBUG] LoadMountData exception: {ex.Message}");
                
                // Fallback to empty list on error
                mounts = new List<MountInfo>();
            }
            
            // Update summary stats
            activeMounts = mounts.Count(m => m.IsActive);
            // These counters are recomputed from the list whenever the list is replaced or
            // shrinks; for example, three rows with two mounted give activeMounts 2 and
            // totalDrives 3.
            totalDrives = mounts.Count;
            
        }

        private string GetMountIcon(string driveType)
        {
            // The match ignores case, so "Local" and "Network" from LoadMountData hit the hdd and
            // network icons, and any unknown type falls back to a folder.
            return driveType.ToLower() switch
            {
                "cloud" => "fas fa-cloud",
                "network" => "fas fa-network-wired",
                "local" => "fas fa-hdd",
                _ => "fas fa-folder"
            };
        }
        
        private async Task SafeRefreshMounts()
        {
            // Disposal is checked before and after each await because Dispose can run while this
            // method waits on the semaphore or the service.
            if (isDisposed) return;
            
            await uiUpdateSemaphore.WaitAsync();
            try
            {
                if (isDisposed) return;
                await LoadMountData();
                if (isDisposed) return;
                
                // Thread-safe UI update
                if (!isDisposed)
                {
                    // InvokeAsync runs StateHasChanged on the component's dispatcher, which is
                    // needed when this method is called off the renderer's context.
                    await InvokeAsync(StateHasChanged);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed so the caller's loop or callback is not broken.
                Console.WriteLine($"Error in SafeRefreshMounts: {ex.Message}");
            }
            finally
            {
                // Released in finally, so a failing reload cannot leave later refreshes blocked.
                uiUpdateSemaphore.Release();
            }
        }
        
        
        #region Mount Operations
        /// <summary>
        /// Patches the local row instead of reloading, so the page updates without another
        /// GetMountPointsAsync round trip.
        /// </summary>
        private async Task MountDrive(string mountId)
        {
            try
            {
                var result = await CloudDriveService.MountAsync(mountId, cancellationTokenSource?.Token ?? default);
                if (result.Success)
                {
                    // Rows are looked up by Id, which equals the mount path; if paths repeat, only
                    // the first match is updated.
                    var mount = mounts.FirstOrDefault(m => m.Id == mountId);
                    if (mount != null)
                    {
                        mount.IsActive = true;
                        mount.FailReason = "";
                    }
                }
                else
                {
                    Console.WriteLine($"[DEBUG] Failed to mount {mountId}: {result.FailReason}");
                    // Update the failure reason in the UI
                    var mount = mounts.FirstOrDefault(m => m.Id == mountId);
                    if (mount != null)
                    {
                        // Falls back to a localized message when the service returns no reason.
                        mount.FailReason = result.FailReason ?? Localizer["UnknownError"];
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Exception mounting drive {mountId}: {ex.Message}");
            }
            
            if (!isDisposed)
            {
                // Renders after success, failure or an exception, so the row reflects whatever
                // state was set.
                StateHasChanged();
            }
        }

        /// <summary>
        /// Mirrors MountDrive: on success the row is marked inactive and its failure reason
        /// cleared, and on failure only the reason changes.
        /// </summary>
        private async Task UnmountDrive(string mountId)
        {
            try
            {
                var result = await CloudDriveService.UnmountAsync(mountId, cancellationTokenSource?.Token ?? default);
                if (result.Success)
                {
                    var mount = mounts.FirstOrDefault(m => m.Id == mountId);
                    if (mount != null)
                    {
                        mount.IsActive = false;
                        mount.FailReason = "";
                    }
                }
                else
                {
                    Console.WriteLine($"[DEBUG] Failed to unmount {mountId}: {result.FailReason}");
                    // Update the failure reason in the UI
                    var mount = mounts.FirstOrDefault(m => m.Id == mountId);
                    if (mount != null)
                    {
                        mount.FailReason = result.FailReason ?? Localizer["UnknownError"];
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Exception unmounting drive {mountId}: {ex.Message}");
            }
            
            if (!isDisposed)
            {
                StateHasChanged();
            }
        }

        private void OpenMountLocation(string mountPath)
        {
        }
        
        /// <summary>
        /// Builds a MountPoint for the edit dialog from the row; DriveType "Local" maps back to
        /// LocalMount true and any other value to false.
        /// </summary>
        private void EditMountPoint(MountInfo mount)
        {
            // Convert MountInfo back to MountPoint for editing
            editingMountPoint = new CloudDriveSrv.Protos.MountPoint
            {
                MountPoint_ = mount.MountPath,
                SourceDir = mount.SourceDir,
                LocalMount = mount.DriveType == "Local",
                ReadOnly = mount.ReadOnly,
                AutoMount = mount.AutoMount,
                Uid = mount.Uid,
                Gid = mount.Gid,
                Permissions = mount.Permissions,
                IsMounted = mount.IsActive,
                FailReason = mount.FailReason
            };
            
            showEditMountModal = true;
        }

        /// <summary>
        /// Only inactive mounts reach the confirmation dialog; clicking delete on an active one
        /// does nothing.
        /// </summary>
        private void RemoveMountPoint(MountInfo mount)
        {
            // Don't allow deletion of active mounts
            if (mount.IsActive)
            {
                return;
            }
            
            mountToDelete = mount;
            showDeleteConfirmModal = true;
        }

        private async Task ConfirmRemoveMountPoint()
        {
            if (mountToDelete == null) return;

            try
            {
                // The service removes by mount path, the same value the row uses as its Id.
                var result = await CloudDriveService.RemoveMountPointAsync(mountToDelete.MountPath, cancellationTokenSource?.Token ?? default);
                
                if (result.Success)
                {
                    // Removal is by reference to the row picked in RemoveMountPoint; the counters
                    // are then recomputed because the list shrank without a reload.
                    mounts.Remove(mountToDelete);
                    
                    // Update stats
                    activeMounts = mounts.Count(m => m.IsActive);
                    totalDrives = mounts.Count;
                }
                else
                {
                    Console.WriteLine($"[DEBUG] Failed to remove mount point {mountToDelete.MountPath}: {result.FailReason}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Exception removing mount point {mountToDelete.MountPath}: {ex.Message}");
            }
            finally
            {
                // Cleared in finally, so the dialog closes after success, failure or an exception.
                mountToDelete = null;
                showDeleteConfirmModal = false;
            }
            
            if (!isDisposed)
            {
                StateHasChanged();
            }
        }
        
        private void CancelRemoveMountPoint()
        {
            mountToDelete = null;
            showDeleteConfirmModal = false;
        }
        #endregion
        
        #region Modal Methods
        private void OpenAddMountModal()
        {
            showAddMountModal = true;
        }
        
        private void CloseAddMountModal()
        {
            showAddMountModal = false;
        }
        
        private void CloseEditMountModal()
        {
            showEditMountModal = false;
            editingMountPoint = null;
        }
        
        /// <summary>
        /// The option passed in is not read; a full reload picks up the new mount point as the
        /// service reports it.
        /// </summary>
        private async Task OnMountPointAdded(CloudDriveSrv.Protos.MountOption mountOption)
        {
            // Refresh mounts to show the newly added mount
            await RefreshMounts();
        }
        
        /// <summary>
        /// As with add, the updated option is ignored and the list is rebuilt from the service.
        /// </summary>
        private async Task OnMountPointUpdated(CloudDriveSrv.Protos.MountOption mountOption)
        {
            // Refresh mounts to show the updated mount
            await RefreshMounts();
        }
        #endregion
        
        #region IDisposable Implementation
        public void Dispose()
        {
            
            // Set first so that awaits resuming after this point see it and return without
            // updating state.
            isDisposed = true;
            
            // Cancel all pending operations first
            cancellationTokenSource?.Cancel();
            
            if (refreshTimer != null)
            {
                refreshTimer.Dispose();
                refreshTimer = null;
            }
            
            // Simple cleanup without forcing GC or clearing collections
            _ = Task.Delay(100).ContinueWith(_ =>
            {
                try
                {
                    // Any error from the deferred disposal is swallowed, so it cannot surface as
                    // an unobserved task fault.
                    uiUpdateSemaphore?.Dispose();
                    cancellationTokenSource?.Dispose();
                }
                catch
                {
                    // Ignore disposal errors
                }
            });
        }
        #endregion
        
        // MountInfo class
        public class MountInfo
        {
            /// <summary>
            /// A UI row built from a service MountPoint in LoadMountData and converted back in
            /// EditMountPoint; Id and MountPath both hold the mount point path.
            /// </summary>
            public string Id { get; set; } = "";
            public string Name { get; set; } = "";
            public string MountPath { get; set; } = "";
            public string SourceDir { get; set; } = "";
            /// <summary>
            /// Set to "Local" or "Network" from the service's LocalMount flag.
            /// </summary>
            public string DriveType { get; set; } = "";
            public bool IsActive { get; set; }
            public bool ReadOnly { get; set; }
            public bool AutoMount { get; set; }
            public uint Uid { get; set; }
            public uint Gid { get; set; }
            public string Permissions { get; set; } = "";
            /// <summary>
            /// Empty when the last mount or unmount succeeded, otherwise the service's reason or a
            /// localized fallback.
            /// </summary>
            public string FailReason { get; set; } = "";
        }
    }
}
