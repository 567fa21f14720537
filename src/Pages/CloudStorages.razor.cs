/*
 * Shows the list of connected cloud storage accounts, loads each account's space usage, and
 * handles adding, configuring, opening and deleting accounts. On first render it finishes any
 * OAuth sign-in carried in the query string, fetches the account list, and may open the add dialog
 * when the URL asks for it. Space usage loads in a background task, so the list can render before
 * any quota arrives. Each account is tracked by a "Name_UserName" key shared by the space cache,
 * the loading set and the lookup helpers. The UI is redrawn as each result or failure lands.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using CloudDriveModern.Services;
using CloudDriveModern.Shared;
using CloudDriveSrv.Protos;

namespace CloudDriveModern.Pages
{
    public partial class CloudStorages
    {
        /// <summary>
        /// Set by the framework before OnInitializedAsync runs, so the null! initialisers are never
        /// what the methods see.
        /// </summary>
        [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
        [Inject] private ViewService ViewService { get; set; } = null!;
        [Inject] private NavigationManager Navigation { get; set; } = null!;
        [Inject] private Microsoft.Extensions.Localization.IStringLocalizer<CloudDriveModern.Resources.SharedResources> Localizer { get; set; } = null!;
        [Inject] private RuntimeInfoService RuntimeInfoService { get; set; } = null!;
        [Inject] private CloudDriveService CloudDriveService { get; set; } = null!;

        /// <summary>
        /// Stays true until the finally block in OnInitializedAsync, even if setup throws.
        /// </summary>
        private bool isLoading = true;
        private CloudAPIList? cloudApis;
        /// <summary>
        /// A stored null means the fetch failed, unlike a missing key, but GetSpaceInfo returns
        /// null for both.
        /// </summary>
        private Dictionary<string, SpaceInfo?> spaceInfos = new(); // key: Name_UserName
        /// <summary>
        /// Filled for every account at once before any fetch starts; each key is removed when its
        /// own fetch ends, whether it succeeds or fails.
        /// </summary>
        private HashSet<string> loadingSpaceInfoKeys = new(); // Track which cloud storages are loading space info
        private bool isConfigModalVisible = false;
        private bool isAddModalVisible = false;
        /// <summary>
        /// Set together with isConfigModalVisible and cleared together in CloseConfigModal.
        /// </summary>
        private CloudAPI? selectedCloudApi = null;

        // Helper class for storing cloud API with space information
        public class CloudApiWithSpace
        {
            /// <summary>
            /// Starts as a new CloudAPI, so it is not null unless a caller assigns null.
            /// </summary>
            public CloudAPI CloudApi { get; set; } = new CloudAPI();
            public SpaceInfo? SpaceInfo { get; set; }
            public bool IsLoadingSpace { get; set; } = true;
        }

        /// <summary>
        /// The OAuth callback runs before the list loads, and the action check runs after it, so an
        /// opened add dialog sits on top of a loaded list.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                // Handle OAuth callback if present
                var uri = Navigation.ToAbsoluteUri(Navigation.Uri);
                // This is a substring test on the raw query, so any query text containing
                // "oauth_type" reaches the callback handler.
                if (uri.Query.Contains("oauth_type"))
                {
                    await HandleOAuthCallback(uri);
                }
                
                // After a successful callback the list has already been loaded once, so this loads
                // it a second time.
                await LoadCloudStorages();
                
                // Handle action parameters from URL (like ?action=add)
                CheckForActionParameter(uri);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] CloudStorages: OnInitializedAsync failed: {ex.Message}");
            }
            finally
            {
                // The loading flag clears and a render is requested even when an earlier step
                // threw.
                isLoading = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Opens the add dialog when the query holds action=add, matched without regard to case,
        /// and then moves to a plain page URL so the dialog won't reopen from the address.
        /// </summary>
        private void CheckForActionParameter(Uri uri)
        {
            try
            {
                if (string.IsNullOrEmpty(uri.Query))
                    return;

                // Remove the leading '?' and parse the query string
                var queryString = uri.Query.StartsWith("?") ? uri.Query.Substring(1) : uri.Query;
                // Each pair needs exactly one '=': "action=add" counts, while "action" or "a=b=c"
                // is skipped.
                var parameters = queryString.Split('&');
                
                foreach (var param in parameters)
                {
                    var keyValue = param.Split('=');
                    if (keyValue.Length == 2)
                    {
                        var key = Uri.UnescapeDataString(keyValue[0]);
                        var value = Uri.UnescapeDataString(keyValue[1]);
                        
                        if (string.Equals(key, "action", StringComparison.OrdinalIgnoreCase) && 
                            string.Equals(value, "add", StringComparison.OrdinalIgnoreCase))
                        {
                            // Auto-open the add cloud storage modal
                            isAddModalVisible = true;
                            
                            // Clean up the URL by removing the action parameter
                            Navigation.NavigateTo("/?page=cloudstorages", false);
                            // Stops at the first match, so no later parameters are examined.
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] CloudStorages: Failed to parse action parameter: {ex.Message}");
            }
        }

        /// <summary>
        /// Turns an OAuth redirect into a new account after the user confirms in a browser dialog,
        /// picking the login call by the oauth_type value.
        /// </summary>
        private async Task HandleOAuthCallback(Uri uri)
        {
            try
            {
                // Parse query string manually for Blazor
                var queryParams = new Dictionary<string, string>();
                if (!string.IsNullOrEmpty(uri.Query))
                {
                    var queryString = uri.Query.StartsWith("?") ? uri.Query.Substring(1) : uri.Query;
                    var parameters = queryString.Split('&');
                    
                    foreach (var param in parameters)
                    {
                        var keyValue = param.Split('=');
                        if (keyValue.Length == 2)
                        {
                            var key = Uri.UnescapeDataString(keyValue[0]);
                            var value = Uri.UnescapeDataString(keyValue[1]);
                            // If a key repeats, the last value wins.
                            queryParams[key] = value;
                        }
                    }
                }

                // All four parameters must be present, or nothing is added.
                if (!queryParams.TryGetValue("oauth_type", out var oauthType) ||
                    !queryParams.TryGetValue("refresh_token", out var refreshToken) ||
                    !queryParams.TryGetValue("access_token", out var accessToken) ||
                    !queryParams.TryGetValue("expires_in", out var expiresInStr))
                {
                    Console.WriteLine($"[ERROR] CloudStorages: Invalid OAuth callback parameters");
                    return;
                }

                // A missing number or one outside the ulong range, such as "-5" or "abc", becomes
                // 3600.
                if (!ulong.TryParse(expiresInStr, out var expiresIn))
                {
                    expiresIn = 3600; // Default to 1 hour
                }

                // If we're here, we received an OAuth callback, so the user has likely
                // completed authentication and should be trying to add the cloud storage
                // Ask the user to confirm before adding the account from the OAuth tokens
                var confirmed = await JSRuntime.InvokeAsync<bool>("confirm", $"Add the {oauthType} cloud storage account from this sign-in?");
                // If the user cancels, the tokens are dropped and the URL is left as it is.
                if (!confirmed)
                    return;
                // An unknown oauth_type makes CallCloudStorageAPI throw NotSupportedException,
                // which the catch below logs.
                var result = await CallCloudStorageAPI(oauthType, refreshToken, accessToken, expiresIn);
                
                // A null result counts as a failure here.
                if (result != null && result.Success)
                {
                    // Success, redirect to clean URL and reload the storage list
                    Navigation.NavigateTo("/cloudstorages", false);
                    // The page moves to a clean URL before reloading, so the tokens no longer sit
                    // in the address.
                    await LoadCloudStorages();
                }
                else
                {
                    // Failed, log error and redirect without adding
                    var errorMessage = result?.ErrorMessage ?? "Unknown error occurred during OAuth login";
                    Console.WriteLine($"[ERROR] CloudStorages: Failed to add {oauthType}: {errorMessage}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] CloudStorages: OAuth callback error: {ex.Message}");
            }
        }

        /// <summary>
        /// Maps each supported oauth_type string to its login call; matching is exact and
        /// case-sensitive, so "OneDrive" is not supported.
        /// </summary>
        private async Task<APILoginResult> CallCloudStorageAPI(string oauthType, string refreshToken, string accessToken, ulong expiresIn)
        {
            return oauthType switch
            {
                "onedrive" => await CloudDriveService.APILoginOneDriveOAuthAsync(refreshToken, accessToken, expiresIn),
                "google_drive" => await CloudDriveService.ApiLoginGoogleDriveOAuthAsync(refreshToken, accessToken, expiresIn),
                "baidupan" => await CloudDriveService.APILoginBaiduPanOAuthAsync(refreshToken, accessToken, expiresIn),
                "xunlei" => await CloudDriveService.ApiLoginXunleiOAuthAsync(refreshToken, accessToken, expiresIn),
                "pan123" => await CloudDriveService.ApiLogin123panOAuthAsync(refreshToken, accessToken, expiresIn),
                "cloud115open" => await CloudDriveService.APILogin115OpenOAuthAsync(refreshToken, accessToken, expiresIn),
                _ => throw new NotSupportedException($"OAuth not supported for cloud type: {oauthType}")
            };
        }

        /// <summary>
        /// LoadCloudStorages does not render by itself, so this adds the render.
        /// </summary>
        private async Task RefreshCloudStorages()
        {
            await LoadCloudStorages();
            StateHasChanged();
        }

        /// <summary>
        /// Returns as soon as the list arrives; space usage keeps loading after this method
        /// returns.
        /// </summary>
        private async Task LoadCloudStorages()
        {
            try
            {
                cloudApis = await CloudDriveService.GetAllCloudApisAsync();
                
                // Start loading space information in the background immediately after loading cloud APIs
                if (cloudApis?.Apis != null)
                {
                    // The task is discarded, not awaited, so the page does not wait for quotas;
                    // each per-account fetch catches its own errors.
                    _ = LoadSpaceInfoInBackground();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] CloudStorages: Failed to load cloud storages: {ex.Message}");
                // A failure leaves an empty list rather than null, so the page shows no accounts
                // and the space load is skipped.
                cloudApis = new CloudAPIList();
            }
        }

        /// <summary>
        /// Only accounts with a non-empty Path are queried; the rest get no loading flag and no
        /// cached entry.
        /// </summary>
        private async Task LoadSpaceInfoInBackground()
        {
            if (cloudApis?.Apis == null)
                return;

            // First, mark all cloud storages with paths as loading
            var cloudsWithPaths = cloudApis.Apis.Where(api => !string.IsNullOrEmpty(api.Path)).ToList();
            // Every flag is set before the first fetch, so all spinners show together in the
            // render below.
            foreach (var cloudApi in cloudsWithPaths)
            {
                // An account named "onedrive" for user "u1" gets the key "onedrive_u1".
                var key = $"{cloudApi.Name}_{cloudApi.UserName}";
                loadingSpaceInfoKeys.Add(key);
            }
            
            // Update UI to show loading indicators
            await InvokeAsync(StateHasChanged);

            // Then load space info for each individually
            var spaceInfoTasks = cloudsWithPaths.Select(async cloudApi =>
            {
                await LoadSpaceInfoForCloudWithUIUpdate(cloudApi);
            });

            // Fetches run at the same time, and each one redraws on its own, so results appear as
            // they complete.
            await Task.WhenAll(spaceInfoTasks);
        }

        private async Task LoadSpaceInfoForCloudWithUIUpdate(CloudAPI cloudApi)
        {
            var key = $"{cloudApi.Name}_{cloudApi.UserName}";
            
            try
            {
                // A null Path falls back to the root "/"; the background loader never passes one,
                // but LoadSpaceInfoForCloud can.
                var spaceInfo = await CloudDriveService.GetSpaceInfoAsync(cloudApi.Path ?? "/", false);
                spaceInfos[key] = spaceInfo;
                
                // Remove from loading set
                loadingSpaceInfoKeys.Remove(key);
                
                // Update UI immediately to show this cloud storage's space info
                await InvokeAsync(StateHasChanged);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DEBUG] CloudStorages: Failed to load space info for {cloudApi.Name}: {ex.Message}");
                // The cached null keeps this account from looking loaded, and the removal below
                // stops its spinner.
                spaceInfos[key] = null; // Mark as failed to load
                
                // Remove from loading set
                loadingSpaceInfoKeys.Remove(key);
                
                // Update UI immediately to show this cloud storage's failure state
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Reloads quotas for every account with a path, reusing the same flag-then-fetch order.
        /// </summary>
        private async Task LoadSpaceInfoForAllClouds()
        {
            await LoadSpaceInfoInBackground();
        }

        /// <summary>
        /// Loads one account's space usage and redraws when done.
        /// </summary>
        private async Task LoadSpaceInfoForCloud(CloudAPI cloudApi)
        {
            // This method now delegates to the new UI-updating method
            await LoadSpaceInfoForCloudWithUIUpdate(cloudApi);
        }

        /// <summary>
        /// Returns null both before the first result and after a failed fetch; IsLoadingSpaceInfo
        /// tells the two states apart.
        /// </summary>
        private SpaceInfo? GetSpaceInfo(CloudAPI cloudApi)
        {
            var key = $"{cloudApi.Name}_{cloudApi.UserName}";
            return spaceInfos.TryGetValue(key, out var info) ? info : null;
        }

        private bool IsLoadingSpaceInfo(CloudAPI cloudApi)
        {
            var key = $"{cloudApi.Name}_{cloudApi.UserName}";
            return loadingSpaceInfoKeys.Contains(key);
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024: 1536 gives "1.5 KB", 1024 gives "1 KB",
        /// and 0 returns early as "0 B".
        /// </summary>
        private string FormatBytes(long bytes)
        {
            if (bytes == 0) return "0 B";
            
            string[] sizes = { "B", "KB", "MB", "GB", "TB", "PB" };
            int order = 0;
            double size = Math.Abs(bytes);
            
            // Stops at PB, so larger values stay in PB and can exceed 1024.
            while (size >= 1024 && order < sizes.Length - 1)
            {
                order++;
                size /= 1024;
            }
            
            // Up to two decimals, with trailing zeros dropped: 1.50 prints as "1.5".
            string result = $"{size:0.##} {sizes[order]}";
            // The size is worked out on the absolute value, and the sign is added back here.
            return bytes < 0 ? $"-{result}" : result;
        }

        /// <summary>
        /// Accounts without a path cannot be opened, and clicking one does nothing.
        /// </summary>
        private void OpenCloudStorage(CloudAPI cloudApi)
        {
            if (!string.IsNullOrEmpty(cloudApi.Path))
            {
                ViewService.NavigateToFiles(cloudApi.Path);
            }
        }

        /// <summary>
        /// Sets the account before showing the dialog, so the dialog opens with the right
        /// selection.
        /// </summary>
        private void ManageCloudStorage(CloudAPI cloudApi)
        {
            selectedCloudApi = cloudApi;
            isConfigModalVisible = true;
            StateHasChanged();
        }

        private void NavigateToMembership()
        {
            ViewService.NavigateToView("membership");
        }

        /// <summary>
        /// Asks for confirmation first; the server call runs only after the user accepts.
        /// </summary>
        private async Task DeleteCloudStorage(CloudAPI cloudApi)
        {
            var confirmed = await JSRuntime.InvokeAsync<bool>("confirm", $"Are you sure you want to delete the cloud storage connection for {cloudApi.UserName} ({cloudApi.Name})? This action cannot be undone.");
            if (!confirmed)
                return;

            try
            {
                // On success the list and quotas are reloaded; a failure shows an alert and leaves
                // the list as it was.
                var result = await CloudDriveService.RemoveCloudAPIAsync(cloudApi.Name, cloudApi.UserName, permanentRemove: true);
                
                if (result.Success)
                {
                    await LoadCloudStorages();
                    StateHasChanged();
                }
                else
                {
                    Console.WriteLine($"[ERROR] CloudStorages: Failed to delete cloud storage: {result.ErrorMessage}");
                    await JSRuntime.InvokeVoidAsync("alert", $"Failed to delete cloud storage: {result.ErrorMessage}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] CloudStorages: Exception while deleting cloud storage: {ex.Message}");
                await JSRuntime.InvokeVoidAsync("alert", $"An error occurred while deleting the cloud storage: {ex.Message}");
            }
        }

        /// <summary>
        /// Clears the selection so the next opening starts fresh.
        /// </summary>
        private void CloseConfigModal()
        {
            isConfigModalVisible = false;
            selectedCloudApi = null;
            StateHasChanged();
        }

        private async Task OnConfigurationSaved()
        {
            await Task.CompletedTask;
        }

        private void ShowAddCloudStorageModal()
        {
            isAddModalVisible = true;
            StateHasChanged();
        }

        private void CloseAddModal()
        {
            isAddModalVisible = false;
            StateHasChanged();
        }

        /// <summary>
        /// Hides the dialog and renders before the reload, so the dialog closes at once even if the
        /// reload is slow.
        /// </summary>
        private async Task OnCloudStorageAdded()
        {
            try
            {
                // Close the modal immediately
                isAddModalVisible = false;
                StateHasChanged();
                
                // Reload the cloud storages
                await LoadCloudStorages();
                
                // Refresh the UI again after loading is complete
                StateHasChanged();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] CloudStorages: Failed to reload after adding cloud storage: {ex.Message}");
            }
        }

        /// <summary>
        /// Maps a usage percentage to a level: 49.9 gives "low", 50 and 79 give "medium", 85 gives
        /// "high", and 90 or more gives "critical"; NaN fails every test and also gives "critical".
        /// </summary>
        private string GetUsageLevel(double usagePercentage)
        {
            if (usagePercentage < 50) return "low";
            if (usagePercentage < 80) return "medium";
            if (usagePercentage < 90) return "high";
            return "critical";
        }
    }
}
