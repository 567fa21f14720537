using static CloudDriveModern.Pages.Files;
using Microsoft.JSInterop;
using System.Text.Json;

namespace CloudDriveModern.Services;

/// <summary>
/// Service for managing per-folder sorting preferences
/// </summary>
public class FolderSortingService
{
    private readonly IJSRuntime _jsRuntime;
    private const string STORAGE_KEY = "CloudDrive_FolderSortings";
    /// <summary>
    /// The default is never stored: setting it removes the folder's entry, so storage holds only
    /// overrides.
    /// </summary>
    private static readonly (SortBy sortBy, bool ascending) DefaultSorting = (SortBy.Name, true);
    
    // In-memory cache of folder sortings
    private readonly Dictionary<string, (SortBy sortBy, bool ascending)> _folderSortings = new();
    
    /// <summary>
    /// Event triggered when folder sorting changes
    /// </summary>
    public event Action<string, SortBy, bool>? FolderSortingChanged;

    public FolderSortingService(IJSRuntime jsRuntime)
    {
        _jsRuntime = jsRuntime;
    }

    /// <summary>
    /// Initialize folder sortings from local storage
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            var stored = await _jsRuntime.InvokeAsync<string>("localStorage.getItem", STORAGE_KEY);
            if (!string.IsNullOrEmpty(stored))
            {
                var data = JsonSerializer.Deserialize<Dictionary<string, SortingData>>(stored);
                if (data != null)
                {
                    foreach (var kvp in data)
                    {
                        // Stored entries overwrite cached ones key by key, and keys were
                        // normalised before they were saved.
                        _folderSortings[kvp.Key] = (kvp.Value.SortBy, kvp.Value.Ascending);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Log error but don't fail - sorting will use default
            Console.WriteLine($"Error loading folder sortings: {ex.Message}");
        }
    }

    /// <summary>
    /// Get sorting preference for a specific folder
    /// </summary>
    public (SortBy sortBy, bool ascending) GetFolderSorting(string folderPath)
    {
        var normalizedPath = NormalizePath(folderPath);
        return _folderSortings.GetValueOrDefault(normalizedPath, DefaultSorting);
    }

    /// <summary>
    /// Set sorting preference for a specific folder
    /// </summary>
    public async Task SetFolderSortingAsync(string folderPath, SortBy sortBy, bool ascending)
    {
        var normalizedPath = NormalizePath(folderPath);
        
        // Check if this is the default (remove from storage if so)
        if (sortBy == DefaultSorting.sortBy && ascending == DefaultSorting.ascending)
        {
            _folderSortings.Remove(normalizedPath);
        }
        else
        {
            _folderSortings[normalizedPath] = (sortBy, ascending);
        }

        await SaveToStorageAsync();
        
        // Notify listeners
        FolderSortingChanged?.Invoke(folderPath, sortBy, ascending);
    }

    /// <summary>
    /// Clear sorting preference for a specific folder (revert to default)
    /// </summary>
    public async Task ClearFolderSortingAsync(string folderPath)
    {
        var normalizedPath = NormalizePath(folderPath);
        _folderSortings.Remove(normalizedPath);
        await SaveToStorageAsync();
    }

    /// <summary>
    /// Clear all folder sorting preferences
    /// </summary>
    public async Task ClearAllSortingsAsync()
    {
        _folderSortings.Clear();
        await SaveToStorageAsync();
    }

    /// <summary>
    /// Save all folder sortings to local storage
    /// </summary>
    private async Task SaveToStorageAsync()
    {
        try
        {
            var data = _folderSortings.ToDictionary(
                kvp => kvp.Key,
                kvp => new SortingData { SortBy = kvp.Value.sortBy, Ascending = kvp.Value.ascending }
            );
            
            var json = JsonSerializer.Serialize(data);
            // The whole dictionary is rewritten on every change; a failed write is only logged, so
            // the cache and storage can drift apart.
            await _jsRuntime.InvokeVoidAsync("localStorage.setItem", STORAGE_KEY, json);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error saving folder sortings: {ex.Message}");
        }
    }

    /// <summary>
    /// Normalize folder path for consistent storage
    /// </summary>
    private string NormalizePath(string path)
    {
        if (string.IsNullOrEmpty(path))
            return "/";
            
        // Normalising means "docs", "/docs" and "/docs/" all share one key. Null or empty maps to
        // the root "/".
        var normalized = path.StartsWith("/") ? path : "/" + path;
        
        // Remove trailing slash except for root
        if (normalized.Length > 1 && normalized.EndsWith("/"))
            normalized = normalized.TrimEnd('/');
            
        return normalized;
    }

    /// <summary>
    /// Data structure for JSON serialization
    /// </summary>
    private class SortingData
    {
        public SortBy SortBy { get; set; }
        public bool Ascending { get; set; }
    }
}
