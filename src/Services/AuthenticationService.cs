using Microsoft.JSInterop;
using System.Text;
using System.Text.Json;

namespace CloudDriveModern.Services;

/// <summary>
/// Simple authentication service for managing user tokens and authentication state
/// </summary>
public class AuthenticationService
{
    private readonly IJSRuntime _jsRuntime;
    /// <summary>
    /// Optional: when absent, tokens live only under the plain "token" key in session or local
    /// storage.
    /// </summary>
    private readonly ServerManagerService? _serverManager;
    
    public event Action<bool>? AuthenticationStateChanged;
    
    public AuthenticationService(IJSRuntime jsRuntime, ServerManagerService? serverManager = null)
    {
        _jsRuntime = jsRuntime;
        _serverManager = serverManager;
    }
    
    /// <summary>
    /// Get the current authentication token
    /// </summary>
    public async Task<string?> GetTokenAsync()
    {
        try
        {
            // Use ServerManager to get token if available
            if (_serverManager != null)
            {
                try
                {
                    // A null result from the server manager is returned as it is; the generic keys
                    // are not read afterwards.
                    return await _serverManager.GetServerTokenAsync();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[DEBUG] AuthenticationService: Failed to get server token: {ex.Message}");
                    // Fall through to legacy token retrieval if ServerManager fails
                    if (_serverManager.IsUsingDefaultServer)
                    {
                        // The generic "token" keys belong to the default server, so they may stand
                        // in only when that server is selected.
                        Console.WriteLine($"[DEBUG] AuthenticationService: Falling back to generic token (on default server)");
                        // Continue to legacy logic below
                    }
                    else
                    {
                        // On any other server, falling back would send another server's token, so
                        // the user is treated as signed out.
                        return null;
                    }
                }
            }
            
            // Try to get from session storage first (for non-remember-me sessions)
            var sessionToken = await _jsRuntime.InvokeAsync<string>("sessionStorage.getItem", "token");
            if (!string.IsNullOrWhiteSpace(sessionToken))
            {
                // Strips surrounding quotes in case the value was stored as a JSON string rather
                // than raw text.
                return sessionToken.Trim('"');
            }
            
            // Then try local storage (for remember-me sessions)
            var localToken = await _jsRuntime.InvokeAsync<string>("localStorage.getItem", "token");
            if (!string.IsNullOrWhiteSpace(localToken))
            {
                return localToken.Trim('"');
            }
            
            return null;
        }
        catch
        {
            // Any interop failure, for example during prerendering before JS is available, is
            // reported as "no token".
            return null;
        }
    }
    
    /// <summary>
    /// Check if user is authenticated (has valid token)
    /// </summary>
    public async Task<bool> IsAuthenticatedAsync()
    {
        var token = await GetTokenAsync();
        // Only checks that a token exists; its expiry and signature are not examined.
        return !string.IsNullOrWhiteSpace(token);
    }
    
    /// <summary>
    /// Set authentication token with optional remember me functionality
    /// </summary>
    public async Task SetTokenAsync(string token, bool rememberMe = false)
    {
        try
        {
            Console.WriteLine($"[DEBUG] AuthenticationService.SetTokenAsync: rememberMe={rememberMe}, hasServerManager={_serverManager != null}");
            
            if (string.IsNullOrWhiteSpace(token))
            {
                // An empty or blank token means sign-out, so the normal removal path runs,
                // including its event.
                await RemoveTokenAsync();
                return;
            }
            
            // Use ServerManager to set token if available
            if (_serverManager != null)
            {
                try
                {
                    Console.WriteLine($"[DEBUG] AuthenticationService.SetTokenAsync: Using ServerManager to save token");
                    await _serverManager.SetServerTokenAsync(token, rememberMe);
                    // Raised only after the save succeeds, so listeners never see a sign-in that
                    // was not stored.
                    AuthenticationStateChanged?.Invoke(true);
                    Console.WriteLine($"[DEBUG] AuthenticationService.SetTokenAsync: Token saved via ServerManager successfully");
                    return;
                }
                catch (Exception ex)
                {
                    // A failed per-server save falls back to the generic keys, which GetTokenAsync
                    // reads only on the default server.
                    Console.WriteLine($"[DEBUG] AuthenticationService: Failed to set server token, falling back: {ex.Message}");
                    // Fall through to legacy token saving if ServerManager fails
                }
            }
            
            // Legacy token saving logic (fallback)
            if (rememberMe)
            {
                // Store in local storage for remember me functionality
                await _jsRuntime.InvokeVoidAsync("localStorage.setItem", "token", token);
                // Also remove from session storage to avoid conflicts
                await _jsRuntime.InvokeVoidAsync("sessionStorage.removeItem", "token");
            }
            else
            {
                // Store in session storage for session-only login
                await _jsRuntime.InvokeVoidAsync("sessionStorage.setItem", "token", token);
                // Also remove from local storage if it exists
                await _jsRuntime.InvokeVoidAsync("localStorage.removeItem", "token");
            }
            
            // Notify subscribers
            AuthenticationStateChanged?.Invoke(true);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] AuthenticationService: Failed to set token: {ex.Message}");
            // Rethrown after logging, unlike the other methods here, so the caller can tell the
            // login was not saved.
            throw;
        }
    }
    
    /// <summary>
    /// Remove authentication token
    /// </summary>
    public async Task RemoveTokenAsync()
    {
        // Use ServerManager to remove token if available
        if (_serverManager != null)
        {
            try
            {
                await _serverManager.RemoveServerTokenAsync();
                
                try
                {
                    // Guarded so that an exception thrown by a subscriber cannot make removal look
                    // failed and start the fallback path.
                    AuthenticationStateChanged?.Invoke(false);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[ERROR] AuthenticationService.RemoveTokenAsync: Event trigger failed: {ex.Message}");
                }
                
                return;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DEBUG] AuthenticationService: Failed to remove server token via ServerManager: {ex.Message}");
                // Fall through to legacy token removal if ServerManager fails
            }
        }
        
        // Legacy token removal logic (fallback)
        await _jsRuntime.InvokeVoidAsync("localStorage.removeItem", "token");
        // Both stores are cleared, since the remember-me choice made at sign-in is not known here.
        await _jsRuntime.InvokeVoidAsync("sessionStorage.removeItem", "token");
        
        try
        {
            AuthenticationStateChanged?.Invoke(false);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] AuthenticationService.RemoveTokenAsync: Event trigger failed: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Clear all local storage data (for logout)
    /// </summary>
    public async Task ClearAllLocalStorageAsync()
    {
        try
        {
            // CRITICAL: Preserve ALL server-related items before clearing
            // These items MUST NOT be cleared as they contain server configurations
            string? serversList = null;
            string? currentServer = null;
            // The legacy token is kept as well, so this clear alone does not sign out the default
            // server; RemoveTokenAsync does that.
            string? defaultToken = null;
            // Collected before clearing because localStorage.clear removes every key, including
            // server settings and tokens for other servers.
            Dictionary<string, string> serverTokens = new();
            
            try
            {
                // Preserve the complete server list
                serversList = await _jsRuntime.InvokeAsync<string>("localStorage.getItem", "clouddrive_servers");
                
                // Preserve the current server URL
                currentServer = await _jsRuntime.InvokeAsync<string>("localStorage.getItem", "clouddrive_current_server");
                
                // Preserve the default token (legacy)
                defaultToken = await _jsRuntime.InvokeAsync<string>("localStorage.getItem", "token");
                
                // Preserve ALL server-specific tokens using a more reliable approach
                // Get all keys that start with 'clouddrive_token_'
                var jsKeys = await _jsRuntime.InvokeAsync<string[]>("eval", @"
                    Object.keys(localStorage).filter(k => k.startsWith('clouddrive_token_'))
                ");
                
                // Keys are read one by one; empty values are skipped and are not restored.
                foreach (var key in jsKeys)
                {
                    var tokenValue = await _jsRuntime.InvokeAsync<string>("localStorage.getItem", key);
                    if (!string.IsNullOrEmpty(tokenValue))
                    {
                        serverTokens[key] = tokenValue;
                    }
                }
                
                Console.WriteLine($"[DEBUG] ClearAllLocalStorageAsync: Preserving {serverTokens.Count} server tokens, defaultToken={(defaultToken != null ? "exists" : "null")}");
            }
            catch (Exception ex)
            {
                // If reading fails partway, only what was gathered so far is restored after the
                // clear.
                Console.WriteLine($"[DEBUG] AuthenticationService: Could not preserve server data: {ex.Message}");
            }
            
            // Clear localStorage completely
            await _jsRuntime.InvokeVoidAsync("localStorage.clear");
            
            // Clear sessionStorage completely
            await _jsRuntime.InvokeVoidAsync("sessionStorage.clear");
            
            // Restore ALL server settings immediately (CRITICAL - must be done together)
            try
            {
                // Restore server list
                if (!string.IsNullOrEmpty(serversList))
                {
                    // Restoring has to follow the clears straight away; any error before this
                    // point would lose the server list for good.
                    await _jsRuntime.InvokeVoidAsync("localStorage.setItem", "clouddrive_servers", serversList);
                }
                
                // Restore current server URL
                if (!string.IsNullOrEmpty(currentServer))
                {
                    await _jsRuntime.InvokeVoidAsync("localStorage.setItem", "clouddrive_current_server", currentServer);
                }
                
                // Restore default token (legacy)
                if (!string.IsNullOrEmpty(defaultToken))
                {
                    await _jsRuntime.InvokeVoidAsync("localStorage.setItem", "token", defaultToken);
                }
                
                // Restore ALL server-specific tokens
                foreach (var kvp in serverTokens)
                {
                    await _jsRuntime.InvokeVoidAsync("localStorage.setItem", kvp.Key, kvp.Value);
                }
                
                Console.WriteLine($"[DEBUG] ClearAllLocalStorageAsync: Restored server data");
            }
            catch (Exception restoreEx)
            {
                // A restore failure is only logged, so some server settings may be left missing.
                Console.WriteLine($"[WARNING] AuthenticationService: Failed to restore server data: {restoreEx.Message}");
            }
            
            // Clear any cached data in memory
            try
            {
                await _jsRuntime.InvokeVoidAsync("eval", @"
                    // Clear any cached data in memory
                    if (window.blazorCulture) {
                        delete window.blazorCulture.cachedData;
                    }
                    // Clear any other cached objects
                    if (window.appCache) {
                        window.appCache.clear();
                    }
                ");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WARNING] AuthenticationService: Failed to clear browser cache: {ex.Message}");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] AuthenticationService: Failed to clear local storage: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Get current username from token (simple implementation)
    /// </summary>
    public async Task<string?> GetUsernameAsync()
    {
        var token = await GetTokenAsync();
        if (string.IsNullOrWhiteSpace(token))
            return null;
            
        try
        {
            // Simple JWT decode to get username (without verification - for display only)
            var parts = token.Split('.');
            // A JWT has exactly three dot-separated parts; anything else is treated as having no
            // username.
            if (parts.Length != 3)
                return null;
                
            // Decode payload (second part, base64url)
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Add padding if needed
            var padding = 4 - (payload.Length % 4);
            if (padding != 4)
                payload += new string('=', padding);
                
            var bytes = Convert.FromBase64String(payload);
            var json = Encoding.UTF8.GetString(bytes);
            
            using var doc = JsonDocument.Parse(json);
            // The username comes from the "sub" claim; a token without one gives null.
            if (doc.RootElement.TryGetProperty("sub", out var subElement))
            {
                return subElement.GetString();
            }
        }
        catch
        {
            // Ignore decode errors
        }
        
        return null;
    }
    
    /// <summary>
    /// Login with username and password using gRPC
    /// </summary>
    public async Task<CloudDriveSrv.Protos.FileOperationResult> LoginAsync(string username, string password, CloudDriveService cloudDriveService)
    {
        try
        {
            // Passes false for the third argument, and the result is not saved here; storing the
            // token is left to the caller.
            var loginResult = await cloudDriveService.LoginAsync(username, password, false);
            
            if (loginResult.Success)
            {
                return loginResult;
            }
            
            Console.WriteLine($"[DEBUG] AuthenticationService: Login failed - {loginResult.ErrorMessage}");
            return loginResult;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] AuthenticationService: Login exception - {ex.Message}");
            return new CloudDriveSrv.Protos.FileOperationResult
            {
                Success = false,
                ErrorMessage = "Login failed: " + ex.Message
            };
        }
    }
}
