using CloudDriveSrv.Protos;
using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.Logging;

namespace CloudDriveModern.Services;

/// <summary>
/// Service for managing account status information
/// </summary>
public class AccountStatusService
{
    /// <summary>
    /// Holds no login state of its own: authentication is asked of AuthenticationService on every
    /// fetch that misses the cache, and the token is pushed into CloudDriveService before each
    /// call.
    /// </summary>
    private readonly CloudDriveService _cloudDriveService;
    private readonly AuthenticationService _authenticationService;
    private readonly ILogger<AccountStatusService> _logger;
    
    /// <summary>
    /// A cached status counts as fresh only while _lastFetchTime is set and younger than
    /// _cacheExpiry; both fields are always cleared together.
    /// </summary>
    private AccountStatusResult? _cachedAccountStatus;
    private DateTime? _lastFetchTime;
    private readonly TimeSpan _cacheExpiry = TimeSpan.FromMinutes(5); // Cache for 5 minutes
    /// <summary>
    /// Only a plain flag, not a lock: a second caller arriving while a fetch is awaited gets the
    /// current cache, which may be null, instead of waiting for the result.
    /// </summary>
    private bool _isRefreshing = false;
    
    /// <summary>
    /// Event raised when account status is updated
    /// </summary>
    public event Action<AccountStatusResult?>? AccountStatusUpdated;
    
    public AccountStatusService(
        CloudDriveService cloudDriveService,
        AuthenticationService authenticationService,
        ILogger<AccountStatusService> logger)
    {
        _cloudDriveService = cloudDriveService;
        _authenticationService = authenticationService;
        _logger = logger;
    }
    
    /// <summary>
    /// Get account status with caching and auto-refresh
    /// </summary>
    /// <param name="forceRefresh">Force refresh even if cache is valid</param>
    /// <returns>Account status or null if not available</returns>
    public async Task<AccountStatusResult?> GetAccountStatusAsync(bool forceRefresh = false)
    {
        try
        {
            // Check if cache is valid
            if (!forceRefresh && 
                _cachedAccountStatus != null && 
                _lastFetchTime.HasValue && 
                DateTime.UtcNow - _lastFetchTime.Value < _cacheExpiry)
            {
                // A forced refresh skips this check; it still has to pass the authentication test
                // and the in-flight test below.
                return _cachedAccountStatus;
            }
            
            // Check if user is authenticated
            var isAuthenticated = await _authenticationService.IsAuthenticatedAsync();
            if (!isAuthenticated)
            {
                _logger.LogWarning("User not authenticated, cannot fetch account status");
                // Losing the token drops the cache without raising AccountStatusUpdated, so
                // subscribers keep showing the last status until ClearCache runs.
                _cachedAccountStatus = null;
                _lastFetchTime = null;
                return null;
            }
            
            // Avoid multiple simultaneous requests
            if (_isRefreshing)
            {
                // Returns before the flag is set, so the finally block below never resets a flag
                // that another call owns.
                return _cachedAccountStatus;
            }
            
            _isRefreshing = true;
            
            try
            {
                // Set authentication token
                var token = await _authenticationService.GetTokenAsync();
                _logger.LogInformation("Retrieved auth token: {HasToken}", !string.IsNullOrEmpty(token));
                
                if (!string.IsNullOrEmpty(token))
                {
                    // The fetch still goes ahead without a token; the server then answers
                    // Unauthenticated, which is caught below and clears the cache.
                    _cloudDriveService.SetJwtToken(token);
                    _logger.LogInformation("JWT token set in CloudDriveService");
                }
                else
                {
                    _logger.LogWarning("No auth token available for gRPC call");
                }
                
                // Fetch account status
                var emptyRequest = new Empty();
                var accountStatus = await _cloudDriveService.GetAccountStatusAsync(emptyRequest);
                
                // Cache the result
                _cachedAccountStatus = accountStatus;
                // UTC is used so that the age check is not affected by local clock or time zone
                // shifts.
                _lastFetchTime = DateTime.UtcNow;
                
                _logger.LogInformation(
                    "Account status refreshed successfully for user: {Username}",
                    accountStatus?.UserName ?? "Unknown"
                );
                
                // Notify subscribers
                AccountStatusUpdated?.Invoke(_cachedAccountStatus);
                
                return _cachedAccountStatus;
            }
            catch (Grpc.Core.RpcException ex) when (ex.StatusCode == Grpc.Core.StatusCode.Unauthenticated)
            {
                // An Unauthenticated reply means the stored token is no longer accepted, so stale
                // data is discarded rather than shown, and subscribers are not notified.
                _logger.LogWarning("Authentication failed while fetching account status: {Message}", ex.Message);
                
                // Clear cache on authentication failure
                _cachedAccountStatus = null;
                _lastFetchTime = null;
                
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ex,
                    "Error fetching account status: {Message}",
                    ex.Message
                );
                
                // Return cached data if available, even if it's stale
                if (_cachedAccountStatus != null)
                {
                    // Any other failure keeps the old entry and its old timestamp, so the next
                    // call tries again while this one still gets usable data.
                    _logger.LogInformation("Returning cached account status due to fetch error");
                    return _cachedAccountStatus;
                }
                
                return null;
            }
            finally
            {
                // Always clears the flag, whatever the outcome; if it stayed set, every later
                // uncached call would return the cache without fetching.
                _isRefreshing = false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Unexpected error in GetAccountStatusAsync: {Message}",
                ex.Message
            );
            // Reached only through failures outside the inner try, such as the authentication
            // check throwing.
            return _cachedAccountStatus; // Return cached data as fallback
        }
    }
    
    /// <summary>
    /// Force refresh account status from server
    /// </summary>
    /// <returns>Updated account status</returns>
    public async Task<AccountStatusResult?> RefreshAccountStatusAsync()
    {
        _logger.LogInformation("Forcing account status refresh");
        return await GetAccountStatusAsync(forceRefresh: true);
    }
    
    /// <summary>
    /// Get cached account status without fetching from server
    /// </summary>
    /// <returns>Cached account status or null</returns>
    public AccountStatusResult? GetCachedAccountStatus()
    {
        return _cachedAccountStatus;
    }
    
    /// <summary>
    /// Clear cached account status
    /// </summary>
    public void ClearCache()
    {
        _logger.LogInformation("Clearing account status cache");
        _cachedAccountStatus = null;
        _lastFetchTime = null;
        // Resetting the flag here lets a fetch start at once even if an earlier one is still
        // awaited; whichever finishes last overwrites the cache.
        _isRefreshing = false;  // 重置刷新状态
        
        // Notify subscribers that cache was cleared
        AccountStatusUpdated?.Invoke(null);
    }
    
    /// <summary>
    /// Restart service - clear all data and optionally fetch fresh data
    /// </summary>
    /// <param name="fetchImmediately">Whether to immediately fetch fresh data after clearing</param>
    public async Task RestartServiceAsync(bool fetchImmediately = true)
    {
        try
        {
            _logger.LogInformation("Restarting AccountStatusService and clearing old data...");
            
            // Clear all cached data and reset state
            ClearCache();
            
            if (fetchImmediately)
            {
                _logger.LogInformation("Fetching fresh account status after restart...");
                // The result is discarded here; callers get it through AccountStatusUpdated or
                // GetCachedAccountStatus.
                await GetAccountStatusAsync(forceRefresh: true);
            }
            
            _logger.LogInformation("AccountStatusService restarted successfully with clean state");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error restarting AccountStatusService: {Message}", ex.Message);
        }
    }
    
    /// <summary>
    /// Check if cache is expired
    /// </summary>
    /// <returns>True if cache is expired or doesn't exist</returns>
    public bool IsCacheExpired()
    {
        // Uses >= so that an entry exactly five minutes old counts as expired, matching the < test
        // in GetAccountStatusAsync.
        return !_lastFetchTime.HasValue || DateTime.UtcNow - _lastFetchTime.Value >= _cacheExpiry;
    }
    
    /// <summary>
    /// Get cache age in minutes
    /// </summary>
    /// <returns>Cache age in minutes or null if no cache</returns>
    public double? GetCacheAgeMinutes()
    {
        if (!_lastFetchTime.HasValue)
            return null;
            
        return (DateTime.UtcNow - _lastFetchTime.Value).TotalMinutes;
    }
    
    /// <summary>
    /// Extract membership icon from account status
    /// </summary>
    /// <param name="accountStatus">Account status information</param>
    /// <returns>Font Awesome icon class name</returns>
    public static string GetMembershipIcon(AccountStatusResult? accountStatus)
    {
        if (accountStatus?.AccountPlan?.PlanName == null)
            return "fas fa-user"; // Default user icon
            
        // Matching is by substring and not case sensitive, and the premium test runs first, so a
        // name containing both "pro" and "lifetime" gets the gem icon.
        var planName = accountStatus.AccountPlan.PlanName.ToLower();
        
        // Check for premium plans
        if (planName.Contains("premium") || planName.Contains("pro") || 
            planName.Contains("yearly") || planName.Contains("monthly") || 
            planName.Contains("lite"))
            return "fas fa-gem"; // Diamond for premium plans
            
        // Check for lifetime plans
        if (planName.Contains("lifetime"))
            return "fas fa-crown"; // Crown for lifetime plans
            
        // Default to free plan
        return "fas fa-user";
    }
}
