/*
 * Renders a breadcrumb bar for a slash-separated path that adapts to the container width, with a
 * home link, clickable folder chips, an ellipsis dropdown for leading folders that don't fit, and
 * an inline text box for typing a path. CalculateBreadcrumbParts splits CurrentPath into
 * cumulative paths, estimates chip widths with EstimateTextWidth, decides which chips are
 * truncated or hidden, and fills displayParts and hiddenParts, which BuildRenderTree then reads;
 * GetSmartTruncatedText shortens truncated labels while rendering. The width budget comes from
 * OnContainerResize, which JavaScript calls through a DotNetObjectReference registered on first
 * render along with a callback that closes the dropdown. Every navigation, whether from a link, a
 * dropdown item or Enter in the text box, goes to the parent through OnNavigate. Leaving edit mode
 * sets needsRecalculation so that the next render measures the container again.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using CloudDriveModern.Resources;
using Microsoft.JSInterop;

namespace CloudDriveModern.Shared;

/// <summary>
/// Dispose and DisposeAsync run the same JavaScript cleanup for this container's selector and then
/// release dotNetRef.
/// </summary>
public class BreadcrumbNavigation : ComponentBase, IDisposable, IAsyncDisposable
{
    [Inject]
    IStringLocalizer<SharedResources> Localizer { get; set; }
    
    [Inject]
    private IJSRuntime JSRuntime { get; set; }

    [Parameter]
    public string CurrentPath { get; set; } = "";

    [Parameter]
    public string HomePath { get; set; } = "/";

    /// <summary>
    /// The root div gets this id. Every JavaScript call receives "#" + ContainerId as a selector,
    /// and the nav list and the dropdown toggle use it as an id prefix.
    /// </summary>
    [Parameter]
    public string ContainerId { get; set; } = "breadcrumb-container";

    [Parameter]
    public EventCallback<string> OnNavigate { get; set; }

    /// <summary>
    /// Container width minus 20 px, never below 200, set only in OnContainerResize. It is 0 until
    /// the first resize callback, and CalculateBreadcrumbParts then falls back to its 200 px floor.
    /// </summary>
    private double availableWidth;
    /// <summary>
    /// Rebuilt on each CalculateBreadcrumbParts call; BuildRenderTree renders it in order, with the
    /// ellipsis entry first when folders are hidden.
    /// </summary>
    private List<BreadcrumbPart> displayParts = new();
    private List<PathPart> allPathParts = new(); // Store all path parts for ellipsis dropdown
    private List<PathPart> hiddenParts = new(); // Store hidden parts for ellipsis dropdown
    private bool showEllipsisDropdown = false;
    private bool isEditMode = false;
    private string editPath = "";
    private ElementReference pathInputElement;
    /// <summary>
    /// Set when edit mode closes and cleared in OnAfterRenderAsync, which then fetches the
    /// container dimensions again.
    /// </summary>
    private bool needsRecalculation = false;
    /// <summary>
    /// Created on first render and handed to the JavaScript observers so they can call
    /// OnContainerResize and CloseEllipsisDropdown.
    /// </summary>
    private DotNetObjectReference<BreadcrumbNavigation>? dotNetRef;

    /// <summary>
    /// Example: 1 hidden part gives "Show 1 hidden folder", 3 give "Show 3 hidden folders"; with
    /// none it gives the generic text.
    /// </summary>
    private string GetEllipsisTooltip()
    {
        var hiddenCount = hiddenParts.Count;
        if (hiddenCount > 0)
        {
            return $"Show {hiddenCount} hidden folder{(hiddenCount > 1 ? "s" : "")}";
        }
        return "Hidden folders";
    }

    private List<PathPart> GetHiddenParts()
    {
        return hiddenParts;
    }

    private List<BreadcrumbPart> GetDynamicBreadcrumbParts()
    {
        return displayParts;
    }

    /// <summary>
    /// One rendered chip. A DisplayName of "..." marks the ellipsis entry, which BuildRenderTree
    /// draws as the dropdown toggle.
    /// </summary>
    private class BreadcrumbPart
    {
        public string DisplayName { get; set; } = "";
        public string OriginalName { get; set; } = "";
        public string Path { get; set; } = "";
        public bool IsTruncated { get; set; }
        public bool IsLast { get; set; }
        /// <summary>
        /// Pixel budget passed to GetSmartTruncatedText when the chip is truncated.
        /// </summary>
        public double MaxWidth { get; set; }
    }

    /// <summary>
    /// CalculateBreadcrumbParts fills Path and FullPath with the same cumulative path, such as
    /// "/docs/work" for the segment "work".
    /// </summary>
    private class PathPart
    {
        public string Name { get; set; } = "";
        public string Path { get; set; } = "";
        public string FullPath { get; set; } = "";
    }

    /// <summary>
    /// Adds a fixed pixel width per UTF-16 char: 14 for CJK ideographs, CJK punctuation and
    /// full-width forms, 16 for miscellaneous symbols, 10 for other non-ASCII chars and 7.5 for
    /// ASCII. Zero-width joiners and variation selectors add nothing. Example: "docs" gives 4 × 7.5
    /// = 30, and "中文" gives 28.
    /// </summary>
    private double EstimateTextWidth(string text)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        
        double width = 0;
        
        foreach (char c in text)
        {
            // Account for different character types and their rendering in the CSS context
            if (c == '\u200D' || c == '\uFE0F') // Skip zero-width joiner and variation selectors
                continue;
            else if (c >= '\u4e00' && c <= '\u9fff') // Chinese characters (CJK Unified Ideographs)
                width += 14;
            else if (c >= '\u3000' && c <= '\u303f') // Chinese punctuation
                width += 14;
            else if (c >= '\uff00' && c <= '\uffef') // Full-width characters
                width += 14;
            else if (c >= 0x1F300 && c <= 0x1F9FF) // Emoji range 
                width += 16;
            else if (c >= '\u2600' && c <= '\u26FF') // Miscellaneous symbols
                width += 16;
            else if (c > 127) // Other Unicode characters
                width += 10;
            else
                width += 7.5;
        }
        
        return width;
    }
    
    /// <summary>
    /// Keeps the start and end of the name around "..." so that its estimated width fits the chip
    /// budget less 16 px of padding. It tries longer and longer 60/40 splits and keeps the last
    /// split that still fits.
    /// </summary>
    private string GetSmartTruncatedText(string text, double maxWidth, bool isLast)
    {
        if (string.IsNullOrEmpty(text)) return "";
        
        // Account for chip padding and borders in the CSS  
        double chipPadding = 16;
        double availableWidth = maxWidth - chipPadding;
        
        // With no usable width, names of 6 chars or fewer stay whole, and longer ones become their
        // first 3 chars + "...".
        if (availableWidth <= 0)
        {
            // Minimum display: show first 3 chars + "..."
            if (text.Length <= 6) return text;
            return text.Substring(0, 3) + "...";
        }
        
        double fullTextWidth = EstimateTextWidth(text);
        
        if (fullTextWidth <= availableWidth)
        {
            return text; // No ellipsis needed, return full text
        }
        
        // More aggressive truncation - show more of the beginning, less of the end
        string ellipsis = "...";
        
        // Start with more characters at the beginning (60/40 split)
        int minChars = 6; // Minimum meaningful chunk
        
        // Example: 26 ASCII letters with maxWidth 100 give a budget of 84. The 6-char split
        // "abc...yz" is 60 px and fits, the 8-char split "abcd...xyz" is 75 px and fits, and the
        // 10-char split "abcdef...wxyz" is 97.5 px and is too wide, so the 8-char split is
        // returned.
        for (int totalChars = minChars; totalChars < text.Length; totalChars += 2)
        {
            // 60% beginning, 40% end
            int beginChars = (int)(totalChars * 0.6);
            int endChars = (int)(totalChars * 0.4);
            
            if (beginChars + endChars > text.Length) break;
            
            string testText = text.Substring(0, beginChars) + ellipsis + text.Substring(text.Length - endChars);
            double testWidth = EstimateTextWidth(testText);
            
            if (testWidth > availableWidth)
            {
                // Too big, use previous combination or fallback
                if (totalChars > minChars)
                {
                    int prevBegin = (int)((totalChars - 2) * 0.6);
                    int prevEnd = (int)((totalChars - 2) * 0.4);
                    if (prevBegin + prevEnd <= text.Length)
                    {
                        return text.Substring(0, prevBegin) + ellipsis + text.Substring(text.Length - prevEnd);
                    }
                }
                // Fallback to simple truncation
                int simpleBegin = Math.Min(3, text.Length);
                int simpleEnd = Math.Min(3, text.Length - simpleBegin);
                if (simpleBegin + simpleEnd < text.Length)
                {
                    return text.Substring(0, simpleBegin) + ellipsis + text.Substring(text.Length - simpleEnd);
                }
                return text; // Even simple truncation doesn't work, return original
            }
        }
        
        // If we get here, even the minimum is too big, use simple approach
        int beginSimple = (int)((text.Length - 3) * 0.6);
        int endSimple = (int)((text.Length - 3) * 0.4);
        if (beginSimple + endSimple + 3 <= text.Length)
        {
            return text.Substring(0, beginSimple) + ellipsis + text.Substring(text.Length - endSimple);
        }
        return text; // Ultimate fallback
    }

    /// <summary>
    /// Builds displayParts and hiddenParts from CurrentPath and availableWidth in four steps:
    /// measure each chip, truncate chips from the left until the total fits, spread leftover space
    /// over the truncated chips, and as a last resort hide leading chips behind an ellipsis.
    /// </summary>
    private void CalculateBreadcrumbParts()
    {
        displayParts.Clear();
        hiddenParts.Clear();
        allPathParts.Clear();

        if (string.IsNullOrEmpty(CurrentPath) || CurrentPath == HomePath)
        {
            return;
        }

        // Empty entries are dropped, so "/a//b/" yields the segments "a" and "b".
        var pathParts = CurrentPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (pathParts.Length == 0) return;

        // Build full path info
        var currentFullPath = "";
        foreach (var part in pathParts)
        {
            // Example: "/docs/work/report" gives the paths "/docs", "/docs/work" and
            // "/docs/work/report".
            currentFullPath += "/" + part;
            allPathParts.Add(new PathPart
            {
                Name = part,
                Path = currentFullPath,
                FullPath = currentFullPath
            });
        }

        var homeSize = 75; // Fixed home size
        // 75 px is reserved for the home chip, and the budget never drops below 200. Example:
        // availableWidth 500 gives 425, and the initial availableWidth of 0 gives 200.
        var maxDynamicWidth = Math.Max(200, availableWidth - homeSize);

        // Step 1: Calculate initial widths for all parts (unconstrained)
        var initialWidths = new List<double>();
        var minWidths = new List<double>();
        var isTruncated = new List<bool>(); // Track if each part is truncated
        
        for (int i = 0; i < allPathParts.Count; i++)
        {
            var part = allPathParts[i];
            // Full chip width is the estimate plus 10% plus 8 px. Example: "docs" gives 30 × 1.1 +
            // 8 = 41.
            var fullTextWidth = EstimateTextWidth(part.Name) * 1.1; // Add 10% safety margin
            var chipWidth = fullTextWidth + 8; // Chip padding
            initialWidths.Add(chipWidth);
            
            // Every chip shares the same truncated width: nine 14 px chars give 126, × 1.1 + 8 =
            // 146.6 px.
            var minText = new string('中', 9); // 9 Chinese characters
            var minTextWidth = EstimateTextWidth(minText) * 1.1; // Add 10% safety margin
            var minWidth = minTextWidth + 8; // Chip padding
            minWidths.Add(minWidth);
            
            isTruncated.Add(false); // Initially nothing is truncated
        }

        // Step 2: Check if all parts fit without constraints
        var totalWidth = 0d;
        for (int i = 0; i < allPathParts.Count; i++)
        {
            totalWidth += initialWidths[i];
            // Chips are 16 px apart, so n chips add 16 × (n − 1) px of gaps.
            if (i > 0) totalWidth += 16; // Gap between items
        }

        int startIndex = 0;
        bool needsEllipsis = false;
        
        if (totalWidth <= maxDynamicWidth)
        {
            // Everything fits, no ellipsis needed, no truncation needed
        }
        else
        {
            // Step 3: Truncate parts one by one from the start until the configuration fits
            for (int tryStart = 0; tryStart < allPathParts.Count; tryStart++)
            {
                if (!isTruncated[tryStart])
                {
                    isTruncated[tryStart] = true;
                }

                // Calculate total width for this configuration
                var configWidth = 0d;
                for (int i = 0; i < allPathParts.Count; i++)
                {
                    configWidth += isTruncated[i] ? minWidths[i] : initialWidths[i];
                    if (i > 0) configWidth += 16; // Gap
                }
                
                if (configWidth <= maxDynamicWidth)
                {
                    // This configuration fits, check if we should try to maximize remaining space
                    var remainingSpace = maxDynamicWidth - configWidth;
                    
                    // Leftover space above 5 px is shared among the truncated chips in proportion
                    // to their truncated widths. Because those widths are all equal, the share is
                    // even: 40 px left over with two truncated chips adds 20 px to each, making
                    // them 166.6 px.
                    if (remainingSpace > 5) // If we have meaningful space left
                    {
                        // Try expanding the truncated parts to use remaining space
                        var truncatedIndices = new List<int>();
                        double truncatedMinWidth = 0;
                        
                        for (int i = 0; i < allPathParts.Count; i++)
                        {
                            if (isTruncated[i])
                            {
                                truncatedIndices.Add(i);
                                truncatedMinWidth += minWidths[i];
                            }
                        }
                        
                        if (truncatedMinWidth > 0)
                        {
                            // Distribute remaining space proportionally among truncated parts
                            foreach (int i in truncatedIndices)
                            {
                                var proportion = minWidths[i] / truncatedMinWidth;
                                var extraSpace = remainingSpace * proportion;
                                minWidths[i] += extraSpace; // Increase the allocated width
                            }
                        }
                    }
                    break; // We found a fitting configuration
                }
            }
            
            // Calculate final total width after expansion
            double finalWidth = 0;
            // This sum uses the allocated width for truncated parts and the full width for the
            // others.
            for (int i = 0; i < allPathParts.Count; i++)
            {
                // When a fitting row was found, the expansion adds only the leftover space, so
                // this sum stays at the budget apart from rounding. It exceeds the budget when
                // even the fully truncated row was too wide.
                finalWidth += isTruncated[i] ? minWidths[i] : initialWidths[i];
                if (i > 0) finalWidth += 16;
            }
            
            // Step 4: Determine ellipsis behavior
            if (finalWidth > maxDynamicWidth)
            {
                // Even after best effort, we need ellipsis
                needsEllipsis = true;
                
                // Find minimum number of breadcrumbs that fit when going from the end
                startIndex = 0;
                // Hides 1, 2, … leading chips and reserves 66 px for the ellipsis, stopping at the
                // first count that fits. The last chip is never hidden. Example: five truncated
                // chips of 146.6 px with a budget of 425: hiding 2 gives 537.8 px, hiding 3 gives
                // 66 + 293.2 + 16 = 375.2 px, which fits, so startIndex is 3.
                for (int tryStart = 0; tryStart < allPathParts.Count - 1; tryStart++)
                {
                    startIndex = tryStart + 1;
                    
                    // Use constrained widths for remaining parts
                    var testWidth = 66d; // Start with ellipsis width
                    for (int i = startIndex; i < allPathParts.Count; i++)
                    {
                        testWidth += isTruncated[i] ? minWidths[i] : initialWidths[i];
                        if (i > startIndex) testWidth += 16;
                    }
                    
                    if (testWidth <= maxDynamicWidth)
                    {
                        break;
                    }
                }
            }
        }

        if (needsEllipsis)
        {
            // Hidden parts go into the ellipsis dropdown
            for (int i = 0; i < startIndex; i++)
            {
                // Copies of the leading chips, listed in path order inside the dropdown.
                hiddenParts.Add(new PathPart
                {
                    Name = allPathParts[i].Name,
                    Path = allPathParts[i].Path,
                    FullPath = allPathParts[i].FullPath
                });
            }

            // The placeholder has an empty Path; BuildRenderTree recognises it by DisplayName and
            // gives it no navigation target of its own.
            displayParts.Add(new BreadcrumbPart
            {
                DisplayName = "...",
                OriginalName = "...",
                Path = "",
                IsTruncated = false,
                IsLast = false,
                MaxWidth = 50
            });
        }

        // Visible chips start after the hidden ones; IsLast marks the final segment, the current
        // folder.
        for (int i = startIndex; i < allPathParts.Count; i++)
        {
            var part = allPathParts[i];
            var isLast = i == allPathParts.Count - 1;
            var maxWidth = isTruncated[i] ? minWidths[i] : initialWidths[i];

            displayParts.Add(new BreadcrumbPart
            {
                DisplayName = part.Name,
                OriginalName = part.Name,
                Path = part.Path,
                IsTruncated = isTruncated[i],
                IsLast = isLast,
                MaxWidth = maxWidth
            });
        }
    }

    public void Dispose()
    {
        try
        {
            // The task is discarded, so only exceptions thrown before the call returns are caught
            // here.
            _ = JSRuntime.InvokeVoidAsync("cleanupBreadcrumbObservers", "#" + ContainerId);
        }
        catch
        {
        }
        dotNetRef?.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            await JSRuntime.InvokeVoidAsync("cleanupBreadcrumbObservers", "#" + ContainerId);
        }
        catch
        {
        }
        dotNetRef?.Dispose();
    }

    /// <summary>
    /// Sequence numbers are fixed per call site so the renderer can diff consecutive renders. In
    /// edit mode the whole nav is replaced by the text box.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "breadcrumb-compact");
        builder.AddAttribute(2, "id", ContainerId);

        if (isEditMode)
        {
            // Path editing mode
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "breadcrumb-edit-mode");

            builder.OpenElement(5, "input");
            builder.AddAttribute(6, "type", "text");
            builder.AddAttribute(7, "class", "breadcrumb-path-input");
            // The value is written only on render; typing updates editPath through oninput without
            // causing a rebuild.
            builder.AddAttribute(8, "value", editPath);
            builder.AddAttribute(9, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandlePathInputKeyDown));
            builder.AddAttribute(10, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, HandlePathInputChange));
            // Leaving the box cancels editing, the same as pressing Escape.
            builder.AddAttribute(11, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, CancelEditMode));
            builder.AddAttribute(12, "placeholder", "Enter path and press Enter");
            builder.AddAttribute(13, "aria-label", "Edit path");
            builder.AddElementReferenceCapture(14, element => pathInputElement = element);
            builder.CloseElement();

            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(15, "nav");
            builder.AddAttribute(16, "aria-label", "breadcrumb");

            builder.OpenElement(17, "ol");
            builder.AddAttribute(18, "class", "breadcrumb");
            builder.AddAttribute(19, "id", ContainerId + "-nav");

            // Home item
            builder.OpenElement(20, "li");
            builder.AddAttribute(21, "class", "breadcrumb-item home-item");
            builder.OpenElement(22, "a");
            builder.AddAttribute(23, "href", "#");
            builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnNavigate.InvokeAsync(HomePath)));
            // Stops the browser from following "#", so navigation happens only through OnNavigate.
            builder.AddEventPreventDefaultAttribute(25, "onclick", true);
            builder.AddMarkupContent(26, "<i class=\"fas fa-home\"></i>");
            builder.CloseElement();
            builder.CloseElement();

            // Mirrors the early return in CalculateBreadcrumbParts, which leaves displayParts
            // empty in this case.
            if (!string.IsNullOrEmpty(CurrentPath) && CurrentPath != HomePath)
            {
                foreach (var part in GetDynamicBreadcrumbParts())
                {
                    if (part.DisplayName == "...")
                    {
                        // Ellipsis item with dropdown of hidden folders
                        builder.OpenElement(27, "li");
                        builder.AddAttribute(28, "class", "breadcrumb-item ellipsis-item dropdown " + (showEllipsisDropdown ? "show" : ""));

                        builder.OpenElement(29, "a");
                        builder.AddAttribute(30, "href", "#");
                        builder.AddAttribute(31, "class", "breadcrumb-ellipsis dropdown-toggle");
                        builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleEllipsisDropdown));
                        builder.AddEventPreventDefaultAttribute(33, "onclick", true);
                        // Keeps clicks on the toggle from bubbling to ancestor click handlers.
                        builder.AddEventStopPropagationAttribute(34, "onclick", true);
                        builder.AddAttribute(35, "id", ContainerId + "-ellipsis-dropdown");
                        builder.AddAttribute(36, "aria-expanded", showEllipsisDropdown.ToString().ToLower());
                        builder.AddAttribute(37, "title", GetEllipsisTooltip());
                        builder.AddMarkupContent(38, "<i class=\"fas fa-ellipsis-h\"></i>");
                        builder.CloseElement();

                        if (showEllipsisDropdown)
                        {
                            builder.OpenElement(39, "div");
                            builder.AddAttribute(40, "class", "breadcrumb-dropdown-menu show");
                            // Clicks inside the open menu also stop bubbling.
                            builder.AddEventStopPropagationAttribute(41, "onclick", true);

                            foreach (var hiddenPart in GetHiddenParts())
                            {
                                builder.OpenElement(42, "a");
                                builder.AddAttribute(43, "href", "#");
                                builder.AddAttribute(44, "class", "breadcrumb-dropdown-item");
                                // Each item closes the dropdown before handing its cumulative path
                                // to the parent.
                                builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateAndCloseDropdown(hiddenPart.Path)));
                                builder.AddEventPreventDefaultAttribute(46, "onclick", true);
                                builder.AddAttribute(47, "title", hiddenPart.FullPath);
                                builder.AddMarkupContent(48, "<i class=\"fas fa-folder\"></i> ");
                                builder.OpenElement(49, "span");
                                builder.AddAttribute(50, "class", "breadcrumb-dropdown-text");
                                builder.AddContent(51, hiddenPart.Name);
                                builder.CloseElement();
                                builder.CloseElement();
                            }

                            builder.CloseElement();
                        }

                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(52, "li");
                        // Produces classes such as "breadcrumb-item truncated last-item" for a
                        // truncated final chip.
                        builder.AddAttribute(53, "class", "breadcrumb-item " + (part.IsTruncated ? "truncated" : "") + " " + (part.IsLast ? "last-item" : ""));
                        builder.AddAttribute(54, "data-full-name", part.OriginalName);

                        if (part.IsTruncated)
                        {
                            builder.OpenElement(55, "a");
                            builder.AddAttribute(56, "href", "#");
                            builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnNavigate.InvokeAsync(part.Path)));
                            builder.AddEventPreventDefaultAttribute(58, "onclick", true);
                            builder.AddAttribute(59, "data-full-text", part.OriginalName);
                            builder.AddAttribute(60, "title", part.OriginalName);
                            // The label is shortened while rendering, using the width the layout
                            // step assigned, and the title keeps the full name.
                            builder.AddContent(61, GetSmartTruncatedText(part.OriginalName, part.MaxWidth, part.IsLast));
                            builder.CloseElement();
                        }
                        else
                        {
                            builder.OpenElement(62, "a");
                            builder.AddAttribute(63, "href", "#");
                            builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnNavigate.InvokeAsync(part.Path)));
                            builder.AddEventPreventDefaultAttribute(65, "onclick", true);
                            builder.AddAttribute(66, "data-full-text", part.OriginalName);
                            builder.AddContent(67, part.DisplayName);
                            builder.CloseElement();
                        }

                        builder.CloseElement();
                    }
                }
            }

            // Edit button
            builder.OpenElement(68, "li");
            builder.AddAttribute(69, "class", "breadcrumb-item breadcrumb-edit-button-item");
            builder.OpenElement(70, "button");
            builder.AddAttribute(71, "class", "breadcrumb-edit-button");
            builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EnterEditMode));
            builder.AddEventPreventDefaultAttribute(73, "onclick", true);
            builder.AddAttribute(74, "title", Localizer["EditPath"].Value);
            builder.AddMarkupContent(75, "<i class=\"fas fa-pencil-alt\"></i>");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// On first render, registers the resize and outside-click callbacks by method name, logs setup
    /// failures instead of throwing, and recalculates the layout. On later renders it measures the
    /// container again once edit mode has closed.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            dotNetRef = DotNetObjectReference.Create(this);
            try
            {
                await JSRuntime.InvokeVoidAsync("setupBreadcrumbResizeObserver", "#" + ContainerId, dotNetRef, "OnContainerResize");
                await JSRuntime.InvokeVoidAsync("setupBreadcrumbDropdownHandler", "#" + ContainerId, dotNetRef, "CloseEllipsisDropdown");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Breadcrumb] Failed to set up observers: " + ex.Message);
            }
            CalculateBreadcrumbParts();
        }
        else if (needsRecalculation && !isEditMode)
        {
            needsRecalculation = false;
            // Gives the restored nav time to lay out before it is measured; the dimensions array
            // is passed to OnContainerResize as screen width, then container width.
            await Task.Delay(50);
            try
            {
                var dimensions = await JSRuntime.InvokeAsync<int[]>("getBreadcrumbDimensions", "#" + ContainerId);
                if (dimensions != null && dimensions.Length >= 2)
                {
                    await OnContainerResize(dimensions[0], dimensions[1]);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Breadcrumb] Failed to get dimensions: " + ex.Message);
            }
        }
    }

    protected override Task OnParametersSetAsync()
    {
        // Runs on every parameter change, using the last known availableWidth.
        CalculateBreadcrumbParts();
        return Task.CompletedTask;
    }

    private void ToggleEllipsisDropdown()
    {
        showEllipsisDropdown = !showEllipsisDropdown;
        StateHasChanged();
    }

    [JSInvokable]
    public async Task CloseEllipsisDropdown()
    {
        if (showEllipsisDropdown)
        {
            showEllipsisDropdown = false;
            // Called from JavaScript, so the re-render goes through InvokeAsync onto the
            // component's dispatcher.
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task NavigateAndCloseDropdown(string path)
    {
        showEllipsisDropdown = false;
        await OnNavigate.InvokeAsync(path);
    }

    private async Task EnterEditMode()
    {
        isEditMode = true;
        // The text box starts with the current path.
        editPath = CurrentPath ?? "";
        StateHasChanged();

        // The delay lets the text box render before JavaScript focuses and selects it by selector.
        await Task.Delay(50);
        try
        {
            await JSRuntime.InvokeVoidAsync("focusAndSelectBreadcrumbInput", "#" + ContainerId + " .breadcrumb-path-input");
        }
        catch (Exception ex)
        {
            Console.WriteLine("[Breadcrumb] Failed to focus input: " + ex.Message);
        }
    }

    /// <summary>
    /// Also runs on blur. It sets needsRecalculation because the layout was not measured while the
    /// nav was hidden.
    /// </summary>
    private Task CancelEditMode()
    {
        isEditMode = false;
        editPath = "";
        needsRecalculation = true;
        StateHasChanged();
        return Task.CompletedTask;
    }

    private void HandlePathInputChange(ChangeEventArgs e)
    {
        editPath = e.Value?.ToString() ?? "";
    }

    private async Task HandlePathInputKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
        {
            var path = editPath.Trim();
            if (!string.IsNullOrEmpty(path))
            {
                // A relative entry such as "docs/a" becomes "/docs/a"; an entry that is blank
                // after trimming cancels editing instead.
                if (!path.StartsWith("/"))
                {
                    path = "/" + path;
                }
                isEditMode = false;
                await OnNavigate.InvokeAsync(path);
            }
            else
            {
                await CancelEditMode();
            }
        }
        else if (e.Key == "Escape")
        {
            await CancelEditMode();
        }
    }

    [JSInvokable]
    public async Task OnContainerResize(int screenWidth, int containerWidth)
    {
        var previousWidth = availableWidth;
        // Example: a 600 px container gives 580. A later 595 px container gives 575, a change of
        // 5, so the layout is not recalculated.
        availableWidth = Math.Max(200, containerWidth - 20);

        // Only recalculate on a noticeable change
        if (Math.Abs(previousWidth - availableWidth) > 10)
        {
            CalculateBreadcrumbParts();
            await InvokeAsync(StateHasChanged);
        }
    }
}
