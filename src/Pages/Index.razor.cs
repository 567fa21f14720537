/*
 * Renders the dashboard home page in code: a row of clickable feature cards with counts, a
 * file-transfer dialog with two folder pickers, and a grid of status cards for tasks, devices and
 * live performance with a small chart. On initialization it subscribes to push, performance and
 * account events, then runs nine loaders in parallel; each loader fills one group of fields and
 * falls back to zero or null on error. Performance samples come either from a shared inline
 * monitor through PerformanceDataUpdated or from the page's own one-second timer, and
 * InlineMonitorStatusChanged switches between the two. The chart lives on the JavaScript side and
 * is created or refreshed through JS interop whenever it is found missing. Dispose sets
 * isDisposed, unsubscribes, cancels pending calls and stops the timer, and several async paths
 * check that flag before they touch state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using CloudDriveModern.Services;
using CloudDriveModern.Shared;
using System.Web;
using System.Runtime;
using System.Net.NetworkInformation;
using Microsoft.Extensions.Localization;
using CloudDriveModern.Resources;

namespace CloudDriveModern.Pages
{
    /// <summary>
    /// Served at the application root. Markup is built in code by BuildRenderTree, and IDisposable
    /// lets the framework call Dispose when the page is removed, which is where the event
    /// subscriptions and the timer are released.
    /// </summary>
    [Route("/")]
    public class Index : ComponentBase, IDisposable
    {
        /// <summary>
        /// The framework injects these services before OnInitializedAsync runs, so none of them can
        /// be used in a constructor. JSRuntime carries every chart call, the eval probes and the
        /// success alert.
        /// </summary>
        [Inject] private IJSRuntime JSRuntime { get; set; }
        /// <summary>
        /// Every card and tile click reaches navigation through this service, passing it a fixed
        /// view key string.
        /// </summary>
        [Inject] private ViewService ViewService { get; set; }
        [Inject] private NavigationManager Navigation { get; set; }
        /// <summary>
        /// Looked up with resource keys throughout; the indexer result converts implicitly to
        /// string wherever a string parameter is expected, as in the render helpers.
        /// </summary>
        [Inject] private IStringLocalizer<SharedResources> Localizer { get; set; }
        [Inject] private RuntimeInfoService RuntimeInfoService { get; set; }
        /// <summary>
        /// Supplies the first account status in LoadMembershipData, raises AccountStatusUpdated for
        /// later changes and maps a status to the membership icon class.
        /// </summary>
        [Inject] private AccountStatusService AccountStatusService { get; set; }
        /// <summary>
        /// Holds cached task counts, which LoadTaskCountsData prefers, and raises TaskCountUpdated;
        /// OnTaskCountUpdated copies that event's counts into the three task fields.
        /// </summary>
        [Inject] private PushMessageService PushMessageService { get; set; }
        /// <summary>
        /// Shared performance store: it reports whether an inline monitor is active, exposes the
        /// history length as HistoryCount, and builds the data objects passed to the JavaScript
        /// chart functions.
        /// </summary>
        [Inject] private PerformanceDataService PerformanceDataService { get; set; }
        /// <summary>
        /// Backend gateway for all counts, the WebDAV config, the token list, the running info and
        /// the copy call behind the transfer dialog.
        /// </summary>
        [Inject] private CloudDriveService CloudDriveService { get; set; }
    
        /// <summary>
        /// Set true at the start of LoadDashboardData and cleared in its finally block once every
        /// loader has finished or failed.
        /// </summary>
        private bool isLoading = true;
        /// <summary>
        /// Dashboard counters, one per card. Each starts at zero and is written by its own loader
        /// or event handler. A loader that fails resets its counter to zero, so a failed call shows
        /// 0 and not an older number.
        /// </summary>
        private int mountCount = 0;
        private int cloudStoragesCount = 0;
        private int copyTasks = 0;
        private int downloadTasks = 0;
        private int uploadTasks = 0;
        private int onlineDevices = 0;
        private int backupCount = 0;
        private int webdavUsersCount = 0;
        private int apiTokensCount = 0;
        /// <summary>
        /// False until LoadWebDAVUsersCount reads a config with the server enabled. While false,
        /// the WebDAV card gets the disabled class and shows a Disabled label in place of the user
        /// count.
        /// </summary>
        private bool isWebdavServerEnabled = false;
        /// <summary>
        /// Dialog visibility flags. The two selector flags feed the IsVisible parameter of the two
        /// FolderSelectorModal components, which are emitted on every render whether visible or
        /// not.
        /// </summary>
        private bool showFileTransferDialog = false;
        private bool showSourceFolderSelector = false;
        private bool showDestinationFolderSelector = false;
        /// <summary>
        /// Paths chosen in the transfer dialog. An empty string means nothing has been chosen, and
        /// StartFileTransfer rejects that.
        /// </summary>
        private string sourcePath = "";
        private string destinationPath = "";
        /// <summary>
        /// An empty string means no error; BuildFileTransferDialog shows the red alert box only
        /// when this is non-empty.
        /// </summary>
        private string transferError = "";
        /// <summary>
        /// True only while StartFileTransfer awaits the copy call. It disables both footer buttons
        /// and swaps the play icon for a spinner.
        /// </summary>
        private bool isTransferring = false;
        /// <summary>
        /// Null until the account status loads, and null again after a failed load; while null, the
        /// membership card shows a Loading text in place of plans.
        /// </summary>
        private CloudDriveSrv.Protos.AccountStatusResult membershipAccountStatus = null;
    
        // Performance monitoring
        private System.Threading.Timer _performanceTimer;
        /// <summary>
        /// True until LoadPerformanceData finishes its first pass, whether it succeeded or not.
        /// While true, the summary shows a spinner and the pause button is disabled.
        /// </summary>
        private bool isLoadingPerformance = true;
        /// <summary>
        /// Pause switch for the performance card. When false, the timer is disposed,
        /// UpdatePerformanceData returns at once and samples pushed by the inline monitor are
        /// ignored.
        /// </summary>
        private bool isPerformanceMonitoring = true;
        /// <summary>
        /// Null means no error. The initial load failing sets a fixed text, a failed timer fetch
        /// sets a localized connection message, and the next successful fetch clears it.
        /// </summary>
        private string performanceError;
        /// <summary>
        /// Latest sample shown in the summary. LoadPerformanceData, the timer path and
        /// OnPerformanceDataUpdated all write it, and whichever runs last wins.
        /// </summary>
        private CloudDriveSrv.Protos.RunInfo currentPerformanceData;
        
        // Add disposal fields
        private bool isDisposed = false;
        /// <summary>
        /// Created at the start of OnInitializedAsync. Its token goes to the count and config calls
        /// so that Dispose can cancel them.
        /// </summary>
        private System.Threading.CancellationTokenSource cancellationTokenSource;

        // Scoped CSS attribute applied to every element of this page
        private const string ScopeAttribute = "b-505r52q2jb";

        /// <summary>
        /// Builds the whole page on each render. Each Open and Add call carries a sequence number
        /// that the framework uses to match this render's output with the previous one. The numbers
        /// are fixed in code and rise through the method. Helpers that take a start number consume
        /// a small block after it, so callers leave gaps sized to that block.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Numbers 0 to 2 cover the PageTitle component. The title text is recomputed on each
            // render from the localized Dashboard string.
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder =>
                titleBuilder.AddContent(2, RuntimeInfoService.GetPageTitle(Localizer["Dashboard"]))));
            builder.CloseComponent();

            // Dashboard header
            OpenScopedElement(builder, 4, "div", "dashboard-header");
            // The header div took 4 to 6, so the title starts at 7 and uses 7 to 10; the subtitle
            // then starts at 12.
            AddScopedText(builder, 7, "h1", "dashboard-title", Localizer["WelcomeToCloudDrive"]);
            AddScopedText(builder, 12, "p", "dashboard-subtitle", Localizer["HeroSubtitle"]);
            // Closes the header div opened at sequence 4. Each OpenScopedElement needs a matching
            // CloseElement, in reverse order of opening.
            builder.CloseElement();

            // Sections are emitted in this fixed order. The dialog adds nothing while it is
            // closed, and the two folder selector components are emitted on every render.
            BuildFunctionCards(builder);
            BuildFileTransferDialog(builder);
            BuildFolderSelectors(builder);
            BuildStatsGrid(builder);

            // The stylesheet is emitted last, as one markup block whose style tag carries the
            // scope attribute. Some selectors appear more than once in it, and where two rules set
            // the same property the later one wins. For example, the file transfer modal first
            // gets a max-width of 680px and later 600px, so 600px applies.
            builder.AddMarkupContent(698, "<style " + ScopeAttribute + ">\n" + DashboardStyles + "</style>");
        }

        // Function cards section
        private void BuildFunctionCards(RenderTreeBuilder builder)
        {
            // The function-card container holds seven cards, which use sequence numbers from 17 up
            // to 282.
            OpenScopedElement(builder, 17, "div", "function-cards");

            // Each BuildFunctionCard call wraps its card in a region, so inside it the numbers
            // restart at 0. Only the start values (20, 48, 76, 104, 168) must differ between
            // siblings. The WebDAV card uses plain numbers 132 to 165 and the membership card 222
            // and up, which keeps all starts in rising order.
            BuildFunctionCard(builder, 20, NavigateToFiles, "files", "fas fa-folder-open",
                Localizer["FileBrowser"], Localizer["FileCardDescription"], cloudStoragesCount, Localizer["TotalFiles"]);
            BuildFunctionCard(builder, 48, NavigateToMounts, "mounts", "fas fa-hdd",
                Localizer["Mounts"], Localizer["MountsCardDescription"], mountCount, Localizer["MountPoints"]);
            BuildFunctionCard(builder, 76, NavigateToCloudStorages, "cloudstorages", "fas fa-cloud",
                Localizer["CloudStorages"], Localizer["CloudStoragesDescription"], cloudStoragesCount, Localizer["ConnectedStorages"]);
            BuildFunctionCard(builder, 104, NavigateToBackups, "backups", "fas fa-shield-alt",
                Localizer["Backups"], Localizer["BackupsDescription"], backupCount, Localizer["ActiveBackups"]);
            // WebDAV has its own builder because its classes and its stats area depend on
            // isWebdavServerEnabled.
            BuildWebDavCard(builder);
            BuildFunctionCard(builder, 168, NavigateToApiTokens, "api-tokens", "fas fa-key",
                Localizer["APITokens"], Localizer["APITokensDescription"], apiTokensCount, Localizer["ActiveTokens"]);
            // The membership card is built separately because its content branches on the loaded
            // account status and may list two plans.
            BuildMembershipCard(builder);

            builder.CloseElement();
        }

        /// <summary>
        /// Emits one clickable card with an icon, a title, a description and a single number with a
        /// label. Its region makes numbers 0 to 23 local to this call, so the method can be called
        /// several times under one parent without the numbers clashing.
        /// </summary>
        private void BuildFunctionCard(RenderTreeBuilder builder, int sequence, Action onClick, string iconKind, string iconClass,
            string title, string description, int statValue, string statLabel)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "function-card");
            // Creating the callback with this as the receiver makes the component re-render after
            // the click handler returns.
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            // The scope attribute is added by name only, with no value, on the card and on each
            // element the helpers open inside it.
            builder.AddAttribute(3, ScopeAttribute);
            // Raw markup for the icon box. iconKind picks a gradient rule from the stylesheet,
            // such as card-icon files.
            builder.AddMarkupContent(4, $"<div class=\"card-icon {iconKind}\" {ScopeAttribute}>{IconMarkup(iconClass)}</div>");
            AddScopedText(builder, 5, "h3", "card-title", title);
            AddScopedText(builder, 9, "p", "card-description", description);
            OpenScopedElement(builder, 13, "div", "card-stats");
            // The count is shown as plain int text; if its loader failed, the field has already
            // been set to 0.
            AddScopedText(builder, 16, "span", "stat-number", statValue.ToString());
            AddScopedText(builder, 20, "span", "stat-label", statLabel);
            // Two closes: first the card-stats div, then the card div itself.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        private void BuildWebDavCard(RenderTreeBuilder builder)
        {
            // Empty when the server is enabled, which gives the class "function-card " with a
            // trailing space. When disabled, the class is "function-card disabled", which the
            // stylesheet dims and keeps from moving on hover.
            var disabledClass = isWebdavServerEnabled ? "" : "disabled";

            builder.OpenElement(132, "div");
            builder.AddAttribute(133, "class", "function-card " + disabledClass);
            // The click handler is attached in both the enabled and the disabled state; only the
            // styling differs.
            builder.AddAttribute(134, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateToWebDAV));
            builder.AddAttribute(135, ScopeAttribute);

            // The icon wrapper gets the disabled class as well, which the stylesheet renders grey
            // and faded.
            OpenScopedElement(builder, 136, "div", "card-icon webdav " + disabledClass);
            builder.AddMarkupContent(139, IconMarkup("fas fa-server"));
            builder.CloseElement();

            AddScopedText(builder, 141, "h3", "card-title", Localizer["WebDAVServer"]);
            AddScopedText(builder, 146, "p", "card-description", Localizer["WebDAVServerDescription"]);

            OpenScopedElement(builder, 151, "div", "card-stats");
            // When the server is enabled, the card shows the computed user count with an
            // ActiveUsers label; otherwise a single Disabled label takes the place of both.
            if (isWebdavServerEnabled)
            {
                AddScopedText(builder, 154, "span", "stat-number", webdavUsersCount.ToString());
                AddScopedText(builder, 159, "span", "stat-label", Localizer["ActiveUsers"]);
            }
            else
            {
                AddScopedText(builder, 163, "span", "stat-status disabled", Localizer["Disabled"]);
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Builds the membership card. The outer layout is fixed, and the content depends on
        /// membershipAccountStatus: a loading text while it is null, otherwise an optional expiry
        /// warning above one block per valid plan.
        /// </summary>
        private void BuildMembershipCard(RenderTreeBuilder builder)
        {
            builder.OpenElement(222, "div");
            builder.AddAttribute(223, "class", "function-card");
            builder.AddAttribute(224, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateToMembership));
            builder.AddAttribute(225, ScopeAttribute);

            OpenScopedElement(builder, 226, "div", "card-icon membership");
            // The icon class comes from AccountStatusService, which is passed the status even
            // while it is still null.
            OpenScopedElement(builder, 229, "i", GetMembershipIcon());
            builder.CloseElement();
            builder.CloseElement();

            AddScopedText(builder, 233, "h3", "card-title", Localizer["Membership"]);
            AddScopedText(builder, 238, "p", "card-description", Localizer["MembershipDescription"]);

            OpenScopedElement(builder, 243, "div", "card-stats membership-stats");
            if (membershipAccountStatus != null)
            {
                // The warning appears only when a plan that has not yet ended will end within
                // seven whole days.
                if (HasExpiringMembershipPlan())
                {
                    OpenScopedElement(builder, 246, "div", "membership-warning");
                    builder.AddMarkupContent(249, IconMarkup("fas fa-exclamation-triangle") + " ");
                    OpenScopedElement(builder, 250, "span", "warning-text");
                    // The smallest whole-day count across both plans, floored at 0. A result of 0
                    // shows the today text, 1 shows the tomorrow text, and any other value shows a
                    // count such as 5 days left.
                    var daysLeft = GetDaysUntilExpiration();
                    if (daysLeft == 0)
                    {
                        builder.AddContent(253, Localizer["Expires Today"]);
                    }
                    else if (daysLeft == 1)
                    {
                        builder.AddContent(254, Localizer["Expires Tomorrow"]);
                    }
                    else
                    {
                        builder.AddContent(255, $"{daysLeft} days left");
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }

                OpenScopedElement(builder, 256, "div", "membership-info");
                // Adds side-by-side to the class when both plans are valid; otherwise the class
                // string ends with a trailing space.
                OpenScopedElement(builder, 259, "div", "plan-info " + (HasMultipleValidMembershipPlans() ? "side-by-side" : ""));
                // The loop reuses sequences 262 to 277 for each plan, which the framework allows
                // for repeated content. At most two plans come back, primary first.
                foreach (var plan in GetValidMembershipPlans())
                {
                    // ReferenceEquals compares object identity, so the primary-plan style goes to
                    // the exact object held in AccountPlan, even if the second plan holds equal
                    // values.
                    OpenScopedElement(builder, 262, "div",
                        ReferenceEquals(plan, membershipAccountStatus.AccountPlan) ? "primary-plan" : "secondary-plan");

                    OpenScopedElement(builder, 265, "span", "plan-name");
                    // The second plan's name gets a plus-sign prefix; the primary plan gets an
                    // empty string.
                    builder.AddContent(268, ReferenceEquals(plan, membershipAccountStatus.SecondPlan) ? "+ " : "");
                    builder.AddContent(269, plan.PlanName);
                    builder.CloseElement();

                    // A null end time is treated as a lifetime plan and shown with the Lifetime
                    // label. Otherwise the date is shown, with expiring-soon added when seven or
                    // fewer whole days remain.
                    if (plan.EndTime != null)
                    {
                        AddScopedText(builder, 270, "span", "plan-expiry " + GetExpirationClassForPlan(plan.EndTime),
                            GetFormattedEndTimeForPlan(plan.EndTime));
                    }
                    else
                    {
                        AddScopedText(builder, 274, "span", "plan-expiry lifetime", Localizer["Lifetime"]);
                    }

                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // While the status is null, whether not loaded yet or after a failure, the stats
                // area shows the localized Loading text followed by three dots.
                OpenScopedElement(builder, 278, "span", "stat-number");
                builder.AddContent(281, Localizer["Loading"]);
                builder.AddContent(282, "...");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        // File transfer dialog
        private void BuildFileTransferDialog(RenderTreeBuilder builder)
        {
            // Nothing is emitted while the dialog is closed, so sequences 283 to 433 drop out of
            // the tree and come back when it opens.
            if (!showFileTransferDialog) return;

            builder.OpenElement(283, "div");
            builder.AddAttribute(284, "class", "modal-overlay file-transfer-overlay");
            // Clicking the dim overlay closes the dialog, and closing it also clears the form.
            builder.AddAttribute(285, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideFileTransferDialog));
            builder.AddAttribute(286, ScopeAttribute);

            builder.OpenElement(287, "div");
            builder.AddAttribute(288, "class", "modal-content file-transfer-modal");
            // Stops clicks inside the modal from bubbling to the overlay, whose handler would
            // otherwise close the dialog on every click in the form.
            builder.AddEventStopPropagationAttribute(289, "onclick", true);
            builder.AddAttribute(290, ScopeAttribute);

            // Header
            OpenScopedElement(builder, 291, "div", "modal-header");
            OpenScopedElement(builder, 294, "h3", "modal-title");
            // The icon markup and the localized title share the h3; the trailing space separates
            // them.
            builder.AddMarkupContent(297, IconMarkup("fas fa-exchange-alt") + " ");
            builder.AddContent(298, Localizer["FileTransfer"]);
            builder.CloseElement();
            builder.OpenElement(300, "button");
            builder.AddAttribute(301, "class", "modal-close");
            // The close button uses the same handler as the overlay, so both paths also reset the
            // form and hide the selectors.
            builder.AddAttribute(302, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideFileTransferDialog));
            builder.AddAttribute(303, ScopeAttribute);
            builder.AddMarkupContent(304, IconMarkup("fas fa-times"));
            builder.CloseElement();
            builder.CloseElement();

            // Body
            OpenScopedElement(builder, 306, "div", "modal-body");
            OpenScopedElement(builder, 309, "div", "transfer-form");

            // One helper builds both the source and the destination section, each in its own
            // region starting at 312 and 349. The lambda writes back to the matching field, and
            // the browse action opens the matching folder selector.
            BuildFolderPathSection(builder, 312, "fas fa-upload", Localizer["SourceLocation"], Localizer["SourcePath"],
                Localizer["SelectSourceFolder"], sourcePath, value => sourcePath = value, ShowSourceFolderSelector);

            // Sequence 348 sits between the two regions. A region counts as a single entry in its
            // parent, so 312 and 349 only need to differ from their neighbours.
            builder.AddMarkupContent(348, $"<div class=\"transfer-arrow\" {ScopeAttribute}>{IconMarkup("fas fa-arrow-down")}</div>");

            BuildFolderPathSection(builder, 349, "fas fa-download", Localizer["DestinationLocation"], Localizer["DestinationPath"],
                Localizer["SelectDestinationFolder"], destinationPath, value => destinationPath = value, ShowDestinationFolderSelector);

            // Shown only after a validation failure, a failed copy result or an exception in
            // StartFileTransfer.
            if (!string.IsNullOrEmpty(transferError))
            {
                OpenScopedElement(builder, 384, "div", "alert alert-danger");
                builder.AddMarkupContent(387, IconMarkup("fas fa-exclamation-triangle") + " ");
                builder.AddContent(388, transferError);
                builder.CloseElement();
            }

            OpenScopedElement(builder, 389, "div", "transfer-info");
            // AddInfoItem uses seven numbers from its start, so the items are spaced eight apart:
            // 392, 400 and 408.
            AddInfoItem(builder, 392, "info-item", "fas fa-info-circle", Localizer["FileTransferWillCreateCopyTask"]);
            AddInfoItem(builder, 400, "info-item", "fas fa-tasks", Localizer["FileTransferCheckTasksPage"]);
            AddInfoItem(builder, 408, "info-item local-folder-hint", "fas fa-folder", Localizer["FileTransferLocalFolderHint"]);
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            // Footer
            OpenScopedElement(builder, 416, "div", "modal-footer");
            builder.OpenElement(419, "button");
            builder.AddAttribute(420, "class", "btn btn-secondary");
            builder.AddAttribute(421, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideFileTransferDialog));
            // The framework leaves out a boolean attribute whose value is false, so these buttons
            // are enabled except while isTransferring is true.
            builder.AddAttribute(422, "disabled", isTransferring);
            builder.AddAttribute(423, ScopeAttribute);
            builder.AddContent(424, Localizer["Cancel"]);
            builder.CloseElement();

            builder.OpenElement(426, "button");
            builder.AddAttribute(427, "class", "btn btn-primary");
            // Starts the copy. Validation errors are shown in place and the dialog stays open.
            builder.AddAttribute(428, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartFileTransfer));
            builder.AddAttribute(429, "disabled", isTransferring);
            builder.AddAttribute(430, ScopeAttribute);
            // The spinner replaces the play icon only during the awaited copy call.
            if (isTransferring)
            {
                builder.AddMarkupContent(431, IconMarkup("fas fa-spinner fa-spin"));
            }
            else
            {
                builder.AddMarkupContent(432, IconMarkup("fas fa-play"));
            }
            builder.AddContent(433, Localizer["StartTransfer"]);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Emits a titled section with a read-only path box and a Browse button. The region lets
        /// the inner numbers 0 to 31 repeat for the source and the destination copies.
        /// </summary>
        private void BuildFolderPathSection(RenderTreeBuilder builder, int sequence, string iconClass, string title, string label,
            string placeholder, string currentValue, Action<string> setValue, Action browse)
        {
            builder.OpenRegion(sequence);
            OpenScopedElement(builder, 0, "div", "transfer-section");

            OpenScopedElement(builder, 3, "h4", "section-title");
            builder.AddMarkupContent(6, IconMarkup(iconClass) + " ");
            builder.AddContent(7, title);
            builder.CloseElement();

            OpenScopedElement(builder, 8, "div", "form-group");
            builder.OpenElement(11, "label");
            builder.AddAttribute(12, ScopeAttribute);
            builder.AddContent(13, label);
            builder.CloseElement();

            OpenScopedElement(builder, 14, "div", "folder-input-group");
            builder.OpenElement(17, "input");
            builder.AddAttribute(18, "type", "text");
            builder.AddAttribute(19, "class", "form-control");
            builder.AddAttribute(20, "placeholder", placeholder);
            // Read-only, so the user cannot type a path. The text changes when a folder selector
            // reports a choice and the field is rendered again.
            builder.AddAttribute(21, "readonly");
            // BindConverter.FormatValue, CreateBinder and SetUpdatesAttributeName form the
            // standard value binding. The field's current value is written into the input, and an
            // onchange event would be converted back and passed to setValue.
            builder.AddAttribute(22, "value", BindConverter.FormatValue(currentValue));
            builder.AddAttribute(23, "onchange", EventCallback.Factory.CreateBinder(this, setValue, currentValue));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(24, ScopeAttribute);
            builder.CloseElement();

            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "type", "button");
            builder.AddAttribute(27, "class", "btn btn-outline-secondary");
            // browse only sets a selector flag. The page re-renders after the click because the
            // callback targets this component.
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, browse));
            builder.AddAttribute(29, ScopeAttribute);
            builder.AddMarkupContent(30, IconMarkup("fas fa-folder-open") + " ");
            builder.AddContent(31, Localizer["Browse"]);
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Emits one info line made of an icon and a span of text. It uses sequence through
        /// sequence + 6, so callers must leave at least seven numbers between items.
        /// </summary>
        private static void AddInfoItem(RenderTreeBuilder builder, int sequence, string cssClass, string iconClass, string text)
        {
            OpenScopedElement(builder, sequence, "div", cssClass);
            builder.AddMarkupContent(sequence + 3, IconMarkup(iconClass) + " ");
            builder.OpenElement(sequence + 4, "span");
            builder.AddAttribute(sequence + 5, ScopeAttribute);
            builder.AddContent(sequence + 6, text);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Folder selector modals for the transfer dialog
        private void BuildFolderSelectors(RenderTreeBuilder builder)
        {
            // Both selectors are emitted on every render and shown or hidden through IsVisible.
            // Picking a folder fills the path and hides that selector; closing a selector only
            // hides it.
            builder.OpenComponent<FolderSelectorModal>(434);
            builder.AddAttribute(435, "IsVisible", showSourceFolderSelector);
            builder.AddAttribute(436, "OnFolderSelected", EventCallback.Factory.Create<string>(this, OnSourceFolderSelected));
            // The lambda only clears the flag. Because the callback targets this component, the
            // page re-renders and passes IsVisible false.
            builder.AddAttribute(437, "OnClosed", EventCallback.Factory.Create(this, () => { showSourceFolderSelector = false; }));
            builder.CloseComponent();

            builder.OpenComponent<FolderSelectorModal>(439);
            builder.AddAttribute(440, "IsVisible", showDestinationFolderSelector);
            builder.AddAttribute(441, "OnFolderSelected", EventCallback.Factory.Create<string>(this, OnDestinationFolderSelected));
            builder.AddAttribute(442, "OnClosed", EventCallback.Factory.Create(this, () => { showDestinationFolderSelector = false; }));
            builder.CloseComponent();
        }

        // Status cards: tasks, devices and performance
        private void BuildStatsGrid(RenderTreeBuilder builder)
        {
            // Three clickable stat cards, for system tasks, online devices and performance, using
            // sequences 444 to 639.
            OpenScopedElement(builder, 444, "div", "stats-grid");

            builder.OpenElement(447, "div");
            builder.AddAttribute(448, "class", "stat-card system-tasks-card");
            builder.AddAttribute(449, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateToTasks));
            // The stylesheet's attribute selectors match this exact inline text for the hover and
            // focus effects, so changing the string changes how these cards react.
            builder.AddAttribute(450, "style", "cursor: pointer;");
            builder.AddAttribute(451, ScopeAttribute);
            BuildStatHeader(builder, 452, Localizer["SystemTasks"], "info", "fas fa-tasks");
            OpenScopedElement(builder, 462, "div", "tasks-grid");
            // The copy tile gets no handler, so a click on it bubbles to the card and opens the
            // tasks view. The download and upload tiles open their own tab and stop the click from
            // reaching the card.
            BuildTaskItem(builder, 465, "copy-task", "fas fa-copy", copyTasks, Localizer["Copy"], null);
            BuildTaskItem(builder, 482, "download-task", "fas fa-download", downloadTasks, Localizer["Download"], NavigateToDownloadTasksTab);
            BuildTaskItem(builder, 502, "upload-task", "fas fa-upload", uploadTasks, Localizer["Upload"], NavigateToUploadTasksTab);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(522, "div");
            builder.AddAttribute(523, "class", "stat-card");
            builder.AddAttribute(524, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateToDevices));
            builder.AddAttribute(525, "style", "cursor: pointer;");
            builder.AddAttribute(526, ScopeAttribute);
            BuildStatHeader(builder, 527, Localizer["OnlineDevices"], "success", "fas fa-desktop");
            AddScopedText(builder, 537, "div", "stat-value", onlineDevices.ToString());
            OpenScopedElement(builder, 542, "div", "stat-change positive");
            builder.AddMarkupContent(545, IconMarkup("fas fa-wifi") + " ");
            builder.AddContent(546, Localizer["ConnectedDevices"]);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(548, "div");
            builder.AddAttribute(549, "class", "stat-card performance-stat-card");
            builder.AddAttribute(550, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateToPerformance));
            builder.AddAttribute(551, "style", "cursor: pointer;");
            builder.AddAttribute(552, ScopeAttribute);
            BuildStatHeader(builder, 553, Localizer["PerformanceMonitor"], "primary", "fas fa-chart-line");
            BuildPerformanceSummary(builder);
            BuildMiniChart(builder);
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Emits a header with a title span and an icon box. It uses sequence through sequence + 8,
        /// which is why callers reserve ten numbers, such as 452 to 461, before the next element.
        /// </summary>
        private static void BuildStatHeader(RenderTreeBuilder builder, int sequence, string title, string iconKind, string iconClass)
        {
            OpenScopedElement(builder, sequence, "div", "stat-header");
            AddScopedText(builder, sequence + 3, "span", "stat-title", title);
            builder.AddMarkupContent(sequence + 8, $"<div class=\"stat-icon {iconKind}\" {ScopeAttribute}>{IconMarkup(iconClass)}</div>");
            builder.CloseElement();
        }

        /// <summary>
        /// Emits one task tile inside a region. Numbers 2 to 4 are skipped when there is no
        /// handler; gaps in sequence numbers are allowed.
        /// </summary>
        private void BuildTaskItem(RenderTreeBuilder builder, int sequence, string kind, string iconClass, int count, string label, Action onClick)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "task-item " + kind);
            if (onClick != null)
            {
                builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
                // Without this, a click on the tile would also run the card's NavigateToTasks
                // handler after the tab navigation.
                builder.AddEventStopPropagationAttribute(3, "onclick", true);
                builder.AddAttribute(4, "style", "cursor: pointer;");
            }
            builder.AddAttribute(5, ScopeAttribute);
            builder.AddMarkupContent(6, $"<div class=\"task-icon\" {ScopeAttribute}>{IconMarkup(iconClass)}</div>");
            OpenScopedElement(builder, 7, "div", "task-info");
            AddScopedText(builder, 10, "div", "task-count", count.ToString());
            AddScopedText(builder, 14, "div", "task-label", label);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Chooses one of four states in priority order: loading, error, data, no data. An error
        /// wins over older data, so a failed timer fetch shows Error even though
        /// currentPerformanceData still holds the last sample.
        /// </summary>
        private void BuildPerformanceSummary(RenderTreeBuilder builder)
        {
            if (isLoadingPerformance)
            {
                AddScopedText(builder, 562, "div", "stat-value", Localizer["LoadingDots"]);
                builder.AddMarkupContent(567, $"<div class=\"stat-change\" {ScopeAttribute}>{IconMarkup("fas fa-spinner fa-spin")} Loading data</div>");
            }
            else if (performanceError != null)
            {
                // The words Error and Loading data are fixed markup, while the detail line below
                // comes from performanceError.
                builder.AddMarkupContent(568, $"<div class=\"stat-value\" {ScopeAttribute}>Error</div>");
                OpenScopedElement(builder, 569, "div", "stat-change negative");
                builder.AddMarkupContent(572, IconMarkup("fas fa-exclamation-triangle") + " ");
                builder.AddContent(573, performanceError);
                builder.CloseElement();
            }
            else if (currentPerformanceData != null)
            {
                OpenScopedElement(builder, 574, "div", "stat-change");
                OpenScopedElement(builder, 577, "div", "performance-stats-mini");

                // F1 keeps one decimal, so a CpuUsage of 12.345 shows as 12.3%.
                AddMiniStat(builder, 580, "cpu-stat", "CPU", $"{currentPerformanceData.CpuUsage:F1}%");

                string memoryText;
                // When the total is known, memory is shown as a percentage: 2,097,152 KB used of
                // 8,388,608 KB gives 25.0%. When the total is 0 or less, the raw usage is shown
                // instead, converted from KB to bytes: 512 KB becomes 524,288 bytes and prints as
                // 512.0 KB.
                if (currentPerformanceData.TotalMemoryKB > 0)
                {
                    var memoryPercentage = (double)currentPerformanceData.MemUsageKB / currentPerformanceData.TotalMemoryKB * 100;
                    memoryText = $"{memoryPercentage:F1}%";
                }
                else
                {
                    memoryText = FormatBytes(currentPerformanceData.MemUsageKB * 1024);
                }
                AddMiniStat(builder, 589, "memory-stat", "Memory", memoryText);

                // Rates are truncated to whole bytes before scaling, so 2048.7 bytes per second
                // shows as 2.0 KB/s.
                AddMiniStat(builder, 602, "download-stat", "Download", FormatBytesPerSecond(currentPerformanceData.DownloadBytesPerSecond));
                AddMiniStat(builder, 611, "upload-stat", "Upload", FormatBytesPerSecond(currentPerformanceData.UploadBytesPerSecond));

                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // Reached when loading is over with no error and no sample, for instance when the
                // backend returned null; the card then shows a dash pair and a No data line.
                builder.AddMarkupContent(619, $"<div class=\"stat-value\" {ScopeAttribute}>--</div>");
                builder.AddMarkupContent(620, $"<div class=\"stat-change\" {ScopeAttribute}>{IconMarkup("fas fa-chart-line")} No data</div>");
            }
        }

        /// <summary>
        /// Emits one labelled value. The kind class, such as cpu-stat, picks from the stylesheet
        /// the colour of the dot beside the label.
        /// </summary>
        private static void AddMiniStat(RenderTreeBuilder builder, int sequence, string kind, string label, string value)
        {
            builder.OpenRegion(sequence);
            OpenScopedElement(builder, 0, "div", "mini-stat " + kind);
            builder.AddMarkupContent(3, $"<span class=\"stat-label\" {ScopeAttribute}><span class=\"stat-color-indicator\" {ScopeAttribute}></span> {label}</span>");
            AddScopedText(builder, 4, "span", "stat-value", value);
            builder.CloseElement();
            builder.CloseRegion();
        }

        private void BuildMiniChart(RenderTreeBuilder builder)
        {
            OpenScopedElement(builder, 621, "div", "mini-chart-container");
            // The canvas id must match the id that InitializeMiniChart probes for and passes to
            // the chart script. JavaScript draws on the canvas; this component only places it.
            builder.AddMarkupContent(624, $"<canvas id=\"indexPerformanceChart\" style=\"width: 100%; height: 100%;\" {ScopeAttribute}></canvas>");

            OpenScopedElement(builder, 625, "div", "chart-control-overlay");
            // The label and the icon follow isPerformanceMonitoring: a pause label and icon while
            // running, resume while paused.
            string monitoringLabel = isPerformanceMonitoring ? Localizer["PauseMonitoring"] : Localizer["ResumeMonitoring"];
            builder.OpenElement(628, "button");
            builder.AddAttribute(629, "class", "btn-mini-overlay");
            builder.AddAttribute(630, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePerformanceMonitoring));
            // Stops the toggle click from reaching the performance card, whose own handler opens
            // the performance view.
            builder.AddEventStopPropagationAttribute(631, "onclick", true);
            // Disabled until the first performance load finishes.
            builder.AddAttribute(632, "disabled", isLoadingPerformance);
            builder.AddAttribute(633, "aria-label", monitoringLabel);
            builder.AddAttribute(634, "title", monitoringLabel);
            builder.AddAttribute(635, ScopeAttribute);
            builder.OpenElement(636, "i");
            builder.AddAttribute(637, "class", "fas " + (isPerformanceMonitoring ? "fa-pause" : "fa-play"));
            builder.AddAttribute(638, "aria-hidden", "true");
            builder.AddAttribute(639, ScopeAttribute);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        // Render helpers
        private static void OpenScopedElement(RenderTreeBuilder builder, int sequence, string elementName, string cssClass)
        {
            // Opens an element with a class and the scope attribute, using sequence, sequence + 1
            // and sequence + 2. The caller must close it with CloseElement.
            builder.OpenElement(sequence, elementName);
            builder.AddAttribute(sequence + 1, "class", cssClass);
            builder.AddAttribute(sequence + 2, ScopeAttribute);
        }

        /// <summary>
        /// Opens, fills with text and closes one element, using sequence through sequence + 3.
        /// AddContent encodes the text, unlike the AddMarkupContent calls elsewhere.
        /// </summary>
        private static void AddScopedText(RenderTreeBuilder builder, int sequence, string elementName, string cssClass, string text)
        {
            OpenScopedElement(builder, sequence, elementName, cssClass);
            builder.AddContent(sequence + 3, text);
            builder.CloseElement();
        }

        /// <summary>
        /// Builds the raw markup for an i element with the given icon classes. Callers insert the
        /// result with AddMarkupContent, so it is not encoded.
        /// </summary>
        private static string IconMarkup(string iconClass)
        {
            return $"<i class=\"{iconClass}\" {ScopeAttribute}></i>";
        }
        
        /// <summary>
        /// Runs once when the component is initialized. The token source is created first because
        /// the loaders read its token. The subscriptions come before the load so that updates
        /// arriving during loading are not missed, and Dispose removes all five of them again.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                // Create cancellation token source for disposal
                cancellationTokenSource = new System.Threading.CancellationTokenSource();
                
                // Subscribe to task count update events
                PushMessageService.TaskCountUpdated += OnTaskCountUpdated;
                
                // Subscribe to performance data updates
                PerformanceDataService.PerformanceDataUpdated += OnPerformanceDataUpdated;
                PerformanceDataService.PerformanceHistoryUpdated += OnPerformanceHistoryUpdated;
                PerformanceDataService.InlineMonitorStatusChanged += OnInlineMonitorStatusChanged;
                AccountStatusService.AccountStatusUpdated += OnAccountStatusUpdated;
                
                // Cancellation and any other error are caught and logged here, so initialization
                // itself does not fail; the page still renders with whatever fields were filled.
                await LoadDashboardData();
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("[DEBUG] Index: OnInitializedAsync was cancelled");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Index: OnInitializedAsync failed: {ex.Message}");
            }
        }
        
        /// <summary>
        /// After the first render, the chart is created once after a 200 ms wait. On later renders
        /// it is recreated only if all of these hold: the history has data, loading is over, a
        /// sample exists and the chart's JavaScript global is gone. Checking that global costs one
        /// interop round trip per render.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                try
                {
                    // Wait a bit for the page to fully render before initializing the chart
                    await Task.Delay(200);
                    await InitializeMiniChart();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[DEBUG] OnAfterRenderAsync firstRender error: {ex.Message}");
                }
            }
            else
            {
                // Subsequent renders - restore chart if needed and we have data
                if (PerformanceDataService.HistoryCount > 0 && !isLoadingPerformance && currentPerformanceData != null)
                {
                    try
                    {
                        // eval returns whether the global chart object exists; a false result
                        // leads to a short wait and a fresh initialization.
                        var chartExists = await JSRuntime.InvokeAsync<bool>("eval", "window.miniPerformanceChart !== null && window.miniPerformanceChart !== undefined");
                        if (!chartExists)
                        {
                            // This 100 ms wait comes before the canvas check inside
                            // InitializeMiniChart, which can add another 300 ms.
                            await Task.Delay(100);
                            await InitializeMiniChart();
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[DEBUG] OnAfterRenderAsync error: {ex.Message}");
                    }
                }
            }
        }
        
        /// <summary>
        /// Starts all nine loaders at once and waits for all of them. Each loader catches its own
        /// ordinary errors and sets a fallback value, so the await normally succeeds. Eight of the
        /// loaders rethrow OperationCanceledException, which then lands in the catch below.
        /// </summary>
        private async Task LoadDashboardData()
        {
            // Returns without doing anything after Dispose; the same flag guards each
            // StateHasChanged call below.
            if (isDisposed) return;
            
            try
            {
                isLoading = true;

                // Load dashboard statistics
                var tasks = new[]
                {
                    LoadMountCountData(),
                    LoadCloudStoragesCount(),
                    LoadTaskCountsData(),
                    LoadDeviceCountData(),
                    LoadBackupCountData(),
                    LoadWebDAVUsersCount(),
                    LoadApiTokensCount(),
                    LoadMembershipData(),
                    LoadPerformanceData()
                };
                
                // Task.WhenAll waits for every loader even when one of them fails, and the await
                // then rethrows the first failure.
                await Task.WhenAll(tasks);
                
                if (!isDisposed)
                {
                    StateHasChanged();
                }
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("[DEBUG] Index: LoadDashboardData was cancelled");
            }
            catch (Exception ex)
            {
                // Log error but don't fail - dashboard should still load with partial data
                Console.WriteLine($"Error loading dashboard data: {ex.Message}");
                if (!isDisposed)
                {
                    StateHasChanged();
                }
            }
            finally
            {
                // Runs in every case: it clears isLoading and renders once more, unless the page
                // has been disposed.
                if (!isDisposed)
                {
                    isLoading = false;
                    StateHasChanged();
                }
            }
        }
        
        /// <summary>
        /// Loads the mount count with the page's token, or with the default token when the source
        /// is null. Cancellation is logged and rethrown to LoadDashboardData; any other error
        /// leaves mountCount at 0.
        /// </summary>
        private async Task LoadMountCountData()
        {
            try
            {
                var count = await CloudDriveService.GetMountPointsCountAsync(cancellationTokenSource?.Token ?? default);
                mountCount = count;
                
                if (isDisposed) return;
                
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("[DEBUG] Index: LoadMountCountData was cancelled");
                throw;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"LoadMountCountData exception: {ex.Message}");
                mountCount = 0;
            }
        }
        
        /// <summary>
        /// Follows the same pattern as the mount loader: cancellation propagates and other errors
        /// set the field to zero. This count is shown on both the files card and the cloud storages
        /// card.
        /// </summary>
        private async Task LoadCloudStoragesCount()
        {
            try
            {
                var count = await CloudDriveService.GetCloudStoragesCountAsync(cancellationTokenSource?.Token ?? default);
                cloudStoragesCount = count;
                
                if (isDisposed) return;
                
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("[DEBUG] Index: LoadCloudStoragesCount was cancelled");
                throw;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"LoadCloudStoragesCount exception: {ex.Message}");
                cloudStoragesCount = 0;
            }
        }
        
        /// <summary>
        /// Prefers the counts cached by PushMessageService when any of the three is above zero, and
        /// asks the backend only when all three are zero. For example, cached counts of 0, 2 and 0
        /// are used as they are, with no backend call.
        /// </summary>
        private async Task LoadTaskCountsData()
        {
            try
            {
                // First try to use cached data from PushMessageService
                if (PushMessageService.CopyTaskCount > 0 || PushMessageService.DownloadTaskCount > 0 || PushMessageService.UploadTaskCount > 0)
                {
                    copyTasks = PushMessageService.CopyTaskCount;
                    downloadTasks = PushMessageService.DownloadTaskCount;
                    uploadTasks = PushMessageService.UploadTaskCount;
                }
                else
                {
                    // Load from service if no cached data
                    var result = await CloudDriveService.GetAllTasksCountAsync(cancellationTokenSource?.Token ?? default);
                    if (isDisposed) return;
                    
                    // The backend counts are cast to int. The disposal check just above leaves the
                    // fields untouched on a disposed page.
                    copyTasks = (int)result.CopyTaskCount;
                    downloadTasks = (int)result.DownloadCount;
                    uploadTasks = (int)result.UploadCount;
                }
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("[DEBUG] Index: LoadTaskCountsData was cancelled");
                throw;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"LoadTaskCountsData exception: {ex.Message}");
                copyTasks = 0;
                downloadTasks = 0;
                uploadTasks = 0;
            }
        }
        
        /// <summary>
        /// Online device count, with the same error handling as the other count loaders.
        /// </summary>
        private async Task LoadDeviceCountData()
        {
            try
            {
                var count = await CloudDriveService.GetOnlineDevicesCountAsync(cancellationTokenSource?.Token ?? default);
                onlineDevices = count;
                
                if (isDisposed) return;
                
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("[DEBUG] Index: LoadDeviceCountData was cancelled");
                throw;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"LoadDeviceCountData exception: {ex.Message}");
                onlineDevices = 0;
            }
        }
        
        /// <summary>
        /// Backup count. A failure other than cancellation shows 0 on the backups card.
        /// </summary>
        private async Task LoadBackupCountData()
        {
            try
            {
                var count = await CloudDriveService.GetBackupsCountAsync(cancellationTokenSource?.Token ?? default);
                backupCount = count;
                
                if (isDisposed) return;
                
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("[DEBUG] Index: LoadBackupCountData was cancelled");
                throw;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"LoadBackupCountData exception: {ex.Message}");
                backupCount = 0;
            }
        }
        
        /// <summary>
        /// Reads the WebDAV config to fill both the enabled flag and the user count. A null config
        /// counts as disabled with 0 users, since every member access is null-conditional.
        /// </summary>
        private async Task LoadWebDAVUsersCount()
        {
            try
            {
                var davConfig = await CloudDriveService.GetDavServerConfigAsync(cancellationTokenSource?.Token ?? default);
                
                if (isDisposed) return;
                
                isWebdavServerEnabled = davConfig?.DavServerEnabled ?? false;
                webdavUsersCount = davConfig?.Users?.Count ?? 0;
                // Anonymous access and account access each add one to the listed users: 3 users,
                // with anonymous access on and account access off, gives 4.
                if (davConfig?.EnableAnonymousAccess == true) webdavUsersCount++;
                if (davConfig?.EnableClouddriveAccount == true) webdavUsersCount++;
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("[DEBUG] Index: LoadWebDAVUsersCount was cancelled");
                throw;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"LoadWebDAVUsersCount exception: {ex.Message}");
                webdavUsersCount = 0;
                isWebdavServerEnabled = false;
            }
        }
        
        /// <summary>
        /// Counts the tokens with LINQ Count, and a null list counts as 0. No cancellation token is
        /// passed to this call.
        /// </summary>
        private async Task LoadApiTokensCount()
        {
            try
            {
                var tokens = await CloudDriveService.ListTokensAsync();
                apiTokensCount = tokens?.Count() ?? 0;
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("[DEBUG] Index: LoadApiTokensCount was cancelled");
                throw;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"LoadApiTokensCount exception: {ex.Message}");
                apiTokensCount = 0;
            }
        }
        
        private async Task LoadMembershipData()
        {
            try
            {
                // Any failure other than cancellation sets the status to null, so the membership
                // card stays on its loading text.
                membershipAccountStatus = await AccountStatusService.GetAccountStatusAsync(false);
                
                if (isDisposed) return;
                
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("[DEBUG] Index: LoadMembershipData was cancelled");
                throw;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"LoadMembershipData exception: {ex.Message}");
                membershipAccountStatus = null;
            }
        }
        
        /// <summary>
        /// Gets a first sample, either from the active inline monitor or from the backend, and
        /// hands a backend sample to PerformanceDataService.UpdatePerformanceData. It then builds
        /// the chart if the history has points. Finally it starts the page's own timer, but only if
        /// there is no timer yet, monitoring is on and no inline monitor is running.
        /// OnInlineMonitorStatusChanged and TogglePerformanceMonitoring also call it to restart
        /// monitoring.
        /// </summary>
        private async Task LoadPerformanceData()
        {
            try
            {
                // Check if inline monitoring is already active
                if (PerformanceDataService.IsInlineMonitorActive && PerformanceDataService.PerformanceData != null)
                {
                    // Use existing performance data from inline monitoring
                    currentPerformanceData = PerformanceDataService.PerformanceData;
                }
                else
                {
                    // Get initial performance data
                    currentPerformanceData = await CloudDriveService.GetRunningInfoAsync();
                    PerformanceDataService.UpdatePerformanceData(currentPerformanceData);
                }
                
                // Loading ends and any earlier error is cleared once a sample call has returned. A
                // null sample also gets this far and later shows the no-data state.
                isLoadingPerformance = false;
                performanceError = null;
                
                // Initialize chart if we have data
                if (PerformanceDataService.HistoryCount > 0)
                {
                    // The 200 ms wait gives the render time to place the canvas;
                    // InitializeMiniChart still checks for the canvas and retries once.
                    await Task.Delay(200); // Give time for DOM to be ready
                    await InitializeMiniChart();
                }
                
                // Only start own timer if inline monitoring is not active
                if (!isDisposed && _performanceTimer == null && isPerformanceMonitoring && !PerformanceDataService.IsInlineMonitorActive)
                {
                    // The timer first fires after one second and then every second, on a
                    // thread-pool thread, which is why UpdatePerformanceData renders through
                    // InvokeAsync. The null check on _performanceTimer above keeps repeated calls
                    // from creating a second timer.
                    _performanceTimer = new System.Threading.Timer(async _ => await UpdatePerformanceData(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
                }
            }
            catch (Exception ex)
            {
                // Every exception, cancellation included, ends up here: the summary shows the
                // error text, loading stops and no timer is started.
                Console.WriteLine($"[DEBUG] LoadPerformanceData error: {ex.Message}");
                performanceError = "Failed to load performance data";
                isLoadingPerformance = false;
            }
        }
        
        /// <summary>
        /// Handles samples pushed by the shared service. They are accepted only while monitoring is
        /// on and the inline monitor is active, so they do not interleave with samples from the
        /// page's own timer. Rendering and the chart update run on the component's dispatcher
        /// through InvokeAsync, whose task is not awaited.
        /// </summary>
        private void OnPerformanceDataUpdated(CloudDriveSrv.Protos.RunInfo performanceData)
        {
            // Only use inline monitoring data if we're actively monitoring and inline monitor is active
            if (performanceData != null && isPerformanceMonitoring && PerformanceDataService.IsInlineMonitorActive)
            {
                currentPerformanceData = performanceData;
                performanceError = null;
                InvokeAsync(async () =>
                {
                    StateHasChanged();
                    await UpdateMiniChart();
                });
            }
        }
        
        /// <summary>
        /// Receives the history list but changes nothing; chart refreshes come from
        /// UpdateMiniChart, which runs for each accepted sample.
        /// </summary>
        private void OnPerformanceHistoryUpdated(List<Services.PerformanceDataPoint> history)
        {
            // Don't update chart asynchronously here - let the regular update cycle handle it
        }
        
        /// <summary>
        /// Switches the data source. When the inline monitor stops while the page is monitoring,
        /// LoadPerformanceData runs on the dispatcher and starts the page's own timer. When the
        /// monitor starts and a page timer exists, that timer is stopped, and samples then arrive
        /// only through OnPerformanceDataUpdated.
        /// </summary>
        private void OnInlineMonitorStatusChanged(bool isActive)
        {
            // When inline monitor becomes inactive and we're monitoring, switch to own timer
            if (!isActive && isPerformanceMonitoring)
            {
                InvokeAsync(async () =>
                {
                    await LoadPerformanceData();
                });
            }
            // When inline monitor becomes active, stop own timer
            else if (isActive && _performanceTimer != null)
            {
                _performanceTimer?.Dispose();
                _performanceTimer = null;
            }
        }
        
        /// <summary>
        /// Timer tick. It skips the fetch while an inline monitor is active, which can be the case
        /// between that monitor starting and the status event stopping this timer.
        /// </summary>
        private async Task UpdatePerformanceData()
        {
            if (!isPerformanceMonitoring || isDisposed) return;
            
            try
            {
                // Only fetch own data if inline monitoring is not active
                if (!PerformanceDataService.IsInlineMonitorActive)
                {
                    // This fetch goes through the shared service, unlike the first sample, which
                    // LoadPerformanceData takes from CloudDriveService directly.
                    currentPerformanceData = await PerformanceDataService.FetchPerformanceDataAsync();
                    performanceError = null;
                    await InvokeAsync(StateHasChanged);
                    
                    await UpdateMiniChart();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DEBUG] UpdatePerformanceData error: {ex.Message}");
                // A failed fetch keeps the old sample but sets the error, and
                // BuildPerformanceSummary shows the error first.
                performanceError = Localizer["ConnectionError"];
                await InvokeAsync(StateHasChanged);
            }
        }
        
        /// <summary>
        /// Pausing disposes the timer. Resuming reloads through LoadPerformanceData, which fetches
        /// a new sample and restarts the timer unless an inline monitor is active.
        /// </summary>
        private async Task TogglePerformanceMonitoring()
        {
            if (isPerformanceMonitoring)
            {
                isPerformanceMonitoring = false;
                _performanceTimer?.Dispose();
                _performanceTimer = null;
            }
            else
            {
                isPerformanceMonitoring = true;
                // Reload data and restart monitoring
                await LoadPerformanceData();
            }
            
            StateHasChanged();
        }
        
        /// <summary>
        /// Refreshes the JavaScript chart. If the global chart object is missing, the chart is
        /// built from scratch instead. Any interop failure during the update also falls back to a
        /// full rebuild, and a failure of that rebuild is only logged.
        /// </summary>
        private async Task UpdateMiniChart()
        {
            try
            {
                // Check if chart exists, if not try to reinitialize
                var chartExists = await JSRuntime.InvokeAsync<bool>("eval", "window.miniPerformanceChart !== null && window.miniPerformanceChart !== undefined");
                
                if (!chartExists)
                {
                    await InitializeMiniChart();
                    return;
                }
                
                // The update uses GetUpdateData with isMiniChart true, while InitializeMiniChart
                // creates the chart from GetChartData.
                var updateData = PerformanceDataService.GetUpdateData(isMiniChart: true);
                await JSRuntime.InvokeVoidAsync("updateMiniPerformanceChart", updateData);
            }
            catch (Exception)
            {
                // Try to reinitialize chart if update fails
                try
                {
                    await InitializeMiniChart();
                }
                catch (Exception initEx)
                {
                    Console.WriteLine($"[DEBUG] UpdateMiniChart: Reinitialize failed: {initEx.Message}");
                }
            }
        }
        
        /// <summary>
        /// Creates the chart in three guarded steps. If the Chart global is not defined, it returns
        /// quietly. If the canvas is not in the document yet, it waits 300 ms and checks once more.
        /// Only then does it pass the chart data and the canvas id to
        /// initializeMiniPerformanceChart. Errors are logged and swallowed, so callers never see
        /// them.
        /// </summary>
        private async Task InitializeMiniChart()
        {
            try
            {
                // Check if Chart.js is loaded
                var chartLoaded = await JSRuntime.InvokeAsync<bool>("eval", "typeof Chart !== 'undefined'");
                if (!chartLoaded)
                {
                    return;
                }
                
                // Check if canvas element exists
                var canvasExists = await JSRuntime.InvokeAsync<bool>("eval", "document.getElementById('indexPerformanceChart') !== null");
                if (!canvasExists)
                {
                    await Task.Delay(300);
                    canvasExists = await JSRuntime.InvokeAsync<bool>("eval", "document.getElementById('indexPerformanceChart') !== null");
                    if (!canvasExists) return;
                }
                
                var chartData = PerformanceDataService.GetChartData(isMiniChart: true);
                await JSRuntime.InvokeVoidAsync("initializeMiniPerformanceChart", "indexPerformanceChart", chartData);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DEBUG] InitializeMiniChart error: {ex.Message}");
            }
        }
        
        
        // Modern Blazor navigation methods
        private void NavigateToFiles()
        {
            // Each navigation handler passes a fixed view key string to ViewService; the cards and
            // tiles above are wired to these methods.
            ViewService.NavigateToView("files");
        }
        
        private void NavigateToMounts()
        {
            ViewService.NavigateToView("mounts");
        }
        
        private void NavigateToCloudStorages()
        {
            ViewService.NavigateToView("cloudstorages");
        }
        
        private void NavigateToTasks()
        {
            // Opens the tasks view with no tab chosen; the download and upload tiles call
            // NavigateToTasks with a tab name instead.
            ViewService.NavigateToView("tasks");
        }
        
        private void NavigateToDevices()
        {
            ViewService.NavigateToView("devices");
        }
        
        private void NavigateToBackups()
        {
            ViewService.NavigateToView("backups");
        }
        
        private void NavigateToMembership()
        {
            ViewService.NavigateToView("membership");
        }
        
        private void NavigateToWebDAV()
        {
            ViewService.NavigateToView("webdav");
        }
        
        private void NavigateToApiTokens()
        {
            ViewService.NavigateToView("api-tokens");
        }
        
        private void NavigateToPerformance()
        {
            ViewService.NavigateToView("performance");
        }
        
        private void NavigateToAliyunPromotions()
        {
            ViewService.NavigateToView("aliyun-promotions");
        }
        
        private void NavigateToCloud115Promotions()
        {
            ViewService.NavigateToView("cloud115-promotions");
        }
        
        private void NavigateToDownloadTasksTab()
        {
            // Navigate to tasks view with download tab selected
            ViewService.NavigateToTasks("download");
        }
        
        private void NavigateToUploadTasksTab()
        {
            // Navigate to tasks view with upload tab selected
            ViewService.NavigateToTasks("upload");
        }
        
        // File Transfer Dialog Methods
        private void ShowFileTransferDialog()
        {
            // Opening resets the form, so paths and errors from an earlier attempt do not carry
            // over.
            showFileTransferDialog = true;
            ResetTransferForm();
            StateHasChanged();
        }
        
        private void HideFileTransferDialog()
        {
            // Closing also hides both folder selectors and clears the form, so no open selector
            // stays behind after the dialog.
            showFileTransferDialog = false;
            showSourceFolderSelector = false;
            showDestinationFolderSelector = false;
            ResetTransferForm();
            StateHasChanged();
        }
        
        /// <summary>
        /// Returns all four transfer fields to their empty state. It does not trigger a render by
        /// itself.
        /// </summary>
        private void ResetTransferForm()
        {
            sourcePath = "";
            destinationPath = "";
            transferError = "";
            isTransferring = false;
        }
        
        private void ShowSourceFolderSelector()
        {
            // Only raises the flag; the next render passes IsVisible true to the source
            // FolderSelectorModal.
            showSourceFolderSelector = true;
        }
        
        private void ShowDestinationFolderSelector()
        {
            showDestinationFolderSelector = true;
        }
        
        private void OnSourceFolderSelected(string selectedPath)
        {
            // The source selector calls this with the chosen path. The path is stored and the
            // selector hidden, and the destination handler below works the same way.
            sourcePath = selectedPath;
            showSourceFolderSelector = false;
            StateHasChanged();
        }
        
        private void OnDestinationFolderSelected(string selectedPath)
        {
            destinationPath = selectedPath;
            showDestinationFolderSelector = false;
            StateHasChanged();
        }
        
        /// <summary>
        /// Validates the paths and then asks the backend to copy. Both paths must be non-empty and
        /// must differ as exact, case-sensitive strings, so /a and /a/ count as different.
        /// Validation errors return without an explicit render, because the event callback
        /// re-renders after the handler returns.
        /// </summary>
        private async Task StartFileTransfer()
        {
            if (string.IsNullOrEmpty(sourcePath) || string.IsNullOrEmpty(destinationPath))
            {
                transferError = Localizer["PleaseSelectSourceAndDestination"];
                return;
            }
            
            if (sourcePath == destinationPath)
            {
                transferError = Localizer["SourceAndDestinationCannotBeSame"];
                return;
            }
            
            try
            {
                isTransferring = true;
                transferError = "";
                // Rendering before the await shows the spinner and disables the buttons while the
                // copy call is pending.
                StateHasChanged();
                
                // Perform the file copy operation using CloudDriveService
                var result = await CloudDriveService.CopyFileAsync(sourcePath, destinationPath);
                
                // On success, the dialog closes and the form resets, the tasks view opens, and
                // then a browser alert shows the localized success text. On failure, the backend's
                // message is shown, or a localized fallback when that message is null.
                if (result.Success)
                {
                    // Close dialog and navigate to tasks
                    HideFileTransferDialog();
                    ViewService.NavigateToView("tasks");
                    
                    // Show success notification
                    await JSRuntime.InvokeVoidAsync("alert", Localizer["FileTransferStartedSuccess"].ToString());
                }
                else
                {
                    transferError = result.ErrorMessage ?? Localizer["FileTransferFailed"];
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error starting file transfer: {ex.Message}");
                // An exception's raw message is shown in the dialog's alert box.
                transferError = ex.Message;
            }
            finally
            {
                // Runs on every path out of the try, including a success where the dialog has
                // already been hidden.
                isTransferring = false;
                StateHasChanged();
            }
        }
        
        // IDisposable implementation
        public void Dispose()
        {
            // Setting isDisposed first lets in-flight loaders, event handlers and timer ticks see
            // the flag and stop. The unsubscribe step and the cancel step are each wrapped in a
            // try, so a failure in either one still lets the timer be disposed.
            isDisposed = true;
            
            // Unsubscribe from events first to prevent callbacks during disposal
            try
            {
                PushMessageService.TaskCountUpdated -= OnTaskCountUpdated;
                PerformanceDataService.PerformanceDataUpdated -= OnPerformanceDataUpdated;
                PerformanceDataService.PerformanceHistoryUpdated -= OnPerformanceHistoryUpdated;
                PerformanceDataService.InlineMonitorStatusChanged -= OnInlineMonitorStatusChanged;
                AccountStatusService.AccountStatusUpdated -= OnAccountStatusUpdated;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Index.Dispose: Error unsubscribing from events: {ex.Message}");
            }
            
            // Cancel any ongoing operations
            try
            {
                // Signals cancellation to the backend calls that received this token; in their
                // loaders it surfaces as OperationCanceledException.
                cancellationTokenSource?.Cancel();
                cancellationTokenSource?.Dispose();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Index.Dispose: Error during disposal: {ex.Message}");
            }
            
            // Dispose performance timer
            _performanceTimer?.Dispose();
            // Clearing the field matches the null checks in LoadPerformanceData and
            // OnInlineMonitorStatusChanged.
            _performanceTimer = null;
        }

        // Account status update handler for membership data
        private async void OnAccountStatusUpdated(CloudDriveSrv.Protos.AccountStatusResult updatedStatus)
        {
            // An async void handler, so every exception is caught here, since no caller awaits it.
            // The new status replaces the old one, and InvokeAsync runs the render on the
            // component's dispatcher whatever thread raised the event. isDisposed is checked again
            // inside, in case disposal happened in between.
            if (isDisposed) return;
            
            try
            {
                membershipAccountStatus = updatedStatus;
                await InvokeAsync(() =>
                {
                    if (!isDisposed)
                    {
                        StateHasChanged();
                    }
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Index: Error handling account status update: {ex.Message}");
            }
        }

        // Task count update handler
        private async void OnTaskCountUpdated(object sender, TaskCountUpdatedEventArgs e)
        {
            // Copies the three pushed counts and re-renders the same way; these values replace
            // whatever LoadTaskCountsData set.
            if (isDisposed) return;
            
            try
            {
                copyTasks = e.CopyTaskCount;
                downloadTasks = e.DownloadTaskCount;
                uploadTasks = e.UploadTaskCount;
                
                await InvokeAsync(() =>
                {
                    if (!isDisposed)
                    {
                        StateHasChanged();
                    }
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Index: Error handling task count update: {ex.Message}");
            }
        }
        
        // Helper methods for membership display
        private string GetMembershipIcon()
        {
            // Passes the current status, which may still be null, to AccountStatusService.
            return AccountStatusService.GetMembershipIcon(membershipAccountStatus);
        }
        
        private string GetCurrentPlanName()
        {
            // Falls back to Basic when the status, its primary plan or the plan name is null.
            return membershipAccountStatus?.AccountPlan?.PlanName ?? "Basic";
        }
        
        private Google.Protobuf.WellKnownTypes.Timestamp GetCurrentPlanEndTime()
        {
            return membershipAccountStatus?.AccountPlan?.EndTime;
        }
        
        private bool IsLifetimePlan()
        {
            // A plan counts as lifetime here when its lowercased name contains lifetime, as in Pro
            // Lifetime. This test is name-based, unlike IsValidMembershipPlan, which treats a null
            // end time as lifetime.
            var planName = membershipAccountStatus?.AccountPlan?.PlanName?.ToLower();
            return planName != null && planName.Contains("lifetime");
        }
        
        private string GetFormattedEndTime()
        {
            var endTime = GetCurrentPlanEndTime();
            if (endTime == null) return "";
            
            // ToDateTime gives a UTC DateTime. The format gives a three-letter month, a two-digit
            // day and a four-digit year, with month names taken from the current culture.
            var dateTime = endTime.ToDateTime();
            return dateTime.ToString("MMM dd, yyyy");
        }
        
        private string GetExpirationClass()
        {
            var endTime = GetCurrentPlanEndTime();
            if (endTime == null) return "";
            
            var dateTime = endTime.ToDateTime();
            // TimeSpan.Days truncates toward zero, so 7 days 23 hours gives 7 and counts as
            // expiring soon, while 8 days gives no class. An end time already past gives 0 or a
            // negative count, which also returns expiring-soon.
            var daysUntilExpiration = (dateTime - DateTime.UtcNow).Days;
            
            if (daysUntilExpiration > 7) return "";
            return "expiring-soon";
        }
        
        private bool IsSecondaryLifetimePlan()
        {
            // The same name test as IsLifetimePlan, applied to the second plan.
            var planName = membershipAccountStatus?.SecondPlan?.PlanName?.ToLower();
            return planName != null && planName.Contains("lifetime");
        }
        
        private string GetFormattedSecondaryEndTime()
        {
            // Formats the second plan's end date in the same way as GetFormattedEndTime, and
            // returns an empty string when that plan has no end time.
            var endTime = membershipAccountStatus?.SecondPlan?.EndTime;
            if (endTime == null) return "";
            
            var dateTime = endTime.ToDateTime();
            return dateTime.ToString("MMM dd, yyyy");
        }
        
        private string GetSecondaryExpirationClass()
        {
            var endTime = membershipAccountStatus?.SecondPlan?.EndTime;
            if (endTime == null) return "";
            
            var dateTime = endTime.ToDateTime();
            // The same seven-day threshold as GetExpirationClass, applied to the second plan.
            var daysUntilExpiration = (dateTime - DateTime.UtcNow).Days;
            
            if (daysUntilExpiration > 7) return "";
            return "expiring-soon";
        }
        
        /// <summary>
        /// True when either plan is still valid and ends within the next seven whole days; a plan
        /// without an end time never triggers it. The primary plan is checked first, and the second
        /// only when the first does not match.
        /// </summary>
        private bool HasExpiringMembershipPlan()
        {
            // Only show warning for valid non-lifetime plans that are actually expiring
            if (membershipAccountStatus?.AccountPlan != null && 
                IsValidMembershipPlan(membershipAccountStatus.AccountPlan) &&
                IsPlanExpiringIndex(membershipAccountStatus.AccountPlan.EndTime))
            {
                return true;
            }
            
            if (membershipAccountStatus?.SecondPlan != null && 
                IsValidMembershipPlan(membershipAccountStatus.SecondPlan) &&
                IsPlanExpiringIndex(membershipAccountStatus.SecondPlan.EndTime))
            {
                return true;
            }
            
            return false;
        }

        // Check if membership plan is valid (not expired)
        private bool IsValidMembershipPlan(CloudDriveSrv.Protos.AccountPlan plan)
        {
            // A null plan or a null end time counts as valid; otherwise the end time must be later
            // than the current UTC time.
            if (plan?.EndTime == null) return true; // Lifetime plan
            
            var dateTime = plan.EndTime.ToDateTime();
            return dateTime > DateTime.UtcNow; // Not expired
        }

        private bool IsPlanExpiringIndex(Google.Protobuf.WellKnownTypes.Timestamp endTime)
        {
            if (endTime == null) return false; // Lifetime plans don't expire
            
            // With TimeSpan.Days truncation, 5 hours left gives 0 and 7 days 20 hours gives 7,
            // both inside the 0 to 7 window; 8 days gives 8, which is outside it.
            var daysUntilExpiration = (endTime.ToDateTime() - DateTime.UtcNow).Days;
            return daysUntilExpiration <= 7 && daysUntilExpiration >= 0; // Only show if expiring within 7 days and still valid
        }
        
        // Get list of valid membership plans
        private List<CloudDriveSrv.Protos.AccountPlan> GetValidMembershipPlans()
        {
            // Builds the list in a fixed order, primary then second, skipping null and expired
            // plans. The membership card iterates it, so the primary plan is shown first.
            var validPlans = new List<CloudDriveSrv.Protos.AccountPlan>();
            
            if (membershipAccountStatus?.AccountPlan != null && IsValidMembershipPlan(membershipAccountStatus.AccountPlan))
            {
                validPlans.Add(membershipAccountStatus.AccountPlan);
            }
            
            if (membershipAccountStatus?.SecondPlan != null && IsValidMembershipPlan(membershipAccountStatus.SecondPlan))
            {
                validPlans.Add(membershipAccountStatus.SecondPlan);
            }
            
            return validPlans;
        }
        
        // Check if multiple valid plans exist
        private bool HasMultipleValidMembershipPlans()
        {
            // Builds the list again on each call, so during one render BuildMembershipCard builds
            // it twice: once here and once for its loop.
            return GetValidMembershipPlans().Count > 1;
        }

        // Get expiration class for a specific plan
        private string GetExpirationClassForPlan(Google.Protobuf.WellKnownTypes.Timestamp endTime)
        {
            // A null end time gives no class; otherwise seven or fewer whole days gives
            // expiring-soon. BuildMembershipCard calls it only for valid plans that have an end
            // time.
            if (endTime == null) return "";
            
            var dateTime = endTime.ToDateTime();
            var daysUntilExpiration = (dateTime - DateTime.UtcNow).Days;
            
            if (daysUntilExpiration > 7) return "";
            return "expiring-soon";
        }
        
        // Get formatted end time for a specific plan
        private string GetFormattedEndTimeForPlan(Google.Protobuf.WellKnownTypes.Timestamp endTime)
        {
            // Expects a non-null timestamp; the card calls it only inside its end-time check.
            var dateTime = endTime.ToDateTime();
            return dateTime.ToString("MMM dd, yyyy");
        }
        
        /// <summary>
        /// Takes the smaller day count of the plans that have end times and floors it at 0. A
        /// primary plan ending in 10 days and a second ending in 3 gives 3. With no end times at
        /// all, it returns 0.
        /// </summary>
        private int GetDaysUntilExpiration()
        {
            // Find the soonest expiring plan
            int? minDays = null;
            
            if (membershipAccountStatus?.AccountPlan?.EndTime != null)
            {
                var days = (membershipAccountStatus.AccountPlan.EndTime.ToDateTime() - DateTime.UtcNow).Days;
                minDays = minDays == null ? days : Math.Min(minDays.Value, days);
            }
            
            if (membershipAccountStatus?.SecondPlan?.EndTime != null)
            {
                var days = (membershipAccountStatus.SecondPlan.EndTime.ToDateTime() - DateTime.UtcNow).Days;
                minDays = minDays == null ? days : Math.Min(minDays.Value, days);
            }
            
            return minDays.HasValue ? Math.Max(0, minDays.Value) : 0;
        }
        
        // File size formatter
        private static string FormatFileSize(long bytes)
        {
            // Zero returns 0 B directly. Otherwise the value is divided by 1024 while it is at
            // least 1024 and a larger unit remains: 1,572,864 becomes 1536 KB and then 1.5 MB. TB
            // is the last unit, so larger values stay in TB, and a negative input skips the loop
            // and prints in B.
            if (bytes == 0) return "0 B";
            
            string[] suffixes = { "B", "KB", "MB", "GB", "TB" };
            int counter = 0;
            double number = bytes;
            
            while (number >= 1024 && counter < suffixes.Length - 1)
            {
                number /= 1024;
                counter++;
            }
            
            return $"{number:F1} {suffixes[counter]}";
        }
        
        private static string FormatBytes(double bytes)
        {
            // The cast to long drops any fraction before formatting.
            return FormatFileSize((long)bytes);
        }
        
        private static string FormatBytesPerSecond(double bytesPerSecond)
        {
            // The same scaling with /s appended: 1,048,576 bytes per second gives 1.0 MB/s.
            return FormatFileSize((long)bytesPerSecond) + "/s";
        }
        
        // Performance monitoring helper classes
        private class PerformanceDataPoint
        {
            /// <summary>
            /// Private nested type. Inside Index, the bare name PerformanceDataPoint refers to this
            /// class, which is why OnPerformanceHistoryUpdated spells out
            /// Services.PerformanceDataPoint.
            /// </summary>
            public DateTime Timestamp { get; set; }
            public double CpuUsage { get; set; }
            public double MemoryUsageMB { get; set; }
            public double MemoryUsagePercentage { get; set; }
            public double DownloadSpeed { get; set; }
            public double UploadSpeed { get; set; }
        }
        
        // File icon methods for dashboard
        private string GetFileIcon(string fileName)
        {
            // Lowercases the extension so .PDF and .pdf match. A name without an extension gives
            // an empty string and falls to the default icon, and so does a null name.
            var extension = System.IO.Path.GetExtension(fileName)?.ToLowerInvariant();
            return extension switch
            {
                ".pdf" => "fas fa-file-pdf",
                ".doc" or ".docx" => "fas fa-file-word",
                ".xls" or ".xlsx" => "fas fa-file-excel",
                ".ppt" or ".pptx" => "fas fa-file-powerpoint",
                ".zip" or ".rar" or ".7z" => "fas fa-file-archive",
                ".png" or ".jpg" or ".gif" or ".bmp" or ".jpeg" => "fas fa-file-image",
                ".mp4" or ".mov" or ".mkv" or ".avi" => "fas fa-file-video",
                ".mp3" or ".wav" or ".flac" => "fas fa-file-audio",
                ".txt" => "fas fa-file-alt",
                ".css" or ".html" or ".js" => "fas fa-file-code",
                _ => "fas fa-file"
            };
        }
        
        private string GetFileIconClass(CloudDriveSrv.Protos.CloudDriveFile file)
        {
            // Directories are checked before the extension, so a folder named photos.zip still
            // returns folder.
            if (file.IsDirectory)
            {
                return "folder";
            }
            
            var extension = System.IO.Path.GetExtension(file.Name)?.ToLowerInvariant();
            return extension switch
            {
                ".pdf" => "pdf",
                ".doc" or ".docx" => "word",
                ".xls" or ".xlsx" => "excel",
                ".ppt" or ".pptx" => "powerpoint",
                ".zip" or ".rar" or ".7z" => "archive",
                ".png" or ".jpg" or ".gif" or ".bmp" or ".jpeg" => "image",
                ".mp4" or ".mov" or ".mkv" or ".avi" => "video",
                ".mp3" or ".wav" or ".flac" => "audio",
                ".txt" => "text",
                ".css" or ".html" or ".js" => "code",
                _ => "file"
            };
        }
        
        /// <summary>
        /// The same mapping for the FileItem type. A change to the extension list has to be made in
        /// both overloads and in GetFileIcon to keep them consistent.
        /// </summary>
        private string GetFileIconClass(FileItem file)
        {
            if (file.IsDirectory)
            {
                return "folder";
            }
            
            var extension = System.IO.Path.GetExtension(file.Name)?.ToLowerInvariant();
            return extension switch
            {
                ".pdf" => "pdf",
                ".doc" or ".docx" => "word",
                ".xls" or ".xlsx" => "excel",
                ".ppt" or ".pptx" => "powerpoint",
                ".zip" or ".rar" or ".7z" => "archive",
                ".png" or ".jpg" or ".gif" or ".bmp" or ".jpeg" => "image",
                ".mp4" or ".mov" or ".mkv" or ".avi" => "video",
                ".mp3" or ".wav" or ".flac" => "audio",
                ".txt" => "text",
                ".css" or ".html" or ".js" => "code",
                _ => "file"
            };
        }
        
        private string GetFileTypeFromName(string fileName)
        {
            // Upper-cases the extension and strips the dot: report.pdf gives PDF and README gives
            // File, while .gitignore gives GITIGNORE because the whole name counts as the
            // extension.
            var extension = System.IO.Path.GetExtension(fileName)?.ToUpperInvariant().TrimStart('.');
            return !string.IsNullOrEmpty(extension) ? extension : "File";
        }

        // Page styles rendered inside a <style> element
        private const string DashboardStyles = @"/* Function Cards Styles */
.function-cards {
    display: grid;
    grid-template-columns: repeat(auto-fit, minmax(200px, 1fr));
    gap: 1rem;
    margin-bottom: 2rem;
}

.function-card {
    background: var(--bg-secondary);
    border: 1px solid var(--border-color);
    border-radius: 12px;
    padding: 1.5rem;
    cursor: pointer;
    transition: all 0.3s ease;
    text-align: center;
    position: relative;
    overflow: hidden;
}

.function-card:hover {
    transform: translateY(-4px);
    box-shadow: 0 8px 25px rgba(0,0,0,0.15);
    border-color: var(--primary-color);
}

.function-card.disabled {
    opacity: 0.6;
    background: var(--bg-tertiary);
    border-color: var(--border-color);
}

.function-card.disabled:hover {
    transform: none;
    box-shadow: none;
    border-color: var(--border-color);
    cursor: default;
}

.function-card:focus {
    outline: 2px solid var(--primary-color);
    outline-offset: 2px;
}

.card-icon {
    width: 60px;
    height: 60px;
    border-radius: 16px;
    display: flex;
    align-items: center;
    justify-content: center;
    font-size: 1.75rem;
    color: white;
    margin: 0 auto 1rem;
    position: relative;
    z-index: 1;
}

.card-icon.files { 
    background: linear-gradient(135deg, #667eea 0%, #764ba2 100%); 
}

.card-icon.mounts { 
    background: linear-gradient(135deg, #f093fb 0%, #f5576c 100%); 
}

.card-icon.cloudstorages { 
    background: linear-gradient(135deg, #a8edea 0%, #fed6e3 100%); 
}

.card-icon.tasks { 
    background: linear-gradient(135deg, #4facfe 0%, #00f2fe 100%); 
}

.card-icon.devices { 
    background: linear-gradient(135deg, #43e97b 0%, #38f9d7 100%); 
}

.card-icon.backups { 
    background: linear-gradient(135deg, #fa709a 0%, #fee140 100%); 
}

.card-icon.webdav { 
    background: linear-gradient(135deg, #667eea 0%, #764ba2 100%); 
}

.card-icon.api-tokens { 
    background: linear-gradient(135deg, #43e97b 0%, #38f9d7 100%); 
}

.card-icon.membership { 
    background: linear-gradient(135deg, #ffd700 0%, #ffb347 100%); 
}

.card-icon.transfer { 
    background: linear-gradient(135deg, #667eea 0%, #764ba2 100%); 
}

.card-icon.performance { 
    background: linear-gradient(135deg, #ff758c 0%, #ff7eb3 100%); 
}

.card-icon.disabled {
    background: var(--text-secondary) !important;
    opacity: 0.5;
}

.card-title {
    font-size: 1.25rem;
    font-weight: 600;
    color: var(--text-primary);
    margin: 0 0 0.5rem 0;
}

.card-description {
    font-size: 0.875rem;
    color: var(--text-secondary);
    line-height: 1.5;
    margin: 0 0 1rem 0;
}

.card-stats {
    display: flex;
    flex-direction: column;
    align-items: center;
    gap: 0.25rem;
}

.stat-number {
    font-size: 2rem;
    font-weight: 700;
    color: var(--text-primary);
    line-height: 1;
}

.stat-label {
    font-size: 0.75rem;
    text-transform: uppercase;
    letter-spacing: 0.5px;
    color: var(--text-secondary);
}

.stat-status.disabled {
    font-size: 0.875rem;
    color: var(--text-secondary);
    font-weight: 500;
    text-transform: uppercase;
    letter-spacing: 0.5px;
}

.tasks-stats {
    display: flex;
    flex-direction: row;
    justify-content: space-around;
    gap: 1rem;
}

.task-stat {
    display: flex;
    flex-direction: column;
    align-items: center;
    gap: 0.25rem;
}

.task-number {
    font-size: 1.5rem;
    font-weight: 600;
}

.task-number.copy { color: #3b82f6; }
.task-number.download { color: #10b981; }
.task-number.upload { color: #f59e0b; }

.task-type {
    font-size: 0.7rem;
    text-transform: uppercase;
    letter-spacing: 0.5px;
    color: var(--text-secondary);
}

/* Performance Card Styles */
.performance-card {
    background: var(--bg-secondary);
    border: 1px solid var(--border-color);
    border-radius: 12px;
    padding: 1.5rem;
    position: relative;
    overflow: hidden;
}

.performance-card .card-icon {
    width: 60px;
    height: 60px;
    border-radius: 16px;
    display: flex;
    align-items: center;
    justify-content: center;
    font-size: 1.75rem;
    color: white;
    margin: 0 auto 1rem;
    position: relative;
    z-index: 1;
}

.performance-card .card-icon.performance { 
    background: linear-gradient(135deg, #ff758c 0%, #ff7eb3 100%); 
}

.performance-loading, .performance-error {
    display: flex;
    flex-direction: column;
    align-items: center;
    justify-content: center;
    height: 100px;
    margin: 1rem 0;
}

.performance-loading i, .performance-error i {
    font-size: 2rem;
    margin-bottom: 0.5rem;
}

.performance-stats-mini {
    display: grid;
    grid-template-columns: repeat(4, 1fr);
    gap: 0.5rem;
    margin: 1rem 0;
}

.mini-stat {
    display: flex;
    flex-direction: column;
    align-items: center;
    text-align: center;
}

.mini-stat .stat-label {
    font-size: 0.7rem;
    text-transform: uppercase;
    letter-spacing: 0.5px;
    color: var(--text-secondary);
    white-space: nowrap;
    display: flex;
    align-items: center;
    gap: 0.25rem;
}

.stat-color-indicator {
    width: 8px;
    height: 8px;
    border-radius: 50%;
    display: inline-block;
}

/* Chart color indicators matching the performance chart */
.cpu-stat .stat-color-indicator {
    background-color: #ff6b6b;
}

.memory-stat .stat-color-indicator {
    background-color: #9c27b0;
}

.download-stat .stat-color-indicator {
    background-color: #2196f3;
}

.upload-stat .stat-color-indicator {
    background-color: #4caf50;
}

.mini-stat .stat-value {
    font-size: 0.9rem;
    font-weight: 500;
    color: var(--text-primary);
    white-space: nowrap;
    overflow: hidden;
    text-overflow: ellipsis;
    max-width: 100%;
}

.mini-chart-container {
    position: relative;
    width: 100%;
    height: 90px; /* Reverted back to original size */
    margin: 1rem 0;
    background: var(--background-secondary);
    border-radius: 8px;
    padding: 0.5rem;
}

.mini-chart-container canvas {
    width: 100% !important;
    height: 100% !important;
}

.chart-control-overlay {
    position: absolute;
    bottom: 8px;
    left: 8px;
    z-index: 10;
}

.btn-mini-overlay {
    background: rgba(14, 165, 233, 0.9);
    border: none;
    border-radius: 50%;
    width: 24px;
    height: 24px;
    display: flex;
    align-items: center;
    justify-content: center;
    color: white;
    cursor: pointer;
    transition: all 0.2s ease;
    backdrop-filter: blur(4px);
    font-size: 0.7rem;
}

.btn-mini-overlay:hover {
    background: rgba(14, 165, 233, 1);
    transform: scale(1.1);
}

.btn-mini-overlay:disabled {
    background: rgba(107, 114, 128, 0.6);
    cursor: not-allowed;
    transform: none;
}

.performance-card {
    cursor: pointer;
    transition: transform 0.2s ease, box-shadow 0.2s ease;
}

.performance-card:hover {
    transform: translateY(-2px);
    box-shadow: 0 8px 25px rgba(0, 0, 0, 0.1);
}

/* Membership Warning Styles */
.membership-warning {
    background: linear-gradient(135deg, #f59e0b, #d97706);
    color: white;
    padding: 0.375rem 0.75rem;
    border-radius: 6px;
    margin-bottom: 0.5rem;
    display: flex;
    align-items: center;
    gap: 0.5rem;
    font-size: 0.75rem;
    font-weight: 600;
    box-shadow: 0 2px 4px rgba(245, 158, 11, 0.2);
    animation: pulse-warning 2s infinite;
}

.membership-warning i {
    font-size: 0.875rem;
}

.warning-text {
    flex: 1;
    text-align: center;
}

@keyframes pulse-warning {
    0% { opacity: 1; }
    50% { opacity: 0.8; }
    100% { opacity: 1; }
}

/* Membership Card Styles */
.membership-stats {
    display: flex;
    flex-direction: column;
    align-items: center;
    gap: 0.5rem;
}

.membership-info {
    display: flex;
    flex-direction: column;
    align-items: center;
    gap: 0.25rem;
    width: 100%;
}

.plan-info {
    display: flex;
    flex-direction: column;
    align-items: center;
    gap: 0.5rem;
    width: 100%;
}

.primary-plan, .secondary-plan {
    display: flex;
    flex-direction: column;
    align-items: center;
    gap: 0.125rem;
}

.primary-plan .plan-name {
    font-size: 1.1rem;
    font-weight: 600;
    color: var(--text-primary);
    text-align: center;
}

.secondary-plan .plan-name {
    font-size: 0.9rem;
    font-weight: 500;
    color: var(--text-secondary);
    text-align: center;
}

.plan-expiry {
    font-size: 0.75rem;
    font-weight: 500;
    text-align: center;
    padding: 0.125rem 0.375rem;
    border-radius: 4px;
    display: inline-block;
}

.plan-expiry:not(.lifetime):not(.expiring-soon) {
    background-color: rgba(34, 197, 94, 0.1);
    color: #059669;
}

.plan-expiry.expiring-soon {
    background-color: rgba(245, 158, 11, 0.1);
    color: #d97706;
    font-weight: 600;
}

.plan-expiry.lifetime {
    background-color: rgba(168, 85, 247, 0.1);
    color: #7c3aed;
    font-weight: 600;
}

/* Responsive adjustments */
@media (max-width: 768px) {
    .function-cards {
        grid-template-columns: 1fr;
        gap: 1rem;
    }
    
    .tasks-stats {
        gap: 0.5rem;
    }
    
    .task-number {
        font-size: 1.25rem;
    }
    
    .card-icon {
        width: 50px;
        height: 50px;
        font-size: 1.5rem;
    }
    
    .btn-mini {
        font-size: 0.75rem;
        padding: 0.5rem;
    }
}

/* Accessibility improvements */
@media (prefers-reduced-motion: reduce) {
    .function-card {
        transition: none;
    }
    
    .function-card:hover {
        transform: none;
    }
}

/* High contrast mode support */
@media (prefers-contrast: high) {
    .function-card {
        border-width: 2px;
    }
    
    .card-icon {
        border: 2px solid currentColor;
    }
}

/* New stat card styles for status items */
.tasks-stats-inline {
    display: flex;
    flex-direction: column;
    align-items: center;
    gap: 0.25rem;
}

.task-counts {
    display: flex;
    align-items: center;
    gap: 0.5rem;
    font-size: 1.5rem;
    font-weight: 600;
}

.task-count.copy { color: #3b82f6; }
.task-count.download { color: #10b981; }
.task-count.upload { color: #f59e0b; }

.task-separator {
    color: var(--text-secondary);
    font-weight: 400;
}

.task-labels {
    font-size: 0.75rem;
    color: var(--text-secondary);
    text-transform: uppercase;
    letter-spacing: 0.5px;
}

/* Performance stat card specific styles */
.performance-stat-card {
    position: relative;
}

.performance-stat-card .stat-change {
    display: block; /* Override flexbox to allow full width for chart */
    width: 100%;
}

.performance-stat-card .performance-stats-mini {
    display: grid;
    grid-template-columns: repeat(4, 1fr);
    gap: 0.375rem;
    margin: 0.25rem 0;
}

.performance-stat-card .mini-stat {
    display: flex;
    flex-direction: column;
    align-items: center;
    text-align: center;
}

.performance-stat-card .mini-stat .stat-label {
    font-size: 0.6rem;
    text-transform: uppercase;
    letter-spacing: 0.3px;
    color: var(--text-secondary);
    white-space: nowrap;
    display: flex;
    align-items: center;
    gap: 0.2rem;
    margin-bottom: 0.1rem;
}

.performance-stat-card .mini-stat .stat-value {
    font-size: 0.7rem;
    font-weight: 500;
    color: var(--text-primary);
    white-space: nowrap;
    overflow: hidden;
    text-overflow: ellipsis;
    max-width: 100%;
}

.performance-stat-card .mini-chart-container {
    position: relative;
    width: 100%;
    height: 60px;
    margin: 0.5rem 0 0 0; /* Top margin to separate from stats */
    background: var(--background-secondary);
    border-radius: 6px;
    padding: 4px;
    overflow: hidden;
    display: block;
}

.performance-stat-card .mini-chart-container canvas {
    width: 100% !important;
    height: 100% !important;
    display: block;
}

.performance-stat-card .chart-control-overlay {
    position: absolute;
    bottom: 6px;
    right: 6px;
    z-index: 10;
    pointer-events: auto; /* Ensure button is clickable */
}

.performance-stat-card .btn-mini-overlay {
    background: rgba(14, 165, 233, 0.9);
    border: none;
    border-radius: 50%;
    width: 14px; /* Even smaller button */
    height: 14px;
    display: flex;
    align-items: center;
    justify-content: center;
    color: white;
    cursor: pointer;
    transition: all 0.2s ease;
    backdrop-filter: blur(4px);
    font-size: 0.45rem; /* Smaller icon */
    box-shadow: 0 1px 3px rgba(0, 0, 0, 0.2);
}

.performance-stat-card .btn-mini-overlay:hover {
    background: rgba(14, 165, 233, 1);
    transform: scale(1.1);
}

.performance-stat-card .btn-mini-overlay:disabled {
    background: rgba(107, 114, 128, 0.6);
    cursor: not-allowed;
    transform: none;
}



/* Add hover effects for clickable stat cards */
.stat-card[style*=""cursor: pointer""] {
    transition: all 0.2s ease;
}

.stat-card[style*=""cursor: pointer""]:hover {
    transform: translateY(-2px);
    box-shadow: 0 4px 12px rgba(0, 0, 0, 0.1);
    border-color: var(--primary-color);
}

.stat-card[style*=""cursor: pointer""]:focus {
    outline: 2px solid var(--primary-color);
    outline-offset: 2px;
}

/* Responsive adjustments for new stat cards */
@media (max-width: 768px) {
    .task-counts {
        font-size: 1.25rem;
        gap: 0.375rem;
    }
    
    .performance-stat-card .performance-stats-mini {
        grid-template-columns: repeat(2, 1fr);
        gap: 0.25rem;
        margin: 0.2rem 0;
    }
    
    .performance-stat-card .mini-stat .stat-label {
        font-size: 0.55rem;
        letter-spacing: 0.2px;
        gap: 0.15rem;
    }
    
    .performance-stat-card .mini-stat .stat-value {
        font-size: 0.65rem;
    }
    
    .performance-stat-card .mini-chart-container {
        height: 50px;
        margin: 0.2rem 0;
        width: 100%; /* Use full available width */
    }
    
    .performance-stat-card .mini-chart-container canvas {
        min-height: 40px !important;
    }
    
    .performance-stat-card .btn-mini-overlay {
        width: 12px;
        height: 12px;
        font-size: 0.4rem;
    }
}

/* Promotion Cards Styles */
.promotion-section {
    margin: 3rem auto 2rem;
    max-width: 1200px;
    padding: 0 1rem;
}

.section-header {
    text-align: center;
    margin-bottom: 2rem;
}

.section-title {
    font-size: 2rem;
    font-weight: 700;
    color: var(--text-primary);
    margin-bottom: 0.5rem;
}

.section-subtitle {
    font-size: 1.1rem;
    color: var(--text-secondary);
    margin-bottom: 0;
}

.promotion-cards {
    display: grid;
    grid-template-columns: repeat(auto-fit, minmax(450px, 1fr));
    gap: 2rem;
    margin-top: 2rem;
}

.promotion-card {
    position: relative;
    background: var(--bg-primary);
    border-radius: 20px;
    overflow: hidden;
    cursor: pointer;
    transition: all 0.4s cubic-bezier(0.25, 0.8, 0.25, 1);
    box-shadow: 0 8px 32px rgba(0, 0, 0, 0.1);
    border: 1px solid var(--border-color);
}

.promotion-card:hover {
    transform: translateY(-8px) scale(1.02);
    box-shadow: 0 20px 40px rgba(0, 0, 0, 0.15);
}

.promotion-card.aliyun-promo {
    background: linear-gradient(135deg, #667eea 0%, #764ba2 100%);
}

.promotion-card.cloud115-promo {
    background: linear-gradient(135deg, #2196f3 0%, #21cbf3 100%);
}

.promo-background {
    position: absolute;
    top: 0;
    left: 0;
    right: 0;
    bottom: 0;
    opacity: 0.1;
}

.promo-pattern {
    width: 100%;
    height: 100%;
    background-image: radial-gradient(circle, rgba(255,255,255,0.2) 1px, transparent 1px);
    background-size: 20px 20px;
    animation: float 20s ease-in-out infinite;
}

@keyframes float {
    0%, 100% { transform: translateY(0px) rotate(0deg); }
    50% { transform: translateY(-10px) rotate(2deg); }
}

.promo-content {
    position: relative;
    z-index: 1;
    padding: 2rem;
    color: white;
    height: 100%;
    display: flex;
    flex-direction: column;
}

.promo-header {
    display: flex;
    justify-content: space-between;
    align-items: flex-start;
    margin-bottom: 1.5rem;
}

.promo-icon {
    width: 60px;
    height: 60px;
    border-radius: 50%;
    display: flex;
    align-items: center;
    justify-content: center;
    font-size: 2rem;
    background: rgba(255, 255, 255, 0.2);
    backdrop-filter: blur(10px);
    border: 2px solid rgba(255, 255, 255, 0.3);
}

.promo-icon.aliyun {
    color: #ffd700;
}

.promo-icon.cloud115 {
    color: #03a9f4;
}

.promo-badge {
    background: rgba(255, 255, 255, 0.2);
    backdrop-filter: blur(10px);
    border-radius: 20px;
    padding: 0.5rem 1rem;
    border: 1px solid rgba(255, 255, 255, 0.3);
}

.badge-text {
    font-size: 0.75rem;
    font-weight: 600;
    text-transform: uppercase;
    letter-spacing: 0.5px;
}

.promo-body {
    flex: 1;
    margin-bottom: 1.5rem;
}

.promo-title {
    font-size: 1.5rem;
    font-weight: 700;
    margin-bottom: 0.75rem;
    text-shadow: 0 2px 4px rgba(0, 0, 0, 0.2);
}

.promo-description {
    font-size: 1rem;
    line-height: 1.5;
    opacity: 0.9;
    margin-bottom: 1.5rem;
}

.promo-features {
    display: flex;
    flex-direction: column;
    gap: 0.75rem;
}

.feature-item {
    display: flex;
    align-items: center;
    gap: 0.75rem;
    font-size: 0.9rem;
    opacity: 0.9;
}

.feature-item i {
    width: 16px;
    text-align: center;
    opacity: 0.8;
}

.promo-footer {
    margin-top: auto;
}

.btn-promo {
    width: 100%;
    background: rgba(255, 255, 255, 0.2);
    backdrop-filter: blur(10px);
    border: 2px solid rgba(255, 255, 255, 0.3);
    border-radius: 12px;
    padding: 1rem 1.5rem;
    color: white;
    font-weight: 600;
    font-size: 1rem;
    cursor: pointer;
    transition: all 0.3s ease;
    display: flex;
    align-items: center;
    justify-content: center;
    gap: 0.5rem;
    text-transform: uppercase;
    letter-spacing: 0.5px;
}

.btn-promo:hover {
    background: rgba(255, 255, 255, 0.3);
    border-color: rgba(255, 255, 255, 0.5);
    transform: translateY(-2px);
    box-shadow: 0 4px 12px rgba(0, 0, 0, 0.2);
}

.btn-promo i {
    transition: transform 0.3s ease;
}

.btn-promo:hover i {
    transform: translateX(4px);
}

/* Responsive design for promotion cards */
@media (max-width: 768px) {
    .promotion-cards {
        grid-template-columns: 1fr;
        gap: 1.5rem;
    }
    
    .promotion-card {
        border-radius: 16px;
    }
    
    .promo-content {
        padding: 1.5rem;
    }
    
    .promo-title {
        font-size: 1.3rem;
    }
    
    .promo-description {
        font-size: 0.9rem;
    }
    
    .section-title {
        font-size: 1.75rem;
    }
    
    .section-subtitle {
        font-size: 1rem;
    }
}

@media (max-width: 480px) {
    .promotion-section {
        margin: 2rem auto 1rem;
        padding: 0 0.5rem;
    }
    
    .promo-content {
        padding: 1.25rem;
    }
    
    .promo-header {
        margin-bottom: 1rem;
    }
    
    .promo-icon {
        width: 50px;
        height: 50px;
        font-size: 1.5rem;
    }
    
    .promo-features {
        gap: 0.5rem;
    }
    
    .feature-item {
        font-size: 0.85rem;
    }
}

/* Accessibility improvements */
@media (prefers-reduced-motion: reduce) {
    .promotion-card {
        transition: none;
    }
    
    .promotion-card:hover {
        transform: none;
    }
    
    .promo-pattern {
        animation: none;
    }
    
    .btn-promo:hover i {
        transform: none;
    }
}

/* High contrast mode support */
@media (prefers-contrast: high) {
    .promotion-card {
        border: 3px solid var(--text-primary);
    }
    
    .promo-badge {
        background: var(--text-primary);
        color: var(--bg-primary);
    }
    
    .btn-promo {
        background: var(--text-primary);
        color: var(--bg-primary);
        border-color: var(--text-primary);
    }
}

/* File Transfer Dialog Styles */
.file-transfer-overlay {
    position: fixed;
    top: 0;
    left: 0;
    right: 0;
    bottom: 0;
    background: rgba(0, 0, 0, 0.6);
    backdrop-filter: blur(4px);
    display: flex;
    align-items: center;
    justify-content: center;
    z-index: 9999;
    padding: 1rem;
}

.file-transfer-modal {
    max-width: 680px;
    width: 100%;
    max-height: 90vh;
    background: var(--bg-primary);
    border-radius: 16px;
    box-shadow: 0 20px 60px rgba(0, 0, 0, 0.3);
    border: 1px solid var(--border-color);
    overflow: hidden;
    animation: modalSlideIn 0.3s ease-out;
}

@keyframes modalSlideIn {
    from {
        opacity: 0;
        transform: translate(-50%, -60%);
    }
    to {
        opacity: 1;
        transform: translate(-50%, -50%);
    }
}

.file-transfer-modal .modal-header {
    background: linear-gradient(135deg, var(--primary-color) 0%, #667eea 100%);
    color: white;
    padding: 1.5rem 2rem;
    border-bottom: none;
    position: relative;
}

.file-transfer-modal .modal-title {
    margin: 0;
    font-size: 1.25rem;
    font-weight: 600;
    display: flex;
    align-items: center;
    gap: 0.75rem;
}

.file-transfer-modal .modal-title i {
    font-size: 1.3rem;
    opacity: 0.9;
}

.file-transfer-modal .modal-close {
    position: absolute;
    top: 1.5rem;
    right: 2rem;
    background: rgba(255, 255, 255, 0.2);
    border: none;
    border-radius: 8px;
    width: 36px;
    height: 36px;
    display: flex;
    align-items: center;
    justify-content: center;
    color: white;
    cursor: pointer;
    transition: all 0.2s ease;
    font-size: 0.9rem;
}

.file-transfer-modal .modal-close:hover {
    background: rgba(255, 255, 255, 0.3);
    transform: scale(1.05);
}

.file-transfer-modal .modal-body {
    padding: 2rem;
    max-height: calc(90vh - 200px);
    overflow-y: auto;
}

.transfer-form {
    display: flex;
    flex-direction: column;
    gap: 2rem;
}

.transfer-section {
    background: var(--bg-secondary);
    border-radius: 12px;
    padding: 1.5rem;
    border: 1px solid var(--border-color);
    position: relative;
    overflow: hidden;
}

.transfer-section::before {
    content: '';
    position: absolute;
    top: 0;
    left: 0;
    right: 0;
    height: 3px;
    background: linear-gradient(90deg, var(--primary-color), #667eea);
}

.section-title {
    display: flex;
    align-items: center;
    gap: 0.75rem;
    margin: 0 0 1.25rem 0;
    font-size: 1.1rem;
    font-weight: 600;
    color: var(--text-primary);
}

.section-title i {
    width: 24px;
    height: 24px;
    background: linear-gradient(135deg, var(--primary-color), #667eea);
    color: white;
    border-radius: 6px;
    display: flex;
    align-items: center;
    justify-content: center;
    font-size: 0.9rem;
}

.form-group {
    display: flex;
    flex-direction: column;
}

.form-group label {
    margin-bottom: 0.75rem;
    font-weight: 500;
    color: var(--text-primary);
    font-size: 0.95rem;
    display: flex;
    align-items: center;
    gap: 0.5rem;
}

.folder-input-group {
    display: flex;
    gap: 0.75rem;
    align-items: stretch;
}

.folder-input-group .form-control {
    flex: 1;
    padding: 1rem 1.25rem;
    border: 2px solid var(--border-color);
    border-radius: 10px;
    background: var(--bg-primary);
    color: var(--text-primary);
    font-size: 0.95rem;
    transition: all 0.2s ease;
    cursor: pointer;
    font-family: 'SF Mono', 'Monaco', 'Inconsolata', 'Fira Code', monospace;
}

.folder-input-group .form-control:hover {
    border-color: var(--primary-color);
    box-shadow: 0 0 0 3px rgba(59, 130, 246, 0.1);
}

.folder-input-group .form-control:focus {
    outline: none;
    border-color: var(--primary-color);
    box-shadow: 0 0 0 4px rgba(59, 130, 246, 0.15);
}

.folder-input-group .btn {
    padding: 1rem 1.5rem;
    border: 2px solid var(--border-color);
    border-radius: 10px;
    background: var(--bg-tertiary);
    color: var(--text-primary);
    cursor: pointer;
    transition: all 0.2s ease;
    font-weight: 500;
    white-space: nowrap;
    display: flex;
    align-items: center;
    gap: 0.5rem;
}

.folder-input-group .btn:hover {
    background: var(--primary-color);
    color: white;
    border-color: var(--primary-color);
    transform: translateY(-1px);
}

.transfer-arrow {
    display: flex;
    justify-content: center;
    align-items: center;
    margin: -1rem 0;
    z-index: 2;
    position: relative;
}

.transfer-arrow i {
    background: linear-gradient(135deg, var(--primary-color), #667eea);
    color: white;
    border-radius: 50%;
    width: 48px;
    height: 48px;
    display: flex;
    align-items: center;
    justify-content: center;
    font-size: 1.2rem;
    box-shadow: 0 4px 12px rgba(0, 0, 0, 0.15);
    border: 3px solid var(--bg-primary);
    animation: bounce 2s infinite;
}

@keyframes bounce {
    0%, 20%, 50%, 80%, 100% {
        transform: translateY(0);
    }
    40% {
        transform: translateY(-4px);
    }
    60% {
        transform: translateY(-2px);
    }
}

.transfer-info {
    background: linear-gradient(135deg, rgba(59, 130, 246, 0.1), rgba(102, 126, 234, 0.1));
    border-radius: 12px;
    padding: 1.5rem;
    border: 1px solid rgba(59, 130, 246, 0.2);
    position: relative;
}

.transfer-info::before {
    content: '';
    position: absolute;
    top: 0;
    left: 0;
    bottom: 0;
    width: 4px;
    background: linear-gradient(135deg, var(--primary-color), #667eea);
    border-radius: 2px;
}

.info-item {
    display: flex;
    align-items: flex-start;
    gap: 0.75rem;
    margin-bottom: 0.75rem;
    font-size: 0.9rem;
    color: var(--text-secondary);
    line-height: 1.5;
}

.info-item:last-child {
    margin-bottom: 0;
}

.info-item i {
    color: var(--primary-color);
    flex-shrink: 0;
    margin-top: 0.1rem;
    width: 16px;
    text-align: center;
}

.info-item.local-folder-hint {
    background: rgba(59, 130, 246, 0.05);
    padding: 0.75rem;
    border-radius: 8px;
    border: 1px solid rgba(59, 130, 246, 0.1);
    margin-bottom: 0.75rem;
    font-style: italic;
}

.alert.alert-danger {
    background: linear-gradient(135deg, rgba(239, 68, 68, 0.1), rgba(220, 38, 38, 0.05));
    border: 1px solid rgba(239, 68, 68, 0.3);
    border-radius: 12px;
    padding: 1rem 1.25rem;
    color: #dc2626;
    font-size: 0.9rem;
    display: flex;
    align-items: center;
    gap: 0.75rem;
    margin-top: 1.5rem;
    position: relative;
}

.alert.alert-danger::before {
    content: '';
    position: absolute;
    top: 0;
    left: 0;
    bottom: 0;
    width: 4px;
    background: #dc2626;
    border-radius: 2px;
}

.alert.alert-danger i {
    color: #dc2626;
    flex-shrink: 0;
    font-size: 1rem;
}

.file-transfer-modal .modal-footer {
    background: var(--bg-secondary);
    padding: 1.5rem 2rem;
    border-top: 1px solid var(--border-color);
    display: flex;
    justify-content: flex-end;
    gap: 1rem;
}

.file-transfer-modal .btn {
    padding: 0.75rem 1.5rem;
    border-radius: 10px;
    font-weight: 500;
    border: 2px solid transparent;
    cursor: pointer;
    transition: all 0.2s ease;
    display: flex;
    align-items: center;
    gap: 0.5rem;
    font-size: 0.9rem;
    min-width: 120px;
    justify-content: center;
}

.file-transfer-modal .btn-secondary {
    background: var(--bg-tertiary);
    color: var(--text-secondary);
    border-color: var(--border-color);
}

.file-transfer-modal .btn-secondary:hover:not(:disabled) {
    background: var(--bg-primary);
    color: var(--text-primary);
    transform: translateY(-1px);
}

.file-transfer-modal .btn-primary {
    background: linear-gradient(135deg, var(--primary-color), #667eea);
    color: white;
    border-color: var(--primary-color);
}

.file-transfer-modal .btn-primary:hover:not(:disabled) {
    transform: translateY(-2px);
    box-shadow: 0 4px 12px rgba(59, 130, 246, 0.4);
}

.file-transfer-modal .btn:disabled {
    opacity: 0.6;
    cursor: not-allowed;
    transform: none !important;
}

/* Responsive design for file transfer dialog */
@media (max-width: 768px) {
    .file-transfer-modal {
        margin: 0.5rem;
        max-width: none;
        width: calc(100vw - 1rem);
        max-height: calc(100vh - 1rem);
    }
    
    .file-transfer-modal .modal-header {
        padding: 1.25rem 1.5rem;
    }
    
    .file-transfer-modal .modal-close {
        top: 1.25rem;
        right: 1.5rem;
        width: 32px;
        height: 32px;
    }
    
    .file-transfer-modal .modal-body {
        padding: 1.5rem;
    }
    
    .folder-input-group {
        flex-direction: column;
        gap: 0.75rem;
    }
    
    .folder-input-group .btn {
        width: 100%;
        justify-content: center;
    }
    
    .transfer-section {
        padding: 1.25rem;
    }
    
    .section-title {
        font-size: 1rem;
        gap: 0.5rem;
    }
    
    .file-transfer-modal .modal-footer {
        padding: 1.25rem 1.5rem;
        flex-direction: column;
    }
    
    .file-transfer-modal .btn {
        width: 100%;
    }
}

@media (max-width: 480px) {
    .transfer-arrow i {
        width: 40px;
        height: 40px;
        font-size: 1rem;
    }
    
    .folder-input-group .form-control {
        padding: 0.875rem 1rem;
        font-size: 0.9rem;
    }
    
    .folder-input-group .btn {
        padding: 0.875rem 1rem;
        font-size: 0.85rem;
    }
}

@media (max-width: 480px) {
    .transfer-setup-notice {
        flex-direction: column;
        text-align: center;
        padding: 1rem;
    }
    
    .notice-icon {
        align-self: center;
        width: 35px;
        height: 35px;
        font-size: 1rem;
    }
}

/* File Transfer Dialog Styles */
.file-transfer-overlay {
    z-index: 10000 !important; /* Higher than other modals */
    position: fixed;
    top: 0;
    left: 0;
    width: 100%;
    height: 100%;
    background: rgba(0, 0, 0, 0.5);
    display: flex;
    align-items: center;
    justify-content: center;
}

.file-transfer-modal {
    max-width: 600px;
    width: 90%;
    max-height: 80vh;
    overflow-y: auto;
}

.transfer-form {
    display: flex;
    flex-direction: column;
    gap: 1.5rem;
}

.transfer-section {
    background: var(--bg-secondary);
    border-radius: 8px;
    padding: 1.25rem;
    border: 1px solid var(--border-color);
}

.section-title {
    font-size: 1.1rem;
    font-weight: 600;
    color: var(--text-primary);
    margin: 0 0 1rem 0;
    display: flex;
    align-items: center;
    gap: 0.5rem;
}

.folder-input-group {
    display: flex;
    gap: 0.5rem;
    align-items: stretch;
}

.folder-input-group .form-control {
    flex: 1;
    background-color: var(--bg-tertiary);
    cursor: pointer;
}

.folder-input-group .btn {
    flex-shrink: 0;
    white-space: nowrap;
}

.transfer-arrow {
    display: flex;
    align-items: center;
    justify-content: center;
    color: var(--primary-color);
    font-size: 1.5rem;
    margin: 0.5rem 0;
}

.transfer-info {
    background: var(--bg-secondary);
    border-radius: 8px;
    padding: 1rem;
    border-left: 4px solid var(--primary-color);
}

.info-item {
    display: flex;
    align-items: center;
    gap: 0.5rem;
    margin-bottom: 0.5rem;
    font-size: 0.9rem;
    color: var(--text-secondary);
}

.info-item:last-child {
    margin-bottom: 0;
}

.info-item i {
    color: var(--primary-color);
    flex-shrink: 0;
}

.local-folder-hint {
    color: var(--text-muted) !important;
    font-style: italic;
}

.local-folder-hint i {
    color: var(--text-muted) !important;
}

/* Modal responsive improvements */
@media (max-width: 768px) {
    .file-transfer-modal {
        width: 95%;
        max-height: 90vh;
    }
    
    .folder-input-group {
        flex-direction: column;
    }
    
    .folder-input-group .btn {
        align-self: stretch;
    }
}
";
    }
}
