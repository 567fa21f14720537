/*
 * Root Blazor layout that shows a spinner until OnInitializedAsync finishes, then the Login
 * component while signed out, and otherwise the full shell: header, user menu, resizable sidebar,
 * routed page body and global modals. Initialization subscribes to authentication, view, error and
 * push-message events, restores theme, culture and sidebar width from localStorage, and hands the
 * JWT to CloudDriveService. OnAfterRenderAsync then does the browser-dependent setup: mobile
 * detection, the sidebar collapsed state, performance panel flags and the resize listener. Later
 * changes arrive through service events and JS callbacks, which update fields and re-render via
 * InvokeAsync. Logout clears tokens, caches and storage before switching to the login view.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using CloudDriveModern.Services;
using CloudDriveModern.Resources;
using CloudDriveModern.Pages;
using CloudDriveModern.Components;
using Microsoft.Extensions.Localization;
using System.Globalization;
using System.Net.Http;
using System.Diagnostics;
using System.Reflection;

namespace CloudDriveModern.Shared;

/// <summary>
/// Implements IDisposable so the service event handlers attached in OnInitializedAsync can be
/// detached. The isDisposed flag makes Dispose run its body only once, and several callbacks check
/// it before calling StateHasChanged.
/// </summary>
public class MainLayout : LayoutComponentBase, IDisposable
{
    /// <summary>
    /// Blazor injects these before OnInitializedAsync runs. None of them is null-checked in this
    /// class, so every service must be registered.
    /// </summary>
    [Inject] private CultureService CultureService { get; set; }
    [Inject] private GlobalErrorService GlobalErrorService { get; set; }
    [Inject] private IJSRuntime JSRuntime { get; set; }
    [Inject] private NavigationManager Navigation { get; set; }
    [Inject] private PerformanceDataService PerformanceDataService { get; set; }
    [Inject] private LogViewerService LogViewerService { get; set; }
    [Inject] private PushMessageService PushMessageService { get; set; }
    [Inject] private ViewService ViewService { get; set; }
    [Inject] private CloudDriveService CloudDriveService { get; set; }
    [Inject] private AccountStatusService AccountStatusService { get; set; }
    [Inject] private AuthenticationService AuthService { get; set; }
    [Inject] private IStringLocalizer<SharedResources> Localizer { get; set; }
    
    /// <summary>
    /// Used by the restart, reconnect and server add, remove and switch helpers further down.
    /// </summary>
    [Inject] private ServerManagerService ServerManager { get; set; }
    [Inject] private RuntimeInfoService RuntimeInfoService { get; set; }
    [Inject] private RemoteUploadService RemoteUploads { get; set; }
    [Inject] private ToastService ToastService { get; set; }
    
    /// <summary>
    /// Starts collapsed (mobile-first) so the first render never shows an open sidebar over a
    /// narrow screen. OnAfterRenderAsync replaces this value once the real screen width is known.
    /// </summary>
    private bool sidebarCollapsed = true;
    /// <summary>
    /// Stays true until CheckMobileStatus has run. It decides whether an open sidebar is paired
    /// with a drag splitter (desktop) or a click-to-close overlay (mobile).
    /// </summary>
    private bool isMobile = true;
    /// <summary>
    /// Set to true only as the last step of OnInitializedAsync. Until then BuildRenderTree renders
    /// the spinner, so the shell never appears with half-loaded user, theme or culture state.
    /// </summary>
    private bool isInitialized = false;
    private bool isAuthenticated = false;
    private string currentUser;
    /// <summary>
    /// Read by GetUserAvatarIcon. LoadMembershipInfo sets it to an empty string, which falls to the
    /// default avatar icon.
    /// </summary>
    private string membershipType = "Free";
    /// <summary>
    /// When empty, no membership dot is rendered. Otherwise its lowercased value is appended as a
    /// CSS class, matching the free, pro and premium rules in the embedded stylesheet.
    /// </summary>
    private string membershipBadge = "";
    private string cloudDriveVersion = ""; // Version from CloudFS server
    /// <summary>
    /// Filled in OnInitializedAsync with text of the form "(Web &lt;version&gt;)" taken from the
    /// executing assembly.
    /// </summary>
    private string webVersion = ""; // Version of this web application
    private bool isHomePage = true; // Track if we're on home page
    private bool isDisposed = false; // Track disposal state to prevent multiple disposal/subscription
    private LogoutConfirmationModal logoutModal; // Logout confirmation modal component
    private bool hasUpdateReady = false; // Track if update is ready
    private bool canGoBack = false; // Track if app-level back navigation is available
    private bool showFloatingPerformancePanel = false; // Track floating performance panel visibility
    private bool showInlinePerformanceBar = false; // Track inline performance bar visibility
    
    // Sidebar resize functionality
    private int sidebarWidth = 280; // Default width in pixels
    /// <summary>
    /// Both the localStorage load path and the drag path clamp into this range: a stored 650
    /// becomes 500, a dragged 150 becomes 200, and 320 is kept as is.
    /// </summary>
    private const int MIN_SIDEBAR_WIDTH = 200;
    private const int MAX_SIDEBAR_WIDTH = 500;
    /// <summary>
    /// Set by the splitter mouse and touch start handlers and cleared in OnSidebarResizeEnd when
    /// the JS drag helper reports the end of a drag.
    /// </summary>
    private bool isDragging = false;
    /// <summary>
    /// Stays 0 until CheckMobileStatus measures window.innerWidth. A value of 1024 or more counts
    /// as desktop for the sidebar rules, and 768 is used when every JS probe fails.
    /// </summary>
    private int screenWidth = 0; // Track screen width to detect desktop vs mobile

    private bool isNavItemsCollapsed = false; // Track nav items collapsed state
    /// <summary>
    /// Filled by the component reference capture during the authenticated render. It is null before
    /// that first render, which is why ToggleNavItems and OnAfterRenderAsync check it.
    /// </summary>
    private NavMenu navMenuRef;
    
    private const bool IsDebugMode = false;
    
    // Global error modal state
    private bool showGlobalErrorModal = false;
    /// <summary>
    /// These three fields feed GlobalErrorModal's parameters. OnGlobalErrorOccurred and
    /// ShowGlobalError write them, and a newer error replaces the text of one already shown.
    /// </summary>
    private string globalErrorMessage = "";
    private GlobalErrorType globalErrorType = GlobalErrorType.Technical;
    
    // Header restart state
    private bool isHeaderRestarting = false;
    
    // Server management state
    private bool showAddServerModal = false;
    /// <summary>
    /// Server modal state written by ShowAddServerModal, CloseAddServerModal and AddNewServer.
    /// addServerError holds the localized message for a blank address, a duplicate or an exception.
    /// </summary>
    private string newServerAddress = "";
    private string newServerName = "";
    private bool isAddingServer = false;
    private string addServerError = "";
    /// <summary>
    /// Re-entry guard for SwitchToServer. It is set before the new tab opens and cleared in its
    /// finally block.
    /// </summary>
    private bool isSwitchingServer = false;
    
    // View change state
    private string previousView = "";
    
    // Culture management
    private string currentCulture = "auto";
    /// <summary>
    /// The resolved culture name, such as "de-DE", while currentCulture may hold "auto". The header
    /// flag and the active marks in the language list both prefer this value.
    /// </summary>
    private string actualCulture = "en-US"; // Store the actual active culture
    
    // Theme management
    private string currentTheme = "auto";

    /// <summary>
    /// Builds one of three trees: a loading spinner, the Login component, or the full application
    /// shell. Sequence numbers are fixed literals so Blazor's diffing can match frames across
    /// renders, and the style block at the end is emitted in all three states.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The localizer indexer returns a LocalizedString, which converts implicitly to string.
        // This keeps each text lookup in the tree to one short call.
        string Text(string key) => Localizer[key];

        // Only the spinner is shown while OnInitializedAsync is still awaiting services. The word
        // "Loading" appears twice: once for screen readers inside the visually-hidden span, and
        // once as visible text.
        if (!isInitialized)
        {
            // Loading state
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "auth-loading");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "spinner-border text-primary");
            builder.AddAttribute(4, "role", "status");
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", "visually-hidden");
            builder.AddContent(7, Text("Loading"));
            builder.AddContent(8, "...");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(9, "p");
            builder.AddContent(10, Text("Loading"));
            builder.AddContent(11, "...");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (!isAuthenticated)
        {
            // Renders the Login component in place of the shell. Body is not added in this branch,
            // so no routed page content renders while the user is signed out.
            builder.OpenComponent<Login>(12);
            builder.CloseComponent();
        }
        else
        {
            // Authenticated shell. It is reached only after initialization has finished and
            // isAuthenticated is true, either from the startup check or from
            // OnAuthenticationStateChanged.
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "app-container");

            // Skip link for accessibility
            builder.OpenElement(15, "a");
            builder.AddAttribute(16, "href", "#main-content");
            builder.AddAttribute(17, "class", "skip-link");
            builder.AddContent(18, Text("SkipToMainContent"));
            builder.CloseElement();

            // Header
            builder.OpenElement(19, "header");
            builder.AddAttribute(20, "class", "app-header");
            builder.AddAttribute(21, "role", "banner");
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "header-content");

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "header-left");
            // The back button exists only while canGoBack is true. That flag starts from
            // ViewService.CanGoBack and follows the CanGoBackChanged event.
            if (canGoBack)
            {
                builder.OpenElement(26, "button");
                builder.AddAttribute(27, "class", "go-back-btn btn btn-link");
                builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
                builder.AddAttribute(29, "aria-label", Text("GoBack"));
                builder.AddAttribute(30, "title", Text("GoBack"));
                builder.AddMarkupContent(31, "<i class=\"fas fa-arrow-left\" aria-hidden=\"true\"></i>");
                builder.CloseElement();
            }
            builder.OpenElement(32, "button");
            builder.AddAttribute(33, "class", "home-btn btn btn-link");
            builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateToHome));
            builder.AddAttribute(35, "aria-label", Text("Home"));
            builder.AddAttribute(36, "title", Text("Home"));
            builder.AddMarkupContent(37, "<i class=\"fas fa-th-large\" aria-hidden=\"true\"></i>");
            builder.CloseElement();
            builder.OpenElement(38, "button");
            builder.AddAttribute(39, "class", "sidebar-toggle btn btn-link");
            builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleSidebar));
            builder.AddAttribute(41, "aria-label", Text("ToggleNavigationMenu"));
            // bool.ToString yields "True" or "False", so the value is lowercased to the "true" or
            // "false" tokens ARIA expects. A collapsed sidebar therefore reports "false".
            builder.AddAttribute(42, "aria-expanded", (!sidebarCollapsed).ToString().ToLower());
            builder.AddMarkupContent(43, "<i class=\"fas fa-bars\" aria-hidden=\"true\"></i>");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "header-right");
            builder.OpenComponent<ServerHealthIndicator>(46);
            builder.CloseComponent();
            // Exactly one of the two is rendered: the inline performance bar when enabled, or else
            // a small button that turns it on through ShowPerformanceBar.
            if (showInlinePerformanceBar)
            {
                builder.OpenComponent<InlinePerformanceBar>(47);
                // Both callbacks take a bool that the handlers ignore. Expand opens the floating
                // panel, and hide turns off the bar and the panel together.
                builder.AddAttribute(48, "OnExpandClicked", EventCallback.Factory.Create<bool>(this, HandleExpandPanel));
                builder.AddAttribute(49, "OnHideClicked", EventCallback.Factory.Create<bool>(this, HandleHidePerformanceBar));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenElement(50, "button");
                builder.AddAttribute(51, "class", "btn btn-link performance-toggle");
                builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowPerformanceBar));
                builder.AddAttribute(53, "title", Text("ShowPerformanceBar"));
                builder.AddAttribute(54, "aria-label", Text("ShowPerformanceBar"));
                builder.AddMarkupContent(55, "<i class=\"fas fa-chart-line\" aria-hidden=\"true\"></i>");
                builder.CloseElement();
            }

            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "desktop-selectors");
            builder.OpenComponent<LanguageSwitcher>(58);
            builder.CloseComponent();
            builder.OpenComponent<ThemeSelector>(59);
            builder.CloseComponent();
            builder.CloseElement();

            // User menu
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "user-menu dropdown");
            builder.OpenElement(62, "button");
            builder.AddAttribute(63, "class", "btn btn-link user-avatar");
            // Opening and closing the dropdown is handled by Bootstrap's script through
            // data-bs-toggle. This component keeps no open-state field for the menu.
            builder.AddAttribute(64, "data-bs-toggle", "dropdown");
            builder.AddAttribute(65, "aria-expanded", "false");
            builder.AddAttribute(66, "aria-label", Text("UserMenu"));
            builder.OpenElement(67, "i");
            // The icon class comes from membershipType through GetUserAvatarIcon, so the avatar
            // changes only when membership info is reloaded.
            builder.AddAttribute(68, "class", GetUserAvatarIcon());
            builder.AddAttribute(69, "aria-hidden", "true");
            builder.CloseElement();
            // The green dot appears when PushMessageService reports an update either ready or
            // available; hasUpdateReady holds both conditions. The same flag adds a dot beside the
            // About entry below.
            if (hasUpdateReady)
            {
                builder.OpenElement(70, "span");
                builder.AddAttribute(71, "class", "update-indicator");
                builder.AddAttribute(72, "title", Text("UpdateReady"));
                builder.AddAttribute(73, "aria-label", Text("UpdateReady"));
                builder.AddMarkupContent(74, "●");
                builder.CloseElement();
            }
            // Skipped when the badge is empty, which is what LoadMembershipInfo sets. A value such
            // as "Pro" would render with class "membership-indicator pro".
            if (!string.IsNullOrEmpty(membershipBadge))
            {
                builder.OpenElement(75, "span");
                builder.AddAttribute(76, "class", "membership-indicator " + membershipBadge.ToLower());
                builder.AddAttribute(77, "aria-label", membershipBadge + " membership");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(78, "ul");
            builder.AddAttribute(79, "class", "dropdown-menu dropdown-menu-end");
            builder.AddAttribute(80, "role", "menu");

            builder.OpenElement(81, "li");
            builder.AddAttribute(82, "role", "menuitem");
            builder.OpenElement(83, "a");
            builder.AddAttribute(84, "class", "dropdown-item");
            builder.AddAttribute(85, "href", "#");
            builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateToProfile));
            // Prevents the default action of href="#", so clicking does not jump to the page top
            // or add "#" to the URL. Only the Blazor handler runs.
            builder.AddEventPreventDefaultAttribute(87, "onclick", true);
            builder.AddMarkupContent(88, "<i class=\"fas fa-user\" aria-hidden=\"true\"></i> ");
            builder.AddContent(89, Text("Profile"));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(90, "li");
            builder.AddAttribute(91, "role", "menuitem");
            builder.OpenElement(92, "a");
            builder.AddAttribute(93, "class", "dropdown-item");
            builder.AddAttribute(94, "href", "#");
            builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateToMembership));
            builder.AddEventPreventDefaultAttribute(96, "onclick", true);
            builder.AddMarkupContent(97, "<i class=\"fas fa-crown\" aria-hidden=\"true\"></i> ");
            builder.AddContent(98, Text("Membership"));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(99, "li");
            builder.AddAttribute(100, "role", "menuitem");
            builder.OpenElement(101, "a");
            builder.AddAttribute(102, "class", "dropdown-item");
            builder.AddAttribute(103, "href", "#");
            builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateToSettings));
            builder.AddEventPreventDefaultAttribute(105, "onclick", true);
            builder.AddMarkupContent(106, "<i class=\"fas fa-cog\" aria-hidden=\"true\"></i> ");
            builder.AddContent(107, Text("Settings"));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(108, "li");
            builder.AddAttribute(109, "role", "menuitem");
            builder.OpenElement(110, "a");
            builder.AddAttribute(111, "class", "dropdown-item");
            builder.AddAttribute(112, "href", "#");
            // Restart is an ordinary menu item. RestartServiceFromHeader asks for browser
            // confirmation itself and ignores clicks while a restart is already running.
            builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RestartServiceFromHeader));
            builder.AddEventPreventDefaultAttribute(114, "onclick", true);
            builder.AddMarkupContent(115, "<i class=\"fas fa-redo\" aria-hidden=\"true\"></i> ");
            builder.AddContent(116, Text("RestartService"));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(117, "li");
            builder.AddAttribute(118, "role", "menuitem");
            builder.OpenElement(119, "a");
            builder.AddAttribute(120, "class", "dropdown-item");
            builder.AddAttribute(121, "href", "#");
            builder.AddAttribute(122, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateToAbout));
            builder.AddEventPreventDefaultAttribute(123, "onclick", true);
            builder.AddMarkupContent(124, "<i class=\"fas fa-info-circle\" aria-hidden=\"true\"></i> ");
            builder.AddContent(125, Text("About"));
            if (hasUpdateReady)
            {
                builder.OpenElement(126, "span");
                builder.AddAttribute(127, "class", "update-indicator ms-1");
                builder.AddAttribute(128, "title", Text("UpdateReady"));
                builder.AddAttribute(129, "aria-label", Text("UpdateReady"));
                builder.AddMarkupContent(130, "●");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // Mobile-only language selection
            builder.AddMarkupContent(131, "<li class=\"mobile-only\" role=\"presentation\"><hr class=\"dropdown-divider\"></li>");
            builder.OpenElement(132, "li");
            builder.AddAttribute(133, "class", "mobile-only");
            builder.AddAttribute(134, "role", "presentation");
            builder.OpenElement(135, "h6");
            builder.AddAttribute(136, "class", "dropdown-header");
            builder.OpenElement(137, "span");
            builder.AddAttribute(138, "class", "flag-icon me-2");
            builder.AddAttribute(139, "aria-hidden", "true");
            // Casting to MarkupString inserts the flag emoji as raw markup instead of encoded
            // text. The strings come only from the fixed switch tables in this class.
            builder.AddContent(140, (MarkupString)GetCurrentLanguageFlag());
            builder.CloseElement();
            builder.AddContent(141, " ");
            builder.AddContent(142, Text("Language"));
            builder.CloseElement();
            // One anchor per supported culture. The sequence numbers repeat on each pass, which
            // Blazor allows inside loops; without a @key, entries are matched by position when the
            // list is rebuilt.
            foreach (var culture in CultureService.GetSupportedCultures())
            {
                builder.OpenElement(143, "a");
                // The active class comes from IsCurrentCulture, so the highlighted entry follows
                // actualCulture and not only the stored preference.
                builder.AddAttribute(144, "class", "dropdown-item ms-3 " + (IsCurrentCulture(culture) ? "active" : ""));
                builder.AddAttribute(145, "href", "#");
                // The lambda captures the foreach variable, and C# gives each iteration its own
                // copy, so each entry switches to its own culture and not to the last one in the
                // list.
                builder.AddAttribute(146, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchCulture(culture)));
                builder.AddEventPreventDefaultAttribute(147, "onclick", true);
                builder.AddAttribute(148, "role", "menuitem");
                builder.OpenElement(149, "span");
                builder.AddAttribute(150, "class", "flag-icon me-2");
                builder.AddAttribute(151, "aria-hidden", "true");
                builder.AddContent(152, (MarkupString)GetCultureFlag(culture));
                builder.CloseElement();
                builder.AddContent(153, " ");
                builder.AddContent(154, CultureService.GetCultureDisplayName(culture));
                builder.CloseElement();
            }
            builder.CloseElement();

            // Mobile-only theme selection
            builder.OpenElement(155, "li");
            builder.AddAttribute(156, "class", "mobile-only");
            builder.AddAttribute(157, "role", "presentation");
            builder.OpenElement(158, "h6");
            builder.AddAttribute(159, "class", "dropdown-header");
            builder.OpenElement(160, "i");
            builder.AddAttribute(161, "class", GetThemeIcon() + " me-2");
            builder.AddAttribute(162, "aria-hidden", "true");
            builder.CloseElement();
            builder.AddContent(163, " ");
            builder.AddContent(164, Text("Theme"));
            builder.CloseElement();

            builder.OpenElement(165, "a");
            // Each theme entry compares currentTheme with a literal string. A stored value other
            // than light, dark or auto highlights none of the three entries.
            builder.AddAttribute(166, "class", "dropdown-item ms-3 " + (currentTheme == "light" ? "active" : ""));
            builder.AddAttribute(167, "href", "#");
            builder.AddAttribute(168, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SetLightTheme));
            builder.AddEventPreventDefaultAttribute(169, "onclick", true);
            builder.AddAttribute(170, "role", "menuitem");
            builder.AddMarkupContent(171, "<i class=\"fas fa-lightbulb me-2\" aria-hidden=\"true\"></i>");
            builder.AddContent(172, Text("Light"));
            builder.CloseElement();

            builder.OpenElement(173, "a");
            builder.AddAttribute(174, "class", "dropdown-item ms-3 " + (currentTheme == "dark" ? "active" : ""));
            builder.AddAttribute(175, "href", "#");
            builder.AddAttribute(176, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SetDarkTheme));
            builder.AddEventPreventDefaultAttribute(177, "onclick", true);
            builder.AddAttribute(178, "role", "menuitem");
            builder.AddMarkupContent(179, "<i class=\"fas fa-moon me-2\" aria-hidden=\"true\"></i>");
            builder.AddContent(180, Text("Dark"));
            builder.CloseElement();

            builder.OpenElement(181, "a");
            builder.AddAttribute(182, "class", "dropdown-item ms-3 " + (currentTheme == "auto" ? "active" : ""));
            builder.AddAttribute(183, "href", "#");
            builder.AddAttribute(184, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SetAutoTheme));
            builder.AddEventPreventDefaultAttribute(185, "onclick", true);
            builder.AddAttribute(186, "role", "menuitem");
            builder.AddMarkupContent(187, "<i class=\"fas fa-circle-half-stroke me-2\" aria-hidden=\"true\"></i>");
            builder.AddContent(188, Text("AutoSystem"));
            builder.CloseElement();
            builder.CloseElement();

            // Sign out
            builder.AddMarkupContent(189, "<li role=\"presentation\"><hr class=\"dropdown-divider\"></li>");
            builder.OpenElement(190, "li");
            builder.AddAttribute(191, "role", "menuitem");
            builder.OpenElement(192, "a");
            builder.AddAttribute(193, "class", "dropdown-item");
            builder.AddAttribute(194, "href", "#");
            // Sign out only opens the confirmation modal. The actual logout runs in
            // HandleLogoutConfirmed once the user picks a logout type.
            builder.AddAttribute(195, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowLogoutModal));
            builder.AddEventPreventDefaultAttribute(196, "onclick", true);
            builder.AddMarkupContent(197, "<i class=\"fas fa-sign-out-alt\" aria-hidden=\"true\"></i> ");
            builder.AddContent(198, Text("SignOut"));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement(); // ul
            builder.CloseElement(); // user-menu
            builder.CloseElement(); // header-right
            builder.CloseElement(); // header-content
            builder.CloseElement(); // header

            // Main area
            builder.OpenElement(199, "div");
            builder.AddAttribute(200, "class", "app-main " + (isInitialized ? "initialized" : "loading"));
            builder.OpenElement(201, "aside");
            // A collapsed sidebar gets an inline width of 0. An open one uses sidebarWidth, for
            // example "width: 280px" with the default, so dragging changes the width through
            // re-renders.
            builder.AddAttribute(202, "class", "app-sidebar " + (sidebarCollapsed ? "collapsed" : ""));
            builder.AddAttribute(203, "style", "width: " + (sidebarCollapsed ? "0" : $"{sidebarWidth}px"));
            builder.AddAttribute(204, "role", "navigation");
            builder.AddAttribute(205, "aria-label", Text("MainNavigation"));
            builder.OpenComponent<NavMenu>(206);
            // NavMenu receives the collapsed flag as a parameter and reports its own item-collapse
            // changes back through HandleNavItemsCollapseChanged.
            builder.AddAttribute(207, "SidebarCollapsed", sidebarCollapsed);
            builder.AddAttribute(208, "NavItemsCollapseChanged", EventCallback.Factory.Create<bool>(this, HandleNavItemsCollapseChanged));
            // Reference capture stores the NavMenu instance once it is created. It can be used
            // from OnAfterRenderAsync and event handlers, but not during this render pass.
            builder.AddComponentReferenceCapture(209, value => navMenuRef = (NavMenu)value);
            builder.CloseComponent();

            builder.OpenElement(210, "button");
            builder.AddAttribute(211, "class", "nav-items-toggle-btn");
            builder.AddAttribute(212, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleNavItems));
            // Title, aria-label and chevron flip together with isNavItemsCollapsed, so the button
            // describes what the next click will do.
            builder.AddAttribute(213, "title", isNavItemsCollapsed ? Text("ShowMenuItems") : Text("HideMenuItems"));
            builder.AddAttribute(214, "aria-label", isNavItemsCollapsed ? Text("ShowMenuItems") : Text("HideMenuItems"));
            builder.AddAttribute(215, "aria-expanded", (!isNavItemsCollapsed).ToString().ToLower());
            builder.OpenElement(216, "i");
            builder.AddAttribute(217, "class", "fas " + (isNavItemsCollapsed ? "fa-chevron-up" : "fa-chevron-down"));
            builder.AddAttribute(218, "aria-hidden", "true");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement(); // aside

            // The drag splitter is rendered only for an open sidebar on a non-mobile screen. Its
            // start handlers also return early on mobile.
            if (!sidebarCollapsed && !isMobile)
            {
                builder.OpenElement(219, "div");
                builder.AddAttribute(220, "class", "sidebar-splitter");
                builder.AddAttribute(221, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, OnSplitterMouseDown));
                builder.AddEventPreventDefaultAttribute(222, "onmousedown", true);
                builder.AddAttribute(223, "ontouchstart", EventCallback.Factory.Create<TouchEventArgs>(this, OnSplitterTouchStart));
                builder.AddEventPreventDefaultAttribute(224, "ontouchstart", true);
                builder.AddAttribute(225, "role", "separator");
                builder.AddAttribute(226, "aria-orientation", "vertical");
                builder.AddAttribute(227, "aria-label", Text("ResizeSidebar"));
                builder.AddAttribute(228, "title", Text("DragToResizeSidebar"));
                builder.CloseElement();
            }

            // On mobile an open sidebar gets a full overlay. Clicking it, or pressing Enter or
            // Space while it has focus, collapses the sidebar without saving any preference.
            if (!sidebarCollapsed && isMobile)
            {
                builder.OpenElement(229, "div");
                builder.AddAttribute(230, "class", "sidebar-overlay");
                builder.AddAttribute(231, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseSidebar));
                builder.AddAttribute(232, "aria-label", Text("CloseSidebar"));
                builder.AddAttribute(233, "role", "button");
                builder.AddAttribute(234, "tabindex", "0");
                builder.AddAttribute(235, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) =>
                {
                    // KeyboardEventArgs.Key reports the space bar as " ". tabindex 0 makes the
                    // overlay focusable, so these keys give keyboard users the same close action
                    // as a click.
                    if (e.Key == "Enter" || e.Key == " ")
                    {
                        CloseSidebar();
                    }
                }));
                builder.CloseElement();
            }

            builder.OpenElement(236, "main");
            builder.AddAttribute(237, "class", "app-content");
            builder.AddAttribute(238, "role", "main");
            builder.AddAttribute(239, "id", "main-content");
            builder.OpenElement(240, "article");
            builder.AddAttribute(241, "class", "content-body");
            builder.AddAttribute(242, "style", "margin-top: 0;");
            // Body is the routed page content. It renders only in this authenticated branch,
            // inside the main element that the skip link targets through #main-content.
            builder.AddContent(243, Body);
            builder.CloseElement(); // article
            builder.CloseElement(); // main
            builder.CloseElement(); // app-main
            builder.CloseElement(); // app-container

            // The logout modal is always rendered, so logoutModal is set by the time the user menu
            // can be clicked. Its callback carries the chosen LogoutType.
            builder.OpenComponent<LogoutConfirmationModal>(244);
            builder.AddAttribute(245, "OnLogoutConfirmed", EventCallback.Factory.Create<LogoutConfirmationModal.LogoutType>(this, HandleLogoutConfirmed));
            builder.AddComponentReferenceCapture(246, value => logoutModal = (LogoutConfirmationModal)value);
            builder.CloseComponent();

            // The error modal stays in the tree permanently, and its visibility is driven by the
            // IsVisible parameter instead of adding and removing the component.
            builder.OpenComponent<GlobalErrorModal>(247);
            builder.AddAttribute(248, "IsVisible", showGlobalErrorModal);
            builder.AddAttribute(249, "ErrorMessage", globalErrorMessage);
            builder.AddAttribute(250, "ErrorType", globalErrorType);
            builder.AddAttribute(251, "OnClose", EventCallback.Factory.Create(this, HideGlobalErrorModal));
            builder.CloseComponent();

            builder.OpenComponent<ToastContainer>(252);
            builder.CloseComponent();

            // The floating panel exists only while its flag is true, so the IsVisible value passed
            // to it is always true. It hides itself by reporting false through
            // OnVisibilityChanged.
            if (showFloatingPerformancePanel)
            {
                builder.OpenComponent<FloatingPerformancePanel>(253);
                builder.AddAttribute(254, "IsVisible", showFloatingPerformancePanel);
                builder.AddAttribute(255, "OnVisibilityChanged", EventCallback.Factory.Create<bool>(this, OnFloatingPanelVisibilityChanged));
                builder.CloseComponent();
            }
        }

        // This inline stylesheet is emitted after every branch, including the spinner and Login
        // views. The sidebar-dragging rules here disable text selection and pointer events during
        // a splitter drag.
        builder.AddMarkupContent(256, @"<style>
    /* Skip link for accessibility - hidden by default, visible on focus */
    .skip-link {
        position: absolute;
        top: -40px;
        left: 6px;
        background: var(--primary-color);
        color: white;
        padding: 8px;
        text-decoration: none;
        border-radius: 4px;
        z-index: 9999;
        font-weight: 600;
        transition: top 0.3s;
    }
    
    .skip-link:focus {
        top: 6px;
    }
    
    /* Brand text styling */
    .brand-text {
        font-size: 1.5rem;
        margin: 0;
        font-weight: 600;
    }
    
    /* Version text styling */
    .version-text {
        font-size: 0.7rem;
        color: var(--text-muted, #6c757d);
        margin-left: 0.5rem;
        font-weight: 400;
        opacity: 0.8;
    }
    
    /* Header content height reduction */
    .header-content {
        padding: 0.5rem 1rem;
        min-height: 3rem;
    }
    
    .membership-indicator {
        position: absolute;
        top: -2px;
        right: -2px;
        width: 12px;
        height: 12px;
        border-radius: 50%;
        border: 2px solid white;
    }
    
    .membership-indicator.free {
        background: #718096;
    }
    
    .membership-indicator.pro {
        background: linear-gradient(135deg, #4299e1 0%, #3182ce 100%);
    }
    
    .membership-indicator.premium {
        background: linear-gradient(135deg, #ed8936 0%, #dd6b20 100%);
    }
    
    .user-avatar {
        position: relative;
        color: var(--text-color) !important;
        font-size: 1.5rem !important;
        padding: 0.5rem !important;
        border: none !important;
        background: none !important;
    }

    .performance-toggle {
        color: var(--text-color) !important;
        font-size: 1.2rem !important;
        padding: 0.5rem !important;
        border: none !important;
        background: none !important;
        opacity: 0.7;
        transition: all 0.2s ease;
    }

    .performance-toggle:hover {
        opacity: 1;
        color: var(--accent-color) !important;
        transform: scale(1.1);
    }
    
    .user-avatar:hover {
        color: var(--primary-color) !important;
        background: rgba(var(--primary-rgb), 0.1) !important;
        border-radius: 8px !important;
    }

    /* Small update indicator dot */
    .update-indicator {
        display: inline-block;
        color: #10b981; /* Match About nav menu indicator color */
        font-size: 0.8rem;
        line-height: 1;
        vertical-align: middle;
    }

    .user-avatar .update-indicator {
        position: absolute;
        top: 4px;
        left: 4px;
        font-size: 0.7rem;
        pointer-events: none;
    }

    /* Sidebar Splitter Styles */
    .sidebar-splitter {
        width: 4px;
        background: var(--border-color);
        cursor: col-resize;
        transition: background-color 0.2s ease;
        position: relative;
        z-index: 10;
        flex-shrink: 0;
    }

    .sidebar-splitter:hover {
        background: var(--primary-color);
    }

    .sidebar-splitter.dragging {
        background: var(--primary-color);
        transition: none;
    }

    /* Prevent text selection during drag */
    .sidebar-dragging {
        user-select: none;
        -webkit-user-select: none;
        -moz-user-select: none;
        -ms-user-select: none;
    }

    .sidebar-dragging * {
        pointer-events: none;
    }

    .sidebar-dragging .sidebar-splitter {
        pointer-events: all;
    }

    /* Server remove button in dropdown */
    .server-remove-btn {
        opacity: 0.5;
        transition: opacity 0.2s;
        float: right;
    }

    .server-remove-btn:hover {
        opacity: 1;
    }

    .dropdown-item:hover .server-remove-btn {
        opacity: 0.8;
    }
</style>");
    }

    /// <summary>
    /// Initialization order: the document title, version text, sidebar width, event subscriptions,
    /// push-message state, theme and culture first, then server setup and the authentication check.
    /// isInitialized is set last, so the spinner stays until every await has finished.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Set document title using localizer
        await JSRuntime.InvokeVoidAsync("eval", $"document.title = {System.Text.Json.JsonSerializer.Serialize(Localizer["AppTitle"].Value)}");
        
        // Get web version
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        // Version fallback chain: the informational version attribute, then the assembly version,
        // then "Unknown". The result is wrapped as "(Web ...)".
        var version = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        webVersion = $"(Web {version ?? assembly.GetName().Version?.ToString() ?? "Unknown"})";
        
        // Initialize sidebar as collapsed to match mobile-first behavior until mobile detection completes
        sidebarCollapsed = true;
        // The width is restored before the shell first renders, so an open sidebar appears at the
        // saved width without resizing later. The collapsed state is read only after render, once
        // the width is known.
        await LoadSavedSidebarWidth();
        
        // Subscribe to authentication changes
        AuthService.AuthenticationStateChanged += OnAuthenticationStateChanged;
        
        // Initialize LogViewerService to enable error collection
        await LogViewerService.InitializeAsync();

        // Subscribe to view changes
        ViewService.ViewChanged += OnViewChanged;
        
        // Subscribe to back navigation availability changes
        ViewService.CanGoBackChanged += OnCanGoBackChanged;
        
        // Subscribe to global error notifications
        GlobalErrorService.OnErrorOccurred += OnGlobalErrorOccurred;
        
        // Subscribe to version changes
        PushMessageService.VersionChanged += OnVersionChanged;
        
        // Subscribe to update indicator changes
        PushMessageService.UpdateIndicatorChanged += OnUpdateIndicatorChanged;
        
        // Initialize state from current PushMessageService state
        if (!string.IsNullOrEmpty(PushMessageService.CloudDriveVersion))
        {
            // Copies the version only when the push service already has one. Otherwise the empty
            // default stays until OnVersionChanged supplies a value.
            cloudDriveVersion = PushMessageService.CloudDriveVersion;
        }
        // Seeds the indicator from both conditions because OnUpdateIndicatorChanged only compares
        // against this field. A wrong starting value would leave the dot out of sync until the
        // next flip.
        hasUpdateReady = PushMessageService.HasUpdateReady || PushMessageService.HasUpdateAvailable;
        
        // Initialize current state
        isHomePage = ViewService.IsHomePage;
        
        // Initialize back navigation state
        canGoBack = ViewService.CanGoBack;
        
        // Load current theme preference
        try
        {
            // A missing key gives null, which becomes "auto". Any interop failure is caught and
            // also falls back to "auto", so initialization goes on without a theme.
            var theme = await JSRuntime.InvokeAsync<string>("localStorage.getItem", "theme");
            currentTheme = theme ?? "auto";
        }
        catch 
        {
            currentTheme = "auto";
        }
        
        // Load current culture preference
        try
        {
            // currentCulture is the stored preference and may be "auto". actualCulture is the name
            // of the culture actually active in this process.
            currentCulture = await CultureService.GetCultureAsync();
            this.actualCulture = CultureInfo.CurrentCulture.Name; // Get actual active culture
        }
        catch
        {
            currentCulture = "auto";
            this.actualCulture = "en-US";
        }
        
        // Initialize server manager first
        await ServerManager.InitializeAsync();
        
        // Initialize with current server configuration
        await CloudDriveService.InitializeWithCustomServerAsync();
        
        // Check authentication status
        isAuthenticated = await AuthService.IsAuthenticatedAsync();
        
        // Authenticated startup loads the user name and passes the JWT to CloudDriveService before
        // the runtime info and upload restoration calls that go through it. Unauthenticated
        // startup only redirects.
        if (isAuthenticated)
        {
            // Load current user info
            currentUser = await AuthService.GetUsernameAsync();
            
            // Ensure CloudDriveService has the JWT token for gRPC calls
            var token = await AuthService.GetTokenAsync();
            // An empty or missing token is not passed on, which leaves CloudDriveService's current
            // token unchanged.
            if (!string.IsNullOrEmpty(token))
            {
                CloudDriveService.SetJwtToken(token);
            }
            // Load server runtime info and try to resume uploads
            await LoadRuntimeInfoAsync();
            // LoadRuntimeInfoAsync catches its own errors, so upload restoration is still
            // attempted when the runtime info request fails.
            await RemoteUploads.EnsureRestorationAsync();
            
            // Load membership information
            LoadMembershipInfo();
        }
        else
        {
            // Not authenticated - only navigate to login if not already on login page
            if (ViewService.CurrentView != "login")
            {
                // Skips the redirect when the current view is already "login", avoiding a second
                // navigation to the same view.
                ViewService.NavigateToLogin();
            }
        }
        
        // Mark as initialized before rendering
        isInitialized = true;
        
    }
    
    /// <summary>
    /// PushMessageService may raise this event outside the renderer's context, so the re-render
    /// goes through InvokeAsync. The layout re-renders only when the combined ready-or-available
    /// flag actually changes.
    /// </summary>
    private void OnUpdateIndicatorChanged(object sender, EventArgs e)
    {
        try
        {
            // Check if we need to update the indicator state
            bool shouldShowIndicator = PushMessageService.HasUpdateReady || PushMessageService.HasUpdateAvailable;
            if (shouldShowIndicator != hasUpdateReady)
            {
                hasUpdateReady = shouldShowIndicator;
                // The InvokeAsync task is discarded because the event handler is synchronous. Any
                // failure inside the render is not observed here.
                _ = InvokeAsync(StateHasChanged);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] MainLayout: Error handling update indicator change: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Three-tier detection: the mobileDetection helper first, then a 768px media query through
    /// blazorCulture.matchMedia, and finally a hard-coded mobile assumption. Each tier sets both
    /// isMobile and screenWidth.
    /// </summary>
    private async Task CheckMobileStatus()
    {
        try
        {
            // Use JavaScript to detect mobile and get screen width
            isMobile = await JSRuntime.InvokeAsync<bool>("mobileDetection.isMobile");
            // The width comes from window.innerWidth through eval, and every sidebar rule in this
            // class compares it against 1024.
            screenWidth = await JSRuntime.InvokeAsync<int>("eval", "window.innerWidth");
        }
        catch
        {
            try
            {
                // Fallback for older browsers
                isMobile = await JSRuntime.InvokeAsync<bool>("blazorCulture.matchMedia", "(max-width: 768px)");
                screenWidth = await JSRuntime.InvokeAsync<int>("eval", "window.innerWidth");
            }
            catch
            {
                // Final fallback - assume mobile for mobile-first design
                isMobile = true;
                // 768 is below the 1024 desktop threshold, so the final fallback always behaves
                // like a mobile or tablet screen.
                screenWidth = 768; // Assume mobile-sized screen
            }
        }
    }

    /// <summary>
    /// Runs setup that needs the rendered page: JS mobile detection, the captured NavMenu
    /// reference, header measurement and the resize listener. Everything here happens only on the
    /// first render.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Add resize listener for responsive header and mobile detection
            try { await JSRuntime.InvokeVoidAsync("mobileDetection.init"); } 
            catch (Exception ex) { Console.WriteLine($"Failed to initialize mobile detection: {ex.Message}"); }
            
            // Must run before the collapsed state is chosen, because that choice depends on the
            // measured screenWidth.
            await CheckMobileStatus();
            
            // Now that we have the correct screen width, load saved sidebar state
            var savedCollapsedState = await LoadSavedSidebarCollapsed();
            
            // Apply saved state or default
            if (screenWidth >= 1024)
            {
                // On desktop the saved preference wins, and no saved value means open. With a
                // width of 1280 and a stored "true", the sidebar stays collapsed.
                sidebarCollapsed = savedCollapsedState ?? false;
                
                // Trigger re-render with the correct state
                if (!isDisposed)
                {
                    // Field changes made inside OnAfterRenderAsync do not trigger a render by
                    // themselves, so an explicit StateHasChanged is needed. The non-desktop branch
                    // keeps the collapsed value set during initialization and does not re-render.
                    StateHasChanged();
                }
            }
            else
            {
                // Mobile/Tablet: Always start collapsed to prevent content from being hidden
                sidebarCollapsed = true;
            }

            if (this.navMenuRef != null)
            {
                // Copies NavMenu's own collapse state so the toggle button's icon and label match
                // the menu from the start.
                this.isNavItemsCollapsed = navMenuRef.IsNavItemsCollapsed;
            }
            
            // Load performance panel visibility states
            try
            {
                // If the key is missing, JSON.parse(null) returns null and the "|| false" turns it
                // into false. The same happens when localStorage is absent.
                var isInlineBarVisible = await JSRuntime.InvokeAsync<bool>("eval", "window.localStorage && JSON.parse(window.localStorage.getItem('showInlinePerformanceBar')) || false");
                this.showInlinePerformanceBar = isInlineBarVisible;
                var isFloatingPanelVisible = await JSRuntime.InvokeAsync<bool>("eval", "window.localStorage && JSON.parse(window.localStorage.getItem('showFloatingPerformancePanel')) || false");
                this.showFloatingPerformancePanel = isFloatingPanelVisible;
                
                // Only trigger re-render if there are changes
                if (isInlineBarVisible || isFloatingPanelVisible)
                {
                    // Both flags start false, so a re-render is needed only when at least one was
                    // restored as true.
                    if (!isDisposed)
                    {
                        StateHasChanged();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to load performance panel visibility state: {ex.Message}");
            }
            
            // Registers this component with the JS resize listener, which calls OnWindowResize
            // back through the DotNetObjectReference.
            await JSRuntime.InvokeVoidAsync("blazorCulture.addResizeListener", DotNetObjectReference.Create(this));

            // Compute initial header height variable for responsive CSS
            try
            {
                // Measures the rendered header and publishes its rounded height as the CSS
                // variables --header-offset and --header-height. A header 56.4px tall yields 56px.
                // Errors are ignored, and the layout keeps whatever values the CSS already had.
                await JSRuntime.InvokeVoidAsync("eval", @"(function(){
                    var hdr = document.querySelector('.app-header');
                    if (hdr) {
                        var h = Math.round(hdr.getBoundingClientRect().height);
                        document.documentElement.style.setProperty('--header-offset', h + 'px');
                        // Keep --header-height in sync for other consumers
                        document.documentElement.style.setProperty('--header-height', h + 'px');
                    }
                })();");
            }
            catch { }
        }
    }
    
    /// <summary>
    /// Called from JS on window resize. The sidebar state changes only when the width crosses the
    /// 1024 desktop threshold, so resizing within one category keeps the user's current toggle.
    /// </summary>
    [JSInvokable]
    public async Task OnWindowResize()
    {
        // The previous width is kept before CheckMobileStatus overwrites it. Going from 1200 to
        // 900 collapses the sidebar, going from 900 to 1100 restores the saved desktop state, and
        // 1100 to 1300 changes nothing.
        var previousScreenWidth = screenWidth;
        await CheckMobileStatus();

        // Recompute header height variable for responsive CSS
        try
        {
            await JSRuntime.InvokeVoidAsync("eval", @"(function(){
                var hdr = document.querySelector('.app-header');
                if (hdr) {
                    var h = Math.round(hdr.getBoundingClientRect().height);
                    document.documentElement.style.setProperty('--header-offset', h + 'px');
                    document.documentElement.style.setProperty('--header-height', h + 'px');
                }
            })();");
        }
        catch { }
        
        // Auto-adjust sidebar state based on screen size, but respect user preferences between different screen sizes
        bool wasDesktop = previousScreenWidth >= 1024; // Desktop threshold
        bool isDesktop = screenWidth >= 1024;
        
        // Crossing into desktop restores the saved preference (open when none is stored). Crossing
        // out of desktop always collapses, and that collapse is not saved, so the desktop
        // preference survives.
        if (wasDesktop != isDesktop)
        {
            // Screen size category changed (desktop <-> mobile/tablet)
            if (isDesktop)
            {
                // Switching TO desktop: Load saved preference for desktop
                var savedCollapsedState = await LoadSavedSidebarCollapsed();
                sidebarCollapsed = savedCollapsedState ?? false;
            }
            else
            {
                // Switching TO mobile/tablet: Auto-collapse for mobile-first experience
                sidebarCollapsed = true;
            }
            
            // Trigger re-render when screen size category changes
            if (!isDisposed)
            {
                StateHasChanged();
            }
        }
    }

    /// <summary>
    /// Saves the new state only on desktop widths, so toggling on a phone never overwrites the
    /// desktop preference. ViewService is notified on every toggle.
    /// </summary>
    private async Task ToggleSidebar()
    {
        sidebarCollapsed = !sidebarCollapsed;
        
        // Save the state only for desktop universally
        if (screenWidth >= 1024)  // Desktop only (updated threshold)
        {
            await SaveSidebarCollapsed();
        }
        
        // Notify that sidebar was toggled (to restore navigation menu if needed)
        ViewService.NotifySidebarToggled();
    }

    /// <summary>
    /// Collapses without saving anything, so closing the overlay on mobile leaves the stored
    /// desktop preference untouched.
    /// </summary>
    private void CloseSidebar()
    {
        if (!sidebarCollapsed)
        {
            sidebarCollapsed = true;
            // For mobile overlay click, always allow closing regardless of screen size
        }
    }
    
    /// <summary>
    /// Delegates the toggle to NavMenu, then reads its state back instead of flipping a local flag,
    /// so the button and the menu cannot drift apart.
    /// </summary>
    private async Task ToggleNavItems()
    {
        if (navMenuRef != null)
        {
            await navMenuRef.ToggleNavItemsFromParent();
            // Update the collapse state
            this.isNavItemsCollapsed = navMenuRef.IsNavItemsCollapsed;
        }
    }

    /// <summary>
    /// Re-renders only when the reported value differs from the stored one, which avoids redundant
    /// renders when the change came from ToggleNavItems.
    /// </summary>
    private Task HandleNavItemsCollapseChanged(bool collapsed)
    {
        if (this.isNavItemsCollapsed != collapsed)
        {
            this.isNavItemsCollapsed = collapsed;
            StateHasChanged();
        }
        
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// Collapses only when the device is mobile and the sidebar is open. On desktop the sidebar
    /// stays as the user left it.
    /// </summary>
    private void CloseSidebarOnMobile()
    {
        // Apply mobile check for menu link navigation
        if (isMobile && !sidebarCollapsed)
        {
            sidebarCollapsed = true;
        }
        // Desktop users keep sidebar open
    }

    /// <summary>
    /// Lets the modal component prepare its state first, then shows the Bootstrap modal whose
    /// element id is 'logoutModal'. Nothing happens when the component reference has not been
    /// captured.
    /// </summary>
    private async Task ShowLogoutModal()
    {
        if (logoutModal != null)
        {
            await logoutModal.ShowAsync();
            // Show the modal via Bootstrap
            await JSRuntime.InvokeVoidAsync("eval", "new bootstrap.Modal(document.getElementById('logoutModal')).show()");
        }
    }

    /// <summary>
    /// FullLogout calls LogoutAsync(true); any other type calls LogoutAsync(false). Whatever the
    /// result, the finally block clears the token, caches and storage, then moves to the login
    /// view.
    /// </summary>
    private async Task HandleLogoutConfirmed(LogoutConfirmationModal.LogoutType logoutType)
    {
        try
        {
            if (logoutType == LogoutConfirmationModal.LogoutType.FullLogout)
            {
                // Full logout: Logout from CloudFS/Trash AND local web client
                var cloudFSResult = await CloudDriveService.LogoutAsync(true);
                // A failed server-side logout is only logged, and the local sign-out below still
                // runs.
                if (!cloudFSResult.Success)
                {
                    Console.WriteLine($"[ERROR] MainLayout: Failed to logout from CloudFS: {cloudFSResult.ErrorMessage}");
                    // Continue with web client logout even if CloudFS logout fails
                }
                else
                {
                    Console.WriteLine("[DEBUG] MainLayout: Successfully logged out from CloudFS server");
                }
            }
            else
            {
                // Web only logout: Only logout the local web client
                var webOnlyResult = await CloudDriveService.LogoutAsync(false);
                if (!webOnlyResult.Success)
                {
                    Console.WriteLine($"[ERROR] MainLayout: Failed to logout web client: {webOnlyResult.ErrorMessage}");
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] MainLayout: Exception during logout: {ex.Message}");
            // Continue with web client logout even if there's an error
        }
        finally
        {
            // Ensure modal is properly closed and cleaned up
            try
            {
                // Hides the modal, then after 100ms removes leftover backdrops and resets the
                // body's class, padding, overflow and aria-hidden. The eval call returns before
                // that timeout runs.
                await JSRuntime.InvokeVoidAsync("eval", @"
                    const modal = bootstrap.Modal.getInstance(document.getElementById('logoutModal'));
                    if (modal) {
                        modal.hide();
                    }
                    // Force cleanup after a small delay
                    setTimeout(() => {
                        // Remove any remaining modal backdrops
                        document.querySelectorAll('.modal-backdrop').forEach(backdrop => backdrop.remove());
                        // Remove modal-open class from body
                        document.body.classList.remove('modal-open');
                        // Reset body padding and overflow
                        document.body.style.paddingRight = '';
                        document.body.style.overflow = '';
                        // Remove any aria-hidden attributes that might interfere
                        document.body.removeAttribute('aria-hidden');
                    }, 100);
                ");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WARNING] MainLayout: Failed to clean up logout modal: {ex.Message}");
            }
            
            // Clear JWT token and local state
            CloudDriveService.ClearJwtToken();
            
            // Clear all service caches to prevent stale data from previous user
            try
            {
                // The four clears share one try block, so an exception in an earlier one skips the
                // later ones. That failure is logged only.
                AccountStatusService.ClearCache();
                PerformanceDataService.ClearData();
                PushMessageService.ClearData();
                ViewService.ClearHistory();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WARNING] MainLayout: Error clearing service caches: {ex.Message}");
            }
            
            // Clear ALL localStorage data - this is a complete logout
            await AuthService.ClearAllLocalStorageAsync();
            
            // Clear OAuth storage on sign out (redundant but safe)
            try
            {
                // Calls the page-level cleanupAllOAuthStorage function. A failure is logged and
                // does not stop the remaining sign-out steps.
                await JSRuntime.InvokeVoidAsync("cleanupAllOAuthStorage");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WARNING] MainLayout: Failed to clear OAuth storage: {ex.Message}");
            }
            
            // Remove authentication token (additional safety)
            await AuthService.RemoveTokenAsync();
            
            // Notify PushMessageService immediately that user has signed out
            try
            {
                // Runs after the token has been removed, so the push service is notified only once
                // the stored credentials are gone.
                await PushMessageService.NotifyAuthenticationChangedAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] MainLayout: Error notifying PushMessageService of sign out: {ex.Message}");
            }
            
            // Update UI state
            currentUser = null;
            // Clears the displayed user state before the view changes. The explicit
            // StateHasChanged afterwards refreshes the layout at the end of the callback.
            membershipBadge = "";
            
            // Allow localStorage cleanup to complete before navigating
            await Task.Delay(150);
            
            // Navigate to login
            ViewService.NavigateToLogin();
            
            // Force re-render
            StateHasChanged();
        }
    }
    
    /// <summary>
    /// A shorter sign-out path: it clears storage, caches and the token, notifies the push service
    /// and navigates. It skips the server logout, the modal cleanup and an explicit re-render.
    /// </summary>
    private async Task HandleSignOut()
    {
        // Clear local data and authentication
        await AuthService.ClearAllLocalStorageAsync();
        AccountStatusService.ClearCache();
        PushMessageService.ClearData();
        await AuthService.RemoveTokenAsync();
        
        // Notify PushMessageService that user has signed out
        try
        {
            await PushMessageService.NotifyAuthenticationChangedAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] MainLayout: Error notifying PushMessageService of sign out: {ex.Message}");
        }
        
        ViewService.NavigateToLogin();
    }
    
    // Handle authentication state changes from other components
    public async Task RefreshAuthenticationAsync()
    {
        
        // Public refresh for components that changed authentication themselves. When authenticated
        // it loads the user, passes the token on and restarts services; otherwise only
        // isAuthenticated changes before the re-render.
        isAuthenticated = await AuthService.IsAuthenticatedAsync();
        
        if (isAuthenticated)
        {
            currentUser = await AuthService.GetUsernameAsync();
            
            // Update CloudFS service with the JWT token
            var token = await AuthService.GetTokenAsync();
            if (!string.IsNullOrEmpty(token))
            {
                CloudDriveService.SetJwtToken(token);
            }
            
            // When user becomes authenticated, ensure server-connected services start
            try 
            { 
                // The push service restarts before account status, which fetches right away. Both
                // share one try, so a failure in the first skips the second.
                await PushMessageService.RestartServiceAsync(); 
                await AccountStatusService.RestartServiceAsync(fetchImmediately: true);
            } 
            catch (Exception ex) 
            { 
                Console.WriteLine($"[ERROR] MainLayout: Error restarting services in RefreshAuthenticationAsync: {ex.Message}"); 
            }
            
            // Also notify PushMessageService directly for immediate connectivity
            try
            {
                await PushMessageService.NotifyAuthenticationChangedAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] MainLayout: Error notifying PushMessageService of authentication: {ex.Message}");
            }
        }
        
        // Skips the re-render after disposal, because the awaits above may finish after the
        // component has left the tree.
        if (!isDisposed)
        {
            StateHasChanged();
        }
    }

    /// <summary>
    /// Detaches the authentication, view, back-navigation, global-error and version handlers, then
    /// marks the component disposed. The resize-listener removal is fire-and-forget, and the catch
    /// only covers exceptions thrown synchronously.
    /// </summary>
    public void Dispose()
    {
        if (!isDisposed)
        {
            AuthService.AuthenticationStateChanged -= OnAuthenticationStateChanged;
            ViewService.ViewChanged -= OnViewChanged;
            ViewService.CanGoBackChanged -= OnCanGoBackChanged;
            
            GlobalErrorService.OnErrorOccurred -= OnGlobalErrorOccurred;
            PushMessageService.VersionChanged -= OnVersionChanged;
            
            isDisposed = true;
            
            // Remove resize listener
            try
            {
                _ = JSRuntime.InvokeVoidAsync("blazorCulture.removeResizeListener");
            }
            catch { }
        }
    }
    
    /// <summary>
    /// Sets both membership fields to empty, so the avatar uses the default icon and no membership
    /// dot is rendered.
    /// </summary>
    private void LoadMembershipInfo()
    {
        try
        {
            // Membership features removed
            membershipType = "";  // Empty value so nothing shows
            membershipBadge = "";
        }
        catch
        {
            membershipType = "Free";
            membershipBadge = "";
        }
    }
    
    // Sidebar resize methods
    private async Task LoadSavedSidebarWidth()
    {
        try
        {
            // A missing, empty or non-numeric value keeps the 280px default. A numeric value is
            // clamped, so a stored "900" becomes 500.
            var savedWidth = await JSRuntime.InvokeAsync<string>("localStorage.getItem", "sidebar-width");
            if (!string.IsNullOrEmpty(savedWidth) && int.TryParse(savedWidth, out var width))
            {
                sidebarWidth = Math.Max(MIN_SIDEBAR_WIDTH, Math.Min(MAX_SIDEBAR_WIDTH, width));
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Failed to load sidebar width: {ex.Message}");
            // Use default width
        }
    }
    
    private async Task SaveSidebarWidth()
    {
        try
        {
            // Stored as a plain decimal string, which LoadSavedSidebarWidth parses with
            // int.TryParse.
            await JSRuntime.InvokeVoidAsync("localStorage.setItem", "sidebar-width", sidebarWidth.ToString());
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Failed to save sidebar width: {ex.Message}");
            // Ignore localStorage errors
        }
    }
    
    /// <summary>
    /// Returns null when the key is missing, cannot be parsed or localStorage fails. Callers read
    /// null as "use the device default", which on desktop means open.
    /// </summary>
    private async Task<bool?> LoadSavedSidebarCollapsed()
    {
        try
        {
            var savedState = await JSRuntime.InvokeAsync<string>("localStorage.getItem", "sidebar-collapsed");
            // bool.TryParse accepts "true" and "false" in any casing, so the lowercased values
            // written by SaveSidebarCollapsed read back correctly.
            if (!string.IsNullOrEmpty(savedState) && bool.TryParse(savedState, out var collapsed))
            {
                return collapsed;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Failed to load sidebar collapsed state: {ex.Message}");
        }
        return null; // Use device default
    }
    
    private async Task SaveSidebarCollapsed()
    {
        try
        {
            // Written in lowercase to match the JS boolean spelling. LoadSavedSidebarCollapsed
            // parses it without regard to case.
            await JSRuntime.InvokeVoidAsync("localStorage.setItem", "sidebar-collapsed", sidebarCollapsed.ToString().ToLower());
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Failed to save sidebar collapsed state: {ex.Message}");
            // Ignore localStorage errors
        }
    }
    
    /// <summary>
    /// Starts a drag on desktop only. The body class activates the no-select and pointer-event
    /// rules from the embedded stylesheet, and sidebarResizer.startDrag receives the start X and
    /// current width, then calls OnSidebarResize and OnSidebarResizeEnd back.
    /// </summary>
    private async Task OnSplitterMouseDown(MouseEventArgs e)
    {
        if (isMobile) return; // No resize on mobile
        
        isDragging = true;
        
        // Set up drag state in JavaScript for better performance
        await JSRuntime.InvokeVoidAsync("document.body.classList.add", "sidebar-dragging");
        
        // Set up JS interop for drag handling
        await JSRuntime.InvokeVoidAsync("sidebarResizer.startDrag", 
            DotNetObjectReference.Create(this), e.ClientX, sidebarWidth);
    }
    
    private async Task OnSplitterTouchStart(TouchEventArgs e)
    {
        if (isMobile) return; // No resize on mobile
        
        isDragging = true;
        await JSRuntime.InvokeVoidAsync("document.body.classList.add", "sidebar-dragging");
        
        // Uses the first touch point as the drag origin, the same way the mouse handler uses
        // ClientX.
        var touch = e.Touches[0];
        await JSRuntime.InvokeVoidAsync("sidebarResizer.startDrag",
            DotNetObjectReference.Create(this), touch.ClientX, sidebarWidth);
    }
    
    /// <summary>
    /// Called from JS while dragging. It clamps the width, re-renders at once so the sidebar
    /// follows the pointer, saves to localStorage and raises a window 'sidebarResize' event for
    /// listeners such as file lists.
    /// </summary>
    [JSInvokable]
    public async Task OnSidebarResize(int newWidth)
    {
        // Clamping examples: 180 becomes 200, 620 becomes 500, and 320 stays 320.
        sidebarWidth = Math.Max(MIN_SIDEBAR_WIDTH, Math.Min(MAX_SIDEBAR_WIDTH, newWidth));
        
        StateHasChanged(); // Update UI immediately for smooth dragging
        
        // Save to storage
        await SaveSidebarWidth();
        
        // Dispatch custom event for FilesList to resize columns
        try
        {
            await JSRuntime.InvokeVoidAsync("eval", $"window.dispatchEvent(new CustomEvent('sidebarResize', {{ detail: {{ width: {newWidth} }} }}));");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Failed to dispatch sidebar resize event: {ex.Message}");
        }
    }
    
    [JSInvokable]
    public async Task OnSidebarResizeEnd()
    {
        // Ends the drag state and removes the body class, which restores normal text selection and
        // pointer events.
        isDragging = false;
        await JSRuntime.InvokeVoidAsync("document.body.classList.remove", "sidebar-dragging");
    }
    
    // Performance Panel Management Methods
    private void ShowPerformanceBar()
    {
        // No StateHasChanged is needed here, because an EventCallback created with this component
        // as receiver re-renders it after the handler returns. The storage write is
        // fire-and-forget.
        showInlinePerformanceBar = true;
        
        // Save state to localStorage
        _ = JSRuntime.InvokeVoidAsync("eval", "localStorage.setItem('showInlinePerformanceBar', JSON.stringify(true))");
    }
    
    private async Task HandleExpandPanel(bool expand)
    {
        // Opens the floating panel while leaving the inline bar as it is. The explicit re-render
        // is redundant with the EventCallback re-render but harmless.
        showFloatingPerformancePanel = true;
        // Save state to localStorage
        await JSRuntime.InvokeVoidAsync("eval", "localStorage.setItem('showFloatingPerformancePanel', JSON.stringify(true))");
        StateHasChanged();
    }
    
    private void HandleHidePerformanceBar(bool hide)
    {
        // Hiding the bar also closes the floating panel, and both flags are stored as false so
        // neither reappears on the next load.
        showInlinePerformanceBar = false;
        showFloatingPerformancePanel = false;
        // Save state to localStorage
        _ = JSRuntime.InvokeVoidAsync("eval", "localStorage.setItem('showInlinePerformanceBar', JSON.stringify(false))");
        _ = JSRuntime.InvokeVoidAsync("eval", "localStorage.setItem('showFloatingPerformancePanel', JSON.stringify(false))");
    }
    
    private void OnFloatingPanelVisibilityChanged(bool isVisible)
    {
        // The panel reports its own visibility. The value is stored as JSON "true" or "false",
        // which the eval in OnAfterRenderAsync reads back with JSON.parse.
        showFloatingPerformancePanel = isVisible;
        // Save state to localStorage
        _ = JSRuntime.InvokeVoidAsync("eval", $"localStorage.setItem('showFloatingPerformancePanel', JSON.stringify({isVisible.ToString().ToLower()}))");
        StateHasChanged();
    }
    
    /// <summary>
    /// Maps membershipType to an avatar icon class. The empty string set by LoadMembershipInfo, and
    /// any unlisted value, fall to the default.
    /// </summary>
    private string GetUserAvatarIcon()
    {
        // Return different icons based on membership type
        return membershipType switch
        {
            "Premium" => "fas fa-user-crown", // Crown for premium
            "Pro" => "fas fa-user-tie",       // Professional for pro
            "Free" => "fas fa-user-circle",   // Standard for free
            _ => "fas fa-user-circle"         // Default
        };
    }
    
    // Navigation methods for dropdown menu
    private void NavigateToSettings()
    {
        // These menu handlers only pass a view name to ViewService. Which page renders for that
        // name is decided there.
        ViewService.NavigateToView("settings");
    }
    
    private void NavigateToProfile()
    {
        ViewService.NavigateToView("profile");
    }
    
    private void NavigateToMembership()
    {
        ViewService.NavigateToView("membership");
    }
    
    private void NavigateToAbout()
    {
        ViewService.NavigateToView("about");
    }
    
    // Global error handling
    private void OnGlobalErrorOccurred(string errorMessage, GlobalErrorType errorType)
    {
        // Check if we should suppress error dialogs (e.g., during restart/reconnection)
        if (GlobalErrorService.SuppressErrorDialogs)
        {
            // ErrorService.SuppressErrorDialogs is raised during a header restart, so the expected
            // connection errors are logged and the modal stays closed.
            Console.WriteLine($"[ERROR SUPPRESSED] {errorType}: {errorMessage}");
            return;
        }

        // The event may come from outside the render context, hence InvokeAsync. A second error
        // while the modal is open replaces its message and type.
        globalErrorMessage = errorMessage;
        globalErrorType = errorType;
        showGlobalErrorModal = true;
        _ = InvokeAsync(StateHasChanged);
    }

    private void OnVersionChanged(object sender, VersionEventArgs e)
    {
        // Stores whatever version the event carries and re-renders through the dispatcher, because
        // the push service may raise this from its own context.
        cloudDriveVersion = e.Version;
        _ = InvokeAsync(StateHasChanged);
    }
    
    /// <summary>
    /// async void because the event delegate returns void. The final re-render is wrapped, so a
    /// StateHasChanged failure is logged and does not escape into the caller.
    /// </summary>
    private async void OnAuthenticationStateChanged(bool isAuthenticated)
    {
        this.isAuthenticated = isAuthenticated;
        
        
        // Becoming authenticated loads the user, passes the token to CloudDriveService, restarts
        // the server-connected services and reloads membership. The re-render then replaces Login
        // with the shell.
        if (isAuthenticated)
        {
            // When user becomes authenticated, ensure we have the JWT token set in CloudDriveService
            currentUser = await AuthService.GetUsernameAsync();
            
            var token = await AuthService.GetTokenAsync();
            if (!string.IsNullOrEmpty(token))
            {
                CloudDriveService.SetJwtToken(token);
            }
            
            // IMMEDIATE: Restart server-connected services after authentication
            try
            {
                await PushMessageService.RestartServiceAsync();
                await AccountStatusService.RestartServiceAsync(fetchImmediately: true);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] MainLayout: Error restarting services after login: {ex.Message}");
            }
            
            LoadMembershipInfo();
        }
        else
        {
            // Signing out from elsewhere clears the user and the service token. The re-render then
            // shows the Login component because isAuthenticated is false.
            currentUser = null;
            
            // Clear JWT token from CloudDriveService
            CloudDriveService.ClearJwtToken();
        }
        
        
        // Always trigger UI update regardless of component state
        try
        {
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] MainLayout.OnAuthenticationStateChanged: StateHasChanged failed: {ex.Message}");
        }
    }
    
    private void OnViewChanged(string view)
    {
        // Compares case-insensitively and stores the new view on every call, so "Files" followed
        // by "files" counts as the same view and only re-renders.
        var viewChanged = !string.Equals(previousView, view, StringComparison.OrdinalIgnoreCase);
        previousView = view;
        isHomePage = ViewService.IsHomePage;
        
        // For a real view change it re-renders, waits 100ms for the new page to render, recomputes
        // the header CSS variables, scrolls to the top for "files", then calls
        // resetPageScrollDelayed. Failures fall back to resetPageScroll and then a direct scroll
        // reset.
        if (viewChanged)
        {
            // Reset scroll position when view changes
            _ = InvokeAsync(async () =>
            {
                // Ensure sidebar and content reflect the new view
                StateHasChanged();

                // Delay to allow Blazor to re-render the new view (e.g., FilesList) before adjusting scroll
                await Task.Delay(100);

                try
                {
                    // App-level defaults
                    try
                    {
                        await JSRuntime.InvokeVoidAsync("eval", @"(function(){
                            var hdr = document.querySelector('.app-header');
                            if (hdr) {
                                var h = Math.round(hdr.getBoundingClientRect().height);
                                document.documentElement.style.setProperty('--header-offset', h + 'px');
                                document.documentElement.style.setProperty('--header-height', h + 'px');
                            }
                        })();");
                    }
                    catch { }

                    // Files view expects the page to start at the very top so the headerRect
                    // can be computed from absolute zero. Force document.scrollTop = 0 first.
                    if (string.Equals(view, "files", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            await JSRuntime.InvokeVoidAsync("eval", "window.scrollTo && window.scrollTo({top:0, left:0, behavior:'auto'})");
                        }
                        catch { }
                    }

                    // Run the delayed reset so the header row is computed from a zero scroll base
                    await JSRuntime.InvokeVoidAsync("resetPageScrollDelayed");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Failed to reset scroll position: {ex.Message}");
                    // Fallback: try resetPageScroll or set inline as last-resort
                    try
                    {
                        await JSRuntime.InvokeVoidAsync("resetPageScroll");
                    }
                    catch
                    {
                        // Last resort: resets both the window scroll and the .app-content
                        // element's scrollTop directly.
                        await JSRuntime.InvokeVoidAsync("eval", "window.scrollTo(0,0); const e=document.querySelector('.app-content'); if(e) e.scrollTop=0;");
                    }
                }
            });
        }
        else
        {
            // Same view (for example, re-navigating to the current one): only re-render, with no
            // scroll reset.
            _ = InvokeAsync(StateHasChanged);
        }
    }

    private void OnCanGoBackChanged(bool canGoBackValue)
    {
        // Keeps the header back button in sync with ViewService's history. The re-render is
        // dispatched because the event may arrive outside the render context.
        canGoBack = canGoBackValue;
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// App-level back is preferred while ViewService has a previous view. Otherwise browser history
    /// is used when its length is above 1, and ViewService.GoBack when the JS check fails or
    /// reports no history.
    /// </summary>
    private async Task GoBack()
    {
        if (ViewService.CanGoBack)
        {
            ViewService.GoBack();
            return;
        }
        try
        {
            // Prefer browser history when available
            var canBrowserBack = await JSRuntime.InvokeAsync<bool>("eval", "(history.length||0) > 1");
            // history.length counts the current entry, so a value of 1 means there is no earlier
            // page to return to and app-level back is used.
            if (canBrowserBack)
            {
                await JSRuntime.InvokeVoidAsync("eval", "history.back()");
                return;
            }
        }
        catch { }
        // Fallback to app-level back (may navigate to previous view)
        ViewService.GoBack();
    }

    /// <summary>
    /// The home button always goes to the dashboard view, whatever the current history.
    /// </summary>
    private void NavigateToHome()
    {
        // Navigate to dashboard and ensure it loads
        ViewService.NavigateToDashboard();
    }
    
    // Error modal methods
    private void HideGlobalErrorModal()
    {
        // Wired to the modal's OnClose. Only the visibility flag is reset; the last message and
        // type stay until the next error overwrites them.
        showGlobalErrorModal = false;
        StateHasChanged();
    }
    
    /// <summary>
    /// Calls StateHasChanged directly, so it must be called from the renderer's context, unlike the
    /// event-driven OnGlobalErrorOccurred.
    /// </summary>
    private void ShowGlobalError(string message, GlobalErrorType errorType)
    {
        globalErrorMessage = message;
        globalErrorType = errorType;
        showGlobalErrorModal = true;
        StateHasChanged();
    }
    
    // Restart Service from header
    private async Task RestartServiceFromHeader()
    {
        // Ignores clicks while a restart is already in progress. The flag is reset in the finally
        // block and also on the cancel path.
        if (isHeaderRestarting) return;
        
        try
        {
            isHeaderRestarting = true;

            // Confirmation dialog first
            var confirmed = await JSRuntime.InvokeAsync<bool>("confirm", Localizer["ConfirmRestartService"].ToString());

            // Cancelling the browser confirm dialog returns early. SuppressErrorDialogs has not
            // been raised yet at this point.
            if (!confirmed)
            {
                isHeaderRestarting = false;
                return;
            }
            
            // Suppress error dialogs during restart
            GlobalErrorService.SuppressErrorDialogs = true;
            // The restart request can fail because the server drops its connection while
            // restarting, so errors are only logged and the countdown still runs.
            try { await CloudDriveService.RestartServiceAsync(); }
            catch (Exception ex)
            {
                // Ignore transient connection errors; proceed with reconnect wait flow
                Console.WriteLine($"[INFO] Restart initiated (header), transient error: {ex.Message}");
            }
            
            // Show progress toast for 10-second countdown
            var toastId = ToastService.ShowProgress(Localizer["RestartingService"], "info", null);
            
            // 10-second countdown with progress
            for (int i = 10; i >= 1; i--)
            {
                var message = $"{Localizer["RestartingService"]} - {Localizer["ReloadingIn"].ToString().Replace("s", "")} {i}s...";
                // Progress rises 10 points per second: i=10 gives 0, i=7 gives 30, and i=1 gives
                // 90. It is then set to 100 before reconnection begins.
                var progress = (int)((10 - i) * 100.0 / 10.0);
                ToastService.UpdateProgress(toastId, progress, message);
                await Task.Delay(1000);
            }
            
            // Attempt reconnection after countdown
            ToastService.UpdateProgress(toastId, 100, Localizer["Connecting"]);
            
            // Polls the server until it answers, as implemented in TryReconnectToService. Success
            // and failure only change the toast text and how long it stays on screen.
            var reconnected = await TryReconnectToService(toastId);
            if (reconnected)
            {
                ToastService.CompleteProgress(toastId, Localizer["Success"], "success");
                await Task.Delay(800); // Brief success display
            }
            else
            {
                ToastService.CompleteProgress(toastId, Localizer["Error"], "error");
                await Task.Delay(1200); // Longer error display
            }
            
            // Reloads the page whether or not reconnection succeeded, so the client starts fresh
            // against the restarted service.
            await JSRuntime.InvokeVoidAsync("blazorClearCacheAndReload");
        }
        catch (Exception ex)
        {
            // Once suppression is on, later failures show no alert. An alert therefore appears
            // only for errors raised before the restart request, such as a failing confirm call.
            if (!GlobalErrorService.SuppressErrorDialogs)
            {
                await JSRuntime.InvokeVoidAsync("alert", $"{Localizer["RestartServiceError"]}: {ex.Message}");
            }
        }
        finally
        {
            // Always lowers suppression and the re-entry flag, so error dialogs return even when
            // the flow throws.
            GlobalErrorService.SuppressErrorDialogs = false;
            isHeaderRestarting = false;
        }
    }
    
    // Reconnect to the service after a restart
    private async Task<bool> TryReconnectToService(string? progressToastId = null)
    {
        // Up to 10 attempts, with a 2s pause between attempts and none after the last. This gives
        // about 18s of waiting plus call time. A null runtime info counts as a failed attempt.
        const int maxAttempts = 10;
        int attempt = 1;
        while (attempt <= maxAttempts)
        {
            try
            {
                // When a toast id is given, each attempt updates its text to show the count, such
                // as "(3/10)", and keeps progress at 100.
                if (!string.IsNullOrEmpty(progressToastId))
                {
                    var message = $"{Localizer["Connecting"]} ({attempt}/{maxAttempts})";
                    ToastService.UpdateProgress(progressToastId, 100, message);
                }
                var runtimeInfo = await CloudDriveService.GetRuntimeInfoAsync();
                if (runtimeInfo != null)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[INFO] Reconnect attempt {attempt} failed: {ex.Message}");
            }
            
            if (attempt < maxAttempts)
            {
                await Task.Delay(2000);
            }
            attempt++;
        }
        return false;
    }
    
    // Culture switching methods
    /// <summary>
    /// Get emoji flag for current language
    /// </summary>
    private string GetCurrentLanguageFlag()
    {
        // actualCulture is set on both initialization paths, so currentCulture is used only if
        // actualCulture is null.
        var cultureToShow = actualCulture ?? currentCulture; // Use actual culture if available
        // Exact, case-sensitive name match. Any culture missing from the table, including "auto",
        // shows the globe.
        return cultureToShow switch
        {
            "en-US" => "🇺🇸",  // US Flag for English
            "es-ES" => "🇪🇸",  // Spain Flag
            "fr-FR" => "🇫🇷",  // France Flag
            "de-DE" => "🇩🇪",  // Germany Flag
            "it-IT" => "🇮🇹",  // Italy Flag
            "pt-BR" => "🇧🇷",  // Brazil Flag
            "ru-RU" => "🇷🇺",  // Russia Flag
            "ja-JP" => "🇯🇵",  // Japan Flag
            "ko-KR" => "🇰🇷",  // Korea Flag
            "zh-CN" => "🇨🇳",  // China Flag
            "zh-TW" => "🇹🇼",  // Taiwan Flag
            "ar-SA" => "🇸🇦",  // Saudi Arabia Flag
            "hi-IN" => "🇮🇳",  // India Flag
            "th-TH" => "🇹🇭",  // Thailand Flag
            "vi-VN" => "🇻🇳",  // Vietnam Flag
            "id-ID" => "🇮🇩",  // Indonesia Flag
            "ms-MY" => "🇲🇾",  // Malaysia Flag
            _ => "🌐"        // Generic globe
        };
    }
    
    /// <summary>
    /// Get emoji flag for specific culture
    /// </summary>
    private string GetCultureFlag(string culture)
    {
        // Same table as GetCurrentLanguageFlag, but applied to each entry of the language list.
        return culture switch
        {
            "en-US" => "🇺🇸",  // US Flag for English
            "es-ES" => "🇪🇸",  // Spain Flag
            "fr-FR" => "🇫🇷",  // France Flag
            "de-DE" => "🇩🇪",  // Germany Flag
            "it-IT" => "🇮🇹",  // Italy Flag
            "pt-BR" => "🇧🇷",  // Brazil Flag
            "ru-RU" => "🇷🇺",  // Russia Flag
            "ja-JP" => "🇯🇵",  // Japan Flag
            "ko-KR" => "🇰🇷",  // Korea Flag
            "zh-CN" => "🇨🇳",  // China Flag
            "zh-TW" => "🇹🇼",  // Taiwan Flag
            "ar-SA" => "🇸🇦",  // Saudi Arabia Flag
            "hi-IN" => "🇮🇳",  // India Flag
            "th-TH" => "🇹🇭",  // Thailand Flag
            "vi-VN" => "🇻🇳",  // Vietnam Flag
            "id-ID" => "🇮🇩",  // Indonesia Flag
            "ms-MY" => "🇲🇾",  // Malaysia Flag
            _ => "🌐"        // Generic globe
        };
    }
    
    private bool IsCurrentCulture(string culture)
    {
        // An entry is active when it equals the active culture name. The "auto" entry is also
        // active while the stored preference is "auto", so with "auto" stored and "fr-FR" active,
        // both entries are marked.
        return actualCulture == culture || (currentCulture == "auto" && culture == "auto");
    }
    
    private async Task SwitchCulture(string culture)
    {
        // Only currentCulture changes here. The flag and the active marks derive from
        // actualCulture, which is read in OnInitializedAsync.
        currentCulture = culture;
        await CultureService.SetCultureAsync(culture);
        StateHasChanged();
    }
    
    // Theme management methods
    private string GetThemeIcon()
    {
        // Unknown stored themes fall through to the same half-stroke icon as "auto".
        return currentTheme switch
        {
            "light" => "fas fa-lightbulb",
            "dark" => "fas fa-moon", 
            "auto" => "fas fa-circle-half-stroke",
            _ => "fas fa-circle-half-stroke"
        };
    }
    
    private async Task SetLightTheme()
    {
        currentTheme = "light";
        await ApplyTheme("light");
    }
    
    private async Task SetDarkTheme()
    {
        currentTheme = "dark";
        await ApplyTheme("dark");
    }
    
    private async Task SetAutoTheme()
    {
        currentTheme = "auto";
        await ApplyTheme("auto");
    }
    
    /// <summary>
    /// Saves the choice to localStorage, then sets the data-theme attribute on the root element.
    /// The value is inserted into the JS string directly, and the three setters pass only the
    /// literals light, dark and auto.
    /// </summary>
    private async Task ApplyTheme(string theme)
    {
        try
        {
            await JSRuntime.InvokeVoidAsync("localStorage.setItem", "theme", theme);
            await JSRuntime.InvokeVoidAsync("eval", $"document.documentElement.setAttribute('data-theme', '{theme}')");
            StateHasChanged();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Failed to apply theme: {ex.Message}");
        }
    }
    private async Task LoadRuntimeInfoAsync()
    {
        try
        {
            // The result goes to RuntimeInfoService as returned, null included. The log line uses
            // a null-conditional access so a null result does not throw.
            var info = await CloudDriveService.GetRuntimeInfoAsync();
            RuntimeInfoService.SetRuntimeInfo(info);
            Console.WriteLine($"[INFO] MainLayout: RuntimeInfo loaded - ProductName: {info?.ProductName}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] MainLayout: Failed to load RuntimeInfo: {ex.Message}");
        }
    }

    /// <summary>
    /// Shows host plus port, leaving out ports 80 and 443. A base address on port 8080 yields
    /// "host:8080". If BaseAddress cannot be parsed as a Uri, it is returned unchanged.
    /// </summary>
    private string GetCurrentServerDisplayName()
    {
        try
        {
            var currentServer = CloudDriveService.BaseAddress;
            var uri = new Uri(currentServer);
            return uri.Host + (uri.Port != 80 && uri.Port != 443 ? $":{uri.Port}" : "");
        }
        catch
        {
            return CloudDriveService.BaseAddress;
        }
    }

    /// <summary>
    /// Resets the form fields and the error before showing, so a reopened modal never shows data
    /// from the last attempt.
    /// </summary>
    private void ShowAddServerModal()
    {
        newServerAddress = "";
        newServerName = "";
        addServerError = "";
        showAddServerModal = true;
        StateHasChanged();
    }

    private void CloseAddServerModal()
    {
        showAddServerModal = false;
        newServerAddress = "";
        newServerName = "";
        addServerError = "";
        StateHasChanged();
    }

    private async Task AddNewServer()
    {
        // A blank or whitespace-only address sets the error and returns without a request.
        // isAddingServer is not touched on this path.
        if (string.IsNullOrWhiteSpace(newServerAddress))
        {
            addServerError = Localizer["PleaseEnterServerAddress"];
            return;
        }

        isAddingServer = true;
        addServerError = "";
        StateHasChanged();

        try
        {
            // Ensure address has http:// prefix
            var serverAddress = newServerAddress.Trim();
            if (!serverAddress.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && 
                !serverAddress.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                serverAddress = "http://" + serverAddress;
            }

            // Validate server first
            var validation = await ServerManager.ValidateServerAsync(serverAddress);
            // A failed validation only logs a warning. The server is still added, and the user
            // learns of problems when switching.
            if (!validation.success)
            {
                // Show warning but allow adding anyway (server might be temporarily down)
                Console.WriteLine($"[WARNING] Server validation failed: {validation.error}");
            }

            // Add the server
            var serverName = string.IsNullOrWhiteSpace(newServerName) ? null : newServerName.Trim();
            // A blank name is passed as null. A false result is shown as the already-exists
            // message.
            var success = await ServerManager.AddServerAsync(serverAddress, serverName);

            if (success)
            {
                ToastService.ShowSuccess(Localizer["ServerAddedSuccessfully"], 5000);
                // The modal closes before switching. SwitchToServer opens a new tab and does not
                // reconfigure this one.
                CloseAddServerModal();

                // Switch to the new server immediately
                await SwitchToServer(serverAddress);
            }
            else
            {
                addServerError = Localizer["ServerAlreadyExists"];
            }
        }
        catch (Exception ex)
        {
            addServerError = $"{Localizer["FailedToAddServer"]}: {ex.Message}";
            Console.WriteLine($"[ERROR] MainLayout: Failed to add server: {ex.Message}");
        }
        finally
        {
            isAddingServer = false;
            StateHasChanged();
        }
    }

    private async Task RemoveServer(string address)
    {
        try
        {
            // Refreshes only on success. A false result gives no feedback, and an exception shows
            // an error toast.
            var success = await ServerManager.RemoveServerAsync(address);
            if (success)
            {
                ToastService.ShowSuccess(Localizer["ServerRemovedSuccessfully"], 5000);
                StateHasChanged(); // Refresh the dropdown
            }
        }
        catch (Exception ex)
        {
            ToastService.ShowError($"{Localizer["FailedToRemoveServer"]}: {ex.Message}", 5000);
            Console.WriteLine($"[ERROR] MainLayout: Failed to remove server: {ex.Message}");
        }
    }

    private async Task SwitchToServer(string address)
    {
        if (isSwitchingServer)
            return; // Prevent multiple switches
            
        // Ensure address has proper scheme
        if (!address.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && 
            !address.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            address = "http://" + address;
        }

        // Normalize the address to remove trailing slashes for accurate comparison
        address = address.TrimEnd('/');

        // Check if we're already connected to this server
        if (address == CloudDriveService.BaseAddress)
        {
            // An exact string match with the current BaseAddress shows an info toast and opens no
            // tab.
            ToastService.ShowInfo("Already connected to this server", 5000);
            return;
        }
        
        isSwitchingServer = true;
        StateHasChanged(); // Update UI to show loading state
        
        try
        {
            // Open new tab with the target server + server parameter
            var encodedAddress = Uri.EscapeDataString(address);
            var newTabUrl = $"{Navigation.BaseUri}?server={encodedAddress}";
            await JSRuntime.InvokeVoidAsync("window.open", newTabUrl, "_blank");
            
            ToastService.ShowSuccess($"Opened new tab for server: {GetServerDisplayName(address)}", 5000);
        }
        catch (Exception ex)
        {
            ToastService.ShowError($"{Localizer["FailedToSwitchServer"]}: {ex.Message}", 5000);
            Console.WriteLine($"[ERROR] MainLayout: Failed to switch server: {ex.Message}");
        }
        finally
        {
            isSwitchingServer = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Same host-and-port rule as GetCurrentServerDisplayName, but for a given address. Unparsable
    /// input is returned as is.
    /// </summary>
    private string GetServerDisplayName(string address)
    {
        try
        {
            var uri = new Uri(address);
            return uri.Host + (uri.Port != 80 && uri.Port != 443 ? $":{uri.Port}" : "");
        }
        catch
        {
            return address;
        }
    }
}
