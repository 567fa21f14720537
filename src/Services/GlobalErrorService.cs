using Microsoft.Extensions.Localization;
using Grpc.Core;
using CloudDriveModern.Resources;
using Microsoft.JSInterop;

namespace CloudDriveModern.Services;

public enum GlobalErrorType
{
    General,
    NetworkConnection,
    PermissionDenied,
    PaymentRequired,
    Technical
}

public class GlobalErrorService
{
    private readonly IServiceProvider _serviceProvider;
    private int _suppressDepth;
    private bool _stateBeforeSuppress;
    
    // Suppress error dialogs for background operations
    public bool SuppressErrorDialogs { get; set; } = false;
    
    public event Action<string, GlobalErrorType>? OnErrorOccurred;

    public GlobalErrorService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public Exception HandleException(Exception exception, bool popupErrorBox = true, string? fallbackMessage = null)
    {
        // Override popupErrorBox if error suppression is enabled
        if (SuppressErrorDialogs)
        {
            popupErrorBox = false;
        }
        
        // Cancellation is returned unchanged and never shows a dialog, even when popupErrorBox is
        // true.
        if (exception is OperationCanceledException)
        {
            // Return cancellation exceptions as-is without showing error dialogs
            return exception;
        }

        if (exception is RpcException rpcEx)
        {
            return HandleRpcException(rpcEx, popupErrorBox);
        }

        // For unknown exceptions, show a generic error message
        var errorMessage = !string.IsNullOrEmpty(fallbackMessage) ? fallbackMessage : exception.Message;
        if (popupErrorBox)
        {
            ShowError(errorMessage, GlobalErrorType.General);
        }
        return exception; // Return the processed exception for further handling
    }

    private Exception HandleRpcException(RpcException rpcEx, bool popupErrorBox)
    {
        var localizer = _serviceProvider.GetService<IStringLocalizer<SharedResources>>();

        // An RPC cancel is turned into OperationCanceledException so callers can treat it like any
        // other cancellation.
        if (rpcEx.StatusCode == StatusCode.Cancelled)
        {
            // Convert RPC cancellation to OperationCanceledException
            var message = localizer?["OperationCancelledError"] ?? "The operation was cancelled.";
            return new OperationCanceledException(message, rpcEx);
        }

        if (rpcEx.StatusCode == StatusCode.DeadlineExceeded)
        {
            var message = localizer?["ServerTimeoutError"] ?? "The server is not responding. Please check if the CloudDrive service is running and try again.";
            if (popupErrorBox)
            {
                ShowError(message, GlobalErrorType.NetworkConnection);
            }
            return new TimeoutException(message, rpcEx);
        }

        if (rpcEx.StatusCode == StatusCode.Unauthenticated)
        {
            // Handle authentication errors - redirect to login
            HandleAuthenticationError();
            var message = localizer?["AuthenticationExpiredError"] ?? "Your session has expired. Please login again.";
            if (popupErrorBox)
            {
                ShowError(message, GlobalErrorType.General);
            }
            return new UnauthorizedAccessException(message, rpcEx);
        }
        
        // Check for network connection issues that cause "TypeError: Failed to fetch"
        if (rpcEx.StatusCode == StatusCode.Internal)
        {
            // The gRPC-Web transport reports a failed browser fetch as Internal with this text in
            // the detail; other Internal errors fall through to the generic handling.
            if (rpcEx.Status.Detail.Contains("TypeError: Failed to fetch"))
            {
                var message = localizer?["NetworkConnectionError"] ?? "Network connection error. Please check your internet connection and ensure the CloudDrive service is running.";
                if (popupErrorBox) 
                {
                    ShowError(message, GlobalErrorType.NetworkConnection);
                }
                return new InvalidOperationException(message, rpcEx);
            }
        }

        if (rpcEx.StatusCode == StatusCode.Unavailable)
        {
            var message = localizer?["ServerUnavailableError"] ?? "The CloudDrive server is unavailable. Please check if the service is running.";
            if (popupErrorBox)
            {
                ShowError(message, GlobalErrorType.NetworkConnection);
            }
            return new InvalidOperationException(message, rpcEx);
        }

        // Handle specific payment/subscription errors
        if (rpcEx.StatusCode == StatusCode.PermissionDenied)
        {
            
            // Check for invalid user plan error
            if (rpcEx.Status.Detail == "invalid user plan")
            {
                var baseMessage = localizer?["InvalidUserPlanError"] ?? "Your current plan does not allow this operation. Please upgrade your plan to continue.";
                
                if (popupErrorBox)
                {
                    ShowError(baseMessage, GlobalErrorType.PermissionDenied);
                }
                
                // Return a more specific exception that can be handled by callers
                var upgradeMessage = baseMessage + " Click 'Upgrade Plan' to go to the Membership page.";
                return new UnauthorizedAccessException(upgradeMessage, rpcEx);
            }
        }
        
        // Return already-exists and not-found errors unchanged without showing error dialogs
        if (rpcEx.StatusCode == StatusCode.AlreadyExists || rpcEx.StatusCode == StatusCode.NotFound)
        {
            // These are returned as the original RpcException without a dialog, so callers can
            // check the status code themselves.
            return rpcEx; // Return the original exception without modification
        }

        // For all other error cases, use the gRPC exception's detail message as is
        var finalErrorMessage = !string.IsNullOrEmpty(rpcEx.Status.Detail) ? rpcEx.Status.Detail : rpcEx.Message;

        if (popupErrorBox)
        {
            ShowError(finalErrorMessage, GlobalErrorType.General);
        }
        return new InvalidOperationException(finalErrorMessage, rpcEx);
    }

    private void HandleAuthenticationError()
    {
        // Clear authentication and redirect to login
        _ = Task.Run(async () =>
        {
            try
            {
                // Step 1: Clear service caches first
                try
                {
                    // Services are resolved one at a time and may be absent; a failure here is
                    // logged and does not stop the token clean-up.
                    var accountStatusService = _serviceProvider.GetService<AccountStatusService>();
                    var pushMessageService = _serviceProvider.GetService<PushMessageService>();
                    
                    accountStatusService?.ClearCache();
                    pushMessageService?.ClearData();
                }
                catch (Exception cacheEx)
                {
                    Console.WriteLine($"[WARNING] GlobalErrorService: Error clearing service data: {cacheEx.Message}");
                }
                
                // Step 2: Clear ALL authentication data thoroughly
                // Try to resolve AuthenticationService from the scoped provider
                var authService = _serviceProvider.GetService<AuthenticationService>();
                
                if (authService != null)
                {
                    await authService.ClearAllLocalStorageAsync();
                    
                    // Step 3: Additional wait to ensure all operations complete
                    await Task.Delay(100);
                    
                    // Step 4: Last resort - force remove token directly
                    await authService.RemoveTokenAsync();
                    
                    // Step 5: Final wait
                    await Task.Delay(100);
                }
                else
                {
                    Console.WriteLine($"[ERROR] GlobalErrorService: Could not resolve AuthenticationService");
                    // Throwing here sends control to the handler below, which reloads the page as
                    // the fallback reset.
                    throw new InvalidOperationException("Could not resolve AuthenticationService");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] GlobalErrorService: Failed to clear authentication: {ex.Message}");
                // As last resort, try to reload the page to reset all state
                try
                {
                    var jsRuntime = _serviceProvider.GetService<IJSRuntime>();
                    if (jsRuntime != null)
                    {
                        await jsRuntime.InvokeVoidAsync("location.reload");
                    }
                }
                catch (Exception reloadEx)
                {
                    Console.WriteLine($"[ERROR] GlobalErrorService: Failed to reload page: {reloadEx.Message}");
                }
            }
        });
    }
    
    private void ShowError(string message, GlobalErrorType errorType)
    {
        // This is checked again here because ShowCustomError reaches this method without going
        // through HandleException.
        if (!SuppressErrorDialogs)
        {
            OnErrorOccurred?.Invoke(message, errorType);
        }
        else
        {
            // Log suppressed errors for debugging
            System.Console.WriteLine($"[SUPPRESSED ERROR] {errorType}: {message}");
        }
    }

    /// <summary>
    /// Executes an async operation and handles any exceptions with proper error popup control
    /// </summary>
    public async Task<bool> TryExecuteAsync(Func<Task> operation, string? fallbackMessage = null)
    {
        try
        {
            await operation();
            return true;
        }
        catch (Exception ex)
        {
            // The handled exception is discarded; callers only see false, or default for the
            // generic overload.
            HandleException(ex, true, fallbackMessage);
            return false;
        }
    }

    /// <summary>
    /// Executes an async operation and returns the result, handling exceptions with proper error popup control
    /// </summary>
    public async Task<T?> TryExecuteAsync<T>(Func<Task<T>> operation, string? fallbackMessage = null)
    {
        try
        {
            return await operation();
        }
        catch (Exception ex)
        {
            HandleException(ex, true, fallbackMessage);
            return default;
        }
    }

    /// <summary>
    /// Manually shows an error popup with custom message and type
    /// </summary>
    public void ShowCustomError(string message, GlobalErrorType errorType = GlobalErrorType.General)
    {
        ShowError(message, errorType);
    }
    
    /// <summary>
    /// Temporarily suppress error dialogs for background operations
    /// </summary>
    public async Task WithSuppressedErrorsAsync(Func<Task> operation)
    {
        // The value from before the first active call is restored in finally when the last active
        // call ends, so nested or overlapping calls and exceptions leave the flag as it was. The
        // flag is shared by everything that uses this instance while the operation runs.
        if (_suppressDepth++ == 0) _stateBeforeSuppress = SuppressErrorDialogs;
        try
        {
            SuppressErrorDialogs = true;
            await operation();
        }
        finally
        {
            if (--_suppressDepth == 0) SuppressErrorDialogs = _stateBeforeSuppress;
        }
    }
    
    /// <summary>
    /// Temporarily suppress error dialogs for background operations with return value
    /// </summary>
    public async Task<T?> WithSuppressedErrorsAsync<T>(Func<Task<T>> operation)
    {
        if (_suppressDepth++ == 0) _stateBeforeSuppress = SuppressErrorDialogs;
        try
        {
            SuppressErrorDialogs = true;
            return await operation();
        }
        finally
        {
            if (--_suppressDepth == 0) SuppressErrorDialogs = _stateBeforeSuppress;
        }
    }
}
