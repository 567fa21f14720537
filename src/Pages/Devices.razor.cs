/*
 * Blazor page logic that fetches the online device list from CloudDriveService, lets the user
 * refresh it, hide or reveal IP addresses, view one device's details in a browser alert, and
 * remove a device after a confirm dialog. Every fetch goes through LoadDevices, which catches its
 * own errors and leaves an empty device set instead of throwing. isLoading brackets each load, and
 * StateHasChanged is called so the view updates around the awaited calls. After a device is
 * removed, the list is fetched again.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using CloudDriveModern.Services;
using CloudDriveModern.Resources;
using CloudDriveSrv.Protos;
using CloudDriveSrv;
using Microsoft.Extensions.Localization;

namespace CloudDriveModern.Pages;

public partial class Devices : ComponentBase
{
    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResources> Localizer { get; set; } = default!;
    [Inject] private RuntimeInfoService RuntimeInfoService { get; set; } = default!;
    [Inject] private CloudDriveService CloudDriveService { get; set; } = default!;
    
    /// <summary>
    /// Starts true so the first render shows the loading state until OnInitializedAsync completes.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// Null only before the first load finishes; a failed fetch replaces it with an empty
    /// OnlineDevices rather than leaving it null.
    /// </summary>
    private OnlineDevices? onlineDevices;
    private bool showIpAddresses = false;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            await LoadDevices();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] Devices: OnInitializedAsync failed: {ex.Message}");
        }
        finally
        {
            // Runs even if loading failed, so the page never stays stuck in the loading state.
            isLoading = false;
            StateHasChanged();
        }
    }

    private async Task RefreshDevices()
    {
        isLoading = true;
        // Rendering before the await lets the loading state appear while the fetch is pending.
        StateHasChanged();
        try
        {
            await LoadDevices();
        }
        finally
        {
            isLoading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Swallows and logs any exception, so callers see an empty list instead of an error.
    /// </summary>
    private async Task LoadDevices()
    {
        try
        {
            var devices = await CloudDriveService.GetOnlineDevicesAsync();
            onlineDevices = devices;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] Devices: Failed to load devices: {ex.Message}");
            onlineDevices = new OnlineDevices();
        }
    }

    private string GetDeviceTypeIcon(string osType)
    {
        return osType switch
        {
            "Windows" => "fa-windows",
            "Linux" => "fa-linux",
            "MacOS" => "fa-apple",
            "iOS" => "fa-apple",
            "Android" => "fa-android",
            _ => "fa-desktop"
        };
    }

    /// <summary>
    /// Pairs with GetDeviceTypeIcon: the five recognized OS names get the brand prefix "fab", and
    /// anything else gets "fas" with fa-desktop.
    /// </summary>
    private string GetIconClass(string osType)
    {
        // Use brand icons for recognized OS, standard icon for others
        return osType switch
        {
            "Windows" => "fab", // Font Awesome Brands
            "Linux" => "fab",
            "MacOS" => "fab",
            "iOS" => "fab", 
            "Android" => "fab",
            _ => "fas" // Font Awesome Solid
        };
    }

    /// <summary>
    /// Only unrecognized types are localized; known OS names are shown as fixed text, with "MacOS"
    /// shown as "macOS".
    /// </summary>
    private string GetDeviceTypeName(string osType)
    {
        return osType switch
        {
            "Windows" => "Windows",
            "MacOS" => "macOS", 
            "Linux" => "Linux",
            "Android" => "Android",
            "iOS" => "iOS",
            _ => Localizer["Other"]
        };
    }

    private string GetIpAddressOnly(string ipAddress)
    {
        if (string.IsNullOrEmpty(ipAddress))
        {
            return "";
        }

        // Handle IPv6 format [::1]:port or IPv4 format 192.168.1.1:port
        var lastColonIndex = ipAddress.LastIndexOf(':');
        // Requiring an index above zero means a colon in the first position is not taken as a port
        // separator.
        if (lastColonIndex > 0)
        {
            var beforeColon = ipAddress.Substring(0, lastColonIndex);
            if (beforeColon.Contains(':'))
            {
                // This is IPv6, return the part without brackets and port, or the address as is
                if (ipAddress.StartsWith('[') && ipAddress.Contains("]:"))
                {
                    var closingBracketIndex = ipAddress.IndexOf(']');
                    // Takes the text between the opening bracket at index 0 and the first ']'.
                    return ipAddress.Substring(1, closingBracketIndex - 1); // Remove brackets and port
                }
                return ipAddress; // IPv6 without port or already in correct format
            }
            // For IPv4, this is the port separator
            return beforeColon;
        }

        return ipAddress;
    }

    private string MaskIpAddress(string ipAddress)
    {
        if (string.IsNullOrEmpty(ipAddress))
        {
            return "***.***.***.**";
        }

        // Extract IP without port first
        var ipOnly = GetIpAddressOnly(ipAddress);
        
        // Check if it's IPv4 (contains dots)
        if (ipOnly.Contains('.'))
        {
            var parts = ipOnly.Split('.');
            if (parts.Length == 4)
            {
                return $"{parts[0]}.***.***.***";
            }
        }
        
        // For IPv6 or malformed addresses, mask everything
        return "***:***:***:***";
    }

    private void ToggleIpVisibility()
    {
        showIpAddresses = !showIpAddresses;
        StateHasChanged();
    }

    private async Task ViewDeviceDetails(Device device)
    {
        // LastUpdateTime is converted to local time before formatting, and "Never" is shown when
        // it is absent.
        await JSRuntime.InvokeVoidAsync("alert", $"Device Details:\n\nName: {device.DeviceName}\nOS Type: {device.OsType}\nVersion: {device.Version}\nIP Address: {GetIpAddressOnly(device.IpAddress)}\nDevice ID: {device.DeviceId}\nLast Update: {device.LastUpdateTime?.ToDateTime().ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? "Never"}");
    }

    private async Task KickoutDevice(Device device)
    {
        var confirmed = await JSRuntime.InvokeAsync<bool>("confirm", string.Format(Localizer["ConfirmKickoutDevice"], device.DeviceName));
        
        // Cancelling the dialog returns before any request is sent.
        if (!confirmed)
        {
            return;
        }

        try
        {
            var request = new DeviceRequest
            {
                DeviceId = device.DeviceId
            };

            await CloudDriveService.KickoutDeviceAsync(request);

            // Show success message
            await JSRuntime.InvokeVoidAsync("alert", Localizer["DeviceKickedOutSuccessfully"].ToString());
            
            // Refresh the devices list
            await LoadDevices();
            // The list is reloaded only on success; on failure the user gets an alert with the
            // exception message and the current list stays as it is.
            StateHasChanged();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] Devices: Exception while kicking out device: {ex.Message}");
            await JSRuntime.InvokeVoidAsync("alert", string.Format(Localizer["ErrorKickingOutDevice"], ex.Message));
        }
    }
}
