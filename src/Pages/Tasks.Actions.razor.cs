/*
 * Handles the task page's copy and upload actions. Checkbox handlers keep sets of selected task
 * keys, and bulk actions send those keys, or no key list at all, to copyTaskService or
 * uploadTaskService. The copyTasks and uploadTasks snapshots decide which selected keys a pause,
 * resume, retry or cleanup applies to. Remove, cancel, restart and retry clear the selection
 * afterwards, while pause and resume keep it so the same tasks can be toggled back. The filtering
 * helpers match uploads by status, operator type and text, including the pinyin of their paths.
 */
using CloudDriveSrv.Protos;
using Google.Protobuf.Collections;
using Microsoft.AspNetCore.Components;
using TinyPinyin;

namespace CloudDriveModern.Pages;

public partial class Tasks
{
    /// <summary>
    /// Null until a task list has been loaded; every handler that reads these lists checks for null
    /// or treats null as having no matching tasks.
    /// </summary>
    protected List<CloudDriveSrv.Protos.CopyTask>? copyTasks;
    protected List<UploadFileInfo>? uploadTasks;
    protected List<DownloadFileInfo>? downloadTasks;

    #region Event Handlers

    protected void ToggleCopyTaskSelection(string taskKey, bool isSelected)
    {
        if (isSelected)
        {
            selectedCopyTaskKeys.Add(taskKey);
        }
        else
        {
            selectedCopyTaskKeys.Remove(taskKey);
        }
    }

    protected void ToggleSelectAllCopyTasks(ChangeEventArgs e)
    {
        if ((bool)e.Value!)
        {
            if (copyTasks != null)
            {
                // Select-all replaces the set with only the unfinished copy tasks, so with three
                // tasks of which one is finished, two keys end up selected.
                selectedCopyTaskKeys = copyTasks.Where(t => !t.Finished).Select(GetCopyTaskKey).ToHashSet();
            }
        }
        else
        {
            selectedCopyTaskKeys.Clear();
        }
    }

    protected void SelectSingleCopyTask(string key)
    {
        selectedCopyTaskKeys.Clear();
        selectedCopyTaskKeys.Add(key);
    }

    protected async Task RemoveSelectedCopyTasks()
    {
        if (selectedCopyTaskKeys.Any())
        {
            // The set is copied to a list before the await, so the service gets a fixed snapshot
            // that the Clear below cannot change.
            var keysToRemove = selectedCopyTaskKeys.ToList();
            await copyTaskService.RemoveCopyTaskAsync(keysToRemove);
            selectedCopyTaskKeys.Clear();
        }
    }

    protected async Task PauseSelectedCopyTasks()
    {
        if (selectedCopyTaskKeys.Any())
        {
            // Keeps only selected keys whose task is in copyTasks and not yet paused; when
            // copyTasks is null the lookup yields null, which fails the == true test and drops the
            // key.
            var keysToPause= selectedCopyTaskKeys.Where(x => copyTasks?.Any(y=>y.TaskKey == x && !y.Paused) == true).ToList();
            if (keysToPause.Any())
                await copyTaskService.PauseCopyTaskAsync(keysToPause);
        }
    }

    protected async Task ResumeSelectedCopyTasks()
    {
        if (selectedCopyTaskKeys.Any())
        {
            // Mirror of the pause filter: only selected keys whose task is currently paused are
            // sent, and nothing is called if none qualify.
            var keysToResume = selectedCopyTaskKeys.Where(x => copyTasks?.Any(y=>y.TaskKey == x && y.Paused) == true).ToList();
            if (keysToResume.Any())
                await copyTaskService.ResumeCopyTaskAsync(keysToResume);
        }
    }

    protected async Task RestartSelectedCopyTasks()
    {
        if (selectedCopyTaskKeys.Any())
        {
            // Sends every selected key to CancelCopyTaskAsync without filtering by state, then
            // clears the selection.
            var keysToCancel = selectedCopyTaskKeys.ToList();
            await copyTaskService.CancelCopyTaskAsync(keysToCancel);
            selectedCopyTaskKeys.Clear();
        }
    }

    protected async Task RemoveAllCopyTasks()
    {
        // Passes null instead of a key list, which is what sets this apart from
        // RemoveSelectedCopyTasks.
        await copyTaskService.RemoveCopyTaskAsync(null);
        selectedCopyTaskKeys.Clear();
    }

    protected async Task PauseAllCopyTasks()
    {
        await copyTaskService.PauseCopyTaskAsync(null);
    }

    protected async Task ResumeAllCopyTasks()
    {
        await copyTaskService.ResumeCopyTaskAsync(null);
    }

    protected async Task RemoveCompletedCopyTasks()
    {
        if (copyTasks != null)
        {
            // Collects the keys of finished tasks only; the service is not called when there are
            // none.
            var finishedTasks = copyTasks.Where(t => t.Finished).Select(GetCopyTaskKey).ToList();
            if (finishedTasks.Any())
            {
                await copyTaskService.RemoveCopyTaskAsync(finishedTasks);
            }
        }
    }

    protected void ToggleUploadTaskSelection(string taskKey, bool isSelected)
    {
        if (isSelected)
        {
            selectedUploadTasks.Add(taskKey);
        }
        else
        {
            selectedUploadTasks.Remove(taskKey);
        }
    }

    protected void ToggleSelectAllUploadTasks(ChangeEventArgs e)
    {
        if ((bool)e.Value!)
        {
            if (uploadTasks != null)
            {
                // Unlike the copy select-all, every upload task is selected whatever its status.
                selectedUploadTasks = uploadTasks.Select(t => t.Key).ToHashSet();
            }
        }
        else
        {
            selectedUploadTasks.Clear();
        }
    }

    protected void SelectSingleUploadTask(string key)
    {
        selectedUploadTasks.Clear();
        selectedUploadTasks.Add(key);
    }

    protected async Task CancelSelectedUploadFiles()
    {
        if (selectedUploadTasks.Any())
        {
            await uploadTaskService.CancelUploadFilesAsync(selectedUploadTasks.ToList());
            selectedUploadTasks.Clear();
        }
    }

    protected async Task PauseSelectedUploadFiles()
    {
        if (selectedUploadTasks.Any())
        {

            // The selection is left in place after pausing, so the same tasks can be resumed
            // straight away.
            await uploadTaskService.PauseUploadFilesAsync(selectedUploadTasks.ToList());

        }
    }

    protected async Task ResumeSelectedUploadFiles()
    {
        if (selectedUploadTasks.Any())
        {

            await uploadTaskService.ResumeUploadFilesAsync(selectedUploadTasks.ToList());

        }
    }

    protected async Task CancelAllUploadFiles()
    {
        // Uses the service overload with no key list, and clears the selection because the
        // cancelled tasks no longer need to stay selected.
        await uploadTaskService.CancelUploadFilesAsync();
        selectedUploadTasks.Clear();
    }

    protected async Task PauseAllUploadFiles()
    {
        await uploadTaskService.PauseUploadFilesAsync();
    }

    protected async Task ResumeAllUploadFiles()
    {
        await uploadTaskService.ResumeUploadFilesAsync();
    }

    protected async Task RemoveSelectedUploadTasks()
    {
        if (selectedUploadTasks.Any())
        {
            var keysToRemove = new List<string>(selectedUploadTasks);
            await uploadTaskService.RemoveUploadTasksAsync(keysToRemove);
            selectedUploadTasks.Clear();
        }
    }

    protected async Task RetrySelectedUploadFiles()
    {
        if (selectedUploadTasks.Any() && uploadTasks != null)
        {
            // Filter to only retry tasks that are not already:
            // - Finished (completed successfully)
            // - Transfer (currently transferring)
            // - WaitforPreprocessing (pending)
            // - Preprocessing (currently preprocessing)
            // This ensures only failed/cancelled tasks are retried
            var tasksToRetry = selectedUploadTasks
                .Select(key => uploadTasks.FirstOrDefault(t => t.Key == key))
                .Where(task => task != null &&
                              GetTaskStatusEnum(task) != UploadFileInfo.Types.Status.Finished &&
                              GetTaskStatusEnum(task) != UploadFileInfo.Types.Status.Transfer &&
                              GetTaskStatusEnum(task) != UploadFileInfo.Types.Status.WaitforPreprocessing &&
                              GetTaskStatusEnum(task) != UploadFileInfo.Types.Status.Preprocessing)
                .Select(task => task?.Key)
                .Where(key => !string.IsNullOrEmpty(key))
                .Cast<string>()
                .ToList();

            // Selected keys with no matching task in uploadTasks are dropped too; if nothing is
            // eligible, no call is made and the selection stays as it was.
            if (tasksToRetry.Any())
            {
                await uploadTaskService.RetryUploadFilesAsync(tasksToRetry);
                selectedUploadTasks.Clear();
            }
        }
    }

    protected async Task RemoveCompletedUploadFiles()
    {
        if (uploadTasks != null)
        {
            // Finished and Skipped uploads both count as done, so both are removed.
            var keysToRemove = uploadTasks.Where(t =>
                GetTaskStatusEnum(t) == UploadFileInfo.Types.Status.Finished ||
                GetTaskStatusEnum(t) == UploadFileInfo.Types.Status.Skipped)
                .Select(t => t.Key).ToList();

            if (keysToRemove.Any())
            {
                await uploadTaskService.RemoveUploadTasksAsync(keysToRemove);
            }
        }
    }

    #endregion

    #region Upload Filtering Helper Methods

    private bool MatchesUploadStatusFilter(UploadFileInfo task)
    {
        // An empty status set means no status filter is active, so every task passes; with one
        // status chosen, only tasks whose filter key equals it pass.
        return selectedUploadStatuses.Count == 0 || selectedUploadStatuses.Contains(GetUploadStatusFilterKey(task));
    }

    private bool MatchesUploadOperatorFilter(UploadFileInfo task)
    {
        // Same rule as the status filter: no operator type chosen means every task passes.
        return selectedUploadOperatorTypes.Count == 0 || selectedUploadOperatorTypes.Contains(GetUploadOperatorFilterKey(task));
    }

    /// <summary>
    /// Matching is a case-insensitive substring test against the destination file name, the full
    /// destination and source paths, and the pinyin of both paths; for example, the filter "Doc"
    /// becomes "doc" and matches a source path of "/Docs/a.txt".
    /// </summary>
    private List<UploadFileInfo> ApplyUploadTextFilter(List<UploadFileInfo> tasks)
    {
        if (string.IsNullOrWhiteSpace(uploadFilter))
        {
            return tasks;
        }

        var filter = uploadFilter.ToLowerInvariant();
        return tasks.Where(t => string.IsNullOrWhiteSpace(filter)
                                || GetFileName(t.DestPath).ToLowerInvariant().Contains(filter)
                                || GetPinyinSearchTarget(t.DestPath).Contains(filter)
                                || t.DestPath.ToLowerInvariant().Contains(filter)
                                || t.SourcePath.ToLowerInvariant().Contains(filter)
                                || GetPinyinSearchTarget(t.SourcePath).Contains(filter)).ToList();
    }

    /// <summary>
    /// A null or blank path yields an empty string, which cannot contain the non-blank filter, so
    /// such a path never matches.
    /// </summary>
    private static string GetPinyinSearchTarget(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // An empty separator joins the syllables together and the result is lowercased, so a
        // pinyin run typed without spaces can match the lowered filter.
        return PinyinHelper.GetPinyin(value, string.Empty).ToLowerInvariant();
    }

    #endregion
}
