/*
 * Renders a modal dialog, built by hand with RenderTreeBuilder, where the user enters download
 * URLs as text or loads them from text files and submits them to CloudDriveService as offline
 * downloads into CurrentFolder. The render method reads the private fields (URL text, option
 * checkboxes, busy, drag and message state, quota), and the event handlers change those fields and
 * re-render. Typed URLs go through AddOfflineDownloads as one batch. Each picked or dropped file
 * goes through OnFilesSelected, optionally into a new folder named after the file. When the folder
 * supports offline download management, LoadOfflineQuotaAsync fetches remaining and total quota
 * once until the form is cleared, and again after each successful batch in continuous mode.
 * Successful batches raise OnDownloadsAdded and closing raises OnClosed for the parent.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using CloudDriveModern.Services;
using CloudDriveModern.Resources;
using CloudDriveSrv.Protos;

namespace CloudDriveModern.Shared;

public class OfflineDownloadModal : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// When false, BuildRenderTree emits nothing at all; outside continuous mode, CloseModal also
    /// sets it to false on the component itself.
    /// </summary>
    [Parameter] public bool IsVisible { get; set; } = false;
    /// <summary>
    /// Required; its FullPath is the target for every download and new folder, and
    /// SupportOfflineDownloadManagement decides whether quota is loaded and shown.
    /// </summary>
    [Parameter] public required FileItem CurrentFolder { get; set; }
    /// <summary>
    /// Raised by CloseModal on every close, including continuous mode where the dialog and its text
    /// are kept.
    /// </summary>
    [Parameter] public EventCallback OnClosed { get; set; }
    /// <summary>
    /// Raised once per successful batch, before the dialog either closes or resets for the next
    /// batch.
    /// </summary>
    [Parameter] public EventCallback OnDownloadsAdded { get; set; }

    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
    [Inject] private IStringLocalizer<SharedResources> Localizer { get; set; } = null!;
    [Inject] private CloudDriveService CloudDriveService { get; set; } = null!;

    // Scope attribute used by the component's isolated stylesheet
    private const string CssScope = "b-fh893fzr5z";

    // Form fields
    private string urlsText = "";
    /// <summary>
    /// When true, a successful batch keeps the dialog open and clears only the URLs, and CloseModal
    /// leaves IsVisible and the form as they are.
    /// </summary>
    private bool continuousAdding = false;
    /// <summary>
    /// Used only on the file path: each non-empty file gets a subfolder named after it.
    /// </summary>
    private bool createFolderForEachFile = false;
    /// <summary>
    /// Mapped to the autoCheck argument of AddOfflineFilesAsync: 10 when checked, 0 when not, on
    /// both the textarea and file paths.
    /// </summary>
    private bool autoCheckFolder = true;
    private string errorMessage = "";
    private string successMessage = "";
    /// <summary>
    /// True while a batch is being submitted; it disables Cancel and the add button and swaps the
    /// add icon for a spinner.
    /// </summary>
    private bool isAdding = false;
    private bool isDragOver = false;
    /// <summary>
    /// Counts dragenter minus dragleave events on the container, because moving over child elements
    /// fires extra pairs; the highlight ends only when it returns to zero.
    /// </summary>
    private int dragEnterCount = 0;

    // Quota information - get it directly when modal appears
    private bool isLoadingQuota = false;
    /// <summary>
    /// Makes OnParametersSetAsync fetch quota only once; ClearForm resets it, and forced refreshes
    /// leave it unchanged.
    /// </summary>
    private bool hasLoadedQuota = false;
    private string quotaErrorMessage = "";
    /// <summary>
    /// Quota holds the remaining amount and Total the overall amount, as set in
    /// LoadOfflineQuotaAsync; null hides the quota figures.
    /// </summary>
    private OfflineStatus? offlineQuota = null;

    // Reference to the textarea for focus management
    private ElementReference urlsTextarea;
    // Reference to the URL input container for drag events
    private ElementReference urlInputContainer;

    /// <summary>
    /// Sequence numbers are fixed per source position so the renderer can diff frames; conditional
    /// blocks have numbers of their own, so new elements need fresh, unused numbers kept in
    /// ascending order.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Returning nothing discards the whole element tree, so the textarea and its captured
        // reference are recreated each time the modal reappears.
        if (!IsVisible)
            return;

        // Overlay
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-overlay");
        // Clicks on the backdrop go to OnOverlayClick, which closes only while no URLs are
        // entered.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOverlayClick));
        builder.AddAttribute(3, CssScope);

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "offline-download-modal");
        // Stopping propagation keeps clicks inside the dialog from reaching the overlay's handler
        // and closing it.
        builder.AddEventStopPropagationAttribute(6, "onclick", true);
        builder.AddAttribute(7, CssScope);

        // Header
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "modal-header");
        builder.AddAttribute(10, CssScope);
        builder.OpenElement(11, "h3");
        builder.AddAttribute(12, CssScope);
        builder.AddMarkupContent(13, "<i class=\"fas fa-download\" b-fh893fzr5z></i>\n");
        builder.AddContent(14, Localizer["AddOfflineDownloads"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n");
        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "class", "modal-close-btn");
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
        builder.AddAttribute(19, CssScope);
        builder.AddMarkupContent(20, "<i class=\"fas fa-times\" b-fh893fzr5z></i>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(21, "\n");

        // Content
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "modal-content");
        builder.AddAttribute(24, CssScope);

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "form-group");
        builder.AddAttribute(27, CssScope);
        builder.OpenElement(28, "label");
        builder.AddAttribute(29, "for", "urlsInput");
        builder.AddAttribute(30, CssScope);
        builder.AddContent(31, Localizer["DownloadUrls"].Value);
        builder.AddContent(32, ":");
        builder.CloseElement();
        builder.AddMarkupContent(33, "\n");

        // URL input with drag and drop support
        builder.OpenElement(34, "div");
        // The drag-over class is added while isDragOver is true to highlight the drop area.
        builder.AddAttribute(35, "class", "url-input-container " + (isDragOver ? "drag-over" : ""));
        builder.AddAttribute(36, "ondragenter", EventCallback.Factory.Create<DragEventArgs>(this, OnContainerDragEnter));
        // Preventing the default on dragover is what lets the browser accept a drop on this
        // container.
        builder.AddEventPreventDefaultAttribute(37, "ondragover", true);
        builder.AddAttribute(38, "ondragleave", EventCallback.Factory.Create<DragEventArgs>(this, OnContainerDragLeave));
        builder.AddAttribute(39, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, OnContainerDrop));
        builder.AddAttribute(40, CssScope);
        builder.AddElementReferenceCapture(41, reference => urlInputContainer = reference);

        builder.OpenElement(42, "textarea");
        builder.AddAttribute(43, "id", "urlsInput");
        builder.AddAttribute(44, "class", "form-control url-textarea");
        // oninput updates urlsText on each keystroke and clears messages, so the add button's
        // disabled state follows the text as it is typed; the onchange binder below writes the
        // same field again when the textarea loses focus.
        builder.AddAttribute(45, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnUrlsInput));
        // OnPaste runs alongside the input event that carries the pasted text and then appends a
        // newline separator.
        builder.AddAttribute(46, "onpaste", EventCallback.Factory.Create<ClipboardEventArgs>(this, OnPaste));
        builder.AddAttribute(47, "placeholder", Localizer["EnterDownloadUrls"].Value);
        builder.AddAttribute(48, "rows", "8");
        builder.AddAttribute(49, "value", BindConverter.FormatValue(urlsText));
        builder.AddAttribute(50, "onchange", EventCallback.Factory.CreateBinder(this, value => urlsText = value, urlsText));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(51, CssScope);
        builder.AddElementReferenceCapture(52, reference => urlsTextarea = reference);
        builder.CloseElement();
        builder.AddMarkupContent(53, "\n");

        // Invisible file input that receives dropped files
        builder.OpenComponent<InputFile>(54);
        builder.AddAttribute(55, "multiple", true);
        builder.AddAttribute(56, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnFilesSelected));
        // The accept list filters only what the browser's file picker offers; OnFilesSelected
        // reads every file as plain text.
        builder.AddAttribute(57, "accept", ".txt,.url,.list");
        builder.AddAttribute(58, "class", "file-upload-overlay " + (isDragOver ? "drag-active" : ""));
        // The input covers the container but stays transparent and takes pointer events only while
        // dragging, so a drop lands on it and raises OnFilesSelected, while ordinary clicks reach
        // the textarea underneath.
        builder.AddAttribute(59, "style", "position: absolute; top: 0; left: 0; width: 100%; height: 100%; opacity: 0; z-index: 2; "
            + (isDragOver ? "pointer-events: auto;" : "pointer-events: none;"));
        builder.AddEventPreventDefaultAttribute(60, "onclick", true);
        builder.CloseComponent();

        if (isDragOver)
        {
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "drag-drop-overlay");
            // pointer-events none lets the drop pass through this message to the file input
            // beneath it, which sits at z-index 2.
            builder.AddAttribute(63, "style", "pointer-events: none; z-index: 3;");
            builder.AddAttribute(64, CssScope);
            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "drag-drop-message");
            builder.AddAttribute(67, CssScope);
            builder.AddMarkupContent(68, "<i class=\"fas fa-file-upload fa-2x mb-2\" b-fh893fzr5z></i>\n");
            builder.OpenElement(69, "h5");
            builder.AddAttribute(70, CssScope);
            builder.AddContent(71, Localizer["DropTextFilesHere"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(72, "\n");
            builder.AddMarkupContent(73, "<p class=\"text-muted\" b-fh893fzr5z>Release to upload text files with URLs</p>");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(74, "\n");

        // File upload button
        builder.OpenElement(75, "div");
        builder.AddAttribute(76, "class", "file-upload-section");
        builder.AddAttribute(77, CssScope);
        // A second, hidden InputFile, opened by the label below through its id; both inputs feed
        // OnFilesSelected.
        builder.OpenComponent<InputFile>(78);
        builder.AddAttribute(79, "multiple", true);
        builder.AddAttribute(80, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnFilesSelected));
        builder.AddAttribute(81, "accept", ".txt,.url,.list");
        builder.AddAttribute(82, "style", "display: none;");
        builder.AddAttribute(83, "id", "hiddenFileInput");
        builder.CloseComponent();
        builder.AddMarkupContent(84, "\n");
        builder.OpenElement(85, "label");
        builder.AddAttribute(86, "for", "hiddenFileInput");
        builder.AddAttribute(87, "class", "btn btn-outline-secondary btn-sm");
        builder.AddAttribute(88, "style", "cursor: pointer; margin: 0;");
        builder.AddAttribute(89, CssScope);
        builder.AddMarkupContent(90, "<i class=\"fas fa-file-upload me-1\" b-fh893fzr5z></i>");
        builder.AddContent(91, Localizer["UploadTextFile"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(92, "\n");
        builder.OpenElement(93, "small");
        builder.AddAttribute(94, "class", "text-muted");
        builder.AddAttribute(95, CssScope);
        builder.AddContent(96, Localizer["UploadTextFileHelp"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(97, "\n");

        // Options
        builder.OpenElement(98, "div");
        builder.AddAttribute(99, "class", "options-section");
        builder.AddAttribute(100, CssScope);

        builder.OpenElement(101, "div");
        builder.AddAttribute(102, "class", "form-check");
        builder.AddAttribute(103, CssScope);
        builder.OpenElement(104, "input");
        builder.AddAttribute(105, "class", "form-check-input");
        builder.AddAttribute(106, "type", "checkbox");
        builder.AddAttribute(107, "id", "continuousAddingCheck");
        builder.AddAttribute(108, "checked", BindConverter.FormatValue(continuousAdding));
        // Each checkbox uses a binder on onchange, so its field changes at once and takes effect
        // for the next batch.
        builder.AddAttribute(109, "onchange", EventCallback.Factory.CreateBinder(this, value => continuousAdding = value, continuousAdding));
        builder.SetUpdatesAttributeName("checked");
        builder.AddAttribute(110, CssScope);
        builder.CloseElement();
        builder.AddMarkupContent(111, "\n");
        builder.OpenElement(112, "label");
        builder.AddAttribute(113, "class", "form-check-label");
        builder.AddAttribute(114, "for", "continuousAddingCheck");
        builder.AddAttribute(115, CssScope);
        builder.AddContent(116, Localizer["ContinuousAdding"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(117, "\n");
        builder.OpenElement(118, "small");
        builder.AddAttribute(119, "class", "text-muted d-block");
        builder.AddAttribute(120, CssScope);
        builder.AddContent(121, Localizer["ContinuousAddingHelp"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(122, "\n");

        builder.OpenElement(123, "div");
        builder.AddAttribute(124, "class", "form-check");
        builder.AddAttribute(125, CssScope);
        builder.OpenElement(126, "input");
        builder.AddAttribute(127, "class", "form-check-input");
        builder.AddAttribute(128, "type", "checkbox");
        builder.AddAttribute(129, "id", "createFolderCheck");
        builder.AddAttribute(130, "checked", BindConverter.FormatValue(createFolderForEachFile));
        builder.AddAttribute(131, "onchange", EventCallback.Factory.CreateBinder(this, value => createFolderForEachFile = value, createFolderForEachFile));
        builder.SetUpdatesAttributeName("checked");
        builder.AddAttribute(132, CssScope);
        builder.CloseElement();
        builder.AddMarkupContent(133, "\n");
        builder.OpenElement(134, "label");
        builder.AddAttribute(135, "class", "form-check-label");
        builder.AddAttribute(136, "for", "createFolderCheck");
        builder.AddAttribute(137, CssScope);
        builder.AddContent(138, Localizer["CreateFolderForEachFile"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(139, "\n");
        builder.OpenElement(140, "small");
        builder.AddAttribute(141, "class", "text-muted d-block");
        builder.AddAttribute(142, CssScope);
        builder.AddContent(143, Localizer["CreateFolderForEachFileHelp"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(144, "\n");

        builder.OpenElement(145, "div");
        builder.AddAttribute(146, "class", "form-check");
        builder.AddAttribute(147, CssScope);
        builder.OpenElement(148, "input");
        builder.AddAttribute(149, "class", "form-check-input");
        builder.AddAttribute(150, "type", "checkbox");
        builder.AddAttribute(151, "id", "autoCheckFolderCheck");
        builder.AddAttribute(152, "checked", BindConverter.FormatValue(autoCheckFolder));
        builder.AddAttribute(153, "onchange", EventCallback.Factory.CreateBinder(this, value => autoCheckFolder = value, autoCheckFolder));
        builder.SetUpdatesAttributeName("checked");
        builder.AddAttribute(154, CssScope);
        builder.CloseElement();
        builder.AddMarkupContent(155, "\n");
        builder.OpenElement(156, "label");
        builder.AddAttribute(157, "class", "form-check-label");
        builder.AddAttribute(158, "for", "autoCheckFolderCheck");
        builder.AddAttribute(159, CssScope);
        builder.AddContent(160, Localizer["AutoCheckFolder"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(161, "\n");
        builder.OpenElement(162, "small");
        builder.AddAttribute(163, "class", "text-muted d-block");
        builder.AddAttribute(164, CssScope);
        builder.AddContent(165, Localizer["AutoCheckFolderHelp"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Messages
        if (!string.IsNullOrEmpty(errorMessage))
        {
            // Both messages are cleared whenever the modal is shown, the user types, or a new
            // batch starts.
            builder.OpenElement(166, "div");
            builder.AddAttribute(167, "class", "error-message");
            builder.AddAttribute(168, CssScope);
            builder.AddMarkupContent(169, "<i class=\"fas fa-exclamation-triangle\" b-fh893fzr5z></i>\n");
            builder.OpenElement(170, "p");
            builder.AddAttribute(171, CssScope);
            builder.AddContent(172, errorMessage);
            builder.CloseElement();
            builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(successMessage))
        {
            builder.OpenElement(173, "div");
            builder.AddAttribute(174, "class", "success-message");
            builder.AddAttribute(175, CssScope);
            builder.AddMarkupContent(176, "<i class=\"fas fa-check-circle\" b-fh893fzr5z></i>\n");
            builder.OpenElement(177, "p");
            builder.AddAttribute(178, CssScope);
            builder.AddContent(179, successMessage);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Quota
        if (CurrentFolder.SupportOfflineDownloadManagement)
        {
            // While loading, a spinner appears; after a failed load offlineQuota is null and the
            // section stays empty.
            builder.OpenElement(180, "div");
            builder.AddAttribute(181, "class", "quota-section mt-3");
            builder.AddAttribute(182, CssScope);
            if (isLoadingQuota)
            {
                builder.OpenElement(183, "div");
                builder.AddAttribute(184, "class", "d-flex align-items-center");
                builder.AddAttribute(185, CssScope);
                builder.AddMarkupContent(186, "<i class=\"fas fa-spinner fa-spin me-1\" b-fh893fzr5z></i>\n");
                builder.OpenElement(187, "small");
                builder.AddAttribute(188, CssScope);
                builder.AddContent(189, Localizer["Loading"].Value);
                builder.AddContent(190, "...");
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (offlineQuota != null)
            {
                builder.OpenElement(191, "div");
                builder.AddAttribute(192, "class", "quota-info");
                builder.AddAttribute(193, CssScope);
                builder.OpenElement(194, "div");
                builder.AddAttribute(195, "class", "quota-stats");
                builder.AddAttribute(196, CssScope);
                builder.OpenElement(197, "span");
                builder.AddAttribute(198, CssScope);
                // Shows the remaining amount over the total, for example 20 / 100 for Total 100
                // and Left 20.
                builder.AddContent(199, offlineQuota.Quota);
                builder.AddContent(200, " / ");
                builder.AddContent(201, offlineQuota.Total);
                builder.CloseElement();
                builder.AddMarkupContent(202, "\n");
                builder.OpenElement(203, "span");
                builder.AddAttribute(204, "class", "text-muted");
                builder.AddAttribute(205, CssScope);
                builder.AddContent(206, "(");
                // This percentage is of the remaining amount, so Quota 20 and Total 100 show 20;
                // with Total and Quota both 0 the double division yields NaN instead of throwing.
                builder.AddContent(207, Math.Round((double)offlineQuota.Quota / offlineQuota.Total * 100, 1));
                builder.AddContent(208, "%)");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(209, "\n");
                builder.OpenElement(210, "div");
                builder.AddAttribute(211, "class", "progress mt-1");
                builder.AddAttribute(212, "style", "height: 6px;");
                builder.AddAttribute(213, CssScope);
                builder.OpenElement(214, "div");
                // Colour and width come from the used share, Total minus Quota, so the example
                // above draws an 80% bar in bg-warning.
                builder.AddAttribute(215, "class", "progress-bar " + GetQuotaProgressClass());
                builder.AddAttribute(216, "style", "width: " + GetQuotaPercentage().ToString() + "%");
                builder.AddAttribute(217, CssScope);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(218, "\n");

        // Footer
        builder.OpenElement(219, "div");
        builder.AddAttribute(220, "class", "modal-footer");
        builder.AddAttribute(221, CssScope);
        builder.OpenElement(222, "button");
        builder.AddAttribute(223, "class", "btn btn-secondary");
        builder.AddAttribute(224, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
        // Cancel is blocked during a batch, but the header close button stays active.
        builder.AddAttribute(225, "disabled", isAdding);
        builder.AddAttribute(226, CssScope);
        builder.AddContent(227, Localizer["Cancel"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(228, "\n");
        builder.OpenElement(229, "button");
        builder.AddAttribute(230, "class", "btn btn-primary");
        builder.AddAttribute(231, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddOfflineDownloads));
        // Requires non-blank text; AddOfflineDownloads checks the same condition again on entry.
        builder.AddAttribute(232, "disabled", string.IsNullOrWhiteSpace(urlsText) || isAdding);
        builder.AddAttribute(233, CssScope);
        if (isAdding)
        {
            builder.AddMarkupContent(234, "<i class=\"fas fa-spinner fa-spin\" b-fh893fzr5z></i>");
        }
        else
        {
            builder.AddMarkupContent(235, "<i class=\"fas fa-download\" b-fh893fzr5z></i>");
        }
        builder.AddContent(236, Localizer["AddDownloads"].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs after every render while visible, not only the first, so each re-render waits 100 ms
    /// and moves focus back to the textarea; any failure is only logged.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (IsVisible)
        {
            try
            {
                // Add a small delay to ensure modal is fully rendered
                await Task.Delay(100);
                
                // Focus on the textarea when modal appears
                if (urlsTextarea.Context != null) // Check if the reference is valid
                {
                    await urlsTextarea.FocusAsync();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"OnAfterRenderAsync error: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Runs whenever the parent passes parameters; while visible it clears both messages each time
    /// and starts the quota load only while hasLoadedQuota is false.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        try
        {
            // Reset messages when modal becomes visible
            if (IsVisible)
            {
                errorMessage = "";
                successMessage = "";
                
                // Only load quota once when modal first becomes visible
                if (CurrentFolder.SupportOfflineDownloadManagement && !hasLoadedQuota)
                {
                    await LoadOfflineQuotaAsync();
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"OnParametersSetAsync error: {ex.Message}");
        }
    }

    /// <summary>
    /// Only logs a line; the try block swallows any console failure, and the returned task is
    /// already complete.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        try
        {
            Console.WriteLine($"Disposing OfflineDownloadModal");
        }
        catch (Exception)
        {
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// In continuous mode the dialog stays visible with its text, and only OnClosed is raised;
    /// otherwise it hides itself and resets the form, including the quota flag, so quota is
    /// reloaded the next time it opens. Exceptions, including those from the callback, are
    /// swallowed.
    /// </summary>
    private async Task CloseModal()
    {
        try
        {
            // Don't clear if continuous adding was enabled
            if (!continuousAdding)
            {
                IsVisible = false;
                ClearForm();
            }
            await OnClosed.InvokeAsync();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Backdrop clicks never discard typed URLs: with non-blank text the click is ignored, and the
    /// user has to use Cancel or the close button.
    /// </summary>
    private async Task OnOverlayClick()
    {
        // Only close if the user hasn't typed anything
        if (!string.IsNullOrWhiteSpace(urlsText))
        {
            // Don't close if there's unsaved content
            return;
        }
        
        await CloseModal();
    }

    /// <summary>
    /// The option checkboxes and offlineQuota are left as they are, so options carry over to the
    /// next opening.
    /// </summary>
    private void ClearForm()
    {
        urlsText = "";
        errorMessage = "";
        successMessage = "";
        isAdding = false;
        isDragOver = false;
        hasLoadedQuota = false; // Reset quota loading flag
    }

    /// <summary>
    /// A null value is treated as empty text.
    /// </summary>
    private void OnUrlsInput(ChangeEventArgs e)
    {
        urlsText = e.Value?.ToString() ?? "";
        errorMessage = ""; // Clear error when user starts typing
        successMessage = ""; // Clear success message when user starts typing
    }

    private async Task OnPaste(ClipboardEventArgs e)
    {
        // Handle paste event to ensure proper formatting
        // We need to wait a bit to get the pasted content
        await Task.Delay(50);
        
        // Ensure pasted content is separated from the next entry by a newline
        if (!string.IsNullOrEmpty(urlsText) && !urlsText.EndsWith("\n") && !urlsText.EndsWith("\r"))
        {
            urlsText += "\n";
            StateHasChanged();
        }
    }

    /// <summary>
    /// Sends the whole textarea as one string, with CurrentFolder.FullPath as the target; no
    /// splitting or validation of the URLs happens here.
    /// </summary>
    private async Task AddOfflineDownloads()
    {
        if (string.IsNullOrWhiteSpace(urlsText))
            return;

        // StateHasChanged here shows the spinner and disables the buttons before the service call
        // starts.
        isAdding = true;
        errorMessage = "";
        successMessage = "";
        StateHasChanged();

        try
        {
            var autoCheck = autoCheckFolder ? 10uL : 0uL;

            var result = await CloudDriveService.AddOfflineFilesAsync(
                urlsText,
                CurrentFolder.FullPath,
                autoCheck
            );

            if (result.Success)
            {
                // The parent is notified first, whichever mode then decides between closing and
                // staying open.
                await OnDownloadsAdded.InvokeAsync();

                if (continuousAdding)
                {
                    // Show success message briefly and clear for next batch
                    successMessage = Localizer["OfflineDownloadsAdded"];

                    // Clear the URLs text for next batch
                    urlsText = "";

                    // Refresh quota for next batch
                    if (CurrentFolder.SupportOfflineDownloadManagement)
                    {
                        await LoadOfflineQuotaAsync(forceRefresh: true);
                    }

                    // Clear success message after a delay
                    await Task.Delay(1500);
                    successMessage = "";

                    // Focus back on textarea for continuous input
                    await urlsTextarea.FocusAsync();
                    return;
                }

                // Outside continuous mode the dialog closes, and ClearForm wipes the text.
                await CloseModal();
            }
            else
            {
                // A failure keeps the text in place so the user can edit it and retry; the
                // service's own message takes precedence over the generic one.
                errorMessage = result.ErrorMessage ??
                             $"{Localizer["UnknownError"]}";
            }
        }
        catch (Exception ex)
        {
            errorMessage = $"{Localizer["ErrorAddingOfflineDownloads"]}: {ex.Message}";
        }
        finally
        {
            // Runs on every path, including the continuous-mode return, so the buttons are
            // re-enabled after each attempt.
            isAdding = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Example: entering the container fires dragenter (count 1), moving onto the textarea fires a
    /// bubbled dragenter (count 2) and then dragleave for the container (count 1), so the highlight
    /// stays until leaving the textarea brings the count to 0.
    /// </summary>
    private void OnContainerDragEnter(DragEventArgs e)
    {
        dragEnterCount++;
        if (!isDragOver)
        {
            isDragOver = true;
            StateHasChanged();
        }
    }

    private void OnContainerDragLeave(DragEventArgs e)
    {
        dragEnterCount--;
        
        // Only set isDragOver to false when all nested elements have been left
        if (dragEnterCount <= 0)
        {
            // Clamping at zero keeps an extra dragleave from pushing the count negative, which
            // would delay the next highlight.
            dragEnterCount = 0;
            isDragOver = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// A drop ends the drag without matching dragleave events, so the counter is reset here; the
    /// file contents arrive separately through the InputFile's OnChange.
    /// </summary>
    private void OnContainerDrop(DragEventArgs e)
    {
        // Reset drag state and let InputFile handle the drop
        dragEnterCount = 0;
        isDragOver = false;
        StateHasChanged();
    }

    /// <summary>
    /// Each non-empty file's text becomes one AddOfflineFilesAsync call, into a new subfolder when
    /// createFolderForEachFile is set; a failing file is logged and skipped, and only the first
    /// error is kept for display.
    /// </summary>
    private async Task OnFilesSelected(InputFileChangeEventArgs e)
    {
        if (e.FileCount == 0)
            return;

        isAdding = true;
        errorMessage = "";
        successMessage = "";
        StateHasChanged();

        try
        {
            // GetMultipleFiles throws when more than 1024 files are supplied, and the outer catch
            // turns that into an ErrorReadingFile message.
            var files = e.GetMultipleFiles(1024); // At most 1024 files at once
            // totalFiles counts empty and failed files too, so they show up in the success ratio
            // reported later.
            var totalFiles = files.Count;
            var processedFiles = 0;

            foreach (var file in files)
            {
                try
                {
                    // Read file content
                    using var stream = file.OpenReadStream(1024 * 1024 * 10); // 10MB limit
                    // Reading past the 10 MB limit throws, and the per-file catch reports it and
                    // moves on to the next file.
                    using var reader = new StreamReader(stream);
                    var content = await reader.ReadToEndAsync();

                    // Empty or whitespace-only files are neither counted as processed nor reported
                    // as errors.
                    if (string.IsNullOrWhiteSpace(content))
                    {
                        // Log empty file but continue
                        Console.WriteLine($"File {file.Name} is empty, skipping");
                        continue;
                    }

                    // Determine download path for this file
                    var downloadPath = CurrentFolder.FullPath;

                    // Create folder for each file if checkbox is checked
                    if (createFolderForEachFile)
                    {
                        // A blank name, for example from a file named .txt, skips folder creation
                        // and keeps the current folder.
                        var fileNameWithoutExt = Path.GetFileNameWithoutExtension(file.Name);
                        if (!string.IsNullOrWhiteSpace(fileNameWithoutExt))
                        {
                            try
                            {
                                var createFolderResult = await CloudDriveService.CreateFolderAsync(CurrentFolder.FullPath, fileNameWithoutExt);
                                // Only an explicit success moves the downloads into the new
                                // folder; a null result or a failure leaves downloadPath at the
                                // current folder.
                                if (createFolderResult?.Result?.Success == true)
                                {
                                    // Example: list.txt in /Movies gives /Movies/list; replacing
                                    // backslashes keeps forward slashes where Path.Combine uses
                                    // the Windows separator.
                                    downloadPath = Path.Combine(CurrentFolder.FullPath, fileNameWithoutExt).Replace('\\', '/');
                                    Console.WriteLine($"Created folder: {downloadPath}");
                                }
                                else
                                {
                                    Console.WriteLine($"Failed to create folder {fileNameWithoutExt}: {createFolderResult?.Result?.ErrorMessage}");
                                    // Continue with original folder if folder creation fails
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"Exception creating folder {fileNameWithoutExt}: {ex.Message}");
                                // Continue with original folder if folder creation fails
                            }
                        }
                    }

                    // Add offline downloads from this file
                    var autoCheck = autoCheckFolder ? 10uL : 0uL;
                    // Uses the same 10-or-0 autoCheck mapping as the textarea path, once per file.
                    var result = await CloudDriveService.AddOfflineFilesAsync(
                        content,
                        downloadPath,
                        autoCheck
                    );

                    if (result.Success)
                    {
                        processedFiles++;
                        Console.WriteLine($"Successfully added offline downloads from {file.Name} to {downloadPath}");
                    }
                    else
                    {
                        Console.WriteLine($"Failed to add offline downloads from {file.Name}: {result.ErrorMessage}");
                        // Only the first failure's message is kept; later failures are only
                        // logged.
                        if (string.IsNullOrEmpty(errorMessage))
                        {
                            errorMessage = $"{Localizer["ErrorAddingOfflineDownloads"]}: {result.ErrorMessage}";
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error processing file {file.Name}: {ex.Message}");
                    if (string.IsNullOrEmpty(errorMessage))
                    {
                        errorMessage = $"{Localizer["ErrorReadingFile"]}: {ex.Message}";
                    }
                }
            }

            // Show results
            if (processedFiles > 0)
            {
                // One successful file is enough to count the batch as a success, even if others
                // failed, and the parent is notified once for the whole batch.
                await OnDownloadsAdded.InvokeAsync();
                
                // Example: 3 files with 2 succeeding show 2/3 files processed successfully;
                // exactly one success shows the localized OfflineDownloadsAdded text, even when
                // more files were selected. The textarea content is left as it is in this mode.
                if (continuousAdding)
                {
                    // Continuous adding mode - stay open and show success message
                    successMessage = processedFiles == 1
                        ? Localizer["OfflineDownloadsAdded"]
                        : $"{processedFiles}/{totalFiles} files processed successfully";
                    
                    // Refresh quota if available
                    if (CurrentFolder.SupportOfflineDownloadManagement)
                    {
                        await LoadOfflineQuotaAsync(forceRefresh: true);
                    }
                    
                    // Clear success message after a delay
                    await Task.Delay(2000);
                    successMessage = "";
                    
                    // Focus back on the URL input area for next batch
                    await urlsTextarea.FocusAsync();
                }
                else
                {
                    // Normal mode - close modal
                    await CloseModal();
                }
            }
            else if (string.IsNullOrEmpty(errorMessage))
            {
                // Reached when every file was empty, because any failure would already have set
                // errorMessage.
                errorMessage = "No valid files found to process";
            }
        }
        catch (Exception ex)
        {
            // Covers failures outside the per-file handling, such as GetMultipleFiles rejecting
            // the file count or an exception from OnDownloadsAdded.
            errorMessage = $"{Localizer["ErrorReadingFile"]}: {ex.Message}";
            Console.WriteLine($"OnFilesSelected error: {ex.Message}");
        }
        finally
        {
            isAdding = false;
            StateHasChanged();
        }
    }

    // Get CSS class for quota progress bar
    private string GetQuotaProgressClass()
    {
        if (offlineQuota == null)
            return "bg-success";

        // Uses the used share: Total 100 with Quota 10 left gives 90 and bg-danger, and Quota 20
        // gives 80 and bg-warning; with Total and Quota both 0 the result is NaN, which matches
        // neither threshold and gives bg-success.
        var usedPercentage = ((double)(offlineQuota.Total - offlineQuota.Quota) / offlineQuota.Total) * 100;
        
        return usedPercentage switch
        {
            >= 90 => "bg-danger",
            >= 75 => "bg-warning", 
            _ => "bg-success"
        };
    }

    // Calculate quota percentage
    private double GetQuotaPercentage()
    {
        if (offlineQuota == null)
            return 0;

        // Bar width as the used percentage, rounded to one decimal: Total 300 with Quota 100 left
        // gives 66.7.
        return Math.Round(((double)(offlineQuota.Total - offlineQuota.Quota) / offlineQuota.Total) * 100, 1);
    }

    // Load quota information from CloudDriveService
    private async Task LoadOfflineQuotaAsync(bool forceRefresh = false)
    {
        try
        {
            // The flag is set and a render is triggered first so the spinner shows during the
            // call.
            isLoadingQuota = true;
            quotaErrorMessage = "";
            StateHasChanged();

            // Call the quota API directly
            var result = await CloudDriveService.GetOfflineQuotaInfoAsync("", "", CurrentFolder.FullPath, default);

            // A null result leaves the previous offlineQuota in place.
            if (result != null)
            {
                // Convert OfflineQuotaInfo to OfflineStatus
                offlineQuota = new OfflineStatus
                {
                    Total = (uint)result.Total,
                    Quota = (uint)result.Left
                };
            }
        }
        catch (Exception)
        {
            // On failure the quota figures disappear, and the section then shows neither spinner
            // nor numbers.
            offlineQuota = null;
        }
        finally
        {
            isLoadingQuota = false;
            
            // Mark that we've loaded the quota if not forcing refresh
            if (!forceRefresh)
            {
                hasLoadedQuota = true;
            }
            
            StateHasChanged();
        }
    }
}
