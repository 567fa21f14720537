/*
 * Shows the server health state pushed by PushMessageService. It subscribes to
 * ServerHealthChanged, copies the service's current state, and re-renders on each event; Dispose
 * removes the handler so the service stops calling a discarded component.
 */
using Microsoft.AspNetCore.Components;
using CloudDriveModern.Services;

namespace CloudDriveModern.Shared;

public partial class ServerHealthIndicator : ComponentBase, IDisposable
{
    [Inject] private PushMessageService PushMessageService { get; set; } = null!;
    
    private bool isHealthy = false;
    private string statusMessage = "Connecting...";

    protected override void OnInitialized()
    {
        PushMessageService.ServerHealthChanged += OnServerHealthChanged;
        isHealthy = PushMessageService.IsServerHealthy;
        statusMessage = PushMessageService.ServerStatusMessage;
    }

    private async void OnServerHealthChanged(object? sender, ServerHealthChangedEventArgs e)
    {
        isHealthy = e.IsHealthy;
        statusMessage = e.StatusMessage;
        // Events may arrive off the renderer's context, so the re-render is dispatched through
        // InvokeAsync.
        await InvokeAsync(StateHasChanged);
    }

    private bool IsTransientStatus(string status)
    {
        // Null or empty status counts as transient, as does any message containing Connecting,
        // Reconnecting or Disconnecting, ignoring case.
        if (string.IsNullOrEmpty(status))
            return true;
        return status.Contains("Connecting", StringComparison.OrdinalIgnoreCase) ||
               status.Contains("Reconnecting", StringComparison.OrdinalIgnoreCase) ||
               status.Contains("Disconnecting", StringComparison.OrdinalIgnoreCase);
    }

    public void Dispose()
    {
        PushMessageService.ServerHealthChanged -= OnServerHealthChanged;
    }
}
