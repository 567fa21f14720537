using Microsoft.JSInterop;

namespace CloudDriveModern.Services;

/// <summary>
/// Service for managing application culture settings
/// </summary>
public class CultureService
{
    private readonly IJSRuntime _jsRuntime;

    public CultureService(IJSRuntime jsRuntime)
    {
        _jsRuntime = jsRuntime;
    }

    /// <summary>
    /// Gets the current culture from browser preferences or local storage
    /// </summary>
    /// <returns>Culture string (e.g., "en-US", "zh-CN")</returns>
    public async Task<string> GetCultureAsync()
    {
        try
        {
            string storedCulture;
            try
            {
                // First try to get from local storage
                storedCulture = await _jsRuntime.InvokeAsync<string>("settingsHelpers.getLanguage");
            }
            catch
            {
                // Fallback to localStorage if new method fails
                storedCulture = await _jsRuntime.InvokeAsync<string>("localStorage.getItem", "culture");
            }

            // Null or empty means nothing was stored yet, which is treated the same as "auto".
            if (!string.IsNullOrEmpty(storedCulture))
            {
                // Handle special "auto" case - detect browser language
                if (storedCulture == "auto")
                {
                    // A stored "auto" means the user chose browser detection, so it is resolved
                    // each time instead of being returned as a culture.
                    return await GetBrowserCultureAsync();
                }
                return storedCulture;
            }

            // If no stored preference, detect from browser
            return await GetBrowserCultureAsync();
        }
        catch
        {
            // Any failure, including in browser detection, still yields a usable culture so
            // startup never fails here.
            return "en-US"; // Default fallback
        }
    }

    /// <summary>
    /// Gets the browser's preferred language
    /// </summary>
    /// <returns>Browser culture string mapped to supported cultures</returns>
    public async Task<string> GetBrowserCultureAsync()
    {
        try
        {
            // Get browser language preference
            var browserLanguage = await _jsRuntime.InvokeAsync<string>("eval", "navigator.language");
            
            // Get all languages for better detection
            var languages = await _jsRuntime.InvokeAsync<string[]>("eval", "navigator.languages");
            
            // Check languages array for supported languages
            if (languages != null && languages.Length > 0)
            {
                foreach (var lang in languages)
                {
                    var supportedCulture = MapToSupportedCulture(lang);
                    // A non-English mapping always means the language was recognised, but "en-US"
                    // is also the fallback for unknown languages, so it only counts as a match
                    // when the entry itself starts with "en". For example, ["fr-FR", "zh-TW"]
                    // skips "fr-FR" and returns "zh-CN".
                    if (supportedCulture != "en-US" || lang.StartsWith("en", StringComparison.OrdinalIgnoreCase))
                    {
                        return supportedCulture;
                    }
                }
            }
            
            // Fallback to primary browser language
            return MapToSupportedCulture(browserLanguage);
        }
        catch
        {
            return "en-US"; // Default fallback
        }
    }

    /// <summary>
    /// Sets the current culture preference
    /// </summary>
    /// <param name="culture">Culture to set</param>
    public async Task SetCultureAsync(string culture)
    {
        try
        {
            // Store in local storage
            try
            {
                await _jsRuntime.InvokeVoidAsync("settingsHelpers.saveLanguage", culture);
            }
            catch
            {
                // This fallback writes the same key that GetCultureAsync and GetStoredCultureAsync
                // read when the helper is missing.
                await _jsRuntime.InvokeVoidAsync("localStorage.setItem", "culture", culture);
            }
            
            // Small delay to ensure localStorage write completes
            await Task.Delay(50);
            
            // Simply reload the page - the browser will use the stored culture preference
            await _jsRuntime.InvokeVoidAsync("location.reload");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Gets the list of supported cultures
    /// </summary>
    /// <returns>List of supported culture strings</returns>
    public List<string> GetSupportedCultures()
    {
        // "auto" is a stored preference and not a culture; GetCultureAsync resolves it before use.
        return new List<string> { "auto", "en-US", "zh-CN" };
    }

    /// <summary>
    /// Gets the display name for a culture
    /// </summary>
    /// <param name="culture">Culture string</param>
    /// <returns>Display name</returns>
    public string GetCultureDisplayName(string culture)
    {
        return culture switch
        {
            "auto" => "Auto (Browser)",
            "en-US" => "English",
            "zh-CN" => "中文",
            _ => "English"
        };
    }

    /// <summary>
    /// Gets the currently stored culture preference (not the detected/resolved culture)
    /// </summary>
    /// <returns>Stored culture preference or "auto"</returns>
    public async Task<string> GetStoredCultureAsync()
    {
        try
        {
            var storedCulture = await _jsRuntime.InvokeAsync<string>("settingsHelpers.getLanguage");
            // A missing value reports "auto", matching how GetCultureAsync treats an empty
            // preference. An empty string is passed through unchanged.
            return storedCulture ?? "auto";
        }
        catch
        {
            try
            {
                var storedCulture = await _jsRuntime.InvokeAsync<string>("localStorage.getItem", "culture");
                return storedCulture ?? "auto";
            }
            catch
            {
                return "auto";
            }
        }
    }

    /// <summary>
    /// Maps browser culture to supported application culture
    /// </summary>
    /// <param name="browserCulture">Browser culture (e.g., "en", "zh", "zh-CN", "zh-TW", etc.)</param>
    /// <returns>Supported application culture</returns>
    private string MapToSupportedCulture(string browserCulture)
    {
        if (string.IsNullOrEmpty(browserCulture))
            return "en-US";

        // Convert to lowercase for comparison
        var lower = browserCulture.ToLowerInvariant();

        // Chinese variants - prefer simplified Chinese
        if (lower.StartsWith("zh-cn") || lower.StartsWith("zh-hans") || lower.StartsWith("zh-sg") || lower == "zh")
        {
            return "zh-CN";
        }
        
        // Traditional Chinese variants also map to simplified (fallback strategy)
        if (lower.StartsWith("zh-tw") || lower.StartsWith("zh-hk") || lower.StartsWith("zh-hant"))
        {
            // Only "en-US" and "zh-CN" are supported, so traditional variants also resolve to
            // "zh-CN" rather than to English.
            return "zh-CN"; // Fallback to Simplified Chinese since we only support English and Simplified Chinese
        }
        
        // English variants
        if (lower.StartsWith("en"))
        {
            return "en-US";
        }

        // Default fallback for unsupported languages
        return "en-US";
    }
}
