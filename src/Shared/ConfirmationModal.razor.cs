using Microsoft.AspNetCore.Components;

namespace CloudDriveModern.Shared;

/// <summary>
/// A yes/no dialog whose texts and styling all come from the caller; it has no logic of its own
/// beyond raising OnConfirmed or OnCancelled. The caller hides it by clearing IsVisible.
/// </summary>
public partial class ConfirmationModal : ComponentBase
{
    [Parameter] public bool IsVisible { get; set; }
    [Parameter] public string Title { get; set; } = "";
    [Parameter] public string Message { get; set; } = "";
    [Parameter] public string? Details { get; set; }
    [Parameter] public string DetailsLabel { get; set; } = "";
    [Parameter] public string CancelText { get; set; } = "Cancel";
    [Parameter] public string ConfirmText { get; set; } = "OK";
    [Parameter] public string IconClass { get; set; } = "";
    [Parameter] public string AlertClass { get; set; } = "alert-warning";
    [Parameter] public string ConfirmButtonClass { get; set; } = "btn-primary";
    [Parameter] public string ConfirmIconClass { get; set; } = "";
    [Parameter] public EventCallback OnConfirmed { get; set; }
    [Parameter] public EventCallback OnCancelled { get; set; }

    private async Task Confirm()
    {
        await OnConfirmed.InvokeAsync();
    }

    private async Task Cancel()
    {
        await OnCancelled.InvokeAsync();
    }
}
