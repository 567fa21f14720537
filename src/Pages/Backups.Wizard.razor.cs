/*
 * Backs the /backups page: it loads the backup list from CloudDriveService into backupList, maps
 * each backup's status to labels and CSS classes, and sends enable, disable, restart, add, update
 * and destination changes back to the service. Every call that changes something on the server is
 * followed by LoadBackups, so the page shows the server's state and not a local guess. Failures
 * are caught per action and passed to ShowError. New backups come from either a simple modal
 * (AddNewBackup) or a four-step wizard whose fields are reset by ShowAddBackupWizard, advanced by
 * WizardNextStep and read by FinishAddBackupWizard. A one-second timer, started after the first
 * load and stopped in Dispose, keeps calling RefreshExpandedStatuses.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using CloudDriveSrv.Protos;
using CloudDriveModern.Services;

namespace CloudDriveModern.Pages
{
    [Route("/backups")]
    public partial class Backups : ComponentBase, IDisposable
    {
        /// <summary>
        /// Loads the list once before starting the timer, so the first refresh runs against data
        /// that is already present; the timer first fires one second after creation and then every
        /// second until Dispose.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadBackups();
            // Initialize status refresh timer for real-time updates
            statusRefreshTimer = new System.Threading.Timer(async _ => await RefreshExpandedStatuses(), 
                null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }

        /// <summary>
        /// Stops the periodic refresh when the component is removed; the null-conditional call
        /// covers disposal before OnInitializedAsync has created the timer.
        /// </summary>
        public void Dispose()
        {
            statusRefreshTimer?.Dispose();
        }

        /// <summary>
        /// Sets isLoading and re-renders before the await so the page can show a loading state
        /// during the call; the finally block clears it after success or failure. backupList is
        /// assigned only after the call succeeds, so on failure the previous list stays on screen
        /// next to the error.
        /// </summary>
        private async Task LoadBackups()
        {
            try
            {
                isLoading = true;
                StateHasChanged();
                
                var result = await CloudDriveService.BackupGetAllAsync();
                backupList = result;
            }
            catch (Exception ex)
            {
                await ShowError($"{Localizer["FailedToLoadBackups"]}: {ex.Message}");
            }
            finally
            {
                isLoading = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Wrapper so the markup can call a reload without reaching LoadBackups directly.
        /// </summary>
        private async Task RefreshBackups()
        {
            await LoadBackups();
        }
        
        // Helper methods for new UI
        private string GetBackupDisplayName(string? sourcePath)
        {
            // Takes the last path segment, for example "/data/photos" gives "photos". A path that
            // ends in a separator gives an empty string rather than null, so the ?? fallbacks are
            // not used and the name is empty.
            if (string.IsNullOrEmpty(sourcePath)) return Localizer["Unknown"];
            // Extract folder or file name from path
            return System.IO.Path.GetFileName(sourcePath) ?? System.IO.Path.GetDirectoryName(sourcePath) ?? sourcePath;
        }
        
        /// <summary>
        /// WalkingThrough is shown as "Running"; any status not listed, including values added to
        /// the enum later, shows as Unknown.
        /// </summary>
        private string GetStatusText(BackupStatus.Types.Status status) => status switch
        {
            BackupStatus.Types.Status.Idle => Localizer["Idle"],
            BackupStatus.Types.Status.WalkingThrough => Localizer["Running"],
            BackupStatus.Types.Status.Error => Localizer["Error"],
            BackupStatus.Types.Status.Disabled => Localizer["Disabled"],
            BackupStatus.Types.Status.Scanned => Localizer["Scanned"],
            BackupStatus.Types.Status.Finished => Localizer["Finished"],
            _ => Localizer["Unknown"]
        };
        
        /// <summary>
        /// Maps the file-watcher state to a label; Watching reads as Active and WatcherIdle as
        /// Inactive.
        /// </summary>
        private string GetWatcherStatusText(BackupStatus.Types.FileWatchStatus status) => status switch
        {
            BackupStatus.Types.FileWatchStatus.Watching => Localizer["Active"],
            BackupStatus.Types.FileWatchStatus.WatcherIdle => Localizer["Inactive"],
            BackupStatus.Types.FileWatchStatus.WatcherError => Localizer["Error"],
            BackupStatus.Types.FileWatchStatus.WatcherDisabled => Localizer["Disabled"],
            _ => Localizer["Unknown"]
        };
        
        /// <summary>
        /// Finished and Scanned share "completed", Error and Disabled share "failed", and Idle
        /// falls into "scheduled" together with any unlisted value.
        /// </summary>
        private string GetStatusClass(BackupStatus.Types.Status status) => status switch
        {
            BackupStatus.Types.Status.WalkingThrough => "running",
            BackupStatus.Types.Status.Finished => "completed",
            BackupStatus.Types.Status.Scanned => "completed",
            BackupStatus.Types.Status.Idle => "scheduled",
            BackupStatus.Types.Status.Error => "failed",
            BackupStatus.Types.Status.Disabled => "failed",
            _ => "scheduled"
        };
        
        /// <summary>
        /// Unlike GetStatusClass, only four statuses produce a card class; Idle, Disabled and
        /// anything else return an empty string, so the card gets no extra styling.
        /// </summary>
        private string GetCardStatusClass(BackupStatus.Types.Status status) => status switch
        {
            BackupStatus.Types.Status.WalkingThrough => "running",
            BackupStatus.Types.Status.Finished => "completed",
            BackupStatus.Types.Status.Scanned => "completed",
            BackupStatus.Types.Status.Error => "failed",
            _ => ""
        };
        
        /// <summary>
        /// Only three statuses have their own filter value; all others map to "all".
        /// </summary>
        private string GetStatusFilterValue(BackupStatus.Types.Status status) => status switch
        {
            BackupStatus.Types.Status.WalkingThrough => "running",
            BackupStatus.Types.Status.Error => "error",
            BackupStatus.Types.Status.Disabled => "disabled",
            _ => "all"
        };
        
        private void OnStatusFilterChanged(ChangeEventArgs e)
        {
            // Since the list is already filtered by the computed property,
            // we just need to refresh the UI to show the filtered results
            // No need to reload data from server since we have all backups
            StateHasChanged();
        }

        /// <summary>
        /// Sends the source path with IsEnabled set, then reloads so the card reflects the state
        /// the server reports.
        /// </summary>
        private async Task EnableBackup(BackupStatus backupStatus)
        {
            try
            {
                await CloudDriveService.BackupSetEnabledAsync(new BackupSetEnabledRequest
                {
                    SourcePath = backupStatus.Backup?.SourcePath,
                    IsEnabled = true
                });
                await LoadBackups();
            }
            catch (Exception ex)
            {
                await ShowError($"{Localizer["FailedToEnableBackup"]}: {ex.Message}");
            }
        }

        /// <summary>
        /// Same flow as EnableBackup with IsEnabled false; the list is reloaded only when the
        /// request succeeds.
        /// </summary>
        private async Task DisableBackup(BackupStatus backupStatus)
        {
            try
            {
                await CloudDriveService.BackupSetEnabledAsync(new BackupSetEnabledRequest
                {
                    SourcePath = backupStatus.Backup?.SourcePath,
                    IsEnabled = false
                });
                await LoadBackups();
            }
            catch (Exception ex)
            {
                await ShowError($"{Localizer["FailedToDisableBackup"]}: {ex.Message}");
            }
        }

        /// <summary>
        /// Asks the service to walk through the source again, passing the path wrapped in a
        /// StringValue message, then reloads to pick up the new status.
        /// </summary>
        private async Task RestartBackup(BackupStatus backupStatus)
        {
            try
            {
                await CloudDriveService.BackupRestartWalkingThroughAsync(new StringValue { Value = backupStatus.Backup?.SourcePath });
                await LoadBackups();
            }
            catch (Exception ex)
            {
                await ShowError($"{Localizer["FailedToRestartBackup"]}: {ex.Message}");
            }
        }

        /// <summary>
        /// Opens the simple add dialog with both path fields cleared; its submit action is
        /// AddNewBackup.
        /// </summary>
        private void ShowAddBackupModal()
        {
            newBackupSourcePath = "";
            newBackupDestinationPath = "";
            showAddBackupModal = true;
        }

        // Wizard-based Add Backup methods
        private async Task ShowAddBackupWizard()
        {
            // Check if user can add more backups
            var maxBackupsEnabled = await IsFeatureEnabledAsync("max_backups");
            
            // When the "max_backups" feature check returns false, a permission-denied error with
            // an upgrade hint is shown and the wizard is not opened, so none of the wizard state
            // below is reset.
            if (!maxBackupsEnabled)
            {
                var errorTitle = Localizer["InvalidUserPlanError"];
                var upgradeMessage = $"{errorTitle} Click 'Upgrade Plan' to go to the Membership page.";
                GlobalErrorService.ShowCustomError(upgradeMessage, GlobalErrorType.PermissionDenied);
                return;
            }

            // Resets every wizard field on each opening so that values from an earlier, abandoned
            // run are not carried into a new backup. Defaults are watching on, Skip for replace,
            // Keep for delete, no completion rule and an interval of 0.
            wizardCurrentStep = 1;
            newBackupSourcePath = "";
            newBackupDestinationPath = "";
            wizardDestinations.Clear();
            // -1 means no destination row is waiting for the path picker;
            // ShowDestinationPathSelector sets a row index and the inline flow uses -2.
            selectedDestinationIndex = -1;
            wizardFileSystemWatchEnabled = true;
            wizardFileReplaceRule = FileReplaceRule.Skip;
            wizardFileDeleteRule = FileDeleteRule.Keep;
            wizardFileCompletionRule = FileCompletionRule.None;
            wizardForceWalkingThroughOnStart = false;
            wizardWalkingThroughIntervalSecs = 0;
            wizardSyncDeleteFromDest = false;
            wizardIsTimeSchedulesEnabled = false;
            wizardTimeSchedules.Clear();
            wizardFileBackupRules.Clear();
            showAddBackupWizard = true;
            StateHasChanged();
        }

        /// <summary>
        /// Adds an empty destination row; rows whose path is still blank are skipped by
        /// FinishAddBackupWizard.
        /// </summary>
        private void AddWizardDestination()
        {
            wizardDestinations.Add(new WizardDestination());
            StateHasChanged();
        }

        /// <summary>
        /// Out-of-range indexes are ignored, so a stale click cannot remove the wrong row or throw.
        /// </summary>
        private void RemoveWizardDestination(int index)
        {
            if (index >= 0 && index < wizardDestinations.Count)
            {
                wizardDestinations.RemoveAt(index);
                StateHasChanged();
            }
        }

        /// <summary>
        /// Trims trailing '/' before taking the last segment, so "/data/photos/" gives "photos";
        /// "/" trims to an empty string and yields "". The result becomes the subfolder name in
        /// FinishAddBackupWizard.
        /// </summary>
        private string GetSourceFolderName()
        {
            if (string.IsNullOrEmpty(newBackupSourcePath)) return "";
            var folderName = System.IO.Path.GetFileName(newBackupSourcePath.TrimEnd('/'));
            return folderName ?? "";
        }

        /// <summary>
        /// Same trimming as GetSourceFolderName but for the backup chosen through
        /// ShowDestinationPathSelectorForInline; it returns "" when no backup or source path is
        /// selected.
        /// </summary>
        private string GetDestinationSourceFolderName()
        {
            if (selectedBackupForDestination?.Backup?.SourcePath == null) return "";
            var folderName = System.IO.Path.GetFileName(selectedBackupForDestination.Backup.SourcePath.TrimEnd('/'));
            return folderName ?? "";
        }


        /// <summary>
        /// Records which wizard destination row the path picker should fill before opening it.
        /// </summary>
        private void ShowDestinationPathSelector(int index)
        {
            selectedDestinationIndex = index;
            showDestinationPathSelector = true;
            StateHasChanged();
        }

        /// <summary>
        /// Moves forward only when the current step passes IsCurrentWizardStepValid and is below
        /// WIZARD_TOTAL_STEPS; for example, on step 1 with a blank source path the wizard stays on
        /// step 1.
        /// </summary>
        private void WizardNextStep()
        {
            if (wizardCurrentStep < WIZARD_TOTAL_STEPS && IsCurrentWizardStepValid())
            {
                wizardCurrentStep++;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Going back has no validation and stops at step 1.
        /// </summary>
        private void WizardPreviousStep()
        {
            if (wizardCurrentStep > 1)
            {
                wizardCurrentStep--;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Only step 1 has a requirement. Any step number outside 1–4 counts as invalid, which
        /// blocks both WizardNextStep and FinishAddBackupWizard.
        /// </summary>
        private bool IsCurrentWizardStepValid()
        {
            return wizardCurrentStep switch
            {
                1 => !string.IsNullOrWhiteSpace(newBackupSourcePath), // Source path required
                2 => true, // Destinations are optional
                3 => true, // Time schedules are optional
                4 => true, // File rules are optional
                _ => false
            };
        }

        /// <summary>
        /// Builds one enabled Backup from the wizard fields, sends it, reloads the list and closes
        /// the modals. CloseModals is reached only after a successful add, so on failure the wizard
        /// stays open with its inputs intact.
        /// </summary>
        private async Task FinishAddBackupWizard()
        {
            try
            {
                // Checks only the step the user is on, not earlier steps.
                if (!IsCurrentWizardStepValid())
                {
                    return;
                }

                var newBackup = new Backup
                {
                    SourcePath = newBackupSourcePath,
                    IsEnabled = true,
                    FileSystemWatchEnabled = wizardFileSystemWatchEnabled,
                    FileReplaceRule = wizardFileReplaceRule,
                    FileDeleteRule = wizardFileDeleteRule,
                    FileCompletionRule = wizardFileCompletionRule,
                    ForceWalkingThroughOnStart = wizardForceWalkingThroughOnStart,
                    WalkingThroughIntervalSecs = wizardWalkingThroughIntervalSecs,
                    IsTimeSchedulesEnabled = wizardIsTimeSchedulesEnabled,
                    SyncDeleteFromDest = wizardSyncDeleteFromDest
                };

                // Add destinations with auto-create subfolder logic
                foreach (var destination in wizardDestinations)
                {
                    // Blank rows are dropped, so a wizard with only empty rows creates a backup
                    // with no destinations.
                    if (!string.IsNullOrWhiteSpace(destination.Path))
                    {
                        var finalPath = destination.Path;
                        
                        // Auto-create subfolder if option is enabled
                        if (destination.AutoCreateSubfolder)
                        {
                            var folderName = GetSourceFolderName();
                            if (!string.IsNullOrEmpty(folderName))
                            {
                                // Example: destination "/cloud/backups" with source
                                // "/data/photos/" gives "/cloud/backups/photos". Path.Combine may
                                // join with a backslash on Windows, so the Replace keeps the
                                // stored path in forward-slash form.
                                finalPath = System.IO.Path.Combine(destination.Path, folderName).Replace('\\', '/');
                            }
                        }
                        
                        // Each kept destination is added as enabled; the wizard offers no
                        // per-destination enable switch.
                        newBackup.Destinations.Add(new BackupDestination
                        {
                            DestinationPath = finalPath,
                            IsEnabled = true
                        });
                    }
                }

                // Add time schedules  
                newBackup.TimeSchedules.AddRange(wizardTimeSchedules);
                
                // Add file backup rules
                newBackup.FileBackupRules.AddRange(wizardFileBackupRules);

                // The backup is added before the list is reloaded, so the reload already includes
                // the new entry.
                await CloudDriveService.BackupAddAsync(newBackup);
                await LoadBackups();
                CloseModals();
            }
            catch (Exception ex)
            {
                await ShowError($"{Localizer["FailedToAddBackup"]}: {ex.Message}");
            }
        }

        /// <summary>
        /// A new schedule starts enabled at 00:00:00 with all seven day values 0 through 6
        /// selected; the user narrows them in the form.
        /// </summary>
        private void AddWizardSchedule()
        {
            var newSchedule = new TimeSchedule
            {
                IsEnabled = true,
                Hour = 0,
                Minute = 0,
                Second = 0,
                DaysOfWeek = new DaysOfWeek()
            };
            
            // Initialize all weekdays by default
            newSchedule.DaysOfWeek.DaysOfWeek_.AddRange(new uint[] { 0, 1, 2, 3, 4, 5, 6 });
            wizardTimeSchedules.Add(newSchedule);
            StateHasChanged();
        }

        /// <summary>
        /// Ignores indexes outside the list, like the other Remove helpers.
        /// </summary>
        private void RemoveWizardSchedule(int index)
        {
            if (index >= 0 && index < wizardTimeSchedules.Count)
            {
                wizardTimeSchedules.RemoveAt(index);
                StateHasChanged();
            }
        }


        /// <summary>
        /// Adding a filter happens as soon as a type is picked; an empty selection leaves the
        /// dropdown open and only re-renders.
        /// </summary>
        private void OnWizardRuleTypeSelected(string selectedType)
        {
            if (!string.IsNullOrEmpty(selectedType))
            {
                newFilterType = selectedType;
                AddWizardFileFilter();
                showRuleTypeDropdown = false; // Close dropdown
            }
            StateHasChanged();
        }

        /// <summary>
        /// Creates a rule that excludes matches and applies to files only. The switch picks which
        /// filter field the rule carries; a type not listed adds a rule with none of the four set,
        /// which GetFileBackupRuleType then reports as "extensions".
        /// </summary>
        private void AddWizardFileFilter()
        {
            if (string.IsNullOrEmpty(newFilterType)) return;

            // Create a new FileBackupRule with proper oneof behavior
            var rule = new FileBackupRule
            {
                IsEnabled = true,
                IsBlackList = true, // Default to exclude mode
                ApplyToFolder = false,
                ApplyToFile = true
            };

            // Based on rule type, set the appropriate field (this triggers oneof)
            switch (newFilterType)
            {
                // Setting the field, even to an empty value, marks extensions as the rule's kind
                // so GetFileBackupRuleType and the editor show the right input.
                case "extensions":
                    rule.Extensions = ""; // Will be set by user
                    rule.ClearFileNames(); // Clear other fields to avoid oneof conflicts
                    rule.ClearRegex();
                    rule.ClearMinSize();
                    break;
                case "filenames":
                    rule.FileNames = ""; // Will be set by user
                    rule.ClearExtensions(); // Clear other fields to avoid oneof conflicts
                    rule.ClearRegex();
                    rule.ClearMinSize();
                    break;
                case "regex":
                    rule.Regex = ""; // Will be set by user
                    rule.ClearExtensions(); // Clear other fields to avoid oneof conflicts
                    rule.ClearFileNames();
                    rule.ClearMinSize();
                    break;
                case "minsize":
                    // Zero marks the rule as a size filter; the user sets the real threshold later
                    // through UpdateRuleMinSize.
                    rule.MinSize = 0; // Will be set by user
                    rule.ClearExtensions(); // Clear other fields to avoid oneof conflicts
                    rule.ClearFileNames();
                    rule.ClearRegex();
                    break;
            }

            wizardFileBackupRules.Add(rule);
            // Clearing the type means a repeated call without a new selection returns early at the
            // top instead of adding a duplicate rule.
            newFilterType = ""; // Reset for next use
            StateHasChanged();
        }

        /// <summary>
        /// Removes a wizard filter; out-of-range indexes are ignored.
        /// </summary>
        private void RemoveWizardFileFilter(int index)
        {
            if (index >= 0 && index < wizardFileBackupRules.Count)
            {
                wizardFileBackupRules.RemoveAt(index);
                StateHasChanged();
            }
        }

        /// <summary>
        /// The simple path sets only the source, enabled and no watching; all other settings stay
        /// at the message defaults. The destination is optional and used as typed, with no
        /// subfolder appended, and no feature check runs here, unlike ShowAddBackupWizard.
        /// </summary>
        private async Task AddNewBackup()
        {
            try
            {
                var newBackup = new Backup
                {
                    SourcePath = newBackupSourcePath,
                    IsEnabled = true,
                    FileSystemWatchEnabled = false // Default value for simplified UI
                };

                if (!string.IsNullOrWhiteSpace(newBackupDestinationPath))
                {
                    newBackup.Destinations.Add(new BackupDestination
                    {
                        DestinationPath = newBackupDestinationPath,
                        IsEnabled = true
                    });
                }

                await CloudDriveService.BackupAddAsync(newBackup);
                await LoadBackups();
                CloseModals();
            }
            catch (Exception ex)
            {
                await ShowError($"{Localizer["FailedToAddBackup"]}: {ex.Message}");
            }
        }

        /// <summary>
        /// Sends the source path with the destination object to remove in its destination list,
        /// then reloads.
        /// </summary>
        private async Task RemoveDestination(string? sourcePath, BackupDestination destination)
        {
            try
            {
                await CloudDriveService.BackupRemoveDestinationAsync(new BackupModifyRequest
                {
                    SourcePath = sourcePath,
                    Destinations = { destination }
                });
                await LoadBackups();
            }
            catch (Exception ex)
            {
                await ShowError($"{Localizer["FailedToRemoveDestination"]}: {ex.Message}");
            }
        }

        // Inline destination adding methods
        private void AddInlineDestination(BackupStatus backupStatus)
        {
            // Inline-add state lives in three collections keyed by source path, so several backups
            // can have an open editor at once. Opening one starts with an empty path and subfolder
            // creation on.
            var sourcePath = backupStatus.Backup.SourcePath;
            addingDestinationSources.Add(sourcePath);
            inlineDestinationPaths[sourcePath] = "";
            inlineDestinationAutoCreate[sourcePath] = true; // Default to creating subfolder
            StateHasChanged();
        }

        /// <summary>
        /// Clears all three entries so the editor closes and the getters fall back to their
        /// defaults.
        /// </summary>
        private void CancelAddingDestination(string sourcePath)
        {
            addingDestinationSources.Remove(sourcePath);
            inlineDestinationPaths.Remove(sourcePath);
            inlineDestinationAutoCreate.Remove(sourcePath);
            StateHasChanged();
        }

        private bool IsAddingDestination(string sourcePath)
        {
            return addingDestinationSources.Contains(sourcePath);
        }

        /// <summary>
        /// Returns "" when no editor is open for this source, so the markup can bind without a key
        /// check.
        /// </summary>
        private string GetDestinationPath(string sourcePath)
        {
            return inlineDestinationPaths.GetValueOrDefault(sourcePath, "");
        }

        private void SetDestinationPath(string sourcePath, string value)
        {
            inlineDestinationPaths[sourcePath] = value;
        }

        /// <summary>
        /// The fallback of true matches the default set in AddInlineDestination.
        /// </summary>
        private bool GetDestinationAutoCreate(string sourcePath)
        {
            return inlineDestinationAutoCreate.GetValueOrDefault(sourcePath, true);
        }

        private void SetDestinationAutoCreate(string sourcePath, bool value)
        {
            inlineDestinationAutoCreate[sourcePath] = value;
        }

        /// <summary>
        /// Same trailing-slash trimming as GetSourceFolderName but for any given source, for
        /// example "/data/photos/" gives "photos".
        /// </summary>
        private string GetInlineDestinationSourceFolderName(string sourcePath)
        {
            if (string.IsNullOrEmpty(sourcePath)) return "";
            var folderName = System.IO.Path.GetFileName(sourcePath.TrimEnd('/'));
            return folderName ?? "";
        }

        /// <summary>
        /// The -2 index tells the picker result apart from a wizard row (0 or more) and from no
        /// selection (-1). If no backup matches the path, selectedBackupForDestination becomes null
        /// and GetDestinationSourceFolderName returns "".
        /// </summary>
        private void ShowDestinationPathSelectorForInline(string sourcePath)
        {
            // Find the backup status for this source path
            selectedBackupForDestination = backupList?.Backups?.FirstOrDefault(b => b.Backup?.SourcePath == sourcePath);
            selectedDestinationIndex = -2; // Special value to indicate inline destination selection
            showDestinationPathSelector = true;
        }

        /// <summary>
        /// A blank path returns without a message and leaves the editor open. After a successful
        /// add the editor is closed before the reload; on failure it stays open with the typed
        /// path.
        /// </summary>
        private async Task SaveInlineDestination(BackupStatus backupStatus)
        {
            try
            {
                var sourcePath = backupStatus.Backup.SourcePath;
                var destinationPath = GetDestinationPath(sourcePath);
                
                if (string.IsNullOrWhiteSpace(destinationPath))
                    return;

                // Auto-create subfolder if option is enabled
                if (GetDestinationAutoCreate(sourcePath))
                {
                    // Example: "/cloud" with source "/data/photos" and auto-create on gives
                    // "/cloud/photos"; if the folder name is empty the typed path is used
                    // unchanged.
                    var folderName = GetInlineDestinationSourceFolderName(sourcePath);
                    if (!string.IsNullOrEmpty(folderName))
                    {
                        // As in the wizard path, this Combine result is normalised to forward
                        // slashes.
                        destinationPath = System.IO.Path.Combine(destinationPath, folderName).Replace('\\', '/');
                    }
                }

                await CloudDriveService.BackupAddDestinationAsync(new BackupModifyRequest
                {
                    SourcePath = sourcePath,
                    Destinations = 
                    { 
                        new BackupDestination 
                        { 
                            DestinationPath = destinationPath,
                            IsEnabled = true
                        }
                    }
                });

                // Closes the editor only after the service accepted the destination.
                CancelAddingDestination(sourcePath);
                await LoadBackups();
            }
            catch (Exception ex)
            {
                await ShowError($"{Localizer["FailedToAddDestination"]}: {ex.Message}");
            }
        }

        /// <summary>
        /// Copies the selected backup's settings into the editing fields so that changes in the
        /// modal do not touch backupList until SaveBackupSettings sends them. The tab is reset to
        /// "backup" on every opening.
        /// </summary>
        private void ShowBackupSettings(BackupStatus backupStatus)
        {
            selectedBackupForSettings = backupStatus;
            activeTab = "backup"; // Always start with Backup Settings tab
            
            // Load current backup settings
            var backup = backupStatus.Backup;
            if (backup != null)
            {
                fileSystemWatchEnabled = backup.FileSystemWatchEnabled;
                fileReplaceRule = backup.FileReplaceRule;
                fileDeleteRule = backup.FileDeleteRule;
                fileCompletionRule = backup.FileCompletionRule;
                forceWalkingThroughOnStart = backup.ForceWalkingThroughOnStart;
                walkingThroughIntervalSecs = backup.WalkingThroughIntervalSecs;
                isTimeSchedulesEnabled = backup.IsTimeSchedulesEnabled;
                syncDeleteFromDest = backup.SyncDeleteFromDest;
                
                // Create proper copies to avoid reference issues
                timeSchedules = backup.TimeSchedules?.Select(ts => new TimeSchedule
                {
                    IsEnabled = ts.IsEnabled,
                    Hour = ts.Hour,
                    Minute = ts.Minute,
                    Second = ts.Second,
                    DaysOfWeek = ts.DaysOfWeek != null ? new DaysOfWeek { DaysOfWeek_ = { ts.DaysOfWeek.DaysOfWeek_ } } : null
                }).ToList() ?? new List<TimeSchedule>();
                
                // Rebuilds each rule field by field; a null entry becomes an empty rule, and the
                // result carries at most one of the four filter kinds.
                fileBackupRules = backup.FileBackupRules?.Select(rule => 
                {
                    // Defensive programming: ensure rule is not null and has valid oneof state
                    var safeRule = rule ?? new FileBackupRule();
                    // ApplyToFile is read through reflection; if the property is not found or its
                    // value is not a bool, true is used.
                    var newRule = new FileBackupRule
                    {
                        IsEnabled = safeRule.IsEnabled,
                        IsBlackList = safeRule.IsBlackList,
                        ApplyToFolder = safeRule.ApplyToFolder,
                        ApplyToFile = safeRule.GetType().GetProperty("ApplyToFile") != null ? 
                            (safeRule?.GetType().GetProperty("ApplyToFile")?.GetValue(safeRule) as bool? ?? true) : true
                    };
                    
                    // Oneof properties: use direct property access with null checks
                    var safeExtensions = safeRule.Extensions ?? string.Empty;
                    // Null text values are turned into empty strings so the checks below only test
                    // for empty.
                    var safeFileNames = safeRule.FileNames ?? string.Empty;  
                    var safeRegex = safeRule.Regex ?? string.Empty;
                    
                    // Set proper oneof value - only one should be meaningful at a time
                    if (!string.IsNullOrEmpty(safeExtensions))
                    {
                        // The order decides which kind wins: extensions, then file names, then
                        // regex, then size. A rule with empty text and MinSize 0 comes out with no
                        // kind set.
                        newRule.Extensions = safeExtensions;
                    }
                    else if (!string.IsNullOrEmpty(safeFileNames))
                    {
                        newRule.FileNames = safeFileNames;
                    }
                    else if (!string.IsNullOrEmpty(safeRegex))
                    {
                        newRule.Regex = safeRegex;
                    }
                    else if (safeRule.MinSize > 0)
                    {
                        // Only a size above zero is copied; a size rule with 0 loses its kind and
                        // is later shown as "extensions" by GetFileBackupRuleType.
                        newRule.MinSize = safeRule.MinSize;
                    }
                    
                    return newRule;
                }).ToList() ?? new List<FileBackupRule>();
            }
            else
            {
                // Default values
                fileSystemWatchEnabled = false;
                // Without a Backup the fields return to defaults; watching starts off here, while
                // the wizard's default is on, and the lists are cleared in place.
                fileReplaceRule = FileReplaceRule.Skip;
                fileDeleteRule = FileDeleteRule.Keep;
                fileCompletionRule = FileCompletionRule.None;
                forceWalkingThroughOnStart = false;
                walkingThroughIntervalSecs = 0;
                syncDeleteFromDest = false;
                isTimeSchedulesEnabled = false;
                timeSchedules.Clear();
                fileBackupRules.Clear();
            }
            
            // The modal opens last, after every field has been loaded, so it never renders
            // half-filled values.
            showBackupSettingsModal = true;
        }

        /// <summary>
        /// Returns without a message when no backup with a source path is selected. The update
        /// carries the edited fields, while IsEnabled and the destinations are taken from the
        /// selected status because this modal does not edit them.
        /// </summary>
        private async Task SaveBackupSettings()
        {
            try
            {
                if (selectedBackupForSettings?.Backup?.SourcePath == null) return;

                var updatedBackup = new Backup
                {
                    SourcePath = selectedBackupForSettings.Backup.SourcePath,
                    IsEnabled = selectedBackupForSettings.Backup.IsEnabled,
                    FileSystemWatchEnabled = fileSystemWatchEnabled,
                    FileReplaceRule = fileReplaceRule,
                    FileDeleteRule = fileDeleteRule,
                    FileCompletionRule = fileCompletionRule,
                    ForceWalkingThroughOnStart = forceWalkingThroughOnStart,
                    WalkingThroughIntervalSecs = walkingThroughIntervalSecs,
                    IsTimeSchedulesEnabled = isTimeSchedulesEnabled,
                    SyncDeleteFromDest = syncDeleteFromDest
                };

                // Add destinations (preserve existing ones)
                if (selectedBackupForSettings.Backup.Destinations != null)
                {
                    // The existing destinations are sent back as they are; leaving them out would
                    // send an update with an empty destination list.
                    updatedBackup.Destinations.AddRange(selectedBackupForSettings.Backup.Destinations);
                }

                // Add updated time schedules and file rules
                updatedBackup.TimeSchedules.AddRange(timeSchedules);
                updatedBackup.FileBackupRules.AddRange(fileBackupRules);

                // The update is sent before the reload, and the modal is closed only after both
                // succeed.
                await CloudDriveService.BackupUpdateAsync(updatedBackup);
                await LoadBackups();
                CloseModals();
            }
            catch (Exception ex)
            {
                await ShowError($"{Localizer["FailedToSaveBackupSettings"]}: {ex.Message}");
            }
        }

        /// <summary>
        /// Always writes the message to the console first. The toast is shown for 5000 ms, and any
        /// exception from the toast service is swallowed so error reporting cannot throw into the
        /// caller's catch block. It returns a completed task, so awaiting it never actually waits.
        /// </summary>
        private Task ShowError(string message)
        {
            // Enhanced error display with toast and console logging
            Console.WriteLine($"Error: {message}"); // Log to browser console
            
            // Use toast notification for user-visible error
            try 
            {
                ToastService.ShowError(message, 5000); // 5 seconds
            }
            catch 
            {
                // Toast service might not be available in all contexts
                // Silent fallback - error already logged to console
            }
            
            return Task.CompletedTask;
        }
        
        // Helper method to determine rule type
        private string GetFileBackupRuleType(FileBackupRule rule)
        {
            // Checks run in a fixed order, and a rule with no kind set falls back to "extensions",
            // which matches the editor shown for it.
            if (rule.HasExtensions) return "extensions";
            if (rule.HasFileNames) return "filenames";
            if (rule.HasRegex) return "regex";
            if (rule.HasMinSize) return "minsize";
            return "extensions"; // default
        }
        
        /// <summary>
        /// Turns the result of GetFileBackupRuleType into a localized label.
        /// </summary>
        private string GetRuleTypeText(FileBackupRule rule)
        {
            var ruleType = GetFileBackupRuleType(rule);
            return ruleType switch
            {
                "extensions" => Localizer["Extensions"],
                "filenames" => Localizer["FileNames"],
                "regex" => Localizer["Regex"],
                "minsize" => Localizer["MinSize"],
                _ => Localizer["Unknown"]
            };
        }
        
        // Helper method to validate regex patterns
        private bool IsValidRegex(string pattern)
        {
            // Null or empty patterns count as invalid. Otherwise the pattern is tested by matching
            // it against an empty string, which throws for a malformed pattern: "[a-" gives false,
            // while "\.tmp$" gives true.
            if (string.IsNullOrEmpty(pattern)) return false;
            try
            {
                _ = System.Text.RegularExpressions.Regex.IsMatch("", pattern);
                return true;
            }
            catch
            {
                return false;
            }
        }
        
        private void RemoveFileFilter(int index)
        {
            if (index >= 0 && index < fileBackupRules.Count)
            {
                fileBackupRules.RemoveAt(index);
                StateHasChanged();
            }
        }
        
        /// <summary>
        /// Picks the largest binary unit the size reaches and returns the scaled value together
        /// with that unit's byte count. For example, 1,572,864 bytes gives (1.5, 1048576), exactly
        /// 1024 gives (1, 1024), and 512 gives (512, 1).
        /// </summary>
        private (double value, ulong unit) GetSizeValueAndUnit(ulong sizeInBytes)
        {
            // Determine best unit for display
            if (sizeInBytes >= 1024UL * 1024UL * 1024UL) // >= 1GB
                return ((double)sizeInBytes / (1024.0 * 1024.0 * 1024.0), 1024UL * 1024UL * 1024UL);
            else if (sizeInBytes >= 1024UL * 1024UL) // >= 1MB
                return ((double)sizeInBytes / (1024.0 * 1024.0), 1024UL * 1024UL);
            else if (sizeInBytes >= 1024UL) // >= 1KB
                return ((double)sizeInBytes / 1024.0, 1024UL);
            else
                return ((double)sizeInBytes, 1UL);
        }
        
        /// <summary>
        /// Converts back to bytes by multiplying and casting, which drops the fractional part: 1.5
        /// with unit 1048576 gives 1572864, and 0.3 with unit 1024 gives 307.
        /// </summary>
        private void UpdateRuleMinSize(FileBackupRule rule, double value, ulong unit)
        {
            rule.MinSize = (ulong)(value * unit);
            StateHasChanged();
        }
    }
}
