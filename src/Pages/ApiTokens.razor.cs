/*
 * Backs the API token management page: it loads the token list from CloudDriveService when the
 * component initializes, then lets the user create, edit, delete and copy tokens through modal
 * dialogs whose visibility and form inputs are fields of this component. Each server call sets a
 * busy flag, awaits the service, patches the local tokens list in place instead of reloading it,
 * and reports the outcome through ToastService. The create form expresses expiry as one number
 * plus a TimeUnit, while the edit form uses separate year-to-second components. Helper methods
 * convert both forms to and from seconds, using 30-day months and 365-day years. One folder
 * selector serves both forms and writes its result to whichever form opened it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using CloudDriveSrv.Protos;
using CloudDriveModern.Services;
using CloudDriveModern.Resources;
using Microsoft.Extensions.Localization;

namespace CloudDriveModern.Pages;

public partial class ApiTokens : ComponentBase
{
    [Inject] private ViewService ViewService { get; set; } = default!;
    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
    [Inject] private ToastService ToastService { get; set; } = default!;
    [Inject] private RuntimeInfoService RuntimeInfoService { get; set; } = default!;
    [Inject] private CloudDriveService CloudDriveService { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResources> Localizer { get; set; } = default!;

    /// <summary>
    /// Local copy of the server's token list; after the initial load it is patched by create, save
    /// and delete rather than fetched again.
    /// </summary>
    private List<TokenInfo> tokens = new();
    /// <summary>
    /// Starts true so the first render shows the loading state before OnInitializedAsync has
    /// finished the first fetch.
    /// </summary>
    private bool isLoading = true;
    private bool hasError = false;
    /// <summary>
    /// Busy flags, one per server operation; each is set before its await and cleared in a finally
    /// block, so a failed call still clears it.
    /// </summary>
    private bool isCreatingToken = false;
    private bool isSavingToken = false;
    private bool isDeletingToken = false;

    // Create token modal
    private string newTokenName = "";
    private string newTokenRootDir = "/";
    /// <summary>
    /// Replaced with the read-only default each time the create modal opens, so this initial empty
    /// set only applies until then.
    /// </summary>
    private TokenPermissions newTokenPermissions = new();
    private bool newNeverExpire = true;
    private int? newExpiresValue = null;
    private TimeUnit newExpiresUnit = TimeUnit.Day;
    private int newExpiresYears = 0;
    private int newExpiresMonths = 0;
    private int newExpiresDays = 0;
    private int newExpiresHours = 0;
    private int newExpiresMinutes = 0;
    private int newExpiresSeconds = 0;
    private bool newEnableGrpcLog = true;
    private bool newEnableStreamFileLog = true;

    // Edit token modal
    private TokenInfo? editingToken = null;
    private bool showEditModal = false;
    private string editTokenName = "";
    private string editTokenRootDir = "";
    private TokenPermissions editTokenPermissions = new();
    private bool editNeverExpire = true;
    private int? editExpiresValue = null;
    private TimeUnit editExpiresUnit = TimeUnit.Day;
    // Time component inputs (used when not "Never Expire")
    private int editExpiresYears = 0;
    private int editExpiresMonths = 0;
    private int editExpiresDays = 0;
    private int editExpiresHours = 0;
    private int editExpiresMinutes = 0;
    private int editExpiresSeconds = 0;
    private bool editEnableGrpcLog = true;
    private bool editEnableStreamFileLog = true;

    // Modal states
    private bool showCreateModal = false;
    private bool showDeleteConfirm = false;
    /// <summary>
    /// Set by ShowDeleteTokenConfirm and read by ConfirmDeleteAsync, which does nothing while it is
    /// null.
    /// </summary>
    private TokenInfo? tokenToDelete = null;
    
    // Folder selector state
    private bool showFolderSelector = false;
    /// <summary>
    /// Tells OnFolderSelected which form receives the chosen path; both opener methods set it
    /// before showing the selector.
    /// </summary>
    private bool isEditingMode = false;

    protected override async Task OnInitializedAsync()
    {
        // Tells ViewService the active view is "api-tokens" before the first token load starts.
        ViewService.NavigateToView("api-tokens");
        await LoadTokensAsync();
    }

    private async Task LoadTokensAsync()
    {
        isLoading = true;
        hasError = false;
        // Rendering here, before the await, is what makes the loading state visible while the
        // request is in flight.
        StateHasChanged();

        try
        {
            var tokensList = await CloudDriveService.ListTokensAsync();
            tokens = tokensList.ToList();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error loading API tokens: {ex.Message}");
            hasError = true;
            // Clearing the list on failure keeps entries from an earlier successful load from
            // showing next to the error state.
            tokens.Clear();
        }
        finally
        {
            isLoading = false;
            StateHasChanged();
        }
    }

    private void ShowCreateTokenModal()
    {
        // Reset form
        newTokenName = "";
        newTokenRootDir = "/";
        // A new instance on each open, so permission checkboxes ticked in an earlier, cancelled
        // attempt do not carry over.
        newTokenPermissions = CreateDefaultReadOnlyPermissions();
        newNeverExpire = true;
        // Reset display inputs for expire
        newExpiresValue = null;
        newExpiresUnit = TimeUnit.Day;
        // Reset time component inputs
        newExpiresYears = 0;
        newExpiresMonths = 0;
        newExpiresDays = 0;
        newExpiresHours = 0;
        newExpiresMinutes = 0;
        newExpiresSeconds = 0;
        newEnableGrpcLog = true;
        newEnableStreamFileLog = true;
        
        showCreateModal = true;
        StateHasChanged();
    }

    private void CancelCreate()
    {
        showCreateModal = false;
        newTokenName = "";
        newTokenRootDir = "/";
        newTokenPermissions = CreateDefaultReadOnlyPermissions();
        newNeverExpire = true;
        // Reset display inputs for expire
        newExpiresValue = null;
        newExpiresUnit = TimeUnit.Day;
        // Reset time component inputs
        newExpiresYears = 0;
        newExpiresMonths = 0;
        newExpiresDays = 0;
        newExpiresHours = 0;
        newExpiresMinutes = 0;
        newExpiresSeconds = 0;
        newEnableGrpcLog = true;
        newEnableStreamFileLog = true;
        StateHasChanged();
    }

    private async Task CreateTokenAsync()
    {
        // A blank name ends the call silently, without a toast and with the modal left open.
        if (string.IsNullOrWhiteSpace(newTokenName)) return;
        // A blank root directory falls back to the drive root.
        if (string.IsNullOrWhiteSpace(newTokenRootDir)) newTokenRootDir = "/";

        isCreatingToken = true;
        StateHasChanged();

        try
        {
            // Creation reads only the single value-and-unit inputs; the year-to-second component
            // fields play no part here. A null result, from never-expire or a missing or
            // non-positive value, is passed to the service as is.
            var expiresIn = GetExpiresInSeconds(newNeverExpire, newExpiresValue, newExpiresUnit);
            var newToken = await CloudDriveService.CreateTokenAsync(newTokenRootDir, newTokenPermissions, newTokenName, expiresIn, newEnableGrpcLog, newEnableStreamFileLog);
            
            // Add to local tokens list immediately
            tokens.Add(newToken);
            
            // Close modal and reset form
            showCreateModal = false;
            newTokenName = "";
            newTokenRootDir = "/";
            newTokenPermissions = CreateDefaultReadOnlyPermissions();
            newNeverExpire = true;
            newExpiresValue = null;
            newExpiresUnit = TimeUnit.Day;
            newEnableGrpcLog = true;
            newEnableStreamFileLog = true;
            
            // On failure the catch block leaves the modal open with every input intact, so the
            // user can correct and resubmit.
            ToastService.ShowSuccess(Localizer["TokenCreatedSuccessfully"].ToString(), 5000);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error creating token: {ex.Message}");
            ToastService.ShowError(Localizer["ErrorCreatingToken"].ToString(), 5000);
        }
        finally
        {
            isCreatingToken = false;
            StateHasChanged();
        }
    }

    private void ShowEditTokenModal(TokenInfo token)
    {
        editingToken = token;
        editTokenName = token.FriendlyName;
        editTokenRootDir = token.RootDir;
        // Cloning keeps checkbox edits from altering the listed token's permissions before Save
        // succeeds; a token without permissions starts from a fresh default set.
        editTokenPermissions = token.Permissions?.Clone() ?? new TokenPermissions();
        
        // Initialize expires settings
        editEnableGrpcLog = token.EnableGrpcLog;
        editEnableStreamFileLog = token.EnableStreamFileLog;
        
        // Reset time component inputs
        if (token.ExpiresIn == 0)
        {
            editNeverExpire = true;
            editExpiresValue = null;
            editExpiresUnit = TimeUnit.Day;
            editExpiresYears = 0;
            editExpiresMonths = 0;
            editExpiresDays = 0;
            editExpiresHours = 0;
            editExpiresMinutes = 0;
            editExpiresSeconds = 0;
        }
        else
        {
            editNeverExpire = false;
            
            // Decompose into time components
            var (years, months, days, hours, minutes, seconds) = DecomposeSecondsToTimeComponents(token.ExpiresIn);
            editExpiresYears = years;
            editExpiresMonths = months;
            editExpiresDays = days;
            editExpiresHours = hours;
            editExpiresMinutes = minutes;
            editExpiresSeconds = seconds;
            
            // Also set value and unit fields
            var (expiresValue, expiresUnit) = NormalizeExpiresDisplay(token.ExpiresIn);
            // The value and unit are filled too, although SaveTokenAsync computes the expiry only
            // from the component fields.
            editExpiresValue = expiresValue;
            editExpiresUnit = expiresUnit;
        }
        
        showEditModal = true;
        StateHasChanged();
    }

    private async Task SaveTokenAsync()
    {
        if (editingToken == null || string.IsNullOrWhiteSpace(editTokenName)) return;
        if (string.IsNullOrWhiteSpace(editTokenRootDir)) editTokenRootDir = "/";

        isSavingToken = true;
        StateHasChanged();

        try
        {
            // Compute from time component inputs
            var expiresIn = GetExpiresInSecondsFromTimeInputs(editNeverExpire, editExpiresYears, editExpiresMonths, editExpiresDays, editExpiresHours, editExpiresMinutes, editExpiresSeconds);
            var updatedToken = await CloudDriveService.ModifyTokenAsync(editingToken.Token, editTokenRootDir, editTokenPermissions, editTokenName, expiresIn, editEnableGrpcLog, editEnableStreamFileLog);
            
            // Update the token in the local list
            var index = tokens.FindIndex(t => t.Token == editingToken.Token);
            if (index >= 0)
            {
                tokens[index] = updatedToken;
            }
            
            // Close edit modal
            showEditModal = false;
            // This line runs only after success; on failure the modal and editingToken stay as
            // they were so the user can retry.
            editingToken = null;
            
            ToastService.ShowSuccess(Localizer["TokenUpdatedSuccessfully"].ToString(), 5000);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error updating token: {ex.Message}");
            ToastService.ShowError(Localizer["ErrorUpdatingToken"].ToString(), 5000);
        }
        finally
        {
            isSavingToken = false;
            StateHasChanged();
        }
    }

    private void CancelEdit()
    {
        showEditModal = false;
        editingToken = null;
        editTokenName = "";
        editTokenRootDir = "";
        // A fresh empty set rather than the read-only default, since the next edit open overwrites
        // it with a clone of that token's permissions.
        editTokenPermissions = new TokenPermissions();
        editNeverExpire = true;
        // Reset display inputs for expire
        editExpiresValue = null;
        editExpiresUnit = TimeUnit.Day;
        // Reset time component inputs
        editExpiresYears = 0;
        editExpiresMonths = 0;
        editExpiresDays = 0;
        editExpiresHours = 0;
        editExpiresMinutes = 0;
        editExpiresSeconds = 0;
        editEnableGrpcLog = true;
        editEnableStreamFileLog = true;
        StateHasChanged();
    }

    private void ShowDeleteTokenConfirm(TokenInfo token)
    {
        tokenToDelete = token;
        showDeleteConfirm = true;
        StateHasChanged();
    }

    private async Task ConfirmDeleteAsync()
    {
        if (tokenToDelete == null) return;

        isDeletingToken = true;
        StateHasChanged();

        try
        {
            await CloudDriveService.RemoveTokenAsync(tokenToDelete.Token);
            
            // Remove from local tokens list immediately
            tokens.RemoveAll(t => t.Token == tokenToDelete.Token);
            
            ToastService.ShowSuccess(Localizer["TokenDeletedSuccessfully"].ToString(), 5000);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error deleting token: {ex.Message}");
            ToastService.ShowError(Localizer["ErrorDeletingToken"].ToString(), 5000);
        }
        finally
        {
            isDeletingToken = false;
            // The confirmation closes in the finally block, so it closes after a failed delete as
            // well, with the error toast as the only signal.
            showDeleteConfirm = false;
            tokenToDelete = null;
            StateHasChanged();
        }
    }

    private void CancelDelete()
    {
        showDeleteConfirm = false;
        tokenToDelete = null;
        StateHasChanged();
    }

    private void OpenFolderSelector()
    {
        // The flag must be set before the selector opens because OnFolderSelected reads it to
        // choose the target field.
        isEditingMode = false;
        showFolderSelector = true;
    }

    private void OpenEditFolderSelector()
    {
        isEditingMode = true;
        showFolderSelector = true;
    }

    private Task OnFolderSelected(string selectedPath)
    {
        if (isEditingMode)
        {
            editTokenRootDir = selectedPath;
        }
        else
        {
            newTokenRootDir = selectedPath;
        }
        showFolderSelector = false;
        StateHasChanged();
        // Returns a finished Task because no asynchronous work is done, while keeping a
        // Task-returning callback shape.
        return Task.CompletedTask;
    }

    private async Task CopyTokenToClipboard(string token)
    {
        try
        {
            // Depends on a JavaScript function named copyToClipboard being available on the page;
            // errors raised on the JavaScript side arrive as exceptions and lead to the error
            // toast.
            await JSRuntime.InvokeVoidAsync("copyToClipboard", token);
            ToastService.ShowSuccess(Localizer["TokenCopiedToClipboard"].ToString(), 5000);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error copying token to clipboard: {ex.Message}");
            ToastService.ShowError(Localizer["ErrorCopyingToken"].ToString(), 5000);
        }
    }

    private string FormatExpiry(ulong expiresInSeconds)
    {
        // Only the largest whole unit is shown, truncated: 90,000 seconds is 1.04 days and gives
        // "1" plus the localized Days text, and 5,400 seconds gives "1" plus Hours.
        var timeSpan = TimeSpan.FromSeconds(expiresInSeconds);
        
        if (timeSpan.TotalDays >= 1)
        {
            return $"{(int)timeSpan.TotalDays} {Localizer["Days"]}";
        }
        else if (timeSpan.TotalHours >= 1)
        {
            return $"{(int)timeSpan.TotalHours} {Localizer["Hours"]}";
        }
        else if (timeSpan.TotalMinutes >= 1)
        {
            return $"{(int)timeSpan.TotalMinutes} {Localizer["Minutes"]}";
        }
        else
        {
            return $"{(int)timeSpan.TotalSeconds} {Localizer["Seconds"]}";
        }
    }

    // Helper method to create a default read-only permission set for tokens
    private TokenPermissions CreateDefaultReadOnlyPermissions()
    {
        // Grants listing, searching, reading, property and space queries only.
        return new TokenPermissions
        {
            AllowList = true,
            AllowSearch = true,
            AllowListLocal = true,
            AllowRead = true,
            AllowViewProperties = true,
            AllowGetSpaceInfo = true
            // All write operations (AllowWrite, AllowCreateFile, AllowCreateFolder, AllowDelete)
            // and management operations (AllowTokenManagement, AllowPasswordManagement) remain false by default
        };
    }

    // UI time unit helper for tokens
    private enum TimeUnit { Second, Minute, Hour, Day, Month, Year }

    // Convert never-expire + number/unit to seconds (nullable for tokens)
    private ulong? GetExpiresInSeconds(bool never, int? value, TimeUnit unit)
    {
        // Never-expire, a missing value and a zero or negative value all give null, so no seconds
        // figure is produced for them.
        if (never || value == null || value <= 0)
            return null;

        try
        {
            // The cast cannot fail at this point because value is already known to be positive;
            // the checked multiplications below are what can overflow.
            ulong baseVal = checked((ulong)value.Value);
            // Months count as 30 days and years as 365 days, the same factors used by
            // NormalizeExpiresDisplay and DecomposeSecondsToTimeComponents; for example, 2 Month
            // gives 2 × 30 × 86,400 = 5,184,000 seconds.
            ulong seconds = unit switch
            {
                TimeUnit.Second => baseVal,
                TimeUnit.Minute => checked(baseVal * 60UL),
                TimeUnit.Hour => checked(baseVal * 3600UL),
                TimeUnit.Day => checked(baseVal * 86400UL),
                TimeUnit.Month => checked(baseVal * 30UL * 86400UL),
                TimeUnit.Year => checked(baseVal * 365UL * 86400UL),
                _ => baseVal
            };
            return seconds;
        }
        catch
        {
            // On overflow, clamp to max allowed
            return ulong.MaxValue;
        }
    }

    // Normalize seconds back to an integer + unit for a friendly display in the UI (tokens)
    private (int value, TimeUnit unit) NormalizeExpiresDisplay(ulong seconds)
    {
        const ulong SecondsPerYear = 365UL * 24UL * 3600UL;
        const ulong SecondsPerMonth = 30UL * 24UL * 3600UL;
        const ulong SecondsPerDay = 24UL * 3600UL;
        const ulong SecondsPerHour = 3600UL;
        const ulong SecondsPerMinute = 60UL;

        // Tests go from the largest unit down, so the first unit that divides evenly wins.
        // 31,536,000 seconds becomes 1 Year, and 7,776,000 (90 days) is not a whole year but is 3
        // Month.
        if (seconds % SecondsPerYear == 0)
            return ((int)(seconds / SecondsPerYear), TimeUnit.Year);
        if (seconds % SecondsPerMonth == 0)
            return ((int)(seconds / SecondsPerMonth), TimeUnit.Month);
        if (seconds % SecondsPerDay == 0)
            return ((int)(seconds / SecondsPerDay), TimeUnit.Day);
        if (seconds % SecondsPerHour == 0)
            return ((int)(seconds / SecondsPerHour), TimeUnit.Hour);
        if (seconds % SecondsPerMinute == 0)
            return ((int)(seconds / SecondsPerMinute), TimeUnit.Minute);
        // Reached only when no larger unit divides the total evenly; for example, 90 seconds is
        // not a whole minute and is returned as 90 Second.
        return ((int)seconds, TimeUnit.Second);
    }

    // Convert time component inputs (never-expire + years/months/days/hours/minutes/seconds) to total seconds (tokens)
    private ulong? GetExpiresInSecondsFromTimeInputs(bool neverExpire, int years, int months, int days, int hours, int minutes, int seconds)
    {
        // The checkbox wins over any component values left in the inputs; 0 means never, while null
        // would leave the expiry unchanged.
        if (neverExpire)
            return 0;

        try
        {
            // Calculate total seconds from the time component inputs
            ulong totalSeconds = 0;
            // The casts are inside the checked expressions, so a negative component throws
            // OverflowException here and also leads to the null return below.
            totalSeconds = checked(totalSeconds + (ulong)years * 365UL * 24UL * 3600UL);
            totalSeconds = checked(totalSeconds + (ulong)months * 30UL * 24UL * 3600UL);
            totalSeconds = checked(totalSeconds + (ulong)days * 24UL * 3600UL);
            totalSeconds = checked(totalSeconds + (ulong)hours * 3600UL);
            totalSeconds = checked(totalSeconds + (ulong)minutes * 60UL);
            totalSeconds = checked(totalSeconds + (ulong)seconds);

            // All-zero components give null, which leaves the expiry unchanged.
            // Unlike the create path, overflow here also returns null instead of clamping.
            return totalSeconds > 0 ? totalSeconds : null;
        }
        catch (OverflowException)
        {
            return null;
        }
    }

    // Decompose total seconds into display components for the time inputs (tokens)
    private (int years, int months, int days, int hours, int minutes, int seconds) DecomposeSecondsToTimeComponents(ulong totalSeconds)
    {
        // These factors must match those in GetExpiresInSecondsFromTimeInputs, so that decomposing
        // a total and summing the parts back gives the same seconds.
        const ulong SecondsPerYear = 365UL * 24UL * 3600UL;
        const ulong SecondsPerMonth = 30UL * 24UL * 3600UL;
        const ulong SecondsPerDay = 24UL * 3600UL;
        const ulong SecondsPerHour = 3600UL;
        const ulong SecondsPerMinute = 60UL;

        // Each step takes the whole count of one unit and keeps the remainder for the next,
        // smaller unit; months therefore never exceed 12 and days never exceed 29.
        ulong remaining = totalSeconds;
        
        int years = (int)(remaining / SecondsPerYear);
        remaining %= SecondsPerYear;
        
        int months = (int)(remaining / SecondsPerMonth);
        remaining %= SecondsPerMonth;
        
        int days = (int)(remaining / SecondsPerDay);
        remaining %= SecondsPerDay;
        
        int hours = (int)(remaining / SecondsPerHour);
        remaining %= SecondsPerHour;
        
        int minutes = (int)(remaining / SecondsPerMinute);
        remaining %= SecondsPerMinute;
        
        // What is left is below 60, so this cast cannot lose data.
        int seconds = (int)remaining;

        return (years, months, days, hours, minutes, seconds);
    }
}
