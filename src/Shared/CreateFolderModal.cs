/*
 * Renders a dialog that asks for a folder name and creates that folder under CurrentPath through
 * the injected cloud drive service. The parent shows it through IsVisible and hears back through
 * OnFolderCreated, which gets the trimmed name, and through OnClosed. Enter in the input or the
 * Create button calls CreateFolder, which sets isCreating to lock the buttons, awaits the service,
 * and then either reports success and closes or keeps the dialog open with an error text. The form
 * state lives in private fields that persist while the dialog is hidden and are cleared when it
 * opens or closes.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace CloudDriveModern.Shared
{
    public class CreateFolderModal : ComponentBase
    {
        /// <summary>
        /// Added as a bare attribute to every element built here; the same text is also written by
        /// hand inside each raw markup string below, so the two must change together.
        /// </summary>
        private const string ScopeAttribute = "b-kgpklvumwn";

        [Inject] private IStringLocalizer<CloudDriveModern.Resources.SharedResources> Localizer { get; set; } = default!;
        [Inject] private CloudDriveModern.Services.CloudDriveService CloudDriveService { get; set; } = default!;

        [Parameter] public bool IsVisible { get; set; }
        /// <summary>
        /// Passed unchanged to the service as the parent folder of the new one.
        /// </summary>
        [Parameter] public string CurrentPath { get; set; } = "/";
        /// <summary>
        /// Receives the trimmed name that was sent to the service, only after the service reports
        /// success.
        /// </summary>
        [Parameter] public EventCallback<string> OnFolderCreated { get; set; }
        [Parameter] public EventCallback OnClosed { get; set; }

        private string folderName = "";
        private string errorMessage = "";
        /// <summary>
        /// True while a create call is in flight; it disables both buttons and stops a second call.
        /// </summary>
        private bool isCreating = false;
        /// <summary>
        /// Stays a default reference with a null Id until the input has been rendered and captured.
        /// </summary>
        private ElementReference folderNameInput;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // When hidden, nothing is rendered, but the fields keep their values until the next
            // opening resets them.
            if (!IsVisible)
                return;

            // Sequence numbers are fixed per position in the tree, so the numbers for the
            // conditional branches below stay the same whether or not those branches render.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "modal-overlay");
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOverlayClick));
            builder.AddAttribute(3, ScopeAttribute);

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "create-folder-modal");
            // Stops clicks inside the dialog from reaching the overlay, whose handler could
            // otherwise close it.
            builder.AddEventStopPropagationAttribute(6, "onclick", true);
            builder.AddAttribute(7, ScopeAttribute);

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "modal-header");
            builder.AddAttribute(10, ScopeAttribute);
            builder.OpenElement(11, "h3");
            builder.AddAttribute(12, ScopeAttribute);
            builder.AddMarkupContent(13, "<i class=\"fas fa-folder-plus\" b-kgpklvumwn></i> ");
            builder.AddContent(14, Localizer["CreateFolder"].Value);
            builder.CloseElement();
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "class", "modal-close-btn");
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
            builder.AddAttribute(19, ScopeAttribute);
            builder.AddMarkupContent(20, "<i class=\"fas fa-times\" b-kgpklvumwn></i>");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "modal-content");
            builder.AddAttribute(24, ScopeAttribute);
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "form-group");
            builder.AddAttribute(27, ScopeAttribute);
            builder.OpenElement(28, "label");
            builder.AddAttribute(29, "for", "folderNameInput");
            builder.AddAttribute(30, ScopeAttribute);
            builder.AddContent(31, Localizer["FolderName"].Value);
            builder.AddContent(32, ":");
            builder.CloseElement();
            builder.AddMarkupContent(33, " ");
            builder.OpenElement(34, "input");
            builder.AddAttribute(35, "type", "text");
            builder.AddAttribute(36, "id", "folderNameInput");
            builder.AddAttribute(37, "class", "form-control");
            // Each keystroke updates folderName and clears any shown error, so the Create button's
            // disabled state follows the text as it is typed.
            builder.AddAttribute(38, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnFolderNameInput));
            builder.AddAttribute(39, "onkeypress", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyPress));
            builder.AddAttribute(40, "placeholder", Localizer["EnterFolderName"].Value);
            builder.AddAttribute(41, "value", BindConverter.FormatValue(folderName));
            builder.AddAttribute(42, "onchange", EventCallback.Factory.CreateBinder(this, value => folderName = value, folderName));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(43, ScopeAttribute);
            builder.AddElementReferenceCapture(44, reference => folderNameInput = reference);
            builder.CloseElement();
            builder.CloseElement();

            // The error block exists only while errorMessage is non-empty.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                builder.OpenElement(45, "div");
                builder.AddAttribute(46, "class", "error-message");
                builder.AddAttribute(47, ScopeAttribute);
                builder.AddMarkupContent(48, "<i class=\"fas fa-exclamation-triangle\" b-kgpklvumwn></i> ");
                builder.OpenElement(49, "p");
                builder.AddAttribute(50, ScopeAttribute);
                builder.AddContent(51, errorMessage);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "modal-footer");
            builder.AddAttribute(55, ScopeAttribute);
            builder.OpenElement(56, "button");
            builder.AddAttribute(57, "class", "btn btn-secondary");
            builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
            builder.AddAttribute(59, "disabled", isCreating);
            builder.AddAttribute(60, ScopeAttribute);
            builder.AddContent(61, Localizer["Cancel"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(62, " ");
            builder.OpenElement(63, "button");
            builder.AddAttribute(64, "class", "btn btn-primary");
            builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateFolder));
            // A name of only spaces, such as "   ", keeps the button disabled, the same test that
            // CreateFolder applies.
            builder.AddAttribute(66, "disabled", string.IsNullOrWhiteSpace(folderName) || isCreating);
            builder.AddAttribute(67, ScopeAttribute);
            if (isCreating)
            {
                builder.AddMarkupContent(68, "<i class=\"fas fa-spinner fa-spin\" b-kgpklvumwn></i>");
            }
            else
            {
                builder.AddMarkupContent(69, "<i class=\"fas fa-folder-plus\" b-kgpklvumwn></i>");
            }
            builder.AddContent(70, Localizer["Create"].Value);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        private bool _wasVisible;

        /// <summary>
        /// Opening the dialog clears the name and the error; a re-render of the parent keeps what
        /// is typed.
        /// </summary>
        protected override Task OnParametersSetAsync()
        {
            // Only a change from hidden to shown counts as opening; a parent re-render with
            // IsVisible still true gives opened false and keeps the typed text.
            var opened = IsVisible && !_wasVisible;
            _wasVisible = IsVisible;
            if (opened)
            {
                // Reset form when modal opens
                folderName = "";
                errorMessage = "";
                StateHasChanged();
            }
            return Task.CompletedTask;
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Runs after each render while visible; the 150 ms wait comes before focusing, and the
            // Id check skips focusing when the input has not been captured yet.
            if (IsVisible)
            {
                try
                {
                    // Focus on folder name input when modal opens
                    await Task.Delay(150);
                    if (folderNameInput.Id != null)
                    {
                        await folderNameInput.FocusAsync();
                    }
                }
                catch (Exception ex)
                {
                    // Any focus failure is only written to the console, so the dialog keeps
                    // working without focus.
                    System.Console.WriteLine($"[DEBUG] Focus error in CreateFolderModal: {ex.Message}");
                }
            }
        }

        private void OnFolderNameInput(ChangeEventArgs e)
        {
            folderName = e.Value?.ToString() ?? "";
            errorMessage = "";
            StateHasChanged();
        }

        private async Task HandleKeyPress(KeyboardEventArgs e)
        {
            // Enter goes through CreateFolder's own guards, since the disabled button does not
            // cover the keyboard path.
            if (e.Key == "Enter")
            {
                await CreateFolder();
            }
            else if (e.Key == "Escape")
            {
                await CloseModal();
            }
        }

        private async Task CreateFolder()
        {
            // Covers the keyboard path and repeated presses: a blank name or a call already in
            // progress returns without doing anything.
            if (string.IsNullOrWhiteSpace(folderName) || isCreating)
                return;

            try
            {
                isCreating = true;
                errorMessage = "";
                // Re-renders before the await so the spinner and the disabled buttons show while
                // the service works.
                StateHasChanged();

                // Surrounding spaces are dropped, so "  Docs " is sent and reported as "Docs".
                var folderPath = folderName.Trim();
                var result = await CloudDriveService.CreateFolderAsync(CurrentPath, folderPath);

                // Success needs both a non-null result and Result.Success equal to true; a null
                // Result or a false flag falls through to the error branch.
                if (result != null && result.Result?.Success == true)
                {
                    await OnFolderCreated.InvokeAsync(folderPath);
                    await CloseModal();
                }
                else
                {
                    var errorMsg = result?.Result?.ErrorMessage;
                    // The service's own message is shown when it gives one; otherwise the
                    // localized generic failure text is used.
                    errorMessage = !string.IsNullOrEmpty(errorMsg) ? errorMsg : Localizer["FailedToCreateFolder"];
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[ERROR] Unexpected error in CreateFolder: {ex.Message}");
                // Exceptions from the service are not rethrown; they become the generic failure
                // text so the dialog stays open for another try.
                errorMessage = Localizer["FailedToCreateFolder"];
            }
            finally
            {
                // Runs after both success and failure, so the buttons unlock even when the service
                // throws.
                isCreating = false;
                StateHasChanged();
            }
        }

        private async Task CloseModal()
        {
            // Clearing here as well as on opening means a cancelled dialog holds no leftover text
            // or error.
            folderName = "";
            errorMessage = "";
            isCreating = false;
            await OnClosed.InvokeAsync();
        }

        private async Task OnOverlayClick()
        {
            // A stray click on the backdrop closes the dialog only when no name has been typed and
            // no create is running, so typed text is not lost by accident.
            if (string.IsNullOrWhiteSpace(folderName) && !isCreating)
            {
                await CloseModal();
            }
        }
    }
}
