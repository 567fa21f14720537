/*
 * Lists the uploads tracked by RemoteUploadService and lets the user add files to TargetPath. It
 * copies the service's items on start and again on every UploadsChanged event, then re-renders
 * through InvokeAsync. Adding files checks once whether the browser supports the File System
 * Access API. If it does, a JS picker runs and its selections are enqueued. Otherwise, or when the
 * picker yields no files or fails, the component clicks its own hidden file input, and
 * OnFilesSelected enqueues up to ten files. Pause, resume, cancel, grant and clear forward to the
 * service.
 */
using CloudDriveModern.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;

namespace CloudDriveModern.Components;

public partial class UploadManager : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
    [Inject] private RemoteUploadService Uploads { get; set; } = default!;
    [Parameter] public bool ShowPicker { get; set; } = true;
    [Parameter] public string TargetPath { get; set; } = "/";

    /// <summary>
    /// Shape the JS picker result is deserialized into; either list may be null.
    /// </summary>
    private sealed class JsPickerResult
    {
        public List<JsUploadSelection>? Files { get; set; }
        public List<string>? EmptyDirs { get; set; }
    }

    /// <summary>
    /// A fresh list copied from the service each time, replaced wholesale rather than edited.
    /// </summary>
    private List<UploadItem> _items = new();
    /// <summary>
    /// Unique per component instance, so two managers on one page never trigger each other's input;
    /// the N format gives 32 hex digits without hyphens.
    /// </summary>
    private readonly string _inputId = $"upload-input-{Guid.NewGuid():N}";
    private bool _supportsFsa;
    private bool _checkedFsa;

    protected override void OnInitialized()
    {
        _items = Uploads.GetItems().ToList();
        Uploads.UploadsChanged += OnUploadsChanged;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // JS interop is not available until the component has rendered, so the support check
            // waits for the first render.
            await EnsureFsaSupportAsync();
        }
    }

    private void OnUploadsChanged()
    {
        _items = Uploads.GetItems().ToList();
        // UploadsChanged may fire off the renderer's context, so the re-render is marshalled.
        InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        Uploads.UploadsChanged -= OnUploadsChanged;
    }

    private Task Pause(string id) => Uploads.PauseAsync(id);
    private Task Resume(string id) => Uploads.ResumeAsync(id);
    private Task Cancel(string id) => Uploads.CancelAsync(id);

    private async Task GrantHandleAsync(string id)
    {
        try
        {
            bool restored = await Uploads.TryRestoreHandleAsync(id);
            if (!restored)
            {
                Console.WriteLine($"[UPLOAD] File system access still required for upload {id}");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[UPLOAD] GrantHandleAsync failed: {ex.Message}");
        }
    }

    private void ClearFinished()
    {
        Uploads.ClearFinished();
    }

    private async Task TriggerAddFilesAsync()
    {
        // A click can arrive before the first-render check has run; the check runs at most once,
        // so calling it again costs nothing.
        await EnsureFsaSupportAsync();

        if (_supportsFsa)
        {
            try
            {
                object opts = new
                {
                    multiple = false,
                    includeDirectories = true,
                    fallbackInputId = _inputId
                };
                var result = await JSRuntime.InvokeAsync<JsPickerResult?>(
                    "RemoteUploadHelpers.openPicker", opts);
                // Matches only a non-null Files list with at least one entry; the return skips the
                // file-input fallback.
                if (result?.Files is { Count: > 0 } js)
                {
                    await Uploads.EnqueueSelectionsAsync(js, TargetPath);
                    return;
                }
                if (result is not null && (result.EmptyDirs?.Count ?? 0) > 0)
                {
                    // Empty directories are only meaningful in the Upload file manager where
                    // the server can mkdir them. Here we just note and ignore.
                    Console.WriteLine("[UPLOAD] Ignoring empty directories from picker in UploadManager context.");
                }
            }
            catch (JSException jsEx)
            {
                // User-cancelled is technically an "error" on the JS side (AbortError) but
                // it's expected UX, not a crash. Don't propagate it as an exception.
                if (IsPickerCancelled(jsEx)) return;
                Console.WriteLine($"[UPLOAD] Picker JS error: {jsEx.Message}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[UPLOAD] Picker failed: {ex.Message}");
            }
        }

        // Reached when the API is unsupported, when the picker returned null or no files
        // (including only empty directories), or after a picker error other than cancellation.
        try
        {
            await JSRuntime.InvokeAsync<bool>("RemoteUploadHelpers.triggerFileInput", _inputId);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[UPLOAD] triggerFileInput failed: {ex.Message}");
        }
    }

    private async Task OnFilesSelected(InputFileChangeEventArgs e)
    {
        // Passing FileCount as the limit keeps GetMultipleFiles from throwing on large selections;
        // then only the first ten are enqueued, so 25 selected files enqueue 10.
        var files = e.GetMultipleFiles(maximumFileCount: e.FileCount).Take(10).ToList();
        for (int i = 0; i < files.Count; i++)
        {
            var f = files[i];
            try
            {
                // The index is the file's position in the selection, because Take keeps the
                // original order from the start.
                await Uploads.EnqueueAsync(f, TargetPath, sourceInputId: _inputId, sourceFileIndex: i);
            }
            catch (Exception ex)
            {
                // A failed enqueue is logged and the loop moves on to the remaining files.
                Console.WriteLine($"[UPLOAD] Failed to enqueue {f.Name}: {ex.Message}");
            }
        }
    }

    private async Task EnsureFsaSupportAsync()
    {
        if (_checkedFsa) return;
        // The flag is set before the await, so only one JS check is ever started, even if that
        // check fails.
        _checkedFsa = true;
        try
        {
            _supportsFsa = await JSRuntime.InvokeAsync<bool>(
                "RemoteUploadHelpers.isFileSystemAccessSupported");
        }
        catch
        {
            // Any interop failure counts as unsupported for the rest of the component's life.
            _supportsFsa = false;
        }
    }

    private static bool IsPickerCancelled(JSException ex)
    {
        if (ex == null) return false;
        string msg = ex.Message ?? string.Empty;
        // Cancellation is recognised only by text in the JS error message, compared
        // case-insensitively.
        return msg.Contains("AbortError", StringComparison.OrdinalIgnoreCase)
               || msg.Contains("The user aborted", StringComparison.OrdinalIgnoreCase)
               || msg.Contains("User cancelled", StringComparison.OrdinalIgnoreCase);
    }

    private static string RenderStatus(UploadItem it)
    {
        // Checked before the switch, which would otherwise report this case as plain "Paused".
        if (it.Status == UploadItemStatus.Paused && it.NeedsHandleGrant)
            return "Paused – grant file access to resume";

        return it.Status switch
        {
            UploadItemStatus.Queued => "Queued",
            UploadItemStatus.Preprocessing => "Preparing",
            UploadItemStatus.Transfer => "Transferring",
            UploadItemStatus.Paused => "Paused",
            UploadItemStatus.Finished => "Finished",
            UploadItemStatus.Skipped => "Skipped",
            UploadItemStatus.Cancelled => "Cancelled",
            UploadItemStatus.Error => string.IsNullOrEmpty(it.ErrorMessage) ? "Error" : $"Error: {it.ErrorMessage}",
            _ => it.Status.ToString()
        };
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches TB, then prints up to two
    /// decimals; 1536 gives "1.5 KB", 0 gives "0 B", and 2 PiB gives "2048 TB".
    /// </summary>
    private static string FormatBytes(ulong bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        double dblSByte = bytes;
        int i = 0;
        while (dblSByte >= 1024 && i < sizes.Length - 1)
        {
            dblSByte /= 1024;
            i++;
        }
        return $"{dblSByte:0.##} {sizes[i]}";
    }
}
