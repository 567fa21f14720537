/*
 * Renders a modal dialog, built by hand through a render tree, that collects a folder name, a
 * password typed twice and a save-password choice, then asks CloudDriveService to create an
 * encrypted folder under CurrentPath. The parent controls visibility through IsVisible, and each
 * change from false to true resets the form. After a render the name input gets focus once. Input
 * handlers write the private fields and clear any error. The create button, the Enter key and a
 * guard inside CreateEncryptedFolder all apply one rule: no blank field, matching passwords and no
 * request in flight. Success reports the trimmed name through OnFolderCreated and closes the
 * dialog; failure shows an error inside it.
 */
using System;
using System.Threading.Tasks;
using CloudDriveModern.Services;
using CloudDriveModern.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace CloudDriveModern.Shared
{
    /// <summary>
    /// All output comes from BuildRenderTree. The private fields below hold the form state, which
    /// each handler changes before asking for a re-render.
    /// </summary>
    public class CreateEncryptedFolderModal : ComponentBase
    {
        /// <summary>
        /// Added as a bare attribute with no value to every element and inside each raw markup
        /// snippet, so stylesheet rules scoped to this attribute reach the dialog's elements.
        /// </summary>
        private const string CssScope = "b-0pen5hsggs";

        /// <summary>
        /// Set by the parent. When false nothing is rendered, and a change from false to true
        /// triggers the reset in OnParametersSetAsync.
        /// </summary>
        [Parameter] public bool IsVisible { get; set; }
        /// <summary>
        /// Receives the trimmed folder name only after the service reports success, just before the
        /// dialog closes.
        /// </summary>
        [Parameter] public EventCallback<string> OnFolderCreated { get; set; }
        /// <summary>
        /// Raised by CloseModal on Cancel, the close button, Escape, an overlay click or a
        /// successful create. The component never sets IsVisible itself, so hiding the dialog is up
        /// to the parent.
        /// </summary>
        [Parameter] public EventCallback OnClosed { get; set; }
        /// <summary>
        /// Parent folder, passed unchanged to the service; it stays at the root when the parent
        /// sets nothing.
        /// </summary>
        [Parameter] public string CurrentPath { get; set; } = "/";

        [Inject] private IStringLocalizer<SharedResources> Localizer { get; set; } = null!;
        /// <summary>
        /// Does the actual creation. Its result carries a nested Result whose Success and
        /// ErrorMessage decide what the dialog shows.
        /// </summary>
        [Inject] private CloudDriveService CloudDriveService { get; set; } = null!;

        /// <summary>
        /// Form values. All are reset to these defaults when the dialog opens and when it closes,
        /// and they are written both by the oninput handlers and by the onchange binders.
        /// </summary>
        private string folderName = "";
        private string password = "";
        private string confirmPassword = "";
        /// <summary>
        /// Defaults to true, so the save-password box starts ticked unless the user clears it.
        /// </summary>
        private bool savePassword = true;
        private bool showPassword = false;
        private bool showConfirmPassword = false;
        /// <summary>
        /// While this is empty no error block is rendered. Any edit in the three text inputs clears
        /// it.
        /// </summary>
        private string errorMessage = "";
        /// <summary>
        /// True only while a create request is awaited. It disables both footer buttons, swaps the
        /// lock icon for a spinner, and turns further Enter presses and overlay clicks into no-ops.
        /// </summary>
        private bool isCreating = false;
        /// <summary>
        /// Filled by the element reference capture on the name input during render. Until then its
        /// Id is null, which OnAfterRenderAsync checks before focusing.
        /// </summary>
        private ElementReference folderNameInput;
        /// <summary>
        /// Set only after a focus succeeds, so focusing is retried on later renders until it works.
        /// It is cleared again on open and on close.
        /// </summary>
        private bool hasInitialFocused = false;

        /// <summary>
        /// Sequence numbers are fixed literals tied to each source position, which lets the
        /// renderer diff one render against the next. The conditional error block and the two icon
        /// branches keep numbers of their own, so a new element needs a new unique number rather
        /// than a renumbering by order.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // When hidden the tree is empty, so no part of the dialog, including its current field
            // values, is in the page.
            if (!IsVisible)
                return;

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "modal-overlay");
            // A click on the area around the dialog goes to OnOverlayClick, which closes the
            // dialog only when the form is empty.
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOverlayClick));
            builder.AddAttribute(3, CssScope);

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "create-folder-modal");
            // Stops clicks inside the dialog from bubbling up to the overlay, so clicking a field
            // or button never reaches OnOverlayClick.
            builder.AddEventStopPropagationAttribute(6, "onclick", true);
            builder.AddAttribute(7, CssScope);

            // Header
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "modal-header");
            builder.AddAttribute(10, CssScope);
            builder.OpenElement(11, "h3");
            builder.AddAttribute(12, CssScope);
            builder.AddMarkupContent(13, $"<i class=\"fas fa-lock\" {CssScope}></i> ");
            builder.AddContent(14, Localizer["CreateEncryptedFolder"].Value);
            builder.CloseElement();
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "class", "modal-close-btn");
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
            builder.AddAttribute(18, CssScope);
            builder.AddMarkupContent(19, $"<i class=\"fas fa-times\" {CssScope}></i>");
            builder.CloseElement();
            builder.CloseElement();

            // Content
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "modal-content");
            builder.AddAttribute(22, CssScope);

            // Folder name
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "form-group");
            builder.AddAttribute(25, CssScope);
            builder.OpenElement(26, "label");
            builder.AddAttribute(27, "for", "folderNameInput");
            builder.AddAttribute(28, CssScope);
            builder.AddContent(29, Localizer["FolderName"].Value);
            builder.AddContent(30, ":");
            builder.CloseElement();
            builder.OpenElement(31, "input");
            builder.AddAttribute(32, "type", "text");
            builder.AddAttribute(33, "id", "folderNameInput");
            builder.AddAttribute(34, "class", "form-control");
            // oninput updates folderName on every keystroke, so the create button's enabled state
            // follows typing. The onchange binder below writes the same field when the input
            // commits.
            builder.AddAttribute(35, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnFolderNameInput));
            builder.AddAttribute(36, "onkeypress", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyPress));
            builder.AddAttribute(37, "placeholder", Localizer["EnterFolderName"].Value);
            builder.AddAttribute(38, "value", BindConverter.FormatValue(folderName));
            builder.AddAttribute(39, "onchange", EventCallback.Factory.CreateBinder(this, value => folderName = value, folderName));
            // Tells the renderer that the preceding binder updates the value attribute, so the
            // browser's current value is treated as up to date when diffing.
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(40, CssScope);
            // Stores the reference used for the initial focus.
            builder.AddElementReferenceCapture(41, reference => folderNameInput = reference);
            builder.CloseElement();
            builder.CloseElement();

            // Password
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "form-group");
            builder.AddAttribute(44, CssScope);
            builder.OpenElement(45, "label");
            builder.AddAttribute(46, "for", "passwordInput");
            builder.AddAttribute(47, CssScope);
            builder.AddContent(48, Localizer["Password"].Value);
            builder.AddContent(49, ":");
            builder.CloseElement();
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "password-input-container");
            builder.AddAttribute(52, CssScope);
            builder.OpenElement(53, "input");
            // Switching the type between text and password shows or masks the same input without
            // losing what was typed.
            builder.AddAttribute(54, "type", showPassword ? "text" : "password");
            builder.AddAttribute(55, "id", "passwordInput");
            builder.AddAttribute(56, "class", "form-control");
            builder.AddAttribute(57, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnPasswordInput));
            // Shares HandlePasswordKeyPress with the confirm field: Enter submits and Escape
            // closes.
            builder.AddAttribute(58, "onkeypress", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandlePasswordKeyPress));
            builder.AddAttribute(59, "placeholder", Localizer["EnterPassword"].Value);
            builder.AddAttribute(60, "value", BindConverter.FormatValue(password));
            builder.AddAttribute(61, "onchange", EventCallback.Factory.CreateBinder(this, value => password = value, password));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(62, CssScope);
            builder.CloseElement();
            builder.AddMarkupContent(63, " ");
            builder.OpenElement(64, "button");
            builder.AddAttribute(65, "type", "button");
            builder.AddAttribute(66, "class", "password-toggle-btn");
            builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePasswordVisibility));
            builder.AddAttribute(68, CssScope);
            builder.OpenElement(69, "i");
            builder.AddAttribute(70, "class", "fas " + (showPassword ? "fa-eye-slash" : "fa-eye"));
            builder.AddAttribute(71, CssScope);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Confirm password
            builder.OpenElement(72, "div");
            builder.AddAttribute(73, "class", "form-group");
            builder.AddAttribute(74, CssScope);
            builder.OpenElement(75, "label");
            builder.AddAttribute(76, "for", "confirmPasswordInput");
            builder.AddAttribute(77, CssScope);
            builder.AddContent(78, Localizer["ConfirmPassword"].Value);
            builder.AddContent(79, ":");
            builder.CloseElement();
            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "password-input-container");
            builder.AddAttribute(82, CssScope);
            builder.OpenElement(83, "input");
            builder.AddAttribute(84, "type", showConfirmPassword ? "text" : "password");
            builder.AddAttribute(85, "id", "confirmPasswordInput");
            builder.AddAttribute(86, "class", "form-control");
            builder.AddAttribute(87, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnConfirmPasswordInput));
            builder.AddAttribute(88, "onkeypress", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandlePasswordKeyPress));
            builder.AddAttribute(89, "placeholder", Localizer["ConfirmPassword"].Value);
            builder.AddAttribute(90, "value", BindConverter.FormatValue(confirmPassword));
            builder.AddAttribute(91, "onchange", EventCallback.Factory.CreateBinder(this, value => confirmPassword = value, confirmPassword));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(92, CssScope);
            builder.CloseElement();
            builder.AddMarkupContent(93, " ");
            builder.OpenElement(94, "button");
            builder.AddAttribute(95, "type", "button");
            builder.AddAttribute(96, "class", "password-toggle-btn");
            builder.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleConfirmPasswordVisibility));
            builder.AddAttribute(98, CssScope);
            builder.OpenElement(99, "i");
            builder.AddAttribute(100, "class", "fas " + (showConfirmPassword ? "fa-eye-slash" : "fa-eye"));
            builder.AddAttribute(101, CssScope);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Save password option
            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "form-group");
            builder.AddAttribute(104, CssScope);
            builder.OpenElement(105, "label");
            builder.AddAttribute(106, "class", "checkbox-label");
            builder.AddAttribute(107, CssScope);
            builder.OpenElement(108, "input");
            builder.AddAttribute(109, "type", "checkbox");
            // The checkbox is bound through its checked attribute, and the binder converts the
            // posted value back to a bool.
            builder.AddAttribute(110, "checked", BindConverter.FormatValue(savePassword));
            builder.AddAttribute(111, "onchange", EventCallback.Factory.CreateBinder(this, value => savePassword = value, savePassword));
            builder.SetUpdatesAttributeName("checked");
            builder.AddAttribute(112, CssScope);
            builder.CloseElement();
            builder.AddMarkupContent(113, $" <span class=\"checkmark\" {CssScope}></span> ");
            builder.AddContent(114, Localizer["SavePassword"].Value);
            builder.CloseElement();
            builder.OpenElement(115, "small");
            builder.AddAttribute(116, "class", "form-text text-muted");
            builder.AddAttribute(117, CssScope);
            builder.AddContent(118, Localizer["SavePasswordDescription"].Value);
            builder.CloseElement();
            builder.CloseElement();

            // Warning
            builder.OpenElement(119, "div");
            builder.AddAttribute(120, "class", "password-warning");
            builder.AddAttribute(121, CssScope);
            builder.AddMarkupContent(122, $"<i class=\"fas fa-exclamation-triangle\" {CssScope}></i> ");
            builder.OpenElement(123, "div");
            builder.AddAttribute(124, CssScope);
            builder.OpenElement(125, "strong");
            builder.AddAttribute(126, CssScope);
            builder.AddContent(127, Localizer["ImportantPasswordWarning"].Value);
            builder.CloseElement();
            builder.OpenElement(128, "p");
            builder.AddAttribute(129, CssScope);
            builder.AddContent(130, Localizer["PasswordWarningDescription"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Rendered only when an error exists. Sequence numbers 131 to 137 are used on no other
            // path.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                builder.OpenElement(131, "div");
                builder.AddAttribute(132, "class", "error-message");
                builder.AddAttribute(133, CssScope);
                builder.AddMarkupContent(134, $"<i class=\"fas fa-exclamation-triangle\" {CssScope}></i> ");
                builder.OpenElement(135, "p");
                builder.AddAttribute(136, CssScope);
                builder.AddContent(137, errorMessage);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();

            // Footer
            builder.OpenElement(138, "div");
            builder.AddAttribute(139, "class", "modal-footer");
            builder.AddAttribute(140, CssScope);
            builder.OpenElement(141, "button");
            builder.AddAttribute(142, "class", "btn btn-secondary");
            builder.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
            builder.AddAttribute(144, "disabled", isCreating);
            builder.AddAttribute(145, CssScope);
            builder.AddContent(146, Localizer["Cancel"].Value);
            builder.CloseElement();
            builder.OpenElement(147, "button");
            builder.AddAttribute(148, "class", "btn btn-primary");
            builder.AddAttribute(149, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateEncryptedFolder));
            // Same test as the guard at the top of CreateEncryptedFolder. For example, folder
            // "Docs" with password "abc" and confirmation "abd" keeps the button disabled because
            // the passwords differ, and a name made only of spaces also disables it.
            builder.AddAttribute(150, "disabled",
                string.IsNullOrWhiteSpace(folderName) ||
                string.IsNullOrWhiteSpace(password) ||
                string.IsNullOrWhiteSpace(confirmPassword) ||
                password != confirmPassword ||
                isCreating);
            builder.AddAttribute(151, CssScope);
            // The spinner and lock icons have separate sequence numbers, so switching between them
            // replaces the node instead of patching it.
            if (isCreating)
            {
                builder.AddMarkupContent(152, $"<i class=\"fas fa-spinner fa-spin\" {CssScope}></i>");
            }
            else
            {
                builder.AddMarkupContent(153, $"<i class=\"fas fa-lock\" {CssScope}></i>");
            }
            builder.AddContent(154, Localizer["Create"].Value);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Visibility seen at the previous parameter set, used to detect the moment the dialog
        /// opens.
        /// </summary>
        private bool _wasVisible;

        /// <summary>
        /// Opening the dialog clears the fields and any error; a re-render of the parent keeps what
        /// is typed.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            // True only on a change from false to true. For example, the parent passes false and
            // then true, so opened is true; a later parent render passing true again gives false,
            // so typed values survive.
            var opened = IsVisible && !_wasVisible;
            _wasVisible = IsVisible;
            if (opened)
            {
                // Reset fields when modal opens
                folderName = "";
                password = "";
                confirmPassword = "";
                savePassword = true;
                showPassword = false;
                showConfirmPassword = false;
                errorMessage = "";
                // Lets the focus logic in OnAfterRenderAsync run again for this opening.
                hasInitialFocused = false;
                
                StateHasChanged();
            }
            await Task.CompletedTask;
        }

        /// <summary>
        /// Runs after every render, not only the first, because the dialog can open long after the
        /// component first rendered. While the dialog is visible and the name input is not yet
        /// focused, it waits 150 ms and then focuses the input if its reference has been captured.
        /// A failure is only written to the console, and hasInitialFocused stays false so the next
        /// render tries again.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Focus the folder name input when modal opens
            if (IsVisible && !hasInitialFocused)
            {
                try
                {
                    // Gives the newly shown dialog time to appear in the page before focus is
                    // requested.
                    await Task.Delay(150);
                    if (folderNameInput.Id != null)
                    {
                        await folderNameInput.FocusAsync();
                        hasInitialFocused = true;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[DEBUG] Focus error in CreateEncryptedFolderModal: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Clearing errorMessage on every keystroke makes a server error disappear as soon as the
        /// user edits.
        /// </summary>
        private void OnFolderNameInput(ChangeEventArgs e)
        {
            folderName = e.Value?.ToString() ?? "";
            errorMessage = "";
            StateHasChanged();
        }

        private void OnPasswordInput(ChangeEventArgs e)
        {
            password = e.Value?.ToString() ?? "";
            errorMessage = "";
            StateHasChanged();
        }

        private void OnConfirmPasswordInput(ChangeEventArgs e)
        {
            confirmPassword = e.Value?.ToString() ?? "";
            errorMessage = "";
            StateHasChanged();
        }


        /// <summary>
        /// Flips masking for the first password field only; the confirm field has its own flag.
        /// </summary>
        private void TogglePasswordVisibility()
        {
            showPassword = !showPassword;
            StateHasChanged();
        }

        private void ToggleConfirmPasswordVisibility()
        {
            showConfirmPassword = !showConfirmPassword;
            StateHasChanged();
        }

        /// <summary>
        /// Enter goes through CreateEncryptedFolder, whose guard makes Enter a no-op whenever the
        /// create button would be disabled.
        /// </summary>
        private async Task HandleKeyPress(KeyboardEventArgs e)
        {
            if (e.Key == "Enter")
            {
                await CreateEncryptedFolder();
            }
            else if (e.Key == "Escape")
            {
                await CloseModal();
            }
        }

        private async Task HandlePasswordKeyPress(KeyboardEventArgs e)
        {
            if (e.Key == "Enter")
            {
                await CreateEncryptedFolder();
            }
            else if (e.Key == "Escape")
            {
                await CloseModal();
            }
        }

        /// <summary>
        /// The guard repeats the button's disabled test because Enter in any input reaches this
        /// method directly. It also blocks a second call while isCreating is true.
        /// </summary>
        private async Task CreateEncryptedFolder()
        {
            if (string.IsNullOrWhiteSpace(folderName) || 
                string.IsNullOrWhiteSpace(password) || 
                string.IsNullOrWhiteSpace(confirmPassword) ||
                password != confirmPassword ||
                isCreating)
                return;

            try
            {
                // Set and rendered before the await, so the spinner and disabled buttons show for
                // the whole request.
                isCreating = true;
                errorMessage = "";
                StateHasChanged();

                // Only the name is trimmed, so "  Docs " becomes "Docs". The passwords go to the
                // service exactly as typed, which makes leading or trailing spaces part of the
                // password.
                var trimmedFolderName = folderName.Trim();
                var result = await CloudDriveService.CreateEncryptedFolderAsync(CurrentPath, trimmedFolderName, password, savePassword);
                // Success needs both a non-null result and a nested Success equal to true; a null
                // Result counts as failure.
                if (result != null && result.Result?.Success == true)
                {
                    await OnFolderCreated.InvokeAsync(trimmedFolderName);
                    await CloseModal();
                }
                else
                {
                    var serverError = result?.Result?.ErrorMessage;
                    // Prefers the server's own message and falls back to the localized generic
                    // text when that message is empty or missing.
                    errorMessage = !string.IsNullOrEmpty(serverError) ? serverError : Localizer["FailedToCreateFolder"].Value;
                }
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("Server is not available") || ex.Message.Contains("Unable to connect"))
            {
                // This handler runs only when the message contains one of the two phrases; any
                // other InvalidOperationException falls through to the general handler below. The
                // user sees a fixed English message while the details go to the console.
                errorMessage = $"Unable to connect to the CloudDrive server. Please make sure the server is running.";
                Console.WriteLine($"[ERROR] CloudDrive server connection failed: {ex.Message}");
            }
            catch (Grpc.Core.RpcException ex)
            {
                // Shows the detail text from the gRPC status directly to the user.
                errorMessage = ex.Status.Detail;
                Console.WriteLine($"[ERROR] RPC exception while creating encrypted folder: {errorMessage}");
            }
            catch (Exception ex)
            {
                // Any other failure shows its raw exception message in the dialog.
                errorMessage = ex.Message;
                Console.WriteLine($"[ERROR] Failed to create encrypted folder: {ex.Message}");
            }
            finally
            {
                // Runs on every path, including after a successful close, so the dialog never
                // stays locked in the creating state.
                isCreating = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Resets every form field to its default and raises OnClosed. It leaves IsVisible
        /// untouched, so the dialog stays on screen until the parent passes false.
        /// </summary>
        private async Task CloseModal()
        {
            // Clear sensitive data
            folderName = "";
            password = "";
            confirmPassword = "";
            savePassword = true;
            showPassword = false;
            showConfirmPassword = false;
            errorMessage = "";
            // Resetting isCreating here matters because a successful create calls this method
            // while the request is still marked in flight.
            isCreating = false;
            hasInitialFocused = false;
            await OnClosed.InvokeAsync();
        }

        /// <summary>
        /// Whitespace-only fields count as empty, so a form holding only spaces still closes on an
        /// overlay click. Any real input keeps the dialog open so typed values are not lost.
        /// </summary>
        private async Task OnOverlayClick()
        {
            // Only close if nothing has been entered and no folder is being created
            if (string.IsNullOrWhiteSpace(folderName) && 
                string.IsNullOrWhiteSpace(password) && 
                string.IsNullOrWhiteSpace(confirmPassword) && 
                !isCreating)
            {
                await CloseModal();
            }
        }
    }
}
