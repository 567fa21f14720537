/*
 * Builds the whole Membership page by writing Blazor render-tree frames directly, with no Razor
 * markup. BuildRenderTree shows one of three states. While isLoading is set it shows a spinner.
 * When AccountStatus is null it shows an error card. Otherwise it shows the account header,
 * optional warning and feature panels, the activation and plan sections, and the promotion
 * banners. Modal dialogs are layered on top, each driven by its own show flag. Small helpers open
 * elements with the shared scope attribute and wrap each section in a region, so every section
 * numbers its frames from 0. Clicks are routed through ClickCallback to the handlers, which mutate
 * the flags and fields these methods read on the next render.
 */
using Grpc.Core;
using CloudDriveSrv.Protos;
using CloudDriveModern.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Services;
using Google.Protobuf.Collections;
using Google.Protobuf.WellKnownTypes;
using System;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.Extensions.Localization;
using System.Linq;

namespace CloudDriveModern.Pages
{
    public partial class Membership : ComponentBase, IDisposable
    {
        /// <summary>
        /// Attribute name stamped on every element this component emits, either through OpenScoped
        /// or by hand inside raw markup strings. Scoped CSS rules keyed on this attribute only
        /// match elements that carry it, so any new element must get it too.
        /// </summary>
        private const string CssScope = "b-x9cg1vu8bf";

        /// <summary>
        /// Each top-level section gets its own fixed sequence number (7 to 22) and opens its own
        /// region, so the diff can match frames between renders even when sections appear or
        /// disappear. The numbers start at 7 because OpenScoped at 4 consumes 4, 5 and 6.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The PageTitle component gets its text through a ChildContent fragment. The fragment
            // asks RuntimeInfoService for the title built from the localized "Membership" string.
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder =>
            {
                titleBuilder.AddContent(2, RuntimeInfoService.GetPageTitle(Localize("Membership")));
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\n\n");
            // Outer container for the page body; it stays open until the CloseElement after the
            // payment modal check, so the four modals rendered before that point are nested inside
            // it.
            OpenScoped(builder, 4, "div", "membership-container");
            // The order of checks matters. isLoading wins even if AccountStatus is already set,
            // and the content branch below dereferences AccountStatus freely, so it must only run
            // after the null check.
            if (isLoading)
            {
                RenderLoadingState(builder, 7);
            }
            else if (AccountStatus == null)
            {
                RenderErrorState(builder, 8);
            }
            else
            {
                RenderAccountHeader(builder, 9);
                // The expiration banner appears only when HasExpiringPlan() returns true; the
                // header still shows per-plan expiry dates either way.
                if (HasExpiringPlan())
                {
                    RenderExpirationWarning(builder, 10);
                }
                // The features panel is skipped entirely when the account has no roles, rather
                // than showing every feature as disabled.
                if (AccountStatus.AccountRoles.Count > 0)
                {
                    RenderCurrentFeatures(builder, 11);
                }
                // The activation form is tied to the plan list: when plans is empty, neither the
                // activation input nor the plan grid renders.
                if (plans.Count > 0)
                {
                    RenderActivationSection(builder, 12);
                    RenderPlans(builder, 13);
                }
                // Promotion banners render whenever account status loaded, independent of roles or
                // plans.
                RenderPromotionBanners(builder, 14);
            }
            // These modals are independent flags, so more than one can be visible at once if a
            // handler sets several; each sits inside the page container.
            if (showBalanceLogModal)
            {
                RenderBalanceLogModal(builder, 15);
            }
            if (showTransferBalanceModal)
            {
                RenderTransferBalanceModal(builder, 16);
            }
            if (showTransferConfirmModal)
            {
                RenderTransferConfirmModal(builder, 17);
            }
            // RenderPaymentModal and its helpers dereference selectedPlan without checks, so this
            // null guard is what keeps the payment dialog from throwing when the flag is set
            // before a plan is chosen.
            if (showPaymentPanel && selectedPlan != null)
            {
                RenderPaymentModal(builder, 18);
            }
            // Closes the page container opened at sequence 4; the modals below render as siblings
            // of it rather than inside it.
            builder.CloseElement();
            if (showAliyunPromotionModal)
            {
                RenderAliyunPromotionModal(builder, 19);
            }
            if (showCloud115PromotionModal)
            {
                RenderCloud115PromotionModal(builder, 20);
            }
            if (showActivationConfirmModal)
            {
                RenderActivationConfirmModal(builder, 21);
            }
            if (showReferralModal)
            {
                RenderReferralModal(builder, 22);
            }
        }

        /// <summary>
        /// Looks the key up through the Localizer indexer and returns it as a plain string, so
        /// callers can concatenate and compare it.
        /// </summary>
        private string Localize(string key) => Localizer[key];

        /// <summary>
        /// Returns raw HTML, not an encoded string, so the result must go through AddMarkupContent
        /// and the argument must only be fixed Font Awesome class names. Example: Icon("fa-spinner
        /// fa-spin") yields an i element with class "fas fa-spinner fa-spin" plus the scope
        /// attribute.
        /// </summary>
        private static string Icon(string iconClasses) => $"<i class=\"fas {iconClasses}\" {CssScope}></i>";

        /// <summary>
        /// Wrapping the handler in an EventCallback with this component as receiver makes Blazor
        /// re-render the component after the handler runs, which is how flag changes in handlers
        /// show up.
        /// </summary>
        private EventCallback<MouseEventArgs> ClickCallback(Action handler) => EventCallback.Factory.Create<MouseEventArgs>(this, handler);

        /// <summary>
        /// Async overload: Blazor re-renders once when the task yields and again when it completes,
        /// so handlers can set a processing flag before awaiting and the spinner appears.
        /// </summary>
        private EventCallback<MouseEventArgs> ClickCallback(Func<Task> handler) => EventCallback.Factory.Create<MouseEventArgs>(this, handler);

        /// <summary>
        /// Opens an element and leaves it open; the caller must issue the matching CloseElement. It
        /// always reserves three sequence numbers: sequence for the element, sequence+1 for class
        /// and sequence+2 for the scope attribute. Callers therefore step by 3, e.g. OpenScoped at
        /// 0 followed by the next frame at 3.
        /// </summary>
        private static void OpenScoped(RenderTreeBuilder builder, int sequence, string elementName, string cssClass = null)
        {
            builder.OpenElement(sequence, elementName);
            // When cssClass is null the class attribute is simply omitted, but sequence+1 stays
            // reserved so numbering does not shift between calls with and without a class.
            if (cssClass != null)
            {
                builder.AddAttribute(sequence + 1, "class", cssClass);
            }
            // A name-only attribute; Blazor renders it as a valueless attribute, matching the raw
            // markup strings that embed CssScope the same way.
            builder.AddAttribute(sequence + 2, CssScope);
        }

        /// <summary>
        /// Opens, fills and closes one element, using four sequence numbers (sequence to
        /// sequence+3). Example: AddScopedText at 7 uses 7–10, which is why the next frame in
        /// RenderLoadingState is 11. Content goes through AddContent, so text is HTML-encoded.
        /// </summary>
        private static void AddScopedText(RenderTreeBuilder builder, int sequence, string elementName, string cssClass, object content)
        {
            OpenScoped(builder, sequence, elementName, cssClass);
            builder.AddContent(sequence + 3, content);
            builder.CloseElement();
        }

        /// <summary>
        /// Hand-written equivalent of two-way binding on a string field. It uses sequence and
        /// sequence+1. The value attribute is formatted with the given culture; null means the
        /// binder's default. The event handler calls setter with the parsed text.
        /// </summary>
        private void AddValueBinding(RenderTreeBuilder builder, int sequence, string eventName, string value, Action<string> setter, CultureInfo culture)
        {
            // For a string value the formatter returns the text unchanged, so culture only matters
            // for the transfer amount, which passes InvariantCulture.
            builder.AddAttribute(sequence, "value", BindConverter.FormatValue(value, culture));
            // The binder receives the current value as its existing-value argument and calls
            // setter with the browser's new text. The eventName chosen by the caller decides
            // timing: oninput fires on every keystroke, onchange on commit.
            builder.AddAttribute(sequence + 1, eventName, EventCallback.Factory.CreateBinder(this, setter, value, culture));
            // Must follow the event attribute it refers to; it tells the renderer this event
            // already updated the element's value in the browser, so the next diff does not
            // overwrite what the user is typing.
            builder.SetUpdatesAttributeName("value");
        }

        /// <summary>
        /// Renders a button whose icon markup is raw HTML and whose text is encoded. The region
        /// resets numbering, so the internal 0–6 never collide with the caller's numbers.
        /// </summary>
        private static void RenderIconButton(RenderTreeBuilder builder, int sequence, string cssClass, EventCallback<MouseEventArgs> onClick, string iconMarkup, string text, bool disabled = false)
        {
            builder.OpenRegion(sequence);
            OpenScoped(builder, 0, "button", cssClass);
            builder.AddAttribute(3, "onclick", onClick);
            // A false bool attribute is omitted from the DOM by Blazor, so passing disabled=false
            // yields an enabled button rather than disabled="False".
            builder.AddAttribute(4, "disabled", disabled);
            builder.AddMarkupContent(5, iconMarkup);
            builder.AddContent(6, text);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Shared alert box for the activation, transfer, confirmation and coupon messages. success
        /// only switches the icon between a check and a warning triangle; the colour comes from the
        /// cssClass the caller builds.
        /// </summary>
        private static void RenderAlert(RenderTreeBuilder builder, int sequence, string cssClass, bool success, string message)
        {
            builder.OpenRegion(sequence);
            OpenScoped(builder, 0, "div", cssClass);
            OpenScoped(builder, 3, "i", "fas " + (success ? "fa-check-circle" : "fa-exclamation-triangle"));
            builder.CloseElement();
            builder.AddMarkupContent(6, "\n");
            builder.AddContent(7, message);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Full-page placeholder shown while isLoading is set; it has no buttons, so it clears only
        /// when the flag is reset.
        /// </summary>
        private void RenderLoadingState(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            OpenScoped(builder, 0, "div", "loading-overlay");
            OpenScoped(builder, 3, "div", "loading-content");
            // Static spinner markup written as one raw string; elements created this way bypass
            // OpenScoped, so the scope attribute is inserted into the string by hand.
            builder.AddMarkupContent(6, $"<div class=\"loading-spinner\" {CssScope}><div class=\"spinner\" {CssScope}></div></div>\n");
            AddScopedText(builder, 7, "h3", null, Localize("LoadingMembership"));
            builder.AddMarkupContent(11, "\n");
            OpenScoped(builder, 12, "p");
            builder.AddContent(15, Localize("FetchingYourAccountInformation"));
            builder.AddContent(16, "...");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Shown when loading finished but AccountStatus is still null. It offers a retry through
        /// RefreshAccountStatus and a link home.
        /// </summary>
        private void RenderErrorState(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            OpenScoped(builder, 0, "div", "error-state");
            OpenScoped(builder, 3, "div", "error-card");
            builder.AddMarkupContent(6, $"<div class=\"error-icon\" {CssScope}>{Icon("fa-exclamation-triangle")}</div>\n");
            AddScopedText(builder, 7, "h2", null, Localize("Membership Unavailable"));
            builder.AddMarkupContent(11, "\n");
            AddScopedText(builder, 12, "p", null, Localize("WeCantLoadYourMembershipInformation"));
            builder.AddMarkupContent(16, "\n");
            OpenScoped(builder, 17, "div", "error-actions");
            // Retry reuses the same RefreshAccountStatus handler as the header's refresh button,
            // so both paths share one reload routine.
            RenderIconButton(builder, 20, "btn btn-primary", ClickCallback(RefreshAccountStatus), Icon("fa-sync-alt") + "\n", Localize("Retry"));
            builder.AddMarkupContent(21, "\n");
            // Navigates to the site root with the NavigationManager; no state on this page is
            // reset first.
            RenderIconButton(builder, 22, "btn btn-outline", ClickCallback(() => Navigation.NavigateTo("/")), Icon("fa-home") + "\n", Localize("Go Home"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Renders the user name, plan badges, optional expiry dates, balance and quick-action
        /// buttons. It reads AccountStatus without null checks, relying on BuildRenderTree having
        /// taken the content branch.
        /// </summary>
        private void RenderAccountHeader(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            OpenScoped(builder, 0, "div", "modern-header");
            OpenScoped(builder, 3, "div", "header-content");
            OpenScoped(builder, 6, "div", "user-section");
            OpenScoped(builder, 9, "div", "user-avatar-modern");
            // The avatar icon class comes entirely from AccountStatusService.GetMembershipIcon, so
            // it must return "fas ..."-style classes.
            OpenScoped(builder, 12, "i", AccountStatusService.GetMembershipIcon(AccountStatus));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(15, "\n");
            OpenScoped(builder, 16, "div", "user-details");
            AddScopedText(builder, 19, "h1", "user-name", AccountStatus.UserName);
            builder.AddMarkupContent(23, "\n");
            OpenScoped(builder, 24, "div", "plan-badges");
            // Each badge reuses sequence numbers 27–30 in every iteration, so the diff matches
            // badges by position in the list.
            foreach (var accountPlan in GetValidPlans())
            {
                // The badge whose plan equals AccountStatus.AccountPlan under == is marked
                // "primary"; every other valid plan is "secondary".
                AddScopedText(builder, 27, "span", "modern-badge " + (accountPlan == AccountStatus.AccountPlan ? "primary" : "secondary"), accountPlan.Description);
            }
            builder.CloseElement();
            // The expiry block is emitted only when at least one valid plan has an EndTime; plans
            // without one are filtered out again inside the loop, so permanent plans never get an
            // expiry line.
            if (GetValidPlans().Any(p => p.EndTime != null))
            {
                OpenScoped(builder, 31, "div", "expiry-info");
                foreach (var accountPlan in GetValidPlans().Where(p => p.EndTime != null))
                {
                    // The span's class gets an extra token from GetExpirationClass, chosen from
                    // the plan's EndTime, so styling can differ by how close expiry is.
                    OpenScoped(builder, 34, "span", "expiry-text " + GetExpirationClass(accountPlan.EndTime));
                    builder.AddContent(37, accountPlan.Description);
                    builder.AddContent(38, " ");
                    builder.AddContent(39, Localize("Expires"));
                    builder.AddContent(40, " ");
                    // Timestamp.ToDateTime returns a UTC DateTime, formatted here without
                    // conversion as, for example, "Mar 05, 2025", with month names from the
                    // current culture.
                    builder.AddContent(41, accountPlan.EndTime.ToDateTime().ToString("MMM dd, yyyy"));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(42, "\n");
            OpenScoped(builder, 43, "div", "actions-section");
            OpenScoped(builder, 46, "div", "balance-modern");
            OpenScoped(builder, 49, "span", "balance-amount");
            // The currency sign is fixed markup; the number after it uses "N2" with the current
            // culture, e.g. 1234.5 shows as "1,234.50" under en-US.
            builder.AddMarkupContent(52, "¥");
            builder.AddContent(53, AccountStatus.AccountBalance.ToString("N2"));
            builder.CloseElement();
            builder.AddMarkupContent(54, "\n");
            AddScopedText(builder, 55, "span", "balance-label", Localize("Balance"));
            builder.CloseElement();
            builder.AddMarkupContent(59, "\n");
            OpenScoped(builder, 60, "div", "quick-actions");
            RenderActionButton(builder, 63, "action-btn", ClickCallback(ShowBalanceLog), Localize("BillingHistory"), "fa-history");
            builder.AddMarkupContent(64, "\n");
            RenderActionButton(builder, 65, "action-btn", ClickCallback(ShowTransferBalance), Localize("TransferBalance"), "fa-exchange-alt");
            // The referral button changes role: with a partner code it copies it, without one it
            // requests a code. The two branches use different sequence numbers (66 and 67), so
            // switching replaces the button instead of patching its handler.
            if (!string.IsNullOrEmpty(AccountStatus.PartnerReferralCode))
            {
                RenderActionButton(builder, 66, "action-btn", ClickCallback(CopyReferralCode), Localize("Referral"), "fa-share-alt");
            }
            else
            {
                // Disabled while isProcessingReferral is set, so a second request cannot start
                // before the first finishes.
                RenderActionButton(builder, 67, "action-btn", ClickCallback(GetReferralCode), Localize("GetReferral"), "fa-gift", isProcessingReferral);
            }
            // Extra "refresh-btn" class; it calls the same handler as the error state's Retry.
            RenderActionButton(builder, 68, "action-btn refresh-btn", ClickCallback(RefreshAccountStatus), Localize("Refresh"), "fa-sync-alt");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Icon-only button. Its only visible label is the title attribute, so the localized title
        /// string doubles as the tooltip.
        /// </summary>
        private static void RenderActionButton(RenderTreeBuilder builder, int sequence, string cssClass, EventCallback<MouseEventArgs> onClick, string title, string iconName, bool disabled = false)
        {
            builder.OpenRegion(sequence);
            OpenScoped(builder, 0, "button", cssClass);
            builder.AddAttribute(3, "onclick", onClick);
            builder.AddAttribute(4, "disabled", disabled);
            builder.AddAttribute(5, "title", title);
            builder.AddMarkupContent(6, Icon(iconName));
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Static banner; every piece of its text comes from the "PlanExpiringWarning" resource.
        /// </summary>
        private void RenderExpirationWarning(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            OpenScoped(builder, 0, "div", "expiration-warning-banner");
            OpenScoped(builder, 3, "div", "warning-content");
            builder.AddMarkupContent(6, Icon("fa-exclamation-triangle") + "\n");
            AddScopedText(builder, 7, "span", null, Localize("PlanExpiringWarning"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Lists each feature and shows the current account's limit or on/off state for it. Each
        /// row's value is a lambda run by RenderFeatureRow inside that row's region. The lambdas
        /// start at sequence 20 because RenderFeatureRow itself uses 0–19, its last OpenScoped at
        /// 17 consuming 17–19.
        /// </summary>
        private void RenderCurrentFeatures(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            OpenScoped(builder, 0, "div", "features-modern-panel");
            OpenScoped(builder, 3, "div", "panel-header");
            OpenScoped(builder, 6, "div", "header-content");
            builder.AddMarkupContent(9, $"<div class=\"header-icon\" {CssScope}>{Icon("fa-star")}</div>\n");
            OpenScoped(builder, 10, "div", "header-text");
            AddScopedText(builder, 13, "h2", null, Localize("Features"));
            builder.AddMarkupContent(17, "\n");
            AddScopedText(builder, 18, "p", null, Localize("Your current plan features and limits"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(22, "\n");
            OpenScoped(builder, 23, "div", "features-grid-modern");
            OpenScoped(builder, 26, "div", "features-table-header");
            builder.AddContent(29, Localize("Features"));
            builder.AddContent(30, " - ");
            builder.AddContent(31, Localize("Your current plan features and limits"));
            builder.CloseElement();
            builder.AddMarkupContent(32, "\n");

            OpenScoped(builder, 33, "div", "features-section");
            AddScopedText(builder, 36, "div", "section-header", Localize("Core Features"));
            builder.AddMarkupContent(40, "\n");
            OpenScoped(builder, 41, "div", "feature-rows-container");
            // The two limit rows show whatever strings GetMaxCloudAccounts and GetMaxMountPoints
            // return; RenderLimitValue only picks the styling.
            RenderFeatureRow(builder, 44, "cloud", "fa-cloud", Localize("Max Cloud Accounts"), Localize("Connected cloud storage accounts"),
                b => RenderLimitValue(b, 20, GetMaxCloudAccounts()));
            builder.AddMarkupContent(45, "\n\n");
            RenderFeatureRow(builder, 46, "storage", "fa-hdd", Localize("Max Mount Points"), Localize("Local storage mount points"),
                b => RenderLimitValue(b, 20, GetMaxMountPoints()));
            builder.AddMarkupContent(47, "\n\n");
            // Backup is looked up under the "max_backups" key but shown only as enabled or
            // disabled, not as a count.
            RenderFeatureRow(builder, 48, "backup", "fa-cloud-upload-alt", Localize("Multi-cloud Backup"), Localize("Automated cloud backups"),
                b => RenderStatusIndicator(b, 20, IsFeatureEnabled("max_backups")));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(49, "\n\n");

            OpenScoped(builder, 50, "div", "features-section");
            AddScopedText(builder, 53, "div", "section-header", Localize("Advanced Features"));
            builder.AddMarkupContent(57, "\n");
            OpenScoped(builder, 58, "div", "feature-rows-container");
            RenderFeatureRow(builder, 61, "speed", "fa-rocket", Localize("Fast Cross Transfer"), Localize("High-speed cross-cloud transfer"),
                b => RenderStatusIndicator(b, 20, IsFeatureEnabled("enable_fast_transfer")));
            builder.AddMarkupContent(62, "\n\n");
            RenderFeatureRow(builder, 63, "notification", "fa-bell", Localize("File Change Notification"), Localize("Real-time file change alerts"),
                b => RenderStatusIndicator(b, 20, IsFeatureEnabled("enable_file_notify")));
            builder.AddMarkupContent(64, "\n\n");
            RenderFeatureRow(builder, 65, "security", "fa-shield-alt", Localize("Process Blacklist"), Localize("Process access control"),
                b => RenderStatusIndicator(b, 20, IsFeatureEnabled("enable_process_blacklist")));
            builder.AddMarkupContent(66, "\n\n");
            RenderFeatureRow(builder, 67, "limit", "fa-tachometer-alt", Localize("Transfer Rate Limit"), Localize("Bandwidth management controls"),
                b => RenderStatusIndicator(b, 20, IsFeatureEnabled("enable_global_rate_limit")));
            builder.AddMarkupContent(68, "\n\n");
            RenderFeatureRow(builder, 69, "cache", "fa-database", Localize("Dir Cache Persistence"), Localize("Persistent directory caching"),
                b => RenderStatusIndicator(b, 20, IsFeatureEnabled("enable_dir_cache_persistence")));
            builder.AddMarkupContent(70, "\n\n");
            // The only row with three outcomes: when the feature is on it shows the text from
            // GetFileEncryptionLimit; otherwise it shows a disabled indicator.
            RenderFeatureRow(builder, 71, "encryption", "fa-lock", Localize("File Encryption"), Localize("File encryption capabilities"),
                b =>
                {
                    // The enabled branch uses 20–23 and the disabled branch starts at 25, so the
                    // two layouts never share sequence numbers and toggling replaces the frames
                    // cleanly.
                    if (IsFeatureEnabled("enable_file_encryption"))
                    {
                        AddScopedText(b, 20, "span", "feature-value-modern", GetFileEncryptionLimit());
                    }
                    else
                    {
                        RenderStatusIndicator(b, 25, false);
                    }
                });
            builder.AddMarkupContent(72, "\n\n");
            RenderFeatureRow(builder, 73, "webdav", "fa-users-cog", Localize("WebDAV User Management"), Localize("Advanced WebDAV user controls"),
                b => RenderStatusIndicator(b, 20, IsFeatureEnabled("enable_dav_user_management")));
            builder.AddMarkupContent(74, "\n\n");
            RenderFeatureRow(builder, 75, "link", "fa-link", Localize("Direct Link"), Localize("Direct Download URLs"),
                b => RenderStatusIndicator(b, 20, IsFeatureEnabled("enable_direct_link")));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Generic row layout. renderValue is called on the same builder while the value div is
        /// open, so whatever it writes lands inside that div and inside this region's numbering.
        /// Its numbers must therefore start above 19.
        /// </summary>
        private static void RenderFeatureRow(RenderTreeBuilder builder, int sequence, string iconCategory, string iconName, string name, string description, RenderFragment renderValue)
        {
            builder.OpenRegion(sequence);
            OpenScoped(builder, 0, "div", "feature-row");
            builder.AddMarkupContent(3, $"<div class=\"feature-icon-compact {iconCategory}\" {CssScope}>{Icon(iconName)}</div>\n");
            OpenScoped(builder, 4, "div", "feature-info");
            AddScopedText(builder, 7, "div", "feature-name", name);
            builder.AddMarkupContent(11, "\n");
            AddScopedText(builder, 12, "p", "feature-description", description);
            builder.CloseElement();
            builder.AddMarkupContent(16, "\n");
            OpenScoped(builder, 17, "div", "feature-value-compact");
            // The fragment must leave the builder balanced, closing everything it opens, because
            // the two CloseElement calls below assume only the value div and the row are still
            // open.
            renderValue(builder);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// The CSS class is chosen by comparing the displayed text with the localized word for
        /// "Unlimited", so GetMax* results must use that same localized string for the unlimited
        /// case to be styled.
        /// </summary>
        private void RenderLimitValue(RenderTreeBuilder builder, int sequence, string limit)
        {
            AddScopedText(builder, sequence, "span", limit == Localize("Unlimited") ? "value-unlimited" : "value-number", limit);
        }

        /// <summary>
        /// Uses five sequence numbers: sequence to sequence+2 for the span, +3 for the icon and +4
        /// for the label. Callers passing 20 thus occupy 20–24.
        /// </summary>
        private void RenderStatusIndicator(RenderTreeBuilder builder, int sequence, bool enabled)
        {
            OpenScoped(builder, sequence, "span", enabled ? "status-indicator enabled" : "status-indicator disabled");
            builder.AddMarkupContent(sequence + 3, (enabled ? Icon("fa-check") : Icon("fa-times")) + "\n");
            builder.AddContent(sequence + 4, enabled ? Localize("Enabled") : Localize("Disabled"));
            builder.CloseElement();
        }

        /// <summary>
        /// Code-entry form. The input and the button stay disabled while isProcessingActivation is
        /// set, and CheckActivationCode's result appears as an alert under the form.
        /// </summary>
        private void RenderActivationSection(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            OpenScoped(builder, 0, "div", "activation-section");
            OpenScoped(builder, 3, "div", "activation-panel");
            OpenScoped(builder, 6, "div", "activation-header");
            AddScopedText(builder, 9, "h2", null, Localize("ActivationCode"));
            builder.AddMarkupContent(13, "\n");
            AddScopedText(builder, 14, "p", null, Localize("EnterYourActivationCodeToUnlockPremiumFeatures"));
            builder.CloseElement();
            builder.AddMarkupContent(18, "\n");
            OpenScoped(builder, 19, "div", "activation-form");
            OpenScoped(builder, 22, "div", "activation-input-group");
            OpenScoped(builder, 25, "input", "activation-input");
            builder.AddAttribute(28, "type", "text");
            builder.AddAttribute(29, "placeholder", Localize("EnterActivationCode"));
            // Disabling the input during processing keeps activationCode stable while the check is
            // in flight.
            builder.AddAttribute(30, "disabled", isProcessingActivation);
            // Bound with oninput so activationCode updates on every keystroke and the button below
            // can enable as soon as the field is non-empty.
            AddValueBinding(builder, 31, "oninput", activationCode, value => activationCode = value, null);
            builder.CloseElement();
            builder.AddMarkupContent(33, "\n");
            OpenScoped(builder, 34, "button", "activation-btn");
            builder.AddAttribute(37, "onclick", ClickCallback(CheckActivationCode));
            // The button is disabled for an empty or null code as well as while processing, so
            // CheckActivationCode is only reachable with some text entered.
            builder.AddAttribute(38, "disabled", isProcessingActivation || string.IsNullOrEmpty(activationCode));
            builder.AddMarkupContent(39, isProcessingActivation ? Icon("fa-spinner fa-spin") : Icon("fa-check"));
            builder.AddContent(40, Localize("Check Code"));
            builder.CloseElement();
            builder.CloseElement();
            // The alert exists only while activationMessage is non-empty; clearing the message is
            // how handlers remove it. activationSuccess picks both the "success" or "error" class
            // and the icon.
            if (!string.IsNullOrEmpty(activationMessage))
            {
                RenderAlert(builder, 41, "activation-alert " + (activationSuccess ? "success" : "error"), activationSuccess, activationMessage);
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Section header with a show/hide-all toggle, followed by one card per entry in plans, in
        /// list order.
        /// </summary>
        private void RenderPlans(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            OpenScoped(builder, 0, "div", "plans-section-modern");
            OpenScoped(builder, 3, "div", "section-header-modern");
            OpenScoped(builder, 6, "div", "header-left");
            builder.AddMarkupContent(9, $"<div class=\"header-decoration\" {CssScope}><div class=\"decoration-icon\" {CssScope}>{Icon("fa-crown")}</div></div>\n");
            OpenScoped(builder, 10, "div", "header-text");
            AddScopedText(builder, 13, "h2", null, Localize("AvailablePlans"));
            builder.AddMarkupContent(17, "\n");
            AddScopedText(builder, 18, "p", null, Localize("ChooseThePlanThatFitsYourNeeds"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(22, "\n");
            OpenScoped(builder, 23, "div", "header-right");
            OpenScoped(builder, 26, "button", "btn-toggle-all");
            // ToggleAllPlanFeatures flips showAllPlanBenefits, which both this button's icon and
            // label and every card's expanded state read.
            builder.AddAttribute(29, "onclick", ClickCallback(ToggleAllPlanFeatures));
            OpenScoped(builder, 30, "i", "fas " + (showAllPlanBenefits ? "fa-eye-slash" : "fa-eye"));
            builder.CloseElement();
            AddScopedText(builder, 33, "span", null, showAllPlanBenefits ? Localize("HideAllFeatures") : Localize("ShowAllFeatures"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(37, "\n");
            OpenScoped(builder, 38, "div", "plans-grid-compact");
            // All cards share sequence 41, so they are diffed by position; inserting a plan at the
            // front re-patches every following card.
            foreach (var plan in plans)
            {
                RenderPlanCard(builder, 41, plan);
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// One card: badge, header, pricing, a collapsible feature list and one action button. The
        /// kind of card is derived from the plan's name and IsActive; the action is chosen from
        /// IsActive and Price.
        /// </summary>
        private void RenderPlanCard(RenderTreeBuilder builder, int sequence, CloudDriveSrv.Protos.CloudDrivePlan plan)
        {
            builder.OpenRegion(sequence);
            // Lower-casing makes the substring tests below case-insensitive, e.g. "Premium
            // Monthly" and "premium monthly" both count as premium.
            string planName = plan.Name.ToLower();
            bool isPremium = planName.Contains("premium");
            bool isLifetime = planName.Contains("lifetime");
            // Empty strings are joined with spaces, so the class may hold extra blanks. For
            // example, an active plan named "Lifetime Premium" gets "plan-card-compact
            // premium-plan lifetime-plan " and counts as both premium and lifetime.
            OpenScoped(builder, 0, "div", "plan-card-compact " + (isPremium ? "premium-plan" : "") + " " + (isLifetime ? "lifetime-plan" : "") + " " + (!plan.IsActive ? "inactive-plan" : ""));
            // Inactive plans never get a badge, even if their name matches. When a name matches
            // both words, lifetime wins: infinity icon and "Lifetime" label.
            if (plan.IsActive && (isPremium || isLifetime))
            {
                OpenScoped(builder, 3, "div", "plan-badge");
                builder.AddMarkupContent(6, (isLifetime ? Icon("fa-infinity") : Icon("fa-star")) + "\n");
                AddScopedText(builder, 7, "span", null, isLifetime ? Localize("Lifetime") : Localize("Popular"));
                builder.CloseElement();
            }
            OpenScoped(builder, 11, "div", "plan-header-compact");
            OpenScoped(builder, 14, "div", "plan-icon-small");
            OpenScoped(builder, 17, "i", GetPlanIcon(plan));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(20, "\n");
            AddScopedText(builder, 21, "h3", "plan-name-compact", plan.Name);
            builder.AddMarkupContent(25, "\n");
            AddScopedText(builder, 26, "p", "plan-description-compact", plan.Description);
            builder.CloseElement();
            builder.AddMarkupContent(30, "\n");
            OpenScoped(builder, 31, "div", "plan-pricing-compact");
            // The struck-through original price is shown only when the message has that field set.
            if (plan.HasOriginalPrice)
            {
                OpenScoped(builder, 34, "div", "original-price-compact");
                builder.AddMarkupContent(37, "¥");
                builder.AddContent(38, plan.OriginalPrice.ToString());
                builder.CloseElement();
            }
            OpenScoped(builder, 39, "div", "current-price-compact");
            builder.AddMarkupContent(42, $"<span class=\"currency-compact\" {CssScope}>¥</span>\n");
            // Prices here use the default ToString, so 30 shows as "30" and 29.9 as "29.9", unlike
            // the "N2" format in the order summary.
            AddScopedText(builder, 43, "span", "amount-compact", plan.Price.ToString());
            builder.CloseElement();
            builder.AddMarkupContent(47, "\n");
            AddScopedText(builder, 48, "div", "price-period-compact", plan.DurationDescription);
            builder.CloseElement();
            builder.AddMarkupContent(52, "\n");
            // A card is expanded if its Id is in showPlanBenefits or if show-all is on. With
            // show-all on, clicking a single card's toggle changes showPlanBenefits but the card
            // stays expanded.
            bool showBenefits = showPlanBenefits.Contains(plan.Id) || showAllPlanBenefits;
            OpenScoped(builder, 53, "div", "plan-features-toggle-compact");
            // The lambda captures this iteration's plan. C# foreach gives each iteration a fresh
            // variable, so every card toggles its own Id.
            builder.AddAttribute(56, "onclick", ClickCallback(() => TogglePlanBenefits(plan.Id)));
            OpenScoped(builder, 57, "div", "toggle-header-compact");
            OpenScoped(builder, 60, "span", "toggle-title-compact");
            builder.AddMarkupContent(63, Icon("fa-list-check") + "\n");
            builder.AddContent(64, Localize("Features"));
            builder.CloseElement();
            builder.AddMarkupContent(65, "\n");
            OpenScoped(builder, 66, "div", "toggle-icon-compact");
            OpenScoped(builder, 69, "i", "fas " + (showBenefits ? "fa-chevron-up" : "fa-chevron-down"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            if (showBenefits)
            {
                RenderPlanFeatures(builder, 72, plan);
            }
            OpenScoped(builder, 73, "div", "plan-action-compact");
            // Buttons by case: active with price above 0 gets "Join Plan"; any inactive plan gets
            // "Contact Us" whatever its price; an active plan with price 0 or less gets "Get
            // Started". Both join variants call SelectPlan.
            if (plan.IsActive && plan.Price > 0)
            {
                RenderPlanButton(builder, 76, "btn-join-plan-modern " + (isLifetime ? "lifetime" : ""), ClickCallback(() => SelectPlan(plan)), Localize("Join Plan"), "fa-arrow-right");
            }
            else if (!plan.IsActive)
            {
                RenderPlanButton(builder, 77, "btn-contact-modern", ClickCallback(() => ContactForPlan(plan)), Localize("Contact Us"), "fa-envelope");
            }
            else
            {
                // Each branch has its own sequence number (76, 77, 78), so a plan changing
                // category gets a fresh button rather than a reused one.
                RenderPlanButton(builder, 78, "btn-join-plan-modern free", ClickCallback(() => SelectPlan(plan)), Localize("Get Started"), "fa-rocket");
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Text is encoded through AddScopedText, while iconName goes straight into raw markup, so
        /// it must be a fixed class name.
        /// </summary>
        private static void RenderPlanButton(RenderTreeBuilder builder, int sequence, string cssClass, EventCallback<MouseEventArgs> onClick, string text, string iconName)
        {
            builder.OpenRegion(sequence);
            OpenScoped(builder, 0, "button", cssClass);
            builder.AddAttribute(3, "onclick", onClick);
            OpenScoped(builder, 4, "div", "btn-content");
            AddScopedText(builder, 7, "span", "btn-text", text);
            // The leading newline puts whitespace between the label span and the icon, as in the
            // other hand-written markup.
            builder.AddMarkupContent(11, $"\n<i class=\"btn-icon fas {iconName}\" {CssScope}></i>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Compact feature list for one plan. It is the same data as the current-features panel but
        /// read from the plan's roles through GetPlanRoleValue and IsPlanFeatureEnabled. Each value
        /// lambda starts at 10 because RenderPlanFeatureItem uses 0–9 before calling it.
        /// </summary>
        private void RenderPlanFeatures(RenderTreeBuilder builder, int sequence, CloudDriveSrv.Protos.CloudDrivePlan plan)
        {
            builder.OpenRegion(sequence);
            OpenScoped(builder, 0, "div", "plan-features-compact");
            OpenScoped(builder, 3, "div", "features-list-compact");
            OpenScoped(builder, 6, "div", "feature-group-compact");
            // "max_cloud_apis" and "max_local_mounts" are shown as values; the other keys only as
            // check or cross icons.
            RenderPlanFeatureItem(builder, 9, Localize("Cloud Accounts"), b => RenderPlanLimitValue(b, plan, "max_cloud_apis"));
            builder.AddMarkupContent(10, "\n");
            RenderPlanFeatureItem(builder, 11, Localize("Mount Points"), b => RenderPlanLimitValue(b, plan, "max_local_mounts"));
            builder.AddMarkupContent(12, "\n");
            RenderPlanFeatureItem(builder, 13, Localize("Fast Transfer"), b => RenderPlanStatusValue(b, plan, "enable_fast_transfer"));
            builder.AddMarkupContent(14, "\n");
            RenderPlanFeatureItem(builder, 15, Localize("Notifications"), b => RenderPlanStatusValue(b, plan, "enable_file_notify"));
            builder.AddMarkupContent(16, "\n");
            // Enabled encryption shows GetPlanFileEncryptionLimit's text in 10–13; disabled shows
            // a raw-markup cross at 14, a separate number so the two shapes are not confused by
            // the diff.
            RenderPlanFeatureItem(builder, 17, Localize("Encryption"), b =>
            {
                if (IsPlanFeatureEnabled(plan, "enable_file_encryption"))
                {
                    AddScopedText(b, 10, "span", "feature-value-compact", GetPlanFileEncryptionLimit(plan));
                }
                else
                {
                    // The cross is written as a single markup string with the scope attribute
                    // embedded by hand, matching what RenderPlanStatusValue emits for disabled
                    // features.
                    b.AddMarkupContent(14, $"<span class=\"feature-status-compact disabled\" {CssScope}>{Icon("fa-times")}</span>");
                }
            });
            builder.AddMarkupContent(18, "\n");
            RenderPlanFeatureItem(builder, 19, Localize("Backup"), b => RenderPlanStatusValue(b, plan, "max_backups"));
            builder.AddMarkupContent(20, "\n");
            RenderPlanFeatureItem(builder, 21, Localize("Process Blacklist"), b => RenderPlanStatusValue(b, plan, "enable_process_blacklist"));
            builder.AddMarkupContent(22, "\n");
            RenderPlanFeatureItem(builder, 23, Localize("Rate Limit"), b => RenderPlanStatusValue(b, plan, "enable_global_rate_limit"));
            builder.AddMarkupContent(24, "\n");
            RenderPlanFeatureItem(builder, 25, Localize("Dir Cache"), b => RenderPlanStatusValue(b, plan, "enable_dir_cache_persistence"));
            builder.AddMarkupContent(26, "\n");
            RenderPlanFeatureItem(builder, 27, Localize("WebDAV Users"), b => RenderPlanStatusValue(b, plan, "enable_dav_user_management"));
            builder.AddMarkupContent(28, "\n");
            RenderPlanFeatureItem(builder, 29, Localize("Direct Link"), b => RenderPlanStatusValue(b, plan, "enable_direct_link"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// The name span takes 6–9; renderValue then writes inside feature-content-compact, so
        /// value fragments must start at 10 or higher and close what they open.
        /// </summary>
        private static void RenderPlanFeatureItem(RenderTreeBuilder builder, int sequence, string name, RenderFragment renderValue)
        {
            builder.OpenRegion(sequence);
            OpenScoped(builder, 0, "div", "feature-item-compact");
            OpenScoped(builder, 3, "div", "feature-content-compact");
            AddScopedText(builder, 6, "span", "feature-name-compact", name);
            // The value is appended right after the name span, inside the same content div.
            renderValue(builder);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Shows the plan's raw role value, except that the two literal unlimited markers tested
        /// here become an infinity icon. Numeric limits are shown as text at 15; the icon branch
        /// uses 14.
        /// </summary>
        private void RenderPlanLimitValue(RenderTreeBuilder builder, CloudDriveSrv.Protos.CloudDrivePlan plan, string roleName)
        {
            string value = GetPlanRoleValue(plan, roleName);
            builder.AddMarkupContent(10, "\n");
            OpenScoped(builder, 11, "span", "feature-value-compact");
            // The comparison is exact and case-sensitive against the two literals, so a value
            // spelled any other way is shown as plain text.
            if (value == "Unlimited" || value == "无限制")
            {
                builder.AddMarkupContent(14, Icon("fa-infinity"));
            }
            else
            {
                builder.AddContent(15, value);
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Icon-only status; unlike RenderStatusIndicator it has no text label, keeping plan cards
        /// compact.
        /// </summary>
        private void RenderPlanStatusValue(RenderTreeBuilder builder, CloudDriveSrv.Protos.CloudDrivePlan plan, string featureName)
        {
            bool enabled = IsPlanFeatureEnabled(plan, featureName);
            builder.AddMarkupContent(10, "\n");
            OpenScoped(builder, 11, "span", "feature-status-compact " + (enabled ? "enabled" : "disabled"));
            OpenScoped(builder, 14, "i", "fas " + (enabled ? "fa-check" : "fa-times"));
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Banner grid with two fixed promotion entries. Each opens its own modal through the
        /// Action passed in, which flips the matching show flag read in BuildRenderTree.
        /// </summary>
        private void RenderPromotionBanners(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            OpenScoped(builder, 0, "div", "promotion-banners");
            OpenScoped(builder, 3, "div", "section-header");
            AddScopedText(builder, 6, "h2", null, Localize("SpecialPromotions"));
            builder.AddMarkupContent(10, "\n");
            AddScopedText(builder, 11, "p", null, Localize("ExclusiveOffersAndDeals"));
            builder.CloseElement();
            builder.AddMarkupContent(15, "\n");
            OpenScoped(builder, 16, "div", "banners-grid");
            // The layout is set inline, so the grid works without any stylesheet rule: columns at
            // least 300px wide, as many as fit.
            builder.AddAttribute(19, "style", "display: grid; grid-template-columns: repeat(auto-fit, minmax(300px, 1fr)); gap: 1rem; margin-top: 1rem;");
            RenderPromotionBanner(builder, 20, "promotion-banner aliyun-banner", OpenAliyunPromotionModal,
                "linear-gradient(135deg, #1e3c72 0%, #2a5298 100%)", "/img/alipan-open.png", "AliyunDrive Open",
                Localize("AliyunDrivePromotions"), Localize("AliyunDrivePromotionDescription"));
            builder.AddMarkupContent(21, "\n\n");
            RenderPromotionBanner(builder, 22, "promotion-banner cloud115-banner", OpenCloud115PromotionModal,
                "linear-gradient(135deg, #667eea 0%, #764ba2 100%)", "img/115open.png", "115 Open",
                Localize("Cloud115Promotions"), Localize("Cloud115PromotionDescription"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// A clickable card. The logo path, alt text and background are put into raw markup and
        /// style strings without encoding, so callers pass literals; title and description go
        /// through AddContent and are encoded.
        /// </summary>
        private void RenderPromotionBanner(RenderTreeBuilder builder, int sequence, string cssClass, Action onClick, string background, string logoPath, string logoAlt, string title, string description)
        {
            builder.OpenRegion(sequence);
            OpenScoped(builder, 0, "div", cssClass);
            // The Action is wrapped with ClickCallback, so clicking re-renders the page and the
            // modal whose flag the handler set appears.
            builder.AddAttribute(3, "onclick", ClickCallback(onClick));
            builder.AddAttribute(4, "style", $"background: {background}; border-radius: 12px; padding: 1.5rem; cursor: pointer; transition: transform 0.2s, box-shadow 0.2s; color: white;");
            // These are plain string attributes, so the browser runs them as inline script for the
            // hover lift effect; they never call into .NET and cause no re-render.
            builder.AddAttribute(5, "onmouseover", "this.style.transform='translateY(-2px)'; this.style.boxShadow='0 8px 25px rgba(0,0,0,0.15)'");
            builder.AddAttribute(6, "onmouseout", "this.style.transform='translateY(0)'; this.style.boxShadow='none'");
            OpenScoped(builder, 7, "div", "banner-content");
            builder.AddAttribute(10, "style", "display: flex; align-items: center; gap: 1rem;");
            // Logo markup is built by hand, including the scope attribute on both the wrapper div
            // and the img.
            builder.AddMarkupContent(11, $"<div class=\"banner-logo\" {CssScope}><img src=\"{logoPath}\" alt=\"{logoAlt}\" style=\"width: 48px; height: 48px; object-fit: contain;\" {CssScope}></div>\n");
            OpenScoped(builder, 12, "div", "banner-text");
            builder.AddAttribute(15, "style", "flex: 1;");
            OpenScoped(builder, 16, "h3");
            builder.AddAttribute(19, "style", "margin: 0 0 0.5rem 0; font-size: 1.1rem; font-weight: 600;");
            builder.AddContent(20, title);
            builder.CloseElement();
            builder.AddMarkupContent(21, "\n");
            OpenScoped(builder, 22, "p");
            builder.AddAttribute(25, "style", "margin: 0; font-size: 0.9rem; opacity: 0.9;");
            builder.AddContent(26, description);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(27, $"\n<div class=\"banner-action\" {CssScope}><i class=\"fas fa-arrow-right\" style=\"font-size: 1.2rem; opacity: 0.8;\" {CssScope}></i></div>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Opens two nested elements and leaves both open, so every modal must close both after its
        /// body and footer. It uses sequence to sequence+7, which is why callers pass 0 and start
        /// their header at 8.
        /// </summary>
        private void OpenModalContainer(RenderTreeBuilder builder, int sequence, Action close, string contentClass)
        {
            OpenScoped(builder, sequence, "div", "modal-overlay");
            // Clicking the dimmed overlay runs close, so every modal can be dismissed by clicking
            // outside it.
            builder.AddAttribute(sequence + 3, "onclick", ClickCallback(close));
            OpenScoped(builder, sequence + 4, "div", contentClass);
            // Stopping propagation on the content box keeps clicks inside the dialog from bubbling
            // to the overlay's handler, which would otherwise close the modal on any inner click.
            builder.AddEventStopPropagationAttribute(sequence + 7, "onclick", true);
        }

        /// <summary>
        /// Shared header with icon, title, subtitle and close button. The close Action is the same
        /// one passed to OpenModalContainer, so the X button and the overlay behave alike.
        /// </summary>
        private void RenderModalHeader(RenderTreeBuilder builder, int sequence, string iconClass, string iconName, string title, string subtitle, Action close)
        {
            builder.OpenRegion(sequence);
            OpenScoped(builder, 0, "div", "modal-header");
            OpenScoped(builder, 3, "div", "modal-header-content");
            builder.AddMarkupContent(6, $"<div class=\"{iconClass}\" {CssScope}>{Icon(iconName)}</div>\n");
            OpenScoped(builder, 7, "div", "modal-title-section");
            AddScopedText(builder, 10, "h2", "modal-title", title);
            builder.AddMarkupContent(14, "\n");
            AddScopedText(builder, 15, "p", "modal-subtitle", subtitle);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(19, "\n");
            OpenScoped(builder, 20, "button", "modal-close-btn");
            builder.AddAttribute(23, "onclick", ClickCallback(close));
            // The button shows only an icon, so aria-label gives it an accessible name; the string
            // is fixed and not localized.
            builder.AddAttribute(24, "aria-label", "Close");
            builder.AddMarkupContent(25, Icon("fa-times"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Shows one of three bodies: a spinner while isLoadingBalanceLog is set, an empty state
        /// when balanceLogs has no entries, otherwise the table. The loading check comes first, so
        /// old rows stay hidden during a reload.
        /// </summary>
        private void RenderBalanceLogModal(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            OpenModalContainer(builder, 0, CloseBalanceLogModal, "modal-content professional-modal balance-log-modal");
            RenderModalHeader(builder, 8, "modal-icon", "fa-receipt", Localize("BalanceLog"), Localize("View your complete transaction history"), CloseBalanceLogModal);
            builder.AddMarkupContent(9, "\n");
            OpenScoped(builder, 10, "div", "modal-body");
            if (isLoadingBalanceLog)
            {
                OpenScoped(builder, 13, "div", "loading-state");
                builder.AddMarkupContent(16, $"<div class=\"loading-spinner\" {CssScope}><div class=\"spinner\" {CssScope}></div></div>\n");
                OpenScoped(builder, 17, "p", "loading-text");
                builder.AddContent(20, Localize("loadingBalanceLog"));
                builder.AddContent(21, "...");
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (balanceLogs.Count == 0)
            {
                OpenScoped(builder, 22, "div", "empty-state");
                builder.AddMarkupContent(25, $"<div class=\"empty-icon\" {CssScope}>{Icon("fa-receipt")}</div>\n");
                AddScopedText(builder, 26, "h3", "empty-title", Localize("noBalanceHistory"));
                builder.AddMarkupContent(30, "\n");
                AddScopedText(builder, 31, "p", "empty-description", Localize("yourBalanceHistoryWillAppearHere"));
                builder.CloseElement();
            }
            else
            {
                // Sequence 35 follows the empty-state block, which ends at 34 (AddScopedText at 31
                // uses 31–34).
                RenderBalanceLogTable(builder, 35);
            }
            builder.CloseElement();
            builder.AddMarkupContent(36, "\n");
            OpenScoped(builder, 37, "div", "modal-footer");
            RenderIconButton(builder, 40, "btn btn-secondary", ClickCallback(CloseBalanceLogModal), Icon("fa-times") + "\n", Localize("Close"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Header row followed by one row per entry in balanceLogs, in list order; all rows reuse
        /// sequence 15 and are matched by position.
        /// </summary>
        private void RenderBalanceLogTable(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            OpenScoped(builder, 0, "div", "balance-transactions-table");
            OpenScoped(builder, 3, "div", "table-header");
            // The first four column titles are fixed text inside a markup string; only the Balance
            // header goes through Localize.
            builder.AddMarkupContent(6,
                $"<div class=\"header-cell type\" {CssScope}>Type</div>\n" +
                $"<div class=\"header-cell amount\" {CssScope}>Amount</div>\n" +
                $"<div class=\"header-cell source\" {CssScope}>Source</div>\n" +
                $"<div class=\"header-cell date\" {CssScope}>Date</div>\n");
            AddScopedText(builder, 7, "div", "header-cell balance", Localize("Balance"));
            builder.CloseElement();
            builder.AddMarkupContent(11, "\n");
            OpenScoped(builder, 12, "div", "table-body");
            foreach (var log in balanceLogs)
            {
                RenderBalanceLogRow(builder, 15, log);
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// One transaction row with five cells: type badge, signed amount, source, local date and
        /// time, and the balance after. The data-label attributes carry each cell's column name on
        /// the cell itself.
        /// </summary>
        private void RenderBalanceLogRow(RenderTreeBuilder builder, int sequence, CloudDriveSrv.Protos.BalanceLog log)
        {
            builder.OpenRegion(sequence);
            OpenScoped(builder, 0, "div", "transaction-row");

            OpenScoped(builder, 3, "div", "cell type-cell");
            builder.AddAttribute(6, "data-label", "Type");
            OpenScoped(builder, 7, "div", "operation-badge " + GetOperationBadgeClass(log.Operation));
            OpenScoped(builder, 10, "i", "fas " + GetBalanceOperationIcon(log.Operation));
            builder.CloseElement();
            builder.AddMarkupContent(13, "\n");
            AddScopedText(builder, 14, "span", null, GetBalanceOperationText(log.Operation));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(18, "\n");

            OpenScoped(builder, 19, "div", "cell amount-cell");
            builder.AddAttribute(22, "data-label", "Amount");
            // Zero counts as positive. Example: 3 renders "+¥3.00" with class positive; -12.5
            // renders "¥-12.50", because the minus sign comes from the "N2" formatting after the
            // currency markup.
            OpenScoped(builder, 23, "span", "transaction-amount " + (log.BalanceChange >= 0 ? "positive" : "negative"));
            builder.AddContent(26, log.BalanceChange >= 0 ? "+" : "");
            builder.AddMarkupContent(27, "¥");
            builder.AddContent(28, log.BalanceChange.ToString("N2"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(29, "\n");

            OpenScoped(builder, 30, "div", "cell source-cell");
            builder.AddAttribute(33, "data-label", "Source");
            // The source block appears if either field is set. Each part is shown independently,
            // e.g. only "#ID" when OperationSource is empty; when both are empty a single dash is
            // shown.
            if (!string.IsNullOrEmpty(log.OperationSource) || !string.IsNullOrEmpty(log.OperationId))
            {
                OpenScoped(builder, 34, "div", "source-info");
                if (!string.IsNullOrEmpty(log.OperationSource))
                {
                    AddScopedText(builder, 37, "span", "source-name", log.OperationSource);
                }
                if (!string.IsNullOrEmpty(log.OperationId))
                {
                    OpenScoped(builder, 41, "span", "operation-id");
                    builder.AddContent(44, "#");
                    builder.AddContent(45, log.OperationId);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(46, $"<span class=\"no-source\" {CssScope}>-</span>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(47, "\n");

            // Converted to the browser's local time before formatting, then split into a date line
            // ("MMM dd, yyyy") and a 24-hour time line ("HH:mm:ss").
            DateTime operationTime = log.OperationTime.ToDateTime().ToLocalTime();
            OpenScoped(builder, 48, "div", "cell date-cell");
            builder.AddAttribute(51, "data-label", "Date");
            OpenScoped(builder, 52, "div", "date-info");
            AddScopedText(builder, 55, "span", "date-primary", operationTime.ToString("MMM dd, yyyy"));
            builder.AddMarkupContent(59, "\n");
            AddScopedText(builder, 60, "span", "date-secondary", operationTime.ToString("HH:mm:ss"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(64, "\n");

            OpenScoped(builder, 65, "div", "cell balance-cell");
            builder.AddAttribute(68, "data-label", "Balance");
            OpenScoped(builder, 69, "span", "balance-amount");
            builder.AddMarkupContent(72, "¥");
            builder.AddContent(73, log.BalanceAfter.ToString("N2"));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// The for attribute links the label to the input with the same id, so clicking the label
        /// focuses that field.
        /// </summary>
        private static void RenderFormLabel(RenderTreeBuilder builder, int sequence, string forId, string iconName, string text)
        {
            builder.OpenRegion(sequence);
            OpenScoped(builder, 0, "label", "form-label");
            builder.AddAttribute(3, "for", forId);
            builder.AddMarkupContent(4, Icon(iconName) + "\n");
            builder.AddContent(5, text);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Form for recipient, amount and password. Submitting here only opens the confirmation
        /// dialog through ShowTransferConfirmation; the actual transfer runs from the confirmation
        /// modal.
        /// </summary>
        private void RenderTransferBalanceModal(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            OpenModalContainer(builder, 0, CloseTransferBalanceModal, "modal-content professional-modal transfer-balance-modal");
            RenderModalHeader(builder, 8, "modal-icon", "fa-exchange-alt", Localize("TransferBalance"), Localize("Send balance to another user securely"), CloseTransferBalanceModal);
            builder.AddMarkupContent(9, "\n");
            OpenScoped(builder, 10, "div", "modal-body");
            OpenScoped(builder, 13, "div", "current-balance-card");
            OpenScoped(builder, 16, "div", "balance-display");
            builder.AddMarkupContent(19, $"<div class=\"balance-icon\" {CssScope}>{Icon("fa-wallet")}</div>\n");
            OpenScoped(builder, 20, "div", "balance-info");
            AddScopedText(builder, 23, "span", "balance-label", Localize("currentBalance"));
            builder.AddMarkupContent(27, "\n");
            OpenScoped(builder, 28, "span", "balance-amount");
            builder.AddMarkupContent(31, "¥");
            // Null-safe because this modal's flag is checked even when AccountStatus is null; a
            // missing account shows ¥0.00 instead of throwing.
            builder.AddContent(32, (AccountStatus?.AccountBalance ?? 0d).ToString("N2"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(33, "\n\n");

            OpenScoped(builder, 34, "div", "transfer-form");
            OpenScoped(builder, 37, "div", "form-group");
            RenderFormLabel(builder, 40, "transferToUserName", "fa-user", Localize("recipientUsername"));
            builder.AddMarkupContent(41, "\n");
            OpenScoped(builder, 42, "input", "form-input");
            builder.AddAttribute(45, "type", "text");
            builder.AddAttribute(46, "id", "transferToUserName");
            builder.AddAttribute(47, "placeholder", Localize("enterRecipientUsername"));
            builder.AddAttribute(48, "disabled", isProcessingTransfer);
            // Every keystroke updates transferToUserName, so IsTransferFormValid, which gates the
            // submit button, is re-evaluated on each render.
            AddValueBinding(builder, 49, "oninput", transferToUserName, value => transferToUserName = value, null);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(51, "\n\n");

            OpenScoped(builder, 52, "div", "form-group");
            RenderFormLabel(builder, 55, "transferAmount", "fa-coins", Localize("transferAmount"));
            builder.AddMarkupContent(56, "\n");
            OpenScoped(builder, 57, "div", "amount-input-wrapper");
            builder.AddMarkupContent(60, $"<span class=\"currency-symbol\" {CssScope}>¥</span>\n");
            // A number input whose bound value stays a string; validation and parsing happen
            // later, in IsTransferFormValid and the confirmation modal.
            OpenScoped(builder, 61, "input", "form-input amount-input");
            builder.AddAttribute(64, "type", "number");
            builder.AddAttribute(65, "id", "transferAmount");
            builder.AddAttribute(66, "placeholder", "0.00");
            // step, min and max only constrain the browser's spinner and validation hints; the
            // bound string can still hold any typed text.
            builder.AddAttribute(67, "step", "0.01");
            builder.AddAttribute(68, "min", "0.01");
            // The max is the current balance, 0 when AccountStatus is null, sent as a number
            // attribute.
            builder.AddAttribute(69, "max", (object)(AccountStatus?.AccountBalance ?? 0d));
            builder.AddAttribute(70, "disabled", isProcessingTransfer);
            // Invariant culture keeps the decimal point as "." to match what number inputs
            // produce, and the confirmation modal parses with the same culture.
            AddValueBinding(builder, 71, "oninput", transferAmount, value => transferAmount = value, CultureInfo.InvariantCulture);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(73, "\n\n");

            OpenScoped(builder, 74, "div", "form-group");
            RenderFormLabel(builder, 77, "transferPassword", "fa-lock", Localize("accountPassword"));
            builder.AddMarkupContent(78, "\n");
            OpenScoped(builder, 79, "input", "form-input");
            builder.AddAttribute(82, "type", "password");
            builder.AddAttribute(83, "id", "transferPassword");
            builder.AddAttribute(84, "placeholder", Localize("enterYourPassword"));
            builder.AddAttribute(85, "disabled", isProcessingTransfer);
            AddValueBinding(builder, 86, "oninput", transferPassword, value => transferPassword = value, null);
            builder.CloseElement();
            builder.CloseElement();
            if (!string.IsNullOrEmpty(transferMessage))
            {
                RenderAlert(builder, 88, "alert " + (transferSuccess ? "alert-success" : "alert-error"), transferSuccess, transferMessage);
            }
            OpenScoped(builder, 89, "div", "security-notice");
            builder.AddMarkupContent(92, $"<div class=\"notice-icon\" {CssScope}>{Icon("fa-shield-alt")}</div>\n");
            OpenScoped(builder, 93, "div", "notice-content");
            AddScopedText(builder, 96, "h4", null, Localize("Security Notice"));
            builder.AddMarkupContent(100, "\n");
            AddScopedText(builder, 101, "p", null, Localize("transferBalanceWarning"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(105, "\n");

            OpenScoped(builder, 106, "div", "modal-footer");
            RenderIconButton(builder, 109, "btn btn-secondary", ClickCallback(CloseTransferBalanceModal), Icon("fa-times") + "\n", Localize("Cancel"));
            builder.AddMarkupContent(110, "\n");
            // Disabled while a transfer runs or while IsTransferFormValid() returns false. When
            // processing, the icon and label switch to a spinner and "Processing".
            RenderIconButton(builder, 111, "btn btn-primary", ClickCallback(ShowTransferConfirmation),
                isProcessingTransfer ? Icon("fa-spinner fa-spin") : Icon("fa-paper-plane"),
                isProcessingTransfer ? Localize("Processing") : Localize("TransferBalance"),
                isProcessingTransfer || !IsTransferFormValid());
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Label and value row for confirmation details; value is plain text and is encoded.
        /// </summary>
        private static void RenderDetailRow(RenderTreeBuilder builder, int sequence, string rowClass, string iconName, string label, string valueClass, string value)
        {
            builder.OpenRegion(sequence);
            OpenScoped(builder, 0, "div", rowClass);
            OpenScoped(builder, 3, "div", "detail-label");
            builder.AddMarkupContent(6, Icon(iconName) + "\n");
            builder.AddContent(7, label);
            builder.CloseElement();
            builder.AddMarkupContent(8, "\n");
            AddScopedText(builder, 9, "div", valueClass, value);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Read-only summary of the pending transfer, with a confirmation alert and warnings.
        /// PerformTransferBalance does the transfer; both Cancel and the overlay call
        /// CloseTransferConfirmModal.
        /// </summary>
        private void RenderTransferConfirmModal(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            OpenModalContainer(builder, 0, CloseTransferConfirmModal, "modal-content professional-modal transfer-confirm-modal");
            RenderModalHeader(builder, 8, "modal-icon", "fa-exclamation-triangle", Localize("Confirm Transfer"), Localize("Please review the transfer details carefully"), CloseTransferConfirmModal);
            builder.AddMarkupContent(9, "\n");
            OpenScoped(builder, 10, "div", "modal-body");
            OpenScoped(builder, 13, "div", "transfer-confirmation-details");
            OpenScoped(builder, 16, "div", "confirmation-section");
            AddScopedText(builder, 19, "h4", "section-title", Localize("Transfer Details"));
            builder.AddMarkupContent(23, "\n");
            RenderDetailRow(builder, 24, "detail-row", "fa-user", Localize("Recipient"), "detail-value", transferToUserName);
            builder.AddMarkupContent(25, "\n");
            // Re-parses the bound string with invariant culture, allowing exponents and thousands
            // separators. Example: "1,234.5" becomes 1234.5 and shows as "¥1,234.50". Unparsable
            // text shows "¥0.00" instead of throwing.
            RenderDetailRow(builder, 26, "detail-row", "fa-coins", Localize("Amount"), "detail-value amount",
                "¥" + (double.TryParse(transferAmount, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double amount) ? amount.ToString("N2") : "0.00"));
            builder.AddMarkupContent(27, "\n");
            RenderDetailRow(builder, 28, "detail-row", "fa-wallet", Localize("Current Balance"), "detail-value",
                "¥" + (AccountStatus?.AccountBalance ?? 0d).ToString("N2"));
            builder.AddMarkupContent(29, "\n");
            // The remaining amount comes entirely from GetRemainingBalanceAfterTransfer; this line
            // only formats it with "N2".
            RenderDetailRow(builder, 30, "detail-row remaining-balance", "fa-calculator", Localize("Remaining Balance"), "detail-value",
                "¥" + GetRemainingBalanceAfterTransfer().ToString("N2"));
            builder.CloseElement();
            // Uses its own message and success fields, separate from the form modal's
            // transferMessage, so each dialog shows only its own result.
            if (!string.IsNullOrEmpty(confirmTransferMessage))
            {
                RenderAlert(builder, 31, "alert " + (confirmTransferSuccess ? "alert-success" : "alert-error"), confirmTransferSuccess, confirmTransferMessage);
            }
            OpenScoped(builder, 32, "div", "warning-section");
            OpenScoped(builder, 35, "div", "warning-card");
            builder.AddMarkupContent(38, $"<div class=\"warning-icon\" {CssScope}>{Icon("fa-shield-alt")}</div>\n");
            OpenScoped(builder, 39, "div", "warning-content");
            AddScopedText(builder, 42, "h4", null, Localize("Important Warning"));
            builder.AddMarkupContent(46, "\n");
            OpenScoped(builder, 47, "ul", "warning-list");
            AddScopedText(builder, 50, "li", null, Localize("This transfer cannot be reversed once completed"));
            builder.AddMarkupContent(54, "\n");
            AddScopedText(builder, 55, "li", null, Localize("Please verify the recipient username is correct"));
            builder.AddMarkupContent(59, "\n");
            AddScopedText(builder, 60, "li", null, Localize("Ensure you have sufficient balance for this transfer"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(64, "\n");
            OpenScoped(builder, 65, "div", "modal-footer");
            RenderIconButton(builder, 68, "btn btn-secondary", ClickCallback(CloseTransferConfirmModal), Icon("fa-times") + "\n", Localize("Cancel"));
            builder.AddMarkupContent(69, "\n");
            // Only isProcessingTransfer disables this button; field validation already happened
            // before this dialog could open.
            RenderIconButton(builder, 70, "btn btn-danger", ClickCallback(PerformTransferBalance),
                isProcessingTransfer ? Icon("fa-spinner fa-spin") : Icon("fa-check"),
                isProcessingTransfer ? Localize("Processing") : Localize("Confirm Transfer"),
                isProcessingTransfer);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Two-phase checkout for selectedPlan. While showPaymentOptions is false it shows a single
        /// action; afterwards it shows the payment method and, once paymentClicked is set, a
        /// completion button. Cancel, the X and the overlay all call CancelPayment.
        /// </summary>
        private void RenderPaymentModal(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            OpenModalContainer(builder, 0, CancelPayment, "modal-content professional-modal payment-modal");
            // The title joins the localized "SelectPlan" text and the plan name, e.g. "Select Plan
            // - Pro" if that is the localized text.
            RenderModalHeader(builder, 8, "modal-icon", "fa-credit-card", Localize("SelectPlan") + " - " + selectedPlan.Name, Localize("Complete your subscription purchase"), CancelPayment);
            builder.AddMarkupContent(9, "\n");
            OpenScoped(builder, 10, "div", "modal-body");
            OpenScoped(builder, 13, "div", "payment-container");
            RenderPlanSummary(builder, 16);
            builder.AddMarkupContent(17, "\n\n");
            RenderCouponSection(builder, 18);
            builder.AddMarkupContent(19, "\n\n");
            RenderOrderSummary(builder, 20);
            // Both first-phase buttons are disabled by isProcessingPlan, and their distinct
            // sequence numbers (24, 25) keep them from being reused for each other.
            if (!showPaymentOptions)
            {
                OpenScoped(builder, 21, "div", "payment-actions");
                // A total of zero or less skips payment and calls JoinPlanForFree; any positive
                // total goes through ProcessPayment.
                if (GetOrderTotal() <= 0)
                {
                    RenderIconButton(builder, 24, "btn btn-primary btn-large", ClickCallback(JoinPlanForFree),
                        isProcessingPlan ? Icon("fa-spinner fa-spin") : Icon("fa-gift"),
                        isProcessingPlan ? Localize("Processing") : Localize("ActivatePlan"),
                        isProcessingPlan);
                }
                else
                {
                    RenderIconButton(builder, 25, "btn btn-primary btn-large", ClickCallback(ProcessPayment),
                        isProcessingPlan ? Icon("fa-spinner fa-spin") : Icon("fa-credit-card"),
                        isProcessingPlan ? Localize("Processing") : Localize("ProcessPayment"),
                        isProcessingPlan);
                }
                builder.CloseElement();
            }
            else
            {
                OpenScoped(builder, 26, "div", "payment-methods");
                AddScopedText(builder, 29, "h4", "methods-title", Localize("SelectPaymentMethod"));
                builder.AddMarkupContent(33, "\n");
                // The method card is a real button disabled while isProcessingAlipay is set, and
                // it shows an extra spinner in that state.
                OpenScoped(builder, 34, "button", "payment-method-card");
                builder.AddAttribute(37, "onclick", ClickCallback(PayWithAlipay));
                builder.AddAttribute(38, "disabled", isProcessingAlipay);
                builder.AddMarkupContent(39, $"<div class=\"method-icon\" {CssScope}><i class=\"fab fa-alipay\" {CssScope}></i></div>\n");
                OpenScoped(builder, 40, "div", "method-content");
                AddScopedText(builder, 43, "div", "method-name", Localize("PayWithAlipay"));
                builder.AddMarkupContent(47, "\n");
                AddScopedText(builder, 48, "div", "method-description", Localize("SecurePaymentViaAlipay"));
                builder.CloseElement();
                if (isProcessingAlipay)
                {
                    builder.AddMarkupContent(52, $"<div class=\"method-spinner\" {CssScope}>{Icon("fa-spinner fa-spin")}</div>");
                }
                builder.CloseElement();
                // The completion button appears only after paymentClicked is set; it lets the user
                // report a finished external payment through PaymentCompleted.
                if (paymentClicked)
                {
                    OpenScoped(builder, 53, "div", "payment-completion");
                    RenderIconButton(builder, 56, "btn btn-success btn-large", ClickCallback(PaymentCompleted), Icon("fa-check") + "\n", Localize("PaymentCompleted"));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(57, "\n");
            OpenScoped(builder, 58, "div", "modal-footer");
            // The footer Cancel is present in both phases and calls the same handler as the
            // overlay and the header X.
            RenderIconButton(builder, 61, "btn btn-secondary", ClickCallback(CancelPayment), Icon("fa-times") + "\n", Localize("Cancel"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Lists at most the first three of the plan's roles, then a counter for the rest. Example:
        /// five roles show three items plus "2" followed by the localized "MoreFeatures".
        /// </summary>
        private void RenderPlanSummary(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            OpenScoped(builder, 0, "div", "plan-summary-card");
            OpenScoped(builder, 3, "div", "plan-header");
            AddScopedText(builder, 6, "h3", "plan-name", selectedPlan.Name);
            builder.AddMarkupContent(10, "\n");
            OpenScoped(builder, 11, "div", "plan-price");
            OpenScoped(builder, 14, "span", "price-amount");
            builder.AddMarkupContent(17, "¥");
            builder.AddContent(18, selectedPlan.Price.ToString());
            builder.CloseElement();
            builder.AddMarkupContent(19, "\n");
            OpenScoped(builder, 20, "span", "price-period");
            builder.AddContent(23, "/");
            builder.AddContent(24, selectedPlan.DurationDescription);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(25, "\n");
            OpenScoped(builder, 26, "div", "plan-features");
            // Take(3) returns fewer items when there are fewer roles, and all items reuse sequence
            // 29–36 in each iteration.
            foreach (var role in selectedPlan.PlanRoles.Take(3))
            {
                OpenScoped(builder, 29, "div", "feature-item");
                builder.AddMarkupContent(32, Icon("fa-check") + "\n");
                AddScopedText(builder, 33, "span", null, role.Description);
                builder.CloseElement();
            }
            // The "+N" row appears only when there are more than three roles, so N is always at
            // least 1.
            if (selectedPlan.PlanRoles.Count > 3)
            {
                OpenScoped(builder, 37, "div", "feature-item more-features");
                builder.AddMarkupContent(40, Icon("fa-plus") + "\n");
                OpenScoped(builder, 41, "span");
                builder.AddContent(44, selectedPlan.PlanRoles.Count - 3);
                builder.AddContent(45, " ");
                builder.AddContent(46, Localize("MoreFeatures"));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Coupon input with an Apply button and a result alert. The input and button are disabled
        /// while isProcessingCoupon is set.
        /// </summary>
        private void RenderCouponSection(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            OpenScoped(builder, 0, "div", "coupon-section");
            OpenScoped(builder, 3, "div", "section-header");
            AddScopedText(builder, 6, "h4", null, Localize("CouponCode"));
            builder.AddMarkupContent(10, "\n");
            AddScopedText(builder, 11, "span", "optional-badge", Localize("Optional"));
            builder.CloseElement();
            builder.AddMarkupContent(15, "\n");
            OpenScoped(builder, 16, "div", "coupon-input-group");
            OpenScoped(builder, 19, "input", "form-input");
            builder.AddAttribute(22, "type", "text");
            builder.AddAttribute(23, "placeholder", Localize("EnterCouponCode"));
            builder.AddAttribute(24, "disabled", isProcessingCoupon);
            // Bound to onchange, unlike the other inputs, so couponCode updates when the field's
            // value is committed rather than on each keystroke.
            AddValueBinding(builder, 25, "onchange", couponCode, value => couponCode = value, null);
            builder.CloseElement();
            builder.AddMarkupContent(27, "\n");
            // Apply calls ApplyCoupon; its outcome shows through couponMessage and couponSuccess
            // below.
            RenderIconButton(builder, 28, "btn btn-outline coupon-btn", ClickCallback(ApplyCoupon),
                isProcessingCoupon ? Icon("fa-spinner fa-spin") : Icon("fa-check"),
                Localize("Apply"),
                isProcessingCoupon);
            builder.CloseElement();
            if (!string.IsNullOrEmpty(couponMessage))
            {
                RenderAlert(builder, 29, "alert " + (couponSuccess ? "alert-success" : "alert-error"), couponSuccess, couponMessage);
            }
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Shows the plan price, then the balance and coupon as deduction lines, then the total.
        /// The shown lines are not summed here; the Total comes only from GetOrderTotal(), so
        /// changing how discounts combine means changing that method.
        /// </summary>
        private void RenderOrderSummary(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            OpenScoped(builder, 0, "div", "order-summary-card");
            AddScopedText(builder, 3, "h4", "summary-title", Localize("OrderSummary"));
            builder.AddMarkupContent(7, "\n");
            RenderSummaryLine(builder, 8, "summary-line", Localize("PlanPrice"), "line-value", "¥" + selectedPlan.Price.ToString("N2"));
            // The balance line appears only for a positive balance and shows the full balance, not
            // the part actually applied. A ¥100 balance against a ¥30 plan still reads "-¥100.00".
            if ((AccountStatus?.AccountBalance ?? 0d) > 0)
            {
                RenderSummaryLine(builder, 9, "summary-line discount", Localize("AccountBalance"), "line-value", "-¥" + (AccountStatus?.AccountBalance ?? 0d).ToString("N2"));
            }
            if (couponDiscount > 0)
            {
                RenderSummaryLine(builder, 10, "summary-line discount", Localize("CouponDiscount"), "line-value", "-¥" + couponDiscount.ToString("N2"));
            }
            builder.AddMarkupContent(11, $"<div class=\"summary-divider\" {CssScope}></div>\n");
            // The same GetOrderTotal() value decides, in RenderPaymentModal, whether the
            // free-activation or payment button is shown.
            RenderSummaryLine(builder, 12, "summary-line total", Localize("Total"), "line-value total-amount", "¥" + GetOrderTotal().ToString("N2"));
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Adds a colon after the label; both label and value are encoded text.
        /// </summary>
        private static void RenderSummaryLine(RenderTreeBuilder builder, int sequence, string lineClass, string label, string valueClass, string value)
        {
            builder.OpenRegion(sequence);
            OpenScoped(builder, 0, "div", lineClass);
            OpenScoped(builder, 3, "span", "line-label");
            builder.AddContent(6, label);
            builder.AddContent(7, ":");
            builder.CloseElement();
            builder.AddMarkupContent(8, "\n");
            AddScopedText(builder, 9, "span", valueClass, value);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Hosts a child component inside the modal body and forwards its purchase-completed event
        /// to OnPromotionPurchaseCompleted on this page.
        /// </summary>
        private void RenderAliyunPromotionModal(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            OpenModalContainer(builder, 0, CloseAliyunPromotionModal, "modal-content professional-modal promotion-modal aliyun-modal");
            RenderModalHeader(builder, 8, "modal-icon aliyun-icon", "fa-cloud", Localize("AliyunDrivePromotions"), Localize("Exclusive AliyunDrive storage deals"), CloseAliyunPromotionModal);
            builder.AddMarkupContent(9, "\n");
            OpenScoped(builder, 10, "div", "modal-body promotion-body");
            // The component's parameters are set by name through AddAttribute, so the string must
            // match the child's parameter name exactly.
            builder.OpenComponent<CloudDriveModern.Components.AliyunDrivePromotionComponent>(13);
            builder.AddAttribute(14, "OnPurchaseCompleted", EventCallback.Factory.Create(this, OnPromotionPurchaseCompleted));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Same structure as the other promotion modal, but it uses the generic PromotionComponent
        /// and selects its content with a CloudName parameter.
        /// </summary>
        private void RenderCloud115PromotionModal(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            OpenModalContainer(builder, 0, CloseCloud115PromotionModal, "modal-content professional-modal promotion-modal cloud115-modal");
            RenderModalHeader(builder, 8, "modal-icon cloud115-icon", "fa-cloud-download-alt", Localize("Cloud115Promotions"), Localize("Premium Cloud115 storage packages"), CloseCloud115PromotionModal);
            builder.AddMarkupContent(9, "\n");
            OpenScoped(builder, 10, "div", "modal-body promotion-body");
            builder.OpenComponent<CloudDriveModern.Components.PromotionComponent>(13);
            // CloudName is a fixed literal passed to the child; which offers it shows is up to
            // that component.
            builder.AddAttribute(14, "CloudName", "115open");
            builder.AddAttribute(15, "OnPurchaseCompleted", EventCallback.Factory.Create(this, OnPromotionPurchaseCompleted));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Icon plus encoded text line, used for the notes in the activation confirmation dialog.
        /// </summary>
        private static void RenderWarningItem(RenderTreeBuilder builder, int sequence, string iconName, string text)
        {
            builder.OpenRegion(sequence);
            OpenScoped(builder, 0, "div", "warning-item");
            builder.AddMarkupContent(3, $"<div class=\"warning-icon\" {CssScope}>{Icon(iconName)}</div>\n");
            AddScopedText(builder, 4, "span", null, text);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Second step after a code check. It shows activationConfirmPlanDescription and redeems
        /// the code through ConfirmActivation.
        /// </summary>
        private void RenderActivationConfirmModal(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            OpenModalContainer(builder, 0, CloseActivationConfirmModal, "modal-content professional-modal activation-modal");
            RenderModalHeader(builder, 8, "modal-icon", "fa-key", Localize("Confirm Activation"), Localize("Review and confirm your activation"), CloseActivationConfirmModal);
            builder.AddMarkupContent(9, "\n");
            OpenScoped(builder, 10, "div", "modal-body");
            OpenScoped(builder, 13, "div", "activation-container");
            OpenScoped(builder, 16, "div", "activation-success");
            builder.AddMarkupContent(19, $"<div class=\"success-icon\" {CssScope}>{Icon("fa-check-circle")}</div>\n");
            AddScopedText(builder, 20, "h3", "success-title", Localize("Activation Code Verified"));
            builder.AddMarkupContent(24, "\n");
            // The description is encoded text, set by whichever handler opened this modal.
            AddScopedText(builder, 25, "p", "plan-description", activationConfirmPlanDescription);
            builder.CloseElement();
            builder.AddMarkupContent(29, "\n");
            OpenScoped(builder, 30, "div", "activation-warnings");
            AddScopedText(builder, 33, "h4", "warnings-title", Localize("Important Information"));
            builder.AddMarkupContent(37, "\n");
            OpenScoped(builder, 38, "div", "warning-list");
            RenderWarningItem(builder, 41, "fa-info-circle", Localize("This activation code will be redeemed and cannot be used again"));
            builder.AddMarkupContent(42, "\n");
            RenderWarningItem(builder, 43, "fa-clock", Localize("The plan will be added to your account immediately"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(44, "\n");
            OpenScoped(builder, 45, "div", "modal-footer");
            // Cancel is disabled while redeeming, so the footer cannot abandon an in-flight
            // confirmation; the overlay and header X still call CloseActivationConfirmModal
            // through OpenModalContainer.
            RenderIconButton(builder, 48, "btn btn-secondary", ClickCallback(CloseActivationConfirmModal), Icon("fa-times") + "\n", Localize("Cancel"), isProcessingActivationConfirm);
            builder.AddMarkupContent(49, "\n");
            RenderIconButton(builder, 50, "btn btn-primary", ClickCallback(ConfirmActivation),
                isProcessingActivationConfirm ? Icon("fa-spinner fa-spin") : Icon("fa-gift"),
                isProcessingActivationConfirm ? Localize("Processing") : Localize("Confirm Redeem"),
                isProcessingActivationConfirm);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Titled benefit entry used only by the referral modal; the title renders as h5 and the
        /// description as p.
        /// </summary>
        private static void RenderBenefitItem(RenderTreeBuilder builder, int sequence, string iconName, string title, string description)
        {
            builder.OpenRegion(sequence);
            OpenScoped(builder, 0, "div", "benefit-item");
            builder.AddMarkupContent(3, $"<div class=\"benefit-icon\" {CssScope}>{Icon(iconName)}</div>\n");
            OpenScoped(builder, 4, "div", "benefit-content");
            AddScopedText(builder, 7, "h5", null, title);
            builder.AddMarkupContent(11, "\n");
            AddScopedText(builder, 12, "p", null, description);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Shows generatedReferralCode in a read-only field with a copy button, plus a fixed list
        /// of referral benefits. CloseReferralModal serves the overlay, the X and the footer
        /// button.
        /// </summary>
        private void RenderReferralModal(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            OpenModalContainer(builder, 0, CloseReferralModal, "modal-content professional-modal referral-modal");
            RenderModalHeader(builder, 8, "modal-icon", "fa-gift", Localize("Your Referral Code"), Localize("Share and earn rewards with friends"), CloseReferralModal);
            builder.AddMarkupContent(9, "\n");
            OpenScoped(builder, 10, "div", "modal-body");
            OpenScoped(builder, 13, "div", "referral-container");

            OpenScoped(builder, 16, "div", "referral-hero");
            builder.AddMarkupContent(19, $"<div class=\"hero-icon\" {CssScope}>{Icon("fa-users")}</div>\n");
            AddScopedText(builder, 20, "h3", "hero-title", Localize("Share and Earn"));
            builder.AddMarkupContent(24, "\n");
            AddScopedText(builder, 25, "p", "hero-description", Localize("ShareYourReferralCodeWithFriendsAndEarnRewards"));
            builder.AddMarkupContent(29, "\n");
            OpenScoped(builder, 30, "div", "earning-highlight");
            builder.AddMarkupContent(33, Icon("fa-coins") + "\n");
            AddScopedText(builder, 34, "span", null, Localize("EarnRewardsForEveryReferral"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(38, "\n");

            OpenScoped(builder, 39, "div", "referral-code-section");
            OpenScoped(builder, 42, "label", "referral-label");
            builder.AddMarkupContent(45, Icon("fa-qrcode") + "\n");
            builder.AddContent(46, Localize("Your Referral Code"));
            builder.CloseElement();
            builder.AddMarkupContent(47, "\n");
            OpenScoped(builder, 48, "div", "referral-code-display");
            OpenScoped(builder, 51, "input", "form-input referral-input");
            builder.AddAttribute(54, "type", "text");
            // A plain value attribute, not a binding, because the field is read-only and nothing
            // needs to flow back from it.
            builder.AddAttribute(55, "value", generatedReferralCode);
            // A name-only attribute, which makes the input read-only while still letting the user
            // select the text.
            builder.AddAttribute(56, "readonly");
            builder.CloseElement();
            builder.AddMarkupContent(57, "\n");
            // CopyGeneratedReferralCode copies the generated code; the header's Referral button
            // uses CopyReferralCode for the partner code instead.
            RenderIconButton(builder, 58, "btn btn-primary copy-button", ClickCallback(CopyGeneratedReferralCode), Icon("fa-copy") + "\n", Localize("Copy"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(59, "\n");

            OpenScoped(builder, 60, "div", "referral-benefits");
            OpenScoped(builder, 63, "h4", "benefits-title");
            builder.AddMarkupContent(66, Icon("fa-star") + "\n");
            builder.AddContent(67, Localize("How It Works"));
            builder.CloseElement();
            builder.AddMarkupContent(68, "\n");
            OpenScoped(builder, 69, "div", "benefit-list");
            RenderBenefitItem(builder, 72, "fa-share-alt", Localize("Share Your Code"), Localize("ShareThisCodeWithFriends"));
            builder.AddMarkupContent(73, "\n");
            RenderBenefitItem(builder, 74, "fa-shopping-cart", Localize("Earn Rewards"), Localize("EarnRewardsWhenTheyPurchase"));
            builder.AddMarkupContent(75, "\n");
            RenderBenefitItem(builder, 76, "fa-infinity", Localize("Unlimited Referrals"), Localize("NoLimitOnReferrals"));
            builder.AddMarkupContent(77, "\n");
            RenderBenefitItem(builder, 78, "fa-percentage", Localize("SpecialDiscountForReferrals"), Localize("ReferralDiscountInfo"));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(79, "\n");
            OpenScoped(builder, 80, "div", "modal-footer");
            RenderIconButton(builder, 83, "btn btn-secondary", ClickCallback(CloseReferralModal), Icon("fa-times") + "\n", Localize("Close"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }
    }
}
