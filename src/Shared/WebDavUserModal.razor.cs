/*
 * Renders a modal form for adding or editing a WebDAV user and sends the result to
 * CloudDriveService. A parent opens it with Show, passing a DavUser to edit or nothing to add.
 * Show loads the private fields that BuildRenderTree draws from, and the input handlers write back
 * into those fields and clear per-field errors. Submitting runs ValidateForm, then sends an
 * AddDavUserRequest or a ModifyDavUserRequest; on success it shows a toast, hides the modal and
 * fires OnUserSaved. A FolderSelectorModal is rendered next to the form, and a folder picked there
 * fills the root path field.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using CloudDriveModern.Services;
using CloudDriveModern.Resources;
using CloudDriveSrv.Protos;

namespace CloudDriveModern.Shared
{
    /// <summary>
    /// Builds its render tree by hand and keeps all visible state in private fields. Every change
    /// has to be followed by a re-render, which Blazor does after an event handler and the code
    /// does with an explicit StateHasChanged elsewhere.
    /// </summary>
    public class WebDavUserModal : ComponentBase
    {
        /// <summary>
        /// Attribute name added with no value to every rendered element, and also written into the
        /// raw markup strings below, so scoped styles match both kinds of element; the constant and
        /// those literals must stay identical.
        /// </summary>
        private const string CssScope = "b-gbtikekh9f";

        [Inject]
        private IJSRuntime JSRuntime { get; set; } = default!;

        [Inject]
        private ToastService ToastService { get; set; } = default!;

        [Inject]
        private CloudDriveService CloudDriveService { get; set; } = default!;

        [Inject]
        private IStringLocalizer<SharedResources> Localizer { get; set; } = default!;

        /// <summary>
        /// Invoked only after a successful add or update, and after Hide, so the parent's handler
        /// runs with the modal already closed.
        /// </summary>
        [Parameter] public EventCallback OnUserSaved { get; set; }

        /// <summary>
        /// Gates everything in BuildRenderTree except the folder selector, which is rendered
        /// whether or not the modal is open.
        /// </summary>
        private bool isVisible = false;
        /// <summary>
        /// Set by Show; it switches icons and labels, disables the username box, makes an empty
        /// password acceptable and picks ModifyDavUserAsync over AddDavUserAsync.
        /// </summary>
        private bool isEditMode = false;
        /// <summary>
        /// True while the service call is in flight; it disables the submit button, swaps its icon
        /// for a spinner, stops overlay clicks from closing the modal and makes HandleSubmit return
        /// early.
        /// </summary>
        private bool isSaving = false;
        private bool showPassword = false;
        /// <summary>
        /// Message shown in the alert under the form after a failed save; Show, Hide and each
        /// submit attempt reset it to empty.
        /// </summary>
        private string generalError = "";
        
        private string username = "";
        private string password = "";
        /// <summary>
        /// The default of "/" matches what Show sets in add mode and what OnRootPathChanged falls
        /// back to on a null value.
        /// </summary>
        private string rootPath = "/";
        private bool readOnly = false;
        private bool enabled = true;
        
        /// <summary>
        /// Keys are produced by nameof, so they are "username", "password" and "rootPath", the same
        /// literals HasError and GetError are called with in BuildRenderTree; renaming a field
        /// without updating those literals would break the link.
        /// </summary>
        private Dictionary<string, string> errors = new();
        
        /// <summary>
        /// The DavUser passed to Show, or null in add mode; HandleSubmit reads its Password when
        /// the edit form leaves the password blank.
        /// </summary>
        private DavUser? originalUser;

        /// <summary>
        /// Sequence numbers are fixed per source position, which Blazor's diffing relies on, so a
        /// new element needs its own unused number rather than a renumbering of the existing ones.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (isVisible)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "modal-overlay");
                // A click on the dark backdrop closes the modal through HandleOverlayClick, which
                // ignores clicks while saving.
                builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleOverlayClick));
                builder.AddAttribute(3, CssScope);

                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", "webdav-user-modal");
                // Stops clicks inside the dialog from bubbling to the overlay, which would
                // otherwise close it on every click in the form.
                builder.AddEventStopPropagationAttribute(6, "onclick", true);
                builder.AddAttribute(7, CssScope);

                // Header
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "modal-header");
                builder.AddAttribute(10, CssScope);
                builder.OpenElement(11, "h3");
                builder.AddAttribute(12, CssScope);
                builder.OpenElement(13, "i");
                builder.AddAttribute(14, "class", "fas " + (isEditMode ? "fa-user-edit" : "fa-user-plus"));
                builder.AddAttribute(15, CssScope);
                builder.CloseElement();
                builder.AddMarkupContent(16, " ");
                // Localizer returns a LocalizedString, so .Value is taken to render the translated
                // text.
                builder.AddContent(17, (isEditMode ? Localizer["EditWebDAVUser"] : Localizer["AddWebDAVUser"]).Value);
                builder.CloseElement();
                builder.AddMarkupContent(18, " ");
                builder.OpenElement(19, "button");
                builder.AddAttribute(20, "class", "modal-close-btn");
                builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Hide));
                builder.AddAttribute(22, CssScope);
                builder.AddMarkupContent(23, "<i class=\"fas fa-times\" b-gbtikekh9f></i>");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(24, " ");

                // Content
                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "modal-content");
                builder.AddAttribute(27, CssScope);
                builder.OpenElement(28, "form");
                builder.AddAttribute(29, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, HandleSubmit));
                // Prevents the browser's native form submit and page reload; pressing Enter in a
                // field then runs only HandleSubmit.
                builder.AddEventPreventDefaultAttribute(30, "onsubmit", true);
                builder.AddAttribute(31, CssScope);

                // Username
                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "form-group");
                builder.AddAttribute(34, CssScope);
                builder.OpenElement(35, "label");
                builder.AddAttribute(36, "class", "form-label required");
                builder.AddAttribute(37, CssScope);
                builder.AddContent(38, Localizer["Username"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(39, " ");
                builder.OpenElement(40, "input");
                builder.AddAttribute(41, "type", "text");
                builder.AddAttribute(42, "class", "form-control " + (HasError("username") ? "is-invalid" : ""));
                // Both oninput and the onchange binder write username. oninput fires on each
                // keystroke and also clears a stale username error, while the binder covers the
                // change event.
                builder.AddAttribute(43, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnUsernameChanged));
                // In edit mode the username cannot be changed, because the modify request is sent
                // with the name Show loaded from the DavUser.
                builder.AddAttribute(44, "disabled", isEditMode);
                builder.AddAttribute(45, "placeholder", Localizer["EnterUsername"].Value);
                builder.AddAttribute(46, "maxlength", "50");
                builder.AddAttribute(47, "value", BindConverter.FormatValue(username));
                builder.AddAttribute(48, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => username = value, username));
                // Tells the renderer that the onchange binder updates the value attribute, so the
                // value the user typed is kept during diffing.
                builder.SetUpdatesAttributeName("value");
                builder.AddAttribute(49, CssScope);
                builder.CloseElement();
                if (HasError("username"))
                {
                    // Plain invalid-feedback works here because this div directly follows the
                    // is-invalid input as a sibling.
                    builder.OpenElement(50, "div");
                    builder.AddAttribute(51, "class", "invalid-feedback");
                    builder.AddAttribute(52, CssScope);
                    builder.AddContent(53, GetError("username"));
                    builder.CloseElement();
                }
                // The requirements hint appears only when adding, since the username field is
                // disabled in edit mode.
                if (!isEditMode)
                {
                    builder.OpenElement(54, "div");
                    builder.AddAttribute(55, "class", "form-text");
                    builder.AddAttribute(56, CssScope);
                    builder.AddContent(57, Localizer["UsernameRequirements"].Value);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(58, " ");

                // Password
                builder.OpenElement(59, "div");
                builder.AddAttribute(60, "class", "form-group");
                builder.AddAttribute(61, CssScope);
                builder.OpenElement(62, "label");
                builder.AddAttribute(63, "class", "form-label required");
                builder.AddAttribute(64, CssScope);
                builder.AddContent(65, Localizer["Password"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(66, " ");
                builder.OpenElement(67, "div");
                builder.AddAttribute(68, "class", "password-input-container");
                builder.AddAttribute(69, CssScope);
                builder.OpenElement(70, "input");
                // The type switches between text and password on each render, driven by
                // showPassword.
                builder.AddAttribute(71, "type", showPassword ? "text" : "password");
                builder.AddAttribute(72, "class", "form-control " + (HasError("password") ? "is-invalid" : ""));
                builder.AddAttribute(73, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnPasswordChanged));
                // In edit mode the placeholder says that a blank field keeps the current password,
                // matching the fallback in HandleSubmit.
                builder.AddAttribute(74, "placeholder", (isEditMode ? Localizer["LeaveEmptyToKeepCurrentPassword"] : Localizer["EnterPassword"]).Value);
                builder.AddAttribute(75, "maxlength", "100");
                builder.AddAttribute(76, "value", BindConverter.FormatValue(password));
                builder.AddAttribute(77, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => password = value, password));
                builder.SetUpdatesAttributeName("value");
                builder.AddAttribute(78, CssScope);
                builder.CloseElement();
                builder.AddMarkupContent(79, " ");
                builder.OpenElement(80, "button");
                builder.AddAttribute(81, "type", "button");
                builder.AddAttribute(82, "class", "password-toggle-btn");
                builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePasswordVisibility));
                builder.AddAttribute(84, CssScope);
                builder.OpenElement(85, "i");
                builder.AddAttribute(86, "class", "fas " + (showPassword ? "fa-eye-slash" : "fa-eye"));
                builder.AddAttribute(87, CssScope);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                if (HasError("password"))
                {
                    builder.OpenElement(88, "div");
                    // d-block forces the message to show, because the input sits inside
                    // password-input-container and so is not a sibling that could reveal it.
                    builder.AddAttribute(89, "class", "invalid-feedback d-block");
                    builder.AddAttribute(90, CssScope);
                    builder.AddContent(91, GetError("password"));
                    builder.CloseElement();
                }
                builder.OpenElement(92, "div");
                builder.AddAttribute(93, "class", "form-text");
                builder.AddAttribute(94, CssScope);
                builder.AddContent(95, Localizer["PasswordRequirements"].Value);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(96, " ");

                // Root path
                builder.OpenElement(97, "div");
                builder.AddAttribute(98, "class", "form-group");
                builder.AddAttribute(99, CssScope);
                builder.OpenElement(100, "label");
                builder.AddAttribute(101, "class", "form-label required");
                builder.AddAttribute(102, CssScope);
                builder.AddContent(103, Localizer["RootPath"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(104, " ");
                builder.OpenElement(105, "div");
                builder.AddAttribute(106, "class", "input-group");
                builder.AddAttribute(107, CssScope);
                builder.OpenElement(108, "input");
                builder.AddAttribute(109, "type", "text");
                builder.AddAttribute(110, "class", "form-control " + (HasError("rootPath") ? "is-invalid" : ""));
                builder.AddAttribute(111, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnRootPathChanged));
                builder.AddAttribute(112, "placeholder", Localizer["EnterRootPath"].Value);
                builder.AddAttribute(113, "maxlength", "500");
                builder.AddAttribute(114, "value", BindConverter.FormatValue(rootPath));
                builder.AddAttribute(115, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => rootPath = value, rootPath));
                builder.SetUpdatesAttributeName("value");
                builder.AddAttribute(116, CssScope);
                builder.CloseElement();
                builder.AddMarkupContent(117, " ");
                builder.OpenElement(118, "button");
                builder.AddAttribute(119, "type", "button");
                builder.AddAttribute(120, "class", "btn btn-outline-secondary");
                // Sets showFolderSelector; the FolderSelectorModal rendered at the end of this
                // method then becomes visible.
                builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenFolderSelector));
                builder.AddAttribute(122, "title", Localizer["SelectFolder"].Value);
                builder.AddAttribute(123, CssScope);
                builder.AddMarkupContent(124, "<i class=\"fas fa-folder-open\" b-gbtikekh9f></i>");
                builder.CloseElement();
                builder.CloseElement();
                if (HasError("rootPath"))
                {
                    builder.OpenElement(125, "div");
                    builder.AddAttribute(126, "class", "invalid-feedback d-block");
                    builder.AddAttribute(127, CssScope);
                    builder.AddContent(128, GetError("rootPath"));
                    builder.CloseElement();
                }
                builder.OpenElement(129, "div");
                builder.AddAttribute(130, "class", "form-text");
                builder.AddAttribute(131, CssScope);
                builder.AddContent(132, Localizer["RootPathDescription"].Value);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(133, " ");

                // Options
                builder.OpenElement(134, "div");
                builder.AddAttribute(135, "class", "form-group-row");
                builder.AddAttribute(136, CssScope);

                builder.OpenElement(137, "div");
                builder.AddAttribute(138, "class", "form-group");
                builder.AddAttribute(139, CssScope);
                builder.OpenElement(140, "label");
                builder.AddAttribute(141, "class", "checkbox-label");
                builder.AddAttribute(142, CssScope);
                builder.OpenElement(143, "input");
                builder.AddAttribute(144, "type", "checkbox");
                builder.AddAttribute(145, "checked", BindConverter.FormatValue(readOnly));
                // The bool binder turns the checkbox's checked state into readOnly, and
                // SetUpdatesAttributeName keeps the checked attribute in step with it.
                builder.AddAttribute(146, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => readOnly = value, readOnly));
                builder.SetUpdatesAttributeName("checked");
                builder.AddAttribute(147, CssScope);
                builder.CloseElement();
                builder.AddMarkupContent(148, " <span class=\"checkmark\" b-gbtikekh9f></span> ");
                builder.AddContent(149, Localizer["ReadOnlyAccess"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(150, " ");
                builder.OpenElement(151, "div");
                builder.AddAttribute(152, "class", "form-text");
                builder.AddAttribute(153, CssScope);
                builder.AddContent(154, Localizer["ReadOnlyDescription"].Value);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(155, " ");

                builder.OpenElement(156, "div");
                builder.AddAttribute(157, "class", "form-group");
                builder.AddAttribute(158, CssScope);
                builder.OpenElement(159, "label");
                builder.AddAttribute(160, "class", "checkbox-label");
                builder.AddAttribute(161, CssScope);
                builder.OpenElement(162, "input");
                builder.AddAttribute(163, "type", "checkbox");
                builder.AddAttribute(164, "checked", BindConverter.FormatValue(enabled));
                builder.AddAttribute(165, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => enabled = value, enabled));
                builder.SetUpdatesAttributeName("checked");
                builder.AddAttribute(166, CssScope);
                builder.CloseElement();
                builder.AddMarkupContent(167, " <span class=\"checkmark\" b-gbtikekh9f></span> ");
                builder.AddContent(168, Localizer["EnableUser"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(169, " ");
                builder.OpenElement(170, "div");
                builder.AddAttribute(171, "class", "form-text");
                builder.AddAttribute(172, CssScope);
                builder.AddContent(173, Localizer["EnableUserDescription"].Value);
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();

                // Only a non-blank generalError shows the alert, so a failure message stays until
                // the next submit, Show or Hide.
                if (!string.IsNullOrWhiteSpace(generalError))
                {
                    builder.OpenElement(174, "div");
                    builder.AddAttribute(175, "class", "alert alert-danger");
                    builder.AddAttribute(176, "role", "alert");
                    builder.AddAttribute(177, CssScope);
                    builder.AddMarkupContent(178, "<i class=\"fas fa-exclamation-triangle\" b-gbtikekh9f></i> ");
                    builder.OpenElement(179, "span");
                    builder.AddAttribute(180, CssScope);
                    builder.AddContent(181, generalError);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(182, " ");

                // Footer
                builder.OpenElement(183, "div");
                builder.AddAttribute(184, "class", "modal-footer");
                builder.AddAttribute(185, CssScope);
                builder.OpenElement(186, "button");
                builder.AddAttribute(187, "type", "button");
                builder.AddAttribute(188, "class", "btn btn-outline-secondary");
                builder.AddAttribute(189, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Hide));
                builder.AddAttribute(190, CssScope);
                builder.AddContent(191, Localizer["Cancel"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(192, " ");
                builder.OpenElement(193, "button");
                builder.AddAttribute(194, "type", "button");
                builder.AddAttribute(195, "class", "btn btn-primary");
                // The footer button calls HandleSubmit directly because it is type="button" and
                // sits outside the form.
                builder.AddAttribute(196, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleSubmit));
                // Rechecked on every render. For example, adding with the username "ab" keeps the
                // button disabled, because IsFormValid needs at least 3 characters.
                builder.AddAttribute(197, "disabled", !IsFormValid() || isSaving);
                builder.AddAttribute(198, CssScope);
                if (isSaving)
                {
                    builder.AddMarkupContent(199, "<i class=\"fas fa-spinner fa-spin\" b-gbtikekh9f></i>");
                }
                else
                {
                    builder.OpenElement(200, "i");
                    builder.AddAttribute(201, "class", "fas " + (isEditMode ? "fa-save" : "fa-user-plus"));
                    builder.AddAttribute(202, CssScope);
                    builder.CloseElement();
                }
                builder.AddContent(203, (isEditMode ? Localizer["UpdateUser"] : Localizer["AddUser"]).Value);
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }

            // Rendered outside the isVisible block, so its own IsVisible flag alone decides
            // whether it shows. IsLocalFolder is false, and OnClosed resets the flag so the
            // selector can be opened again.
            builder.OpenComponent<FolderSelectorModal>(204);
            builder.AddAttribute(205, "IsVisible", showFolderSelector);
            builder.AddAttribute(206, "IsLocalFolder", false);
            builder.AddAttribute(207, "OnFolderSelected", EventCallback.Factory.Create<string>(this, OnFolderSelected));
            builder.AddAttribute(208, "OnClosed", EventCallback.Factory.Create(this, () => { showFolderSelector = false; }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Parents call this through a component reference, outside any Blazor event, so it ends
        /// with StateHasChanged to trigger the re-render. Passing null, or nothing, opens an empty
        /// add form.
        /// </summary>
        public void Show(DavUser? user = null)
        {
            isEditMode = user != null;
            originalUser = user;
            
            if (isEditMode && user != null)
            {
                username = user.UserName;
                // The stored password is never shown, so an edit starts with a blank password and
                // HandleSubmit fills in the original one if the box stays blank.
                password = "";
                rootPath = user.RootPath;
                readOnly = user.ReadOnly;
                enabled = user.Enabled;
            }
            else
            {
                username = "";
                password = "";
                rootPath = "/";
                readOnly = false;
                enabled = true;
            }
            
            // Clears errors and the general message left from a previous opening, and hides the
            // password again, before showing the modal.
            errors.Clear();
            generalError = "";
            showPassword = false;
            isVisible = true;
            StateHasChanged();
        }

        /// <summary>
        /// Leaves the field values in place; Show overwrites them all the next time it is called.
        /// </summary>
        public void Hide()
        {
            isVisible = false;
            errors.Clear();
            generalError = "";
            StateHasChanged();
        }

        /// <summary>
        /// Only overlay clicks check isSaving; the close and Cancel buttons call Hide directly.
        /// </summary>
        private void HandleOverlayClick()
        {
            if (!isSaving)
            {
                Hide();
            }
        }

        /// <summary>
        /// Runs validation, sends the add or modify request, and either closes the modal with a
        /// success toast or keeps it open with an error.
        /// </summary>
        private async Task HandleSubmit()
        {
            // The isSaving check blocks a second submit, for example from Enter while the first
            // request is still awaiting.
            if (!ValidateForm() || isSaving)
                return;

            isSaving = true;
            generalError = "";
            // Re-renders before the await so the spinner and disabled button appear while the
            // request is in flight.
            StateHasChanged();

            try
            {
                if (isEditMode)
                {
                    // The modify request always carries a password: either the new one typed in,
                    // or originalUser.Password when the box is blank.
                    var modifyRequest = new ModifyDavUserRequest
                    {
                        UserName = username,
                        RootPath = rootPath,
                        ReadOnly = readOnly,
                        Enabled = enabled
                    };
                    
                    // Only set password if it's not empty (for editing)
                    if (!string.IsNullOrWhiteSpace(password))
                    {
                        modifyRequest.Password = password;
                    }
                    else if (originalUser != null)
                    {
                        // Keep the original password if no new password is provided
                        modifyRequest.Password = originalUser.Password;
                    }
                    
                    // An exception from either service call falls through to the catch block,
                    // which leaves the modal open.
                    await CloudDriveService.ModifyDavUserAsync(modifyRequest);
                }
                else
                {
                    var addRequest = new AddDavUserRequest
                    {
                        UserName = username,
                        Password = password,
                        RootPath = rootPath,
                        ReadOnly = readOnly,
                        Enabled = enabled
                    };
                    
                    await CloudDriveService.AddDavUserAsync(addRequest);
                }

                // isEditMode is read here before Hide, and Hide does not change it, so the toast
                // matches the operation that ran; 5000 is passed as the toast duration.
                ToastService.ShowSuccess(isEditMode ? Localizer["UserUpdatedSuccessfully"] : Localizer["UserAddedSuccessfully"], 5000);
                Hide();
                // The callback runs after Hide, so a parent that refreshes its list does so with
                // the modal already closed.
                await OnUserSaved.InvokeAsync();
            }
            catch (Exception ex)
            {
                // The raw exception text goes only to the console; the user sees a localized
                // message.
                Console.WriteLine($"Error saving WebDAV user: {ex.Message}");
                // Starts from a generic add or update error, which the checks below replace when
                // the exception text matches a known phrase.
                generalError = isEditMode ? Localizer["ErrorUpdatingUser"] : Localizer["ErrorAddingUser"];
                
                // Provide specific error messages based on the exception
                if (ex.Message.Contains("already exists") || ex.Message.Contains("duplicate"))
                {
                    // The checks run in order and the first match wins, so "User already exists"
                    // becomes UsernameAlreadyExists even if later words would match other
                    // branches.
                    generalError = Localizer["UsernameAlreadyExists"];
                }
                else if (ex.Message.Contains("invalid") || ex.Message.Contains("Invalid"))
                {
                    // Matching is by exact case, so "Invalid path" and "invalid path" both match
                    // here, while "INVALID" keeps the generic message.
                    generalError = Localizer["InvalidUserData"];
                }
                else if (ex.Message.Contains("permission") || ex.Message.Contains("Permission"))
                {
                    generalError = Localizer["InsufficientPermissions"];
                }
                
                // The same text is shown both as a toast and in the in-form alert.
                ToastService.ShowError(generalError, 5000);
            }
            finally
            {
                // Runs on success and on failure, so the button is enabled again even though the
                // modal may already be hidden.
                isSaving = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Rebuilds errors from scratch on each call, so a fixed field's old message disappears,
        /// and at most one message is kept per field. It returns true only when no messages were
        /// recorded.
        /// </summary>
        private bool ValidateForm()
        {
            errors.Clear();
            
            if (string.IsNullOrWhiteSpace(username))
            {
                errors[nameof(username)] = Localizer["UsernameRequired"];
            }
            else if (!System.Text.RegularExpressions.Regex.IsMatch(username, @"^[a-zA-Z0-9_]+$"))
            {
                // Only ASCII letters, digits and underscores pass; for example "john_doe" is
                // accepted and "john.doe" or "jöhn" are rejected.
                errors[nameof(username)] = Localizer["UsernameInvalidCharacters"];
            }
            
            // Password validation - required for new users, optional for editing
            if (!isEditMode || !string.IsNullOrWhiteSpace(password))
            {
                // This block runs when adding, or when editing with a password typed in. A blank
                // password while editing skips it, meaning "keep the current one".
                if (string.IsNullOrWhiteSpace(password))
                {
                    errors[nameof(password)] = Localizer["PasswordRequired"];
                }
                else if (password.Length > 100)
                {
                    // Longer than 100 characters is rejected, matching the input's maxlength of
                    // 100.
                    errors[nameof(password)] = Localizer["PasswordTooLong"];
                }
            }
            
            if (string.IsNullOrWhiteSpace(rootPath))
            {
                errors[nameof(rootPath)] = Localizer["RootPathRequired"];
            }
            else if (!rootPath.StartsWith("/"))
            {
                // The path must begin with a slash; for example "data" fails and "/data" passes.
                errors[nameof(rootPath)] = Localizer["RootPathMustStartWithSlash"];
            }

            // Re-renders so the is-invalid classes and feedback messages match the new errors.
            StateHasChanged();
            return errors.Count == 0;
        }

        /// <summary>
        /// Decides whether the footer button is enabled and records no errors. When adding it needs
        /// a username of at least 3 characters, a non-blank password and a root path starting with
        /// "/"; when editing the password may be blank.
        /// </summary>
        private bool IsFormValid()
        {
            return !string.IsNullOrWhiteSpace(username) &&
                   username.Length >= 3 &&
                   (!isEditMode || !string.IsNullOrWhiteSpace(password) || string.IsNullOrWhiteSpace(password)) &&
                   (!string.IsNullOrWhiteSpace(password) || isEditMode) &&
                   !string.IsNullOrWhiteSpace(rootPath) &&
                   rootPath.StartsWith("/");
        }

        private bool HasError(string fieldName)
        {
            return errors.ContainsKey(fieldName);
        }

        private string GetError(string fieldName)
        {
            // Returns an empty string for a field with no error, although the render code only
            // calls this after HasError is true.
            return errors.TryGetValue(fieldName, out var error) ? error : "";
        }

        /// <summary>
        /// Runs on every keystroke. It clears only the username error, leaving the others until the
        /// next validation.
        /// </summary>
        private void OnUsernameChanged(ChangeEventArgs e)
        {
            username = e.Value?.ToString() ?? "";
            if (errors.ContainsKey(nameof(username)))
            {
                errors.Remove(nameof(username));
                StateHasChanged();
            }
        }

        private void OnPasswordChanged(ChangeEventArgs e)
        {
            password = e.Value?.ToString() ?? "";
            if (errors.ContainsKey(nameof(password)))
            {
                errors.Remove(nameof(password));
                StateHasChanged();
            }
        }

        private void OnRootPathChanged(ChangeEventArgs e)
        {
            // A null value falls back to "/" here, while the username and password handlers fall
            // back to an empty string.
            rootPath = e.Value?.ToString() ?? "/";
            if (errors.ContainsKey(nameof(rootPath)))
            {
                errors.Remove(nameof(rootPath));
                StateHasChanged();
            }
        }

        /// <summary>
        /// Flips only the input type and icon; the password value itself stays the same.
        /// </summary>
        private void TogglePasswordVisibility()
        {
            showPassword = !showPassword;
            StateHasChanged();
        }

        /// <summary>
        /// Read by the FolderSelectorModal render at the end of BuildRenderTree; only the OnClosed
        /// callback sets it back to false.
        /// </summary>
        private bool showFolderSelector = false;

        private void OpenFolderSelector()
        {
            showFolderSelector = true;
        }

        /// <summary>
        /// Replaces the root path with the chosen folder and drops any root path error, then
        /// re-renders so the input shows the new value.
        /// </summary>
        private void OnFolderSelected(string selectedPath)
        {
            rootPath = selectedPath;
            if (errors.ContainsKey(nameof(rootPath)))
            {
                errors.Remove(nameof(rootPath));
            }
            StateHasChanged();
        }
    }
}
