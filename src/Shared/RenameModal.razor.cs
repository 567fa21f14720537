/*
 * Dialog code-behind that renames one file or folder through CloudDriveService. The parent
 * supplies the item and its visibility. OnParametersSet seeds the editable name when the dialog
 * opens, and OnAfterRenderAsync then focuses the input and selects the name once per opening; the
 * _hasInitialized flag they share controls this. Submit, Enter, Escape, Cancel and an unchanged
 * backdrop click all end in CloseModal, which only asks the parent to hide the dialog. On success
 * the same FileItem instance is updated in place and handed back through FileRenamed before
 * closing.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using CloudDriveModern.Services;
using CloudDriveModern.Resources;
using Microsoft.JSInterop;

namespace CloudDriveModern.Shared;

public partial class RenameModal : ComponentBase
{
    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
    [Inject] private CloudDriveService CloudDriveService { get; set; } = null!;
    [Inject] private IStringLocalizer<SharedResources> Localizer { get; set; } = null!;
    
    [Parameter] public bool IsVisible { get; set; }
    [Parameter] public FileItem? CurrentFile { get; set; }
    [Parameter] public EventCallback<bool> VisibilityChanged { get; set; }
    [Parameter] public EventCallback<FileItem> FileRenamed { get; set; }

    private string NewFileName { get; set; } = "";
    private bool IsLoading { get; set; }
    private bool HasError { get; set; }
    private string ErrorMessage { get; set; } = "";
    private bool _hasInitialized = false;
    /// <summary>
    /// The item that was visible at the last parameter pass, or null while hidden; comparing
    /// against it tells a fresh opening from a plain re-render.
    /// </summary>
    private FileItem? _shownFile;

    /// <summary>
    /// Opening the dialog or handing it another file resets the name, clears any error and arms the
    /// focus/selection step for the next render; a re-render of the parent keeps what is typed.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Reference comparison, so reopening with the same FileItem still counts as opened,
        // because _shownFile was reset to null while the dialog was hidden.
        var opened = !ReferenceEquals(_shownFile, CurrentFile);
        _shownFile = IsVisible ? CurrentFile : null;
        if (IsVisible && CurrentFile != null && opened)
        {
            NewFileName = CurrentFile.Name;
            HasError = false;
            ErrorMessage = "";
            _hasInitialized = false;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Not tied to firstRender, since the component may already exist when the dialog opens;
        // the flag set here and cleared in OnParametersSet limits this work to once per opening.
        if (IsVisible && CurrentFile != null && !_hasInitialized)
        {
            // Set before any await, so renders that happen during the delay below do not start a
            // second run.
            _hasInitialized = true;
            try
            {
                await Task.Delay(100);
                
                var fileName = CurrentFile.Name;
                var extension = Path.GetExtension(fileName);
                var nameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);

                await JSRuntime.InvokeVoidAsync("eval", "document.getElementById('newFileName')?.focus()");
                
                if (!string.IsNullOrEmpty(extension) && !CurrentFile.IsDirectory)
                {
                    // Example: "report.pdf" gives extension ".pdf" and base "report", so
                    // characters 0 to 6 are selected and typing replaces only the base name.
                    var selectionEnd = nameWithoutExtension.Length;
                    await JSRuntime.InvokeVoidAsync("eval", 
                        $"const input = document.getElementById('newFileName'); if (input) {{ input.setSelectionRange(0, {selectionEnd}); }}");
                }
                else
                {
                    // Folders and names without an extension get the whole text selected, so a
                    // folder named "v1.2" is selected in full.
                    await JSRuntime.InvokeVoidAsync("eval", 
                        "const input = document.getElementById('newFileName'); if (input) { input.select(); }");
                }
            }
            catch (Exception)
            {
                // If any script call fails, a plain focus is tried once more and its own failure
                // is swallowed, so interop errors do not escape the render.
                try
                {
                    await JSRuntime.InvokeVoidAsync("eval", "document.getElementById('newFileName')?.focus()");
                }
                catch { }
            }
        }
    }

    private async Task OnSubmit()
    {
        // Blank or whitespace-only input is ignored without showing an error.
        if (CurrentFile == null || string.IsNullOrWhiteSpace(NewFileName))
            return;

        // An unchanged name closes the dialog without calling the service.
        if (NewFileName == CurrentFile.Name)
        {
            await CloseModal();
            return;
        }

        try
        {
            IsLoading = true;
            HasError = false;
            ErrorMessage = "";

            var result = await CloudDriveService.RenameFileAsync(CurrentFile.FullPath, NewFileName.Trim());

            if (result.Success)
            {
                // 通知父组件文件已重命名
                var renamedFile = CurrentFile;
                var oldName = renamedFile.Name;
                renamedFile.Name = NewFileName;
                // Replaces only the last occurrence of the old name in the path, i.e. the item's
                // own segment.
                var oldPath = CurrentFile.FullPath;
                var nameIndex = oldPath.LastIndexOf(oldName, StringComparison.Ordinal);
                // Example: oldPath "/docs/a.txt" with oldName "a.txt" gives index 6, so the result
                // is "/docs/" plus the new name; if the name is not found, the path is left as it
                // was.
                renamedFile.FullPath = nameIndex >= 0
                    ? oldPath.Substring(0, nameIndex) + NewFileName + oldPath.Substring(nameIndex + oldName.Length)
                    : oldPath;
                // The parent receives the instance it passed in, now changed, and is notified
                // before the dialog closes.
                await FileRenamed.InvokeAsync(renamedFile);
                
                await CloseModal();
            }
            else
            {
                HasError = true;
                // The service's own message takes precedence; the localized RenameError text is
                // used only when it is null.
                ErrorMessage = result.ErrorMessage ?? Localizer["RenameError"];
            }
        }
        catch (Exception ex)
        {
            HasError = true;
            ErrorMessage = ex.Message;
        }
        finally
        {
            // Cleared on every path, including after a successful close, so the Enter guard in
            // OnKeyDown is released again.
            IsLoading = false;
        }
    }

    private async Task OnCancelClick()
    {
        await CloseModal();
    }

    private async Task OnBackdropClick()
    {
        // 仅在文件名未改变时响应背景点击
        if (CurrentFile != null && string.Equals(NewFileName?.Trim(), CurrentFile.Name?.Trim(), StringComparison.Ordinal))
        {
            // The comparison is made on trimmed text, so an edit that only adds leading or
            // trailing spaces still closes the dialog; any other edit keeps it open.
            await CloseModal();
        }
    }

    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        // Enter is ignored while a rename is in progress so that no second request starts; Escape
        // closes the dialog regardless.
        if (e.Key == "Enter" && !IsLoading && !string.IsNullOrWhiteSpace(NewFileName))
        {
            await OnSubmit();
        }
        else if (e.Key == "Escape")
        {
            await CloseModal();
        }
    }

    private async Task CloseModal()
    {
        // Only raises false; the parent must pass IsVisible back for the dialog to actually hide.
        await VisibilityChanged.InvokeAsync(false);
    }
}
