/*
 * Renders a Bootstrap-style modal dialog that collects a shared-link URL and an optional password,
 * then passes them with CurrentPath to CloudDriveService.AddSharedLinkAsync. The parent controls
 * visibility through IsVisible and IsVisibleChanged, while a private isVisible copy drives the
 * actual markup so the dialog can hide itself at once. The URL is checked on every keystroke and
 * again before submit, and that check also enables or disables the submit button. On success the
 * dialog briefly shows a message, closes itself, and raises OnSharedLinkAdded so the parent can
 * refresh.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using CloudDriveModern.Resources;
using CloudDriveModern.Services;

namespace CloudDriveModern.Shared
{
    public class AddSharedLinkModal : ComponentBase
    {
        /// <summary>
        /// Both injected services are assigned by the framework before the first render; the
        /// null-forgiving initializers only silence nullable warnings.
        /// </summary>
        [Inject] private IStringLocalizer<SharedResources> Localizer { get; set; } = null!;
        [Inject] private CloudDriveService CloudDriveService { get; set; } = null!;

        [Parameter] public bool IsVisible { get; set; }
        [Parameter] public EventCallback<bool> IsVisibleChanged { get; set; }
        /// <summary>
        /// Raised only after a successful add, and only after IsVisibleChanged(false) has already
        /// been raised.
        /// </summary>
        [Parameter] public EventCallback OnSharedLinkAdded { get; set; }
        /// <summary>
        /// Sent unchanged as the target folder argument of AddSharedLinkAsync.
        /// </summary>
        [Parameter] public string CurrentPath { get; set; } = "/";

        private string sharedLinkUrl = string.Empty;
        private string sharedPassword = string.Empty;
        private string errorMessage = string.Empty;
        private string successMessage = string.Empty;
        private string urlError = string.Empty;
        /// <summary>
        /// Local copy of IsVisible that the markup reads; CloseModal sets it to false immediately
        /// instead of waiting for the parent to pass the new parameter back.
        /// </summary>
        private bool isVisible = false;
        /// <summary>
        /// True while a submit is in flight, including the 1.5 second success pause; it disables
        /// both footer buttons and blocks re-entry into SubmitAsync.
        /// </summary>
        private bool isProcessing = false;

        /// <summary>
        /// Adds Bootstrap's is-invalid class to the URL input whenever ValidateUrl has stored a
        /// message.
        /// </summary>
        private string urlValidationClass => !string.IsNullOrEmpty(urlError) ? "is-invalid" : "";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are literal constants so Blazor's diff can match elements across
            // renders; the ones inside the conditional blocks must stay unique, or the diff would
            // pair unrelated nodes.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "modal fade " + (isVisible ? "show" : ""));
            builder.AddAttribute(2, "id", "addSharedLinkModal");
            builder.AddAttribute(3, "tabindex", "-1");
            builder.AddAttribute(4, "style", "display: " + (isVisible ? "block" : "none"));
            builder.AddAttribute(5, "aria-hidden", !isVisible);

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "modal-dialog modal-dialog-centered");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "modal-content");

            // Header
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "modal-header");
            builder.OpenElement(12, "h5");
            builder.AddAttribute(13, "class", "modal-title");
            builder.AddMarkupContent(14, "<i class=\"fas fa-share me-2\"></i>");
            builder.AddContent(15, Localizer["AddSharedLink"].Value);
            builder.CloseElement();
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "type", "button");
            builder.AddAttribute(18, "class", "btn-close");
            builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
            builder.AddAttribute(20, "aria-label", "Close");
            builder.CloseElement();
            builder.CloseElement();

            // Body
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "modal-body");
            builder.OpenElement(23, "form");
            // With preventDefault, pressing Enter in the form runs SubmitAsync without a browser
            // page reload.
            builder.AddAttribute(24, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SubmitAsync));
            builder.AddEventPreventDefaultAttribute(25, "onsubmit", true);

            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "mb-3");
            builder.OpenElement(28, "label");
            builder.AddAttribute(29, "for", "sharedLinkUrl");
            builder.AddAttribute(30, "class", "form-label");
            builder.AddContent(31, Localizer["SharedLinkUrl"].Value);
            builder.AddContent(32, " *");
            builder.CloseElement();
            builder.OpenElement(33, "input");
            builder.AddAttribute(34, "type", "url");
            builder.AddAttribute(35, "class", "form-control " + urlValidationClass);
            builder.AddAttribute(36, "id", "sharedLinkUrl");
            // Each keystroke updates sharedLinkUrl and revalidates, so the error text and the
            // submit button state follow typing rather than waiting for blur.
            builder.AddAttribute(37, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnUrlInput));
            builder.AddAttribute(38, "required");
            builder.AddAttribute(39, "placeholder", Localizer["EnterSharedLinkUrl"].Value);
            builder.AddAttribute(40, "value", BindConverter.FormatValue(sharedLinkUrl));
            // The change binder writes the same field as the input handler;
            // SetUpdatesAttributeName tells Blazor that this handler keeps the value attribute
            // current.
            builder.AddAttribute(41, "onchange", EventCallback.Factory.CreateBinder(this, value => { sharedLinkUrl = value; }, sharedLinkUrl));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            if (!string.IsNullOrEmpty(urlError))
            {
                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", "invalid-feedback d-block");
                builder.AddContent(44, urlError);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "mb-3");
            builder.OpenElement(47, "label");
            builder.AddAttribute(48, "for", "sharedPassword");
            builder.AddAttribute(49, "class", "form-label");
            builder.AddContent(50, Localizer["SharedPassword"].Value);
            builder.AddContent(51, " (");
            builder.AddContent(52, Localizer["Optional"].Value);
            builder.AddContent(53, ")");
            builder.CloseElement();
            builder.OpenElement(54, "input");
            builder.AddAttribute(55, "type", "password");
            builder.AddAttribute(56, "class", "form-control");
            builder.AddAttribute(57, "id", "sharedPassword");
            builder.AddAttribute(58, "placeholder", Localizer["EnterSharedPassword"].Value);
            builder.AddAttribute(59, "value", BindConverter.FormatValue(sharedPassword));
            builder.AddAttribute(60, "onchange", EventCallback.Factory.CreateBinder(this, value => { sharedPassword = value; }, sharedPassword));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "form-text");
            builder.AddContent(63, Localizer["SharedPasswordHelp"].Value);
            builder.CloseElement();
            builder.CloseElement();

            if (!string.IsNullOrEmpty(errorMessage))
            {
                builder.OpenElement(64, "div");
                builder.AddAttribute(65, "class", "alert alert-danger alert-dismissible fade show");
                builder.AddAttribute(66, "role", "alert");
                builder.AddMarkupContent(67, "<i class=\"fas fa-exclamation-triangle me-2\"></i>");
                builder.AddContent(68, errorMessage);
                builder.OpenElement(69, "button");
                builder.AddAttribute(70, "type", "button");
                builder.AddAttribute(71, "class", "btn-close");
                // Clearing the message is enough to remove the alert, because an EventCallback
                // handler re-renders the component afterwards.
                builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { errorMessage = string.Empty; }));
                builder.CloseElement();
                builder.CloseElement();
            }

            if (!string.IsNullOrEmpty(successMessage))
            {
                builder.OpenElement(73, "div");
                builder.AddAttribute(74, "class", "alert alert-success alert-dismissible fade show");
                builder.AddAttribute(75, "role", "alert");
                builder.AddMarkupContent(76, "<i class=\"fas fa-check-circle me-2\"></i>");
                builder.AddContent(77, successMessage);
                builder.OpenElement(78, "button");
                builder.AddAttribute(79, "type", "button");
                builder.AddAttribute(80, "class", "btn-close");
                builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { successMessage = string.Empty; }));
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();

            // Footer
            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "modal-footer");
            builder.OpenElement(84, "button");
            builder.AddAttribute(85, "type", "button");
            builder.AddAttribute(86, "class", "btn btn-secondary");
            builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
            builder.AddAttribute(88, "disabled", isProcessing);
            builder.AddContent(89, Localizer["Cancel"].Value);
            builder.CloseElement();
            builder.OpenElement(90, "button");
            builder.AddAttribute(91, "type", "button");
            builder.AddAttribute(92, "class", "btn btn-primary");
            builder.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitAsync));
            // IsFormValid runs ValidateUrl here as well, so rendering the footer also refreshes
            // urlError for the current URL value.
            builder.AddAttribute(94, "disabled", isProcessing || !IsFormValid());
            if (isProcessing)
            {
                builder.AddMarkupContent(95, "<span class=\"spinner-border spinner-border-sm me-2\" role=\"status\" aria-hidden=\"true\"></span>");
            }
            else
            {
                builder.AddMarkupContent(96, "<i class=\"fas fa-plus me-2\"></i>");
            }
            builder.AddContent(97, Localizer["AddSharedLink"].Value);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            if (isVisible)
            {
                // The backdrop is emitted as a sibling after the modal div, and only while it is
                // shown.
                builder.AddMarkupContent(98, "<div class=\"modal-backdrop fade show\"></div>");
            }
        }

        /// <summary>
        /// Acts only when the parameter differs from the local copy, so re-renders that pass the
        /// same value keep what the user typed; a switch from hidden to shown clears the form.
        /// </summary>
        protected override void OnParametersSet()
        {
            if (isVisible != IsVisible)
            {
                isVisible = IsVisible;
                if (isVisible)
                {
                    ResetForm();
                }
            }
        }

        /// <summary>
        /// Clears all input, messages and the processing flag so each opening starts empty.
        /// </summary>
        private void ResetForm()
        {
            sharedLinkUrl = string.Empty;
            sharedPassword = string.Empty;
            errorMessage = string.Empty;
            successMessage = string.Empty;
            urlError = string.Empty;
            isProcessing = false;
        }

        private void OnUrlInput(ChangeEventArgs e)
        {
            sharedLinkUrl = e.Value?.ToString() ?? string.Empty;
            ValidateUrl();
        }

        private void ValidateUrl()
        {
            urlError = string.Empty;
            
            if (string.IsNullOrWhiteSpace(sharedLinkUrl))
            {
                urlError = Localizer["SharedLinkUrlRequired"];
                return;
            }

            // Basic URL validation
            if (!Uri.TryCreate(sharedLinkUrl, UriKind.Absolute, out var uri) || 
                (uri.Scheme != "http" && uri.Scheme != "https"))
            {
                urlError = Localizer["InvalidSharedLinkUrl"];
                return;
            }
        }

        /// <summary>
        /// The extra whitespace check mirrors the first test in ValidateUrl, so an empty or blank
        /// URL is never reported as valid.
        /// </summary>
        private bool IsFormValid()
        {
            ValidateUrl();
            return string.IsNullOrEmpty(urlError) && !string.IsNullOrWhiteSpace(sharedLinkUrl);
        }

        /// <summary>
        /// Reached from the form submit and from the footer button; the guard drops calls while a
        /// request is pending, so a double click sends only one request.
        /// </summary>
        private async Task SubmitAsync()
        {
            if (!IsFormValid() || isProcessing)
                return;

            isProcessing = true;
            // Earlier messages are cleared so that only the outcome of this attempt is shown.
            errorMessage = string.Empty;
            successMessage = string.Empty;

            try
            {
                var result = await CloudDriveService.AddSharedLinkAsync(
                    sharedLinkUrl, 
                    string.IsNullOrWhiteSpace(sharedPassword) ? null : sharedPassword,
                    CurrentPath);

                if (result.Success)
                {
                    successMessage = Localizer["SharedLinkAddedSuccessfully"];
                    
                    // isProcessing stays true during this pause, so the buttons stay disabled
                    // while the success alert is visible.
                    await Task.Delay(1500); // Show success message briefly
                    // The dialog is closed first, and the parent is then notified through
                    // OnSharedLinkAdded.
                    await CloseModal();
                    await OnSharedLinkAdded.InvokeAsync();
                }
                else
                {
                    // The service's own message takes priority; the localized generic text is used
                    // only when it returns none.
                    errorMessage = result.ErrorMessage ?? Localizer["SharedLinkAddFailed"];
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DEBUG] Exception adding shared link: {ex.Message}");
                // The raw exception text is shown in the dialog, and the debug line goes to the
                // console.
                errorMessage = ex.Message;
            }
            finally
            {
                // Runs on success, failure and exception alike, so the buttons are always enabled
                // again.
                isProcessing = false;
            }
        }

        /// <summary>
        /// Hides the dialog locally and tells the parent through IsVisibleChanged, which keeps a
        /// two-way binding in step.
        /// </summary>
        private async Task CloseModal()
        {
            isVisible = false;
            await IsVisibleChanged.InvokeAsync(false);
        }
    }
}
