/*
 * Renders the /webdav page, which loads the WebDAV server configuration from CloudDriveService and
 * shows its status, its access settings and its user list. Each change is written back to the
 * service as soon as it is made. OnInitializedAsync calls LoadWebDAVSettings, and the
 * davServerConfig field it fills decides what BuildRenderTree draws: a spinner while isLoading is
 * set, an error with a retry button when the config is null, and the full settings otherwise. Each
 * bound input first writes into davServerConfig and then calls a handler that sends a
 * ModifyDavServerConfigRequest holding just that setting. Users are added and edited through a
 * captured WebDavUserModal, whose OnUserSaved callback reloads the whole config. Deleting a user
 * goes through an inline confirmation overlay driven by showDeleteConfirm and userToDelete.
 */
#pragma warning disable 1591

using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace CloudDriveModern.Pages
{
    /// <summary>
    /// Maps the relative URL /webdav to this component, so the router creates it and runs
    /// OnInitializedAsync each time the page is opened.
    /// </summary>
    [global::Microsoft.AspNetCore.Components.RouteAttribute("/webdav")]
    public class WebDav : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        /// <summary>
        /// Used once, in OnInitializedAsync, to report the "webdav" view before the settings load.
        /// </summary>
        [Inject]
        private CloudDriveModern.Services.ViewService ViewService { get; set; } = default!;

        /// <summary>
        /// Calls a browser-side function named copyToClipboard. If that function cannot be found or
        /// fails, InvokeVoidAsync throws and CopyServerUrl falls into its error toast.
        /// </summary>
        [Inject]
        private IJSRuntime JSRuntime { get; set; } = default!;

        /// <summary>
        /// Shows every success and error message on this page, each with a 5000 duration argument.
        /// </summary>
        [Inject]
        private CloudDriveModern.Services.ToastService ToastService { get; set; } = default!;

        /// <summary>
        /// Turns the localized page name into the text of the browser tab title.
        /// </summary>
        [Inject]
        private CloudDriveModern.Services.RuntimeInfoService RuntimeInfoService { get; set; } = default!;

        /// <summary>
        /// The only backend dependency. It supplies the config, takes every settings, user and
        /// delete call, and provides the BaseAddress used to build the server URL.
        /// </summary>
        [Inject]
        private CloudDriveModern.Services.CloudDriveService CloudDriveService { get; set; } = default!;

        /// <summary>
        /// All visible text goes through resource keys. IStringLocalizer returns the key name
        /// itself when a resource is missing, so a misspelled key shows up on screen rather than
        /// throwing.
        /// </summary>
        [Inject]
        private IStringLocalizer<CloudDriveModern.Resources.SharedResources> Localizer { get; set; } = default!;

        /// <summary>
        /// Builds the whole page on each render. Sequence numbers are constants tied to each source
        /// position so the renderer can diff frames between renders. The header always renders, the
        /// content area picks one of three states, and the two modals plus the optional delete
        /// overlay follow.
        /// </summary>
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // The PageTitle component sets the document title from its child content, here built
            // by RuntimeInfoService from the localized page name.
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Web.PageTitle>(0);
            __builder.AddAttribute(1, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddContent(2, RuntimeInfoService.GetPageTitle(Localizer["WebDAVServer"]));
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(3, "\n\n");
            // The header block sits outside every state branch, so it shows even while loading or
            // after a load failure.
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "webdav-header");
            __builder.AddAttribute(6, "b-5nta226n1w");
            __builder.OpenElement(7, "div");
            __builder.AddAttribute(8, "class", "webdav-header-content");
            __builder.AddAttribute(9, "b-5nta226n1w");
            __builder.OpenElement(10, "div");
            __builder.AddAttribute(11, "class", "webdav-title");
            __builder.AddAttribute(12, "b-5nta226n1w");
            // Static icon markup goes in as a single markup frame because it never changes between
            // renders.
            __builder.AddMarkupContent(13, "<i class=\"fas fa-server\" b-5nta226n1w></i>\n            ");
            __builder.OpenElement(14, "h1");
            __builder.AddAttribute(15, "b-5nta226n1w");
            __builder.AddContent(16, Localizer["WebDAVServer"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(17, "\n        ");
            __builder.OpenElement(18, "p");
            __builder.AddAttribute(19, "class", "webdav-description");
            __builder.AddAttribute(20, "b-5nta226n1w");
            __builder.AddContent(21, Localizer["WebDAVServerDescription"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(22, "\n\n");
            // The content container. The branch inside tests isLoading first, so a stale
            // davServerConfig is never shown while a reload is running.
            __builder.OpenElement(23, "div");
            __builder.AddAttribute(24, "class", "webdav-content");
            __builder.AddAttribute(25, "b-5nta226n1w");
            // isLoading starts out true, so the first render, which happens before the awaited
            // load finishes, already shows the spinner.
            if (isLoading)
            {
                __builder.OpenElement(26, "div");
                __builder.AddAttribute(27, "class", "webdav-loading");
                __builder.AddAttribute(28, "b-5nta226n1w");
                __builder.AddMarkupContent(29, "<div class=\"loading-spinner\" b-5nta226n1w><i class=\"fas fa-spinner fa-spin\" b-5nta226n1w></i></div>\n            ");
                __builder.OpenElement(30, "p");
                __builder.AddAttribute(31, "b-5nta226n1w");
                __builder.AddContent(32, Localizer["LoadingWebDAVSettings"]);
                __builder.AddContent(33, "...");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else if (davServerConfig == null)
            {
                // Reached when loading threw, because the catch sets davServerConfig to null, and
                // also when the service itself returned null.
                __builder.OpenElement(34, "div");
                __builder.AddAttribute(35, "class", "webdav-error");
                __builder.AddAttribute(36, "b-5nta226n1w");
                __builder.AddMarkupContent(37, "<div class=\"error-icon\" b-5nta226n1w><i class=\"fas fa-exclamation-triangle\" b-5nta226n1w></i></div>\n            ");
                __builder.OpenElement(38, "h3");
                __builder.AddAttribute(39, "b-5nta226n1w");
                __builder.AddContent(40, Localizer["FailedToLoadWebDAVSettings"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(41, "\n            ");
                __builder.OpenElement(42, "p");
                __builder.AddAttribute(43, "b-5nta226n1w");
                __builder.AddContent(44, Localizer["WebDAVSettingsLoadError"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(45, "\n            ");
                __builder.OpenElement(46, "button");
                __builder.AddAttribute(47, "class", "btn btn-primary");
                // Retry calls LoadWebDAVSettings directly as an event callback, which flips
                // isLoading back on and so shows the spinner again before the new request runs.
                __builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadWebDAVSettings));
                __builder.AddAttribute(49, "b-5nta226n1w");
                __builder.AddMarkupContent(50, "<i class=\"fas fa-refresh\" b-5nta226n1w></i>\n                ");
                __builder.AddContent(51, Localizer["Retry"]);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else
            {
                // From here on davServerConfig is known to be non-null, so its properties are read
                // without null checks.
                __builder.OpenElement(52, "div");
                __builder.AddAttribute(53, "class", "webdav-status-card");
                __builder.AddAttribute(54, "b-5nta226n1w");
                __builder.OpenElement(55, "div");
                __builder.AddAttribute(56, "class", "status-header");
                __builder.AddAttribute(57, "b-5nta226n1w");
                __builder.OpenElement(58, "div");
                __builder.AddAttribute(59, "class", "status-info");
                __builder.AddAttribute(60, "b-5nta226n1w");
                __builder.OpenElement(61, "h3");
                __builder.AddAttribute(62, "b-5nta226n1w");
                __builder.AddContent(63, Localizer["ServerStatus"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(64, "\n                    ");
                __builder.OpenElement(65, "div");
                // The CSS class is joined from a fixed prefix and the state. For example, an
                // enabled server gives "status-indicator enabled", and a disabled one gives
                // "status-indicator disabled".
                __builder.AddAttribute(66, "class", "status-indicator " + (davServerConfig.DavServerEnabled ? "enabled" : "disabled"));
                __builder.AddAttribute(67, "b-5nta226n1w");
                __builder.OpenElement(68, "i");
                __builder.AddAttribute(69, "class", "fas " + (davServerConfig.DavServerEnabled ? "fa-check-circle" : "fa-times-circle"));
                __builder.AddAttribute(70, "b-5nta226n1w");
                __builder.CloseElement();
                __builder.AddMarkupContent(71, "\n                        ");
                __builder.OpenElement(72, "span");
                __builder.AddAttribute(73, "b-5nta226n1w");
                // One arm is a LocalizedString and the other is a string from ToString. The
                // LocalizedString arm converts implicitly to string, so the expression has one
                // type and AddContent receives text.
                __builder.AddContent(74, davServerConfig.DavServerEnabled ? Localizer["Enabled"] : Localizer["Disabled"].ToString());
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(75, "\n                ");
                __builder.OpenElement(76, "div");
                __builder.AddAttribute(77, "class", "status-actions");
                __builder.AddAttribute(78, "b-5nta226n1w");
                __builder.OpenElement(79, "button");
                // The button style follows the action it will take: a warning outline to stop a
                // running server, a primary style to start a stopped one.
                __builder.AddAttribute(80, "class", "btn " + (davServerConfig.DavServerEnabled ? "btn-outline-warning" : "btn-primary"));
                // ToggleWebDAVServer sends the opposite of the current DavServerEnabled value and
                // flips the local value only if that call succeeds.
                __builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleWebDAVServer));
                // Disabling the button while isSaving is set blocks a second click from sending
                // another toggle before the first await finishes.
                __builder.AddAttribute(82, "disabled", isSaving);
                __builder.AddAttribute(83, "b-5nta226n1w");
                // While a save is running, the spinner replaces the play or stop icon, but the
                // label text after it stays.
                if (isSaving)
                {
                    __builder.AddMarkupContent(84, "<i class=\"fas fa-spinner fa-spin\" b-5nta226n1w></i>");
                }
                else
                {
                    __builder.OpenElement(85, "i");
                    __builder.AddAttribute(86, "class", "fas " + (davServerConfig.DavServerEnabled ? "fa-stop" : "fa-play"));
                    __builder.AddAttribute(87, "b-5nta226n1w");
                    __builder.CloseElement();
                }
                // The label names the action rather than the state: Disable when running, Enable
                // when stopped.
                __builder.AddContent(88, davServerConfig.DavServerEnabled ? Localizer["DisableServer"] : Localizer["EnableServer"].ToString());
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                // The URL block shows only while the server is enabled, so GetServerUrl and the
                // copy button are reached only in that state.
                if (davServerConfig.DavServerEnabled)
                {
                    __builder.OpenElement(89, "div");
                    __builder.AddAttribute(90, "class", "server-url");
                    __builder.AddAttribute(91, "b-5nta226n1w");
                    __builder.OpenElement(92, "label");
                    __builder.AddAttribute(93, "b-5nta226n1w");
                    __builder.AddContent(94, Localizer["ServerURL"]);
                    __builder.AddContent(95, ":");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(96, "\n                    ");
                    __builder.OpenElement(97, "div");
                    __builder.AddAttribute(98, "class", "url-display");
                    __builder.AddAttribute(99, "b-5nta226n1w");
                    __builder.OpenElement(100, "code");
                    __builder.AddAttribute(101, "b-5nta226n1w");
                    // GetServerUrl is called again on every render, so it always reflects the
                    // current BaseAddress and DavServerPath.
                    __builder.AddContent(102, GetServerUrl());
                    __builder.CloseElement();
                    __builder.AddMarkupContent(103, "\n                        ");
                    __builder.OpenElement(104, "button");
                    __builder.AddAttribute(105, "class", "btn btn-sm btn-outline-secondary copy-url-btn");
                    // Copies the same URL that is displayed, because CopyServerUrl calls
                    // GetServerUrl again.
                    __builder.AddAttribute(106, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyServerUrl));
                    __builder.AddAttribute(107, "title", Localizer["CopyToClipboard"].ToString());
                    __builder.AddAttribute(108, "b-5nta226n1w");
                    __builder.AddMarkupContent(109, "<i class=\"fas fa-copy\" b-5nta226n1w></i>");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(110, "\n                    ");
                    __builder.OpenElement(111, "div");
                    __builder.AddAttribute(112, "class", "url-notice");
                    __builder.AddAttribute(113, "b-5nta226n1w");
                    __builder.AddMarkupContent(114, "<i class=\"fas fa-info-circle\" b-5nta226n1w></i>\n                        ");
                    __builder.OpenElement(115, "span");
                    __builder.AddAttribute(116, "b-5nta226n1w");
                    __builder.AddContent(117, Localizer["WebDAVUrlNotice"]);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                // Closes the status card. The settings grid below is a sibling of it, not a child.
                __builder.CloseElement();
                __builder.OpenElement(118, "div");
                __builder.AddAttribute(119, "class", "webdav-config-grid");
                __builder.AddAttribute(120, "b-5nta226n1w");

                // The CloudDrive account card. Its toggle enables or disables the path input, the
                // folder button and the read-only checkbox below it.
                __builder.OpenElement(121, "div");
                __builder.AddAttribute(122, "class", "config-card");
                __builder.AddAttribute(123, "b-5nta226n1w");
                __builder.OpenElement(124, "div");
                __builder.AddAttribute(125, "class", "config-header");
                __builder.AddAttribute(126, "b-5nta226n1w");
                __builder.OpenElement(127, "h3");
                __builder.AddAttribute(128, "b-5nta226n1w");
                __builder.AddMarkupContent(129, "<i class=\"fas fa-cloud\" b-5nta226n1w></i>\n                        ");
                __builder.AddContent(130, Localizer["CloudDriveAccountAccess"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(131, "\n                    ");
                __builder.OpenElement(132, "div");
                __builder.AddAttribute(133, "class", "config-toggle");
                __builder.AddAttribute(134, "b-5nta226n1w");
                __builder.OpenElement(135, "label");
                __builder.AddAttribute(136, "class", "switch");
                __builder.AddAttribute(137, "b-5nta226n1w");
                __builder.OpenElement(138, "input");
                __builder.AddAttribute(139, "type", "checkbox");
                // BindConverter formats the bool for the checkbox's checked attribute, so the box
                // follows EnableClouddriveAccount on each render.
                __builder.AddAttribute(140, "checked", BindConverter.FormatValue(davServerConfig.EnableClouddriveAccount, culture: null));
                // The binder first stores the new value in davServerConfig and then returns the
                // handler's Task, so the renderer waits for the save. The handler reads the value
                // back from the config rather than from the event.
                __builder.AddAttribute(141, "onchange", EventCallback.Factory.CreateBinder(this, RuntimeHelpers.CreateInferredBindSetter<bool>(__value => { davServerConfig.EnableClouddriveAccount = __value; return OnCloudDriveAccountEnabledChanged(); }, davServerConfig.EnableClouddriveAccount), davServerConfig.EnableClouddriveAccount, culture: null));
                // Tells the renderer that the browser itself updates checked, so later diffs
                // compare against what the user clicked and keep the box in sync.
                __builder.SetUpdatesAttributeName("checked");
                __builder.AddAttribute(142, "b-5nta226n1w");
                __builder.CloseElement();
                __builder.AddMarkupContent(143, "\n                            <span class=\"slider\" b-5nta226n1w></span>");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(144, "\n                ");
                __builder.OpenElement(145, "div");
                __builder.AddAttribute(146, "class", "config-content");
                __builder.AddAttribute(147, "b-5nta226n1w");
                __builder.OpenElement(148, "div");
                __builder.AddAttribute(149, "class", "form-group");
                __builder.AddAttribute(150, "b-5nta226n1w");
                __builder.OpenElement(151, "label");
                __builder.AddAttribute(152, "b-5nta226n1w");
                __builder.AddContent(153, Localizer["RootPath"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(154, "\n                        ");
                __builder.OpenElement(155, "div");
                __builder.AddAttribute(156, "class", "input-group");
                __builder.AddAttribute(157, "b-5nta226n1w");
                __builder.OpenElement(158, "input");
                __builder.AddAttribute(159, "type", "text");
                __builder.AddAttribute(160, "class", "form-control");
                // The path input is editable only while CloudDrive account access is on. The same
                // flag disables the folder button and the read-only checkbox.
                __builder.AddAttribute(161, "disabled", !davServerConfig.EnableClouddriveAccount);
                __builder.AddAttribute(162, "placeholder", "/");
                __builder.AddAttribute(163, "value", BindConverter.FormatValue(davServerConfig.ClouddriveAccountRootPath, culture: null));
                // Bound on the change event rather than input, so a save runs once per committed
                // edit (blur or Enter), not once per keystroke.
                __builder.AddAttribute(164, "onchange", EventCallback.Factory.CreateBinder(this, RuntimeHelpers.CreateInferredBindSetter<string>(__value => { davServerConfig.ClouddriveAccountRootPath = __value; return OnCloudDriveAccountRootPathChanged(); }, davServerConfig.ClouddriveAccountRootPath), davServerConfig.ClouddriveAccountRootPath, culture: null));
                __builder.SetUpdatesAttributeName("value");
                __builder.AddAttribute(165, "b-5nta226n1w");
                __builder.CloseElement();
                __builder.AddMarkupContent(166, "\n                            ");
                __builder.OpenElement(167, "button");
                __builder.AddAttribute(168, "class", "btn btn-outline-secondary");
                // The target string must match a literal tested in OnFolderSelected exactly; any
                // other string would pick neither path. Passing false asks the picker for
                // non-local folders.
                __builder.AddAttribute(169, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { OpenFolderSelector(false, "ClouddriveAccountRootPath"); }));
                __builder.AddAttribute(170, "disabled", !davServerConfig.EnableClouddriveAccount);
                __builder.AddAttribute(171, "title", Localizer["SelectFolder"].ToString());
                __builder.AddAttribute(172, "type", "button");
                __builder.AddAttribute(173, "b-5nta226n1w");
                __builder.AddMarkupContent(174, "<i class=\"fas fa-folder-open\" b-5nta226n1w></i>");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(175, "\n                    ");
                __builder.OpenElement(176, "div");
                __builder.AddAttribute(177, "class", "form-group");
                __builder.AddAttribute(178, "b-5nta226n1w");
                __builder.OpenElement(179, "label");
                __builder.AddAttribute(180, "class", "checkbox-label");
                __builder.AddAttribute(181, "b-5nta226n1w");
                __builder.OpenElement(182, "input");
                __builder.AddAttribute(183, "type", "checkbox");
                __builder.AddAttribute(184, "disabled", !davServerConfig.EnableClouddriveAccount);
                __builder.AddAttribute(185, "checked", BindConverter.FormatValue(davServerConfig.ClouddriveAccountReadOnly, culture: null));
                // Same bind-then-save pattern as the toggle, aimed at ClouddriveAccountReadOnly
                // through its own handler.
                __builder.AddAttribute(186, "onchange", EventCallback.Factory.CreateBinder(this, RuntimeHelpers.CreateInferredBindSetter<bool>(__value => { davServerConfig.ClouddriveAccountReadOnly = __value; return OnCloudDriveAccountReadOnlyChanged(); }, davServerConfig.ClouddriveAccountReadOnly), davServerConfig.ClouddriveAccountReadOnly, culture: null));
                __builder.SetUpdatesAttributeName("checked");
                __builder.AddAttribute(187, "b-5nta226n1w");
                __builder.CloseElement();
                __builder.AddMarkupContent(188, "\n                            <span class=\"checkmark\" b-5nta226n1w></span>\n                            ");
                __builder.AddContent(189, Localizer["ReadOnlyAccess"]);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(190, "\n                    ");
                __builder.OpenElement(191, "div");
                __builder.AddAttribute(192, "class", "config-info");
                __builder.AddAttribute(193, "b-5nta226n1w");
                __builder.AddMarkupContent(194, "<i class=\"fas fa-info-circle\" b-5nta226n1w></i>\n                        ");
                __builder.OpenElement(195, "span");
                __builder.AddAttribute(196, "b-5nta226n1w");
                __builder.AddContent(197, Localizer["CloudDriveAccountInfo"]);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(198, "\n\n            \n            ");

                // Anonymous Account Configuration
                __builder.OpenElement(199, "div");
                __builder.AddAttribute(200, "class", "config-card");
                __builder.AddAttribute(201, "b-5nta226n1w");
                __builder.OpenElement(202, "div");
                __builder.AddAttribute(203, "class", "config-header");
                __builder.AddAttribute(204, "b-5nta226n1w");
                __builder.OpenElement(205, "h3");
                __builder.AddAttribute(206, "b-5nta226n1w");
                __builder.AddMarkupContent(207, "<i class=\"fas fa-user-secret\" b-5nta226n1w></i>\n                        ");
                __builder.AddContent(208, Localizer["AnonymousAccess"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(209, "\n                    ");
                __builder.OpenElement(210, "div");
                __builder.AddAttribute(211, "class", "config-toggle");
                __builder.AddAttribute(212, "b-5nta226n1w");
                __builder.OpenElement(213, "label");
                __builder.AddAttribute(214, "class", "switch");
                __builder.AddAttribute(215, "b-5nta226n1w");
                __builder.OpenElement(216, "input");
                __builder.AddAttribute(217, "type", "checkbox");
                __builder.AddAttribute(218, "checked", BindConverter.FormatValue(davServerConfig.EnableAnonymousAccess, culture: null));
                // Writes EnableAnonymousAccess and then saves it. The new value also flips the
                // disabled state of this card's inputs on the next render.
                __builder.AddAttribute(219, "onchange", EventCallback.Factory.CreateBinder(this, RuntimeHelpers.CreateInferredBindSetter<bool>(__value => { davServerConfig.EnableAnonymousAccess = __value; return OnAnonymousAccessEnabledChanged(); }, davServerConfig.EnableAnonymousAccess), davServerConfig.EnableAnonymousAccess, culture: null));
                __builder.SetUpdatesAttributeName("checked");
                __builder.AddAttribute(220, "b-5nta226n1w");
                __builder.CloseElement();
                __builder.AddMarkupContent(221, "\n                            <span class=\"slider\" b-5nta226n1w></span>");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(222, "\n                ");
                __builder.OpenElement(223, "div");
                __builder.AddAttribute(224, "class", "config-content");
                __builder.AddAttribute(225, "b-5nta226n1w");
                __builder.OpenElement(226, "div");
                __builder.AddAttribute(227, "class", "form-group");
                __builder.AddAttribute(228, "b-5nta226n1w");
                __builder.OpenElement(229, "label");
                __builder.AddAttribute(230, "b-5nta226n1w");
                __builder.AddContent(231, Localizer["RootPath"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(232, "\n                        ");
                __builder.OpenElement(233, "div");
                __builder.AddAttribute(234, "class", "input-group");
                __builder.AddAttribute(235, "b-5nta226n1w");
                __builder.OpenElement(236, "input");
                __builder.AddAttribute(237, "type", "text");
                __builder.AddAttribute(238, "class", "form-control");
                __builder.AddAttribute(239, "disabled", !davServerConfig.EnableAnonymousAccess);
                __builder.AddAttribute(240, "placeholder", "/");
                __builder.AddAttribute(241, "value", BindConverter.FormatValue(davServerConfig.AnonymousRootPath, culture: null));
                // A committed edit is stored in AnonymousRootPath and sent through
                // OnAnonymousRootPathChanged. A null value would be sent as "/".
                __builder.AddAttribute(242, "onchange", EventCallback.Factory.CreateBinder(this, RuntimeHelpers.CreateInferredBindSetter<string>(__value => { davServerConfig.AnonymousRootPath = __value; return OnAnonymousRootPathChanged(); }, davServerConfig.AnonymousRootPath), davServerConfig.AnonymousRootPath, culture: null));
                __builder.SetUpdatesAttributeName("value");
                __builder.AddAttribute(243, "b-5nta226n1w");
                __builder.CloseElement();
                __builder.AddMarkupContent(244, "\n                            ");
                __builder.OpenElement(245, "button");
                __builder.AddAttribute(246, "class", "btn btn-outline-secondary");
                // Uses the "AnonymousRootPath" literal, so a picked folder lands in the anonymous
                // root rather than the CloudDrive root.
                __builder.AddAttribute(247, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { OpenFolderSelector(false, "AnonymousRootPath"); }));
                __builder.AddAttribute(248, "disabled", !davServerConfig.EnableAnonymousAccess);
                __builder.AddAttribute(249, "title", Localizer["SelectFolder"].ToString());
                __builder.AddAttribute(250, "type", "button");
                __builder.AddAttribute(251, "b-5nta226n1w");
                __builder.AddMarkupContent(252, "<i class=\"fas fa-folder-open\" b-5nta226n1w></i>");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(253, "\n                    ");
                __builder.OpenElement(254, "div");
                __builder.AddAttribute(255, "class", "form-group");
                __builder.AddAttribute(256, "b-5nta226n1w");
                __builder.OpenElement(257, "label");
                __builder.AddAttribute(258, "class", "checkbox-label");
                __builder.AddAttribute(259, "b-5nta226n1w");
                __builder.OpenElement(260, "input");
                __builder.AddAttribute(261, "type", "checkbox");
                __builder.AddAttribute(262, "disabled", !davServerConfig.EnableAnonymousAccess);
                __builder.AddAttribute(263, "checked", BindConverter.FormatValue(davServerConfig.AnonymousReadOnly, culture: null));
                // Saves AnonymousReadOnly immediately, in the same way as the CloudDrive read-only
                // box.
                __builder.AddAttribute(264, "onchange", EventCallback.Factory.CreateBinder(this, RuntimeHelpers.CreateInferredBindSetter<bool>(__value => { davServerConfig.AnonymousReadOnly = __value; return OnAnonymousReadOnlyChanged(); }, davServerConfig.AnonymousReadOnly), davServerConfig.AnonymousReadOnly, culture: null));
                __builder.SetUpdatesAttributeName("checked");
                __builder.AddAttribute(265, "b-5nta226n1w");
                __builder.CloseElement();
                __builder.AddMarkupContent(266, "\n                            <span class=\"checkmark\" b-5nta226n1w></span>\n                            ");
                __builder.AddContent(267, Localizer["ReadOnlyAccess"]);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(268, "\n                    ");
                __builder.OpenElement(269, "div");
                __builder.AddAttribute(270, "class", "config-warning");
                __builder.AddAttribute(271, "b-5nta226n1w");
                __builder.AddMarkupContent(272, "<i class=\"fas fa-exclamation-triangle\" b-5nta226n1w></i>\n                        ");
                __builder.OpenElement(273, "span");
                __builder.AddAttribute(274, "b-5nta226n1w");
                __builder.AddContent(275, Localizer["AnonymousAccessWarning"]);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(276, "\n\n            \n            ");

                // Access Log Configuration
                __builder.OpenElement(277, "div");
                __builder.AddAttribute(278, "class", "config-card");
                __builder.AddAttribute(279, "b-5nta226n1w");
                __builder.OpenElement(280, "div");
                __builder.AddAttribute(281, "class", "config-header");
                __builder.AddAttribute(282, "b-5nta226n1w");
                __builder.OpenElement(283, "h3");
                __builder.AddAttribute(284, "b-5nta226n1w");
                __builder.AddMarkupContent(285, "<i class=\"fas fa-file-alt\" b-5nta226n1w></i>\n                        ");
                __builder.AddContent(286, Localizer["AccessLogging"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(287, "\n                    ");
                __builder.OpenElement(288, "div");
                __builder.AddAttribute(289, "class", "config-toggle");
                __builder.AddAttribute(290, "b-5nta226n1w");
                __builder.OpenElement(291, "label");
                __builder.AddAttribute(292, "class", "switch");
                __builder.AddAttribute(293, "b-5nta226n1w");
                __builder.OpenElement(294, "input");
                __builder.AddAttribute(295, "type", "checkbox");
                __builder.AddAttribute(296, "checked", BindConverter.FormatValue(davServerConfig.EnableAccessLog, culture: null));
                // Stores EnableAccessLog and then calls OnEnableAccessLogChanged, which sends that
                // one setting.
                __builder.AddAttribute(297, "onchange", EventCallback.Factory.CreateBinder(this, RuntimeHelpers.CreateInferredBindSetter<bool>(__value => { davServerConfig.EnableAccessLog = __value; return OnEnableAccessLogChanged(); }, davServerConfig.EnableAccessLog), davServerConfig.EnableAccessLog, culture: null));
                __builder.SetUpdatesAttributeName("checked");
                __builder.AddAttribute(298, "b-5nta226n1w");
                __builder.CloseElement();
                __builder.AddMarkupContent(299, "\n                            <span class=\"slider\" b-5nta226n1w></span>");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(300, "\n                ");
                __builder.OpenElement(301, "div");
                __builder.AddAttribute(302, "class", "config-content");
                __builder.AddAttribute(303, "b-5nta226n1w");
                __builder.OpenElement(304, "div");
                __builder.AddAttribute(305, "class", "config-info");
                __builder.AddAttribute(306, "b-5nta226n1w");
                __builder.AddMarkupContent(307, "<i class=\"fas fa-info-circle\" b-5nta226n1w></i>\n                        ");
                __builder.OpenElement(308, "span");
                __builder.AddAttribute(309, "b-5nta226n1w");
                __builder.AddContent(310, Localizer["EnableAccessLogInfo"]);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();

                // Users Section
                __builder.OpenElement(311, "div");
                __builder.AddAttribute(312, "class", "users-section");
                __builder.AddAttribute(313, "b-5nta226n1w");
                __builder.OpenElement(314, "div");
                __builder.AddAttribute(315, "class", "users-header");
                __builder.AddAttribute(316, "b-5nta226n1w");
                __builder.OpenElement(317, "h3");
                __builder.AddAttribute(318, "b-5nta226n1w");
                __builder.AddMarkupContent(319, "<i class=\"fas fa-users\" b-5nta226n1w></i>\n                    ");
                __builder.AddContent(320, Localizer["WebDAVUsers"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(321, "\n                ");
                __builder.OpenElement(322, "button");
                __builder.AddAttribute(323, "class", "btn btn-primary");
                // Opens the user modal with no user. If the modal reference has not been captured
                // yet, the click does nothing.
                __builder.AddAttribute(324, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAddUserModal));
                __builder.AddAttribute(325, "disabled", !davServerConfig.DavServerEnabled);
                __builder.AddAttribute(326, "b-5nta226n1w");
                __builder.AddMarkupContent(327, "<i class=\"fas fa-user-plus\" b-5nta226n1w></i>\n                    ");
                __builder.AddContent(328, Localizer["AddUser"]);
                __builder.CloseElement();
                __builder.CloseElement();
                // With a null Users collection, Users?.Count is null and null > 0 is false, so a
                // null list shows the empty state just as an empty one does.
                if (davServerConfig.Users?.Count > 0)
                {
                    __builder.OpenElement(329, "div");
                    __builder.AddAttribute(330, "class", "users-grid");
                    __builder.AddAttribute(331, "b-5nta226n1w");
                    // Each lambda below captures the loop variable. C# foreach gives each
                    // iteration its own variable, so every card's buttons act on their own user.
                    foreach (var user in davServerConfig.Users)
                    {
                        __builder.OpenElement(332, "div");
                        __builder.AddAttribute(333, "class", "user-card");
                        __builder.AddAttribute(334, "b-5nta226n1w");
                        __builder.OpenElement(335, "div");
                        __builder.AddAttribute(336, "class", "user-info");
                        __builder.AddAttribute(337, "b-5nta226n1w");
                        __builder.AddMarkupContent(338, "<div class=\"user-avatar\" b-5nta226n1w><i class=\"fas fa-user\" b-5nta226n1w></i></div>\n                                ");
                        __builder.OpenElement(339, "div");
                        __builder.AddAttribute(340, "class", "user-details");
                        __builder.AddAttribute(341, "b-5nta226n1w");
                        __builder.OpenElement(342, "h4");
                        __builder.AddAttribute(343, "b-5nta226n1w");
                        __builder.AddContent(344, user.UserName);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(345, "\n                                    ");
                        __builder.OpenElement(346, "div");
                        // The status class and icon both come from user.Enabled. For example, a
                        // disabled user gets "user-status disabled" with a times-circle icon.
                        __builder.AddAttribute(347, "class", "user-status " + (user.Enabled ? "enabled" : "disabled"));
                        __builder.AddAttribute(348, "b-5nta226n1w");
                        __builder.OpenElement(349, "i");
                        __builder.AddAttribute(350, "class", "fas " + (user.Enabled ? "fa-check-circle" : "fa-times-circle"));
                        __builder.AddAttribute(351, "b-5nta226n1w");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(352, "\n                                        ");
                        __builder.AddContent(353, user.Enabled ? Localizer["Active"] : Localizer["Inactive"].ToString());
                        __builder.CloseElement();
                        __builder.AddMarkupContent(354, "\n                                    ");
                        __builder.OpenElement(355, "div");
                        __builder.AddAttribute(356, "class", "user-badges");
                        __builder.AddAttribute(357, "b-5nta226n1w");
                        // Exactly one access badge always shows, read-only or read-write. The
                        // guest badge below is added on top of it.
                        if (user.ReadOnly)
                        {
                            __builder.OpenElement(358, "span");
                            __builder.AddAttribute(359, "class", "badge readonly");
                            __builder.AddAttribute(360, "b-5nta226n1w");
                            __builder.AddContent(361, Localizer["ReadOnly"]);
                            __builder.CloseElement();
                        }
                        else
                        {
                            __builder.OpenElement(362, "span");
                            __builder.AddAttribute(363, "class", "badge readwrite");
                            __builder.AddAttribute(364, "b-5nta226n1w");
                            __builder.AddContent(365, Localizer["ReadWrite"]);
                            __builder.CloseElement();
                        }
                        if (user.Guest)
                        {
                            __builder.OpenElement(366, "span");
                            __builder.AddAttribute(367, "class", "badge guest");
                            __builder.AddAttribute(368, "b-5nta226n1w");
                            __builder.AddContent(369, Localizer["Guest"]);
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                        __builder.AddMarkupContent(370, "\n                                    ");
                        __builder.OpenElement(371, "div");
                        __builder.AddAttribute(372, "class", "user-path");
                        __builder.AddAttribute(373, "b-5nta226n1w");
                        __builder.OpenElement(374, "span");
                        __builder.AddAttribute(375, "class", "path-label");
                        __builder.AddAttribute(376, "b-5nta226n1w");
                        __builder.AddContent(377, Localizer["Path"]);
                        __builder.AddContent(378, ":");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(379, "\n                                        ");
                        __builder.OpenElement(380, "code");
                        __builder.AddAttribute(381, "b-5nta226n1w");
                        // Shows RootPath as stored on the user object, with no formatting.
                        __builder.AddContent(382, user.RootPath);
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.AddMarkupContent(383, "\n                            ");
                        __builder.OpenElement(384, "div");
                        __builder.AddAttribute(385, "class", "user-actions");
                        __builder.AddAttribute(386, "b-5nta226n1w");
                        __builder.OpenElement(387, "button");
                        __builder.AddAttribute(388, "class", "btn btn-sm btn-outline-primary");
                        // Hands this user object to the modal. Changes saved there come back
                        // through OnUserSaved as a full reload.
                        __builder.AddAttribute(389, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ShowEditUserModal(user); }));
                        __builder.AddAttribute(390, "title", Localizer["EditUser"].ToString());
                        __builder.AddAttribute(391, "b-5nta226n1w");
                        __builder.AddMarkupContent(392, "<i class=\"fas fa-edit\" b-5nta226n1w></i>");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(393, "\n                                ");
                        __builder.OpenElement(394, "button");
                        // The button style and the icon below show the action: pause for an
                        // enabled user, play for a disabled one.
                        __builder.AddAttribute(395, "class", "btn btn-sm " + (user.Enabled ? "btn-outline-warning" : "btn-outline-success"));
                        // Returns ToggleUserEnabled's Task, so the callback waits for the save
                        // before re-rendering.
                        __builder.AddAttribute(396, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleUserEnabled(user)));
                        __builder.AddAttribute(397, "title", user.Enabled ? Localizer["Disable"] : Localizer["Enable"].ToString());
                        __builder.AddAttribute(398, "b-5nta226n1w");
                        __builder.OpenElement(399, "i");
                        __builder.AddAttribute(400, "class", "fas " + (user.Enabled ? "fa-pause" : "fa-play"));
                        __builder.AddAttribute(401, "b-5nta226n1w");
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.AddMarkupContent(402, "\n                                ");
                        __builder.OpenElement(403, "button");
                        __builder.AddAttribute(404, "class", "btn btn-sm btn-outline-danger");
                        // Only opens the confirmation overlay. Nothing is removed until
                        // ConfirmDelete runs.
                        __builder.AddAttribute(405, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ShowDeleteUserConfirm(user); }));
                        __builder.AddAttribute(406, "title", Localizer["DeleteUser"].ToString());
                        __builder.AddAttribute(407, "b-5nta226n1w");
                        __builder.AddMarkupContent(408, "<i class=\"fas fa-trash\" b-5nta226n1w></i>");
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                else
                {
                    // The empty state repeats the add-user action, disabled under the same
                    // DavServerEnabled rule as the header button.
                    __builder.OpenElement(409, "div");
                    __builder.AddAttribute(410, "class", "empty-state");
                    __builder.AddAttribute(411, "b-5nta226n1w");
                    __builder.AddMarkupContent(412, "<div class=\"empty-icon\" b-5nta226n1w><i class=\"fas fa-users-slash\" b-5nta226n1w></i></div>\n                    ");
                    __builder.OpenElement(413, "h4");
                    __builder.AddAttribute(414, "b-5nta226n1w");
                    __builder.AddContent(415, Localizer["NoWebDAVUsers"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(416, "\n                    ");
                    __builder.OpenElement(417, "p");
                    __builder.AddAttribute(418, "b-5nta226n1w");
                    __builder.AddContent(419, Localizer["NoWebDAVUsersDescription"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(420, "\n                    ");
                    __builder.OpenElement(421, "button");
                    __builder.AddAttribute(422, "class", "btn btn-primary");
                    __builder.AddAttribute(423, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAddUserModal));
                    __builder.AddAttribute(424, "disabled", !davServerConfig.DavServerEnabled);
                    __builder.AddAttribute(425, "b-5nta226n1w");
                    __builder.AddMarkupContent(426, "<i class=\"fas fa-user-plus\" b-5nta226n1w></i>\n                        ");
                    __builder.AddContent(427, Localizer["AddFirstUser"]);
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(428, "\n\n\n");
            // The user modal is always in the tree, whatever the load state, so its reference
            // stays captured across reloads.
            __builder.OpenComponent<CloudDriveModern.Shared.WebDavUserModal>(429);
            // OnUserSaved reloads the whole config, so any list changes the modal caused are
            // shown.
            __builder.AddAttribute(430, "OnUserSaved", RuntimeHelpers.TypeCheck<EventCallback>(EventCallback.Factory.Create(this, OnUserSaved)));
            // Fills webDavUserModal once the component has rendered. Until then the field is null,
            // which is why the show methods use ?.
            __builder.AddComponentReferenceCapture(431, (__value) => {
                webDavUserModal = (CloudDriveModern.Shared.WebDavUserModal)__value;
            }
            );
            __builder.CloseComponent();
            __builder.AddMarkupContent(432, "\n\n\n");
            // The folder picker is also always present. Whether it is visible is controlled
            // entirely by showFolderSelector.
            __builder.OpenComponent<CloudDriveModern.Shared.FolderSelectorModal>(433);
            __builder.AddAttribute(434, "IsVisible", RuntimeHelpers.TypeCheck<bool>(showFolderSelector));
            __builder.AddAttribute(435, "IsLocalFolder", RuntimeHelpers.TypeCheck<bool>(folderSelectorIsLocal));
            // Receives the picked path. Which config field it is saved to depends on
            // currentFolderSelectorTarget, set when the picker was opened.
            __builder.AddAttribute(436, "OnFolderSelected", RuntimeHelpers.TypeCheck<EventCallback<string>>(EventCallback.Factory.Create<string>(this, OnFolderSelected)));
            // Closing just hides the picker. The event callback re-renders this page afterwards,
            // so IsVisible goes back to false.
            __builder.AddAttribute(437, "OnClosed", RuntimeHelpers.TypeCheck<EventCallback>(EventCallback.Factory.Create(this, () => { showFolderSelector = false; })));
            __builder.CloseComponent();
            // The delete overlay exists only while showDeleteConfirm is set, so closing it removes
            // it from the tree entirely.
            if (showDeleteConfirm)
            {
                __builder.OpenElement(438, "div");
                __builder.AddAttribute(439, "class", "modal-overlay");
                // Clicking the dimmed backdrop cancels the delete, just as the close and Cancel
                // buttons do.
                __builder.AddAttribute(440, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDelete));
                __builder.AddAttribute(441, "b-5nta226n1w");
                __builder.OpenElement(442, "div");
                __builder.AddAttribute(443, "class", "confirmation-modal");
                // Stops clicks inside the dialog from bubbling up to the overlay, which would
                // otherwise cancel the delete on any click in the box.
                __builder.AddEventStopPropagationAttribute(444, "onclick", true);
                __builder.AddAttribute(445, "b-5nta226n1w");
                __builder.OpenElement(446, "div");
                __builder.AddAttribute(447, "class", "modal-header");
                __builder.AddAttribute(448, "b-5nta226n1w");
                __builder.OpenElement(449, "h3");
                __builder.AddAttribute(450, "b-5nta226n1w");
                __builder.AddContent(451, Localizer["ConfirmDelete"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(452, "\n                ");
                __builder.OpenElement(453, "button");
                __builder.AddAttribute(454, "class", "modal-close-btn");
                __builder.AddAttribute(455, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDelete));
                __builder.AddAttribute(456, "b-5nta226n1w");
                __builder.AddMarkupContent(457, "<i class=\"fas fa-times\" b-5nta226n1w></i>");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(458, "\n            ");
                __builder.OpenElement(459, "div");
                __builder.AddAttribute(460, "class", "modal-content");
                __builder.AddAttribute(461, "b-5nta226n1w");
                __builder.AddMarkupContent(462, "<div class=\"confirm-icon\" b-5nta226n1w><i class=\"fas fa-exclamation-triangle\" b-5nta226n1w></i></div>\n                ");
                __builder.OpenElement(463, "p");
                __builder.AddAttribute(464, "b-5nta226n1w");
                // The user name is passed as a format argument to the localized message. If
                // userToDelete is null, null is passed.
                __builder.AddContent(465, Localizer["DeleteUserConfirmation", userToDelete?.UserName]);
                __builder.CloseElement();
                __builder.AddMarkupContent(466, "\n                ");
                __builder.OpenElement(467, "div");
                __builder.AddAttribute(468, "class", "modal-actions");
                __builder.AddAttribute(469, "b-5nta226n1w");
                __builder.OpenElement(470, "button");
                __builder.AddAttribute(471, "class", "btn btn-outline-secondary");
                __builder.AddAttribute(472, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDelete));
                __builder.AddAttribute(473, "b-5nta226n1w");
                __builder.AddContent(474, Localizer["Cancel"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(475, "\n                    ");
                __builder.OpenElement(476, "button");
                __builder.AddAttribute(477, "class", "btn btn-danger");
                __builder.AddAttribute(478, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDelete));
                // Disabled while the delete call is running, so the confirm button cannot send the
                // same removal twice.
                __builder.AddAttribute(479, "disabled", isDeletingUser);
                __builder.AddAttribute(480, "b-5nta226n1w");
                if (isDeletingUser)
                {
                    __builder.AddMarkupContent(481, "<i class=\"fas fa-spinner fa-spin\" b-5nta226n1w></i>");
                }
                else
                {
                    __builder.AddMarkupContent(482, "<i class=\"fas fa-trash\" b-5nta226n1w></i>");
                }
                __builder.AddContent(483, Localizer["Delete"]);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }

    /// <summary>
    /// Holds the config from the last load, with local edits written into it. When it is null after
    /// loading, the error view shows.
    /// </summary>
    private CloudDriveSrv.Protos.DavServerConfig? davServerConfig;
    /// <summary>
    /// True from construction, so the first render shows the spinner.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// Set only during a server toggle, and used to disable that button.
    /// </summary>
    private bool isSaving = false;
    /// <summary>
    /// Shows the delete overlay. It is set together with userToDelete and cleared together with it.
    /// </summary>
    private bool showDeleteConfirm = false;
    private bool isDeletingUser = false;
    /// <summary>
    /// The user waiting for delete confirmation. ConfirmDelete reads its UserName for the request
    /// and for the local removal.
    /// </summary>
    private CloudDriveSrv.Protos.DavUser? userToDelete;
    /// <summary>
    /// Names the config field the open folder picker should write to. OnFolderSelected clears it
    /// after handling a pick.
    /// </summary>
    private string? currentFolderSelectorTarget;
    private bool showFolderSelector = false;
    /// <summary>
    /// Passed to the picker as IsLocalFolder. Both current callers set it to false.
    /// </summary>
    private bool folderSelectorIsLocal = false;
    /// <summary>
    /// Captured reference to the user modal, used to call Show with or without a user.
    /// </summary>
    private CloudDriveModern.Shared.WebDavUserModal? webDavUserModal;

    /// <summary>
    /// Runs once per component instance. Because the load is awaited here, the framework renders
    /// once before it finishes, showing the spinner, and again afterwards.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        ViewService.NavigateToView("webdav");
        await LoadWebDAVSettings();
    }

    /// <summary>
    /// Used by the first load, by the retry button and after a user is saved. It always ends with
    /// isLoading cleared and a re-render, whether the call succeeded or threw.
    /// </summary>
    private async Task LoadWebDAVSettings()
    {
        isLoading = true;
        // Renders the spinner before the await. Without this, a retry or a reload after saving
        // would show stale data until the call returned.
        StateHasChanged();

        try
        {
            // On success, replaces the config object entirely, which drops any local edits in the
            // old object.
            davServerConfig = await CloudDriveService.GetDavServerConfigAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error loading WebDAV settings: {ex.Message}");
            // Setting null here makes the next render show the error view with its retry button.
            davServerConfig = null;
        }
        finally
        {
            // In finally, so the spinner is cleared on both the success path and the failure path.
            isLoading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Flips the server on or off. The local flag changes only after the service accepts the
    /// change, so a failed call leaves the display as it was.
    /// </summary>
    private async Task ToggleWebDAVServer()
    {
        // Without a loaded config there is no current state to invert.
        if (davServerConfig == null) return;

        isSaving = true;
        StateHasChanged();

        try
        {
            // Only EnableDavServer is set, so the request carries just the on/off change.
            var request = new CloudDriveSrv.Protos.ModifyDavServerConfigRequest
            {
                EnableDavServer = !davServerConfig.DavServerEnabled
            };

            await CloudDriveService.SetDavServerConfigAsync(request);
            // Runs only if the await above did not throw. The next render then swaps the label,
            // the icon and the URL block.
            davServerConfig.DavServerEnabled = !davServerConfig.DavServerEnabled;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error toggling WebDAV server: {ex.Message}");
            // On failure DavServerEnabled is left unchanged, so the button keeps offering the same
            // action.
            ToastService.ShowError(Localizer["ErrorTogglingWebDAVServer"].ToString(), 5000);
        }
        finally
        {
            // In finally, so the button becomes usable again after both success and failure.
            isSaving = false;
            StateHasChanged();
        }
    }

    // Event handlers for immediate save
    private async Task OnCloudDriveAccountEnabledChanged()
    {
        await OnCloudDriveAccountEnabledChanged(new ChangeEventArgs { Value = davServerConfig?.EnableClouddriveAccount });
    }

    /// <summary>
    /// Forwards the path the binder just stored. A null config gives a null Value, but the overload
    /// returns before using it.
    /// </summary>
    private async Task OnCloudDriveAccountRootPathChanged()
    {
        await OnCloudDriveAccountRootPathChanged(new ChangeEventArgs { Value = davServerConfig?.ClouddriveAccountRootPath });
    }

    /// <summary>
    /// Forwards the CloudDrive read-only flag to its saving overload.
    /// </summary>
    private async Task OnCloudDriveAccountReadOnlyChanged()
    {
        await OnCloudDriveAccountReadOnlyChanged(new ChangeEventArgs { Value = davServerConfig?.ClouddriveAccountReadOnly });
    }

    /// <summary>
    /// Forwards the anonymous access flag, boxed as bool? from the null-conditional read.
    /// </summary>
    private async Task OnAnonymousAccessEnabledChanged()
    {
        await OnAnonymousAccessEnabledChanged(new ChangeEventArgs { Value = davServerConfig?.EnableAnonymousAccess });
    }

    /// <summary>
    /// Forwards the anonymous root path to its saving overload.
    /// </summary>
    private async Task OnAnonymousRootPathChanged()
    {
        await OnAnonymousRootPathChanged(new ChangeEventArgs { Value = davServerConfig?.AnonymousRootPath });
    }

    /// <summary>
    /// Forwards the anonymous read-only flag to its saving overload.
    /// </summary>
    private async Task OnAnonymousReadOnlyChanged()
    {
        await OnAnonymousReadOnlyChanged(new ChangeEventArgs { Value = davServerConfig?.AnonymousReadOnly });
    }

    /// <summary>
    /// Forwards the access log flag to its saving overload.
    /// </summary>
    private async Task OnEnableAccessLogChanged()
    {
        await OnEnableAccessLogChanged(new ChangeEventArgs { Value = davServerConfig?.EnableAccessLog });
    }

    #region Event Handlers for Immediate Save

    /// <summary>
    /// Sends EnableClouddriveAccount alone and then records the sent value in the local config.
    /// When called from the binder, that value is already there.
    /// </summary>
    private async Task OnCloudDriveAccountEnabledChanged(ChangeEventArgs e)
    {
        if (davServerConfig == null) return;

        try
        {
            // Unboxes the event value. A null Value becomes false, so a missing value turns the
            // setting off.
            var enabled = (bool)(e.Value ?? false);
            var request = new CloudDriveSrv.Protos.ModifyDavServerConfigRequest
            {
                EnableClouddriveAccount = enabled
            };

            // Only this one setting is in the request, so the other settings are not changed by
            // this call.
            await CloudDriveService.SetDavServerConfigAsync(request);
            davServerConfig.EnableClouddriveAccount = enabled;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error updating CloudDrive account setting: {ex.Message}");
            ToastService.ShowError(Localizer["ErrorUpdatingSettings"].ToString(), 5000);
        }
    }

    /// <summary>
    /// Sends the CloudDrive root path alone. On failure, only the error toast and a console line
    /// result.
    /// </summary>
    private async Task OnCloudDriveAccountRootPathChanged(ChangeEventArgs e)
    {
        if (davServerConfig == null) return;

        try
        {
            // A null value becomes "/", but an empty string stays empty. For example, clearing the
            // box sends "", while a missing value sends "/".
            var path = e.Value?.ToString() ?? "/";
            var request = new CloudDriveSrv.Protos.ModifyDavServerConfigRequest
            {
                ClouddriveAccountRootPath = path
            };

            await CloudDriveService.SetDavServerConfigAsync(request);
            davServerConfig.ClouddriveAccountRootPath = path;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error updating CloudDrive account root path: {ex.Message}");
            ToastService.ShowError(Localizer["ErrorUpdatingSettings"].ToString(), 5000);
        }
    }

    /// <summary>
    /// Same pattern as the enable handler, for ClouddriveAccountReadOnly.
    /// </summary>
    private async Task OnCloudDriveAccountReadOnlyChanged(ChangeEventArgs e)
    {
        if (davServerConfig == null) return;

        try
        {
            // A null value means not read-only. A boxed true unboxes to true.
            var readOnly = (bool)(e.Value ?? false);
            var request = new CloudDriveSrv.Protos.ModifyDavServerConfigRequest
            {
                ClouddriveAccountReadOnly = readOnly
            };

            await CloudDriveService.SetDavServerConfigAsync(request);
            davServerConfig.ClouddriveAccountReadOnly = readOnly;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error updating CloudDrive account read-only setting: {ex.Message}");
            ToastService.ShowError(Localizer["ErrorUpdatingSettings"].ToString(), 5000);
        }
    }

    /// <summary>
    /// Saves EnableAnonymousAccess on its own. The card's inputs follow the local value that the
    /// binder already set.
    /// </summary>
    private async Task OnAnonymousAccessEnabledChanged(ChangeEventArgs e)
    {
        if (davServerConfig == null) return;

        try
        {
            // The unbox cast needs a boxed bool or null. Null is replaced by false before the
            // cast.
            var enabled = (bool)(e.Value ?? false);
            var request = new CloudDriveSrv.Protos.ModifyDavServerConfigRequest
            {
                EnableAnonymousAccess = enabled
            };

            await CloudDriveService.SetDavServerConfigAsync(request);
            davServerConfig.EnableAnonymousAccess = enabled;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error updating anonymous access setting: {ex.Message}");
            ToastService.ShowError(Localizer["ErrorUpdatingSettings"].ToString(), 5000);
        }
    }

    /// <summary>
    /// Saves AnonymousRootPath on its own, applying the same null-to-"/" rule as the CloudDrive
    /// path.
    /// </summary>
    private async Task OnAnonymousRootPathChanged(ChangeEventArgs e)
    {
        if (davServerConfig == null) return;

        try
        {
            var path = e.Value?.ToString() ?? "/";
            var request = new CloudDriveSrv.Protos.ModifyDavServerConfigRequest
            {
                AnonymousRootPath = path
            };

            await CloudDriveService.SetDavServerConfigAsync(request);
            davServerConfig.AnonymousRootPath = path;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error updating anonymous root path: {ex.Message}");
            ToastService.ShowError(Localizer["ErrorUpdatingSettings"].ToString(), 5000);
        }
    }

    /// <summary>
    /// Saves AnonymousReadOnly on its own, reading it from the boxed event value.
    /// </summary>
    private async Task OnAnonymousReadOnlyChanged(ChangeEventArgs e)
    {
        if (davServerConfig == null) return;

        try
        {
            var readOnly = (bool)(e.Value ?? false);
            var request = new CloudDriveSrv.Protos.ModifyDavServerConfigRequest
            {
                AnonymousReadOnly = readOnly
            };

            await CloudDriveService.SetDavServerConfigAsync(request);
            davServerConfig.AnonymousReadOnly = readOnly;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error updating anonymous read-only setting: {ex.Message}");
            ToastService.ShowError(Localizer["ErrorUpdatingSettings"].ToString(), 5000);
        }
    }

    /// <summary>
    /// Saves EnableAccessLog on its own. Success gives no confirmation; only a failure produces a
    /// toast.
    /// </summary>
    private async Task OnEnableAccessLogChanged(ChangeEventArgs e)
    {
        if (davServerConfig == null) return;

        try
        {
            var enableLog = (bool)(e.Value ?? false);
            var request = new CloudDriveSrv.Protos.ModifyDavServerConfigRequest
            {
                EnableAccessLog = enableLog
            };

            await CloudDriveService.SetDavServerConfigAsync(request);
            davServerConfig.EnableAccessLog = enableLog;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error updating access log setting: {ex.Message}");
            ToastService.ShowError(Localizer["ErrorUpdatingSettings"].ToString(), 5000);
        }
    }

    #endregion

    #region Folder Selector

    /// <summary>
    /// Only sets state. Because it runs inside an event callback, the page re-renders afterwards
    /// and the picker becomes visible with IsLocalFolder set.
    /// </summary>
    private void OpenFolderSelector(bool isLocal, string targetProperty)
    {
        currentFolderSelectorTarget = targetProperty;
        folderSelectorIsLocal = isLocal;
        showFolderSelector = true;
    }

    /// <summary>
    /// Saves a picked folder into whichever root path the picker was opened for, both locally and
    /// on the service.
    /// </summary>
    private async Task OnFolderSelected(string selectedPath)
    {
        // Returns without clearing anything if no target was recorded or no config is loaded.
        if (string.IsNullOrEmpty(currentFolderSelectorTarget) || davServerConfig == null) return;

        try
        {
            var request = new CloudDriveSrv.Protos.ModifyDavServerConfigRequest();

            // The literals must match the strings passed by the two folder buttons. For example,
            // "AnonymousRootPath" fills only AnonymousRootPath, and "ClouddriveAccountRootPath"
            // fills only the CloudDrive path.
            if (currentFolderSelectorTarget == "ClouddriveAccountRootPath")
            {
                request.ClouddriveAccountRootPath = selectedPath;
                // The local config is updated before the service call, so the picked path shows on
                // the next render whether or not the save succeeds.
                davServerConfig.ClouddriveAccountRootPath = selectedPath;
            }
            else if (currentFolderSelectorTarget == "AnonymousRootPath")
            {
                request.AnonymousRootPath = selectedPath;
                davServerConfig.AnonymousRootPath = selectedPath;
            }

            // The request carries just the one path field chosen above.
            await CloudDriveService.SetDavServerConfigAsync(request);
            StateHasChanged();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error updating path: {ex.Message}");
            ToastService.ShowError(Localizer["ErrorUpdatingSettings"].ToString(), 5000);
        }

        // Runs after both success and failure, so the next pick needs a fresh OpenFolderSelector
        // call to set a target.
        currentFolderSelectorTarget = null;
    }
    #endregion

    #region User Management

    /// <summary>
    /// Passes null where the edit path passes a user. With no captured modal, nothing happens.
    /// </summary>
    private void ShowAddUserModal()
    {
        webDavUserModal?.Show(null);
    }

    /// <summary>
    /// Passes the user object from the list to the modal.
    /// </summary>
    private void ShowEditUserModal(CloudDriveSrv.Protos.DavUser user)
    {
        webDavUserModal?.Show(user);
    }

    /// <summary>
    /// Remembers the user and shows the overlay. Nothing is sent to the service here.
    /// </summary>
    private void ShowDeleteUserConfirm(CloudDriveSrv.Protos.DavUser user)
    {
        userToDelete = user;
        showDeleteConfirm = true;
        StateHasChanged();
    }

    /// <summary>
    /// Hides the overlay and forgets the user, so a later ConfirmDelete returns at its guard.
    /// </summary>
    private void CancelDelete()
    {
        showDeleteConfirm = false;
        userToDelete = null;
        StateHasChanged();
    }

    /// <summary>
    /// Removes the user on the service, then from the local list without reloading. The overlay
    /// closes whatever the outcome.
    /// </summary>
    private async Task ConfirmDelete()
    {
        // Guards against confirming after a cancel, which has already cleared userToDelete.
        if (userToDelete == null) return;

        isDeletingUser = true;
        // Renders the spinner on the confirm button before the await.
        StateHasChanged();

        try
        {
            // The service identifies the user by name alone, wrapped in a StringValue message.
            await CloudDriveService.RemoveDavUserAsync(new CloudDriveSrv.Protos.StringValue { Value = userToDelete.UserName });

            // Remove user from local list
            if (davServerConfig?.Users != null)
            {
                // The Users collection is rebuilt in place: copy it to a list, remove the matches,
                // clear it, then add the survivors back. Every entry with the same name goes, so
                // two users both named a would both be removed.
                var users = davServerConfig.Users.ToList();
                // userToDelete is still set here, because the finally block that clears it runs
                // only after this code.
                users.RemoveAll(u => u.UserName == userToDelete.UserName);
                davServerConfig.Users.Clear();
                davServerConfig.Users.AddRange(users);
            }

            // Shown only when the service call did not throw. The local list may be null and left
            // untouched.
            ToastService.ShowSuccess(Localizer["UserDeletedSuccessfully"].ToString(), 5000);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error deleting user: {ex.Message}");
            ToastService.ShowError(Localizer["ErrorDeletingUser"].ToString(), 5000);
        }
        finally
        {
            // In finally, so the spinner stops, the overlay closes and the pending user is
            // forgotten after both success and failure.
            isDeletingUser = false;
            showDeleteConfirm = false;
            userToDelete = null;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Sends the user back with every field copied and only Enabled inverted, so the other settings
    /// are sent unchanged. The local flag flips only after the call succeeds.
    /// </summary>
    private async Task ToggleUserEnabled(CloudDriveSrv.Protos.DavUser user)
    {
        try
        {
            var request = new CloudDriveSrv.Protos.ModifyDavUserRequest
            {
                UserName = user.UserName,
                Password = user.Password,
                RootPath = user.RootPath,
                ReadOnly = user.ReadOnly,
                Enabled = !user.Enabled,
                Guest = user.Guest
            };

            await CloudDriveService.ModifyDavUserAsync(request);
            // Updates the same object shown in the list, so the card's badge, icon and button
            // style change on the next render.
            user.Enabled = !user.Enabled;
            StateHasChanged();

            // Reads the already flipped value. For example, a user who was enabled is now false,
            // so the disabled-successfully message is shown.
            ToastService.ShowSuccess(user.Enabled ? Localizer["UserEnabledSuccessfully"] : Localizer["UserDisabledSuccessfully"].ToString(), 5000);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error toggling user status: {ex.Message}");
            // On failure user.Enabled is untouched, so the card still shows the old state.
            ToastService.ShowError(Localizer["ErrorUpdatingUser"].ToString(), 5000);
        }
    }

    /// <summary>
    /// Called by the user modal after a save. A full reload brings in the added or edited user, and
    /// the spinner shows briefly while it runs.
    /// </summary>
    private async Task OnUserSaved()
    {
        // Reload WebDAV settings to reflect changes
        await LoadWebDAVSettings();
    }

    #endregion

    #region Utility Methods

    /// <summary>
    /// Joins the service base address and the DAV path with exactly one slash. For example, a base
    /// of "X/" and a path of "/dav" give "X" and "dav", producing "X/dav".
    /// </summary>
    private string GetServerUrl()
    {
        // Use the base address from the cloud drive service
        var baseUrl = CloudDriveService.BaseAddress.TrimEnd('/');
        // Extract the DAV path from the config
        var davPath = davServerConfig?.DavServerPath.TrimStart('/');

        // With no config loaded, davPath is null and interpolates as empty, so the result is the
        // base followed by "/".
        return $"{baseUrl}/{davPath}";
    }

    /// <summary>
    /// Copies the displayed URL through the browser and reports the result with a toast.
    /// </summary>
    private async Task CopyServerUrl()
    {
        try
        {
            var serverUrl = GetServerUrl();
            // Any failure in the browser function comes back as an exception, which leads to the
            // error toast instead of the success one.
            await JSRuntime.InvokeVoidAsync("copyToClipboard", serverUrl);
            ToastService.ShowSuccess(Localizer["URLCopiedToClipboard"].ToString(), 5000);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error copying URL to clipboard: {ex.Message}");
            ToastService.ShowError(Localizer["ErrorCopyingURL"].ToString(), 5000);
        }
    }

    #endregion
    
}
}
