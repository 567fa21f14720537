using System;
using System.Linq;
using System.Threading.Tasks;
using CloudDriveModern.Services;
using CloudDriveSrv.Protos;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace CloudDriveModern.Pages;

/// <summary>
/// Partial class for Backups page
/// </summary>
public partial class Backups : ComponentBase, IDisposable
{
    /// <summary>
    /// Fetch initial status for a backup when expanding it
    /// </summary>
    private async Task FetchInitialStatus(BackupStatus backup)
    {
        try
        {
            var sourcePath = backup.Backup?.SourcePath;
            if (!string.IsNullOrEmpty(sourcePath))
            {
                var status = await CloudDriveService.BackupGetStatusAsync(new StringValue { Value = sourcePath });
                // Statuses are keyed by source path, so a later fetch for the same path overwrites
                // the earlier result.
                expandedBackupStatuses[sourcePath] = status;
            }
        }
        catch (Exception ex)
        {
            // Errors are only logged, so one failed fetch leaves that panel without a status
            // instead of failing the whole toggle.
            Console.WriteLine($@"Failed to fetch initial status for {backup.Backup?.SourcePath}: {ex.Message}");
        }
    }

    /// <summary>
    /// Refresh status for expanded backup panel
    /// </summary>
    private async Task RefreshExpandedBackupStatus(BackupStatus backup)
    {
        try
        {
            var sourcePath = backup.Backup?.SourcePath;
            if (!string.IsNullOrEmpty(sourcePath))
            {
                var status = await CloudDriveService.BackupGetStatusAsync(new StringValue { Value = sourcePath });
                expandedBackupStatuses[sourcePath] = status;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($@"Failed to refresh status for {backup.Backup?.SourcePath}: {ex.Message}");
        }
    }

    /// <summary>
    /// Refresh status for expanded backup panel by source path
    /// </summary>
    private async Task RefreshExpandedBackupStatusBySourcePath(string sourcePath)
    {
        try
        {
            var status = await CloudDriveService.BackupGetStatusAsync(new StringValue { Value = sourcePath });
            expandedBackupStatuses[sourcePath] = status;
        }
        catch (Exception ex)
        {
            Console.WriteLine($@"Failed to refresh status for {sourcePath}: {ex.Message}");
        }
    }

    /// <summary>
    /// Toggle whether to show all status panels or only expanded ones
    /// </summary>
    private async Task ToggleShowAllPanels()
    {
        showAllStatusPanels = !showAllStatusPanels;
        
        if (!showAllStatusPanels)
        {
            // Clear individual expansions when switching back to individual mode
            expandedStatusPanels.Clear();
            // Cached statuses are dropped together with the expansions so a panel that is
            // collapsed never shows a stale status when it is expanded again.
            expandedBackupStatuses.Clear();
        }
        else
        {
            // Fetch statuses for all backups
            if (backupList?.Backups != null && backupList.Backups.Any())
            {
                // Each backup is fetched concurrently; a failure in one is logged inside
                // FetchInitialStatus and does not fail WhenAll, so the other panels still get
                // their status.
                var tasks = backupList.Backups.Select(FetchInitialStatus);
                await Task.WhenAll(tasks);
            }
        }
        
        StateHasChanged();
    }

    /// <summary>
    /// Refresh only expanded status panels to reduce overhead
    /// </summary>
    private async Task RefreshExpandedStatuses()
    {
        try
        {
            if (showAllStatusPanels)
            {
                // Refresh all backup statuses when in "all panels" mode
                if (backupList?.Backups != null && backupList.Backups.Any())
                {
                    var allTasks = backupList.Backups.Select(RefreshExpandedBackupStatus);
                    await Task.WhenAll(allTasks);
                    // InvokeAsync marshals the re-render onto the renderer's context, since this
                    // refresh may run outside a UI event.
                    await InvokeAsync(StateHasChanged);
                }
            }
            else if (expandedStatusPanels.Any())
            {
                // Refresh only individually expanded panels
                var tasks = expandedStatusPanels.Select(RefreshExpandedBackupStatusBySourcePath);
                // Panels are refreshed by stored source path, so a panel stays refreshable even if
                // its backup is no longer in the current list.
                await Task.WhenAll(tasks);
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($@"Error in RefreshExpandedStatuses: {ex.Message}");
        }
    }

    /// <summary>
    /// Toggle destination enabled status with immediate UI feedback
    /// </summary>
    private async Task ToggleDestinationStatus(string sourcePath, BackupDestination destination, bool isEnabled)
    {
        try
        {
            var updatedDestination = new BackupDestination
            {
                DestinationPath = destination.DestinationPath,
                IsEnabled = isEnabled,
                LastFinishTime = destination.LastFinishTime
            };

            // Only the first backup whose source path matches is used; if the list has not loaded
            // or no backup matches, nothing is sent.
            var originalBackup = backupList?.Backups?.FirstOrDefault(b => b.Backup?.SourcePath == sourcePath)?.Backup;
            if (originalBackup == null) return;

            // A new Backup is built instead of editing the loaded one, so the list on screen keeps
            // its old state until LoadBackups replaces it.
            var updatedBackup = new Backup
            {
                SourcePath = originalBackup.SourcePath,
                IsEnabled = originalBackup.IsEnabled,
                FileSystemWatchEnabled = originalBackup.FileSystemWatchEnabled,
                FileReplaceRule = originalBackup.FileReplaceRule,
                FileDeleteRule = originalBackup.FileDeleteRule,
                FileCompletionRule = originalBackup.FileCompletionRule,
                ForceWalkingThroughOnStart = originalBackup.ForceWalkingThroughOnStart,
                WalkingThroughIntervalSecs = originalBackup.WalkingThroughIntervalSecs,
                IsTimeSchedulesEnabled = originalBackup.IsTimeSchedulesEnabled,
                SyncDeleteFromDest = originalBackup.SyncDeleteFromDest
            };

            foreach (var dest in originalBackup.Destinations)
            {
                // Destinations are matched by path, so every destination with the same path gets
                // the new enabled flag, and their original order is kept.
                if (dest.DestinationPath == destination.DestinationPath)
                {
                    updatedBackup.Destinations.Add(updatedDestination);
                }
                else
                {
                    updatedBackup.Destinations.Add(dest);
                }
            }

            // Repeated fields cannot be set in an object initializer, so schedules and rules are
            // copied after construction.
            updatedBackup.TimeSchedules.AddRange(originalBackup.TimeSchedules);
            updatedBackup.FileBackupRules.AddRange(originalBackup.FileBackupRules);

            // The list is reloaded only after the update succeeds; if it throws, the error is
            // shown and the list is not reloaded.
            await CloudDriveService.BackupUpdateAsync(updatedBackup);
            await LoadBackups();
        }
        catch (Exception ex)
        {
            await ShowError($"{Localizer["FailedToUpdateDestination"]}: {ex.Message}");
        }
    }

    /// <summary>
    /// Check if a feature is available for the current user
    /// </summary>
    /// <param name="roleName">Feature role name to check</param>
    /// <returns>True if user has access, false otherwise</returns>
    private async Task<bool> HasFeatureAccess(string roleName)
    {
        try
        {
            var accountStatus = await AccountStatusService.GetAccountStatusAsync(false);
            var role = accountStatus?.AccountRoles?.FirstOrDefault(r => r.RoleName == roleName);
            
            // If role is found, check if it's enabled (HasValue == false or Value > 0)
            if (role != null)
            {
                // A role without a value counts as granted; a role with a value is granted only
                // when the value is above zero, so 0 or a negative value denies it.
                return !role.HasValue || role.Value > 0;
            }

            // Role not found - deny access
            return false;
        }
        catch (Exception ex)
        {
            // A failed lookup grants access rather than hiding the feature.
            Console.WriteLine($@"[ERROR] Failed to check feature '{roleName}': {ex.Message}");
            // On error, allow access
            return true;
        }
    }

    // Wizard destination model
    public class WizardDestination
    {
        public string Path { get; set; } = "";
        public bool AutoCreateSubfolder { get; set; } = true;
    }
}
