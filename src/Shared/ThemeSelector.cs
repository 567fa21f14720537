/*
 * Renders a dropdown for choosing a light, dark or automatic colour theme, and keeps that choice
 * in step with the page through JavaScript interop. The currentTheme field is the only state.
 * Initialization loads it from the browser, the click handlers change it through SetTheme, and
 * each render reads it to mark the active item and pick the button icon. After the first render,
 * the page's data-theme attribute is compared with what the choice should produce, and the theme
 * is reapplied if they differ.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Extensions.Localization;
using CloudDriveModern.Resources;

namespace CloudDriveModern.Shared
{
    public class ThemeSelector : ComponentBase
    {
        /// <summary>
        /// Added as a valueless attribute to every rendered element so scoped styles match. The
        /// same text is also written literally inside the raw icon markup below, so both must
        /// change together.
        /// </summary>
        private const string ScopeAttribute = "b-iwg2em90e4";

        [Inject] private IStringLocalizer<SharedResources> Localizer { get; set; } = null!;
        [Inject] private IJSRuntime JSRuntime { get; set; } = null!;

        /// <summary>
        /// Holds "light", "dark", "auto" or whatever string the browser returned. Any other value
        /// leaves no menu item active and falls back to the half-stroke icon.
        /// </summary>
        private string currentTheme = "auto";

        /// <summary>
        /// The sequence numbers are fixed per call site so the renderer can diff one render against
        /// the next. They must stay unique and constant if elements are added.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "theme-selector dropdown");
            builder.AddAttribute(2, ScopeAttribute);

            builder.OpenElement(3, "button");
            builder.AddAttribute(4, "class", "btn btn-link theme-btn");
            builder.AddAttribute(5, "data-bs-toggle", "dropdown");
            builder.AddAttribute(6, "aria-expanded", "false");
            builder.AddAttribute(7, "title", Localizer["Theme"].Value);
            builder.AddAttribute(8, ScopeAttribute);
            builder.OpenElement(9, "i");
            builder.AddAttribute(10, "class", GetThemeIcon() + " theme-icon");
            builder.AddAttribute(11, ScopeAttribute);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(12, "\n    ");

            builder.OpenElement(13, "ul");
            builder.AddAttribute(14, "class", "dropdown-menu dropdown-menu-end");
            builder.AddAttribute(15, ScopeAttribute);

            builder.OpenElement(16, "li");
            builder.AddAttribute(17, ScopeAttribute);
            builder.OpenElement(18, "button");
            // Only the item whose value equals currentTheme gets the active class. The others keep
            // a trailing space in the class string.
            builder.AddAttribute(19, "class", "dropdown-item " + (currentTheme == "light" ? "active" : ""));
            // The EventCallback is bound to this component, so it re-renders after the handler's
            // task completes.
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SetLightTheme));
            builder.AddAttribute(21, ScopeAttribute);
            builder.AddMarkupContent(22, "<i class=\"fas fa-lightbulb me-2\" b-iwg2em90e4></i>");
            builder.AddContent(23, Localizer["Light"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(24, "\n        ");

            builder.OpenElement(25, "li");
            builder.AddAttribute(26, ScopeAttribute);
            builder.OpenElement(27, "button");
            builder.AddAttribute(28, "class", "dropdown-item " + (currentTheme == "dark" ? "active" : ""));
            builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SetDarkTheme));
            builder.AddAttribute(30, ScopeAttribute);
            builder.AddMarkupContent(31, "<i class=\"fas fa-moon me-2\" b-iwg2em90e4></i>");
            builder.AddContent(32, Localizer["Dark"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(33, "\n        ");

            builder.OpenElement(34, "li");
            builder.AddAttribute(35, ScopeAttribute);
            builder.OpenElement(36, "button");
            builder.AddAttribute(37, "class", "dropdown-item " + (currentTheme == "auto" ? "active" : ""));
            builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SetAutoTheme));
            builder.AddAttribute(39, ScopeAttribute);
            builder.AddMarkupContent(40, "<i class=\"fas fa-circle-half-stroke me-2\" b-iwg2em90e4></i>");
            builder.AddContent(41, Localizer["AutoSystem"].Value);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Reads the saved choice in two tiers: the page helper first, then the raw localStorage
        /// key "theme" if the helper throws. A null result from either, or failure of both, leaves
        /// "auto".
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // 使用统一的主题管理逻辑
            try
            {
                var theme = await JSRuntime.InvokeAsync<string>("settingsHelpers.getTheme");
                currentTheme = theme ?? "auto";
            }
            catch (Exception ex)
            {
                // 备用方案：直接从localStorage获取
                Console.WriteLine("[THEME-SELECTOR] settingsHelpers failed: " + ex.Message);
                try
                {
                    var theme = await JSRuntime.InvokeAsync<string>("localStorage.getItem", "theme");
                    currentTheme = theme ?? "auto";
                    Console.WriteLine("[THEME-SELECTOR] Got theme from localStorage directly: " + currentTheme);
                }
                catch (Exception ex2)
                {
                    Console.WriteLine("[THEME-SELECTOR] localStorage access failed: " + ex2.Message);
                    currentTheme = "auto";
                }
            }
            
            StateHasChanged();
        }

        /// <summary>
        /// Runs its check only once. For example, with "auto" and a system dark preference, a
        /// data-theme of "dark" needs nothing, while "light" triggers ApplyTheme.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                // 组件完全渲染后再次确认主题状态
                var currentDataTheme = await JSRuntime.InvokeAsync<string>("eval", "document.documentElement.getAttribute('data-theme')");
                var expectedTheme = currentTheme;
                if (currentTheme == "auto")
                {
                    try
                    {
                        // If themeManager or its detection method is missing, the script returns
                        // false, so the expected theme becomes "light" without throwing.
                        var isDark = await JSRuntime.InvokeAsync<bool>("eval", "window.themeManager && window.themeManager.detectSystemDarkMode ? window.themeManager.detectSystemDarkMode() : false");
                        expectedTheme = isDark ? "dark" : "light";
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("[THEME-SELECTOR] Error detecting system theme: " + ex.Message);
                        try
                        {
                            // Reached only when the previous call throws. It queries the
                            // prefers-color-scheme media feature directly, and any failure here
                            // settles on "light".
                            var prefersDark = await JSRuntime.InvokeAsync<bool>("eval", "(function() { try { return window.matchMedia && window.matchMedia('(prefers-color-scheme: dark)').matches; } catch(e) { return false; } })()");
                            expectedTheme = prefersDark ? "dark" : "light";
                        }
                        catch
                        {
                            expectedTheme = "light";
                        }
                    }
                }
                
                // For "light" or "dark", the expected value is the choice itself. A null attribute
                // also counts as a difference, so it triggers a reapply.
                if (currentDataTheme != expectedTheme)
                {
                    await ApplyTheme();
                }
            }
        }

        /// <summary>
        /// Shared path for all three menu items: update the state, persist it, apply it to the
        /// page, then re-render.
        /// </summary>
        private async Task SetTheme(string theme)
        {
            currentTheme = theme;
            
            // 使用统一的主题管理逻辑，但添加直接localStorage调用作为备用
            try
            {
                await JSRuntime.InvokeVoidAsync("settingsHelpers.saveTheme", theme);
            }
            catch
            {
                // The same key that initialization falls back to reading. An exception from this
                // second write propagates out of SetTheme.
                await JSRuntime.InvokeVoidAsync("localStorage.setItem", "theme", theme);
            }
            
            await ApplyTheme();
            StateHasChanged();
        }

        private async Task SetLightTheme()
        {
            await SetTheme("light");
        }

        private async Task SetDarkTheme()
        {
            await SetTheme("dark");
        }

        private async Task SetAutoTheme()
        {
            await SetTheme("auto");
        }

        /// <summary>
        /// Passes currentTheme unchanged, including "auto", so turning auto into a concrete light
        /// or dark theme is left to themeManager.setTheme.
        /// </summary>
        private async Task ApplyTheme()
        {
            try
            {
                // 应用主题前先记录当前状态
                var beforeTheme = await JSRuntime.InvokeAsync<string>("eval", "document.documentElement.getAttribute('data-theme')");
                
                await JSRuntime.InvokeVoidAsync("themeManager.setTheme", currentTheme);
                
                // 应用主题后读取结果
                var afterTheme = await JSRuntime.InvokeAsync<string>("eval", "document.documentElement.getAttribute('data-theme')");
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so SetTheme still reaches StateHasChanged and
                // the menu updates even if the page theme did not change.
                Console.WriteLine($"[DEBUG] ThemeSelector: Error applying theme: {ex.Message}");
            }
        }

        /// <summary>
        /// Uses the same icon classes as the menu items. "auto" and any unrecognised value share
        /// the half-stroke icon.
        /// </summary>
        private string GetThemeIcon()
        {
            return currentTheme switch
            {
                "light" => "fas fa-lightbulb",
                "dark" => "fas fa-moon",
                _ => "fas fa-circle-half-stroke"
            };
        }
    }
}
