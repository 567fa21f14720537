using Grpc.Core;
using Grpc.Net.Client;
using Grpc.Net.Client.Web;
using FileProtos = CloudDriveSrv.Protos;
using Google.Protobuf.WellKnownTypes;
using Microsoft.AspNetCore.Components;
using System.Text.Json;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Google.Protobuf;
using Microsoft.JSInterop;
using System.Net.Http;

namespace CloudDriveModern.Services;

public class CloudDriveService : IDisposable
{
    private FileProtos.CloudDriveFileSrv.CloudDriveFileSrvClient _client;
    private GrpcChannel _channel;
    private string _baseAddress;
    private readonly GlobalErrorService _globalErrorService;
    private readonly NavigationManager _navigationManager;
    private readonly IJSRuntime _jsRuntime;
    private string? _jwtToken;
    private bool _disposed = false;

    // Local storage key for persisting server selection
    private const string CurrentServerStorageKey = "clouddrive_current_server";

    // Event that fires when the server changes (for global refresh)
    public event Func<string, Task>? ServerChanged;
    
    /// <summary>
    /// Gets the default server address computed from NavigationManager
    /// </summary>
    public static string GetDefaultServerAddress(NavigationManager navigationManager)
    {
        return navigationManager.BaseUri;
    }
    
    public CloudDriveService(NavigationManager navigationManager, GlobalErrorService globalErrorService, IJSRuntime jsRuntime)
    {
        _globalErrorService = globalErrorService;
        _navigationManager = navigationManager;
        _jsRuntime = jsRuntime;

        // Check for ?server= parameter in URL first
        var uri = new Uri(navigationManager.Uri);
        var queryParams = System.Web.HttpUtility.ParseQueryString(uri.Query);
        var serverParam = queryParams["server"];
        
        if (!string.IsNullOrWhiteSpace(serverParam))
        {
            _baseAddress = NormalizeServerAddress(serverParam);
            Console.WriteLine($"[DEBUG] CloudDriveService: Using server from URL parameter: {_baseAddress}");
        }
        else
        {
            // This will be overridden by InitializeWithCustomServerAsync if user has selected a custom server
            _baseAddress = navigationManager.BaseUri;
        }
        
        InitializeChannel();
        FileItem.SetCloudDriveService(this);
    }
    
    private void InitializeChannel()
    {
        // Dispose existing channel if any
        _channel?.Dispose();

        // Create gRPC-Web handler with HttpClientHandler for better compatibility
        var grpcWebHandler = new GrpcWebHandler(new HttpClientHandler());
        
        // Create HttpClient with proper configuration
        var httpClient = new HttpClient(grpcWebHandler)
        {
            Timeout = TimeSpan.FromSeconds(100) // Increase timeout for large file listings
        };

        // Create gRPC-Web channel with our WASM-optimized configuration
        _channel = GrpcChannel.ForAddress(_baseAddress, new GrpcChannelOptions
        {
            HttpClient = httpClient,
            UnsafeUseInsecureChannelCallCredentials = true,
            // Set message size limits to match backend (100MB)
            MaxReceiveMessageSize = 100 * 1024 * 1024,
            MaxSendMessageSize = 100 * 1024 * 1024
        });

        _client = new FileProtos.CloudDriveFileSrv.CloudDriveFileSrvClient(_channel);
    }
    
    public async Task InitializeWithCustomServerAsync()
    {
        // Load custom server from local storage and switch if different from current
        try
        {
            var customServer = await _jsRuntime.InvokeAsync<string>("localStorage.getItem", CurrentServerStorageKey);
            Console.WriteLine($"[DEBUG] CloudDriveService: localStorage '{CurrentServerStorageKey}' = '{customServer}'");
            Console.WriteLine($"[DEBUG] CloudDriveService: Current _baseAddress = '{_baseAddress}'");
            
            if (!string.IsNullOrWhiteSpace(customServer))
            {
                var normalizedCustom = NormalizeServerAddress(customServer);
                var normalizedCurrent = NormalizeServerAddress(_baseAddress);
                
                Console.WriteLine($"[DEBUG] CloudDriveService: Normalized custom = '{normalizedCustom}'");
                Console.WriteLine($"[DEBUG] CloudDriveService: Normalized current = '{normalizedCurrent}'");
                
                if (normalizedCustom != normalizedCurrent)
                {
                    Console.WriteLine($"[DEBUG] CloudDriveService: Switching from {_baseAddress} to saved server {normalizedCustom}");
                    _baseAddress = normalizedCustom;
                    InitializeChannel();
                    Console.WriteLine($"[DEBUG] CloudDriveService: Channel reinitialized, new _baseAddress = '{_baseAddress}'");
                }
                else
                {
                    Console.WriteLine($"[DEBUG] CloudDriveService: Addresses match, no switch needed");
                }
            }
            else
            {
                Console.WriteLine($"[DEBUG] CloudDriveService: No custom server in localStorage, using default");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] CloudDriveService: Failed to load custom server: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Switches to a new server at runtime. Updates the connection and fires ServerChanged event.
    /// </summary>
    /// <param name="newServerAddress">New server address</param>
    /// <param name="reinitialize">Whether to reinitialize the channel (default: true)</param>
    public async Task<bool> SwitchServerAsync(string newServerAddress, bool reinitialize = true)
    {
        if (string.IsNullOrWhiteSpace(newServerAddress))
            return false;
            
        newServerAddress = NormalizeServerAddress(newServerAddress);
        
        if (newServerAddress == _baseAddress)
            return true; // No change needed
            
        var oldAddress = _baseAddress;
        _baseAddress = newServerAddress;
        _jwtToken = null; // Clear token when switching servers!
        
        if (reinitialize)
        {
            InitializeChannel();
        }
        
        // Persist the selected server
        try
        {
            await _jsRuntime.InvokeVoidAsync("localStorage.setItem", CurrentServerStorageKey, newServerAddress);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] CloudDriveService: Failed to save server selection: {ex.Message}");
        }
        
        // Fire the ServerChanged event AFTER reinitializing the channel
        // This ensures all event handlers get the new service instance
        if (ServerChanged != null)
        {
            await ServerChanged(newServerAddress);
        }
        
        Console.WriteLine($"[DEBUG] CloudDriveService: Switched from {oldAddress} to {newServerAddress}");
        return true;
    }
    
    /// <summary>
    /// Normalizes a server address by ensuring it has a proper protocol and trailing slash handling.
    /// </summary>
    private string NormalizeServerAddress(string address)
    {
        if (string.IsNullOrWhiteSpace(address))
            return _baseAddress;
            
        address = address.Trim();
        
        // Ensure it has a protocol
        if (!address.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && 
            !address.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            address = "http://" + address;
        }
        
        return address.TrimEnd('/');
    }
    
    /// <summary>
    /// Gets the default server address (from NavigationManager).
    /// </summary>
    public string GetDefaultAddress() => GetDefaultServerAddress(_navigationManager);
    
    /// <summary>
    /// Checks if the current connected server is the default server.
    /// </summary>
    public bool IsUsingDefaultServer => _baseAddress == GetDefaultAddress();
    
    /// <summary>
    /// Gets the current connected server address.
    /// </summary>
    public string BaseAddress => _baseAddress;

    /// <summary>
    /// Gets the current JWT authentication token.
    /// </summary>
    public string? CurrentJwtToken => _jwtToken;
    
    // ===== Remote Upload Methods =====
    
    /// <summary>
    /// Start a remote upload session for browser-based file selection
    /// </summary>
    public Task<FileProtos.RemoteUploadStarted> StartRemoteUploadAsync(string filePath, ulong fileSize, IDictionary<uint, string>? knownHashes = null, bool clientCanCalculateHashes = true, CancellationToken ct = default)
    {
        var request = new FileProtos.StartRemoteUploadRequest
        {
            FilePath = filePath,
            FileSize = fileSize,
            ClientCanCalculateHashes = clientCanCalculateHashes
        };
        
        // Add known hashes
        if (knownHashes != null)
        {
            foreach (var kvp in knownHashes)
            {
                request.KnownHashes[kvp.Key] = kvp.Value;
            }
        }

        var options = CreateAuthorizedCallOptions(ct);
        return _client.StartRemoteUploadAsync(request, options).ResponseAsync;
    }
    
    /// <summary>
    /// Open streaming channel for server commands during upload
    /// </summary>
    public AsyncServerStreamingCall<FileProtos.RemoteUploadChannelReply> OpenRemoteUploadChannel(string deviceId, CancellationToken ct = default)
    {
        var options = CreateAuthorizedCallOptionsForStreaming(ct);
        var request = new FileProtos.RemoteUploadChannelRequest
        {
            DeviceId = string.IsNullOrWhiteSpace(deviceId) ? string.Empty : deviceId
        };
        return _client.RemoteUploadChannel(request, options);
    }
    
    /// <summary>
    /// Send file data chunk (used as response to ReadData command)
    /// </summary>
    public Task<FileProtos.RemoteReadDataReply> RemoteReadDataAsync(FileProtos.RemoteReadDataUpload upload, CancellationToken ct = default)
    {
        var options = CreateAuthorizedCallOptions(ct);
        return _client.RemoteReadDataAsync(upload, options).ResponseAsync;
    }

    /// <summary>
    /// Report hash calculation progress
    /// </summary>
    public Task<FileProtos.RemoteHashProgressReply> RemoteHashProgressAsync(FileProtos.RemoteHashProgressUpload progress, CancellationToken ct = default)
    {
        var options = CreateAuthorizedCallOptions(ct);
        return _client.RemoteHashProgressAsync(progress, options).ResponseAsync;
    }
    
    /// <summary>
    /// Control upload (cancel/pause/resume)
    /// </summary>
    public Task RemoteUploadControlAsync(string uploadId, FileProtos.RemoteUploadControlRequest.ControlOneofCase control, CancellationToken ct = default)
    {
        var request = new FileProtos.RemoteUploadControlRequest { UploadId = uploadId };
        switch (control)
        {
            case FileProtos.RemoteUploadControlRequest.ControlOneofCase.Cancel:
                request.Cancel = new FileProtos.CancelRemoteUpload();
                break;
            case FileProtos.RemoteUploadControlRequest.ControlOneofCase.Pause:
                request.Pause = new FileProtos.PauseRemoteUpload();
                break;
            case FileProtos.RemoteUploadControlRequest.ControlOneofCase.Resume:
                request.Resume = new FileProtos.ResumeRemoteUpload();
                break;
            default:
                throw new ArgumentException("Invalid control type", nameof(control));
        }
        var options = CreateAuthorizedCallOptions(ct);
        return _client.RemoteUploadControlAsync(request, options).ResponseAsync;
    }
    
    // Helper method to test connection using a simple gRPC call
    /// <summary>
    /// EXACTLY like old project - uses ForAddress with gRPC-Web handler
    /// </summary>
    public static async Task<bool> TestOldProjectPattern(string url, string username, string password)
    {
        try
        {
            Console.WriteLine($"[DEBUG] OLD PROJECT PATTERN - Login to {url}");
            
            var grpcWebHandler = new GrpcWebHandler(new HttpClientHandler());
            var httpClient = new HttpClient(grpcWebHandler)
            {
                Timeout = TimeSpan.FromSeconds(15)
            };
            
            var channel = GrpcChannel.ForAddress(url, new GrpcChannelOptions
            {
                HttpClient = httpClient,
                UnsafeUseInsecureChannelCallCredentials = true
            });
            
            var client = new FileProtos.CloudDriveFileSrv.CloudDriveFileSrvClient(channel);
            var request = new FileProtos.UserLoginRequest
            {
                UserName = username,
                Password = password,
                SynDataToCloud = false
            };
            
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var deadline = DateTime.UtcNow.AddSeconds(10);
            var response = await client.LoginAsync(request, deadline: deadline, cancellationToken: cts.Token);
            
            return response.Success;
        }
        catch (Grpc.Core.RpcException ex) when (ex.StatusCode == Grpc.Core.StatusCode.DeadlineExceeded)
        {
            Console.WriteLine($"[DEBUG] OLD PROJECT PATTERN - Connection timeout: {ex.Message}");
            return false;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] OLD PROJECT PATTERN - Login failed: {ex.Message}");
            return false;
        }
    }
    
    public async Task<bool> TestConnectionAsync()
    {
        try
        {
            // Use a short timeout for connection test to fail fast
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            
            // Make a minimal gRPC call to test connectivity
            var options = new CallOptions(deadline: DateTime.UtcNow.AddSeconds(5), cancellationToken: cts.Token);
            var request = new Empty();
            
            // GetSystemInfo is a good endpoint for connectivity test
            await _client.GetSystemInfoAsync(request, options);
            return true;
        }
        catch (Grpc.Core.RpcException ex) when (ex.StatusCode == Grpc.Core.StatusCode.DeadlineExceeded)
        {
            Console.WriteLine($"[DEBUG] Connection test timeout: {ex.Message}");
            return false;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] Connection failed: {ex.Message}");
            return false;
        }
    }

    public async Task<FileProtos.FileOperationResult> LoginAsync(string username, string password, bool syncDataToCloud = false)
    {
        try
        {
            var request = new FileProtos.UserLoginRequest 
            { 
                UserName = username, 
                Password = password, 
                SynDataToCloud = syncDataToCloud 
            };
            
            var result = await _client.LoginAsync(request);
            
            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] Login exception: {ex.Message}");
            return new FileProtos.FileOperationResult 
            { 
                Success = false, 
                ErrorMessage = ex.Message 
            };
        }
    }

    public async Task<FileProtos.CloudDriveSystemInfo> GetSystemInfoAsync()
    {
        try
        {
            var request = new Google.Protobuf.WellKnownTypes.Empty();
            
            var result = await _client.GetSystemInfoAsync(request);
            
            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] GetSystemInfo exception: {ex.Message}");
            throw; // Re-throw to let caller handle it
        }
    }

    public async Task<FileProtos.AccountStatusResult> GetAccountStatusAsync(Empty request)
    {
        try
        {
            var options = CreateAuthorizedCallOptions();
            var result = await _client.GetAccountStatusAsync(request, options);
            
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    public async Task<FileProtos.GetCloudDrivePlansResult> GetCloudDrivePlansAsync(Empty request)
    {
        try
        {
            var options = CreateAuthorizedCallOptions();
            var result = await _client.GetCloudDrivePlansAsync(request, options);
            
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    public async Task<FileProtos.RunInfo> GetRunningInfoAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var options = CreateAuthorizedCallOptions(cancellationToken);
            var result = await _client.GetRunningInfoAsync(new Empty(), options);
            
            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] GetRunningInfo exception: {ex.Message}");
            throw _globalErrorService.HandleException(ex);
        }
    }

    public async Task<FileProtos.OpenFileHandleList> GetOpenFileHandlesAsync()
    {
        try
        {
            var options = CreateAuthorizedCallOptions();
            var result = await _client.GetOpenFileHandlesAsync(new Empty(), options);
            
            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] GetOpenFileHandles exception: {ex.Message}");
            throw _globalErrorService.HandleException(ex);
        }
    }

    public async Task<List<FileProtos.CloudDriveFile>> GetSubFilesAsync(
        string path,
        bool forceRefresh = false,
        bool popupErrorBox = true,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.ListSubFileRequest
            {
                Path = path,
                ForceRefresh = forceRefresh
            };

            var files = new List<FileProtos.CloudDriveFile>();
            var options = CreateAuthorizedCallOptions(LongOperationTimeout, cancellationToken);
            
            using var call = _client.GetSubFiles(request, options);
            
            // Use optimized chunking - gRPC already streams in chunks, minimize our processing overhead
            var currentChunk = new List<FileProtos.CloudDriveFile>();
            await foreach (var response in call.ResponseStream.ReadAllAsync(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                
                // Process current batch immediately to keep UI updated
                currentChunk.AddRange(response.SubFiles);
                
                // Flush periodically to avoid memory buildup but not too frequently
                if (currentChunk.Count >= 1000) // Larger chunks = better performance
                {
                    files.AddRange(currentChunk);
                    currentChunk.Clear();
                    
                    // Small yield to allow UI updates for very large operations
                    if (files.Count % 5000 == 0)
                    {
                        await Task.Delay(1, cancellationToken);
                    }
                }
            }
            
            // Add remaining files
            if (currentChunk.Count > 0)
            {
                files.AddRange(currentChunk);
            }

            return files;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex, popupErrorBox);
        }
    }

    public async Task<FileProtos.CreateFolderResult> CreateFolderAsync(string parentPath, string folderName)
    {
        try
        {
            var request = new FileProtos.CreateFolderRequest 
            { 
                ParentPath = parentPath, 
                FolderName = folderName 
            };
            
            var options = CreateAuthorizedCallOptions();
            var result = await _client.CreateFolderAsync(request, options);
            
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    public async Task<FileProtos.CreateFolderResult> CreateEncryptedFolderAsync(string parentPath, string folderName, string password, bool savePassword = true)
    {
        try
        {
            var request = new FileProtos.CreateEncryptedFolderRequest 
            { 
                ParentPath = parentPath, 
                FolderName = folderName,
                Password = password,
                SavePassword = savePassword
            };
            
            var options = CreateAuthorizedCallOptions();
            var result = await _client.CreateEncryptedFolderAsync(request, options);
            
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    public async Task<FileProtos.FileOperationResult> DeleteFileAsync(string filePath)
    {
        try
        {
            var request = new FileProtos.FileRequest 
            { 
                Path = filePath 
            };
            
            var options = CreateAuthorizedCallOptions();
            var result = await _client.DeleteFileAsync(request, options);
            
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Delete multiple files/folders
    /// </summary>
    public async Task<FileProtos.FileOperationResult> DeleteFilesAsync(List<string> filePaths)
    {
        try
        {
            var request = new FileProtos.MultiFileRequest();
            request.Path.AddRange(filePaths);
            
            var options = CreateAuthorizedCallOptions();
            var result = await _client.DeleteFilesAsync(request, options);
            
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Permanently delete multiple files/folders (Shift+Delete)
    /// </summary>
    public async Task<FileProtos.FileOperationResult> DeleteFilesPermanentlyAsync(List<string> filePaths)
    {
        try
        {
            var request = new FileProtos.MultiFileRequest();
            request.Path.AddRange(filePaths);
            
            var options = CreateAuthorizedCallOptions();
            var result = await _client.DeleteFilesPermanentlyAsync(request, options);
            
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    public async Task<FileProtos.FileOperationResult> RenameFileAsync(string filePath, string newName)
    {
        try
        {
            var request = new FileProtos.RenameFileRequest 
            { 
                TheFilePath = filePath, 
                NewName = newName 
            };
            
            var options = CreateAuthorizedCallOptions();
            var result = await _client.RenameFileAsync(request, options);
            
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    public async Task<FileProtos.FileOperationResult> MoveFileAsync(string sourcePath, string destinationPath)
    {
        try
        {
            var request = new FileProtos.MoveFileRequest 
            { 
                TheFilePaths = { sourcePath },
                DestPath = destinationPath 
            };
            
            var result = await _client.MoveFileAsync(request, CreateAuthorizedCallOptions());
            
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    public async Task<FileProtos.FileOperationResult> CopyFileAsync(string sourcePath, string destinationPath)
    {
        try
        {
            var request = new FileProtos.CopyFileRequest 
            { 
                TheFilePaths = { sourcePath },
                DestPath = destinationPath 
            };
            
            var result = await _client.CopyFileAsync(request, CreateAuthorizedCallOptions());
            
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    public async Task<List<FileProtos.CloudDriveFile>> SearchFilesAsync(
        string searchTerm,
        string path = "/",
        bool forceRefresh = false,
        bool fuzzyMatch = false,
        bool addResultToMountedSearchFolder = true)
    {
        try
        {
            var request = new FileProtos.SearchRequest
            {
                SearchFor = searchTerm,
                Path = path,
                ForceRefresh = forceRefresh,
                FuzzyMatch = fuzzyMatch,
                AddResultToMountedSearchFolder = addResultToMountedSearchFolder
            };

            var files = new List<FileProtos.CloudDriveFile>();
            var options = CreateAuthorizedCallOptions();
            using var call = _client.GetSearchResults(request, options);
            
            await foreach (var response in call.ResponseStream.ReadAllAsync())
            {
                files.AddRange(response.SubFiles);
            }

            return files;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    public async Task<UserInfo> GetUserInfoAsync()
    {
        try
        {
            var systemInfo = await GetSystemInfoAsync();
            
            // Convert CloudDriveSystemInfo to UserInfo format
            return new UserInfo
            {
                Username = systemInfo.UserName,
                Email = systemInfo.UserName + "@unknown.com", // CloudDriveSystemInfo doesn't have email field
                StorageUsed = 0,
                StorageTotal = 0
            };
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    public async Task<DriveInfo> GetDriveInfoAsync()
    {
        try
        {
            await Task.Delay(100); // Simulate network call
            return new DriveInfo
            {
                TotalSpace = 0,
                UsedSpace = 0,
                FreeSpace = 0
            };
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }
    
    public async Task<List<FileItem>> GetFileListAsync(string path = "/", bool forceRefresh = false, bool popupErrorBox = true, CancellationToken cancellationToken = default)
    {
        var subFiles = await GetSubFilesAsync(path, forceRefresh, popupErrorBox, cancellationToken);
        
        return subFiles.Select(f => CreateFileItem(f)).ToList();
    }
    
    /// <summary>
    /// Creates a FileItem from a CloudDriveFile with proper type detection
    /// </summary>
    public static FileItem CreateFileItem(FileProtos.CloudDriveFile f)
    {
        return new FileItem
        {
            Id = f.Id ?? string.Empty,
            Name = f.Name,
            IsDirectory = f.IsDirectory,
            Size = f.Size,
            ModifiedTime = f.WriteTime?.ToDateTime() ?? DateTime.Now,
            CreateTime = f.CreateTime?.ToDateTime() ?? DateTime.Now,
            AccessTime = f.AccessTime?.ToDateTime() ?? DateTime.Now,
            FullPath = f.FullPathName ?? string.Empty,
            Type = f.IsDirectory ? "folder" : GetFileTypeFromName(f.Name),
            FileType = f.IsDirectory ? "folder" : GetFileTypeFromName(f.Name),
            ThumbnailUrl = f.ThumbnailUrl ?? string.Empty,
            PreviewUrl = f.PreviewUrl ?? string.Empty,
            // Additional properties from gRPC response
            OriginalPath = f.OriginalPath ?? string.Empty,
            FileEncryptionType = f.FileEncryptionType,
            CanLock = f.CanLock,
            HasDetailProperties = f.HasDetailProperties,
            IsCloudRoot = f.IsCloudRoot,
            IsSearchResult = f.IsSearchResult,
            CanAddShareLink = f.CanAddShareLink,
            CanDeletePermanently = f.CanDeletePermanently,
            CanOfflineDownload = f.CanOfflineDownload,
            CanSearch = f.CanSearch,
            CloudAPI = f.CloudAPI,
            SupportOfflineDownloadManagement = f.SupportOfflineDownloadManagement
        };
    }
    
    /// <summary>
    /// Gets file type from filename extension
    /// </summary>
    private static string GetFileTypeFromName(string fileName)
    {
        var extension = Path.GetExtension(fileName).ToLower();
        return extension switch
        {
            ".pdf" => "pdf",
            ".doc" or ".docx" => "word",
            ".xls" or ".xlsx" => "excel",
            ".ppt" or ".pptx" => "powerpoint",
            ".png" or ".jpg" or ".gif" or ".bmp" or ".jpeg" => "image",
            ".mp4" or ".mkv" or ".mov" or ".avi" => "video",
            ".mp3" or ".m4a" or ".wav" or ".flac" => "audio",
            ".zip" or ".rar" or ".7z" => "archive",
            ".txt" => "text",
            _ => "file"
        };
    }
    
    /// <summary>
    /// Set the JWT token for authenticated gRPC calls
    /// </summary>
    /// <param name="token">JWT token obtained from GetToken or login</param>
    public void SetJwtToken(string token)
    {
        _jwtToken = token;
    }

    /// <summary>
    /// Clear the JWT token (for logout)
    /// </summary>
    public void ClearJwtToken()
    {
        _jwtToken = null;
    }

    /// <summary>
    /// Create CallOptions with authorization header if JWT token is available
    /// </summary>
    private Grpc.Core.CallOptions CreateAuthorizedCallOptions()
    {
        var headers = !string.IsNullOrEmpty(_jwtToken)
            ? new Grpc.Core.Metadata { { "Authorization", $"Bearer {_jwtToken}" } }
            : null;

        // Use DefaultTimeout to prevent indefinite waiting if gRPC call fails silently
        return new Grpc.Core.CallOptions(
            headers: headers,
            deadline: DateTime.UtcNow.Add(DefaultTimeout)
        );
    }

    /// <overloads>
    /// <summary>Create CallOptions with authorization and cancellation support</summary>
    /// </overloads>
    private Grpc.Core.CallOptions CreateAuthorizedCallOptions(CancellationToken cancellationToken)
    {
        var headers = !string.IsNullOrEmpty(_jwtToken)
            ? new Grpc.Core.Metadata { { "Authorization", $"Bearer {_jwtToken}" } }
            : null;

        return new Grpc.Core.CallOptions(
            headers: headers,
            deadline: DateTime.UtcNow.Add(DefaultTimeout),
            cancellationToken: cancellationToken
        );
    }

    /// <overloads>
    /// <summary>Create CallOptions with custom timeout and cancellation support</summary>
    /// </overloads>
    private Grpc.Core.CallOptions CreateAuthorizedCallOptions(TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        var headers = !string.IsNullOrEmpty(_jwtToken)
            ? new Grpc.Core.Metadata { { "Authorization", $"Bearer {_jwtToken}" } }
            : null;

        return new Grpc.Core.CallOptions(
            headers: headers,
            deadline: DateTime.UtcNow.Add(timeout),
            cancellationToken: cancellationToken
        );
    }

    /// <summary>
    /// Create CallOptions for server streaming with authorization (no deadline for long-running streams)
    /// </summary>
    private Grpc.Core.CallOptions CreateAuthorizedCallOptionsForStreaming(CancellationToken cancellationToken)
    {
        var headers = !string.IsNullOrEmpty(_jwtToken)
            ? new Grpc.Core.Metadata { { "Authorization", $"Bearer {_jwtToken}" } }
            : null;

        // No deadline for streaming - it's a long-running operation
        return new Grpc.Core.CallOptions(
            headers: headers,
            deadline: null,
            cancellationToken: cancellationToken
        );
    }

    #region Authentication Methods

    /// <summary>
    /// Get JWT token for API authentication (equivalent to GetToken in proto)
    /// </summary>
    /// <param name="username">CloudDrive username</param>
    /// <param name="password">Plain text password</param>
    /// <param name="totpCode">TOTP code if 2FA is required (or recovery code with "recovery:" prefix)</param>
    /// <returns>JWT token response with token and optional error message</returns>
    public async Task<FileProtos.JWTToken> GetTokenAsync(string username, string password, string? totpCode = null)
    {
        try
        {
            var request = new FileProtos.GetTokenRequest 
            { 
                UserName = username, 
                Password = password
            };
            
            // Add TOTP code if provided
            if (!string.IsNullOrEmpty(totpCode))
            {
                request.TotpCode = totpCode;
            }
            
            var result = await _client.GetTokenAsync(request);
            
            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] GetToken exception: {ex.Message}");
            return new FileProtos.JWTToken 
            { 
                Success = false, 
                ErrorMessage = ex.Message 
            };
        }
    }

    /// <summary>
    /// Login with third party cloud storage account (equivalent to LoginWithThirdPartyAccount in proto)
    /// </summary>
    /// <param name="cloudName">Cloud storage name (e.g. "176pan")</param>
    /// <param name="refreshToken">Cloud storage refresh token</param>
    /// <param name="accessToken">Cloud storage access token</param>
    /// <param name="expiresIn">Access token expires in seconds</param>
    /// <param name="syncDataToCloud">Whether to sync local data to CloudDrive cloud</param>
    /// <returns>JWT token response with token and optional error message</returns>
    public async Task<FileProtos.JWTToken> LoginWithThirdPartyAccountAsync(string cloudName, string refreshToken, string accessToken, ulong expiresIn, bool syncDataToCloud = false)
    {
        try
        {
            var request = new FileProtos.LoginWithThirdPartyAccountRequest 
            { 
                CloudName = cloudName,
                RefreshToken = refreshToken,
                AccessToken = accessToken,
                ExpiresIn = expiresIn,
                SynDataToCloud = syncDataToCloud
            };
            
            var result = await _client.LoginWithThirdPartyAccountAsync(request);
            
            return result;
        }
        catch (Exception ex)
        {
            return new FileProtos.JWTToken 
            { 
                Success = false, 
                ErrorMessage = ex.Message 
            };
        }
    }

    /// <summary>
    /// Check if the system can mount both local and cloud storage
    /// </summary>
    public async Task<bool> CanMountBothLocalAndCloudAsync()
    {
        try
        {
            var request = new Empty();
            var options = CreateAuthorizedCallOptions();
            var result = await _client.CanMountBothLocalAndCloudAsync(request, options);
            return result.Result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Check if the system has drive letters available for mounting
    /// </summary>
    public async Task<bool> HasDriveLettersAsync()
    {
        try
        {
            var request = new Empty();
            var options = CreateAuthorizedCallOptions();
            var result = await _client.HasDriveLettersAsync(request, options);
            return result.HasDriveLetters;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Get the count of available mount points on the system
    /// </summary>
    public async Task<int> GetMountPointsCountAsync()
    {
        try
        {
            var request = new Empty();
            var options = CreateAuthorizedCallOptions();
            var result = await _client.GetMountPointsAsync(request, options);
            return result.MountPoints?.Count ?? 0;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Get the count of available mount points on the system with cancellation support
    /// </summary>
    public async Task<int> GetMountPointsCountAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new Empty();
            var options = CreateAuthorizedCallOptions();
            options = options.WithCancellationToken(cancellationToken);
            var result = await _client.GetMountPointsAsync(request, options);
            return result.MountPoints?.Count ?? 0;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Get all available mount points on the system
    /// </summary>
    public async Task<FileProtos.GetMountPointsResult> GetMountPointsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new Empty();
            var result = await _client.GetMountPointsAsync(request, CreateAuthorizedCallOptions(cancellationToken));
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Add a new mount point with the specified configuration
    /// </summary>
    public async Task<FileProtos.MountPointResult> AddMountPointAsync(FileProtos.MountOption mountOption, CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await _client.AddMountPointAsync(mountOption, CreateAuthorizedCallOptions(cancellationToken));
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Remove/unmount a mount point
    /// </summary>
    public async Task<FileProtos.MountPointResult> RemoveMountPointAsync(string mountPoint, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.MountPointRequest { MountPoint = mountPoint };
            var result = await _client.RemoveMountPointAsync(request, CreateAuthorizedCallOptions(cancellationToken));
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Mount a specific mount point
    /// </summary>
    public async Task<FileProtos.MountPointResult> MountAsync(string mountPoint, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.MountPointRequest { MountPoint = mountPoint };
            var result = await _client.MountAsync(request, CreateAuthorizedCallOptions(cancellationToken));
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Unmount a specific mount point
    /// </summary>
    public async Task<FileProtos.MountPointResult> UnmountAsync(string mountPoint, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.MountPointRequest { MountPoint = mountPoint };
            var result = await _client.UnmountAsync(request, CreateAuthorizedCallOptions(cancellationToken));
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    public async Task<FileProtos.MountPointResult> UpdateMountPointAsync(string mountPoint, FileProtos.MountOption newMountOption, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.UpdateMountPointRequest 
            { 
                MountPoint = mountPoint, 
                NewMountOption = newMountOption 
            };
            var result = await _client.UpdateMountPointAsync(request, CreateAuthorizedCallOptions(cancellationToken));
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Get all copy tasks count for transfer status
    /// </summary>
    public async Task<FileProtos.GetAllTasksCountResult> GetAllTasksCountAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await _client.GetAllTasksCountAsync(new Empty(), CreateAuthorizedCallOptions(cancellationToken));
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Get all copy tasks for transfer details
    /// </summary>
    public async Task<FileProtos.GetCopyTaskResult> GetCopyTasksAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await _client.GetCopyTasksAsync(new Empty(), CreateAuthorizedCallOptions(cancellationToken));
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Get all merge tasks for transfer details
    /// </summary>
    public async Task<FileProtos.GetMergeTasksResult> GetMergeTasksAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await _client.GetMergeTasksAsync(new Empty(), CreateAuthorizedCallOptions(cancellationToken));
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Cancel a merge task
    /// </summary>
    public async Task<Empty> CancelMergeTaskAsync(string sourcePath, string destPath, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.CancelMergeTaskRequest
            {
                SourcePath = sourcePath,
                DestPath = destPath
            };
            var result = await _client.CancelMergeTaskAsync(request, CreateAuthorizedCallOptions(cancellationToken));
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Cancel a copy task
    /// </summary>
    public async Task<Empty> CancelCopyTaskAsync(string sourcePath, string destPath, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.CopyTaskRequest
            {
                SourcePath = sourcePath,
                DestPath = destPath
            };
            var result = await _client.CancelCopyTaskAsync(request, CreateAuthorizedCallOptions(cancellationToken));
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Pause or resume a copy task
    /// </summary>
    public async Task<Empty> PauseCopyTaskAsync(string sourcePath, string destPath, bool pause = true, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.PauseCopyTaskRequest
            {
                SourcePath = sourcePath,
                DestPath = destPath,
                Pause = pause
            };
            var result = await _client.PauseCopyTaskAsync(request, CreateAuthorizedCallOptions(cancellationToken));
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Restart a copy task
    /// </summary>
    public async Task<Empty> RestartCopyTaskAsync(string sourcePath, string destPath, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.CopyTaskRequest
            {
                SourcePath = sourcePath,
                DestPath = destPath
            };
            var result = await _client.RestartCopyTaskAsync(request, CreateAuthorizedCallOptions(cancellationToken));
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Remove completed copy tasks
    /// </summary>
    public async Task<Empty> RemoveCompletedCopyTasksAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await _client.RemoveCompletedCopyTasksAsync(new Empty(), CreateAuthorizedCallOptions(cancellationToken));
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Remove all copy tasks
    /// </summary>
    public async Task<FileProtos.BatchOperationResult> RemoveAllCopyTasksAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await _client.RemoveAllCopyTasksAsync(new Empty(), CreateAuthorizedCallOptions(cancellationToken));
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Remove multiple copy tasks
    /// </summary>
    public async Task<FileProtos.BatchOperationResult> RemoveCopyTasksAsync(IEnumerable<string> taskKeys, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.CopyTaskBatchRequest();
            request.TaskKeys.AddRange(taskKeys);
            var result = await _client.RemoveCopyTasksAsync(request, CreateAuthorizedCallOptions(cancellationToken));
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Pause all copy tasks
    /// </summary>
    public async Task<FileProtos.BatchOperationResult> PauseAllCopyTasksAsync(bool pause = true, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.PauseAllCopyTasksRequest { Pause = pause };
            var result = await _client.PauseAllCopyTasksAsync(request, CreateAuthorizedCallOptions(cancellationToken));
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Pause multiple copy tasks
    /// </summary>
    public async Task<FileProtos.BatchOperationResult> PauseCopyTasksAsync(IEnumerable<string> taskKeys, bool pause = true, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.PauseCopyTasksRequest { Pause = pause };
            request.TaskKeys.AddRange(taskKeys);
            var result = await _client.PauseCopyTasksAsync(request, CreateAuthorizedCallOptions(cancellationToken));
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Resume all copy tasks
    /// </summary>
    public async Task<FileProtos.BatchOperationResult> ResumeAllCopyTasksAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await _client.ResumeAllCopyTasksAsync(new Empty(), CreateAuthorizedCallOptions(cancellationToken));
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Resume multiple copy tasks
    /// </summary>
    public async Task<FileProtos.BatchOperationResult> ResumeCopyTasksAsync(IEnumerable<string> taskKeys, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.CopyTaskBatchRequest();
            request.TaskKeys.AddRange(taskKeys);
            var result = await _client.ResumeCopyTasksAsync(request, CreateAuthorizedCallOptions(cancellationToken));
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Get download file list
    /// </summary>
    public async Task<FileProtos.GetDownloadFileListResult> GetDownloadFileListAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await _client.GetDownloadFileListAsync(new Empty(), CreateAuthorizedCallOptions(cancellationToken));
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Get upload file list (new proto-synced version)
    /// </summary>
    public async Task<FileProtos.GetUploadFileListResult> GetUploadFileListAsync(
        int pageNumber = 1, 
        int itemsPerPage = 50, 
        string filter = "",
        FileProtos.UploadFileInfo.Types.Status? statusFilter = null,
        FileProtos.UploadFileInfo.Types.OperatorType? operatorTypeFilter = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.GetUploadFileListRequest
            {
                GetAll = false, // Don't get all, use pagination
                PageNumber = (uint)pageNumber,
                ItemsPerPage = (uint)itemsPerPage,
                Filter = filter
            };

            if (statusFilter.HasValue)
            {
                request.StatusFilter = statusFilter.Value;
            }

            if (operatorTypeFilter.HasValue)
            {
                request.OperatorTypeFilter = operatorTypeFilter.Value;
            }

            var result = await _client.GetUploadFileListAsync(request, CreateAuthorizedCallOptions(cancellationToken));
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Cancel all upload files
    /// </summary>
    public async Task<Empty> CancelAllUploadFilesAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await _client.CancelAllUploadFilesAsync(new Empty(), CreateAuthorizedCallOptions(cancellationToken));
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Pause all upload files
    /// </summary>
    public async Task<Empty> PauseAllUploadFilesAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await _client.PauseAllUploadFilesAsync(new Empty(), CreateAuthorizedCallOptions(cancellationToken));
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Resume all upload files
    /// </summary>
    public async Task<Empty> ResumeAllUploadFilesAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await _client.ResumeAllUploadFilesAsync(new Empty(), CreateAuthorizedCallOptions(cancellationToken));
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Cancel multiple upload files by keys
    /// </summary>
    public async Task<Empty> CancelUploadFilesAsync(IEnumerable<string> keys, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.MultpleUploadFileKeyRequest();
            request.Keys.AddRange(keys);
            var result = await _client.CancelUploadFilesAsync(request, CreateAuthorizedCallOptions(cancellationToken));
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Pause multiple upload files by keys
    /// </summary>
    public async Task<Empty> PauseUploadFilesAsync(IEnumerable<string> keys, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.MultpleUploadFileKeyRequest();
            request.Keys.AddRange(keys);
            var result = await _client.PauseUploadFilesAsync(request, CreateAuthorizedCallOptions(cancellationToken));
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Resume multiple upload files by keys
    /// </summary>
    public async Task<Empty> ResumeUploadFilesAsync(IEnumerable<string> keys, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.MultpleUploadFileKeyRequest();
            request.Keys.AddRange(keys);
            var result = await _client.ResumeUploadFilesAsync(request, CreateAuthorizedCallOptions(cancellationToken));
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Get online devices for transfer status
    /// </summary>
    public async Task<FileProtos.OnlineDevices> GetOnlineDevicesAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await _client.GetOnlineDevicesAsync(new Empty(), CreateAuthorizedCallOptions(cancellationToken));
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Get count of online devices for transfer status
    /// </summary>
    public async Task<int> GetOnlineDevicesCountAsync()
    {
        try
        {
            var result = await GetOnlineDevicesAsync();
            return result.Devices?.Count ?? 0;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Get count of online devices with cancellation support
    /// </summary>
    public async Task<int> GetOnlineDevicesCountAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await GetOnlineDevicesAsync(cancellationToken);
            return result.Devices?.Count ?? 0;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Get all backup tasks for transfer status (backward compatible)
    /// </summary>
    public async Task<FileProtos.BackupList> GetBackupsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await _client.BackupGetAllAsync(new Empty(), CreateAuthorizedCallOptions(cancellationToken));
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Get count of backup tasks for transfer status (backward compatible)
    /// </summary>
    public async Task<int> GetBackupsCountAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await GetBackupsAsync(cancellationToken);
            return result.Backups?.Count ?? 0;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Get count of backup tasks for transfer status (backward compatible overload)
    /// </summary>
    public async Task<int> GetBackupsCountAsync()
    {
        var result = await GetBackupsAsync();
        return result.Backups?.Count ?? 0;
    }

    /// <summary>
    /// Subscribe to real-time push messages from the server using server streaming
    /// </summary>
    /// <param name="cancellationToken">Cancellation token to stop the stream</param>
    /// <returns>Async server streaming call for push messages</returns>
    public AsyncServerStreamingCall<FileProtos.CloudDrivePushMessage> GetPushMessageStream(CancellationToken cancellationToken = default)
    {
        try
        {
            var options = CreateAuthorizedCallOptionsForStreaming(cancellationToken);
            var stream = _client.PushMessage(new Empty(), options);
            return stream;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] CloudDriveService: Failed to create push message stream: {ex.Message}");
            throw;
        }
    }

    // #################### CLOUD STORAGE APIs ####################

    /// <summary>
    /// Get all available cloud storage APIs
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of available cloud storage APIs</returns>
    public async Task<FileProtos.CloudAPIList> GetAllCloudApisAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var options = CreateAuthorizedCallOptions(cancellationToken);
            var result = await _client.GetAllCloudApisAsync(new Empty(), options);
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Get count of logged cloud storages
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Number of logged cloud storages</returns>
    public async Task<int> GetCloudStoragesCountAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await GetAllCloudApisAsync(cancellationToken);
            return result.Apis?.Count ?? 0;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Remove a cloud storage API
    /// </summary>
    /// <param name="cloudName">Cloud storage name</param>
    /// <param name="userName">Username/identifier for the cloud storage</param>
    /// <param name="permanentRemove">Whether to permanently remove all data</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Operation result</returns>
    public async Task<FileProtos.FileOperationResult> RemoveCloudAPIAsync(string cloudName, string userName, bool permanentRemove = false, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.RemoveCloudAPIRequest
            {
                CloudName = cloudName,
                UserName = userName,
                PermanentRemove = permanentRemove
            };

            var headers = !string.IsNullOrEmpty(_jwtToken)
                ? new Grpc.Core.Metadata { { "Authorization", $"Bearer {_jwtToken}" } }
                : null;

            var options = new Grpc.Core.CallOptions(
                headers: headers,
                cancellationToken: cancellationToken
            );

            var result = await _client.RemoveCloudAPIAsync(request, options);
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Cancel a copy task (overload accepting request object)
    /// </summary>
    /// <param name="request">The cancel copy task request</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Task</returns>
    public async Task CancelCopyTaskAsync(FileProtos.CopyTaskRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            var options = CreateAuthorizedCallOptions(cancellationToken);
            await _client.CancelCopyTaskAsync(request, options);
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Pause or resume a copy task (overload accepting request object)
    /// </summary>
    /// <param name="request">The pause copy task request</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Task</returns>
    public async Task PauseCopyTaskAsync(FileProtos.PauseCopyTaskRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            var options = CreateAuthorizedCallOptions(cancellationToken);
            await _client.PauseCopyTaskAsync(request, options);
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Restart a copy task (overload accepting request object)
    /// </summary>
    /// <param name="request">The restart copy task request</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Task</returns>
    public async Task RestartCopyTaskAsync(FileProtos.CopyTaskRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            var options = CreateAuthorizedCallOptions(cancellationToken);
            await _client.RestartCopyTaskAsync(request, options);
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Kick out a device
    /// </summary>
    /// <param name="request">The device request</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Task</returns>
    public async Task KickoutDeviceAsync(FileProtos.DeviceRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            var options = CreateAuthorizedCallOptions(cancellationToken);
            await _client.KickoutDeviceAsync(request, options);
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Get all backup tasks (alias for GetBackupsAsync)
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Backup list result</returns>
    public async Task<FileProtos.BackupList> BackupGetAllAsync(CancellationToken cancellationToken = default)
    {
        return await GetBackupsAsync(cancellationToken);
    }

    /// <summary>
    /// Enable or disable a backup task
    /// </summary>
    /// <param name="request">The enable/disable backup request</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Task</returns>
    public async Task BackupSetEnabledAsync(FileProtos.BackupSetEnabledRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            var options = CreateAuthorizedCallOptions(cancellationToken);
            await _client.BackupSetEnabledAsync(request, options);
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Get backup status
    /// </summary>
    /// <param name="request">The backup status request</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Backup status result</returns>
    public async Task<FileProtos.BackupStatus> BackupGetStatusAsync(FileProtos.StringValue request, CancellationToken cancellationToken = default)
    {
        try
        {
            var options = CreateAuthorizedCallOptions(cancellationToken);
            var result = await _client.BackupGetStatusAsync(request, options);
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Add a new backup task
    /// </summary>
    /// <param name="request">The backup add request</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Empty result</returns>
    public async Task<Empty> BackupAddAsync(FileProtos.Backup request, CancellationToken cancellationToken = default)
    {
        try
        {
            var options = CreateAuthorizedCallOptions(cancellationToken);
            var result = await _client.BackupAddAsync(request, options);
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Remove a backup task
    /// </summary>
    /// <param name="request">The backup remove request</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Empty result</returns>
    public async Task<Empty> BackupRemoveAsync(FileProtos.StringValue request, CancellationToken cancellationToken = default)
    {
        try
        {
            var options = CreateAuthorizedCallOptions(cancellationToken);
            var result = await _client.BackupRemoveAsync(request, options);
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Update/Edit a backup task
    /// </summary>
    /// <param name="request">The backup to update</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Empty result</returns>
    public async Task<Empty> BackupUpdateAsync(FileProtos.Backup request, CancellationToken cancellationToken = default)
    {
        try
        {
            var options = CreateAuthorizedCallOptions(cancellationToken);
            var result = await _client.BackupUpdateAsync(request, options);
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Add a destination to a backup task
    /// </summary>
    /// <param name="request">The backup modify request</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Empty result</returns>
    public async Task<Empty> BackupAddDestinationAsync(FileProtos.BackupModifyRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            var options = CreateAuthorizedCallOptions(cancellationToken);
            var result = await _client.BackupAddDestinationAsync(request, options);
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Remove a destination from a backup task
    /// </summary>
    /// <param name="request">The backup modify request</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Empty result</returns>
    public async Task<Empty> BackupRemoveDestinationAsync(FileProtos.BackupModifyRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            var options = CreateAuthorizedCallOptions(cancellationToken);
            var result = await _client.BackupRemoveDestinationAsync(request, options);
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Enable or disable file system watch for a backup task
    /// </summary>
    /// <param name="request">The backup modify request</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Empty result</returns>
    public async Task<Empty> BackupSetFileSystemWatchEnabledAsync(FileProtos.BackupModifyRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            var options = CreateAuthorizedCallOptions(cancellationToken);
            var result = await _client.BackupSetFileSystemWatchEnabledAsync(request, options);
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Update backup strategies
    /// </summary>
    /// <param name="request">The backup modify request</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Empty result</returns>
    public async Task<Empty> BackupUpdateStrategiesAsync(FileProtos.BackupModifyRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            var options = CreateAuthorizedCallOptions(cancellationToken);
            var result = await _client.BackupUpdateStrategiesAsync(request, options);
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Restart the backup walking-through process
    /// </summary>
    /// <param name="request">The backup task ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Empty result</returns>
    public async Task<Empty> BackupRestartWalkingThroughAsync(FileProtos.StringValue request, CancellationToken cancellationToken = default)
    {
        try
        {
            var options = CreateAuthorizedCallOptions(cancellationToken);
            var result = await _client.BackupRestartWalkingThroughAsync(request, options);
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Get space info for a specific path
    /// </summary>
    /// <param name="path">Path to get space info for</param>
    /// <param name="forceRefresh">Whether to force refresh from cloud</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Space info including total and used space</returns>
    public async Task<FileProtos.SpaceInfo> GetSpaceInfoAsync(string path, bool forceRefresh, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.FileRequest
            {
                Path = path,
                ForceRefresh = forceRefresh
            };

            var result = await _client.GetSpaceInfoAsync(request, CreateAuthorizedCallOptions(cancellationToken));
            return result;
        }
        catch (OperationCanceledException)
        {
            Console.WriteLine("GetSpaceInfoAsync was cancelled");
            throw;
        }
        catch (Grpc.Core.RpcException ex) when (ex.StatusCode == Grpc.Core.StatusCode.Cancelled)
        {
            Console.WriteLine($"GetSpaceInfoAsync path {path} forceRefresh {forceRefresh} GRPC call was cancelled");
            throw new OperationCanceledException();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] GetSpaceInfoAsync exception: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Get cloud API configuration
    /// </summary>
    /// <param name="cloudName">Cloud storage name</param>
    /// <param name="userName">Username/identifier for the cloud storage</param>
    /// <returns>Cloud API configuration</returns>
    public async Task<FileProtos.CloudAPIConfig> GetCloudAPIConfigAsync(string cloudName, string userName)
    {
        try
        {
            var request = new FileProtos.GetCloudAPIConfigRequest
            {
                CloudName = cloudName,
                UserName = userName
            };

            var options = CreateAuthorizedCallOptions();
            var result = await _client.GetCloudAPIConfigAsync(request, options);
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Set cloud API configuration
    /// </summary>
    /// <param name="cloudName">Cloud storage name</param>
    /// <param name="userName">Username/identifier for the cloud storage</param>
    /// <param name="config">Cloud API configuration to set</param>
    /// <returns>Empty result</returns>
    public async Task<Empty> SetCloudAPIConfigAsync(string cloudName, string userName, FileProtos.CloudAPIConfig config)
    {
        try
        {
            var request = new FileProtos.SetCloudAPIConfigRequest
            {
                CloudName = cloudName,
                UserName = userName,
                Config = config
            };

            var options = CreateAuthorizedCallOptions();
            var result = await _client.SetCloudAPIConfigAsync(request, options);
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    #region OAuth Authentication Methods

    /// <summary>
    /// Add cloud storage using OAuth credentials (dynamic service selection)
    /// </summary>
    /// <param name="cloudType">Cloud storage type (OneDrive, GoogleDrive, AliyunDriveOpen, BaiduPan, Xunlei, XunleiOpen, 123Pan, Cloud115Open)</param>
    /// <param name="refreshToken">OAuth refresh token</param>
    /// <param name="accessToken">OAuth access token</param>
    /// <param name="expiresIn">Token expiration time in seconds (0 means token never expires)</param>
    /// <returns>API login result containing success status and error message if any</returns>
    public async Task<FileProtos.APILoginResult> AddCloudStorageOAuthAsync(string cloudType, string refreshToken, string accessToken, ulong expiresIn)
    {
        try
        {
            var options = string.IsNullOrEmpty(_jwtToken) ? default(Grpc.Core.CallOptions) : CreateAuthorizedCallOptions();
            FileProtos.APILoginResult result;
            
            switch (cloudType.ToLower())
            {
                case "onedrive":
                    result = await _client.APILoginOneDriveOAuthAsync(new FileProtos.LoginOneDriveOAuthRequest
                    {
                        RefreshToken = refreshToken,
                        AccessToken = accessToken,
                        ExpiresIn = expiresIn
                    }, options);
                    break;

                case "googledrive":
                    result = await _client.ApiLoginGoogleDriveOAuthAsync(new FileProtos.LoginGoogleDriveOAuthRequest
                    {
                        RefreshToken = refreshToken,
                        AccessToken = accessToken,
                        ExpiresIn = expiresIn
                    }, options);
                    break;

                case "aliyundriveopen":
                    result = await _client.APILoginAliyundriveOAuthAsync(new FileProtos.LoginAliyundriveOAuthRequest
                    {
                        RefreshToken = refreshToken,
                        AccessToken = accessToken,
                        ExpiresIn = expiresIn
                    }, options);
                    break;

                case "baidupan":
                    result = await _client.APILoginBaiduPanOAuthAsync(new FileProtos.LoginBaiduPanOAuthRequest
                    {
                        RefreshToken = refreshToken,
                        AccessToken = accessToken,
                        ExpiresIn = expiresIn
                    }, options);
                    break;

                case "xunlei":
                    result = await _client.ApiLoginXunleiOAuthAsync(new FileProtos.LoginXunleiOAuthRequest
                    {
                        RefreshToken = refreshToken,
                        AccessToken = accessToken,
                        ExpiresIn = expiresIn
                    }, options);
                    break;

                case "xunleiopen":
                    result = await _client.ApiLoginXunleiOpenOAuthAsync(new FileProtos.LoginXunleiOpenOAuthRequest
                    {
                        RefreshToken = refreshToken,
                        AccessToken = accessToken,
                        ExpiresIn = expiresIn
                    }, options);
                    break;

                case "123pan":
                    result = await _client.ApiLogin123panOAuthAsync(new FileProtos.Login123panOAuthRequest
                    {
                        RefreshToken = refreshToken,
                        AccessToken = accessToken,
                        ExpiresIn = expiresIn
                    }, options);
                    break;

                case "cloud115open":
                    result = await _client.APILogin115OpenOAuthAsync(new FileProtos.Login115OpenOAuthRequest
                    {
                        RefreshToken = refreshToken,
                        AccessToken = accessToken,
                        ExpiresIn = expiresIn
                    }, options);
                    break;

                default:
                    throw new ArgumentException($"Unsupported cloud type for OAuth: {cloudType}");
            }

            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Add cloud storage using OAuth credentials for OneDrive
    /// </summary>
    /// <param name="refreshToken">OAuth refresh token</param>
    /// <param name="accessToken">OAuth access token</param>
    /// <param name="expiresIn">Token expiration time in seconds (0 means token never expires)</param>
    /// <returns>API login result containing success status and error message if any</returns>
    public async Task<FileProtos.APILoginResult> APILoginOneDriveOAuthAsync(string refreshToken, string accessToken, ulong expiresIn)
    {
        try
        {
            var request = new FileProtos.LoginOneDriveOAuthRequest
            {
                RefreshToken = refreshToken,
                AccessToken = accessToken,
                ExpiresIn = expiresIn
            };

            var options = string.IsNullOrEmpty(_jwtToken) ? default(Grpc.Core.CallOptions) : CreateAuthorizedCallOptions();
            var result = await _client.APILoginOneDriveOAuthAsync(request, options);
            
            return result;
        }
        catch (Grpc.Core.RpcException ex)
        {
            // Log raw gRPC exception details
            Console.WriteLine($"[ERROR] OneDrive OAuth RPC exception: Status={ex.StatusCode}, Message={ex.Status.Detail}");
            return new FileProtos.APILoginResult { Success = false, ErrorMessage = ex.Status.Detail };
        }
    }

    /// <summary>
    /// Add cloud storage using OAuth credentials for Google Drive
    /// </summary>
    /// <param name="refreshToken">OAuth refresh token</param>
    /// <param name="accessToken">OAuth access token</param>
    /// <param name="expiresIn">Token expiration time in seconds (0 means token never expires)</param>
    /// <returns>API login result containing success status and error message if any</returns>
    public async Task<FileProtos.APILoginResult> ApiLoginGoogleDriveOAuthAsync(string refreshToken, string accessToken, ulong expiresIn)
    {
        try
        {
            var request = new FileProtos.LoginGoogleDriveOAuthRequest
            {
                RefreshToken = refreshToken,
                AccessToken = accessToken,
                ExpiresIn = expiresIn
            };

            var options = string.IsNullOrEmpty(_jwtToken) ? default(Grpc.Core.CallOptions) : CreateAuthorizedCallOptions();
            var result = await _client.ApiLoginGoogleDriveOAuthAsync(request, options);
            
            return result;
        }
        catch (Grpc.Core.RpcException ex)
        {
            // Log raw gRPC exception details
            Console.WriteLine($"[ERROR] Google Drive OAuth RPC exception: Status={ex.StatusCode}, Message={ex.Status.Detail}");
            return new FileProtos.APILoginResult { Success = false, ErrorMessage = ex.Status.Detail };
        }
    }

    /// <summary>
    /// Add cloud storage using OAuth credentials for Aliyun Drive
    /// </summary>
    /// <param name="refreshToken">OAuth refresh token</param>
    /// <param name="accessToken">OAuth access token</param>
    /// <param name="expiresIn">Token expiration time in seconds (0 means token never expires)</param>
    /// <returns>API login result containing success status and error message if any</returns>
    public async Task<FileProtos.APILoginResult> APILoginAliyundriveOAuthAsync(string refreshToken, string accessToken, ulong expiresIn)
    {
        try
        {
            var request = new FileProtos.LoginAliyundriveOAuthRequest
            {
                RefreshToken = refreshToken,
                AccessToken = accessToken,
                ExpiresIn = expiresIn
            };

            var options = string.IsNullOrEmpty(_jwtToken) ? default(Grpc.Core.CallOptions) : CreateAuthorizedCallOptions();
            var result = await _client.APILoginAliyundriveOAuthAsync(request, options);
            
            return result;
        }
        catch (Grpc.Core.RpcException ex)
        {
            // Log raw gRPC exception details
            Console.WriteLine($"[ERROR] Aliyun Drive OAuth RPC exception: Status={ex.StatusCode}, Message={ex.Status.Detail}");
            return new FileProtos.APILoginResult { Success = false, ErrorMessage = ex.Status.Detail };
        }
    }

    /// <summary>
    /// Add cloud storage using OAuth credentials for Baidu Pan
    /// </summary>
    /// <param name="refreshToken">OAuth refresh token</param>
    /// <param name="accessToken">OAuth access token</param>
    /// <param name="expiresIn">Token expiration time in seconds (0 means token never expires)</param>
    /// <returns>API login result containing success status and error message if any</returns>
    public async Task<FileProtos.APILoginResult> APILoginBaiduPanOAuthAsync(string refreshToken, string accessToken, ulong expiresIn)
    {
        try
        {
            var request = new FileProtos.LoginBaiduPanOAuthRequest
            {
                RefreshToken = refreshToken,
                AccessToken = accessToken,
                ExpiresIn = expiresIn
            };

            var options = string.IsNullOrEmpty(_jwtToken) ? default(Grpc.Core.CallOptions) : CreateAuthorizedCallOptions();
            var result = await _client.APILoginBaiduPanOAuthAsync(request, options);
            
            return result;
        }
        catch (Grpc.Core.RpcException ex)
        {
            // Log raw gRPC exception details
            Console.WriteLine($"[ERROR] Baidu Pan OAuth RPC exception: Status={ex.StatusCode}, Message={ex.Status.Detail}");
            return new FileProtos.APILoginResult { Success = false, ErrorMessage = ex.Status.Detail };
        }
    }

    /// <summary>
    /// Add cloud storage using OAuth credentials for Xunlei
    /// </summary>
    /// <param name="refreshToken">OAuth refresh token</param>
    /// <param name="accessToken">OAuth access token</param>
    /// <param name="expiresIn">Token expiration time in seconds (0 means token never expires)</param>
    /// <returns>API login result containing success status and error message if any</returns>
    public async Task<FileProtos.APILoginResult> ApiLoginXunleiOAuthAsync(string refreshToken, string accessToken, ulong expiresIn)
    {
        try
        {
            var request = new FileProtos.LoginXunleiOAuthRequest
            {
                RefreshToken = refreshToken,
                AccessToken = accessToken,
                ExpiresIn = expiresIn
            };

            var options = string.IsNullOrEmpty(_jwtToken) ? default(Grpc.Core.CallOptions) : CreateAuthorizedCallOptions();
            var result = await _client.ApiLoginXunleiOAuthAsync(request, options);
            
            return result;
        }
        catch (Grpc.Core.RpcException ex)
        {
            // Log raw gRPC exception details
            Console.WriteLine($"[ERROR] Xunlei OAuth RPC exception: Status={ex.StatusCode}, Message={ex.Status.Detail}");
            return new FileProtos.APILoginResult { Success = false, ErrorMessage = ex.Status.Detail };
        }
    }

    /// <summary>
    /// Add cloud storage using OAuth credentials for 123Pan
    /// </summary>
    /// <param name="refreshToken">OAuth refresh token</param>
    /// <param name="accessToken">OAuth access token</param>
    /// <param name="expiresIn">Token expiration time in seconds (0 means token never expires)</param>
    /// <returns>API login result containing success status and error message if any</returns>
    public async Task<FileProtos.APILoginResult> ApiLogin123panOAuthAsync(string refreshToken, string accessToken, ulong expiresIn)
    {
        try
        {
            var request = new FileProtos.Login123panOAuthRequest
            {
                RefreshToken = refreshToken,
                AccessToken = accessToken,
                ExpiresIn = expiresIn
            };

            var options = string.IsNullOrEmpty(_jwtToken) ? default(Grpc.Core.CallOptions) : CreateAuthorizedCallOptions();
            var result = await _client.ApiLogin123panOAuthAsync(request, options);
            
            return result;
        }
        catch (Grpc.Core.RpcException ex)
        {
            // Log raw gRPC exception details
            Console.WriteLine($"[ERROR] 123Pan OAuth RPC exception: Status={ex.StatusCode}, Message={ex.Status.Detail}");
            return new FileProtos.APILoginResult { Success = false, ErrorMessage = ex.Status.Detail };
        }
    }

    /// <summary>
    /// Add cloud storage using OAuth credentials for 115open
    /// </summary>
    /// <param name="refreshToken">OAuth refresh token</param>
    /// <param name="accessToken">OAuth access token</param>
    /// <param name="expiresIn">Token expiration time in seconds (0 means token never expires)</param>
    /// <returns>API login result containing success status and error message if any</returns>
    public async Task<FileProtos.APILoginResult> APILogin115OpenOAuthAsync(string refreshToken, string accessToken, ulong expiresIn)
    {
        try
        {
            var request = new FileProtos.Login115OpenOAuthRequest
            {
                RefreshToken = refreshToken,
                AccessToken = accessToken,
                ExpiresIn = expiresIn
            };

            var options = string.IsNullOrEmpty(_jwtToken) ? default(Grpc.Core.CallOptions) : CreateAuthorizedCallOptions();
            var result = await _client.APILogin115OpenOAuthAsync(request, options);
            
            return result;
        }
        catch (Grpc.Core.RpcException ex)
        {
            // Log raw gRPC exception details
            Console.WriteLine($"[ERROR] 115open OAuth RPC exception: Status={ex.StatusCode}, Message={ex.Status.Detail}");
            return new FileProtos.APILoginResult { Success = false, ErrorMessage = ex.Status.Detail };
        }
    }

    #endregion OAuth Authentication Methods

    #region QR Code Authentication Methods

    /// <summary>
    /// Start AliyunDrive QR code authentication process
    /// </summary>
    /// <param name="request">QR code authentication request containing user choice and existing login info</param>
    /// <param name="cancellationToken">Cancellation token to stop the operation</param>
    /// <returns>Async enumerable of QR code scan messages</returns>
    public IAsyncEnumerable<FileProtos.QRCodeScanMessage> APILoginAliyunDriveQRCodeAsync(FileProtos.LoginAliyundriveQRCodeRequest request, CancellationToken cancellationToken = default)
    {
        // No deadline: the stream stays open while the user scans the code.
        var options = CreateAuthorizedCallOptionsForStreaming(cancellationToken);
        var streamingCall = _client.APILoginAliyunDriveQRCode(request, options);
        return streamingCall.ResponseStream.ReadAllAsync(cancellationToken);
    }

    /// <summary>
    /// Start 115open QR code authentication process (no request parameters needed)
    /// </summary>
    /// <param name="cancellationToken">Cancellation token to stop the operation</param>
    /// <returns>Async enumerable of QR code scan messages</returns>
    public IAsyncEnumerable<FileProtos.QRCodeScanMessage> APILogin115OpenQRCodeAsync(CancellationToken cancellationToken = default)
    {
        // No deadline: the stream stays open while the user scans the code.
        var options = CreateAuthorizedCallOptionsForStreaming(cancellationToken);
        var streamingCall = _client.APILogin115OpenQRCode(new Empty(), options);
        return streamingCall.ResponseStream.ReadAllAsync(cancellationToken);
    }

    /// <summary>
    /// Start 189 Cloud QR code authentication process (no request parameters needed)
    /// </summary>
    /// <param name="cancellationToken">Cancellation token to stop the operation</param>
    /// <returns>Async enumerable of QR code scan messages</returns>
    public IAsyncEnumerable<FileProtos.QRCodeScanMessage> APILogin189QRCodeAsync(CancellationToken cancellationToken = default)
    {
        // No deadline: the stream stays open while the user scans the code.
        var options = CreateAuthorizedCallOptionsForStreaming(cancellationToken);
        var streamingCall = _client.APILogin189QRCode(new Empty(), options);
        return streamingCall.ResponseStream.ReadAllAsync(cancellationToken);
    }

    /// <summary>
    /// Helper method to create call options with authorization
    /// </summary>
    /// <returns>Call options with authorization header if available</returns>
    private Grpc.Core.CallOptions GetCallOptions()
    {
        return CreateAuthorizedCallOptions();
    }

    /// <summary>
    /// Check if CloudDrive can add more cloud storage APIs (simple version for Dashboard)
    /// </summary>
    /// <returns>API login result with success status and error message if already has APIs</returns>
    public async Task<FileProtos.APILoginResult> CanAddMoreCloudApisAsync()
    {
        try
        {
            var result = await _client.CanAddMoreCloudApisAsync(new Empty(), GetCallOptions());
            return new FileProtos.APILoginResult
            {
                Success = result.Success,
                ErrorMessage = result.ErrorMessage
            };
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] CloudDriveService: CanAddMoreCloudApisAsync failed: {ex.Message}");
            return new FileProtos.APILoginResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }

    /// <summary>
    /// Add cloud storage using OAuth credentials (overload with int expiry)
    /// </summary>
    public async Task<FileProtos.APILoginResult> AddCloudStorageOAuthAsync(string cloudType, string refreshToken, string accessToken, int expiresIn)
    {
        try
        {
            switch (cloudType.ToLower())
            {
                case "onedrive":
                    return await APILoginOneDriveOAuthAsync(refreshToken, accessToken, (ulong)expiresIn);
                    
                case "googledrive":
                    return await ApiLoginGoogleDriveOAuthAsync(refreshToken, accessToken, (ulong)expiresIn);
                    
                case "aliyundriveopen":
                    return await APILoginAliyundriveOAuthAsync(refreshToken, accessToken, (ulong)expiresIn);
                    
                case "baidupan":
                    return await APILoginBaiduPanOAuthAsync(refreshToken, accessToken, (ulong)expiresIn);
                    
                case "xunlei":
                    return await ApiLoginXunleiOAuthAsync(refreshToken, accessToken, (ulong)expiresIn);
                    
                case "123pan":
                    return await ApiLogin123panOAuthAsync(refreshToken, accessToken, (ulong)expiresIn);
                    
                case "cloud115open":
                    return await APILogin115OpenOAuthAsync(refreshToken, accessToken, (ulong)expiresIn);
                    
                default:
                    return new FileProtos.APILoginResult
                    {
                        Success = false,
                        ErrorMessage = $"Unsupported cloud type: {cloudType}"
                    };
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] CloudDriveService: AddCloudStorageOAuthAsync failed for {cloudType}: {ex.Message}");
            return new FileProtos.APILoginResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }

    /// <summary>
    /// Add cloud storage using refresh token authentication
    /// </summary>
    public async Task<FileProtos.APILoginResult> AddCloudStorageRefreshTokenAsync(string cloudType, string refreshToken, bool useOpenAPI, string clientId, string clientSecret)
    {
        try
        {
            switch (cloudType.ToLower())
            {
                case "googledrive":
                    var request = new FileProtos.LoginGoogleDriveRefreshTokenRequest
                    {
                        RefreshToken = refreshToken,
                        ClientId = clientId,
                        ClientSecret = clientSecret
                    };
                    var result = await _client.ApiLoginGoogleDriveRefreshTokenAsync(request, GetCallOptions());
                    return result;
                    
                default:
                    return new FileProtos.APILoginResult
                    {
                        Success = false,
                        ErrorMessage = $"Refresh token authentication not supported for {cloudType}"
                    };
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] CloudDriveService: AddCloudStorageRefreshTokenAsync failed for {cloudType}: {ex.Message}");
            return new FileProtos.APILoginResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }

    /// <summary>
    /// Add cloud storage using credentials authentication
    /// </summary>
    public async Task<FileProtos.APILoginResult> AddCloudStorageCredentialsAsync(string cloudType, string serverUrl, string username, string password, bool doNotSyncToCloud = false)
    {
        try
        {
            switch (cloudType.ToLower())
            {
                case "webdav":
                    var webdavRequest = new FileProtos.LoginWebDavRequest
                    {
                        ServerUrl = serverUrl,
                        UserName = username,
                        Password = password,
                        DoNotSyncToCloud = doNotSyncToCloud
                    };
                    var result = await _client.APILoginWebDavAsync(webdavRequest, GetCallOptions());
                    return result;
                    
                default:
                    return new FileProtos.APILoginResult
                    {
                        Success = false,
                        ErrorMessage = $"Credentials authentication not supported for {cloudType}"
                    };
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] CloudDriveService: AddCloudStorageCredentialsAsync failed for {cloudType}: {ex.Message}");
            return new FileProtos.APILoginResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }

    /// <summary>
    /// Add local folder as a cloud storage
    /// </summary>
    public async Task<FileProtos.APILoginResult> AddLocalFolderAsync(string folderPath)
    {
        try
        {
            var request = new FileProtos.AddLocalFolderRequest
            {
                LocalFolderPath = folderPath
            };
            var result = await _client.APIAddLocalFolderAsync(request, GetCallOptions());
            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] CloudDriveService: AddLocalFolderAsync failed: {ex.Message}");
            return new FileProtos.APILoginResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }

    /// <summary>
    /// Add remote CloudDrive instance
    /// </summary>
    public async Task<FileProtos.APILoginResult> AddCloudDriveAsync(string grpcUrl, string token, bool insecureTls = false, bool doNotSyncToCloud = false)
    {
        try
        {
            var request = new FileProtos.LoginCloudDriveRequest
            {
                GrpcUrl = grpcUrl,
                Token = token,
                InsecureTls = insecureTls,
                DoNotSyncToCloud = doNotSyncToCloud
            };
            var result = await _client.APILoginCloudDriveAsync(request, GetCallOptions());
            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] CloudDriveService: AddCloudDriveAsync failed: {ex.Message}");
            return new FileProtos.APILoginResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }

    /// <summary>
    /// Add S3 storage
    /// </summary>
    public async Task<FileProtos.APILoginResult> AddS3StorageAsync(string accessKeyId, string secretAccessKey, string region, string bucket, 
        string? endpoint = null, bool pathStyle = false, bool doNotSyncToCloud = false, uint signatureVersion = 4)
    {
        try
        {
            var request = new FileProtos.LoginS3Request
            {
                AccessKeyId = accessKeyId,
                SecretAccessKey = secretAccessKey,
                Region = region,
                Bucket = bucket,
                PathStyle = pathStyle,
                DoNotSyncToCloud = doNotSyncToCloud,
                SignatureVersion = signatureVersion
            };

            if (!string.IsNullOrEmpty(endpoint))
            {
                request.Endpoint = endpoint;
            }

            var result = await _client.APILoginS3Async(request, GetCallOptions());
            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] CloudDriveService: AddS3StorageAsync failed: {ex.Message}");
            return new FileProtos.APILoginResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }

    #endregion

    #endregion

    #region File Operations

    /// <summary>
    /// Get download URL path for a file (equivalent to original GetDownloadUrl)
    /// </summary>
    public async Task<FileProtos.DownloadUrlPathInfo> GetDownloadUrlPathAsync(string path, bool preview)
    {
        Console.WriteLine($"GetDownloadUrlPath called with path: {path}, preview: {preview}");
        try
        {
            var request = new FileProtos.GetDownloadUrlPathRequest
            {
                Path = path,
                Preview = preview
            };

            var result = await _client.GetDownloadUrlPathAsync(request, GetCallOptions());
            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] CloudDriveService: GetDownloadUrlPathAsync failed: {ex.Message}");
            return new FileProtos.DownloadUrlPathInfo { DownloadUrlPath = string.Empty };
        }
    }
    /// <summary>
    /// Assemble complete download URL from URL path info
    /// </summary>
    /// <param name="downloadUrlPath">URL path from GetDownloadUrlPathAsync</param>
    /// <param name="preview">Whether this is for preview</param>
    /// <returns>Complete download URL</returns>
    public string AssembleUrlFromPath(string downloadUrlPath, bool preview, string? baseAddress = null)
    {
        if (string.IsNullOrEmpty(downloadUrlPath))
        {
            return string.Empty;
        }

        var hostUrl = baseAddress ?? this.BaseAddress;
        if (string.IsNullOrEmpty(hostUrl))
        {
            return string.Empty; // Connection not initialized
        }

        try
        {
            // Parse the host URL to get scheme, host, and port
            var uri = new Uri(hostUrl);
            var scheme = uri.Scheme; // http or https
            var host = uri.Host;
            var port = uri.Port;

            // Replace placeholders with actual values
            var relativePath = downloadUrlPath
                .Replace("{SCHEME}", scheme)
                .Replace("{HOST}", $"{host}:{port}")
                .Replace("{PREVIEW}", preview ? "true" : "false");

            // Combine with original host URL to get full URL
            return hostUrl.TrimEnd('/') + relativePath;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] CloudDriveService: AssembleUrlFromPath failed: {ex.Message}");
            return string.Empty; // Invalid URL format
        }
    }

    /// <summary>
    /// Get download URL for a file (convenience method)
    /// </summary>
    public async Task<string> GetDownloadUrlAsync(string path, string? baseAddress = null)
    {
        try
        {
            var pathInfo = await GetDownloadUrlPathAsync(path, false);
            if (string.IsNullOrEmpty(pathInfo.DownloadUrlPath))
            {
                return string.Empty;
            }

            return AssembleUrlFromPath(pathInfo.DownloadUrlPath, false, baseAddress);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] CloudDriveService: GetDownloadUrlAsync failed: {ex.Message}");
            return string.Empty;
        }
    }

    /// <summary>
    /// Get preview URL for a file (convenience method)
    /// </summary>
    public async Task<string> GetPreviewUrlAsync(string path, string? baseAddress = null)
    {
        try
        {
            var pathInfo = await GetDownloadUrlPathAsync(path, true);
            if (string.IsNullOrEmpty(pathInfo.DownloadUrlPath))
            {
                return string.Empty;
            }

            return AssembleUrlFromPath(pathInfo.DownloadUrlPath, true, baseAddress);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] CloudDriveService: GetPreviewUrlAsync failed: {ex.Message}");
            return string.Empty;
        }
    }

    /// <summary>
    /// Create a new file in the specified directory
    /// </summary>
    /// <param name="parentPath">Parent directory path (e.g. /movies)</param>
    /// <param name="fileName">File name (e.g. abc.txt)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>CreateFileResult containing file information and handle</returns>
    public async Task<FileProtos.CreateFileResult> CreateFileAsync(string parentPath, string fileName, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.CreateFileRequest
            {
                ParentPath = parentPath,
                FileName = fileName
            };

            var result = await _client.CreateFileAsync(request, CreateAuthorizedCallOptions(cancellationToken));
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Write data to a file at the specified position
    /// </summary>
    /// <param name="fileHandle">File handle obtained from CreateFile</param>
    /// <param name="startPos">Start position to write (0 based)</param>
    /// <param name="buffer">Data to write</param>
    /// <param name="closeFile">Whether to close the file after writing</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>WriteFileResult containing information about bytes written</returns>
    public async Task<FileProtos.WriteFileResult> WriteToFileAsync(ulong fileHandle, ulong startPos, byte[] buffer, bool closeFile = false, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.WriteFileRequest
            {
                FileHandle = fileHandle,
                StartPos = startPos,
                Length = (ulong)buffer.Length,
                Buffer = Google.Protobuf.ByteString.CopyFrom(buffer),
                CloseFile = closeFile
            };


            var result = await _client.WriteToFileAsync(request, CreateAuthorizedCallOptions(cancellationToken));
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Close a file handle
    /// </summary>
    /// <param name="fileHandle">File handle to close</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>FileOperationResult</returns>
    public async Task<FileProtos.FileOperationResult> CloseFileAsync(ulong fileHandle, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.CloseFileRequest
            {
                FileHandle = fileHandle
            };

            var result = await _client.CloseFileAsync(request, CreateAuthorizedCallOptions(cancellationToken));
            Console.WriteLine($"[DEBUG] File handle {fileHandle} closed successfully");
            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] CloseFileAsync failed: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Upload a file to the CloudDrive server
    /// </summary>
    /// <param name="parentPath">Parent directory path on the server</param>
    /// <param name="fileName">Name of the file to create</param>
    /// <param name="fileData">File data as byte array</param>
    /// <param name="progress">Optional progress reporter</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Success/failure result</returns>
    public async Task<bool> UploadFileAsync(
        string parentPath, 
        string fileName, 
        byte[] fileData, 
        IProgress<int>? progress = null, 
        CancellationToken cancellationToken = default)
    {
        ulong fileHandle = 0;
        
        try
        {
            // Step 1: Create the file
            var createResult = await CreateFileAsync(parentPath, fileName, cancellationToken);

            fileHandle = createResult.FileHandle;
            ulong position = 0;
            var totalBytes = fileData.Length;

            // Increase chunk size for better performance (e.g. 1MB)
            const int chunkSize = 1024 * 1024; 

            while (position < (ulong)totalBytes)
            {
                cancellationToken.ThrowIfCancellationRequested();
                
                var remainingBytes = totalBytes - (int)position;
                var currentChunkSize = Math.Min(chunkSize, remainingBytes);
                
                var buffer = new byte[currentChunkSize];
                Array.Copy(fileData, (int)position, buffer, 0, currentChunkSize);

                var isLastChunk = (position + (ulong)currentChunkSize) >= (ulong)totalBytes;
                
                await WriteToFileAsync(fileHandle, position, buffer, isLastChunk, cancellationToken);
                
                position += (ulong)currentChunkSize;

                // Report progress
                var progressPercent = (int)((position * 100) / (ulong)totalBytes);
                progress?.Report(progressPercent);
            }

            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] UploadFileAsync failed: {ex.Message}");
            
            // Try to close the file handle if we have one
            if (fileHandle > 0)
            {
                try
                {
                    await CloseFileAsync(fileHandle);
                }
                catch (Exception closeEx)
                {
                    Console.WriteLine($"[ERROR] Failed to close file handle after upload error: {closeEx.Message}");
                }
            }
            
            throw;
        }
    }

    /// <summary>
    /// Get local (or other source) subfiles for selection, expecting streaming response.
    /// </summary>
    public IAsyncEnumerable<FileProtos.LocalGetSubFilesResult> GetLocalSubFilesAsync(
        string parentFolder,
        bool folderOnly = true,
        bool includeCloudDrive = false,
        bool includeAvailableDrive = false,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.LocalGetSubFilesRequest
            {
                ParentFolder = parentFolder,
                FolderOnly = folderOnly,
                IncludeCloudDrive = includeCloudDrive,
                IncludeAvailableDrive = includeAvailableDrive
            };

            var options = CreateAuthorizedCallOptions(cancellationToken);
            var call = _client.LocalGetSubFiles(request, options);
            return call.ResponseStream.ReadAllAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Register a new user account
    /// </summary>
    /// <param name="username">Username for the new account</param>
    /// <param name="password">Password for the new account</param>
    /// <returns>FileOperationResult indicating success or failure</returns>
    public async Task<FileProtos.FileOperationResult> RegisterAsync(string username, string password)
    {
        try
        {
            var request = new FileProtos.UserRegisterRequest
            {
                UserName = username,
                Password = password
            };

            var result = await _client.RegisterAsync(request);
            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] Register failed: {ex.Message}");
            return new FileProtos.FileOperationResult { Success = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// Send email to reset account password
    /// </summary>
    /// <param name="email">Email address of the account to reset</param>
    /// <returns>True if email was sent successfully</returns>
    public async Task<bool> SendResetAccountEmailAsync(string email)
    {
        try
        {
            var request = new FileProtos.SendResetAccountEmailRequest
            {
                Email = email
            };

            await _client.SendResetAccountEmailAsync(request);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] Send reset account email failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Reset account password using reset code from email
    /// </summary>
    /// <param name="resetCode">Reset code from email</param>
    /// <param name="newPassword">New password to set</param>
    /// <returns>True if account was reset successfully</returns>
    public async Task<bool> ResetAccountAsync(string resetCode, string newPassword)
    {
        try
        {
            var request = new FileProtos.ResetAccountRequest
            {
                ResetCode = resetCode,
                NewPassword = newPassword
            };

            await _client.ResetAccountAsync(request);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] Reset account failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Send email to confirm the account email
    /// </summary>
    /// <returns>True if email was sent successfully</returns>
    public async Task<bool> SendConfirmEmailAsync()
    {
        try
        {
            var request = new Google.Protobuf.WellKnownTypes.Empty();
            var options = CreateAuthorizedCallOptions();
            
            await _client.SendConfirmEmailAsync(request, options);
            return true;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Confirm the email address using confirmation code from email
    /// </summary>
    /// <param name="confirmCode">Confirmation code from email</param>
    /// <returns>True if email was confirmed successfully</returns>
    public async Task<bool> ConfirmEmailAsync(string confirmCode)
    {
        try
        {
            Console.WriteLine("[DEBUG] Confirming email with code");
            
            var request = new FileProtos.ConfirmEmailRequest
            {
                ConfirmCode = confirmCode
            };

            var options = CreateAuthorizedCallOptions();
            await _client.ConfirmEmailAsync(request, options);
            
            Console.WriteLine($"[DEBUG] Email confirmed successfully");
            return true;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Logout from the system, the JWT token will be invalid after logout
    /// </summary>
    /// <param name="logoutFromCloudFS">Whether to logout from CloudFS server</param>
    /// <returns>FileOperationResult indicating success or failure</returns>
    public async Task<FileProtos.FileOperationResult> LogoutAsync(bool logoutFromCloudFS = false)
    {
        try
        {
            var request = new FileProtos.UserLogoutRequest
            {
                LogoutFromCloudFS = logoutFromCloudFS
            };

            var options = CreateAuthorizedCallOptions();
            var result = await _client.LogoutAsync(request, options);
            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] Logout failed: {ex.Message}");
            return new FileProtos.FileOperationResult { Success = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// Gets WebDAV server configuration and status
    /// </summary>
    /// <param name="cancellationToken">Cancellation token to cancel the operation</param>
    /// <returns>WebDAV server configuration and current status</returns>
    public async Task<FileProtos.DavServerConfig> GetDavServerConfigAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            Console.WriteLine("[DEBUG] Getting WebDAV server configuration...");
            
            var options = CreateAuthorizedCallOptions(cancellationToken);
            var result = await _client.GetDavServerConfigAsync(new Google.Protobuf.WellKnownTypes.Empty(), options);
            
            Console.WriteLine($"[DEBUG] WebDAV server config retrieved. Enabled: {result.DavServerEnabled}");
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Sets WebDAV server configuration
    /// </summary>
    /// <param name="request">WebDAV server configuration request</param>
    /// <param name="cancellationToken">Cancellation token to cancel the operation</param>
    public async Task SetDavServerConfigAsync(FileProtos.ModifyDavServerConfigRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            var options = CreateAuthorizedCallOptions(cancellationToken);
            await _client.SetDavServerConfigAsync(request, options);
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Adds a new WebDAV user
    /// </summary>
    /// <param name="request">WebDAV user parameters</param>
    /// <param name="cancellationToken">Cancellation token to cancel the operation</param>
    public async Task AddDavUserAsync(FileProtos.AddDavUserRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            var options = CreateAuthorizedCallOptions(cancellationToken);
            await _client.AddDavUserAsync(request, options);
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Modifies an existing WebDAV user
    /// </summary>
    /// <param name="request">WebDAV user parameters</param>
    /// <param name="cancellationToken">Cancellation token to cancel the operation</param>
    public async Task ModifyDavUserAsync(FileProtos.ModifyDavUserRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            var options = CreateAuthorizedCallOptions(cancellationToken);
            await _client.ModifyDavUserAsync(request, options);
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Removes a WebDAV user
    /// </summary>
    /// <param name="request">WebDAV user name</param>
    /// <param name="cancellationToken">Cancellation token to cancel the operation</param>
    public async Task RemoveDavUserAsync(FileProtos.StringValue request, CancellationToken cancellationToken = default)
    {
        try
        {
            var options = CreateAuthorizedCallOptions(cancellationToken);
            await _client.RemoveDavUserAsync(request, options);
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Gets a WebDAV user information
    /// </summary>
    /// <param name="request">WebDAV user name</param>
    /// <param name="cancellationToken">Cancellation token to cancel the operation</param>
    /// <returns>WebDAV user information</returns>
    public async Task<FileProtos.DavUser> GetDavUserAsync(FileProtos.StringValue request, CancellationToken cancellationToken = default)
    {
        try
        {
            var options = CreateAuthorizedCallOptions(cancellationToken);
            var result = await _client.GetDavUserAsync(request, options);
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Dispose of resources including gRPC client and channel
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;

        // Dispose gRPC channel
        try
        {
            _channel?.Dispose();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] CloudDriveService: Error disposing GrpcChannel: {ex.Message}");
        }
    }
    
    #endregion

    /// <summary>
    /// Gets system settings including log to file and cloud transfer bind IP
    /// </summary>
    /// <returns>System settings from the server</returns>
    public async Task<FileProtos.SystemSettings> GetSystemSettingsAsync()
    {
        try
        {
            var options = CreateAuthorizedCallOptions();
            var result = await _client.GetSystemSettingsAsync(new Google.Protobuf.WellKnownTypes.Empty(), options);
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Sets system settings in the server
    /// </summary>
    /// <param name="settings">System settings to set</param>
    /// <returns>True if settings were set successfully</returns>
    public async Task<bool> SetSystemSettingsAsync(FileProtos.SystemSettings settings)
    {
        try
        {
            var options = CreateAuthorizedCallOptions();
            await _client.SetSystemSettingsAsync(settings, options);
            return true;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Lists all log files in the server's log directory
    /// </summary>
    /// <returns>List of log files with metadata</returns>
    public async Task<FileProtos.ListLogFileResult> ListLogFilesAsync()
    {
        try
        {
            var options = CreateAuthorizedCallOptions();
            var result = await _client.ListLogFilesAsync(new Google.Protobuf.WellKnownTypes.Empty(), options);
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Gets metadata of a file (timestamps, size, encryption status, etc.)
    /// </summary>
    /// <param name="filePath">Path to the file</param>
    /// <returns>File metadata including timestamps, size, encryption status</returns>
    public async Task<FileProtos.FileMetaData> GetMetaDataAsync(string filePath, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.FileRequest { Path = filePath };
            var options = CreateAuthorizedCallOptions(cancellationToken);
            var result = await _client.GetMetaDataAsync(request, options);
            return result;
        }
        catch (OperationCanceledException)
        {
            Console.WriteLine("GetMetaDataAsync was cancelled");
            throw;
        }
        catch (Grpc.Core.RpcException ex) when (ex.StatusCode == Grpc.Core.StatusCode.Cancelled)
        {
            Console.WriteLine($"GetMetaDataAsync path {filePath} GRPC call was cancelled");
            throw new OperationCanceledException();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] GetMetaDataAsync exception: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Checks the validation status of an activation code
    /// </summary>
    /// <param name="request">Activation code request containing the code to check</param>
    /// <returns>Activation code check result with validation status and plan details</returns>
    public async Task<FileProtos.CheckActivationCodeResult> CheckActivationCodeAsync(FileProtos.StringValue request)
    {
        try
        {
            var options = CreateAuthorizedCallOptions();
            var result = await _client.CheckActivationCodeAsync(request, options);
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Activates a paid plan from an activation code
    /// </summary>
    /// <param name="request">Activation code request containing the code to activate</param>
    /// <returns>Join plan result with activation details</returns>
    public async Task<FileProtos.JoinPlanResult> ActivatePlanAsync(FileProtos.StringValue request)
    {
        try
        {
            var options = CreateAuthorizedCallOptions();
            var result = await _client.ActivatePlanAsync(request, options);
            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] ActivatePlan exception: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Joins a paid CloudDrive plan
    /// </summary>
    /// <param name="request">Plan join request</param>
    /// <returns>Join plan result with success/failure information</returns>
    public async Task<FileProtos.JoinPlanResult> JoinPlanAsync(FileProtos.JoinPlanRequest request)
    {
        try
        {
            var options = CreateAuthorizedCallOptions();
            var result = await _client.JoinPlanAsync(request, options);
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Changes the user's password
    /// </summary>
    /// <param name="oldPassword">Current password</param>
    /// <param name="newPassword">New password</param>
    /// <param name="totpCode">TOTP code if 2FA is required (optional)</param>
    /// <returns>Operation result with success/failure information</returns>
    /// <exception cref="Grpc.Core.RpcException">Throws when 2FA is required or password is incorrect</exception>
    public async Task<FileProtos.FileOperationResult> ChangePasswordAsync(string oldPassword, string newPassword, string totpCode = null)
    {
        try
        {
            var request = new FileProtos.ChangePasswordRequest
            {
                OldPassword = oldPassword,
                NewPassword = newPassword
            };
            
            if (!string.IsNullOrEmpty(totpCode))
            {
                request.TotpCode = totpCode;
            }
            
            var options = CreateAuthorizedCallOptions();
            var result = await _client.ChangePasswordAsync(request, options);
            return result;
        }
        catch (Grpc.Core.RpcException ex) when (
            ex.StatusCode == Grpc.Core.StatusCode.Unauthenticated ||
            ex.StatusCode == Grpc.Core.StatusCode.InvalidArgument ||
            ex.StatusCode == Grpc.Core.StatusCode.PermissionDenied)
        {
            // Re-throw specific errors for the page to handle
            throw;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Sends a change email verification code to the new email address
    /// </summary>
    /// <param name="newEmail">New email address to receive the code</param>
    /// <param name="password">Current password for verification</param>
    /// <returns>Send result with success/failure information</returns>
    /// <exception cref="Grpc.Core.RpcException">Throws when operation fails or password is incorrect</exception>
    public async Task<Empty> SendChangeEmailCodeAsync(string newEmail, string password)
    {
        try
        {
            var request = new FileProtos.SendChangeEmailCodeRequest
            {
                NewEmail = newEmail,
                Password = password
            };
            
            var options = CreateAuthorizedCallOptions();
            var result = await _client.SendChangeEmailCodeAsync(request, options);
            return result;
        }
        catch (Grpc.Core.RpcException ex) when (
            ex.StatusCode == Grpc.Core.StatusCode.Unauthenticated ||
            ex.StatusCode == Grpc.Core.StatusCode.InvalidArgument ||
            ex.StatusCode == Grpc.Core.StatusCode.PermissionDenied)
        {
            Console.WriteLine($"[DEBUG] SendChangeEmailCode exception: {ex.Message}");
            throw;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] SendChangeEmailCode exception: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Changes the user's email address
    /// </summary>
    /// <param name="newEmail">New email address</param>
    /// <param name="password">Current password for verification</param>
    /// <param name="changeCode">Verification code from the new email (optional for first call)</param>
    /// <param name="totpCode">2FA TOTP code if 2FA is required (optional)</param>
    /// <returns>Operation result with success/failure information</returns>
    /// <exception cref="Grpc.Core.RpcException">Throws when 2FA is required or verification fails</exception>
    public async Task<Empty> ChangeEmailAsync(string newEmail, string password, string changeCode = null, string totpCode = null)
    {
        try
        {
            var request = new FileProtos.ChangeEmailRequest
            {
                NewEmail = newEmail,
                Password = password
            };
            
            if (!string.IsNullOrEmpty(changeCode))
            {
                request.ChangeCode = changeCode;
            }
            
            if (!string.IsNullOrEmpty(totpCode))
            {
                request.TotpCode = totpCode;
            }
            
            var options = CreateAuthorizedCallOptions();
            var result = await _client.ChangeEmailAsync(request, options);
            return result;
        }
        catch (Grpc.Core.RpcException ex) when (
            ex.StatusCode == Grpc.Core.StatusCode.Unauthenticated ||
            ex.StatusCode == Grpc.Core.StatusCode.InvalidArgument ||
            ex.StatusCode == Grpc.Core.StatusCode.PermissionDenied)
        {
            // Re-throw specific errors for the page to handle
            throw;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Changes both email and password in a single operation
    /// </summary>
    /// <param name="newEmail">New email address</param>
    /// <param name="newPassword">New password</param>
    /// <param name="syncWithCloud">Whether to sync user data with cloud</param>
    /// <returns>Operation result with success/failure information</returns>
    public async Task<Empty> ChangeEmailAndPasswordAsync(string newEmail, string newPassword, bool syncWithCloud = true)
    {
        try
        {
            var request = new FileProtos.ChangeEmailAndPasswordRequest
            {
                NewEmail = newEmail,
                NewPassword = newPassword,
                SyncUserDataWithCloud = syncWithCloud
            };
            
            var options = CreateAuthorizedCallOptions();
            var result = await _client.ChangeEmailAndPasswordAsync(request, options);
            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] ChangeEmailAndPassword exception: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Gets the balance log for the current user
    /// </summary>
    /// <returns>Balance log result with transaction history</returns>
    public async Task<FileProtos.BalanceLogResult> GetBalanceLogAsync()
    {
        try
        {
            var options = CreateAuthorizedCallOptions();
            var result = await _client.GetBalanceLogAsync(new Empty(), options);
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Checks the validity of a CloudDrive plan coupon code
    /// </summary>
    /// <param name="planId">Plan ID to check coupon against</param>
    /// <param name="couponCode">Coupon code to validate</param>
    /// <returns>Coupon validation result with discount information</returns>
    public async Task<FileProtos.CouponCodeResult> CheckCouponCodeAsync(string planId, string couponCode)
    {
        try
        {
            var request = new FileProtos.CheckCouponCodeRequest
            {
                PlanId = planId,
                CouponCode = couponCode
            };

            var options = CreateAuthorizedCallOptions();
            var result = await _client.CheckCouponCodeAsync(request, options);
            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] CheckCouponCode exception: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Gets the referral code for the current user
    /// </summary>
    /// <returns>Referral code string</returns>
    public async Task<FileProtos.StringValue> GetReferralCodeAsync()
    {
        try
        {
            var options = CreateAuthorizedCallOptions();
            var result = await _client.GetReferralCodeAsync(new Empty(), options);
            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] GetReferralCode exception: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Transfer balance from one user to another using password authentication
    /// </summary>
    /// <param name="toUserName">Recipient username</param>
    /// <param name="amount">Amount to transfer</param>
    /// <param name="password">Password for authentication</param>
    public async Task TransferBalanceAsync(string toUserName, double amount, string password)
    {
        try
        {
            var options = CreateAuthorizedCallOptions();
            var request = new FileProtos.TransferBalanceRequest
            {
                ToUserName = toUserName,
                Amount = amount,
                Password = password
            };
            await _client.TransferBalanceAsync(request, options);
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Add offline files/URLs to be downloaded, PikPak and other API supports adding magnet link, eMule link and torrent file.
    /// </summary>
    /// <param name="urls">Urls of files to be downloaded, multiple urls seperated by '\n'</param>
    /// <param name="toFolder">Cloud folder absolute path to save downloaded files</param>
    /// <param name="checkFolderAfterSecs">Check cloud folder files after seconds, 0 to not check automatically</param>
    /// <returns>Operation result with success status and error message if applicable</returns>
    public async Task<FileProtos.FileOperationResult> AddOfflineFilesAsync(string urls, string toFolder, ulong? checkFolderAfterSecs = 10)
    {
        try
        {
            var request = new FileProtos.AddOfflineFileRequest
            {
                Urls = urls,
                ToFolder = toFolder
            };

            if (checkFolderAfterSecs.HasValue)
            {
                request.CheckFolderAfterSecs = checkFolderAfterSecs.Value;
            }

            var options = CreateAuthorizedCallOptions();
            var result = await _client.AddOfflineFilesAsync(request, options);
            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] AddOfflineFiles exception: {ex.Message}");
            // Return a failed result rather than throwing, similar to other operations
            return new FileProtos.FileOperationResult 
            { 
                Success = false, 
                ErrorMessage = ex.Message 
            };
        }
    }

    /// <summary>
    /// Get offline quota information for a cloud API.
    /// </summary>
    /// <param name="cloudName">Cloud API name</param>
    /// <param name="userName">User name</param>
    /// <param name="path">Cloud folder absolute path to calculate the quota used, not specified to calculate all quota used</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Offline quota information</returns>
    public async Task<FileProtos.OfflineQuotaInfo> GetOfflineQuotaInfoAsync(string cloudName, string userName, string? path = null, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.OfflineQuotaRequest
            {
                CloudName = cloudName,
                CloudAccountId = userName
            };
            
            if (!string.IsNullOrEmpty(path))
            {
                request.Path = path;
            }

            var options = CreateAuthorizedCallOptions(cancellationToken);
            var result = await _client.GetOfflineQuotaInfoAsync(request, options);
            return result;
        }
        catch (Grpc.Core.RpcException ex) when (ex.StatusCode == Grpc.Core.StatusCode.Unimplemented)
        {
            // Server may not support offline quota info - return null to indicate unsupported
            Console.WriteLine("[DEBUG] GetOfflineQuotaInfoAsync not implemented on server");
            return null!;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex, false); // Don't show error popup for this operation
        }
    }

    /// <summary>
    /// Clear offline files (not all API supports this operation)
    /// </summary>
    /// <param name="cloudName">Cloud API name</param>
    /// <param name="userName">User name</param>
    /// <param name="filter">Filter options (All or Failed)</param>
    /// <param name="deleteFiles">Whether to delete the actual files</param>
    /// <param name="path">Cloud folder absolute path to search, empty for all</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task ClearOfflineFilesAsync(string cloudName, string userName, FileProtos.ClearOfflineFileRequest.Types.Filter filter, bool deleteFiles = false, string? path = null, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.ClearOfflineFileRequest
            {
                CloudName = cloudName,
                CloudAccountId = userName,
                Filter = filter,
                DeleteFiles = deleteFiles
            };
            
            if (!string.IsNullOrEmpty(path))
            {
                request.Path = path;
            }

            var options = CreateAuthorizedCallOptions(cancellationToken);
            await _client.ClearOfflineFilesAsync(request, options);
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Restart an offline download task
    /// </summary>
    /// <param name="cloudName">Cloud API name</param>
    /// <param name="userName">User name</param>
    /// <param name="infoHash">Info hash (for torrent/emule tasks only)</param>
    /// <param name="url">Url (for torrent/emule tasks only)</param>
    /// <param name="parentId">Parent file id</param>
    /// <param name="path">Cloud folder absolute path to search, empty for all</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task RestartOfflineTaskAsync(string cloudName, string userName, string infoHash, string url, string parentId, string? path = null, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.RestartOfflineFileRequest
            {
                CloudName = cloudName,
                CloudAccountId = userName,
                InfoHash = infoHash,
                Url = url,
                ParentId = parentId
            };
            
            if (!string.IsNullOrEmpty(path))
            {
                request.Path = path;
            }

            var options = CreateAuthorizedCallOptions(cancellationToken);
            await _client.RestartOfflineTaskAsync(request, options);
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Remove offline files by info hash
    /// </summary>
    /// <param name="cloudName">Cloud API name</param>
    /// <param name="cloudAccountId">Cloud account ID</param>
    /// <param name="deleteFiles">Whether to delete the actual files</param>
    /// <param name="infoHashes">List of info hashes to remove</param>
    /// <param name="path">Cloud folder absolute path to search, empty for all</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Operation result</returns>
    public async Task<FileProtos.FileOperationResult> RemoveOfflineFilesAsync(string cloudName, string cloudAccountId, bool deleteFiles, System.Collections.Generic.List<string> infoHashes, string? path = null, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.RemoveOfflineFilesRequest
            {
                CloudName = cloudName,
                CloudAccountId = cloudAccountId,
                DeleteFiles = deleteFiles
            };
            request.InfoHashes.AddRange(infoHashes);
            
            if (!string.IsNullOrEmpty(path))
            {
                request.Path = path;
            }

            var options = CreateAuthorizedCallOptions(cancellationToken);
            var result = await _client.RemoveOfflineFilesAsync(request, options);
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// List all offline files in pages
    /// </summary>
    /// <param name="cloudName">Cloud API name</param>
    /// <param name="userName">User name</param>
    /// <param name="pageNo">Page number (starts from 1)</param>
    /// <param name="path">Cloud folder absolute path to search</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Result containing file list and next offline count</returns>
    public async Task<FileProtos.OfflineFileListAllResult> ListAllOfflineFilesAsync(string cloudName, string userName, uint pageNo, string? path = null, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.OfflineFileListAllRequest
            {
                CloudName = cloudName,
                CloudAccountId = userName,
                Page = pageNo
            };
            
            if (!string.IsNullOrEmpty(path))
            {
                request.Path = path;
            }

            var options = CreateAuthorizedCallOptions(cancellationToken);
            var result = await _client.ListAllOfflineFilesAsync(request, options);
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex, false); // Don't show error popup for this operation
        }
    }

    /// <summary>
    /// Add a shared link from another CloudDrive user
    /// </summary>
    /// <param name="sharedLinkUrl">Shared link URL</param>
    /// <param name="sharedPassword">Password for protected share links (optional)</param>
    /// <param name="toFolder">Target folder to save files</param>
    /// <returns>File operation result indicating success or failure</returns>
    public async Task<FileProtos.FileOperationResult> AddSharedLinkAsync(string sharedLinkUrl, string? sharedPassword, string toFolder)
    {
        try
        {
            var request = new FileProtos.AddSharedLinkRequest
            {
                SharedLinkUrl = sharedLinkUrl,
                ToFolder = toFolder
            };

            // Only set SharedPassword if provided
            if (!string.IsNullOrEmpty(sharedPassword))
            {
                request.SharedPassword = sharedPassword;
            }

            var options = CreateAuthorizedCallOptions();
            await _client.AddSharedLinkAsync(request, options);
            
            return new FileProtos.FileOperationResult 
            { 
                Success = true, 
                ErrorMessage = "" 
            };
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Move files to a destination path
    /// </summary>
    /// <param name="filePaths">List of file paths to move</param>
    /// <param name="destinationPath">Destination directory path</param>
    /// <param name="conflictPolicy">Policy for handling conflicting files with the same name</param>
    /// <param name="handleRecursively">Whether to handle conflicts recursively</param>
    /// <param name="moveAcrossClouds">Whether to move files across different cloud storage</param>
    public async Task<FileProtos.FileOperationResult> MoveFilesAsync(
        List<string> filePaths, 
        string destinationPath, 
        FileProtos.MoveFileRequest.Types.ConflictPolicy? conflictPolicy = null, 
        bool handleRecursively = false,
        bool moveAcrossClouds = true)
    {
        try
        {
            var request = new FileProtos.MoveFileRequest
            {
                DestPath = destinationPath,
                MoveAcrossClouds = moveAcrossClouds
            };
            
            // Set MoveAcrossClouds if available in the proto
            try
            {
                var moveAcrossCloudsProperty = typeof(FileProtos.MoveFileRequest).GetProperty("MoveAcrossClouds");
                if (moveAcrossCloudsProperty != null && moveAcrossCloudsProperty.CanWrite)
                {
                    moveAcrossCloudsProperty.SetValue(request, moveAcrossClouds);
                }
            }
            catch
            {
                // If the property doesn't exist, just continue without setting it
            }

            if (conflictPolicy.HasValue)
            {
                request.ConflictPolicy = conflictPolicy.Value;
            }
            
            // Set handleConflictRecursively if available in the proto
            try
            {
                var handleConflictRecursivelyProperty = typeof(FileProtos.MoveFileRequest).GetProperty("HandleConflictRecursively");
                if (handleConflictRecursivelyProperty != null && handleConflictRecursivelyProperty.CanWrite)
                {
                    handleConflictRecursivelyProperty.SetValue(request, handleRecursively);
                }
            }
            catch
            {
                // If the property doesn't exist, just continue without setting it
            }

            request.TheFilePaths.AddRange(filePaths);

            var options = CreateAuthorizedCallOptions();
            var result = await _client.MoveFileAsync(request, options);
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Copy files to a destination path
    /// </summary>
    /// <param name="filePaths">List of file paths to copy</param>
    /// <param name="destinationPath">Destination directory path</param>
    /// <param name="conflictPolicy">Policy for handling conflicting files with the same name</param>
    /// <param name="handleRecursively">Whether handle name conflicts of the subfiles</param>
    /// <returns>Operation result</returns>
    public async Task<FileProtos.FileOperationResult> CopyFilesAsync(
        List<string> filePaths, 
        string destinationPath, 
        FileProtos.MoveFileRequest.Types.ConflictPolicy? conflictPolicy = null, 
        bool handleRecursively = false)
    {
        try
        {
            var request = new FileProtos.CopyFileRequest
            {
                DestPath = destinationPath
            };

            // Set ConflictPolicy if available in the proto
            if (conflictPolicy.HasValue)
            {
                try
                {
                    var conflictPolicyProperty = typeof(FileProtos.CopyFileRequest).GetProperty("ConflictPolicy");
                    if (conflictPolicyProperty != null && conflictPolicyProperty.CanWrite)
                    {
                        var enumValue = System.Enum.ToObject(conflictPolicyProperty.PropertyType, (int)conflictPolicy.Value);
                        conflictPolicyProperty.SetValue(request, enumValue);
                    }
                }
                catch { }
            }

            // Set handleConflictRecursively if available in the proto
            try
            {
                var handleConflictRecursivelyProperty = typeof(FileProtos.CopyFileRequest).GetProperty("HandleConflictRecursively");
                if (handleConflictRecursivelyProperty != null && handleConflictRecursivelyProperty.CanWrite)
                {
                    handleConflictRecursivelyProperty.SetValue(request, handleRecursively);
                }
            }
            catch
            {
                // If the property doesn't exist, just continue without setting it
            }

            request.TheFilePaths.AddRange(filePaths);

            var options = CreateAuthorizedCallOptions();
            var result = await _client.CopyFileAsync(request, options);
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Find file by path
    /// </summary>
    /// <param name="path">Path of the file to find</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>FileItem representing the file</returns>
    public async Task<FileItem?> FindFileByPathAsync(string path, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.FindFileByPathRequest { Path = path };

            var options = CreateAuthorizedCallOptions(cancellationToken);
            var result = await _client.FindFileByPathAsync(request, options);
            
            return CreateFileItem(result);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] FindFileByPath exception: {ex.Message}");
            throw _globalErrorService.HandleException(ex, false); // Don't show error popup for this operation
        }
    }

    /// <summary>
    /// Get runtime information including version, OS, architecture, and hardware details
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Detailed runtime and hardware information</returns>
    public async Task<FileProtos.RuntimeInfo> GetRuntimeInfoAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var options = CreateAuthorizedCallOptions(cancellationToken);
            var result = await _client.GetRuntimeInfoAsync(new Empty(), options);
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Check if there are available updates without downloading them
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Update check result with update availability status</returns>
    public async Task<FileProtos.UpdateResult> HasUpdateAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var options = CreateAuthorizedCallOptions(cancellationToken);
            var result = await _client.HasUpdateAsync(new Empty(), options);
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Check for available updates and download them if available
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Update check and download result</returns>
    public async Task<FileProtos.UpdateResult> CheckUpdateAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var options = CreateAuthorizedCallOptions(cancellationToken);
            var result = await _client.CheckUpdateAsync(new Empty(), options);
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Update all CloudDrive systems. CloudDrive WebUI server will be stopped after the update.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Operation result indicating whether the update process started successfully</returns>
    public async Task<FileProtos.FileOperationResult> UpdateSystemAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var options = CreateAuthorizedCallOptions(cancellationToken);
            await _client.UpdateSystemAsync(new Empty(), options);
            return new FileProtos.FileOperationResult { Success = true, ErrorMessage = "" };
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Restart CloudDrive service
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Operation result</returns>
    public async Task<FileProtos.FileOperationResult> RestartServiceAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var options = CreateAuthorizedCallOptions(cancellationToken);
            await _client.RestartServiceAsync(new Empty(), options);
            return new FileProtos.FileOperationResult { Success = true, ErrorMessage = "" };
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Shutdown the CloudDrive program immediately
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Operation result</returns>
    public async Task<FileProtos.FileOperationResult> ShutdownServiceAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var options = CreateAuthorizedCallOptions(cancellationToken);
            await _client.ShutdownServiceAsync(new Empty(), options);
            return new FileProtos.FileOperationResult { Success = true, ErrorMessage = "" };
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Get effective directory cache time for a specific path
    /// </summary>
    /// <param name="path">File path</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Directory cache time in seconds</returns>
    public async Task<ulong> GetEffectiveDirCacheTimeAsync(string path, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.GetEffectiveDirCacheTimeRequest { Path = path };
            var result = await _client.GetEffectiveDirCacheTimeSecsAsync(request, CreateAuthorizedCallOptions(cancellationToken));
            return result.DirCacheTimeSecs;
        }
        catch (OperationCanceledException)
        {
            Console.WriteLine("GetEffectiveDirCacheTimeAsync was cancelled");
            throw;
        }
        catch (Grpc.Core.RpcException ex) when (ex.StatusCode == Grpc.Core.StatusCode.Cancelled)
        {
            Console.WriteLine("GetEffectiveDirCacheTimeAsync GRPC call was cancelled");
            throw new OperationCanceledException();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] GetEffectiveDirCacheTime exception: {ex.Message}");
            return 300; // Return default 5 minutes on error
        }
    }

    /// <summary>
    /// Update directory cache time for a specific path
    /// </summary>
    /// <param name="path">File path</param>
    /// <param name="cacheTimeSeconds">Cache time in seconds (null to unset and use default)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task SetDirCacheTimeAsync(string path, ulong? cacheTimeSeconds, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.SetDirCacheTimeRequest { Path = path };
            
            if (cacheTimeSeconds.HasValue)
            {
                request.DirCachTimeToLiveSecs = cacheTimeSeconds.Value;
            }
            // If cacheTimeSeconds is null, the field will not be set, effectively unsetting it
            
            await _client.SetDirCacheTimeSecsAsync(request, CreateAuthorizedCallOptions(cancellationToken));
        }
        catch (OperationCanceledException)
        {
            Console.WriteLine("SetDirCacheTimeAsync was cancelled");
            throw;
        }
        catch (Grpc.Core.RpcException ex) when (ex.StatusCode == Grpc.Core.StatusCode.Cancelled)
        {
            Console.WriteLine("SetDirCacheTimeAsync GRPC call was cancelled");
            throw new OperationCanceledException();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] SetDirCacheTime exception: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Force expire directory cache for a specific path
    /// </summary>
    /// <param name="path">File path to expire cache for</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task ForceExpireDirCacheAsync(string path, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.FileRequest { Path = path };
            await _client.ForceExpireDirCacheAsync(request, CreateAuthorizedCallOptions(cancellationToken));
        }
        catch (OperationCanceledException)
        {
            Console.WriteLine("ForceExpireDirCacheAsync was cancelled");
            throw;
        }
        catch (Grpc.Core.RpcException ex) when (ex.StatusCode == Grpc.Core.StatusCode.Cancelled)
        {
            Console.WriteLine("ForceExpireDirCacheAsync GRPC call was cancelled");
            throw new OperationCanceledException();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] ForceExpireDirCache exception: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Start vacuuming the directory cache
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task VacuumDirCacheAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new Empty();
            await _client.VacuumDirCacheAsync(request, CreateAuthorizedCallOptions(cancellationToken));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] VacuumDirCache exception: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Get the progress of directory cache vacuum
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Vacuum progress result</returns>
    public async Task<FileProtos.VacuumProgressResult> GetVacuumProgressAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new Empty();
            var result = await _client.GetVacuumProgressAsync(request, CreateAuthorizedCallOptions(cancellationToken));
            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] GetVacuumProgress exception: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Get the size of the directory cache database
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Database size result</returns>
    public async Task<FileProtos.GetDirCacheDbSizeResult> GetDirCacheDbSizeAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new Empty();
            var result = await _client.GetDirCacheDbSizeAsync(request, CreateAuthorizedCallOptions(cancellationToken));
            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] GetDirCacheDbSize exception: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Get the statistics of the file buffer disk cache
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>File buffer disk cache statistics</returns>
    public async Task<FileProtos.FileBufferDiskCacheStats> GetFileBufferDiskCacheStatsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new Empty();
            var result = await _client.GetFileBufferDiskCacheStatsAsync(request, CreateAuthorizedCallOptions(cancellationToken));
            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] GetFileBufferDiskCacheStats exception: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Purge all file buffer disk cache data
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task PurgeFileBufferDiskCacheAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new Empty();
            await _client.PurgeFileBufferDiskCacheAsync(request, CreateAuthorizedCallOptions(cancellationToken));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] PurgeFileBufferDiskCache exception: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Set the eviction strategy for the disk cache
    /// </summary>
    /// <param name="strategy">Eviction strategy to set</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task SetDiskCacheEvictionStrategyAsync(FileProtos.EvictionStrategy strategy, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.SetDiskCacheEvictionStrategyRequest
            {
                Strategy = strategy
            };
            await _client.SetDiskCacheEvictionStrategyAsync(request, CreateAuthorizedCallOptions(cancellationToken));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] SetDiskCacheEvictionStrategy exception: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Get cloud memberships for a file URL
    /// </summary>
    /// <param name="path">File path/URL</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Cloud memberships result</returns>
    public async Task<FileProtos.CloudMemberships> GetCloudMembershipsAsync(string path, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.FileRequest { Path = path };
            var result = await _client.GetCloudMembershipsAsync(request, CreateAuthorizedCallOptions(cancellationToken));
            return result;
        }
        catch (OperationCanceledException)
        {
            Console.WriteLine("GetCloudMembershipsAsync was cancelled");
            throw;
        }
        catch (Grpc.Core.RpcException ex) when (ex.StatusCode == Grpc.Core.StatusCode.Cancelled)
        {
            Console.WriteLine("GetCloudMembershipsAsync GRPC call was cancelled");
            throw new OperationCanceledException();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] GetCloudMemberships exception: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Get detailed properties of a file including EXIF, media info, etc.
    /// </summary>
    /// <param name="path">Path to the file</param>
    /// <param name="forceRefresh">Whether to force refresh from the server</param>
    /// <returns>Detailed file properties including EXIF data, media information, etc.</returns>
    /// <exception cref="Grpc.Core.RpcException">Throws when the operation fails</exception>
    public async Task<FileProtos.FileDetailProperties> GetFileDetailPropertiesAsync(string path, bool forceRefresh, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.FileRequest { Path = path };
            if (forceRefresh)
            {
                request.ForceRefresh = forceRefresh;
            }
            
            var options = CreateAuthorizedCallOptions(cancellationToken);
            var result = await _client.GetFileDetailPropertiesAsync(request, options);
            return result;
        }
        catch (OperationCanceledException)
        {
            Console.WriteLine("GetFileDetailPropertiesAsync was cancelled");
            throw;
        }
        catch (Grpc.Core.RpcException ex) when (ex.StatusCode == Grpc.Core.StatusCode.Cancelled)
        {
            Console.WriteLine($"GetFileDetailPropertiesAsync path {path} force {forceRefresh} GRPC call was cancelled");
            throw new OperationCanceledException();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] GetFileDetailProperties exception: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Unlock an encrypted file by providing the password
    /// </summary>
    /// <param name="path">Path to the encrypted file</param>
    /// <param name="password">Password to unlock the file</param>
    /// <param name="permanentUnlock">Whether to permanently unlock the file</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>File operation result</returns>
    public async Task<FileProtos.FileOperationResult> UnlockEncryptedFileAsync(string path, string password, bool permanentUnlock = true, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.UnlockEncryptedFileRequest
            {
                Path = path,
                Password = password,
                PermanentUnlock = permanentUnlock
            };
            
            var result = await _client.UnlockEncryptedFileAsync(request, CreateAuthorizedCallOptions(cancellationToken));
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Lock an encrypted file (re-encrypt it)
    /// </summary>
    /// <param name="path">Path to the encrypted file to lock</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>File operation result</returns>
    public async Task<FileProtos.FileOperationResult> LockEncryptedFileAsync(string path, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.FileRequest { Path = path };
            var result = await _client.LockEncryptedFileAsync(request, CreateAuthorizedCallOptions(cancellationToken));
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Get WebHook configuration template
    /// </summary>
    /// <returns>JSON template string for WebHook configuration</returns>
    public async Task<string> GetWebhookConfigTemplateAsync()
    {
        try
        {
            var options = CreateAuthorizedCallOptions();
            var result = await _client.GetWebhookConfigTemplateAsync(new Google.Protobuf.WellKnownTypes.Empty(), options);
            return result.Result ?? "";
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] Failed to get webhook config template: {ex.Message}");
            return "";
        }
    }

    /// <summary>
    /// Get all WebHook configurations
    /// </summary>
    /// <returns>List of WebHook configurations</returns>
    public async Task<FileProtos.WebhookList> GetWebhookConfigsAsync()
    {
        try
        {
            var options = CreateAuthorizedCallOptions();
            var result = await _client.GetWebhookConfigsAsync(new Google.Protobuf.WellKnownTypes.Empty(), options);
            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] Failed to get webhook configs: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Add a WebHook configuration
    /// </summary>
    /// <param name="request">WebHook configuration request</param>
    /// <returns>True if successful</returns>
    public async Task<bool> AddWebhookConfigAsync(FileProtos.WebhookRequest request)
    {
        try
        {
            var options = CreateAuthorizedCallOptions();
            await _client.AddWebhookConfigAsync(request, options);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] Failed to add webhook config: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Remove a WebHook configuration
    /// </summary>
    /// <param name="fileName">File name of the webhook configuration to remove</param>
    /// <returns>True if successful</returns>
    public async Task<bool> RemoveWebhookConfigAsync(string fileName)
    {
        try
        {
            var options = CreateAuthorizedCallOptions();
            var request = new FileProtos.StringValue { Value = fileName };
            await _client.RemoveWebhookConfigAsync(request, options);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] Failed to remove webhook config: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Change/update a WebHook configuration
    /// </summary>
    /// <param name="request">WebHook configuration request</param>
    /// <returns>True if successful</returns>
    public async Task<bool> ChangeWebhookConfigAsync(FileProtos.WebhookRequest request)
    {
        try
        {
            var options = CreateAuthorizedCallOptions();
            await _client.ChangeWebhookConfigAsync(request, options);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] Failed to change webhook config: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Get WebServer (CloudDrive admin board) configuration
    /// </summary>
    /// <returns>WebServer configuration including enabled status, protocol, ports, and certificate info</returns>
    public async Task<FileProtos.WebServerConfig> GetWebServerConfigAsync()
    {
        try
        {
            var options = CreateAuthorizedCallOptions();
            var result = await _client.GetWebServerConfigAsync(new Google.Protobuf.WellKnownTypes.Empty(), options);
            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] Failed to get web server config: {ex.Message}");
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Set WebServer (CloudDrive admin board) configuration
    /// </summary>
    /// <param name="request">WebServer configuration request with all settings to apply</param>
    /// <returns>True if successful</returns>
    public async Task<bool> SetWebServerConfigAsync(FileProtos.SetWebServerConfigRequest request)
    {
        try
        {
            var options = CreateAuthorizedCallOptions();
            await _client.SetWebServerConfigAsync(request, options);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] Failed to set web server config: {ex.Message}");
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Generate self-signed SSL/TLS certificate for the web server
    /// </summary>
    /// <param name="request">Request containing optional subject alternative names for the certificate</param>
    /// <returns>True if successful</returns>
    public async Task<bool> GenerateSelfSignedCertAsync(FileProtos.GenerateSelfSignedCertRequest request)
    {
        try
        {
            var options = CreateAuthorizedCallOptions();
            await _client.GenerateSelfSignedCertAsync(request, options);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] Failed to generate self-signed certificate: {ex.Message}");
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Gets all available promotions from CloudDrive, including register, referral, or cloud promotions
    /// </summary>
    /// <returns>Collection of promotions</returns>
    public async Task<IEnumerable<FileProtos.Promotion>> GetPromotionsAsync()
    {
        try
        {
            var options = CreateAuthorizedCallOptions();
            var result = await _client.GetPromotionsAsync(new Empty(), options);
            return result.Promotions;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] Failed to get promotions: {ex.Message}");
            _globalErrorService.ShowCustomError("Failed to load promotions", GlobalErrorType.NetworkConnection);
            return new List<FileProtos.Promotion>();
        }
    }

    /// <summary>
    /// Gets promotions for a specific cloud storage provider
    /// </summary>
    /// <param name="cloudName">Name of the cloud storage provider (e.g., '115cloud', 'PikPak', 'GoogleDrive')</param>
    /// <returns>Collection of promotions for the specified cloud</returns>
    public async Task<IEnumerable<FileProtos.Promotion>> GetPromotionsByCloudAsync(string cloudName)
    {
        try
        {
            var options = CreateAuthorizedCallOptions();
            var request = new FileProtos.CloudAPIRequest { CloudName = cloudName };
            var result = await _client.GetPromotionsByCloudAsync(request, options);
            return result.Promotions;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] Failed to get promotions for cloud {cloudName}: {ex.Message}");
            _globalErrorService.ShowCustomError($"Failed to load promotions for {cloudName}", GlobalErrorType.NetworkConnection);
            return new List<FileProtos.Promotion>();
        }
    }

    /// <summary>
    /// Asynchronously updates the promotion result for user registration, referral, or cloud promotions.
    /// </summary>
    /// <returns>Task indicating the success of the async operation</returns>
    public async Task<bool> UpdatePromotionResultAsync()
    {
        try
        {
            var options = CreateAuthorizedCallOptions();
            await _client.UpdatePromotionResultAsync(new Empty(), options);
            return true; // Operation completed successfully
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Asynchronously updates the promotion result for user login promotions in a specified cloud, indicated by a promotion ID.
    /// </summary>
    /// <param name="cloudName">Name of the cloud</param>
    /// <param name="cloudAccountId">Cloud account ID (optional)</param>
    /// <param name="promotionId">Promotion ID to update (optional)</param>
    /// <returns>Task indicating the success of the async operation</returns>
    public async Task<bool> UpdatePromotionResultByCloudAsync(string cloudName, string? cloudAccountId = null, string? promotionId = null)
    {
        try
        {
            var options = CreateAuthorizedCallOptions();
            var request = new FileProtos.UpdatePromotionResultByCloudRequest 
            { 
                CloudName = cloudName
            };
            
            if (!string.IsNullOrEmpty(cloudAccountId))
                request.CloudAccountId = cloudAccountId;
                
            if (!string.IsNullOrEmpty(promotionId))
                request.PromotionId = promotionId;
            
            await _client.UpdatePromotionResultByCloudAsync(request, options);
            return true; // Operation completed successfully
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Send a promotion action to server for collecting promotion usage statistics
    /// </summary>
    /// <param name="cloudName">Name of the cloud</param>
    /// <param name="cloudAccountId">Cloud account ID (optional)</param>
    /// <param name="promotionId">Promotion ID (optional)</param>
    /// <returns>Task indicating the success of the async operation</returns>
    public async Task<bool> SendPromotionActionAsync(string cloudName, string? cloudAccountId = null, string? promotionId = null)
    {
        try
        {
            var options = CreateAuthorizedCallOptions();
            var request = new FileProtos.SendPromotionActionRequest 
            { 
                CloudName = cloudName
            };
            
            if (!string.IsNullOrEmpty(cloudAccountId))
                request.CloudAccountId = cloudAccountId;
                
            if (!string.IsNullOrEmpty(promotionId))
                request.PromotionId = promotionId;
            
            await _client.SendPromotionActionAsync(request, options);
            return true; // Operation completed successfully
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Get the absolute path where the cloud drive file is actually stored on the local system.
    /// </summary>
    /// <param name="path">Path of the CloudDrive file</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>The original absolute path where the file is actually stored</returns>
    public async Task<string> GetOriginalPathAsync(string path, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.FileRequest { Path = path };
            var options = CreateAuthorizedCallOptions(cancellationToken);
            var result = await _client.GetOriginalPathAsync(request, options);
            return result.Result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Create a limited-permission token for gRPC/WebDAV access
    /// </summary>
    /// <param name="rootDir">Root directory (home) of the token</param>
    /// <param name="permissions">Token permissions including methods, tokenPath, cloudApis, and localFileSystems</param>
    /// <param name="friendlyName">Friendly name of the token</param>
    /// <param name="expiresInSeconds">Token expiration in seconds (0 for permanent)</param>
    /// <param name="enableGrpcLog">Enable gRPC logging</param>
    /// <param name="enableStreamFileLog">Enable streaming file log</param>
    /// <returns>Token information</returns>
    public async Task<FileProtos.TokenInfo> CreateTokenAsync(
        string rootDir, 
        FileProtos.TokenPermissions permissions, 
        string friendlyName, 
        ulong? expiresInSeconds = null, 
        bool enableGrpcLog = true, 
        bool enableStreamFileLog = true)
    {
        try
        {
            var request = new FileProtos.CreateTokenRequest
            {
                RootDir = rootDir,
                Permissions = permissions ?? new FileProtos.TokenPermissions(),
                FriendlyName = friendlyName,
                EnableGrpcLog = enableGrpcLog,
                EnableStreamFileLog = enableStreamFileLog
            };
            
            if (expiresInSeconds.HasValue)
            {
                request.ExpiresIn = expiresInSeconds.Value;
            }
            
            var options = CreateAuthorizedCallOptions();
            var result = await _client.CreateTokenAsync(request, options);
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Modify different fields of a token. Must pass token info in the current token to use this api.
    /// </summary>
    /// <param name="token">Token (primary id) to modify</param>
    /// <param name="rootDir">New root directory, null for unchanged</param>
    /// <param name="permissions">New permissions, null for unchanged</param>
    /// <param name="friendlyName">New friendly name, null for unchanged</param>
    /// <param name="expiresInSeconds">New expire time in seconds, null for unchanged</param>
    /// <param name="enableGrpcLog">New log switch value, null for unchanged</param>
    /// <param name="enableStreamFileLog">New file log switch value, null for unchanged</param>
    /// <returns>Modified token information</returns>
    public async Task<FileProtos.TokenInfo> ModifyTokenAsync(
        string token,
        string? rootDir = null,
        FileProtos.TokenPermissions? permissions = null,
        string? friendlyName = null,
        ulong? expiresInSeconds = null,
        bool? enableGrpcLog = null,
        bool? enableStreamFileLog = null)
    {
        try
        {
            var request = new FileProtos.ModifyTokenRequest
            {
                Token = token
            };
            
            if (rootDir != null)
                request.RootDir = rootDir;
                
            if (permissions != null)
                request.Permissions = permissions;
                
            if (friendlyName != null)
                request.FriendlyName = friendlyName;
                
            if (expiresInSeconds.HasValue)
                request.ExpiresIn = expiresInSeconds.Value;
                
            if (enableGrpcLog.HasValue)
                request.EnableGrpcLog = enableGrpcLog.Value;
                
            if (enableStreamFileLog.HasValue)
                request.EnableStreamFileLog = enableStreamFileLog.Value;
            
            var options = CreateAuthorizedCallOptions();
            var result = await _client.ModifyTokenAsync(request, options);
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Remove a token
    /// </summary>
    /// <param name="token">Token to remove (primary id)</param>
    public async Task RemoveTokenAsync(string token)
    {
        try
        {
            var request = new FileProtos.StringValue { Value = token };
            var options = CreateAuthorizedCallOptions();
            await _client.RemoveTokenAsync(request, options);
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// List all existing tokens (includes expired, current being used username/pwd login, and jwt token)
    /// </summary>
    /// <returns>Collection of all tokens</returns>
    public async Task<IEnumerable<FileProtos.TokenInfo>> ListTokensAsync()
    {
        try
        {
            var options = CreateAuthorizedCallOptions();
            var result = await _client.ListTokensAsync(new Empty(), options);
            return result.Tokens;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Check if 2FA is enabled for the current user
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>2FA status result</returns>
    public async Task<FileProtos.TwoFactorAuthStatusResult> Check2FAStatusAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var options = CreateAuthorizedCallOptions(cancellationToken);
            var result = await _client.Check2FAStatusAsync(new Empty(), options);
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Setup 2FA and get secret for TOTP
    /// </summary>
    /// <param name="password">User password for verification</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>2FA setup result with QR code and provisioning URI</returns>
    public async Task<FileProtos.TwoFactorAuthSetupResult> Setup2FAAsync(string password, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.Setup2FARequest { Password = password };
            var options = CreateAuthorizedCallOptions(cancellationToken);
            var result = await _client.Setup2FAAsync(request, options);
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Enable 2FA after setting up TOTP
    /// </summary>
    /// <param name="totpCode">TOTP code from authenticator app</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>2FA enable result with recovery codes</returns>
    public async Task<FileProtos.TwoFactorAuthEnableResult> Enable2FAAsync(string totpCode, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.TwoFactorAuthCodeRequest { TotpCode = totpCode };
            var options = CreateAuthorizedCallOptions(cancellationToken);
            var result = await _client.Enable2FAAsync(request, options);
            return result;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Disable 2FA
    /// </summary>
    /// <param name="totpCode">TOTP code from authenticator app</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>2FA disable result</returns>
    public async Task<FileProtos.TwoFactorAuthMessageResult> Disable2FAAsync(string totpCode, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.TwoFactorAuthCodeRequest { TotpCode = totpCode };
            var options = CreateAuthorizedCallOptions(cancellationToken);
            var result = await _client.Disable2FAAsync(request, options);
            return result;
        }
        catch (Grpc.Core.RpcException ex) when (
            ex.StatusCode == Grpc.Core.StatusCode.Unauthenticated ||
            ex.StatusCode == Grpc.Core.StatusCode.InvalidArgument ||
            ex.StatusCode == Grpc.Core.StatusCode.PermissionDenied)
        {
            // Re-throw raw gRPC exceptions for specific error handling (Unauthenticated, InvalidArgument, PermissionDenied)
            throw;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Get recovery codes (only available if codes were not downloaded when enabling 2FA)
    /// </summary>
    /// <param name="totpCode">TOTP code from authenticator app</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Recovery codes result</returns>
    public async Task<FileProtos.TwoFactorAuthRecoveryCodesResult> GetRecoveryCodesAsync(string totpCode, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.TwoFactorAuthCodeRequest { TotpCode = totpCode };
            var options = CreateAuthorizedCallOptions(cancellationToken);
            var result = await _client.GetRecoveryCodesAsync(request, options);
            return result;
        }
        catch (Grpc.Core.RpcException ex) when (
            ex.StatusCode == Grpc.Core.StatusCode.Unauthenticated ||
            ex.StatusCode == Grpc.Core.StatusCode.InvalidArgument ||
            ex.StatusCode == Grpc.Core.StatusCode.PermissionDenied)
        {
            // Re-throw raw gRPC exceptions for specific error handling
            throw;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Regenerate recovery codes (invalidates previous recovery codes)
    /// </summary>
    /// <param name="totpCode">TOTP code from authenticator app</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Regenerated recovery codes result</returns>
    public async Task<FileProtos.TwoFactorAuthRecoveryCodesResult> RegenerateRecoveryCodesAsync(string totpCode, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.TwoFactorAuthCodeRequest { TotpCode = totpCode };
            var options = CreateAuthorizedCallOptions(cancellationToken);
            var result = await _client.RegenerateRecoveryCodesAsync(request, options);
            return result;
        }
        catch (Grpc.Core.RpcException ex) when (
            ex.StatusCode == Grpc.Core.StatusCode.Unauthenticated ||
            ex.StatusCode == Grpc.Core.StatusCode.InvalidArgument ||
            ex.StatusCode == Grpc.Core.StatusCode.PermissionDenied)
        {
            // Re-throw raw gRPC exceptions for specific error handling
            throw;
        }
        catch (Exception ex)
        {
            throw _globalErrorService.HandleException(ex);
        }
    }

    /// <summary>
    /// Login with username, password, and 2FA TOTP code
    /// </summary>
    /// <param name="username">Username</param>
    /// <param name="password">Password</param>
    /// <param name="totpCode">TOTP code from authenticator app</param>
    /// <param name="syncDataToCloud">Whether to sync data to CloudDrive cloud</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>JWT token response</returns>
    public async Task<FileProtos.JWTToken> LoginWith2FAAsync(string username, string password, string totpCode, bool syncDataToCloud = false, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new FileProtos.LoginWith2FARequest
            {
                UserName = username,
                Password = password,
                TotpCode = totpCode,
                SynDataToCloud = syncDataToCloud
            };

            // Create call options with a deadline for login (uses DefaultTimeout)
            var callOptions = new Grpc.Core.CallOptions(deadline: DateTime.UtcNow.Add(DefaultTimeout), cancellationToken: cancellationToken);
            var result = await _client.LoginWith2FAAsync(request, callOptions);
            
            // Set JWT token for future calls
            if (result.Success && !string.IsNullOrEmpty(result.Token))
            {
                SetJwtToken(result.Token);
            }

            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] LoginWith2FA exception: {ex.Message}");
            return new FileProtos.JWTToken 
            { 
                Success = false, 
                ErrorMessage = ex.Message 
            };
        }
    }

    // Timeout constant for gRPC calls - balanced between responsiveness and complex operations
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan LongOperationTimeout = TimeSpan.FromMinutes(5);
}
