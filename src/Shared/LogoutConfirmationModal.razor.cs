/*
 * Renders a Bootstrap modal that asks the user to confirm logout, offers a choice between the two
 * LogoutType options and reports that choice through OnLogoutConfirmed. Two fields hold the only
 * state. The radio buttons write selectedLogoutType, which also shows a warning only for
 * FullLogout, and isLoggingOut is set while the parent's callback runs. ShowAsync resets both
 * fields, while Cancel and the header close button dismiss the modal through Bootstrap's
 * data-bs-dismiss without touching them.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Extensions.Localization;
using CloudDriveModern.Resources;

namespace CloudDriveModern.Shared
{
    public class LogoutConfirmationModal : ComponentBase
    {
        [Parameter] public EventCallback<LogoutType> OnLogoutConfirmed { get; set; }

        [Inject] private IStringLocalizer<SharedResources> Localizer { get; set; } = null!;

        /// <summary>
        /// ShowAsync restores this default, so a choice left over from an earlier dismissed dialog
        /// does not carry over into the next one.
        /// </summary>
        private LogoutType selectedLogoutType = LogoutType.WebClientOnly;
        /// <summary>
        /// True only while OnLogoutConfirmed is running. It disables the confirm button, replaces
        /// its label with a spinner and makes ConfirmLogout ignore repeat clicks.
        /// </summary>
        private bool isLoggingOut = false;

        public enum LogoutType
        {
            WebClientOnly,  // 登出Web客户端
            FullLogout     // 完全登出
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            // Together with aria-hidden, these Bootstrap classes start the dialog hidden.
            // Bootstrap controls whether it is visible, not a Blazor flag, so this markup is
            // rendered on every pass.
            builder.AddAttribute(1, "class", "modal fade");
            builder.AddAttribute(2, "id", "logoutModal");
            builder.AddAttribute(3, "tabindex", "-1");
            builder.AddAttribute(4, "aria-labelledby", "logoutModalLabel");
            builder.AddAttribute(5, "aria-hidden", "true");

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "modal-dialog modal-dialog-centered");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "modal-content");

            // Header
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "modal-header");
            builder.OpenElement(12, "h5");
            builder.AddAttribute(13, "class", "modal-title");
            builder.AddAttribute(14, "id", "logoutModalLabel");
            builder.AddMarkupContent(15, "<i class=\"fas fa-sign-out-alt me-2\"></i> ");
            builder.AddContent(16, Localizer["ConfirmLogout"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(17, "<button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"modal\" aria-label=\"Close\"></button>");
            builder.CloseElement();

            // Body
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "modal-body");
            builder.OpenElement(20, "p");
            builder.AddAttribute(21, "class", "mb-3");
            builder.AddContent(22, Localizer["LogoutMessage"].Value);
            builder.CloseElement();

            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "logout-options");

            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "logout-option");
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "form-check");
            builder.OpenElement(29, "input");
            builder.AddAttribute(30, "class", "form-check-input");
            builder.AddAttribute(31, "type", "radio");
            // Both radios share this name, so the browser lets only one be checked; the onchange
            // callbacks keep selectedLogoutType in step with it.
            builder.AddAttribute(32, "name", "logoutType");
            builder.AddAttribute(33, "id", "webClientLogout");
            // This component is the receiver, so a change re-renders it. That updates both checked
            // attributes and adds or removes the FullLogout warning.
            builder.AddAttribute(34, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => selectedLogoutType = LogoutType.WebClientOnly));
            // Given a bool value, Blazor emits checked when it is true and omits the attribute
            // when it is false.
            builder.AddAttribute(35, "checked", selectedLogoutType == LogoutType.WebClientOnly);
            builder.CloseElement();
            builder.OpenElement(36, "label");
            builder.AddAttribute(37, "class", "form-check-label");
            builder.AddAttribute(38, "for", "webClientLogout");
            builder.OpenElement(39, "strong");
            builder.AddContent(40, Localizer["LogoutWebClientOnly"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(41, "p");
            builder.AddAttribute(42, "class", "option-description");
            builder.AddContent(43, Localizer["LogoutWebClientDescription"].Value);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "logout-option");
            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "form-check");
            builder.OpenElement(48, "input");
            builder.AddAttribute(49, "class", "form-check-input");
            builder.AddAttribute(50, "type", "radio");
            builder.AddAttribute(51, "name", "logoutType");
            builder.AddAttribute(52, "id", "fullLogout");
            builder.AddAttribute(53, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => selectedLogoutType = LogoutType.FullLogout));
            builder.AddAttribute(54, "checked", selectedLogoutType == LogoutType.FullLogout);
            builder.CloseElement();
            builder.OpenElement(55, "label");
            builder.AddAttribute(56, "class", "form-check-label");
            builder.AddAttribute(57, "for", "fullLogout");
            builder.OpenElement(58, "strong");
            builder.AddContent(59, Localizer["LogoutFromCloudFS"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(60, "p");
            builder.AddAttribute(61, "class", "option-description");
            builder.AddContent(62, Localizer["LogoutFromCloudFSDescription"].Value);
            builder.CloseElement();
            // Selecting the second radio re-renders with this warning block; selecting the first
            // radio removes it again.
            if (selectedLogoutType == LogoutType.FullLogout)
            {
                builder.OpenElement(63, "div");
                builder.AddAttribute(64, "class", "alert alert-warning mt-2");
                builder.AddMarkupContent(65, "<i class=\"fas fa-exclamation-triangle me-2\"></i> ");
                builder.OpenElement(66, "strong");
                builder.AddContent(67, Localizer["Warning"].Value);
                builder.AddContent(68, ":");
                builder.CloseElement();
                builder.AddContent(69, " ");
                builder.AddContent(70, Localizer["LogoutFullWarning"].Value);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            // Footer
            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "modal-footer");
            builder.OpenElement(73, "button");
            builder.AddAttribute(74, "type", "button");
            builder.AddAttribute(75, "class", "btn btn-secondary");
            // Cancel closes the modal only through Bootstrap; no C# runs, so the current selection
            // stays as it was.
            builder.AddAttribute(76, "data-bs-dismiss", "modal");
            builder.AddContent(77, Localizer["Cancel"].Value);
            builder.CloseElement();
            builder.AddContent(78, " ");
            builder.OpenElement(79, "button");
            builder.AddAttribute(80, "type", "button");
            builder.AddAttribute(81, "class", "btn btn-danger");
            builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmLogout));
            // Blazor omits disabled when the value is false and emits it while a logout is
            // running, so the browser blocks clicks in addition to the guard in ConfirmLogout.
            builder.AddAttribute(83, "disabled", isLoggingOut);
            if (isLoggingOut)
            {
                builder.AddMarkupContent(84, "<span class=\"spinner-border spinner-border-sm me-2\" role=\"status\" aria-hidden=\"true\"></span>");
                builder.AddContent(85, Localizer["LoggingOut"].Value);
                builder.AddContent(86, "...");
            }
            else
            {
                builder.AddMarkupContent(87, "<i class=\"fas fa-sign-out-alt me-2\"></i>");
                builder.AddContent(88, Localizer["Logout"].Value);
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Prepares the dialog for a fresh use by resetting the selection to WebClientOnly and
        /// clearing the busy flag; the method itself makes no call that opens the modal.
        /// </summary>
        public async Task ShowAsync()
        {
            selectedLogoutType = LogoutType.WebClientOnly;
            isLoggingOut = false;
            
            // 确保组件已渲染
            await Task.Delay(1);
            // Queues a render so the reset selection and button label reach the DOM.
            StateHasChanged();
        }

        private async Task ConfirmLogout()
        {
            // A second click that arrives while the first is still awaiting the callback returns
            // at once, so the parent is called once per confirmation.
            if (isLoggingOut) return;
            
            isLoggingOut = true;
            // Rendering before the await makes the spinner and the disabled button visible while
            // the parent does its work.
            StateHasChanged();
            
            try
            {
                // Passes the current selection. If the handler throws, the exception propagates
                // after the finally block has run.
                await OnLogoutConfirmed.InvokeAsync(selectedLogoutType);
            }
            finally
            {
                // Resetting in finally makes the button usable again whether the callback
                // succeeded or failed.
                isLoggingOut = false;
                StateHasChanged();
            }
        }
    }
}
