/*
 * Shows the promotions for one cloud account as a Blazor component whose markup is built in code:
 * a spinner while loading, an error or empty message, or tabs and a card for the selected
 * promotion. OnInitializedAsync calls LoadPromotions, which fetches the list from
 * CloudDriveService and selects the first item. BuildRenderTree then reads promotions,
 * currentPromotion, selectedIndex, agreed and errorMessage to decide what to draw. Agreeing to the
 * rules reveals a QR code for the current promotion's Url that is drawn by JavaScript, and the
 * purchase button reports the action before handing off to the parent or the membership view.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using CloudDriveModern.Services;
using CloudDriveModern.Resources;
using Microsoft.Extensions.Localization;
using CloudDriveSrv.Protos;

namespace CloudDriveModern.Components
{
    /// <summary>
    /// Keeps all view state in private fields and relies on Blazor re-rendering after lifecycle
    /// methods and event handlers. Handlers call StateHasChanged themselves where the DOM must
    /// change before they continue.
    /// </summary>
    public class PromotionComponent : ComponentBase, IDisposable
    {
        /// <summary>
        /// Added as a bare attribute to every element and also written inline inside each markup
        /// fragment, so both spellings must stay equal for every element to carry the same marker.
        /// </summary>
        private const string CssScope = "b-je1rux1e5o";

        [Inject]
        private IJSRuntime JSRuntime { get; set; } = null!;

        [Inject]
        private ViewService ViewService { get; set; } = null!;

        [Inject]
        private IStringLocalizer<SharedResources> Localizer { get; set; } = null!;
        
        /// <summary>
        /// Supplies the promotion list at load time and receives the purchase report, so failures
        /// from either call end up in errorMessage.
        /// </summary>
        [Inject]
        private CloudDriveService CloudDriveService { get; set; } = null!;

        /// <summary>
        /// Passed unchanged to both GetPromotionsByCloudAsync and SendPromotionActionAsync, so the
        /// list shown and the action reported name the same cloud; it is only read during
        /// initialization, so a later change does not reload the list.
        /// </summary>
        [Parameter]
        public string CloudName { get; set; } = "115open";

        /// <summary>
        /// May be null; it is forwarded as is with the purchase report.
        /// </summary>
        [Parameter]
        public string? CloudUser { get; set; }

        /// <summary>
        /// When a parent binds this, it replaces the default navigation to the membership view
        /// after a purchase.
        /// </summary>
        [Parameter]
        public EventCallback OnPurchaseCompleted { get; set; }

        /// <summary>
        /// Starts empty and is replaced as a whole by LoadPromotions, so the empty-state branch
        /// shows if the service returns nothing.
        /// </summary>
        private List<Promotion> promotions = new();
        /// <summary>
        /// Kept in step with selectedIndex: SelectPromotion sets both together, and the initial
        /// index 0 matches promotions[0] chosen at load.
        /// </summary>
        private Promotion? currentPromotion;
        /// <summary>
        /// True from construction so the first render, which happens before the load completes,
        /// shows the spinner.
        /// </summary>
        private bool isLoading = true;
        private int selectedIndex = 0;
        /// <summary>
        /// Any non-null value replaces the whole view with the alert, taking precedence over the
        /// promotions; it is set by load or purchase failures and is not reset anywhere in this
        /// component.
        /// </summary>
        private string? errorMessage;
        /// <summary>
        /// Only ever switches from false to true, so the QR section stays shown and the agreement
        /// section stays hidden across tab switches.
        /// </summary>
        private bool agreed = false;
        private bool isDisposed = false;

        /// <summary>
        /// Sequence numbers are fixed per source position so Blazor's diff can match elements
        /// between renders; reusing the same numbers inside the loops is expected because each
        /// iteration has the same structure.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "promotion-container");
            builder.AddAttribute(2, CssScope);
            // Branches are checked in order: loading, then error, then empty list, then content.
            // For example, a failed load leaves promotions empty and errorMessage set, and the
            // error branch wins.
            if (isLoading)
            {
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "loading-container");
                builder.AddAttribute(5, CssScope);
                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "spinner-border text-primary");
                builder.AddAttribute(8, "role", "status");
                builder.AddAttribute(9, CssScope);
                builder.OpenElement(10, "span");
                builder.AddAttribute(11, "class", "visually-hidden");
                builder.AddAttribute(12, CssScope);
                builder.AddContent(13, Localizer["Loading"].Value);
                builder.AddContent(14, "...");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(15, "\n            ");
                builder.OpenElement(16, "p");
                builder.AddAttribute(17, "class", "loading-text");
                builder.AddAttribute(18, CssScope);
                builder.AddContent(19, Localizer["LoadingPromotions"].Value);
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (errorMessage != null)
            {
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "error-container");
                builder.AddAttribute(22, CssScope);
                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "class", "alert alert-danger");
                builder.AddAttribute(25, CssScope);
                builder.AddMarkupContent(26, "<i class=\"fas fa-exclamation-triangle\" b-je1rux1e5o></i>\n                ");
                builder.AddContent(27, errorMessage);
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (promotions == null || !promotions.Any())
            {
                builder.OpenElement(28, "div");
                builder.AddAttribute(29, "class", "empty-state");
                builder.AddAttribute(30, CssScope);
                builder.AddMarkupContent(31, "<div class=\"empty-icon\" b-je1rux1e5o><i class=\"fas fa-gift\" b-je1rux1e5o></i></div>\n            ");
                builder.OpenElement(32, "h3");
                builder.AddAttribute(33, CssScope);
                builder.AddContent(34, Localizer["NoPromotionsAvailable"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(35, "\n            ");
                builder.OpenElement(36, "p");
                builder.AddAttribute(37, CssScope);
                builder.AddContent(38, Localizer["NoPromotionsDescription"].Value);
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // A single promotion gets no tab bar, so the .tabs-container element that
                // OnAgreeClicked scrolls to exists only with two or more promotions.
                if (promotions.Count > 1)
                {
                    builder.OpenElement(39, "div");
                    builder.AddAttribute(40, "class", "promotion-tabs");
                    builder.AddAttribute(41, CssScope);
                    builder.OpenElement(42, "div");
                    builder.AddAttribute(43, "class", "tabs-container");
                    builder.AddAttribute(44, CssScope);
                    for (int i = 0; i < promotions.Count; i++)
                    {
                        // Copies the loop variable so each click lambda captures its own value;
                        // capturing i directly would leave every button holding promotions.Count
                        // and indexing past the end.
                        int index = i;
                        builder.OpenElement(45, "button");
                        // The inactive case leaves a trailing space, e.g. "tab-button " versus
                        // "tab-button active" for the tab at selectedIndex.
                        builder.AddAttribute(46, "class", "tab-button " + (index == selectedIndex ? "active" : ""));
                        builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectPromotion(index)));
                        builder.AddAttribute(48, CssScope);
                        builder.AddContent(49, promotions[index].Title);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "class", "promotion-card");
                builder.AddAttribute(52, CssScope);
                builder.OpenElement(53, "div");
                builder.AddAttribute(54, "class", "card-header");
                builder.AddAttribute(55, CssScope);
                builder.OpenElement(56, "h2");
                builder.AddAttribute(57, "class", "promotion-title");
                builder.AddAttribute(58, CssScope);
                // When this branch runs the list is non-empty, so LoadPromotions has already set
                // currentPromotion to promotions[0].
                builder.AddContent(59, currentPromotion?.Title);
                builder.CloseElement();
                // Omits the subtitle paragraph for both a null and an empty SubTitle.
                if (!string.IsNullOrEmpty(currentPromotion?.SubTitle))
                {
                    builder.OpenElement(60, "p");
                    builder.AddAttribute(61, "class", "promotion-subtitle");
                    builder.AddAttribute(62, CssScope);
                    builder.AddContent(63, currentPromotion.SubTitle);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(64, "\n\n            ");
                builder.OpenElement(65, "div");
                builder.AddAttribute(66, "class", "card-body");
                builder.AddAttribute(67, CssScope);
                // The QR section is rendered above the rules only after agreement, so the
                // container element it holds does not exist in the DOM before that.
                if (agreed)
                {
                    builder.OpenElement(68, "div");
                    builder.AddAttribute(69, "class", "qr-section");
                    builder.AddAttribute(70, CssScope);
                    builder.OpenElement(71, "div");
                    builder.AddAttribute(72, "class", "qr-container");
                    // This id must match the string that RenderQRCode passes to generateQRCode and
                    // uses in its existence check.
                    builder.AddAttribute(73, "id", "cloud115-qr-container");
                    // Clicking the QR code also opens the same Url in a new tab, through OpenLink.
                    builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenLink));
                    builder.AddAttribute(75, CssScope);
                    builder.CloseElement();
                    builder.AddMarkupContent(76, "\n                        ");
                    builder.OpenElement(77, "div");
                    builder.AddAttribute(78, "class", "qr-instructions");
                    builder.AddAttribute(79, CssScope);
                    builder.OpenElement(80, "p");
                    builder.AddAttribute(81, "class", "instruction-text");
                    builder.AddAttribute(82, CssScope);
                    builder.AddContent(83, Localizer["Cloud115QRInstructions"].Value);
                    builder.CloseElement();
                    builder.AddMarkupContent(84, "\n                            ");
                    builder.OpenElement(85, "button");
                    builder.AddAttribute(86, "class", "btn btn-success btn-lg w-100");
                    builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PurchaseFinished));
                    builder.AddAttribute(88, CssScope);
                    builder.AddMarkupContent(89, "<i class=\"fas fa-credit-card\" b-je1rux1e5o></i>\n                                ");
                    builder.AddContent(90, Localizer["PurchaseCompleted"].Value);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.OpenElement(91, "div");
                builder.AddAttribute(92, "class", "rules-section");
                builder.AddAttribute(93, CssScope);
                builder.OpenElement(94, "h3");
                builder.AddAttribute(95, "class", "rules-title");
                builder.AddAttribute(96, CssScope);
                builder.AddMarkupContent(97, "<i class=\"fas fa-list-check\" b-je1rux1e5o></i>\n                        ");
                builder.AddContent(98, Localizer["PromotionRules"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(99, "\n                    ");
                builder.OpenElement(100, "div");
                builder.AddAttribute(101, "class", "rules-content");
                builder.AddAttribute(102, CssScope);
                // Each non-empty line of Rules becomes one item; with no rules the section keeps
                // its heading but has no items.
                foreach (var rule in GetCurrentRules())
                {
                    builder.OpenElement(103, "div");
                    builder.AddAttribute(104, "class", "rule-item");
                    builder.AddAttribute(105, CssScope);
                    builder.AddMarkupContent(106, "<i class=\"fas fa-coins text-primary\" b-je1rux1e5o></i>\n                                ");
                    builder.OpenElement(107, "span");
                    builder.AddAttribute(108, CssScope);
                    builder.AddContent(109, rule);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                // The notices section, heading included, is skipped entirely when there are no
                // notice lines; GetCurrentNotices splits the text again for the loop below.
                if (GetCurrentNotices().Any())
                {
                    builder.OpenElement(110, "div");
                    builder.AddAttribute(111, "class", "notices-section");
                    builder.AddAttribute(112, CssScope);
                    builder.OpenElement(113, "h3");
                    builder.AddAttribute(114, "class", "notices-title");
                    builder.AddAttribute(115, CssScope);
                    builder.AddMarkupContent(116, "<i class=\"fas fa-exclamation-triangle\" b-je1rux1e5o></i>\n                            ");
                    builder.AddContent(117, Localizer["ImportantNotices"].Value);
                    builder.CloseElement();
                    builder.AddMarkupContent(118, "\n                        ");
                    builder.OpenElement(119, "div");
                    builder.AddAttribute(120, "class", "notices-content");
                    builder.AddAttribute(121, CssScope);
                    foreach (var notice in GetCurrentNotices())
                    {
                        builder.OpenElement(122, "div");
                        builder.AddAttribute(123, "class", "notice-item");
                        builder.AddAttribute(124, CssScope);
                        builder.AddMarkupContent(125, "<i class=\"fas fa-warning text-warning\" b-je1rux1e5o></i>\n                                    ");
                        builder.OpenElement(126, "span");
                        builder.AddAttribute(127, CssScope);
                        builder.AddContent(128, notice);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
                // The agreement button appears only until it is clicked, after which the QR
                // section above takes its place.
                if (!agreed)
                {
                    builder.OpenElement(129, "div");
                    builder.AddAttribute(130, "class", "agreement-section");
                    builder.AddAttribute(131, CssScope);
                    builder.OpenElement(132, "div");
                    builder.AddAttribute(133, "class", "agreement-content");
                    builder.AddAttribute(134, CssScope);
                    builder.OpenElement(135, "p");
                    builder.AddAttribute(136, "class", "agreement-text");
                    builder.AddAttribute(137, CssScope);
                    builder.AddContent(138, Localizer["ReadAndAgreeRules"].Value);
                    builder.CloseElement();
                    builder.AddMarkupContent(139, "\n                            ");
                    builder.OpenElement(140, "button");
                    builder.AddAttribute(141, "class", "btn btn-primary btn-lg w-100");
                    builder.AddAttribute(142, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAgreeClicked));
                    builder.AddAttribute(143, CssScope);
                    builder.AddMarkupContent(144, "<i class=\"fas fa-check\" b-je1rux1e5o></i>\n                                ");
                    builder.AddContent(145, Localizer["AgreeAndContinue"].Value);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Runs once when the component is first initialized; Blazor renders once before the await
        /// completes and again after this method returns.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                await LoadPromotions();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Cloud115Promotions: OnInitializedAsync failed: {ex.Message}");
                errorMessage = Localizer["FailedToLoadPromotions"];
            }
            finally
            {
                // Clearing the flag in finally ends the spinner whether loading succeeded or
                // failed, so the error or content branch can show.
                isLoading = false;
            }
        }

        private async Task LoadPromotions()
        {
            try
            {
                // CloudName chooses which promotions come back; the call is awaited before
                // anything is selected.
                var basePromotions = await CloudDriveService.GetPromotionsByCloudAsync(CloudName);
                
                // Copied into a List so the tabs and SelectPromotion can index it by position.
                promotions = basePromotions.ToList();
                
                if (promotions.Any())
                {
                    // Selects the first promotion so the card has content without any click,
                    // matching the initial selectedIndex of 0.
                    currentPromotion = promotions[0];
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Cloud115Promotions: LoadPromotions failed: {ex.Message}");
                // The LocalizedString is stored as its text, and the error branch of the render
                // shows it in place of the card.
                errorMessage = Localizer["FailedToLoadPromotions"];
            }
        }


        /// <summary>
        /// Called from a tab button with that tab's captured index, which is always inside the list
        /// because the buttons are built from it.
        /// </summary>
        private async Task SelectPromotion(int index)
        {
            selectedIndex = index;
            currentPromotion = promotions[index];
            
            // 如果已经同意协议，重新渲染二维码
            if (agreed)
            {
                // The QR container stays in place while agreed is true, so the code for the newly
                // selected promotion can be drawn into it before the re-render.
                await RenderQRCode();
            }
            
            // Requests a render so the active tab class, title, rules and notices follow the new
            // selection.
            StateHasChanged();
        }

        /// <summary>
        /// Handles the agree button; the order matters because the QR container only exists after
        /// agreed has been rendered.
        /// </summary>
        private async Task OnAgreeClicked()
        {
            agreed = true;
            // Queues the render that adds the qr-container div; the 100 ms delay after it gives
            // that render time to reach the DOM so generateQRCode can find the element by id.
            StateHasChanged();
            
            // Wait for DOM to update
            await Task.Delay(100);
            
            await RenderQRCode();

            // After rendering the QR code, scroll the tabs to the very top
            try
            {
                // Scrolls the first element with class tabs-container to the top of the viewport;
                // the optional chaining makes it do nothing when there is a single promotion and
                // no tab bar.
                await JSRuntime.InvokeVoidAsync("eval", @"document.querySelector('.tabs-container')?.scrollIntoView({ behavior: 'auto', block: 'start' })");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] PromotionComponent: Failed to scroll card header into view: {ex.Message}");
            }
        }

        /// <summary>
        /// Draws nothing and only logs when there is no current promotion or its Url is null or
        /// empty; JavaScript failures are logged and not rethrown, so the click handlers that call
        /// it carry on.
        /// </summary>
        private async Task RenderQRCode()
        {
            if (currentPromotion != null && !string.IsNullOrEmpty(currentPromotion.Url))
            {
                try
                {
                    // Hands the container id and Url to a page-level JavaScript function named
                    // generateQRCode, which must be loaded before agreement.
                    await JSRuntime.InvokeVoidAsync("generateQRCode", "cloud115-qr-container", currentPromotion.Url);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[ERROR] Cloud115Promotions: Failed to render QR code: {ex.Message}");
                    // Try to check if element exists
                    try
                    {
                        var elementExists = await JSRuntime.InvokeAsync<bool>("eval", "document.getElementById('cloud115-qr-container') !== null");
                    }
                    catch (Exception checkEx)
                    {
                        Console.WriteLine($"[ERROR] Cloud115Promotions: Failed to check element existence: {checkEx.Message}");
                    }
                }
            }
            else
            {
                // Logs which of the two values was missing, printing "null" for an absent
                // promotion or Url.
                Console.WriteLine($"[DEBUG] Cloud115Promotions: Cannot render QR code - promotion: {currentPromotion?.Title ?? "null"}, URL: {currentPromotion?.Url ?? "null"}");
            }
        }

        /// <summary>
        /// Handles clicks on the QR container and does nothing without a non-empty Url.
        /// </summary>
        private async Task OpenLink()
        {
            if (currentPromotion != null && !string.IsNullOrEmpty(currentPromotion.Url))
            {
                try
                {
                    // The interop identifier resolves against window, so this calls window.open
                    // with the Url and a new-tab target.
                    await JSRuntime.InvokeVoidAsync("open", currentPromotion.Url, "_blank");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[ERROR] Cloud115Promotions: Failed to open link: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Reports the purchase first; if that call throws, neither the callback nor the navigation
        /// runs and the error message replaces the view on the next render.
        /// </summary>
        private async Task PurchaseFinished()
        {
            try
            {
                // Sends a null Id when no promotion is selected, together with the possibly null
                // CloudUser.
                await CloudDriveService.SendPromotionActionAsync(CloudName, CloudUser, currentPromotion?.Id);
                // A bound parent callback takes over entirely; without one the app switches to the
                // membership view.
                if (OnPurchaseCompleted.HasDelegate)
                {
                    await OnPurchaseCompleted.InvokeAsync();
                }
                else
                {
                    ViewService.NavigateToView("membership");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Cloud115Promotions: PurchaseFinished failed: {ex.Message}");
                // Shown through the error branch once Blazor re-renders after this handler
                // completes.
                errorMessage = Localizer["FailedToUpdatePromotion"];
            }
        }

        /// <summary>
        /// Splits Rules on line feeds and drops empty pieces, so "Spend 10\n\nGet 5" gives ["Spend
        /// 10", "Get 5"]; a null promotion or empty text yields an empty list.
        /// </summary>
        private List<string> GetCurrentRules()
        {
            if (currentPromotion == null || string.IsNullOrEmpty(currentPromotion.Rules))
                return new List<string>();
            
            return currentPromotion.Rules.Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>
        /// Works like GetCurrentRules but reads Notice, so "A\nB" gives two notice items and an
        /// empty Notice hides the whole notices section.
        /// </summary>
        private List<string> GetCurrentNotices()
        {
            if (currentPromotion == null || string.IsNullOrEmpty(currentPromotion.Notice))
                return new List<string>();
            
            return currentPromotion.Notice.Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        public void Dispose()
        {
            if (!isDisposed)
            {
                isDisposed = true;
            }
        }

    }
}
