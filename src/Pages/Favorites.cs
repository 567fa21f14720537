/*
 * Renders the "/favorites" page by building its render tree in C# with RenderTreeBuilder. On
 * initialization it asks AuthService whether the user is signed in, sends signed-out users to
 * login through ViewService, and otherwise loads favoriteItems. BuildRenderTree reads three pieces
 * of shared state (isLoading, currentView and favoriteItems) to choose between a spinner, a list
 * or grid of items, and a static empty-state block. The header radio buttons change currentView,
 * and each item's buttons open a folder, log a download request or remove the item, then
 * re-render.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CloudDriveModern.Resources;
using CloudDriveModern.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace CloudDriveModern.Pages
{
    [Route("/favorites")]
    public class Favorites : ComponentBase
    {
        /// <summary>
        /// Raw HTML emitted with AddMarkupContent when loading has finished and no items exist.
        /// Unlike the header title, its text is fixed English and does not go through Localizer.
        /// </summary>
        private const string EmptyStateMarkup =
            "<div class=\"empty-state\"><div class=\"text-center py-5\"><i class=\"fas fa-star fa-4x text-muted mb-3\"></i>\n" +
            "                <h4>No favorites yet</h4>\n" +
            "                <p class=\"text-muted\">Add files and folders to favorites for quick access.</p>\n" +
            "                <a href=\"/files\" class=\"btn btn-primary\"><i class=\"fas fa-folder-open me-2\"></i>Browse Files\n" +
            "                </a></div></div>";

        [Inject] private IStringLocalizer<SharedResources> Localizer { get; set; }
        [Inject] private ViewService ViewService { get; set; }
        [Inject] private NavigationManager Navigation { get; set; }
        [Inject] private CloudDriveModern.Services.AuthenticationService AuthService { get; set; }
        [Inject] private CloudDriveModern.Services.CloudDriveService CloudDriveService { get; set; }

        /// <summary>
        /// Starts true so the first render, which happens before OnInitializedAsync finishes, shows
        /// the spinner instead of the empty state.
        /// </summary>
        private bool isLoading = true;
        /// <summary>
        /// Grid is the starting layout, so the grid radio button is checked on first render.
        /// </summary>
        private ViewType currentView = ViewType.Grid;

        /// <summary>
        /// The list is replaced wholesale on load and shrunk in place on removal. Both render paths
        /// iterate it directly.
        /// </summary>
        private List<FavoriteItem> favoriteItems = new();

        private enum ViewType
        {
            List,
            Grid
        }

        /// <summary>
        /// Plain data holder without an Equals override, so list removal matches items by
        /// reference.
        /// </summary>
        public class FavoriteItem
        {
            public string Name { get; set; } = "";
            /// <summary>
            /// Also used as the key for GetFileIcon. Defaults to an empty string so the
            /// upper-casing in the list view works for items that never set it.
            /// </summary>
            public string Type { get; set; } = "";
            public long Size { get; set; }
            public bool IsFolder { get; set; }
            public DateTime FavoriteDate { get; set; }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "favorites-container");

            builder.OpenRegion(2);
            RenderHeader(builder);
            builder.CloseRegion();

            // Loading takes precedence over content. Only after loading ends does an empty list
            // fall through to the empty-state markup.
            if (isLoading)
            {
                builder.OpenRegion(3);
                RenderLoading(builder);
                builder.CloseRegion();
            }
            else if (favoriteItems.Any())
            {
                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", "favorites-content");
                // Any value other than List, which means Grid here, selects the card layout.
                if (currentView == ViewType.List)
                {
                    builder.OpenRegion(6);
                    RenderListView(builder);
                    builder.CloseRegion();
                }
                else
                {
                    builder.OpenRegion(7);
                    RenderGridView(builder);
                    builder.CloseRegion();
                }
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(8, EmptyStateMarkup);
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Each helper numbers its frames from 0. Every call is wrapped in OpenRegion/CloseRegion,
        /// which gives the helper its own sequence-number space so these numbers cannot clash with
        /// the caller's.
        /// </summary>
        private void RenderHeader(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "page-header");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "d-flex justify-content-between align-items-center");

            builder.OpenElement(4, "div");
            builder.OpenElement(5, "h2");
            builder.AddMarkupContent(6, "<i class=\"fas fa-star me-2\"></i>");
            builder.AddContent(7, Localizer["Favorites"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(8, "<p class=\"text-muted\">Quick access to your most important files and folders</p>");
            builder.CloseElement();

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "view-options");
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "btn-group");
            builder.AddAttribute(13, "role", "group");

            // The radio inputs and their labels are siblings, and each label's "for" attribute
            // matches the id passed in. Clicking the icon label therefore toggles the hidden
            // btn-check input.
            builder.OpenRegion(14);
            RenderViewOption(builder, "listView", ViewType.List);
            builder.CloseRegion();
            builder.AddMarkupContent(15, "<label class=\"btn btn-outline-secondary\" for=\"listView\"><i class=\"fas fa-list\"></i></label>");

            builder.OpenRegion(16);
            RenderViewOption(builder, "gridView", ViewType.Grid);
            builder.CloseRegion();
            builder.AddMarkupContent(17, "<label class=\"btn btn-outline-secondary\" for=\"gridView\"><i class=\"fas fa-th\"></i></label>");

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderViewOption(RenderTreeBuilder builder, string id, ViewType viewType)
        {
            builder.OpenElement(0, "input");
            builder.AddAttribute(1, "type", "radio");
            builder.AddAttribute(2, "class", "btn-check");
            builder.AddAttribute(3, "name", "viewType");
            builder.AddAttribute(4, "id", id);
            // The lambda captures this call's viewType, so each radio sets its own layout when
            // changed. The ChangeEventArgs value is ignored.
            builder.AddAttribute(5, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => SetViewType(viewType)));
            // Blazor drops a false boolean attribute, so only the radio matching currentView
            // carries "checked".
            builder.AddAttribute(6, "checked", currentView == viewType);
            builder.CloseElement();
        }

        private void RenderLoading(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "text-center py-5");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "spinner-border");
            builder.AddAttribute(4, "role", "status");
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", "visually-hidden");
            // The Loading text appears twice: once in a visually hidden span for screen readers
            // and once as visible text under the spinner.
            builder.AddContent(7, Localizer["Loading"].Value);
            builder.AddContent(8, "...");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(9, "p");
            builder.AddAttribute(10, "class", "mt-2 text-muted");
            builder.AddContent(11, Localizer["Loading"].Value);
            builder.AddContent(12, "...");
            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderListView(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "list-view");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "table-responsive");
            builder.OpenElement(4, "table");
            builder.AddAttribute(5, "class", "table table-hover");

            builder.OpenElement(6, "thead");
            builder.OpenElement(7, "tr");
            builder.OpenElement(8, "th");
            builder.AddContent(9, Localizer["Name"].Value);
            builder.CloseElement();
            builder.OpenElement(10, "th");
            builder.AddContent(11, Localizer["Type"].Value);
            builder.CloseElement();
            builder.OpenElement(12, "th");
            builder.AddContent(13, Localizer["Size"].Value);
            builder.CloseElement();
            // These two headers are static markup and, unlike the three before them, are not
            // localized.
            builder.AddMarkupContent(14, "<th>Added to Favorites</th>\n<th>Actions</th>");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(15, "tbody");
            // Rows reuse the same sequence numbers on every pass and carry no @key. The diff
            // therefore matches rows by position, so removing one item re-renders the rows after
            // it.
            foreach (var item in favoriteItems)
            {
                builder.OpenElement(16, "tr");

                builder.OpenElement(17, "td");
                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "d-flex align-items-center");
                builder.OpenElement(20, "i");
                // The icon class from GetFileIcon gets a trailing spacing class. An unknown type
                // still gets the generic file icon.
                builder.AddAttribute(21, "class", GetFileIcon(item.Type) + " me-2");
                builder.CloseElement();
                builder.OpenElement(22, "span");
                builder.AddContent(23, item.Name);
                builder.CloseElement();
                builder.AddMarkupContent(24, "<i class=\"fas fa-star text-warning ms-2\" title=\"Favorite\"></i>");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(25, "td");
                builder.AddContent(26, item.Type.ToUpper());
                builder.CloseElement();

                builder.OpenElement(27, "td");
                // Folders show a dash. Files go through FormatBytes, so 2048 displays as "2.0 KB".
                builder.AddContent(28, item.IsFolder ? "-" : FormatBytes(item.Size));
                builder.CloseElement();

                builder.OpenElement(29, "td");
                builder.AddContent(30, item.FavoriteDate.ToString("MMM dd, yyyy"));
                builder.CloseElement();

                builder.OpenElement(31, "td");
                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "btn-group btn-group-sm");
                builder.OpenRegion(34);
                // The list passes "btn" only and relies on the surrounding btn-group-sm for
                // sizing. The grid passes "btn btn-sm" because its buttons are not in a sized
                // group.
                RenderItemActions(builder, item, "btn");
                builder.CloseRegion();
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderGridView(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "grid-view");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "row");

            foreach (var item in favoriteItems)
            {
                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", "col-md-6 col-lg-4 col-xl-3 mb-4");
                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "favorite-card");
                builder.AddMarkupContent(8, "<div class=\"favorite-badge\"><i class=\"fas fa-star text-warning\"></i></div>");

                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "class", "file-preview");
                builder.OpenElement(11, "i");
                builder.AddAttribute(12, "class", GetFileIcon(item.Type) + " fa-3x");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(13, "div");
                builder.AddAttribute(14, "class", "file-info");
                builder.OpenElement(15, "h6");
                builder.AddAttribute(16, "class", "file-name");
                builder.AddAttribute(17, "title", item.Name);
                builder.AddContent(18, item.Name);
                builder.CloseElement();
                builder.OpenElement(19, "p");
                builder.AddAttribute(20, "class", "file-meta");
                // For folders the size line and its line break are both skipped, so the card shows
                // only the "Added" date.
                if (!item.IsFolder)
                {
                    builder.OpenElement(21, "small");
                    builder.AddAttribute(22, "class", "text-muted");
                    builder.AddContent(23, FormatBytes(item.Size));
                    builder.CloseElement();
                    builder.AddMarkupContent(24, "<br>");
                }
                builder.OpenElement(25, "small");
                builder.AddAttribute(26, "class", "text-muted");
                builder.AddContent(27, "Added ");
                // The grid shows month and day only, while the list view uses the longer "MMM dd,
                // yyyy" pattern. Both use the current culture's month names.
                builder.AddContent(28, item.FavoriteDate.ToString("MMM dd"));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(29, "div");
                builder.AddAttribute(30, "class", "file-actions");
                builder.OpenRegion(31);
                RenderItemActions(builder, item, "btn btn-sm");
                builder.CloseRegion();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Emits exactly two buttons: a download or open-folder button depending on IsFolder, then
        /// a remove button. The branches use different sequence numbers, so switching an item
        /// between file and folder replaces the button instead of patching it.
        /// </summary>
        private void RenderItemActions(RenderTreeBuilder builder, FavoriteItem item, string buttonClass)
        {
            if (!item.IsFolder)
            {
                builder.OpenElement(0, "button");
                builder.AddAttribute(1, "class", buttonClass + " btn-outline-primary");
                // Each callback closes over this item instance, so the handler later acts on the
                // object that was rendered, not on a lookup by name.
                builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DownloadFile(item)));
                builder.AddMarkupContent(3, "<i class=\"fas fa-download\"></i>");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(4, "button");
                builder.AddAttribute(5, "class", buttonClass + " btn-outline-primary");
                builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenFolder(item)));
                builder.AddMarkupContent(7, "<i class=\"fas fa-folder-open\"></i>");
                builder.CloseElement();
            }
            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "class", buttonClass + " btn-outline-danger");
            // The star icon with the danger outline is the remove action, and it calls
            // RemoveFromFavorites for this item.
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveFromFavorites(item)));
            builder.AddMarkupContent(11, "<i class=\"fas fa-star\"></i>");
            builder.CloseElement();
        }

        protected override async Task OnInitializedAsync()
        {
            // Check authentication
            var isAuthenticated = await AuthService.IsAuthenticatedAsync();
            // On failure it returns without loading anything. isLoading stays true, so the spinner
            // remains until navigation happens.
            if (!isAuthenticated)
            {
                ViewService.NavigateToLogin();
                return;
            }

            await LoadFavoritesAsync();
        }

        private async Task LoadFavoritesAsync()
        {
            // Set again here so that any later reload also shows the spinner. StateHasChanged
            // pushes that state out before the first await.
            isLoading = true;
            StateHasChanged();

            try
            {
                // Simulate API call
                await Task.Delay(1000);

                // Mock data - empty for demo
                favoriteItems = new List<FavoriteItem>();
            }
            catch (Exception ex)
            {
                // On an exception the error is only logged, and favoriteItems keeps whatever it
                // held before the call.
                Console.WriteLine($"[ERROR] Failed to load favorites: {ex.Message}");
            }
            finally
            {
                // Runs whether the load succeeded or threw, so the spinner is always cleared and
                // the page falls through to content or the empty state.
                isLoading = false;
                StateHasChanged();
            }
        }

        private void SetViewType(ViewType viewType)
        {
            // The handler was created with EventCallback.Factory.Create and this component as
            // receiver. The change is therefore rendered after the handler returns, alongside this
            // explicit request.
            currentView = viewType;
            StateHasChanged();
        }

        private void DownloadFile(FavoriteItem item)
        {
            // Writes the item name to the console and does nothing else.
            Console.WriteLine($"[DEBUG] Download requested for: {item.Name}");
        }

        private void OpenFolder(FavoriteItem item)
        {
            Console.WriteLine($"[DEBUG] Open folder: {item.Name}");
            // Passes only the item's Name to ViewService, so the target is identified by name
            // rather than by any path or id.
            ViewService.NavigateToFiles(item.Name);
        }

        private async Task RemoveFromFavorites(FavoriteItem item)
        {
            Console.WriteLine($"[DEBUG] Remove from favorites: {item.Name}");
            // Removes the first element that is the same object reference. If the item is no
            // longer present, Remove returns false and the list is unchanged.
            favoriteItems.Remove(item);
            StateHasChanged();
        }

        private string FormatBytes(long bytes)
        {
            // Units step by factors of 1024, and TB is the largest unit.
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;
            // Divides until the value drops below 1024 or TB is reached. For example, 1536 becomes
            // 1.5 at order 1, giving "1.5 KB". 500 never enters the loop and gives "500.0 B".
            // Negative values also stay in bytes.
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len = len / 1024;
            }
            // F1 always shows one decimal place, and the decimal separator follows the current
            // culture.
            return $"{len:F1} {sizes[order]}";
        }

        private string GetFileIcon(string fileType)
        {
            // Matches the lower-cased type against extensions and generic words. For example,
            // "PNG" becomes "png" and matches the image icon. A null type yields null from the
            // conditional access and falls to the default file icon.
            return fileType?.ToLower() switch
            {
                "pdf" => "fas fa-file-pdf text-danger",
                "doc" or "word" or "docx" => "fas fa-file-word text-primary",
                "xls" or "xlsx" or "excel" => "fas fa-file-excel text-success",
                "ppt" or "pptx" or "powerpoint" => "fas fa-file-powerpoint text-warning",
                "jpg" or "jpeg" or "png" or "gif" or "image" => "fas fa-file-image text-info",
                "mp4" or "avi" or "mkv" or "video" => "fas fa-file-video text-purple",
                "mp3" or "wav" or "flac" or "audio" => "fas fa-file-audio text-success",
                "zip" or "rar" or "7z" => "fas fa-file-archive text-secondary",
                "folder" => "fas fa-folder text-warning",
                _ => "fas fa-file text-muted"
            };
        }
    }
}
