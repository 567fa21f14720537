/*
 * Backs the Backups page with display helpers and state changes: it turns sizes, dates, backup and
 * watcher statuses, and rule enums into text, CSS classes and Font Awesome icon names, and it
 * edits the page's form state (schedules, weekday lists, filter rules, path pickers, modals),
 * calling StateHasChanged to re-render. Server work goes through CloudDriveService (remove a
 * backup, fetch live status); on success LoadBackups reloads the list, and failures go to
 * ShowError with a localized prefix. Status panels share three collections keyed by source path:
 * which panels are open, cached live statuses, and refreshes in flight. Mobile tab behaviour is
 * chosen through JS interop from the viewport width.
 */
using CloudDriveModern.Services;
using CloudDriveSrv.Protos;
using Google.Protobuf;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Microsoft.Extensions.Localization;
using CloudDriveModern.Resources;

namespace CloudDriveModern.Pages
{
    public partial class Backups : ComponentBase, IDisposable
    {
        /// <summary>
        /// Picks the largest 1024-based unit the size reaches and shows one decimal, e.g. 1,572,864
        /// is at least 1024*1024, so it prints 1572864/1048576 = "1.5 MB"; 1,073,741,824 and above
        /// print in GB.
        /// </summary>
        private string FormatFileSize(ulong sizeInBytes)
        {
            if (sizeInBytes >= 1024 * 1024 * 1024)
                return $"{sizeInBytes / (1024.0 * 1024 * 1024):F1} GB";
            if (sizeInBytes >= 1024 * 1024)
                return $"{sizeInBytes / (1024.0 * 1024):F1} MB";
            if (sizeInBytes >= 1024)
                return $"{sizeInBytes / 1024.0:F1} KB";
            // Below 1024 no division happens, so 1023 prints as the whole number followed by the
            // localized word for bytes.
            return $"{sizeInBytes} {Localizer["Bytes"]}";
        }
        
    private void SetActiveTab(string tab)
    {
        activeTab = tab;
        StateHasChanged();
        
    }

    /// <summary>
    /// On viewports up to 768 px wide the tab bar works as a dropdown: tapping the active tab opens
    /// or closes it through the 'expanded' class, and tapping another tab switches to it and closes
    /// the list. On wider screens a click only switches tabs.
    /// </summary>
    private async Task HandleTabClick(string tab)
    {
        // The width test runs in the browser through eval, so every click costs a JS round trip
        // before the tab changes.
        var isMobile = await JSRuntime.InvokeAsync<bool>("eval", "window.innerWidth <= 768");
        if (isMobile)
        {
            var element = await JSRuntime.InvokeAsync<IJSObjectReference>("document.getElementById", "tabNavigation");
            if (tab == activeTab)
            {
                
                await JSRuntime.InvokeVoidAsync("eval", "document.getElementById('tabNavigation').classList.toggle('expanded')");
            }
            else
            {
                SetActiveTab(tab);
                await JSRuntime.InvokeVoidAsync("eval", "document.getElementById('tabNavigation').classList.remove('expanded')");
            }
        }
        else
        {
            SetActiveTab(tab);
        }
    }

    /// <summary>
    /// Closes the inline rule-type dropdown first and re-renders, then collapses the mobile tab
    /// list; the optional chaining in the script keeps the browser from throwing when the
    /// navigation element is absent.
    /// </summary>
    private async Task CloseTabDropdownOnMobile()
    {
        // Close any open inline dropdowns first
        if (showRuleTypeDropdown)
        {
            showRuleTypeDropdown = false;
            StateHasChanged();
        }
        
        await JSRuntime.InvokeVoidAsync("eval", "document.getElementById('tabNavigation')?.classList.remove('expanded')");
    }

    private void AddSchedule()
    {
        // A new schedule starts enabled at 00:00:00 with all seven day codes 0 to 6 (Sunday to
        // Saturday, as in GetDayOfWeekText), so it runs every day until days are unticked.
        timeSchedules.Add(new TimeSchedule
        {
            IsEnabled = true,
            Hour = 0,
            Minute = 0,
            Second = 0,
            DaysOfWeek = new DaysOfWeek()
        });
        // Add all days by default
        timeSchedules.Last().DaysOfWeek.DaysOfWeek_.AddRange(new uint[] { 0, 1, 2, 3, 4, 5, 6 });
        StateHasChanged();
    }

    private void RemoveSchedule(int index)
    {
        // An out-of-range index is ignored and nothing is re-rendered.
        if (index >= 0 && index < timeSchedules.Count)
        {
            timeSchedules.RemoveAt(index);
            StateHasChanged();
        }
    }

    private void ToggleDayOfWeek(TimeSchedule schedule, int day)
    {
        // A null DaysOfWeek or null list makes the check false, so the else branch runs, creates
        // the container if needed and adds the day.
        if (schedule.DaysOfWeek?.DaysOfWeek_?.Contains((uint)day) == true)
        {
            schedule.DaysOfWeek.DaysOfWeek_.Remove((uint)day);
        }
        else
        {
            if (schedule.DaysOfWeek == null)
                schedule.DaysOfWeek = new DaysOfWeek();
            schedule.DaysOfWeek.DaysOfWeek_.Add((uint)day);
        }
        StateHasChanged();
    }

    private string GetDayOfWeekText(int day)
    {
        // Day codes follow the 0 = Sunday order used by AddSchedule and GetDaysOfWeek; any other
        // value yields an empty label.
        return day switch
        {
            0 => Localizer["Sunday"],
            1 => Localizer["Monday"],
            2 => Localizer["Tuesday"],
            3 => Localizer["Wednesday"],
            4 => Localizer["Thursday"],
            5 => Localizer["Friday"],
            6 => Localizer["Saturday"],
            _ => ""
        };
    }

    private string GetBackupStatusClass(BackupStatus.Types.Status status)
    {
        // Finished and Scanned share the "completed" class; Idle and any unlisted status get no
        // class.
        return status switch
        {
            BackupStatus.Types.Status.WalkingThrough => "running",
            BackupStatus.Types.Status.Finished => "completed",
            BackupStatus.Types.Status.Scanned => "completed",
            BackupStatus.Types.Status.Error => "failed",
            BackupStatus.Types.Status.Disabled => "disabled",
            _ => ""
        };
    }

    private string GetBackupIcon(BackupStatus.Types.Status status)
    {
        // Idle has its own clock icon here, unlike the CSS class mapping; unlisted statuses show a
        // question-mark icon.
        return status switch
        {
            BackupStatus.Types.Status.Idle => "fa-clock",
            BackupStatus.Types.Status.WalkingThrough => "fa-spinner fa-spin",
            BackupStatus.Types.Status.Finished => "fa-check-circle",
            BackupStatus.Types.Status.Scanned => "fa-check-circle",
            BackupStatus.Types.Status.Error => "fa-exclamation-circle",
            BackupStatus.Types.Status.Disabled => "fa-pause-circle",
            _ => "fa-question-circle"
        };
    }

    private string GetWatcherStatusClass(BackupStatus.Types.FileWatchStatus status)
    {
        // Values not listed, including the enum's default if it has no case here, map to
        // "unknown".
        return status switch
        {
            BackupStatus.Types.FileWatchStatus.Watching => "active",
            BackupStatus.Types.FileWatchStatus.WatcherIdle => "idle",
            BackupStatus.Types.FileWatchStatus.WatcherError => "error",
            BackupStatus.Types.FileWatchStatus.WatcherDisabled => "disabled",
            _ => "unknown"
        };
    }

    private string GetFileReplaceRuleText(FileReplaceRule rule)
    {
        // Full-length localized rule labels; the Short variants below map the same enum values to
        // shorter resource keys, and each falls back to the "Unknown" resource.
        return rule switch
        {
            FileReplaceRule.Skip => Localizer["ReplaceRuleSkip"],
            FileReplaceRule.Overwrite => Localizer["ReplaceRuleOverwrite"],
            FileReplaceRule.KeepHistoryVersion => Localizer["ReplaceRuleKeepHistoryVersion"],
            _ => Localizer["Unknown"]
        };
    }

    private string GetFileDeleteRuleText(FileDeleteRule rule)
    {
        return rule switch
        {
            FileDeleteRule.Keep => Localizer["DeleteRuleKeep"],
            FileDeleteRule.Delete => Localizer["DeleteRuleDelete"],
            FileDeleteRule.Recycle => Localizer["DeleteRuleRecycle"],
            FileDeleteRule.MoveToVersionHistory => Localizer["DeleteRuleMoveToHistoryFolder"],
            _ => Localizer["Unknown"]
        };
    }

    private string GetFileCompletionRuleText(FileCompletionRule rule)
    {
        return rule switch
        {
            FileCompletionRule.None => Localizer["CompletionRuleNone"],
            FileCompletionRule.DeleteSource => Localizer["CompletionRuleDeleteSource"],
            FileCompletionRule.DeleteSourceAndEmptyFolder => Localizer["CompletionRuleDeleteSourceAndEmptyFolder"],
            _ => Localizer["Unknown"]
        };
    }

    private string GetFileReplaceRuleShortText(FileReplaceRule rule)
    {
        return rule switch
        {
            FileReplaceRule.Skip => Localizer["SkipShort"],
            FileReplaceRule.Overwrite => Localizer["OverwriteShort"],
            FileReplaceRule.KeepHistoryVersion => Localizer["KeepHistoryShort"],
            _ => Localizer["Unknown"]
        };
    }

    private string GetFileDeleteRuleShortText(FileDeleteRule rule)
    {
        return rule switch
        {
            FileDeleteRule.Keep => Localizer["KeepShort"],
            FileDeleteRule.Delete => Localizer["DeleteShort"],
            FileDeleteRule.Recycle => Localizer["RecycleShort"],
            FileDeleteRule.MoveToVersionHistory => Localizer["MoveToHistoryShort"],
            _ => Localizer["Unknown"]
        };
    }

    private string GetFileCompletionRuleShortText(FileCompletionRule rule)
    {
        return rule switch
        {
            FileCompletionRule.None => Localizer["NoneShort"],
            FileCompletionRule.DeleteSource => Localizer["DeleteSourceShort"],
            FileCompletionRule.DeleteSourceAndEmptyFolder => Localizer["DeleteSourceAndFolderShort"],
            _ => Localizer["Unknown"]
        };
    }

    /// <summary>
    /// Only values marked Utc are converted to local time; Local or Unspecified values are printed
    /// unchanged, in 24-hour form such as "2024-01-31 13:05:09".
    /// </summary>
    private string FormatDateTime(DateTime dateTime)
    {
        // Proto timestamps are always in UTC, convert to local time for display
        var localTime = dateTime.Kind == DateTimeKind.Utc ? dateTime.ToLocalTime() : dateTime;
        return localTime.ToString("yyyy-MM-dd HH:mm:ss");
    }

    private async Task ConfirmRemoveBackup(BackupStatus backupStatus)
    {
        try
        {
            // A backup without a Backup entry sends an empty source path instead of failing
            // locally; the list reloads only if the removal call succeeds.
            await CloudDriveService.BackupRemoveAsync(new StringValue { Value = backupStatus.Backup?.SourcePath ?? "" });
            await LoadBackups();
        }
        catch (Exception ex)
        {
            await ShowError($"{Localizer["FailedToRemoveBackup"]}: {ex.Message}");
        }
    }

    private void ShowRemoveBackupConfirmation(BackupStatus backupStatus)
    {
        // Storing the target before opening the modal lets ExecuteRemoveBackup know which backup
        // the user confirmed.
        selectedBackupForRemoval = backupStatus;
        showRemoveBackupConfirmModal = true;
        StateHasChanged();
    }

    private void CloseRemoveBackupConfirmation()
    {
        showRemoveBackupConfirmModal = false;
        selectedBackupForRemoval = null;
        StateHasChanged();
    }

    private async Task ExecuteRemoveBackup()
    {
        // Without a source path there is nothing to remove, so the modal is simply closed.
        if (selectedBackupForRemoval?.Backup?.SourcePath == null)
        {
            CloseRemoveBackupConfirmation();
            return;
        }

        try
        {
            await CloudDriveService.BackupRemoveAsync(new StringValue { Value = selectedBackupForRemoval.Backup.SourcePath });
            // The modal closes before the reload, so it is dismissed even while LoadBackups is
            // still running.
            CloseRemoveBackupConfirmation();
            await LoadBackups();
        }
        catch (Exception ex)
        {
            // On failure the error is shown first and the modal is closed afterwards, clearing the
            // stored target either way.
            await ShowError($"{Localizer["FailedToRemoveBackup"]}: {ex.Message}");
            CloseRemoveBackupConfirmation();
        }
    }

    // Helper methods for DaysOfWeek management
    private bool HasDaysOfWeekEnabled(TimeSchedule schedule)
    {
        // An empty list counts as "no days", the same as a missing DaysOfWeek.
        return schedule.DaysOfWeek?.DaysOfWeek_?.Any() == true;
    }

    private void ToggleDaysOfWeekEnabled(TimeSchedule schedule)
    {
        // When days are set, the whole DaysOfWeek is dropped; otherwise (null or an empty list) it
        // is rebuilt with all seven days 0 to 6.
        if (HasDaysOfWeekEnabled(schedule))
        {
            // Remove DaysOfWeek to run daily
            schedule.DaysOfWeek = null;
        }
        else
        {
            // Add all days by default
            if (schedule.DaysOfWeek == null)
                schedule.DaysOfWeek = new DaysOfWeek();
            schedule.DaysOfWeek.DaysOfWeek_.Clear();
            for (uint i = 0; i <= 6; i++)
            {
                schedule.DaysOfWeek.DaysOfWeek_.Add(i);
            }
        }
        StateHasChanged();
    }

    private int[] GetDaysOfWeek()
    {
        // Order and codes match GetDayOfWeekText, so the view can render one toggle per element.
        return new[] { 0, 1, 2, 3, 4, 5, 6 }; // Sunday through Saturday
    }

    private bool IsDaySelected(TimeSchedule schedule, int day)
    {
        return schedule.DaysOfWeek?.DaysOfWeek_?.Contains((uint)day) == true;
    }

    /// <summary>
    /// Unlike ToggleDayOfWeek, this creates the container up front; removing the last selected day
    /// leaves an empty list, which HasDaysOfWeekEnabled then reports as off.
    /// </summary>
    private void ToggleDay(TimeSchedule schedule, int day)
    {
        if (schedule.DaysOfWeek == null)
            schedule.DaysOfWeek = new DaysOfWeek();
            
        if (schedule.DaysOfWeek.DaysOfWeek_.Contains((uint)day))
        {
            schedule.DaysOfWeek.DaysOfWeek_.Remove((uint)day);
        }
        else
        {
            schedule.DaysOfWeek.DaysOfWeek_.Add((uint)day);
        }
        StateHasChanged();
    }

    // Rule filter management methods
    private void ShowRuleTypeDropdown()
    {
        // Clearing newFilterType keeps a previous choice from being applied when the dropdown
        // reopens.
        showRuleTypeDropdown = true;
        newFilterType = "";
        StateHasChanged();
    }

    private void CancelRuleTypeSelection()
    {
        showRuleTypeDropdown = false;
        newFilterType = "";
        StateHasChanged();
    }

    private void OnRuleTypeSelected(string selectedType)
    {
        // An empty selection keeps the dropdown open and adds nothing; a real type adds a rule at
        // once and closes it.
        if (!string.IsNullOrEmpty(selectedType))
        {
            newFilterType = selectedType;
            AddFileFilter();
            showRuleTypeDropdown = false;
        }
        StateHasChanged();
    }

    /// <summary>
    /// Builds an enabled blacklist rule that applies to files only, not folders, and sets exactly
    /// one match criterion for the chosen type.
    /// </summary>
    private void AddFileFilter()
    {
        if (string.IsNullOrEmpty(newFilterType))
            return;

        var newRule = new FileBackupRule
        {
            IsEnabled = true,
            IsBlackList = true,
            ApplyToFolder = false,
            ApplyToFile = true
        };

        // Each case assigns its own field and clears the other three, so the rule carries exactly
        // one criterion; e.g. "minsize" gives MinSize = 0 with extensions, names and regex
        // cleared. A type not listed adds a rule with no criterion set.
        switch (newFilterType)
        {
            case "extensions":
                newRule.Extensions = "";
                newRule.ClearFileNames();
                newRule.ClearRegex();
                newRule.ClearMinSize();
                break;
            case "filenames":
                newRule.FileNames = "";
                newRule.ClearExtensions();
                newRule.ClearRegex();
                newRule.ClearMinSize();
                break;
            case "regex":
                newRule.Regex = "";
                newRule.ClearExtensions();
                newRule.ClearFileNames();
                newRule.ClearMinSize();
                break;
            case "minsize":
                newRule.MinSize = 0;
                newRule.ClearExtensions();
                newRule.ClearFileNames();
                newRule.ClearRegex();
                break;
        }

        fileBackupRules.Add(newRule);
        // The pending type is reset so the next AddFileFilter call does nothing until a new type
        // is picked.
        newFilterType = ""; // Reset dropdown selection
        StateHasChanged();
    }

    private void InitializeFileSizeInputs()
    {
        // Initialize file size inputs for existing rules
        fileSizeValue = 0;
        // Puts the size inputs back to a value of 0 and a unit of 1.
        fileSizeUnit = 1;
    }

    // Path selector methods

    private void ShowSourcePathSelector()
    {
        showSourcePathSelector = true;
        StateHasChanged();
    }

    private void ShowDestinationPathSelector()
    {
        showDestinationPathSelector = true;
        StateHasChanged();
    }


    /// <summary>
    /// Returns a completed Task so it fits a Task-returning callback, though all of its work is
    /// synchronous.
    /// </summary>
    private Task OnSourcePathSelected(string selectedPath)
    {
        newBackupSourcePath = selectedPath;
        showSourcePathSelector = false;
        StateHasChanged();
        return Task.CompletedTask;
    }

    private void OnDestinationPathSelected(string selectedPath)
    {
        // selectedDestinationIndex selects the target: 0 to Count-1 fills that wizard destination
        // row, -2 with a chosen backup updates that backup's destination through
        // SetDestinationPath, and anything else, including -1, sets newBackupDestinationPath. E.g.
        // index 1 with three wizard rows writes to wizardDestinations[1].
        if (selectedDestinationIndex >= 0 && selectedDestinationIndex < wizardDestinations.Count)
        {
            // Wizard destination path selector for new backup
            wizardDestinations[selectedDestinationIndex].Path = selectedPath;
        }
        else if (selectedDestinationIndex == -2 && selectedBackupForDestination?.Backup?.SourcePath != null)
        {
            // Modal destination path selector for existing backup
            SetDestinationPath(selectedBackupForDestination.Backup.SourcePath, selectedPath);
        }
        else
        {
            // Default wizard destination path (fallback)
            newBackupDestinationPath = selectedPath;
        }
        
        showDestinationPathSelector = false;
        // Resetting to -1 means a later selection with no index set falls to the default wizard
        // path.
        selectedDestinationIndex = -1;
        StateHasChanged();
    }

    /// <summary>
    /// Returns the page to its base state: every modal and picker is hidden, the tab returns to
    /// "backup", the wizard returns to step 1, and inline destination edits and pending selections
    /// are discarded.
    /// </summary>
    private void CloseModals()
    {
        showAddBackupModal = false;
        showBackupSettingsModal = false;
        showRemoveBackupConfirmModal = false;
        showAddBackupWizard = false;
        showSourcePathSelector = false;
        showDestinationPathSelector = false;
        selectedBackupId = "";
        selectedBackupForRemoval = null;
        activeTab = "backup";
        newFilterType = "";
        showRuleTypeDropdown = false;
        addingDestinationSources.Clear();
        inlineDestinationPaths.Clear();
        inlineDestinationAutoCreate.Clear();
        wizardCurrentStep = 1;
        StateHasChanged();
    }
    
    private bool IsDeleteRuleDisabled()
    {
        // Any completion rule other than None disables the delete-rule choice in the wizard;
        // IsDeleteRuleDisabledInEdit applies the same rule to the settings form's field.
        return wizardFileCompletionRule != FileCompletionRule.None;
    }
    
    private bool IsDeleteRuleDisabledInEdit()
    {
        return fileCompletionRule != FileCompletionRule.None;
    }
    
    /// <summary>
    /// Destinations with a path are updated on the server through ToggleDestinationStatus; a
    /// destination without a path only has its local flag changed. The list is reloaded in both
    /// cases, and any failure shows a localized error.
    /// </summary>
    private async Task ToggleDestinationEnabled(string sourcePath, BackupDestination destination, bool isEnabled)
    {
        try
        {
            // Update the destination enabled status
            if (!string.IsNullOrEmpty(destination.DestinationPath))
            {
                // Update existing destination
                await ToggleDestinationStatus(sourcePath, destination, isEnabled);
            }
            else
            {
                // For new destinations, just update the UI state
                destination.IsEnabled = isEnabled;
            }
            
            // Reload backups to reflect changes
            await LoadBackups();
        }
        catch (Exception ex)
        {
            await ShowError($"{Localizer["FailedToUpdateDestination"]}: {ex.Message}");
        }
    }

    private bool IsBackupStatusExpanded(string sourcePath)
    {
        // The show-all flag overrides the per-path set, so every panel reads as open while it is
        // on.
        return showAllStatusPanels || expandedStatusPanels.Contains(sourcePath);
    }

    private void ToggleBackupStatusPanel(string sourcePath)
    {
        if (expandedStatusPanels.Contains(sourcePath))
        {
            // Closing a panel also drops its cached live status, so reopening it shows no live
            // status until one is fetched again.
            expandedStatusPanels.Remove(sourcePath);
            expandedBackupStatuses.Remove(sourcePath);
        }
        else
        {
            expandedStatusPanels.Add(sourcePath);
        }
        StateHasChanged();
    }

    private async Task ToggleAllBackupStatusPanels()
    {
        // Turning show-all on clears both collections and then refills them for every backup with
        // a source path.
        showAllStatusPanels = !showAllStatusPanels;
        
        if (showAllStatusPanels)
        {
            // Expand all panels and load live status
            expandedStatusPanels.Clear();
            expandedBackupStatuses.Clear();
            foreach (var backup in backupList.Backups)
            {
                if (backup.Backup?.SourcePath != null)
                {
                    expandedStatusPanels.Add(backup.Backup.SourcePath);
                    
                    // Load live status for each backup
                    try
                    {
                        // Statuses are fetched one after another and the page re-renders only at
                        // the end, so the panels appear after the last request returns.
                        var liveStatus = await CloudDriveService.BackupGetStatusAsync(new StringValue { Value = backup.Backup.SourcePath });
                        expandedBackupStatuses[backup.Backup.SourcePath] = liveStatus;
                    }
                    catch
                    {
                        // If we can't get live status, use the cached one
                        expandedBackupStatuses[backup.Backup.SourcePath] = backup;
                    }
                }
            }
        }
        else
        {
            // Collapse all panels and clear expanded statuses
            expandedStatusPanels.Clear();
            expandedBackupStatuses.Clear();
        }
        
        StateHasChanged();
    }

    private bool IsRefreshingStatus(string sourcePath)
    {
        return refreshingStatuses.Contains(sourcePath);
    }

    /// <summary>
    /// Returns null when no live status has been cached for the path.
    /// </summary>
    private BackupStatus? GetExpandedBackupStatus(string sourcePath)
    {
        return expandedBackupStatuses.GetValueOrDefault(sourcePath);
    }

    private async Task RefreshBackupStatus(string sourcePath)
    {
        try
        {
            // Marking the path and re-rendering before the request lets the view show a refresh
            // indicator for that panel.
            refreshingStatuses.Add(sourcePath);
            StateHasChanged();
            
            var liveStatus = await CloudDriveService.BackupGetStatusAsync(new StringValue { Value = sourcePath });
            expandedBackupStatuses[sourcePath] = liveStatus;
        }
        catch (Exception ex)
        {
            // On failure the previously cached status, if any, stays in place.
            await ShowError($"{Localizer["FailedToRefreshBackupStatus"]}: {ex.Message}");
        }
        finally
        {
            // Runs on success and failure alike, so the indicator never stays on.
            refreshingStatuses.Remove(sourcePath);
            StateHasChanged();
        }
    }

    private string GetWatcherIcon(BackupStatus.Types.FileWatchStatus status)
    {
        // The default arm covers WatcherIdle and any other unlisted value.
        return status switch
        {
            BackupStatus.Types.FileWatchStatus.Watching => "fa-eye",
            BackupStatus.Types.FileWatchStatus.WatcherError => "fa-exclamation-triangle", 
            BackupStatus.Types.FileWatchStatus.WatcherDisabled => "fa-eye-slash",
            _ => "fa-pause" // WatcherIdle
        };
    }

    /// <summary>
    /// Contains no await, so it completes synchronously. Unlike IsFeatureEnabled, a role that is
    /// found but has no value counts as disabled here, and any exception counts as enabled. E.g.
    /// Value 0 gives false in both; a role with no value gives false here and true there.
    /// </summary>
    private async Task<bool> IsFeatureEnabledAsync(string roleName)
    {
        try
        {
            var accountStatus = AccountStatusService.GetCachedAccountStatus();
            var role = accountStatus?.AccountRoles?.FirstOrDefault(r => r.RoleName == roleName);
            // If role not found, default to enabled (allow access)
            // If role found, check if value > 0
            return role == null || (role.HasValue && role.Value > 0);
        }
        catch
        {
            return true; // Default to enabled on error
        }
    }

    /// <summary>
    /// A missing role or a role with no value counts as enabled; only an explicit value of 0 or
    /// less disables the feature. Exceptions are not caught here.
    /// </summary>
    private bool IsFeatureEnabled(string roleName)
    {
        var accountStatus = AccountStatusService.GetCachedAccountStatus();
        var role = accountStatus?.AccountRoles?.FirstOrDefault(r => r.RoleName == roleName);
        // If role not found, default to enabled (allow access)
        // If role found with a value, check if value > 0
        return role == null || !role.HasValue || role.Value > 0;
    }

    private async Task CopySourcePathToClipboard(string sourcePath)
    {
        // Empty paths are ignored without a toast.
        if (string.IsNullOrEmpty(sourcePath))
            return;
            
        try
        {
            // Calls a page-level JS function named copyToClipboard; any interop failure is logged
            // to the console and reported through an error toast.
            await JSRuntime.InvokeVoidAsync("copyToClipboard", sourcePath);
            ToastService.ShowSuccess(Localizer["SourcePathCopiedToClipboard"], 5000);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] Failed to copy source path to clipboard: {ex.Message}");
            ToastService.ShowError(Localizer["FailedToCopyToClipboard"], 5000);
        }
    }


    /// <summary>
    /// Blazor sets the [Inject] properties before the component's lifecycle methods run; the null!
    /// initializers only silence nullable warnings.
    /// </summary>
    [Inject]
    private ToastService ToastService { get; set; } = null!;

    [Inject]
    private GlobalErrorService GlobalErrorService { get; set; } = null!;

    [Inject]
    private AccountStatusService AccountStatusService { get; set; } = null!;
    
    [Inject]
    private IJSRuntime JSRuntime { get; set; } = null!;
    
    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    [Inject]
    private IStringLocalizer<SharedResources> Localizer { get; set; } = null!;

    [Inject]
    private CloudDriveService CloudDriveService { get; set; } = null!;


    // Wizard state
    private int wizardCurrentStep = 1;
    /// <summary>
    /// Source path chosen in the add-backup wizard, filled by OnSourcePathSelected.
    /// </summary>
    private string newBackupSourcePath = "";
    private string newBackupDestinationPath = "";
    private string newDestinationPath = "";
    private bool newDestinationAutoCreate = true;
    private List<WizardDestination> wizardDestinations = new();
    /// <summary>
    /// Routes the next destination pick: -1 means none pending, -2 means the existing-backup modal,
    /// and 0 or more is an index into wizardDestinations.
    /// </summary>
    private int selectedDestinationIndex = -1;
    private Dictionary<string, string> inlineDestinationPaths = new();
    private Dictionary<string, bool> inlineDestinationAutoCreate = new();
    private HashSet<string> addingDestinationSources = new();
    private bool wizardFileSystemWatchEnabled = true;
    private FileDeleteRule wizardFileDeleteRule = FileDeleteRule.Keep;
    private List<TimeSchedule> wizardTimeSchedules = new();
    private List<FileBackupRule> wizardFileBackupRules = new();

    /// <summary>
    /// Starts true, so the page begins in its loading state.
    /// </summary>
    private bool isLoading = true;
    private string activeTab = "backup";
    
    // Modal form properties
    private FileDeleteRule fileDeleteRule = FileDeleteRule.Keep;
    /// <summary>
    /// Schedules and filter rules being edited in the settings form; AddSchedule, RemoveSchedule
    /// and AddFileFilter change these lists in place.
    /// </summary>
    private List<TimeSchedule> timeSchedules = new();
    private List<FileBackupRule> fileBackupRules = new();
    /// <summary>
    /// Pending filter type from the rule-type dropdown, one of "extensions", "filenames", "regex"
    /// or "minsize", or empty when none is pending.
    /// </summary>
    private string newFilterType = "";
    private ulong fileSizeUnit = 1;
    
    // Selected backup ID for operations
    private string selectedBackupId = "";
    
    // Multiple status panels tracking
    private HashSet<string> expandedStatusPanels = new();
    
    // Live expanded backup statuses
    private Dictionary<string, BackupStatus> expandedBackupStatuses = new();
    /// <summary>
    /// Source paths with a status refresh in flight; entries are removed in a finally block.
    /// </summary>
    private HashSet<string> refreshingStatuses = new();

    }
}
