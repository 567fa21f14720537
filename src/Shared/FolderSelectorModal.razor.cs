/*
 * Shows a modal folder picker over either the local file system or cloud storage and hands the
 * chosen path back to the parent, either through OnFolderSelected or, in dual-button mode, through
 * OnActionSelected tagged "Move" or "Copy". When the IsVisible parameter turns on,
 * OnParametersSetAsync starts a session: it reads the last saved path from browser localStorage,
 * applies InitialPath once, and calls LoadFolders. LoadFolders fetches the listing from
 * CloudDriveService and then runs ValidateCurrentPathAsync. Navigation, filtering and cloud folder
 * creation all work on the shared currentPath and folders fields. The counters _loadSeq and
 * _validateSeq make sure that only the most recent load or validation writes its result.
 * CloseModal resets this state and notifies the parent through OnClosed.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using CloudDriveModern.Services;
using CloudDriveModern.Resources;
using CloudDriveSrv.Protos;
using System.IO;

namespace CloudDriveModern.Shared;

public class FolderSelectorModal : ComponentBase
{
    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
    [Inject] private IStringLocalizer<SharedResources> Localizer { get; set; } = null!;
    [Inject] private CloudDriveService CloudDriveService { get; set; } = null!;

    [Parameter] public bool IsVisible { get; set; }
    /// <summary>
    /// Picks the local listing API and the localStorage key, sets the header text, and turns off
    /// folder creation, because CanCreateFolder is true only for cloud mode.
    /// </summary>
    [Parameter] public bool IsLocalFolder { get; set; } = true;
    /// <summary>
    /// Passed straight to GetLocalSubFilesAsync. It is also one of the three conditions that must
    /// all hold before a drive-not-found error is silenced in LoadFolders.
    /// </summary>
    [Parameter] public bool IncludeAvailableDrive { get; set; } = false;
    /// <summary>
    /// Read only by the error handling in LoadFolders, where it helps decide whether a missing
    /// drive counts as an empty list rather than an error.
    /// </summary>
    [Parameter] public bool HasDriveLetters { get; set; } = false;
    [Parameter] public EventCallback<string> OnFolderSelected { get; set; }
    [Parameter] public EventCallback OnClosed { get; set; }
    /// <summary>
    /// Applied once at the start of each visible session and again in ResetState. In
    /// OnParametersSetAsync an empty value leaves currentPath unchanged, but Open assigns it
    /// unconditionally.
    /// </summary>
    [Parameter] public string InitialPath { get; set; } = "/";
    [Parameter] public bool ShowDualButtons { get; set; } = false;
    /// <summary>
    /// Receives the current path together with the literal "Move" or "Copy", depending on which
    /// button was pressed.
    /// </summary>
    [Parameter] public EventCallback<(string path, string action)> OnActionSelected { get; set; }
    /// <summary>
    /// Used only while CanSelectAsync is null, because SelectionValidation prefers the cached async
    /// result whenever an async validator is supplied.
    /// </summary>
    [Parameter] public Func<string, (bool canSelect, string? reason)>? CanSelect { get; set; }
    /// <summary>
    /// Runs through ValidateCurrentPathAsync after each committed load and on parameter updates.
    /// Its result is cached in asyncValidationResult, not evaluated during rendering.
    /// </summary>
    [Parameter] public Func<string, Task<(bool canSelect, string? reason)>>? CanSelectAsync { get; set; }
    [Parameter] public int ValidationTrigger { get; set; }
    /// <summary>
    /// Called synchronously on each render of the footer in dual-button mode. A null delegate means
    /// every path is allowed. The returned reason is used as a localization key.
    /// </summary>
    [Parameter] public Func<string, (bool canSelect, string? reason)>? CanSelectForMove { get; set; }
    [Parameter] public Func<string, (bool canSelect, string? reason)>? CanSelectForCopy { get; set; }

    /// <summary>
    /// When set, it becomes an inline z-index style on the overlay, as built by GetOverlayStyle.
    /// </summary>
    [Parameter] public int? ZIndex { get; set; }
    [Parameter] public string OverlayClass { get; set; } = "";

    /// <summary>
    /// Added as a valueless attribute to the elements and markup rendered here, so stylesheet rules
    /// scoped to this attribute match them.
    /// </summary>
    private const string CssScope = "b-6qke0xiwaw";

    /// <summary>
    /// Path whose subfolders are currently listed. "/" is home. Local paths may also use
    /// backslashes or drive prefixes such as "C:".
    /// </summary>
    private string currentPath = "/";
    /// <summary>
    /// Replaced as a whole, sorted by Name, only when the latest load commits. It is cleared at the
    /// start of every load so stale entries are never shown next to a spinner.
    /// </summary>
    private List<CloudDriveFile> folders = new List<CloudDriveFile>();
    private string errorMessage = "";
    /// <summary>
    /// Filled by UpdatePathParts from currentPath after each committed load.
    /// </summary>
    private List<string> pathParts = new List<string>();
    private string folderFilter = "";
    /// <summary>
    /// While true, the content area shows only a spinner, and OnParametersSetAsync does not start
    /// another load.
    /// </summary>
    private bool isLoading;
    /// <summary>
    /// Controls whether the inline new-folder input row is rendered.
    /// </summary>
    private bool isCreatingNewFolder;
    /// <summary>
    /// True only while the create request to the server is in flight. It disables both row buttons
    /// and guards against double submission.
    /// </summary>
    private bool isCreatingFolder;
    private string newFolderName = "";
    /// <summary>
    /// Captured during rendering, so it points at a real element only after the row has rendered.
    /// StartCreateFolder waits before focusing it for this reason.
    /// </summary>
    private ElementReference newFolderInput;

    // Remember the last selected folder per kind (local / cloud)
    private bool saveLastSelected;
    /// <summary>
    /// When non-empty, the footer shows a button that navigates back to this path.
    /// </summary>
    private string lastSavedPath = "";
    /// <summary>
    /// Local and cloud use separate keys, so a remembered local path is never offered in cloud mode
    /// and the other way round.
    /// </summary>
    private const string LOCAL_STORAGE_KEY_LOCAL = "folderSelector_lastSelected_local";
    private const string LOCAL_STORAGE_KEY_CLOUD = "folderSelector_lastSelected_cloud";

    /// <summary>
    /// These three flags show spinners, disable the footer buttons, and make the action handlers
    /// return early while one action is running.
    /// </summary>
    private bool isMoveActionInProgress;
    private bool isCopyActionInProgress;
    private bool isConfirmActionInProgress;
    /// <summary>
    /// True while an async validation is pending. It forces the confirm button to be disabled,
    /// whatever the cached result says.
    /// </summary>
    private bool isValidatingPath;
    /// <summary>
    /// Makes InitialPath apply only once per visible session, so later parameter updates from the
    /// parent do not pull the user back after they have navigated away.
    /// </summary>
    private bool _initialPathAppliedForSession;
    /// <summary>
    /// Holds the previous IsVisible value so OnParametersSetAsync can detect a hidden-to-visible
    /// transition.
    /// </summary>
    private bool _wasVisible;
    /// <summary>
    /// Each LoadFolders call takes the next number. A load may commit its list or clear isLoading
    /// only if its number is still the latest.
    /// </summary>
    private int _loadSeq;
    /// <summary>
    /// Same scheme as _loadSeq, applied to async path validation.
    /// </summary>
    private int _validateSeq;

    /// <summary>
    /// Looks up a localized string by resource key. The validator reasons shown in tooltips are
    /// also passed through here, so they are expected to be keys.
    /// </summary>
    private string Text(string key) => Localizer[key];

    /// <summary>
    /// Builds the markup by hand. The sequence numbers are constant for each source position, and
    /// the helpers use separate ranges (header 9–21, content 23–144, footer 146–237), so the
    /// renderer's diff can match frames between renders. When hidden, nothing is emitted at all.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!IsVisible)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-overlay " + OverlayClass);
        builder.AddAttribute(2, "style", GetOverlayStyle());
        // A click on the dimmed backdrop closes the modal in the same way as the Cancel button.
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
        builder.AddAttribute(4, CssScope);

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "folder-selector-modal");
        // Stops clicks inside the dialog from bubbling to the overlay, whose onclick would
        // otherwise close the modal on every click.
        builder.AddEventStopPropagationAttribute(7, "onclick", true);
        builder.AddAttribute(8, CssScope);

        RenderHeader(builder);
        builder.AddMarkupContent(22, "\n\n            ");
        RenderContent(builder);
        builder.AddMarkupContent(145, "\n\n            ");
        RenderFooter(builder);

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "modal-header");
        builder.AddAttribute(11, CssScope);

        builder.OpenElement(12, "h3");
        builder.AddAttribute(13, CssScope);
        builder.AddContent(14, Text(IsLocalFolder ? "SelectLocalFolder" : "SelectCloudFolder"));
        builder.CloseElement();

        builder.AddMarkupContent(15, "\n                ");

        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "class", "btn-close");
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
        builder.AddAttribute(19, "aria-label", Text("Close"));
        builder.AddAttribute(20, CssScope);
        builder.AddMarkupContent(21, "<i class=\"fas fa-times\" b-6qke0xiwaw></i>");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "modal-content");
        builder.AddAttribute(25, CssScope);

        // During a load the whole content area, including the breadcrumb and filter, is replaced
        // by the spinner.
        if (isLoading)
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "loading-container");
            builder.AddAttribute(28, CssScope);
            builder.AddMarkupContent(29, "<div class=\"loading-spinner\" b-6qke0xiwaw><i class=\"fas fa-spinner fa-spin\" b-6qke0xiwaw></i></div>\n                        ");
            builder.OpenElement(30, "p");
            builder.AddAttribute(31, CssScope);
            builder.AddContent(32, Text("LoadingFolders"));
            builder.AddContent(33, "...");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // Breadcrumb
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "id", "folder-breadcrumb-container");
            builder.AddAttribute(36, "class", "breadcrumb-container compact");
            builder.AddAttribute(37, CssScope);
            builder.OpenComponent<BreadcrumbNavigation>(38);
            builder.AddAttribute(39, "CurrentPath", (object)currentPath);
            builder.AddAttribute(40, "HomePath", (object)"/");
            // Breadcrumb clicks go through NavigateToPath, which also clears the filter and
            // cancels any pending folder creation.
            builder.AddAttribute(41, "OnNavigate", (object)EventCallback.Factory.Create<string>(this, NavigateToPath));
            builder.AddAttribute(42, "ContainerId", (object)"folder-breadcrumb-container");
            builder.CloseComponent();
            builder.CloseElement();

            // Filter
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "folder-filter compact");
            builder.AddAttribute(45, "role", "search");
            builder.AddAttribute(46, CssScope);
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "filter-input-wrapper");
            builder.AddAttribute(49, CssScope);
            builder.AddMarkupContent(50, "<i class=\"fas fa-search\" aria-hidden=\"true\" b-6qke0xiwaw></i>\n                            ");
            builder.OpenElement(51, "input");
            builder.AddAttribute(52, "id", "folderFilterInput");
            builder.AddAttribute(53, "type", "text");
            builder.AddAttribute(54, "value", folderFilter);
            // Updates folderFilter on every keystroke, so the list below narrows while the user
            // types.
            builder.AddAttribute(55, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnFolderFilterChanged));
            builder.AddAttribute(56, "class", "filter-input");
            builder.AddAttribute(57, "placeholder", Text("FolderFilterPlaceholder"));
            builder.AddAttribute(58, "aria-label", Text("FolderFilterPlaceholder"));
            builder.AddAttribute(59, CssScope);
            builder.CloseElement();
            // The clear button appears only when the filter holds something other than whitespace.
            if (!string.IsNullOrWhiteSpace(folderFilter))
            {
                builder.OpenElement(60, "button");
                builder.AddAttribute(61, "type", "button");
                builder.AddAttribute(62, "class", "clear-filter");
                builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearFolderFilter));
                builder.AddAttribute(64, "aria-label", Text("FolderFilterClear"));
                builder.AddAttribute(65, CssScope);
                builder.AddMarkupContent(66, "<i class=\"fas fa-times\" aria-hidden=\"true\" b-6qke0xiwaw></i>");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // Folder list
            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "folder-list-container");
            builder.AddAttribute(69, CssScope);
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "folder-list");
            builder.AddAttribute(72, CssScope);

            // Materialized once so the rows and the empty-state check below use the same filtered
            // set.
            var visibleFolders = GetFilteredFolders().ToList();

            // The new-folder row goes above the ".." row and the folder rows.
            if (isCreatingNewFolder)
            {
                RenderNewFolderRow(builder);
            }

            // The ".." row is hidden at each root form that IsAtRoot recognizes: empty, "/" and
            // "\".
            if (!IsAtRoot())
            {
                builder.OpenElement(110, "div");
                builder.AddAttribute(111, "class", "folder-item up-folder");
                builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateToParent));
                builder.AddAttribute(113, CssScope);
                builder.AddMarkupContent(114, "<div class=\"folder-icon\" b-6qke0xiwaw><i class=\"fas fa-level-up-alt\" b-6qke0xiwaw></i></div>\n                                    ");
                builder.AddMarkupContent(115, "<div class=\"folder-name\" b-6qke0xiwaw>\n                                        ..\n                                    </div>");
                builder.CloseElement();
            }

            foreach (var folder in visibleFolders)
            {
                builder.OpenElement(116, "div");
                builder.AddAttribute(117, "class", "folder-item");
                // C# foreach gives each iteration its own folder variable, so every row's lambda
                // navigates to its own folder.
                builder.AddAttribute(118, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateToFolder(folder)));
                builder.AddAttribute(119, CssScope);
                builder.OpenElement(120, "div");
                builder.AddAttribute(121, "class", "folder-icon");
                builder.AddAttribute(122, CssScope);
                builder.OpenElement(123, "i");
                builder.AddAttribute(124, "class", "fas " + GetFolderIcon(folder));
                builder.AddAttribute(125, CssScope);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(126, "\n                                    ");
                builder.OpenElement(127, "div");
                builder.AddAttribute(128, "class", "folder-name");
                builder.AddAttribute(129, CssScope);
                builder.AddContent(130, GetFolderDisplayName(folder));
                builder.CloseElement();
                builder.CloseElement();
            }

            // The empty-state text depends on the filter. With no filter it says the folder has no
            // subfolders, and with a filter it says nothing matched.
            if (!visibleFolders.Any() && !isCreatingNewFolder)
            {
                builder.OpenElement(131, "div");
                builder.AddAttribute(132, "class", "empty-folder");
                builder.AddAttribute(133, CssScope);
                builder.AddMarkupContent(134, "<i class=\"fas fa-folder-open\" b-6qke0xiwaw></i>\n                                    ");
                builder.OpenElement(135, "p");
                builder.AddAttribute(136, CssScope);
                builder.AddContent(137, Text(string.IsNullOrWhiteSpace(folderFilter) ? "NoSubfoldersFound" : "FolderFilterNoMatches"));
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();

            // Rendered only outside the loading state. LoadFolders clears errorMessage when it
            // starts, so a new load hides an old error.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                builder.OpenElement(138, "div");
                builder.AddAttribute(139, "class", "error-message");
                builder.AddAttribute(140, CssScope);
                builder.AddMarkupContent(141, "<i class=\"fas fa-exclamation-triangle\" b-6qke0xiwaw></i>\n                            ");
                builder.OpenElement(142, "p");
                builder.AddAttribute(143, CssScope);
                builder.AddContent(144, errorMessage);
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    private void RenderNewFolderRow(RenderTreeBuilder builder)
    {
        builder.OpenElement(73, "div");
        builder.AddAttribute(74, "class", "folder-item new-folder-item");
        builder.AddAttribute(75, CssScope);
        builder.AddMarkupContent(76, "<div class=\"folder-icon\" b-6qke0xiwaw><i class=\"fas fa-folder-plus\" b-6qke0xiwaw></i></div>\n                                    ");

        builder.OpenElement(77, "div");
        builder.AddAttribute(78, "class", "folder-name");
        builder.AddAttribute(79, CssScope);
        builder.OpenElement(80, "input");
        builder.AddAttribute(81, "type", "text");
        // The oninput handler updates newFolderName on each keystroke, so the confirm button
        // enables while the user types. The onchange binder below keeps the value bound when focus
        // leaves the field.
        builder.AddAttribute(82, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnNewFolderNameInput));
        // Enter confirms and Escape cancels, both through HandleNewFolderKeyPress.
        builder.AddAttribute(83, "onkeypress", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleNewFolderKeyPress));
        builder.AddAttribute(84, "class", "new-folder-input");
        builder.AddAttribute(85, "placeholder", Text("FolderNameCreateAndEnterPlaceholder"));
        builder.AddAttribute(86, "value", BindConverter.FormatValue(newFolderName));
        builder.AddAttribute(87, "onchange", EventCallback.Factory.CreateBinder(this, value => newFolderName = value, newFolderName));
        // Tells the renderer that the binder's event updates the element's value attribute, which
        // keeps the DOM and newFolderName in step.
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(88, CssScope);
        builder.AddElementReferenceCapture(89, reference => newFolderInput = reference);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(90, "\n                                    ");

        builder.OpenElement(91, "div");
        builder.AddAttribute(92, "class", "folder-actions");
        builder.AddAttribute(93, CssScope);

        builder.OpenElement(94, "button");
        builder.AddAttribute(95, "class", "action-btn confirm-btn");
        builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmCreateFolder));
        // Disabled while the name is blank or whitespace, or while a create request is running.
        builder.AddAttribute(97, "disabled", string.IsNullOrWhiteSpace(newFolderName) || isCreatingFolder);
        builder.AddAttribute(98, "title", Text("Confirm"));
        builder.AddAttribute(99, CssScope);
        if (isCreatingFolder)
        {
            builder.AddMarkupContent(100, "<i class=\"fas fa-spinner fa-spin\" b-6qke0xiwaw></i>");
        }
        else
        {
            builder.AddMarkupContent(101, "<i class=\"fas fa-check\" b-6qke0xiwaw></i>");
        }
        builder.CloseElement();

        builder.AddMarkupContent(102, "\n                                        ");

        builder.OpenElement(103, "button");
        builder.AddAttribute(104, "class", "action-btn cancel-btn");
        builder.AddAttribute(105, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelCreateFolder));
        builder.AddAttribute(106, "disabled", isCreatingFolder);
        builder.AddAttribute(107, "title", Text("Cancel"));
        builder.AddAttribute(108, CssScope);
        builder.AddMarkupContent(109, "<i class=\"fas fa-times\" b-6qke0xiwaw></i>");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(146, "div");
        builder.AddAttribute(147, "class", "modal-footer compact");
        builder.AddAttribute(148, CssScope);

        // Save-last-selected option
        builder.OpenElement(149, "div");
        builder.AddAttribute(150, "class", "save-last-selected compact");
        builder.AddAttribute(151, CssScope);
        builder.OpenElement(152, "label");
        builder.AddAttribute(153, "class", "checkbox-label compact");
        builder.AddAttribute(154, CssScope);
        builder.OpenElement(155, "input");
        builder.AddAttribute(156, "type", "checkbox");
        builder.AddAttribute(157, "checked", BindConverter.FormatValue(saveLastSelected));
        // Two-way binding for the checkbox. The choice is not stored anywhere and is not reset by
        // ResetState, so it lasts as long as this component instance.
        builder.AddAttribute(158, "onchange", EventCallback.Factory.CreateBinder(this, value => saveLastSelected = value, saveLastSelected));
        builder.SetUpdatesAttributeName("checked");
        builder.AddAttribute(159, CssScope);
        builder.CloseElement();
        builder.AddMarkupContent(160, "\n                        <i class=\"fas fa-bookmark\" b-6qke0xiwaw></i>\n                        ");
        builder.OpenElement(161, "span");
        builder.AddAttribute(162, CssScope);
        builder.AddContent(163, Text("SaveLastSelected"));
        builder.CloseElement();
        builder.CloseElement();
        // Offered only when a saved path exists. The button's tooltip shows the full saved path.
        if (!string.IsNullOrEmpty(lastSavedPath))
        {
            builder.OpenElement(164, "button");
            builder.AddAttribute(165, "class", "btn btn-outline btn-xs go-to-last-btn");
            builder.AddAttribute(166, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToLastSavedPath));
            builder.AddAttribute(167, "title", lastSavedPath);
            builder.AddAttribute(168, CssScope);
            builder.AddMarkupContent(169, "<i class=\"fas fa-history\" b-6qke0xiwaw></i>\n                            ");
            builder.AddContent(170, Text("GoToLastSaved"));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(171, "\n\n                ");

        builder.OpenElement(172, "div");
        builder.AddAttribute(173, "class", "footer-actions compact");
        builder.AddAttribute(174, CssScope);

        // Left side: create folder
        builder.OpenElement(175, "div");
        builder.AddAttribute(176, "class", "left-actions");
        builder.AddAttribute(177, CssScope);
        // Shown only in cloud mode, because CanCreateFolder is !IsLocalFolder.
        if (CanCreateFolder)
        {
            builder.OpenElement(178, "button");
            builder.AddAttribute(179, "class", "btn btn-create btn-sm create-folder-btn");
            builder.AddAttribute(180, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartCreateFolder));
            builder.AddAttribute(181, "aria-label", Text("CreateFolder"));
            builder.AddAttribute(182, CssScope);
            builder.AddMarkupContent(183, "<i class=\"fas fa-folder-plus\" b-6qke0xiwaw></i>\n                                ");
            builder.OpenElement(184, "span");
            builder.AddAttribute(185, "class", "button-text");
            builder.AddAttribute(186, CssScope);
            builder.AddContent(187, Text("CreateFolder"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(188, "\n\n                    \n                    ");

        // Right side: cancel and confirm / move / copy
        builder.OpenElement(189, "div");
        builder.AddAttribute(190, "class", "right-actions");
        builder.AddAttribute(191, CssScope);

        builder.OpenElement(192, "button");
        builder.AddAttribute(193, "class", "btn btn-secondary btn-sm");
        builder.AddAttribute(194, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
        // Cancel is blocked while any action is running, so the modal cannot be reset partway
        // through a callback.
        builder.AddAttribute(195, "disabled", isMoveActionInProgress || isCopyActionInProgress || isConfirmActionInProgress);
        builder.AddAttribute(196, CssScope);
        builder.AddContent(197, Text("Cancel"));
        builder.CloseElement();

        if (ShowDualButtons)
        {
            builder.OpenElement(198, "div");
            // When Move is not allowed, the reason goes on the wrapping div as its title and the
            // button's own title is empty. A null reason falls back to a fixed English text.
            builder.AddAttribute(199, "title", IsCurrentPathSelectableForMove ? "" : MoveInvalidReason != null ? Text(MoveInvalidReason) : "Cannot move to this location");
            builder.AddAttribute(200, "class", IsCurrentPathSelectableForMove ? "" : "tooltip-wrapper");
            builder.AddAttribute(201, CssScope);
            builder.OpenElement(202, "button");
            builder.AddAttribute(203, "class", "btn btn-primary btn-sm");
            builder.AddAttribute(204, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleMoveAction));
            // Move is disabled while either action is running. It depends only on the synchronous
            // CanSelectForMove result, not on async validation.
            builder.AddAttribute(205, "disabled", isMoveActionInProgress || isCopyActionInProgress || !IsCurrentPathSelectableForMove);
            builder.AddAttribute(206, "title", IsCurrentPathSelectableForMove ? Text("Move") : "");
            builder.AddAttribute(207, CssScope);
            if (isMoveActionInProgress)
            {
                builder.AddMarkupContent(208, "<i class=\"fas fa-spinner fa-spin\" b-6qke0xiwaw></i>");
            }
            else
            {
                builder.AddMarkupContent(209, "<i class=\"fas fa-arrows-alt\" b-6qke0xiwaw></i>");
            }
            builder.AddContent(210, Text("Move"));
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(211, "\n                            ");

            builder.OpenElement(212, "div");
            // Same tooltip scheme as Move, driven by CanSelectForCopy.
            builder.AddAttribute(213, "title", IsCurrentPathSelectableForCopy ? "" : CopyInvalidReason != null ? Text(CopyInvalidReason) : "Cannot copy to this location");
            builder.AddAttribute(214, "class", IsCurrentPathSelectableForCopy ? "" : "tooltip-wrapper");
            builder.AddAttribute(215, CssScope);
            builder.OpenElement(216, "button");
            builder.AddAttribute(217, "class", "btn btn-primary btn-sm");
            builder.AddAttribute(218, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleCopyAction));
            builder.AddAttribute(219, "disabled", isMoveActionInProgress || isCopyActionInProgress || !IsCurrentPathSelectableForCopy);
            builder.AddAttribute(220, "title", IsCurrentPathSelectableForCopy ? Text("Copy") : "");
            builder.AddAttribute(221, CssScope);
            if (isCopyActionInProgress)
            {
                builder.AddMarkupContent(222, "<i class=\"fas fa-spinner fa-spin\" b-6qke0xiwaw></i>");
            }
            else
            {
                builder.AddMarkupContent(223, "<i class=\"fas fa-copy\" b-6qke0xiwaw></i>");
            }
            builder.AddContent(224, Text("Copy"));
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(225, "div");
            // In single-button mode the reason comes from SelectionInvalidReason. While validation
            // is pending, that reason is the key "ValidatingPath".
            builder.AddAttribute(226, "title", IsCurrentPathSelectable ? "" : SelectionInvalidReason != null ? Text(SelectionInvalidReason) : "Cannot select this location");
            builder.AddAttribute(227, "class", IsCurrentPathSelectable ? "" : "tooltip-wrapper");
            builder.AddAttribute(228, CssScope);
            builder.OpenElement(229, "button");
            builder.AddAttribute(230, "class", "btn btn-primary btn-sm");
            builder.AddAttribute(231, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmSelection));
            // Disabled while confirming, and whenever IsCurrentPathSelectable is false, which
            // includes every pending async validation.
            builder.AddAttribute(232, "disabled", isConfirmActionInProgress || !IsCurrentPathSelectable);
            builder.AddAttribute(233, "title", IsCurrentPathSelectable ? Text("Confirm") : "");
            builder.AddAttribute(234, CssScope);
            if (isConfirmActionInProgress)
            {
                builder.AddMarkupContent(235, "<i class=\"fas fa-spinner fa-spin\" b-6qke0xiwaw></i>");
            }
            else
            {
                builder.AddMarkupContent(236, "<i class=\"fas fa-check\" b-6qke0xiwaw></i>");
            }
            builder.AddContent(237, Text("Confirm"));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private string GetOverlayStyle()
    {
        // Example: ZIndex 1050 gives "z-index:1050;". A null ZIndex gives an empty style.
        return ZIndex.HasValue ? $"z-index:{ZIndex.Value};" : string.Empty;
    }

    // Add property to check if current path can have folders created
    private bool CanCreateFolder => !IsLocalFolder;

    // Validation result — populated by async callback if provided, otherwise synchronous.
    private (bool canSelect, string? reason) asyncValidationResult = (true, null);

    /// <summary>
    /// With an async validator, returns the cached result. Otherwise it calls CanSelect on
    /// currentPath each time it is evaluated, which can be several times per render. With neither
    /// validator, every path is allowed.
    /// </summary>
    private (bool canSelect, string? reason) SelectionValidation =>
        CanSelectAsync != null ? asyncValidationResult
        : (CanSelect?.Invoke(currentPath) ?? (true, null));

    /// <summary>
    /// The optimistic (true, null) stored while a validation is pending is still blocked here
    /// through isValidatingPath.
    /// </summary>
    private bool IsCurrentPathSelectable => SelectionValidation.canSelect && !isValidatingPath;

    /// <summary>
    /// While a check is pending, the reason shown is the key "ValidatingPath" rather than the stale
    /// cached reason.
    /// </summary>
    private string? SelectionInvalidReason => isValidatingPath ? "ValidatingPath" : SelectionValidation.reason;

    /// <summary>
    /// Case-insensitive substring match on Name, without trimming the filter. For example, "doc"
    /// matches "Documents" and "MyDocs". A blank or whitespace-only filter returns the full list.
    /// </summary>
    private IEnumerable<CloudDriveFile> GetFilteredFolders()
    {
        if (string.IsNullOrWhiteSpace(folderFilter))
        {
            return folders;
        }

        return folders.Where(f => f.Name.Contains(folderFilter, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Evaluated on every access. A null CanSelectForMove means Move is always allowed.
    /// </summary>
    private (bool canSelect, string? reason) MoveValidation => CanSelectForMove?.Invoke(currentPath) ?? (true, null);

    private bool IsCurrentPathSelectableForMove => MoveValidation.canSelect;

    private string? MoveInvalidReason => MoveValidation.reason;

    /// <summary>
    /// Evaluated on every access. A null CanSelectForCopy means Copy is always allowed.
    /// </summary>
    private (bool canSelect, string? reason) CopyValidation => CanSelectForCopy?.Invoke(currentPath) ?? (true, null);

    private bool IsCurrentPathSelectableForCopy => CopyValidation.canSelect;

    private string? CopyInvalidReason => CopyValidation.reason;

    /// <summary>
    /// Runs on every parameter update. While visible and not loading, it reloads the last saved
    /// path from localStorage and then either starts a new session, reloads an empty list, or only
    /// revalidates the current path.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // A hidden-to-visible transition starts a new session, so InitialPath will be applied
        // again.
        if (IsVisible && !_wasVisible)
        {
            _initialPathAppliedForSession = false;
        }

        // Skipped while a load is running, so parent re-renders during loading do not start
        // duplicate loads.
        if (IsVisible && !isLoading)
        {
            // Load last saved path first
            await LoadLastSavedPath();

            if (!_initialPathAppliedForSession)
            {
                if (!string.IsNullOrEmpty(InitialPath))
                {
                    currentPath = InitialPath;
                }
                // Clearing the list forces a fresh listing for the newly applied path.
                folders.Clear(); // Clear existing folders to force reload
                await LoadFolders();
                _initialPathAppliedForSession = true;
            }
            else if (folders.Count == 0)
            {
                // Covers a session whose earlier load came back empty or failed. Each parameter
                // update retries the listing.
                await LoadFolders();
            }
            else
            {
                // Re-run validation for the current path to update button state
                await ValidateCurrentPathAsync();
            }
        }
        // Recorded after handling. When the modal is hidden this becomes false, so the next show
        // counts as a new session.
        _wasVisible = IsVisible;
    }

    /// <summary>
    /// Lists subfolders of currentPath. The path and a sequence number are captured first, results
    /// go into a local buffer, and they are committed only if no newer load started and the path is
    /// unchanged.
    /// </summary>
    private async Task LoadFolders()
    {
        var requestedPath = currentPath;
        // Incrementing before the first await makes every later call supersede this one.
        var mySeq = ++_loadSeq;
        isLoading = true;
        errorMessage = "";
        folders.Clear();
        // Renders the spinner and the cleared list before the listing call is awaited.
        StateHasChanged();

        try
        {
            // Buffer the directory listing so a fast navigation (B away while A is
            // still streaming) can't interleave A's results into the list the user
            // is now looking at. Commit only if this is still the latest request.
            var buffer = new List<CloudDriveFile>();
            if (IsLocalFolder)
            {
                // For local, use local GetSubFilesAsync with SubFoldersOnly=true
                await foreach (var result in CloudDriveService.GetLocalSubFilesAsync(requestedPath, true, false, IncludeAvailableDrive))
                {
                    // Local results are full path strings. The display name is the last segment
                    // after trimming a trailing "/", so "/mnt/data/photos/" becomes "photos".
                    foreach (var subFile in result.SubFiles)
                    {
                        // subFile is a full path string
                        buffer.Add(new CloudDriveFile
                        {
                            Name = System.IO.Path.GetFileName(subFile.TrimEnd('/')) ?? subFile,
                            FullPathName = subFile,
                            FileType = CloudDriveFile.Types.FileType.Directory,
                            IsDirectory = true,
                            IsLocal = true
                        });
                    }
                }
            }
            else
            {
                // For cloud, list the path and keep only directories
                var subFiles = await CloudDriveService.GetSubFilesAsync(requestedPath, false, false);
                // The cloud listing returns files as well as folders, and only directories are
                // kept.
                buffer.AddRange(subFiles.Where(f => f.IsDirectory));
            }

            // Example: the user opens A (sequence 1) and then B (sequence 2). When A finishes, 1 ≠
            // 2, so A's buffer is dropped and B's list stays in place.
            if (mySeq != _loadSeq || !string.Equals(currentPath, requestedPath, StringComparison.Ordinal))
            {
                return;
            }

            // Sorting happens only at commit time, with the default string comparer on Name.
            folders = buffer.OrderBy(f => f.Name).ToList();
            UpdatePathParts();
            // Validation runs after the list is committed, so button state matches the path now on
            // screen. ValidateCurrentPathAsync handles its own errors.
            await ValidateCurrentPathAsync();
        }
        catch (Exception ex)
        {
            // Check if this is a drive pre-selection error for unmounted local drives
            bool isDriveNotFound = false;
            // A failure is treated as an empty drive only if all three mode flags hold, the
            // message contains "NotFound", and the path's second character is ':'. For example,
            // "X:" or "X:\data" on an unmounted drive shows an empty list with no error.
            if (HasDriveLetters && IsLocalFolder && IncludeAvailableDrive)
            {
                // For local folders with drive letters, check if the error is "drive not found"
                // This typically happens when the drive is pre-selected but not yet mounted
                if (ex.Message.Contains("NotFound", StringComparison.OrdinalIgnoreCase) ||
                    ex.Message.Contains("StatusCode='NotFound'", StringComparison.OrdinalIgnoreCase))
                {
                    // Check if the current path looks like a drive letter (e.g., "X:", "C:")
                    if (!string.IsNullOrEmpty(requestedPath) && requestedPath.Length >= 2 && requestedPath[1] == ':')
                    {
                        isDriveNotFound = true;
                        // Drive doesn't exist - set empty folders and don't show error
                        folders.Clear();
                    }
                }
            }

            if (!isDriveNotFound)
            {
                // Any other failure shows the raw exception message under the list and writes
                // details to the console.
                errorMessage = ex.Message;
                Console.WriteLine($"[ERROR] Failed to load folders: {ex.Message}");
                Console.WriteLine($"[ERROR] Current path: {currentPath}");
                Console.WriteLine($"[ERROR] IsLocalFolder: {IsLocalFolder}");
            }

            // Ensure folders is initialized
            if (folders == null)
            {
                folders = new List<CloudDriveFile>();
            }
        }
        finally
        {
            // A newer navigation has taken over — don't stomp its loading state.
            if (mySeq == _loadSeq)
            {
                // Only the latest load clears the spinner. An older load finishing late leaves the
                // loading state to the newer one.
                isLoading = false;
                StateHasChanged();
            }
        }
    }

    /// <summary>
    /// Example: "/a/b/" gives ["a", "b"] and "/" gives an empty list. Backslash paths are not
    /// split, so "C:\x" stays as a single part.
    /// </summary>
    private void UpdatePathParts()
    {
        if (currentPath == "/")
        {
            pathParts.Clear();
        }
        else
        {
            pathParts = currentPath.Trim('/').Split('/').ToList();
        }
    }

    /// <summary>
    /// Clears the filter and sets currentPath before loading, because LoadFolders captures
    /// currentPath and compares it again before committing. Any pending folder creation is also
    /// cancelled.
    /// </summary>
    private async Task NavigateToPath(string path)
    {
        folderFilter = string.Empty;
        currentPath = path;
        CancelCreateFolder();
        await LoadFolders();
    }

    private async Task NavigateToFolder(CloudDriveFile folder)
    {
        // Cloud entries come from the service, and local entries carry the full path string built
        // in LoadFolders.
        await NavigateToPath(folder.FullPathName);
    }

    private string GetFolderDisplayName(CloudDriveFile folder)
    {
        return folder.Name;
    }

    /// <summary>
    /// Local folders always use the plain folder icon. Cloud folders flagged as cloud root or cloud
    /// directory use the cloud icon.
    /// </summary>
    private string GetFolderIcon(CloudDriveFile folder)
    {
        if (folder.IsLocal)
            return "fa-folder";

        // Cloud folders
        if (folder.IsCloudRoot || folder.IsCloudDirectory)
            return "fa-cloud";

        return "fa-folder";
    }

    private async Task StartCreateFolder()
    {
        // Also guards against calls made while in local mode, where the button is not rendered.
        if (!CanCreateFolder) return; // Prevent creating folders at inappropriate levels

        isCreatingNewFolder = true;
        newFolderName = "";
        StateHasChanged();

        // Focus on the input field after allowing time for DOM to update
        await Task.Delay(50);
        // The input exists only after the render requested above, so the short delay lets that
        // render finish before focusing the captured element reference.
        await newFolderInput.FocusAsync();
    }

    /// <summary>
    /// Also clears isCreatingFolder. Navigation and ResetState call this too, so moving away always
    /// closes the row.
    /// </summary>
    private void CancelCreateFolder()
    {
        isCreatingNewFolder = false;
        isCreatingFolder = false;
        newFolderName = "";
        StateHasChanged();
    }

    private async Task ConfirmCreateFolder()
    {
        // Blocks blank names and a second submit while a request is running, for example Enter
        // pressed together with a click.
        if (string.IsNullOrWhiteSpace(newFolderName) || isCreatingFolder) return;

        isCreatingFolder = true;
        errorMessage = "";
        StateHasChanged();

        try
        {
            // The name is trimmed before sending. The folder is created under currentPath.
            var result = await CloudDriveService.CreateFolderAsync(currentPath, newFolderName.Trim());

            // Only an explicit Success of true counts as success. A null result or null Result is
            // handled as a failure.
            if (result?.Result?.Success == true)
            {
                // Read before CancelCreateFolder, which empties newFolderName.
                var createdName = newFolderName.Trim();
                var createdFullPath = result.FolderCreated?.FullPathName;

                // Reset state (also resets the input).
                CancelCreateFolder();

                // Enter the new folder. Use the server's canonical path when it echoed
                // one back (it may have been truncated or re-rooted), otherwise build
                // it. Navigating re-lists so the folder shows up and becomes selectable.
                var target = !string.IsNullOrWhiteSpace(createdFullPath)
                    ? createdFullPath
                    : BuildChildPath(currentPath, createdName);

                // Example: currentPath "/docs", name "new", and no path returned by the server
                // gives "/docs/new". If no target can be built, the current folder is simply
                // reloaded.
                if (!string.IsNullOrWhiteSpace(target))
                {
                    await NavigateToPath(target);
                }
                else
                {
                    await LoadFolders();
                }
            }
            else
            {
                // Folder creation may have failed on server
                var errorMsg = result?.Result?.ErrorMessage;
                // Prefers the server's error text and falls back to a localized message. The input
                // row stays open so the user can fix the name.
                errorMessage = !string.IsNullOrEmpty(errorMsg) ? errorMsg : Localizer["FailedToCreateFolder"];
            }
        }
        catch (Exception ex)
        {
            // After an exception the message is shown and the input row is closed.
            errorMessage = ex.Message;
            Console.WriteLine($"[ERROR] Failed to create folder: {ex.Message}");
            Console.WriteLine($"[ERROR] Stack trace: {ex.StackTrace}");
            CancelCreateFolder();
        }
        finally
        {
            // Runs after the navigation on success as well, so the spinner is cleared in every
            // outcome.
            isCreatingFolder = false;
            StateHasChanged();
        }
    }

    private void OnNewFolderNameInput(ChangeEventArgs e)
    {
        // A null value becomes an empty string, which keeps the confirm button disabled.
        newFolderName = e.Value?.ToString() ?? "";
        StateHasChanged();
    }

    private void OnFolderFilterChanged(ChangeEventArgs e)
    {
        folderFilter = e.Value?.ToString() ?? string.Empty;
        StateHasChanged();
    }

    private void ClearFolderFilter()
    {
        // Re-renders only when there was something to clear.
        if (!string.IsNullOrEmpty(folderFilter))
        {
            folderFilter = string.Empty;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Keys other than Enter and Escape are ignored.
    /// </summary>
    private async Task HandleNewFolderKeyPress(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
        {
            await ConfirmCreateFolder();
        }
        else if (e.Key == "Escape")
        {
            CancelCreateFolder();
        }
    }

    // Dual button actions (move/copy)
    private async Task HandleMoveAction()
    {
        // Move and Copy share one guard, so only one of them can run at a time.
        if (isMoveActionInProgress || isCopyActionInProgress) return;

        isMoveActionInProgress = true;
        StateHasChanged();

        try
        {
            var selectedPath = currentPath ?? "/";

            // Save path if "save last selected" checkbox is checked
            if (saveLastSelected)
            {
                // The path is saved before the parent's callback runs, so it is remembered even if
                // the callback throws.
                await SaveLastSelectedPath(selectedPath);
            }

            // The parent is notified first and the modal closes afterwards, so the parent sees the
            // path before ResetState restores InitialPath.
            await OnActionSelected.InvokeAsync((selectedPath, "Move"));
            await CloseModal();
        }
        finally
        {
            // ResetState has already cleared this flag after a successful close. This line also
            // covers a callback that throws.
            isMoveActionInProgress = false;
            StateHasChanged();
        }
    }

    private async Task HandleCopyAction()
    {
        // Same exclusive guard as HandleMoveAction.
        if (isMoveActionInProgress || isCopyActionInProgress) return;

        isCopyActionInProgress = true;
        StateHasChanged();

        try
        {
            var selectedPath = currentPath ?? "/";

            // Save path if "save last selected" checkbox is checked
            if (saveLastSelected)
            {
                await SaveLastSelectedPath(selectedPath);
            }

            // The action tag is the literal "Copy".
            await OnActionSelected.InvokeAsync((selectedPath, "Copy"));
            await CloseModal();
        }
        finally
        {
            isCopyActionInProgress = false;
            StateHasChanged();
        }
    }

    private async Task ConfirmSelection()
    {
        // Prevents double confirmation while the callback is still running.
        if (isConfirmActionInProgress) return;

        isConfirmActionInProgress = true;
        StateHasChanged();

        try
        {
            // Return the current path (which is a folder path)
            var selectedPath = currentPath ?? "/";

            // Save path if "save last selected" checkbox is checked
            if (saveLastSelected)
            {
                await SaveLastSelectedPath(selectedPath);
            }

            // Single-button mode reports through OnFolderSelected instead of OnActionSelected.
            await OnFolderSelected.InvokeAsync(selectedPath);
            await CloseModal();
        }
        finally
        {
            isConfirmActionInProgress = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Does not hide the modal itself. Visibility stays driven by the parent's IsVisible.
    /// ResetState runs before OnClosed so the component is clean when the parent reacts.
    /// </summary>
    private async Task CloseModal()
    {
        ResetState();
        await OnClosed.InvokeAsync();
        StateHasChanged();
    }

    // Reset component state when closing
    private void ResetState()
    {
        // A null InitialPath falls back to "/".
        currentPath = InitialPath ?? "/";
        folders?.Clear();
        errorMessage = "";
        pathParts?.Clear();
        isLoading = false;
        isMoveActionInProgress = false;
        isCopyActionInProgress = false;
        isConfirmActionInProgress = false;
        folderFilter = string.Empty;
        _initialPathAppliedForSession = false;
        // Together with the line above, this makes the next visible parameter set start a new
        // session.
        _wasVisible = false;
        CancelCreateFolder();
    }

    // Helper method to check if we're at root
    private bool IsAtRoot()
    {
        // Treats empty, "/" and "\" as root. Drive roots such as "C:" are not counted as root, so
        // they still show "..".
        return string.IsNullOrEmpty(currentPath) || currentPath == "/" || currentPath == "\\";
    }

    // Navigate to parent folder
    private async Task NavigateToParent()
    {
        if (IsAtRoot()) return;

        var parentPath = GetParentPath(currentPath);
        await NavigateToPath(parentPath);
    }

    // Get parent folder path
    private string GetParentPath(string path)
    {
        if (string.IsNullOrEmpty(path) || path == "/")
            return "/";

        if (path == "\\")
            return "\\";

        // Remove trailing separators
        path = path.TrimEnd('/', '\\');

        // Find last separator
        int lastSep = Math.Max(path.LastIndexOf('/'), path.LastIndexOf('\\'));

        // Examples: "/a/b/" gives "/a". "/a" has its separator at index 0, so it gives "/".
        // "C:\x\y" gives "C:\x". "C:\x" gives "C:". "\x" gives "\". "C:" has no separator and
        // gives "/".
        if (lastSep <= 0)
        {
            // At drive root
            if (path.Contains('\\'))
                return "\\";
            return "/";
        }

        return path.Substring(0, lastSep);
    }

    // Open the modal externally
    public void Open()
    {
        // Reset to initial path when opening
        currentPath = InitialPath;
        // Assigns InitialPath directly, without the empty check used in OnParametersSetAsync, and
        // does not change the session flag.
        folders.Clear();
        errorMessage = "";

        // Start loading
        if (!isLoading)
        {
            // Started without awaiting. LoadFolders catches listing errors itself and reports them
            // through errorMessage.
            _ = LoadFolders();
        }
    }

    // Load last saved path from localStorage
    private async Task LoadLastSavedPath()
    {
        try
        {
            // The key follows the current mode, so switching IsLocalFolder reads a different saved
            // path.
            var storageKey = IsLocalFolder ? LOCAL_STORAGE_KEY_LOCAL : LOCAL_STORAGE_KEY_CLOUD;
            // localStorage.getItem returns null for a missing key, which becomes an empty string
            // and hides the go-to-last button.
            var savedPath = await JSRuntime.InvokeAsync<string>("localStorage.getItem", storageKey);
            lastSavedPath = savedPath ?? "";
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] Failed to load last saved path: {ex.Message}");
            // Any interop failure is logged and treated as having no saved path.
            lastSavedPath = "";
        }
    }

    // Save last selected path to localStorage
    private async Task SaveLastSelectedPath(string path)
    {
        try
        {
            var storageKey = IsLocalFolder ? LOCAL_STORAGE_KEY_LOCAL : LOCAL_STORAGE_KEY_CLOUD;
            // lastSavedPath changes only after setItem succeeds, so the button never points at a
            // path that was not stored.
            await JSRuntime.InvokeVoidAsync("localStorage.setItem", storageKey, path);
            lastSavedPath = path;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] Failed to save last selected path: {ex.Message}");
        }
    }

    // Navigate to last saved path
    private async Task GoToLastSavedPath()
    {
        if (!string.IsNullOrEmpty(lastSavedPath))
        {
            try
            {
                // Listing errors are already handled inside LoadFolders. This catch covers other
                // failures and shows an English message.
                await NavigateToPath(lastSavedPath);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Failed to navigate to last saved path: {ex.Message}");
                errorMessage = $"Failed to navigate to saved path: {ex.Message}";
                StateHasChanged();
            }
        }
    }

    private async Task ValidateCurrentPathAsync()
    {
        // Without an async validator nothing is cached, and SelectionValidation calls CanSelect
        // during rendering.
        if (CanSelectAsync == null) return;

        isValidatingPath = true;
        // The optimistic result keeps the tooltip text neutral. isValidatingPath still disables
        // selection until the check finishes.
        asyncValidationResult = (true, null); // optimistic: treat as selectable while validating
        // Numbers this check so that an older check finishing after a newer one cannot overwrite
        // its result.
        var mySeq = ++_validateSeq;
        var requestedPath = currentPath;
        StateHasChanged();
        try
        {
            // Results are tied to a sequence, so only the latest check may commit its result or
            // clear the validating flag.
            var result = await CanSelectAsync(requestedPath);
            // A superseded check's result is discarded.
            if (mySeq == _validateSeq)
            {
                asyncValidationResult = result;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] Failed to validate path: {ex.Message}");
            if (mySeq == _validateSeq)
            {
                // A validator that throws makes the path unselectable, with the reason key
                // "PathValidationError".
                asyncValidationResult = (false, "PathValidationError");
            }
        }
        finally
        {
            if (mySeq == _validateSeq)
            {
                // Only the latest check clears the pending flag. Clearing it from an older check
                // would enable the button too early.
                isValidatingPath = false;
                StateHasChanged();
            }
        }
    }

    /// <summary>
    /// Combines a parent directory path with a child name, choosing the separator
    /// that matches the parent (handles POSIX, Windows, and drive-root like "C:\").
    /// </summary>
    private static string? BuildChildPath(string? parentPath, string childName)
    {
        // A blank child name gives null. ConfirmCreateFolder then reloads the current folder
        // instead of navigating.
        if (string.IsNullOrWhiteSpace(childName))
            return null;

        // Example: parent "/" and child "new" give "/new". An empty parent also counts as "/".
        if (string.IsNullOrEmpty(parentPath) || parentPath == "/")
            return "/" + childName;

        // Bare backslash root (drive root form). Don't guess as Windows — a UNC
        // or POSIX root can also be just "\".
        if (parentPath == "\\")
            return "\\" + childName;

        // Drive-root like "C:\" or "D:" — has a colon, no forward slashes.
        if (parentPath.Length >= 2 && parentPath[1] == ':' && !parentPath.Contains('/'))
        {
            // Examples: "C:" and "new" give "C:\new", and "C:\" and "new" also give "C:\new".
            var rootWithSep = parentPath.EndsWith("\\", StringComparison.Ordinal) ? parentPath : parentPath + "\\";
            return rootWithSep + childName;
        }

        // Common case: pick a separator from the parent, then trim any trailing
        // separators (NOT both — trimming both leaves "" for a UNC root like
        // "\\srv\" and we'd return a lying drive root).
        var sep = (parentPath.Contains('\\') && !parentPath.Contains('/')) ? '\\' : '/';
        // Examples: "/docs/" gives "/docs/x". "a\b\" uses '\' and gives "a\b\x". A parent with any
        // '/' uses '/'.
        var trimmed = parentPath.TrimEnd(sep);

        // Trimming exhausted the path (e.g. a UNC root "\\srv\") — fall back to a
        // single backslash-rooted child rather than producing a bogus drive root.
        if (trimmed.Length == 0 && sep == '\\')
            return "\\" + childName;

        // Joins the trimmed parent, the chosen separator and the child name.
        return $"{trimmed}{sep}{childName}";
    }
}
