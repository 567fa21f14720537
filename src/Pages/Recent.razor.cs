/*
 * Renders the "recent files" page as a Blazor component whose markup is built by hand in
 * BuildRenderTree rather than from a .razor template. On initialization it checks authentication
 * and either sends the user to login or runs LoadRecentFilesAsync, which sets isLoading and fills
 * recentFiles. Each render picks one of three states from those two fields: a spinner, a list or
 * grid of files, or an empty-state panel. The radio buttons switch currentView through
 * SetViewType, and every file's buttons call DownloadFile or ShareFile with the file from that row
 * or card.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using CloudDriveModern.Services;
using CloudDriveModern.Resources;
using Microsoft.Extensions.Localization;

namespace CloudDriveModern.Pages
{
    public class Recent : ComponentBase
    {
        /// <summary>
        /// Blazor fills these [Inject] properties before any lifecycle method runs, so the `null!`
        /// initializers only quiet nullable warnings and are never seen as null by
        /// OnInitializedAsync or BuildRenderTree.
        /// </summary>
        [Inject] private IStringLocalizer<SharedResources> Localizer { get; set; } = null!;
        [Inject] private ViewService ViewService { get; set; } = null!;
        [Inject] private NavigationManager Navigation { get; set; } = null!;
        [Inject] private AuthenticationService AuthService { get; set; } = null!;
        [Inject] private CloudDriveService CloudDriveService { get; set; } = null!;
        
        /// <summary>
        /// Starts true so the first render, which can happen before OnInitializedAsync finishes,
        /// shows the spinner instead of the empty state.
        /// </summary>
        private bool isLoading = true;
        /// <summary>
        /// Never null, so the `Any()` check in BuildRenderTree needs no null guard.
        /// </summary>
        private List<FileItem> recentFiles = new();
        
        private enum ViewType
        {
            List,
            Grid
        }
        
        /// <summary>
        /// Held only in this component instance, so each new visit to the page starts in list view
        /// again.
        /// </summary>
        private ViewType currentView = ViewType.List;
        
        /// <summary>
        /// Sequence numbers are hard-coded per source position, as Blazor's diffing expects, and
        /// inside the foreach loops the same numbers repeat for each item; they must stay literal
        /// constants rather than computed values, or the diff cannot match elements between
        /// renders.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "recent-container");
            
            // Header with title and view switch
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "page-header");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "d-flex justify-content-between align-items-center");
            
            builder.OpenElement(6, "div");
            builder.OpenElement(7, "h2");
            builder.AddMarkupContent(8, "<i class=\"fas fa-clock me-2\"></i>");
            builder.AddContent(9, Localizer["Recent"].Value);
            builder.CloseElement();
            builder.OpenElement(10, "p");
            builder.AddAttribute(11, "class", "text-muted");
            builder.AddContent(12, Localizer["RecentFiles"].Value);
            builder.AddContent(13, " - ");
            builder.AddContent(14, Localizer["UpdatedRecently"].Value);
            builder.CloseElement();
            builder.CloseElement();
            
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "view-options");
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "btn-group");
            builder.AddAttribute(19, "role", "group");
            
            builder.OpenElement(20, "input");
            builder.AddAttribute(21, "type", "radio");
            builder.AddAttribute(22, "class", "btn-check");
            builder.AddAttribute(23, "name", "viewType");
            builder.AddAttribute(24, "id", "listView");
            // The callback is created with this component as receiver, so Blazor re-renders it
            // after the handler, and the ChangeEventArgs payload is ignored because each radio
            // maps to a fixed view.
            builder.AddAttribute(25, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => SetViewType(ViewType.List)));
            // A bool attribute value makes Blazor emit `checked` when true and omit it when false,
            // so exactly one radio is checked, matching currentView. Both radios also share name
            // "viewType", so the browser lets only one be selected.
            builder.AddAttribute(26, "checked", currentView == ViewType.List);
            builder.CloseElement();
            builder.AddMarkupContent(27, "<label class=\"btn btn-outline-secondary\" for=\"listView\"><i class=\"fas fa-list\"></i></label>");
            
            builder.OpenElement(28, "input");
            builder.AddAttribute(29, "type", "radio");
            builder.AddAttribute(30, "class", "btn-check");
            builder.AddAttribute(31, "name", "viewType");
            builder.AddAttribute(32, "id", "gridView");
            builder.AddAttribute(33, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => SetViewType(ViewType.Grid)));
            builder.AddAttribute(34, "checked", currentView == ViewType.Grid);
            builder.CloseElement();
            builder.AddMarkupContent(35, "<label class=\"btn btn-outline-secondary\" for=\"gridView\"><i class=\"fas fa-th\"></i></label>");
            
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            
            // The loading state takes priority: while isLoading is true the file list is not drawn
            // even if recentFiles already holds items from an earlier load.
            if (isLoading)
            {
                builder.OpenElement(36, "div");
                builder.AddAttribute(37, "class", "text-center py-5");
                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "class", "spinner-border");
                builder.AddAttribute(40, "role", "status");
                builder.OpenElement(41, "span");
                builder.AddAttribute(42, "class", "visually-hidden");
                builder.AddContent(43, Localizer["Loading"].Value);
                builder.AddContent(44, "...");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(45, "p");
                builder.AddAttribute(46, "class", "mt-2 text-muted");
                builder.AddContent(47, Localizer["Loading"].Value);
                builder.AddContent(48, "...");
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (recentFiles.Any())
            {
                builder.OpenElement(49, "div");
                builder.AddAttribute(50, "class", "files-content");
                
                if (currentView == ViewType.List)
                {
                    builder.OpenElement(51, "div");
                    builder.AddAttribute(52, "class", "list-view");
                    builder.OpenElement(53, "div");
                    builder.AddAttribute(54, "class", "table-responsive");
                    builder.OpenElement(55, "table");
                    builder.AddAttribute(56, "class", "table table-hover");
                    
                    builder.OpenElement(57, "thead");
                    builder.OpenElement(58, "tr");
                    builder.OpenElement(59, "th");
                    builder.AddContent(60, Localizer["Name"].Value);
                    builder.CloseElement();
                    builder.OpenElement(61, "th");
                    builder.AddContent(62, Localizer["Size"].Value);
                    builder.CloseElement();
                    builder.OpenElement(63, "th");
                    builder.AddContent(64, Localizer["Modified"].Value);
                    builder.CloseElement();
                    builder.OpenElement(65, "th");
                    builder.AddContent(66, Localizer["Type"].Value);
                    builder.CloseElement();
                    builder.OpenElement(67, "th");
                    builder.AddContent(68, Localizer["Actions"].Value);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    
                    builder.OpenElement(69, "tbody");
                    // No @key is set, so rows are matched by position between renders; inserting
                    // or removing a file in the middle of the list re-uses the following rows'
                    // DOM.
                    foreach (var file in recentFiles)
                    {
                        builder.OpenElement(70, "tr");
                        
                        builder.OpenElement(71, "td");
                        builder.OpenElement(72, "div");
                        builder.AddAttribute(73, "class", "d-flex align-items-center");
                        builder.OpenElement(74, "i");
                        // The icon classes from GetFileIcon get " me-2" appended for spacing, e.g.
                        // "pdf" becomes "fas fa-file-pdf text-danger me-2".
                        builder.AddAttribute(75, "class", GetFileIcon(file.Type) + " me-2");
                        builder.CloseElement();
                        builder.OpenElement(76, "span");
                        // AddContent HTML-encodes its text, so file names appear literally even if
                        // they contain markup characters.
                        builder.AddContent(77, file.Name);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                        
                        builder.OpenElement(78, "td");
                        builder.AddContent(79, FormatBytes(file.Size));
                        builder.CloseElement();
                        
                        builder.OpenElement(80, "td");
                        // The "MMM" month name and the layout follow the current culture, e.g.
                        // "Mar 05, 2024 14:30" under English.
                        builder.AddContent(81, file.ModifiedDate.ToString("MMM dd, yyyy HH:mm"));
                        builder.CloseElement();
                        
                        builder.OpenElement(82, "td");
                        // Shows the stored type in upper case, e.g. "docx" becomes "DOCX".
                        builder.AddContent(83, file.Type.ToUpper());
                        builder.CloseElement();
                        
                        builder.OpenElement(84, "td");
                        builder.OpenElement(85, "div");
                        builder.AddAttribute(86, "class", "btn-group btn-group-sm");
                        builder.OpenElement(87, "button");
                        builder.AddAttribute(88, "class", "btn btn-outline-primary");
                        // C# gives each foreach iteration its own `file` variable, so each row's
                        // lambda captures that row's item rather than the last one.
                        builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DownloadFile(file)));
                        builder.AddMarkupContent(90, "<i class=\"fas fa-download\"></i>");
                        builder.CloseElement();
                        builder.OpenElement(91, "button");
                        builder.AddAttribute(92, "class", "btn btn-outline-info");
                        builder.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShareFile(file)));
                        builder.AddMarkupContent(94, "<i class=\"fas fa-share-alt\"></i>");
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                        
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(95, "div");
                    builder.AddAttribute(96, "class", "grid-view");
                    builder.OpenElement(97, "div");
                    builder.AddAttribute(98, "class", "row");
                    foreach (var file in recentFiles)
                    {
                        builder.OpenElement(99, "div");
                        // On Bootstrap's 12-column grid this gives 2 cards per row at md, 3 at lg
                        // and 4 at xl; below md each card takes the full width.
                        builder.AddAttribute(100, "class", "col-md-6 col-lg-4 col-xl-3 mb-4");
                        builder.OpenElement(101, "div");
                        builder.AddAttribute(102, "class", "file-card");
                        
                        builder.OpenElement(103, "div");
                        builder.AddAttribute(104, "class", "file-preview");
                        builder.OpenElement(105, "i");
                        builder.AddAttribute(106, "class", GetFileIcon(file.Type) + " fa-3x");
                        builder.CloseElement();
                        builder.CloseElement();
                        
                        builder.OpenElement(107, "div");
                        builder.AddAttribute(108, "class", "file-info");
                        builder.OpenElement(109, "h6");
                        builder.AddAttribute(110, "class", "file-name");
                        // The full name is repeated as hover text on the heading.
                        builder.AddAttribute(111, "title", file.Name);
                        builder.AddContent(112, file.Name);
                        builder.CloseElement();
                        builder.OpenElement(113, "p");
                        builder.AddAttribute(114, "class", "file-meta");
                        builder.OpenElement(115, "small");
                        builder.AddAttribute(116, "class", "text-muted");
                        builder.AddContent(117, FormatBytes(file.Size));
                        builder.CloseElement();
                        builder.AddMarkupContent(118, "<br>");
                        builder.OpenElement(119, "small");
                        builder.AddAttribute(120, "class", "text-muted");
                        // The grid shows only the date, without the time the list view includes.
                        builder.AddContent(121, file.ModifiedDate.ToString("MMM dd, yyyy"));
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                        
                        builder.OpenElement(122, "div");
                        builder.AddAttribute(123, "class", "file-actions");
                        builder.OpenElement(124, "button");
                        builder.AddAttribute(125, "class", "btn btn-sm btn-outline-primary");
                        builder.AddAttribute(126, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DownloadFile(file)));
                        builder.AddMarkupContent(127, "<i class=\"fas fa-download\"></i>");
                        builder.CloseElement();
                        builder.OpenElement(128, "button");
                        builder.AddAttribute(129, "class", "btn btn-sm btn-outline-info");
                        builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShareFile(file)));
                        builder.AddMarkupContent(131, "<i class=\"fas fa-share-alt\"></i>");
                        builder.CloseElement();
                        builder.CloseElement();
                        
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
                
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(132, "div");
                builder.AddAttribute(133, "class", "empty-state");
                builder.OpenElement(134, "div");
                builder.AddAttribute(135, "class", "text-center py-5");
                // AddMarkupContent inserts raw HTML, which is why it is used only with constant
                // strings here and never with file data.
                builder.AddMarkupContent(136, "<i class=\"fas fa-clock fa-4x text-muted mb-3\"></i>");
                builder.OpenElement(137, "h4");
                builder.AddContent(138, Localizer["NoRecentFiles"].Value);
                builder.CloseElement();
                builder.OpenElement(139, "p");
                builder.AddAttribute(140, "class", "text-muted");
                builder.AddContent(141, Localizer["RecentFilesDescription"].Value);
                builder.CloseElement();
                builder.OpenElement(142, "a");
                builder.AddAttribute(143, "href", "/files");
                builder.AddAttribute(144, "class", "btn btn-primary");
                builder.AddMarkupContent(145, "<i class=\"fas fa-folder-open me-2\"></i>");
                builder.AddContent(146, Localizer["MyFiles"].Value);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            
            builder.CloseElement();
        }
        
        /// <summary>
        /// Runs once per component instance; the authentication check comes first so no file
        /// loading starts for a signed-out user.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            var isAuthenticated = await AuthService.IsAuthenticatedAsync();
            if (!isAuthenticated)
            {
                // Returns without touching isLoading, so if this render is still shown the spinner
                // stays up until navigation replaces the page.
                ViewService.NavigateToLogin();
                return;
            }
            
            await LoadRecentFilesAsync();
        }
        
        private async Task LoadRecentFilesAsync()
        {
            // StateHasChanged before the first await lets the spinner render while the load is
            // pending, which matters when this method is called again after the first render.
            isLoading = true;
            StateHasChanged();
            
            try
            {
                // The load awaits a fixed one-second delay before the list is assigned, so the
                // spinner is always visible for at least that long.
                await Task.Delay(1000);
                
                // The list is replaced by a new empty one, so after loading BuildRenderTree takes
                // the empty-state branch.
                recentFiles = new List<FileItem>();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Failed to load recent files: {ex.Message}");
            }
            finally
            {
                // Running in finally clears the spinner and re-renders on both success and
                // failure, so the page cannot stay stuck in the loading state after an exception.
                isLoading = false;
                StateHasChanged();
            }
        }
        
        /// <summary>
        /// Only changes currentView; the already loaded recentFiles list is reused, so switching
        /// between list and grid needs no reload.
        /// </summary>
        private void SetViewType(ViewType viewType)
        {
            currentView = viewType;
            StateHasChanged();
        }
        
        /// <summary>
        /// Writes the file name to the console and does nothing else with the file.
        /// </summary>
        private void DownloadFile(FileItem file)
        {
            Console.WriteLine($"[DEBUG] Download requested for: {file.Name}");
        }
        
        /// <summary>
        /// Like DownloadFile, this only logs the file name to the console.
        /// </summary>
        private void ShareFile(FileItem file)
        {
            Console.WriteLine($"[DEBUG] Share requested for: {file.Name}");
        }
        
        /// <summary>
        /// Divides by 1024 until the value drops below 1024 or the largest unit is reached, then
        /// prints one decimal place. For example, 1536 becomes 1.5 after one division and prints
        /// "1.5 KB".
        /// </summary>
        private string FormatBytes(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;
            // The order bound caps the unit at TB: 2^50 bytes divides four times down to 1024 and
            // prints "1024.0 TB" rather than moving to a larger unit. Values under 1024, including
            // zero and negatives, skip the loop, e.g. 500 prints "500.0 B".
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len = len / 1024;
            }
            // "F1" uses the current culture's decimal separator, so the same size can print as
            // "1,5 KB" under some cultures.
            return $"{len:F1} {sizes[order]}";
        }
        
        /// <summary>
        /// Maps a type string to Font Awesome plus colour classes. Both extensions ("docx") and
        /// generic words ("word", "image") select the same icon, and any value that matches no case
        /// gets the plain file icon.
        /// </summary>
        private string GetFileIcon(string fileType)
        {
            // The `?.` makes a null type produce null, which matches no string pattern and so
            // falls to the default icon. Lower-casing first makes "PDF" and "pdf" pick the same
            // case.
            return fileType?.ToLower() switch
            {
                "pdf" => "fas fa-file-pdf text-danger",
                "doc" or "word" or "docx" => "fas fa-file-word text-primary",
                "xls" or "xlsx" or "excel" => "fas fa-file-excel text-success",
                "ppt" or "pptx" or "powerpoint" => "fas fa-file-powerpoint text-warning",
                "gif" or "png" or "jpg" or "jpeg" or "image" => "fas fa-file-image text-info",
                "mp4" or "avi" or "mkv" or "video" => "fas fa-file-video text-purple",
                "wav" or "mp3" or "flac" or "audio" => "fas fa-file-audio text-success",
                "zip" or "rar" or "7z" => "fas fa-file-archive text-secondary",
                "folder" => "fas fa-folder text-warning",
                _ => "fas fa-file text-muted"
            };
        }
    }
}
