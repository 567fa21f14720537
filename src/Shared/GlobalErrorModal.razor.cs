/*
 * Renders a dismissible error dialog whose title, icon, troubleshooting list and extra footer
 * button depend on ErrorType, and renders nothing while IsVisible is false. The overlay, the
 * header X and the footer Close button share one callback that hides the dialog and then invokes
 * OnClose. Clicks inside the dialog box are stopped from bubbling, so they never reach the
 * overlay. The Upgrade and Refresh buttons first run that same close step and only then move to
 * the membership view or reload the browser page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Extensions.Localization;
using CloudDriveModern.Resources;
using CloudDriveModern.Services;

namespace CloudDriveModern.Shared
{
    public class GlobalErrorModal : ComponentBase
    {
        [Parameter] public bool IsVisible { get; set; }
        [Parameter] public EventCallback OnClose { get; set; }
        [Parameter] public string ErrorMessage { get; set; } = "";
        [Parameter] public GlobalErrorType ErrorType { get; set; }

        [Inject] private ViewService ViewService { get; set; } = null!;
        [Inject] private IStringLocalizer<SharedResources> Localizer { get; set; } = null!;
        [Inject] private IJSRuntime JSRuntime { get; set; } = null!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Returning early leaves the render tree empty, so no overlay exists in the DOM; the
            // parent must pass IsVisible true again to show the dialog.
            if (!IsVisible)
            {
                return;
            }

            // This component is the receiver, so it re-renders after CloseModal finishes; with
            // IsVisible now false, that render draws nothing.
            var closeCallback = EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal);

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "modal-overlay");
            builder.AddAttribute(2, "onclick", closeCallback);

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "modal-container error-modal");
            // Keeps clicks on the dialog box from bubbling to the overlay's onclick; without it,
            // any click on the text would close the dialog.
            builder.AddEventStopPropagationAttribute(5, "onclick", true);

            // Header
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "modal-header error-header");
            builder.OpenElement(8, "h3");
            builder.AddMarkupContent(9, "<i class=\"fas fa-exclamation-triangle me-2\"></i> ");
            builder.AddContent(10, GetErrorTitle());
            builder.CloseElement();
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "class", "modal-close-btn");
            builder.AddAttribute(13, "onclick", closeCallback);
            builder.AddMarkupContent(14, "<i class=\"fas fa-times\"></i>");
            builder.CloseElement();
            builder.CloseElement();

            // Content
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "modal-content error-content");

            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "error-icon");
            // NetworkConnection gets a red wifi icon and PermissionDenied a yellow lock. Every
            // other ErrorType value gets a red exclamation circle, and each branch has its own
            // sequence number.
            if (ErrorType == GlobalErrorType.NetworkConnection)
            {
                builder.AddMarkupContent(19, "<i class=\"fas fa-wifi text-danger\"></i>");
            }
            else if (ErrorType == GlobalErrorType.PermissionDenied)
            {
                builder.AddMarkupContent(20, "<i class=\"fas fa-lock text-warning\"></i>");
            }
            else
            {
                builder.AddMarkupContent(21, "<i class=\"fas fa-exclamation-circle text-danger\"></i>");
            }
            builder.CloseElement();

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "error-message");
            builder.OpenElement(24, "h4");
            builder.AddContent(25, GetErrorTitle());
            builder.CloseElement();
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "error-message-text");
            builder.OpenElement(28, "p");
            // AddContent writes the message as a text node, so any HTML in ErrorMessage shows
            // literally rather than as markup.
            builder.AddContent(29, ErrorMessage);
            builder.CloseElement();
            builder.CloseElement();

            // The troubleshooting list appears only for network errors; the colon after its
            // heading is appended as separate text.
            if (ErrorType == GlobalErrorType.NetworkConnection)
            {
                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "error-suggestions");
                builder.OpenElement(32, "h5");
                builder.AddContent(33, Localizer["TroubleshootingSteps"].Value);
                builder.AddContent(34, ":");
                builder.CloseElement();
                builder.OpenElement(35, "ul");
                builder.OpenElement(36, "li");
                builder.AddContent(37, Localizer["CheckCloudDriveServiceRunning"].Value);
                builder.CloseElement();
                builder.OpenElement(38, "li");
                builder.AddContent(39, Localizer["CheckNetworkConnection"].Value);
                builder.CloseElement();
                builder.OpenElement(40, "li");
                builder.AddContent(41, Localizer["TryRefreshingPage"].Value);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // Footer
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "modal-footer error-footer");
            // At most one action button comes before Close: Upgrade for PermissionDenied, Refresh
            // for NetworkConnection, and none for other types.
            if (ErrorType == GlobalErrorType.PermissionDenied)
            {
                builder.OpenElement(44, "button");
                builder.AddAttribute(45, "class", "btn btn-warning me-2");
                builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateToMembership));
                builder.AddMarkupContent(47, "<i class=\"fas fa-arrow-up me-1\"></i>");
                builder.AddContent(48, Localizer["UpgradePlan"].Value);
                builder.CloseElement();
            }
            else if (ErrorType == GlobalErrorType.NetworkConnection)
            {
                builder.OpenElement(49, "button");
                builder.AddAttribute(50, "class", "btn btn-primary me-2");
                builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshPage));
                builder.AddMarkupContent(52, "<i class=\"fas fa-sync-alt me-1\"></i>");
                builder.AddContent(53, Localizer["RefreshPage"].Value);
                builder.CloseElement();
            }
            builder.OpenElement(54, "button");
            builder.AddAttribute(55, "class", "btn btn-secondary");
            builder.AddAttribute(56, "onclick", closeCallback);
            builder.AddContent(57, Localizer["Close"].Value);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// The title is used twice, as the header and as the body heading. Any ErrorType other than
        /// the two named ones falls back to the generic Error key, and the LocalizedString converts
        /// implicitly to string.
        /// </summary>
        private string GetErrorTitle()
        {
            return ErrorType switch
            {
                GlobalErrorType.NetworkConnection => Localizer["ConnectionError"]!,
                GlobalErrorType.PermissionDenied => Localizer["PermissionDenied"]!,
                _ => Localizer["Error"]!
            };
        }

        /// <summary>
        /// Hiding locally before awaiting OnClose means the re-render after the click is empty. An
        /// EventCallback with no delegate completes without doing anything.
        /// </summary>
        private async Task CloseModal()
        {
            IsVisible = false;
            await OnClose.InvokeAsync();
        }

        private async Task NavigateToMembership()
        {
            // Closing is awaited first, so the parent's OnClose handler runs while the current
            // view is still in place.
            await CloseModal();
            ViewService.NavigateToView("membership");
        }

        private async Task RefreshPage()
        {
            await CloseModal();
            // JS interop resolves the dotted identifier from window, so this calls
            // window.location.reload and reloads the whole page.
            await JSRuntime.InvokeVoidAsync("location.reload");
        }
    }
}
