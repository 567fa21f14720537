/*
 * Renders one folder-tree node as a hand-built Blazor render tree and recurses by opening a child
 * TreeNode for each child while the node is expanded. Every child receives this node's paths, sort
 * settings and callbacks unchanged, so clicks, focus and expand requests from any depth reach the
 * same parent handlers. Drag state lives in each instance and only switches CSS classes, while an
 * actual drop is forwarded to a JavaScript function with the node's path. Cloud roots can show an
 * image from CloudApiImageMapping instead of a Font Awesome folder icon.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using CloudDriveModern.Services;
using System.Linq;
using System.Threading.Tasks;
using System;

namespace CloudDriveModern.Shared
{
    public class TreeNode : ComponentBase
    {
        /// <summary>
        /// Defaults to an empty TreeNodeData so the render code can read its members before the
        /// parent assigns a node.
        /// </summary>
        [Parameter] public TreeNodeData Node { get; set; } = new TreeNodeData();
        [Parameter] public string CurrentPath { get; set; } = "/";
        [Parameter] public string FocusedNodePath { get; set; } = "";
        [Parameter] public EventCallback<TreeNodeData> OnNodeClick { get; set; }
        [Parameter] public EventCallback<TreeNodeData> OnNodeFocus { get; set; }
        [Parameter] public EventCallback<TreeNodeData> OnNodeAutoExpand { get; set; }
        [Parameter] public EventCallback<TreeNodeData> OnNodeExpandOnly { get; set; }
        /// <summary>
        /// SortBy and SortAscending are only passed on to child nodes here; nothing in this class
        /// sorts with them.
        /// </summary>
        [Parameter] public SortBy SortBy { get; set; }
        [Parameter] public bool SortAscending { get; set; } = true;
        [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
        [Inject] private PinyinSortService PinyinSortService { get; set; } = null!;

        // Scope attribute matching the component's isolated stylesheet
        private const string CssScope = "b-cdm94l7ccn";

        // Drag and drop state
        private bool IsDragOver = false;
        private bool IsDragForbidden = false;

        /// <summary>
        /// Exact string comparison, so "/a" and "/a/" count as different paths.
        /// </summary>
        private bool IsCurrentPath => Node.Path == CurrentPath;
        private bool IsFocused => Node.Path == FocusedNodePath;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "tree-node");
            builder.AddAttribute(2, CssScope);

            // Node row
            builder.OpenElement(3, "div");
            // Unused flags leave empty slots, e.g. a current-path node gets "tree-node-content
            // current-path   " with trailing spaces, which class matching ignores.
            builder.AddAttribute(4, "class",
                $"tree-node-content {(IsCurrentPath ? "current-path" : "")} {(IsFocused ? "focused" : "")} {(IsDragOver ? "drag-over-folder" : "")} {(IsDragForbidden ? "drag-forbidden" : "")}");
            builder.AddAttribute(5, "data-path", Node.Path);
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleNodeContentClick));
            builder.AddAttribute(7, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => OnNodeFocus.InvokeAsync(Node)));
            // AddDropTargetHandlers uses four sequence numbers starting at its argument, so 8
            // covers 8 to 11 and the next attribute starts at 12; each call site reserves such a
            // gap so sequence numbers stay fixed per source position across renders.
            AddDropTargetHandlers(builder, 8);
            builder.AddAttribute(12, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, HandleDrop));
            builder.AddAttribute(13, CssScope);

            // Expand / collapse toggle
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "tree-node-toggle");
            // Stops the toggle click from bubbling to the row, so it raises only OnNodeAutoExpand
            // and never OnNodeClick or OnNodeExpandOnly.
            builder.AddEventStopPropagationAttribute(22, "onclick", true);
            builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnNodeAutoExpand.InvokeAsync(Node)));
            // The toggle, icon and name each register the same drag handlers, each with
            // preventDefault on dragover, so the row stays a drop target while the pointer is over
            // an inner element; the drop itself is handled on the row.
            AddDropTargetHandlers(builder, 24);
            builder.AddAttribute(28, CssScope);
            if (ShouldShowToggle())
            {
                // While children are loading, a spinner replaces the chevron.
                if (Node.IsLoading)
                {
                    builder.AddMarkupContent(29, "<i class=\"fas fa-spinner fa-spin toggle-icon loading-icon\" b-cdm94l7ccn></i>");
                }
                else
                {
                    builder.OpenElement(30, "i");
                    builder.AddAttribute(31, "class", $"fas {(Node.IsExpanded ? "fa-chevron-down" : "fa-chevron-right")} toggle-icon");
                    builder.AddAttribute(32, CssScope);
                    builder.CloseElement();
                }
            }
            else
            {
                // The spacer keeps names aligned with rows that do have a toggle.
                builder.AddMarkupContent(33, "<span class=\"toggle-spacer\" b-cdm94l7ccn></span>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(34, "\n        \n        ");

            // Folder or cloud provider icon
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "tree-node-icon");
            AddDropTargetHandlers(builder, 42);
            builder.AddAttribute(46, CssScope);
            var iconClass = GetTreeFolderIcon();
            var imageSrc = GetTreeFolderImageSrc();
            // In the cloud-root case GetTreeFolderIcon returns an empty string, so the image
            // branch is the one used and iconClass is ignored.
            if (!string.IsNullOrEmpty(imageSrc))
            {
                builder.OpenElement(47, "img");
                builder.AddAttribute(48, "src", imageSrc);
                builder.AddAttribute(49, "alt", Node.Name);
                builder.AddAttribute(50, "class", "cloud-provider-icon tree-icon");
                builder.AddAttribute(51, CssScope);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(52, "i");
                builder.AddAttribute(53, "class", iconClass + " folder-icon");
                builder.AddAttribute(54, CssScope);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(55, "\n        \n        ");

            // Node name
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "tree-node-name");
            builder.AddAttribute(62, "title", Node.Path);
            AddDropTargetHandlers(builder, 63);
            builder.AddAttribute(67, CssScope);
            builder.AddContent(68, Node.Name);
            builder.CloseElement();

            builder.CloseElement();

            // Child nodes
            if (Node.IsExpanded && Node.Children.Any())
            {
                builder.OpenElement(70, "div");
                builder.AddAttribute(71, "class", "tree-node-children");
                builder.AddAttribute(72, CssScope);
                foreach (var child in Node.Children)
                {
                    // All children share sequence 73 and have no key, so Blazor matches child
                    // components by position between renders.
                    builder.OpenComponent<TreeNode>(73);
                    builder.AddAttribute(74, nameof(Node), child);
                    builder.AddAttribute(75, nameof(CurrentPath), CurrentPath);
                    builder.AddAttribute(76, nameof(FocusedNodePath), FocusedNodePath);
                    builder.AddAttribute(77, nameof(OnNodeClick), OnNodeClick);
                    builder.AddAttribute(78, nameof(OnNodeFocus), OnNodeFocus);
                    builder.AddAttribute(79, nameof(OnNodeAutoExpand), OnNodeAutoExpand);
                    builder.AddAttribute(80, nameof(OnNodeExpandOnly), OnNodeExpandOnly);
                    builder.AddAttribute(81, nameof(SortBy), SortBy);
                    builder.AddAttribute(82, nameof(SortAscending), SortAscending);
                    builder.CloseComponent();
                }
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        private void AddDropTargetHandlers(RenderTreeBuilder builder, int sequence)
        {
            builder.AddAttribute(sequence, "ondragover", EventCallback.Factory.Create<DragEventArgs>(this, HandleDragOver));
            // Cancelling the default dragover is what makes an element a valid HTML drop target;
            // without it the browser would not fire drop here.
            builder.AddEventPreventDefaultAttribute(sequence + 1, "ondragover", true);
            builder.AddAttribute(sequence + 2, "ondragenter", EventCallback.Factory.Create<DragEventArgs>(this, HandleDragEnter));
            builder.AddAttribute(sequence + 3, "ondragleave", EventCallback.Factory.Create<DragEventArgs>(this, HandleDragLeave));
        }

        private async Task HandleNodeContentClick()
        {
            // The click callback is awaited first, so the expansion check below sees any change it
            // made: if it already expanded the node, OnNodeExpandOnly is skipped.
            await OnNodeClick.InvokeAsync(Node);

            // If this is a directory and not expanded, expand it automatically
            if (Node.IsDirectory && !Node.IsExpanded)
            {
                await OnNodeExpandOnly.InvokeAsync(Node);
            }
        }

        /// <summary>
        /// An unloaded node shows a toggle because its children are unknown; a loaded node with
        /// zero children shows the spacer instead.
        /// </summary>
        private bool ShouldShowToggle()
        {
            // Show toggle if node is not loaded yet, or if it has children
            if (!Node.IsLoaded)
                return true;

            return Node.Children.Any();
        }

        private void HandleDragOver(DragEventArgs e)
        {
            e.DataTransfer.DropEffect = "move";
            // dragover fires repeatedly while the pointer moves, so a re-render happens only on
            // the transition into the drag-over state.
            if (!IsDragOver)
            {
                IsDragOver = true;
                IsDragForbidden = false;
                StateHasChanged();
            }
        }

        private void HandleDragEnter(DragEventArgs e)
        {
            IsDragOver = true;
            IsDragForbidden = false;
            StateHasChanged();
        }

        private void HandleDragLeave(DragEventArgs e)
        {
            // Leaving any registered element clears the highlight, even when the pointer moves
            // onto another element of the same row.
            IsDragOver = false;
            IsDragForbidden = false;
            StateHasChanged();
        }

        private async Task HandleDrop(DragEventArgs e)
        {
            // Drag state is cleared before the JavaScript call so the highlight is removed even if
            // that call throws.
            IsDragOver = false;
            IsDragForbidden = false;

            try
            {
                // Use the TreeNodePageInstance which is specifically designed for tree panel drops
                await JSRuntime.InvokeVoidAsync("window.filesPageInstance.handleTreeNodeDrop",
                    Node.Path, e);
            }
            catch (Exception ex)
            {
                // Failures are logged to the console and swallowed, so a failed drop leaves the
                // tree unchanged and raises nothing to the parent.
                Console.WriteLine($"[ERROR] TreeNode drop handler: {ex.Message}");
            }

            StateHasChanged();
        }

        private string GetTreeFolderIcon()
        {
            // For cloud root items, let the IMG element handle the icon
            if (Node.Path?.Split('/').Length <= 2 && Node.IsCloudRoot)
            {
                // Return empty string if we have an image, otherwise fall through to the folder icon
                if (CloudApiImageMapping.HasImage(Node.CloudAPI?.Name ?? ""))
                    return "";
            }

            // Regular folder icon based on expansion state
            return Node.IsExpanded ? "fas fa-folder-open" : "fas fa-folder";
        }

        private string GetTreeFolderImageSrc()
        {
            // Return the image source for cloud root items only
            if (Node.Path?.Split('/').Length <= 2 && Node.IsCloudRoot
                && CloudApiImageMapping.HasImage(Node.CloudAPI?.Name ?? ""))
            {
                return CloudApiImageMapping.GetImageUrl(Node.CloudAPI?.Name ?? "", "fa-cloud");
            }

            // An empty string tells the render code to fall back to the folder icon.
            return "";
        }
    }
}
