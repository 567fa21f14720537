/*
 * Keeps the list of servers the browser app can talk to, which one is current, and a login token
 * for each server, all persisted to browser localStorage and sessionStorage through JS interop.
 * The default server is the app's own base URI. The constructor lets a "server" query parameter
 * choose the current server, and InitializeAsync must then run once to load the saved list and,
 * when that parameter is absent, the saved current server. Public methods pass incoming addresses
 * through NormalizeAddress so that list lookups and token keys agree. List edits raise
 * ServersUpdated and switching raises ServerSwitched.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace CloudDriveModern.Services;

/// <summary>
/// 服务器配置信息
/// </summary>
public class ServerConfig
{
    /// <summary>
    /// Serialized as JSON into localStorage. Address holds the normalized form. LastConnected is
    /// set in UTC when the default entry is inserted and on each switch to a listed server.
    /// </summary>
    public string Address { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
    public DateTime? LastConnected { get; set; }
}

/// <summary>
/// 服务器管理服务
/// </summary>
public class ServerManagerService
{
    private readonly IJSRuntime _jsRuntime;
    private readonly NavigationManager _navigationManager;
    /// <summary>
    /// localStorage keys: the JSON server list, the current address stored as plain text, and the
    /// prefix for the per-server token keys built by GetServerTokenKey.
    /// </summary>
    private const string ServersStorageKey = "clouddrive_servers";
    private const string CurrentServerKey = "clouddrive_current_server";
    private const string TokenPrefix = "clouddrive_token_";
    
    private List<ServerConfig> _servers = new();
    /// <summary>
    /// Empty until the URL parameter or InitializeAsync sets it. CurrentServerAddress falls back to
    /// the default address while it is empty.
    /// </summary>
    private string _currentServerAddress = string.Empty;
    private string _defaultServerAddress = string.Empty;
    private bool _isInitialized;
    
    // Event for server switching - components can subscribe to reload data
    public event Func<string, Task>? ServerSwitched;

    /// <summary>
    /// 服务器列表更新事件
    /// </summary>
    public event Action? ServersUpdated;

    public ServerManagerService(IJSRuntime jsRuntime, NavigationManager navigationManager)
    {
        _jsRuntime = jsRuntime;
        _navigationManager = navigationManager;
        _defaultServerAddress = navigationManager.BaseUri.TrimEnd('/');
        
        // 优先级3：检查URL参数中的server参数（用于从文件预览页面打开时传递服务器信息）
        // 这是最高优先级，覆盖所有其他设置
        var uri = new Uri(navigationManager.Uri);
        var queryParams = System.Web.HttpUtility.ParseQueryString(uri.Query);
        var serverParam = queryParams["server"];
        if (!string.IsNullOrWhiteSpace(serverParam))
        {
            _currentServerAddress = NormalizeAddress(serverParam);
            Console.WriteLine($"[DEBUG] ServerManagerService: Using server from URL parameter: {_currentServerAddress}");
            Console.WriteLine($"[DEBUG] ServerManagerService: Default server is: {_defaultServerAddress}");
        }
        else
        {
            Console.WriteLine($"[DEBUG] ServerManagerService: No server URL parameter, using default: {_defaultServerAddress}");
        }
    }

    /// <summary>
    /// 当前服务器地址
    /// </summary>
    public string CurrentServerAddress => !string.IsNullOrEmpty(_currentServerAddress) 
        ? _currentServerAddress 
        : _defaultServerAddress;

    /// <summary>
    /// 默认服务器地址
    /// </summary>
    public string DefaultServerAddress => _defaultServerAddress;

    /// <summary>
    /// 所有已保存的服务器
    /// </summary>
    public IReadOnlyList<ServerConfig> Servers => _servers.AsReadOnly();

    /// <summary>
    /// 是否使用默认服务器
    /// </summary>
    public bool IsUsingDefaultServer => string.IsNullOrEmpty(_currentServerAddress) || 
                                         _currentServerAddress == _defaultServerAddress;

    /// <summary>
    /// 当前服务器的显示名称
    /// </summary>
    public string CurrentServerDisplayName
    {
        get
        {
            // The lookup is an exact, case-sensitive match on the stored Address. With no match,
            // the name is derived from the address by GetServerDisplayName.
            var server = _servers.FirstOrDefault(s => s.Address == CurrentServerAddress);
            return server?.Name ?? GetServerDisplayName(CurrentServerAddress);
        }
    }

    /// <summary>
    /// 初始化服务器管理器
    /// </summary>
    public async Task InitializeAsync()
    {
        // The flag is also set on failure, so the load runs once per instance and a failed load is
        // not retried.
        if (_isInitialized) return;

        try
        {
            Console.WriteLine($"[DEBUG] ServerManagerService.InitializeAsync: Starting, _currentServerAddress={_currentServerAddress}");
            
            // 优先级1：先加载服务器列表（包含用户手动保存的服务器）
            var serversJson = await _jsRuntime.InvokeAsync<string?>("localStorage.getItem", ServersStorageKey);
            if (!string.IsNullOrEmpty(serversJson))
            {
                // A JSON null deserializes to null and is replaced by an empty list. Malformed
                // JSON throws and is handled by the catch below.
                _servers = JsonSerializer.Deserialize<List<ServerConfig>>(serversJson) ?? new();
                Console.WriteLine($"[DEBUG] ServerManagerService.InitializeAsync: Loaded {_servers.Count} servers from localStorage");
            }
            else
            {
                Console.WriteLine("[DEBUG] ServerManagerService.InitializeAsync: No servers in localStorage");
            }

            // 确保默认服务器在列表中
            EnsureDefaultServerInList();

            // 优先级2：如果没有URL参数，加载当前服务器配置
            if (string.IsNullOrEmpty(_currentServerAddress))
            {
                // SwitchServerAsync stores the current address as plain, already-normalized text,
                // so it is used exactly as read.
                var currentServerJson = await _jsRuntime.InvokeAsync<string?>("localStorage.getItem", CurrentServerKey);
                if (!string.IsNullOrEmpty(currentServerJson))
                {
                    _currentServerAddress = currentServerJson;
                    Console.WriteLine($"[DEBUG] ServerManagerService.InitializeAsync: Loaded current server from localStorage: {_currentServerAddress}");
                }
                else
                {
                    _currentServerAddress = _defaultServerAddress;
                    Console.WriteLine($"[DEBUG] ServerManagerService.InitializeAsync: Using default server: {_currentServerAddress}");
                }
            }
            else
            {
                Console.WriteLine($"[DEBUG] ServerManagerService.InitializeAsync: Keeping URL parameter server: {_currentServerAddress}");
            }

            _isInitialized = true;
            Console.WriteLine($"[DEBUG] ServerManagerService.InitializeAsync: Complete, CurrentServerAddress={CurrentServerAddress}");
        }
        catch (Exception ex)
        {
            // On any failure the current server becomes the default, and the list keeps whatever
            // had been loaded before the exception.
            Console.WriteLine($"[ERROR] ServerManagerService: Failed to initialize: {ex.Message}");
            // 降级处理
            _currentServerAddress = _defaultServerAddress;
            _isInitialized = true;
        }
    }

    /// <summary>
    /// 确保默认服务器在列表中
    /// </summary>
    private void EnsureDefaultServerInList()
    {
        // If the default address is missing, it is inserted at index 0 so it leads the list.
        // Otherwise IsDefault is recomputed for each entry, so an entry saved as default under a
        // different base URI is no longer marked default.
        var hasDefault = _servers.Any(s => s.Address == _defaultServerAddress);
        if (!hasDefault)
        {
            _servers.Insert(0, new ServerConfig
            {
                Address = _defaultServerAddress,
                Name = "Default Server",
                IsDefault = true,
                LastConnected = DateTime.UtcNow
            });
        }
        else
        {
            // 确保默认服务器标记正确
            foreach (var server in _servers)
            {
                server.IsDefault = server.Address == _defaultServerAddress;
            }
        }
    }

    /// <summary>
    /// 保存服务器列表
    /// </summary>
    private async Task SaveServersAsync()
    {
        try
        {
            // The whole list is rewritten each time. Storage errors are only logged, so callers
            // still report success while the in-memory list is ahead of storage.
            var json = JsonSerializer.Serialize(_servers);
            await _jsRuntime.InvokeVoidAsync("localStorage.setItem", ServersStorageKey, json);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] ServerManagerService: Failed to save servers: {ex.Message}");
        }
    }

    /// <summary>
    /// 添加新服务器
    /// </summary>
    public async Task<bool> AddServerAsync(string address, string? name = null)
    {
        if (string.IsNullOrWhiteSpace(address))
            return false;

        address = NormalizeAddress(address);
        
        // 检查是否已存在
        if (_servers.Any(s => s.Address.Equals(address, StringComparison.OrdinalIgnoreCase)))
            return false;

        // Without a name, the label comes from the host and port, for example "nas:8080".
        var server = new ServerConfig
        {
            Address = address,
            Name = name ?? GetServerDisplayName(address),
            IsDefault = false
        };

        _servers.Add(server);
        await SaveServersAsync();
        ServersUpdated?.Invoke();
        return true;
    }

    /// <summary>
    /// 删除服务器
    /// </summary>
    public async Task<bool> RemoveServerAsync(string address)
    {
        if (string.IsNullOrWhiteSpace(address))
            return false;

        // The default server is refused below and always stays in the list.
        address = NormalizeAddress(address);
        
        // 不能删除默认服务器
        if (address.Equals(_defaultServerAddress, StringComparison.OrdinalIgnoreCase))
            return false;
        
        var server = _servers.FirstOrDefault(s => s.Address.Equals(address, StringComparison.OrdinalIgnoreCase));
        if (server == null)
            return false;

        // The steps run in order: remove from the list, delete its token, persist, then switch
        // away if it was current. The list is therefore saved before ServerSwitched handlers run,
        // and ServersUpdated fires last.
        _servers.Remove(server);
        
        // 删除该服务器的Token
        await RemoveServerTokenAsync(address);
        
        await SaveServersAsync();

        // 如果删除的是当前服务器，切换到默认服务器
        if (_currentServerAddress.Equals(address, StringComparison.OrdinalIgnoreCase))
        {
            // SwitchServerAsync writes the default address to storage as the new current server
            // and raises ServerSwitched.
            await SwitchServerAsync(_defaultServerAddress);
        }

        ServersUpdated?.Invoke();
        return true;
    }

    /// <summary>
    /// 修改服务器名称
    /// </summary>
    public async Task<bool> UpdateServerNameAsync(string address, string newName)
    {
        // A null or blank address normalizes to the default server, so it renames the default
        // entry. The new name is not checked.
        address = NormalizeAddress(address);
        var server = _servers.FirstOrDefault(s => s.Address.Equals(address, StringComparison.OrdinalIgnoreCase));
        if (server == null)
            return false;

        server.Name = newName;
        await SaveServersAsync();
        ServersUpdated?.Invoke();
        return true;
    }

    /// <summary>
    /// 切换当前服务器
    /// </summary>
    public async Task<bool> SwitchServerAsync(string address)
    {
        if (string.IsNullOrWhiteSpace(address))
            return false;

        address = NormalizeAddress(address);
        // This is set before any storage call, so the in-memory switch stands even if the
        // localStorage write throws, and that exception propagates to the caller.
        _currentServerAddress = address;

        // 保存当前服务器配置
        await _jsRuntime.InvokeVoidAsync("localStorage.setItem", CurrentServerKey, address);

        // 更新最后连接时间
        var server = _servers.FirstOrDefault(s => s.Address.Equals(address, StringComparison.OrdinalIgnoreCase));
        // Addresses not in the list can still become current. Only listed servers get
        // LastConnected updated and the list saved.
        if (server != null)
        {
            server.LastConnected = DateTime.UtcNow;
            await SaveServersAsync();
        }

        // Trigger server switched event for components to reload data
        if (ServerSwitched != null)
        {
            // With several subscribers, invoking the delegate runs each handler up to its first
            // await and returns only the last handler's Task, which is the one awaited here.
            await ServerSwitched(address);
        }

        return true;
    }

    /// <summary>
    /// 获取服务器的Token
    /// </summary>
    public async Task<string?> GetServerTokenAsync(string? address = null)
    {
        var serverAddress = address ?? CurrentServerAddress;
        // IMPORTANT: Normalize address to match the key used when storing token
        serverAddress = NormalizeAddress(serverAddress);
        
        Console.WriteLine($"[DEBUG] GetServerTokenAsync: originalAddress={address ?? CurrentServerAddress}, normalized={serverAddress}, defaultServer={_defaultServerAddress}");
        
        // 如果是默认服务器，使用原来的token存储方式（兼容性）
        if (serverAddress.Equals(_defaultServerAddress, StringComparison.OrdinalIgnoreCase))
        {
            // For the default server, sessionStorage is read before localStorage, so a
            // session-only login wins over a remembered one. Trim('"') drops surrounding quotes,
            // so a stored value of "abc" wrapped in quotes comes back as abc.
            Console.WriteLine("[DEBUG] GetServerTokenAsync: Using DEFAULT server token storage");
            var sessionToken = await _jsRuntime.InvokeAsync<string?>("sessionStorage.getItem", "token");
            if (!string.IsNullOrWhiteSpace(sessionToken))
                return sessionToken.Trim('"');
            
            var localToken = await _jsRuntime.InvokeAsync<string?>("localStorage.getItem", "token");
            if (!string.IsNullOrWhiteSpace(localToken))
                return localToken.Trim('"');
            
            Console.WriteLine("[DEBUG] GetServerTokenAsync: No token found for default server");
            return null;
        }

        // 其他服务器使用带前缀的key
        var storageKey = GetServerTokenKey(serverAddress);
        // Other servers use the same order, session first and then local, under the key from
        // GetServerTokenKey.
        Console.WriteLine($"[DEBUG] GetServerTokenAsync: Using server-specific key: {storageKey}");
        
        var sessionServerToken = await _jsRuntime.InvokeAsync<string?>("sessionStorage.getItem", storageKey);
        if (!string.IsNullOrWhiteSpace(sessionServerToken))
            return sessionServerToken.Trim('"');
        
        var localServerToken = await _jsRuntime.InvokeAsync<string?>("localStorage.getItem", storageKey);
        if (!string.IsNullOrWhiteSpace(localServerToken))
            return localServerToken.Trim('"');
        
        Console.WriteLine($"[DEBUG] GetServerTokenAsync: No token found for server {serverAddress}");
        return null;
    }

    /// <summary>
    /// 保存服务器的Token
    /// </summary>
    public async Task SetServerTokenAsync(string token, bool rememberMe, string? address = null)
    {
        var serverAddress = address ?? CurrentServerAddress;
        // IMPORTANT: Normalize address to match the key used when storing token
        serverAddress = NormalizeAddress(serverAddress);
        
        Console.WriteLine($"[DEBUG] SetServerTokenAsync: originalAddress={address ?? CurrentServerAddress}, normalized={serverAddress}, defaultServer={_defaultServerAddress}, rememberMe={rememberMe}");
        
        // 如果是默认服务器，使用原来的token存储方式（兼容性）
        if (serverAddress.Equals(_defaultServerAddress, StringComparison.OrdinalIgnoreCase))
        {
            Console.WriteLine("[DEBUG] SetServerTokenAsync: Saving to DEFAULT server token storage");
            // rememberMe writes the token to localStorage and removes it from sessionStorage;
            // otherwise it does the reverse. Each key thus holds a token in only one storage, and
            // reads find the latest login.
            if (rememberMe)
            {
                await _jsRuntime.InvokeVoidAsync("localStorage.setItem", "token", token);
                await _jsRuntime.InvokeVoidAsync("sessionStorage.removeItem", "token");
            }
            else
            {
                await _jsRuntime.InvokeVoidAsync("sessionStorage.setItem", "token", token);
                await _jsRuntime.InvokeVoidAsync("localStorage.removeItem", "token");
            }
            return;
        }

        // 其他服务器使用带前缀的key
        var storageKey = GetServerTokenKey(serverAddress);
        Console.WriteLine($"[DEBUG] SetServerTokenAsync: Saving to server-specific key: {storageKey}");
        
        if (rememberMe)
        {
            await _jsRuntime.InvokeVoidAsync("localStorage.setItem", storageKey, token);
            await _jsRuntime.InvokeVoidAsync("sessionStorage.removeItem", storageKey);
        }
        else
        {
            await _jsRuntime.InvokeVoidAsync("sessionStorage.setItem", storageKey, token);
            await _jsRuntime.InvokeVoidAsync("localStorage.removeItem", storageKey);
        }
    }

    /// <summary>
    /// 删除服务器的Token
    /// </summary>
    public async Task RemoveServerTokenAsync(string? address = null)
    {
        var serverAddress = address ?? CurrentServerAddress;
        // IMPORTANT: Normalize address to match the key used when storing token
        serverAddress = NormalizeAddress(serverAddress);
        
        Console.WriteLine($"[DEBUG] RemoveServerTokenAsync: originalAddress={address ?? CurrentServerAddress}, normalized={serverAddress}, defaultServer={_defaultServerAddress}");
        
        // 如果是默认服务器，删除原来的token
        if (serverAddress.Equals(_defaultServerAddress, StringComparison.OrdinalIgnoreCase))
        {
            Console.WriteLine("[DEBUG] RemoveServerTokenAsync: Removing DEFAULT server token");
            // The token is removed from both storages because the caller does not say which one
            // the login used.
            await _jsRuntime.InvokeVoidAsync("localStorage.removeItem", "token");
            await _jsRuntime.InvokeVoidAsync("sessionStorage.removeItem", "token");
            return;
        }

        // 其他服务器删除带前缀的key
        var storageKey = GetServerTokenKey(serverAddress);
        Console.WriteLine($"[DEBUG] RemoveServerTokenAsync: Removing server-specific token with key: {storageKey}");
        await _jsRuntime.InvokeVoidAsync("localStorage.removeItem", storageKey);
        await _jsRuntime.InvokeVoidAsync("sessionStorage.removeItem", storageKey);
    }

    /// <summary>
    /// 检查服务器是否有有效的Token
    /// </summary>
    public async Task<bool> HasServerTokenAsync(string? address = null)
    {
        // Null or whitespace tokens are reported as missing. The token is not checked against the
        // server.
        var token = await GetServerTokenAsync(address);
        return !string.IsNullOrWhiteSpace(token);
    }

    /// <summary>
    /// The key is Base64 of the UTF-8 address with '/' turned into '_', '+' into '-' and '='
    /// padding dropped, leaving only letters, digits, '-' and '_'. The encoding is case-sensitive,
    /// so storing and reading must both use the normalized address.
    /// </summary>
    private string GetServerTokenKey(string address)
    {
        // 使用base64编码地址作为key的一部分，避免特殊字符问题
        var encodedAddress = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(address))
            .Replace("/", "_")
            .Replace("+", "-")
            .Replace("=", "");
        return TokenPrefix + encodedAddress;
    }

    private string NormalizeAddress(string address)
    {
        if (string.IsNullOrWhiteSpace(address))
            return _defaultServerAddress;

        address = address.Trim();
        
        // 添加协议（如果没有）
        if (!address.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && 
            !address.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            address = "http://" + address;
        }

        return address.TrimEnd('/');
    }

    private string GetServerDisplayName(string address)
    {
        try
        {
            var uri = new Uri(address);
            return uri.Host + (uri.Port != 80 && uri.Port != 443 ? $":{uri.Port}" : "");
        }
        catch
        {
            return address;
        }
    }

    /// <summary>
    /// 验证服务器连接是否可用（简单的HTTP请求）
    /// </summary>
    public async Task<(bool success, string? error)> ValidateServerAsync(string address)
    {
        try
        {
            address = NormalizeAddress(address);
            
            // Any HTTP response, including 404 or 500, counts as reachable. Only exceptions, such
            // as connection failures or the 10-second timeout, return false with the exception
            // message.
            using var httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(10);
            
            // 尝试访问服务器的根路径
            var response = await httpClient.GetAsync(address);
            
            // 即使返回404或其他状态码，只要能连接就算成功
            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }
}
