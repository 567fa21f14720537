/*
 * Builds the folder tree panel: a header with a localized title and a refresh button, then a
 * content area. The content area shows a spinner while isLoading is set, the recursive TreeNode
 * component once rootNode exists, or a localized error text. The render only reads state that the
 * logic half of the class sets, such as isLoading, rootNode, focusedNodePath and CurrentPath. It
 * wires TreeNode's four callbacks back to this component's handlers, so every click, focus or
 * expand inside the tree returns here. The element references it captures are later handed to the
 * JavaScript scroll helpers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace CloudDriveModern.Shared;

public partial class TreeView
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Each builder call has a fixed sequence number, and the renderer compares those numbers
        // between renders, so a new element needs numbers of its own that don't repeat existing
        // ones. Every element here carries the b-41mc2jt3c5 attribute with no value.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tree-view");
        builder.AddAttribute(2, "b-41mc2jt3c5");
        builder.AddElementReferenceCapture(3, value => treeViewElement = value);

        // Header with title and refresh button
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "tree-header");
        builder.AddAttribute(6, "b-41mc2jt3c5");
        builder.OpenElement(7, "h6");
        builder.AddAttribute(8, "class", "tree-title");
        builder.AddAttribute(9, "b-41mc2jt3c5");
        builder.AddMarkupContent(10, "<i class=\"fas fa-folder-tree\" b-41mc2jt3c5></i>\n            ");
        builder.AddContent(11, (string)Localizer["FolderTree"]);
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n        ");
        builder.OpenElement(13, "button");
        builder.AddAttribute(14, "class", "btn btn-sm btn-outline-secondary refresh-btn");
        // The refresh button calls RefreshTree, which rebuilds the whole tree.
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshTree));
        // The button is disabled while isLoading is set, so it can't start a second reload during
        // one.
        builder.AddAttribute(16, "disabled", isLoading);
        builder.AddAttribute(17, "title", (string)Localizer["RefreshTree"]);
        builder.AddAttribute(18, "b-41mc2jt3c5");
        builder.OpenElement(19, "i");
        // The icon switches to a spinner under the same isLoading flag that disables the button.
        builder.AddAttribute(20, "class", "fas " + (isLoading ? "fa-spinner fa-spin" : "fa-refresh"));
        builder.AddAttribute(21, "b-41mc2jt3c5");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n    \n    ");

        // Tree content
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "tree-content");
        builder.AddAttribute(25, "b-41mc2jt3c5");
        // treeContentElement is the container passed to the treeViewHelpers calls in
        // ScrollToNodeWithRetry, so it must stay on this element.
        builder.AddElementReferenceCapture(26, value => treeContentElement = value);
        // isLoading is tested first, so the spinner replaces the tree during a reload even while
        // rootNode holds a node; the error text appears only when loading is over and rootNode is
        // null.
        if (isLoading)
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "tree-loading");
            builder.AddAttribute(29, "b-41mc2jt3c5");
            builder.AddMarkupContent(30, "<i class=\"fas fa-spinner fa-spin\" b-41mc2jt3c5></i>\n                ");
            builder.OpenElement(31, "span");
            builder.AddAttribute(32, "b-41mc2jt3c5");
            builder.AddContent(33, (string)Localizer["Loading"]);
            builder.AddContent(34, "...");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (rootNode != null)
        {
            // TreeNode gets both CurrentPath and focusedNodePath so it can mark the selected and
            // focused folders separately. Each callback is created with this component as
            // receiver, so the component re-renders after the handler runs.
            builder.OpenComponent<TreeNode>(35);
            builder.AddAttribute(36, "Node", rootNode);
            builder.AddAttribute(37, "CurrentPath", CurrentPath);
            builder.AddAttribute(38, "FocusedNodePath", focusedNodePath);
            builder.AddAttribute(39, "OnNodeClick", EventCallback.Factory.Create<TreeNodeData>(this, OnNodeClick));
            builder.AddAttribute(40, "OnNodeFocus", EventCallback.Factory.Create<TreeNodeData>(this, OnNodeFocus));
            builder.AddAttribute(41, "OnNodeAutoExpand", EventCallback.Factory.Create<TreeNodeData>(this, OnNodeAutoExpand));
            builder.AddAttribute(42, "OnNodeExpandOnly", EventCallback.Factory.Create<TreeNodeData>(this, OnNodeExpandOnly));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "tree-error");
            builder.AddAttribute(45, "b-41mc2jt3c5");
            builder.AddMarkupContent(46, "<i class=\"fas fa-exclamation-triangle\" b-41mc2jt3c5></i>\n                ");
            builder.OpenElement(47, "span");
            builder.AddAttribute(48, "b-41mc2jt3c5");
            builder.AddContent(49, (string)Localizer["FailedToLoadFolderTree"]);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }
}
