/*
 * Shows the notifications raised through ToastService as an overlay and keeps them in a dictionary
 * keyed by toast Id. OnInitialized subscribes four handlers: show, hide, progress and message
 * update. Each handler applies its change inside InvokeAsync and then re-renders. After each
 * render, OnAfterRenderAsync loads a JavaScript drag module once. It creates a drag instance on
 * the overlay when toasts exist and a new one was shown, and disposes that instance when the list
 * empties. Dispose removes the same four handlers and releases both JS objects.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Microsoft.Extensions.Localization;
using CloudDriveModern.Resources;
using CloudDriveModern.Services;

namespace CloudDriveModern.Components;

public partial class ToastContainer : IDisposable
{
    /// <summary>
    /// Passed to initToastOverlayDrag; an ElementReference is only usable after the element has
    /// rendered, which is why drag setup lives in OnAfterRenderAsync.
    /// </summary>
    private ElementReference overlayRef;
    private IJSObjectReference? _dragModule;
    private IJSObjectReference? _dragInstance;
    /// <summary>
    /// Set by every ShowToast so the next render rebuilds the drag instance against the updated
    /// overlay; cleared once the rebuild succeeds.
    /// </summary>
    private bool _pendingDragInit;
    /// <summary>
    /// Keyed by toast Id, so one Id never holds two entries.
    /// </summary>
    private Dictionary<string, ToastItem> toasts = new();
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResources> Localizer { get; set; } = default!;
    [Inject] private ToastService ToastService { get; set; } = default!;

    private class ToastItem
    {
        public ToastMessage Message { get; set; } = new();
        public DateTime Timestamp { get; set; } = DateTime.Now;
    }

    protected override void OnInitialized()
    {
        ToastService.OnToastShow += ShowToast;
        ToastService.OnToastHide += HideToast;
        ToastService.OnToastProgress += UpdateProgress;
        ToastService.OnToastMessageUpdate += UpdateMessage;
    }

    /// <summary>
    /// Runs after every render, not just the first; ??= imports the module once, and a failed
    /// import leaves it null so a later render tries again.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        try
        {
            _dragModule ??= await JS.InvokeAsync<IJSObjectReference>("import", "/js/toast-drag.js");
            if (toasts.Count > 0 && _dragModule is not null)
            {
                if (_pendingDragInit || _dragInstance is null)
                {
                    if (_dragInstance is not null)
                    {
                        // A failing dispose of the old instance is swallowed so it cannot stop the
                        // new instance from being created.
                        try { await _dragInstance.InvokeVoidAsync("dispose"); } catch { }
                        _dragInstance = null;
                    }
                    _dragInstance = await _dragModule.InvokeAsync<IJSObjectReference>(
                        "initToastOverlayDrag", overlayRef);
                    _pendingDragInit = false;
                }
            }
            // Reached after the last toast is hidden, so no drag handlers stay attached to an
            // empty overlay.
            if (toasts.Count == 0 && _dragInstance is not null)
            {
                try { await _dragInstance.InvokeVoidAsync("dispose"); } catch { }
                _dragInstance = null;
            }
        }
        catch (Exception ex)
        {
            // Any interop failure is only logged; toasts still render, just without dragging.
            Console.WriteLine($"[WARN] ToastContainer: drag init failed: {ex.Message}");
        }
    }

    private void ShowToast(ToastMessage toast)
    {
        var item = new ToastItem
        {
            Message = toast,
            Timestamp = DateTime.Now
        };
        // A repeated Id replaces the existing toast and refreshes its timestamp, which moves it to
        // the top of the newest-first list.
        // Service events may fire outside the renderer's context, so the change and the re-render
        // are marshalled through InvokeAsync.
        InvokeAsync(() =>
        {
            toasts[toast.Id] = item;
            _pendingDragInit = true;
            StateHasChanged();
        });
    }

    private void HideToast(string toastId)
    {
        InvokeAsync(() =>
        {
            // A null or empty Id dismisses every toast at once.
            if (string.IsNullOrEmpty(toastId))
            {
                toasts.Clear();
            }
            else
            {
                toasts.Remove(toastId);
            }
            StateHasChanged();
        });
    }

    private void UpdateProgress(string toastId, int progress, string? progressText)
    {
        InvokeAsync(() =>
        {
            // Updates for an Id no longer present, such as progress arriving after a hide, are
            // dropped without a render.
            if (toasts.TryGetValue(toastId, out var item))
            {
                item.Message.Progress = progress;
                // Null keeps the previous text; an empty string does replace it.
                if (progressText != null)
                    item.Message.ProgressText = progressText;
                StateHasChanged();
            }
        });
    }

    private void UpdateMessage(string toastId, string message)
    {
        InvokeAsync(() =>
        {
            if (toasts.TryGetValue(toastId, out var item))
            {
                item.Message.Message = message;
                StateHasChanged();
            }
        });
    }

    private string GetToastIcon(string type)
    {
        return type switch
        {
            "success" => "fa-check-circle",
            "error" => "fa-exclamation-circle",
            "warning" => "fa-exclamation-triangle",
            "info" => "fa-info-circle",
            _ => "fa-info-circle"
        };
    }

    /// <summary>
    /// Unknown types get the "Notification" title, while the icon falls back to the info icon.
    /// </summary>
    private string GetToastTitle(string type)
    {
        return type switch
        {
            "success" => Localizer["Success"],
            "error" => Localizer["Error"],
            "warning" => Localizer["Warning"],
            "info" => Localizer["Information"],
            _ => Localizer["Notification"]
        };
    }

    private void OnActionClicked(string toastId, string actionKey)
    {
        // Fire the event — subscribers decide how to respond.
        // Don't dismiss automatically; let the caller dismiss once they've
        // done their thing (they can call ShowToast again to update).
        ToastService.RaiseAction(toastId, actionKey);
    }

    private void OnCloseClicked(string toastId)
    {
        // Close always dismisses, regardless of whether actions subscribe.
        ToastService.RaiseAction(toastId, "close");
        // The close action is raised first, while the toast still exists, and the hide request
        // follows.
        ToastService.HideToast(toastId);
    }

    public void Dispose()
    {
        ToastService.OnToastShow -= ShowToast;
        ToastService.OnToastHide -= HideToast;
        ToastService.OnToastProgress -= UpdateProgress;
        ToastService.OnToastMessageUpdate -= UpdateMessage;
        // Dispose is synchronous, so these JS cleanup calls are started but not awaited.
        try { _dragInstance?.InvokeVoidAsync("dispose"); } catch { }
        try { _dragModule?.DisposeAsync(); } catch { }
    }
}
