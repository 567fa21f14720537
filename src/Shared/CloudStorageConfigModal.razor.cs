/*
 * Shows a modal dialog that loads one cloud account's storage settings, lets the user edit them,
 * and saves them back. When parameters arrive while the dialog is visible, it first makes sure an
 * account status is cached, then fetches the configuration. Proxy settings and the disk-cache size
 * are copied into private form fields, while the other settings are bound straight to the fetched
 * config object. Saving writes the form fields back into that object, sends it, and raises OnSaved
 * and then OnClose. The parent must hide the dialog. Reset replaces the config locally with fixed
 * values, and nothing is sent until the user saves.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using CloudDriveModern.Services;
using CloudDriveModern.Resources;
using CloudDriveSrv.Protos;
using Microsoft.Extensions.Localization;

namespace CloudDriveModern.Shared;

/// <summary>
/// The component is built by hand in BuildRenderTree instead of from Razor markup. It renders
/// nothing while IsVisible is false and never changes its own parameters. State moves between three
/// cases: loading, config loaded, and config missing (failure or not yet loaded). The render method
/// picks one of these from isLoading and config.
/// </summary>
public class CloudStorageConfigModal : ComponentBase
{
    /// <summary>
    /// This is only read here. CloseModal does not clear it, so the parent has to set it to false
    /// in its OnClose handler or the dialog stays on screen.
    /// </summary>
    [Parameter] public bool IsVisible { get; set; }
    /// <summary>
    /// Raised by CloseModal in every path: the overlay click, the close and Cancel buttons, after a
    /// successful save, and before going to the membership view.
    /// </summary>
    [Parameter] public EventCallback OnClose { get; set; }
    /// <summary>
    /// Raised only after SetCloudAPIConfigAsync completes without throwing, and always before
    /// OnClose.
    /// </summary>
    [Parameter] public EventCallback OnSaved { get; set; }
    /// <summary>
    /// Name and UserName identify the account for both the fetch and the save. The Support flags
    /// decide whether the upload-thread and HTTP-download fields render. The default instance means
    /// the header and flag checks have an object to read before the parent supplies one.
    /// </summary>
    [Parameter] public CloudAPI CloudAPI { get; set; } = new CloudAPI();

    /// <summary>
    /// Used only by NavigateToMembership.
    /// </summary>
    [Inject] private ViewService ViewService { get; set; } = null!;
    /// <summary>
    /// Read through its cache by HasDirectLinkRole on every render, and filled by
    /// EnsureAccountStatusLoaded when the cache is empty.
    /// </summary>
    [Inject] private AccountStatusService AccountStatusService { get; set; } = null!;
    /// <summary>
    /// Used only for the browser's alert and confirm dialogs, in SaveConfiguration and
    /// ResetToDefaults.
    /// </summary>
    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
    [Inject] private IStringLocalizer<SharedResources> Localizer { get; set; } = null!;
    /// <summary>
    /// Provides the get and set calls for the configuration. Both calls are keyed by CloudAPI.Name
    /// and CloudAPI.UserName.
    /// </summary>
    [Inject] private CloudDriveService CloudDriveService { get; set; } = null!;

    // Scoped CSS attribute of this component
    private const string ScopeId = "b-wk08vb8yn1";

    /// <summary>
    /// Null means no configuration is loaded. That happens before the first load, after a failed
    /// load, and after CloseModal. While it is null and isLoading is false, the body shows the
    /// error state and the footer hides Reset and Save.
    /// </summary>
    private CloudAPIConfig? config;
    /// <summary>
    /// Set at the start of LoadConfiguration and cleared in its finally block. While true, the body
    /// shows the spinner and OnParametersSetAsync skips starting another load.
    /// </summary>
    private bool isLoading = false;
    /// <summary>
    /// Prevents a second save from starting while one is running. It also disables the Save button
    /// and adds the spinner icon to it.
    /// </summary>
    private bool isSaving = false;
    /// <summary>
    /// Holds the message of the exception that made LoadConfiguration fail. It is shown only in the
    /// error state and reset to empty on each load and on close.
    /// </summary>
    private string errorMessage = "";
    
    // API proxy form fields
    private ProxyType apiProxyType = ProxyType.System;
    /// <summary>
    /// Host, port, username and password are sent only when apiProxyType is Http or Socks5. For
    /// System or Noproxy, UpdateProxySettings stores just the type. The 8080 default matches what
    /// ClearProxySettings restores.
    /// </summary>
    private string apiProxyHost = "";
    private uint apiProxyPort = 8080;
    private string apiProxyUsername = "";
    private string apiProxyPassword = "";
    /// <summary>
    /// Only switches the password input between text and password types. It is reset to hidden on
    /// every load and close.
    /// </summary>
    private bool showApiProxyPassword = false;
    
    // Data proxy form fields
    private ProxyType dataProxyType = ProxyType.System;
    /// <summary>
    /// These follow the same rules as the API proxy fields and are written to config.DataProxy
    /// instead.
    /// </summary>
    private string dataProxyHost = "";
    private uint dataProxyPort = 8080;
    private string dataProxyUsername = "";
    private string dataProxyPassword = "";
    private bool showDataProxyPassword = false;
    
    // File buffer disk cache size fields
    private double displayMaxFileSize = 0; // Value in selected unit
    /// <summary>
    /// The conversion code maps "GB" and "MB" to their multipliers and treats every other value as
    /// KB.
    /// </summary>
    private string maxFileSizeUnit = "MB"; // Unit: KB, MB, GB

    /// <summary>
    /// Each sequence number is a fixed constant tied to its place in the code, so Blazor's diff can
    /// match frames between renders. Gaps in the numbering are allowed. New frames need numbers
    /// that are not already used. Every element carries the ScopeId attribute. The raw markup
    /// strings spell the same attribute out literally, so changing ScopeId also means editing each
    /// of those strings.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Returning here yields an empty tree but leaves config and the form fields as they are.
        // Only CloseModal and LoadConfiguration reset them.
        if (!IsVisible)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-overlay");
        // Clicking the dimmed backdrop closes the dialog without saving, the same as the Cancel
        // button.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
        // The name-only overload adds the attribute with no value. That is the form the scope
        // attribute needs.
        builder.AddAttribute(3, ScopeId);

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "modal-content");
        // Stopping propagation on the content box keeps clicks inside the dialog from reaching the
        // overlay's onclick, which would otherwise close it on any click in a form field.
        builder.AddEventStopPropagationAttribute(6, "onclick", true);
        builder.AddAttribute(7, ScopeId);

        // Header
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "modal-header");
        builder.AddAttribute(10, ScopeId);
        builder.OpenElement(11, "h3");
        builder.AddAttribute(12, "class", "modal-title");
        builder.AddAttribute(13, ScopeId);
        // AddMarkupContent inserts the string as raw HTML without encoding. AddContent, used for
        // the localized and account text, encodes its text.
        builder.AddMarkupContent(14, "<i class=\"fas fa-cog\" b-wk08vb8yn1></i> ");
        builder.AddContent(15, Localizer["ManageCloudStorage"]);
        builder.AddContent(16, " - ");
        // The account name and user name come from the CloudAPI parameter, not from the loaded
        // config, so the header shows them even in the loading and error states.
        builder.AddContent(17, CloudAPI.Name);
        builder.AddContent(18, " (");
        builder.AddContent(19, CloudAPI.UserName);
        builder.AddContent(20, ")");
        builder.CloseElement();
        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "class", "modal-close");
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
        builder.AddAttribute(25, ScopeId);
        builder.AddMarkupContent(26, "<i class=\"fas fa-times\" b-wk08vb8yn1></i>");
        builder.CloseElement();
        builder.CloseElement();

        // Body
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "modal-body");
        builder.AddAttribute(30, ScopeId);
        // Exactly one of the three bodies renders: the spinner while loading, the form when config
        // is present, or the error state otherwise.
        if (isLoading)
        {
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "loading-container");
            builder.AddAttribute(33, ScopeId);
            builder.AddMarkupContent(34, "<div class=\"loading-spinner\" b-wk08vb8yn1></div>");
            builder.OpenElement(35, "p");
            builder.AddAttribute(36, ScopeId);
            builder.AddContent(37, Localizer["LoadingConfiguration"]);
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (config != null)
        {
            builder.OpenElement(38, "form");
            // Submitting the form calls the same SaveConfiguration as the Save button. Pressing
            // Enter in a text or number field can therefore save the configuration. The
            // prevent-default on the next line stops the browser from also posting and reloading
            // the page.
            builder.AddAttribute(39, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SaveConfiguration));
            builder.AddEventPreventDefaultAttribute(40, "onsubmit", true);
            builder.AddAttribute(41, ScopeId);

            // Performance settings
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "config-section");
            builder.AddAttribute(44, ScopeId);
            builder.OpenElement(45, "h4");
            builder.AddAttribute(46, "class", "section-title");
            builder.AddAttribute(47, ScopeId);
            builder.AddContent(48, Localizer["PerformanceSettings"]);
            builder.CloseElement();

            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "form-group");
            builder.AddAttribute(52, ScopeId);
            builder.OpenElement(53, "label");
            builder.AddAttribute(54, "for", "maxDownloadThreads");
            builder.AddAttribute(55, ScopeId);
            builder.AddContent(56, Localizer["MaxDownloadThreads"]);
            builder.AddContent(57, ":");
            builder.CloseElement();
            builder.OpenElement(59, "input");
            builder.AddAttribute(60, "type", "number");
            builder.AddAttribute(61, "id", "maxDownloadThreads");
            builder.AddAttribute(62, "min", "1");
            builder.AddAttribute(63, "max", "32");
            builder.AddAttribute(64, "class", "form-control");
            // The uint is formatted with the invariant culture so the number input always gets
            // plain digits, whatever the UI culture is.
            builder.AddAttribute(65, "value", BindConverter.FormatValue<uint>(config.MaxDownloadThreads, CultureInfo.InvariantCulture));
            // The binder writes the parsed value directly into config, so the edit lives only in
            // memory until Save. Text that does not parse as a uint, such as -1 or 2.5, keeps the
            // existing value. The min and max attributes only guide the browser's spinner and are
            // not checked here.
            builder.AddAttribute(66, "onchange", EventCallback.Factory.CreateBinder<uint>(this, (uint value) => config!.MaxDownloadThreads = value, config.MaxDownloadThreads, CultureInfo.InvariantCulture));
            // Tells the renderer that the onchange binder updates value. Blazor can then keep the
            // DOM value in step with the field when it re-renders.
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(67, ScopeId);
            builder.CloseElement();
            builder.OpenElement(69, "small");
            builder.AddAttribute(70, "class", "form-help");
            builder.AddAttribute(71, ScopeId);
            builder.AddContent(72, Localizer["MaxDownloadThreadsHelp"]);
            builder.CloseElement();
            builder.CloseElement();

            // When CloudAPI does not support multi-threaded uploading, the field is not rendered.
            // config.MaxUploadThreads is then sent back exactly as it was loaded.
            if (CloudAPI.SupportMultiThreadUploading)
            {
                builder.OpenElement(73, "div");
                builder.AddAttribute(74, "class", "form-group");
                builder.AddAttribute(75, ScopeId);
                builder.OpenElement(76, "label");
                builder.AddAttribute(77, "for", "maxUploadThreads");
                builder.AddAttribute(78, ScopeId);
                builder.AddContent(79, Localizer["MaxUploadThreads"]);
                builder.AddContent(80, ":");
                builder.CloseElement();
                builder.OpenElement(82, "input");
                builder.AddAttribute(83, "type", "number");
                builder.AddAttribute(84, "id", "maxUploadThreads");
                builder.AddAttribute(85, "min", "1");
                builder.AddAttribute(86, "max", "32");
                builder.AddAttribute(87, "class", "form-control");
                builder.AddAttribute(88, "value", BindConverter.FormatValue<uint>(config.MaxUploadThreads, CultureInfo.InvariantCulture));
                builder.AddAttribute(89, "onchange", EventCallback.Factory.CreateBinder<uint>(this, (uint value) => config!.MaxUploadThreads = value, config.MaxUploadThreads, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.AddAttribute(90, ScopeId);
                builder.CloseElement();
                builder.OpenElement(92, "small");
                builder.AddAttribute(93, "class", "form-help");
                builder.AddAttribute(94, ScopeId);
                builder.AddContent(95, Localizer["MaxUploadThreadsHelp"]);
                builder.CloseElement();
                builder.CloseElement();
            }

            // This flag comes from the CloudAPI parameter. The direct-link block below is gated by
            // a flag on the loaded config instead.
            if (CloudAPI.SupportHttpDownload)
            {
                builder.OpenElement(96, "div");
                builder.AddAttribute(97, "class", "form-group");
                builder.AddAttribute(98, ScopeId);
                builder.OpenElement(99, "label");
                builder.AddAttribute(100, "class", "checkbox-label");
                builder.AddAttribute(101, ScopeId);
                builder.OpenElement(102, "input");
                builder.AddAttribute(103, "type", "checkbox");
                // A bool checkbox is formatted and parsed without a culture, so null is passed for
                // the culture argument.
                builder.AddAttribute(104, "checked", BindConverter.FormatValue(config.UseHttpDownload, null));
                builder.AddAttribute(105, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => config!.UseHttpDownload = value, config.UseHttpDownload, null));
                builder.SetUpdatesAttributeName("checked");
                builder.AddAttribute(106, ScopeId);
                builder.CloseElement();
                builder.AddMarkupContent(107, " <span class=\"checkmark\" b-wk08vb8yn1></span> ");
                builder.AddContent(108, Localizer["UseHttpDownload"]);
                builder.CloseElement();
                builder.OpenElement(110, "small");
                builder.AddAttribute(111, "class", "form-help");
                builder.AddAttribute(112, ScopeId);
                builder.AddContent(113, Localizer["UseHttpDownloadHelp"]);
                builder.CloseElement();
                builder.CloseElement();
            }

            // The direct-link option appears only when the loaded configuration reports support
            // for it, regardless of the CloudAPI flags.
            if (config.SupportDirectDownloadUrl)
            {
                builder.OpenElement(114, "div");
                builder.AddAttribute(115, "class", "form-group");
                builder.AddAttribute(116, ScopeId);
                builder.OpenElement(117, "label");
                builder.AddAttribute(118, "class", "checkbox-label");
                builder.AddAttribute(119, ScopeId);
                builder.OpenElement(120, "input");
                builder.AddAttribute(121, "type", "checkbox");
                // Without the direct_link role, the checkbox still shows the stored value but
                // cannot be changed, so config.SupportDirectLink is saved unchanged.
                // HasDirectLinkRole reads the cached status on each of its three calls in this
                // block.
                builder.AddAttribute(122, "disabled", !HasDirectLinkRole());
                builder.AddAttribute(123, "checked", BindConverter.FormatValue(config.SupportDirectLink, null));
                builder.AddAttribute(124, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => config!.SupportDirectLink = value, config.SupportDirectLink, null));
                builder.SetUpdatesAttributeName("checked");
                builder.AddAttribute(125, ScopeId);
                builder.CloseElement();
                builder.AddMarkupContent(126, " <span class=\"checkmark\" b-wk08vb8yn1></span> ");
                builder.AddContent(127, Localizer["SupportDirectLink"]);
                builder.CloseElement();
                builder.OpenElement(129, "small");
                builder.AddAttribute(130, "class", "form-help");
                builder.AddAttribute(131, ScopeId);
                builder.AddContent(132, Localizer["SupportDirectLinkHelp"]);
                builder.CloseElement();

                // This check and the negated one below split on the same result, so either the
                // warning or the upgrade notice renders under the checkbox, never both.
                if (HasDirectLinkRole())
                {
                    builder.OpenElement(133, "div");
                    builder.AddAttribute(134, "class", "warning-notice");
                    builder.AddAttribute(135, ScopeId);
                    builder.OpenElement(136, "div");
                    builder.AddAttribute(137, "class", "warning-notice-content");
                    builder.AddAttribute(138, ScopeId);
                    builder.AddMarkupContent(139, "<i class=\"fas fa-exclamation-triangle\" b-wk08vb8yn1></i> ");
                    builder.OpenElement(140, "span");
                    builder.AddAttribute(141, ScopeId);
                    builder.AddContent(142, Localizer["SupportDirectLinkWarning"]);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }

                if (!HasDirectLinkRole())
                {
                    builder.OpenElement(143, "div");
                    builder.AddAttribute(144, "class", "upgrade-notice");
                    builder.AddAttribute(145, ScopeId);
                    builder.OpenElement(146, "div");
                    builder.AddAttribute(147, "class", "upgrade-notice-content");
                    builder.AddAttribute(148, ScopeId);
                    builder.AddMarkupContent(149, "<i class=\"fas fa-lock\" b-wk08vb8yn1></i> ");
                    builder.OpenElement(150, "span");
                    builder.AddAttribute(151, ScopeId);
                    builder.AddContent(152, Localizer["DirectLinkRequiresPlan"]);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(154, "button");
                    builder.AddAttribute(155, "type", "button");
                    builder.AddAttribute(156, "class", "btn-upgrade");
                    // The upgrade button closes the dialog and then switches to the membership
                    // view. Unsaved edits are discarded.
                    builder.AddAttribute(157, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateToMembership));
                    builder.AddAttribute(158, ScopeId);
                    builder.AddMarkupContent(159, "<i class=\"fas fa-crown\" b-wk08vb8yn1></i> ");
                    builder.AddContent(160, Localizer["Upgrade Plan"]);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                // Closes the direct-link form-group opened at the start of this block. The next
                // CloseElement ends the performance config-section.
                builder.CloseElement();
            }
            builder.CloseElement();

            // Buffer settings
            builder.OpenElement(162, "div");
            builder.AddAttribute(163, "class", "config-section");
            builder.AddAttribute(164, ScopeId);
            builder.OpenElement(165, "h4");
            builder.AddAttribute(166, "class", "section-title");
            builder.AddAttribute(167, ScopeId);
            builder.AddContent(168, Localizer["BufferSettings"]);
            builder.CloseElement();

            // Only MinReadLengthKB, MaxBufferPoolSizeMB and the disk-cache settings are editable
            // in this section. Other config properties, such as MaxReadLengthKB or
            // DefaultReadLengthKB, are not on the form and pass through the save unchanged.
            builder.OpenElement(170, "div");
            builder.AddAttribute(171, "class", "form-group");
            builder.AddAttribute(172, ScopeId);
            builder.OpenElement(173, "label");
            builder.AddAttribute(174, "for", "minReadLengthKB");
            builder.AddAttribute(175, ScopeId);
            builder.AddContent(176, Localizer["MinReadLengthKB"]);
            builder.AddContent(177, ":");
            builder.CloseElement();
            builder.OpenElement(179, "input");
            builder.AddAttribute(180, "type", "number");
            builder.AddAttribute(181, "id", "minReadLengthKB");
            builder.AddAttribute(182, "min", "1");
            builder.AddAttribute(183, "max", "10240");
            builder.AddAttribute(184, "class", "form-control");
            builder.AddAttribute(185, "value", BindConverter.FormatValue<ulong>(config.MinReadLengthKB, CultureInfo.InvariantCulture));
            // This works like the thread-count binders but parses a ulong. Non-numeric or negative
            // input keeps the previous value.
            builder.AddAttribute(186, "onchange", EventCallback.Factory.CreateBinder<ulong>(this, (ulong value) => config!.MinReadLengthKB = value, config.MinReadLengthKB, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(187, ScopeId);
            builder.CloseElement();
            builder.OpenElement(189, "small");
            builder.AddAttribute(190, "class", "form-help");
            builder.AddAttribute(191, ScopeId);
            builder.AddContent(192, Localizer["MinReadLengthKBHelp"]);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(194, "div");
            builder.AddAttribute(195, "class", "form-group");
            builder.AddAttribute(196, ScopeId);
            builder.OpenElement(197, "label");
            builder.AddAttribute(198, "for", "maxBufferPoolSizeMB");
            builder.AddAttribute(199, ScopeId);
            builder.AddContent(200, Localizer["MaxBufferPoolSizeMB"]);
            builder.AddContent(201, ":");
            builder.CloseElement();
            builder.OpenElement(203, "input");
            builder.AddAttribute(204, "type", "number");
            builder.AddAttribute(205, "id", "maxBufferPoolSizeMB");
            builder.AddAttribute(206, "min", "1");
            builder.AddAttribute(207, "max", "10240");
            builder.AddAttribute(208, "class", "form-control");
            builder.AddAttribute(209, "value", BindConverter.FormatValue<ulong>(config.MaxBufferPoolSizeMB, CultureInfo.InvariantCulture));
            builder.AddAttribute(210, "onchange", EventCallback.Factory.CreateBinder<ulong>(this, (ulong value) => config!.MaxBufferPoolSizeMB = value, config.MaxBufferPoolSizeMB, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(211, ScopeId);
            builder.CloseElement();
            builder.OpenElement(213, "small");
            builder.AddAttribute(214, "class", "form-help");
            builder.AddAttribute(215, ScopeId);
            builder.AddContent(216, Localizer["MaxBufferPoolSizeMBHelp"]);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(218, "div");
            builder.AddAttribute(219, "class", "form-group");
            builder.AddAttribute(220, ScopeId);
            builder.OpenElement(221, "label");
            builder.AddAttribute(222, "class", "checkbox-label");
            builder.AddAttribute(223, ScopeId);
            builder.OpenElement(224, "input");
            builder.AddAttribute(225, "type", "checkbox");
            builder.AddAttribute(226, "checked", BindConverter.FormatValue(config.FileBufferDiskCacheEnabled, null));
            // Toggling this checkbox re-renders the size input below, because the input's disabled
            // attribute is computed from this value.
            builder.AddAttribute(227, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => config!.FileBufferDiskCacheEnabled = value, config.FileBufferDiskCacheEnabled, null));
            builder.SetUpdatesAttributeName("checked");
            builder.AddAttribute(228, ScopeId);
            builder.CloseElement();
            builder.AddMarkupContent(229, " <span class=\"checkmark\" b-wk08vb8yn1></span> ");
            builder.AddContent(230, Localizer["FileBufferDiskCacheEnabled"]);
            builder.CloseElement();
            builder.OpenElement(232, "small");
            builder.AddAttribute(233, "class", "form-help");
            builder.AddAttribute(234, ScopeId);
            builder.AddContent(235, Localizer["FileBufferDiskCacheEnabledHelp"]);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(237, "div");
            builder.AddAttribute(238, "class", "form-group");
            builder.AddAttribute(239, ScopeId);
            builder.OpenElement(240, "label");
            builder.AddAttribute(241, "for", "fileBufferDiskCacheMaxFileSize");
            builder.AddAttribute(242, ScopeId);
            builder.AddContent(243, Localizer["FileBufferDiskCacheMaxFileSize"]);
            builder.AddContent(244, ":");
            builder.CloseElement();
            builder.OpenElement(246, "div");
            builder.AddAttribute(247, "class", "disk-cache-size-field");
            builder.AddAttribute(248, ScopeId);
            builder.OpenElement(249, "input");
            builder.AddAttribute(250, "type", "number");
            builder.AddAttribute(251, "id", "fileBufferDiskCacheMaxFileSize");
            builder.AddAttribute(252, "min", "0");
            builder.AddAttribute(253, "step", "0.01");
            builder.AddAttribute(254, "class", "form-control");
            // The size input is disabled only while the disk cache is off. Its display value is
            // still converted back to bytes and saved in that state.
            builder.AddAttribute(255, "disabled", !config.FileBufferDiskCacheEnabled);
            // This shows the value in the currently selected unit. For example, a stored 1572864
            // bytes appears as 1.5 with MB active.
            builder.AddAttribute(256, "value", BindConverter.FormatValue(displayMaxFileSize, CultureInfo.InvariantCulture));
            // The binder updates only displayMaxFileSize. The byte value in config stays unchanged
            // until SetMaxFileSizeUnit or UpdateProxySettings converts it.
            builder.AddAttribute(257, "onchange", EventCallback.Factory.CreateBinder(this, (double value) => displayMaxFileSize = value, displayMaxFileSize, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(258, ScopeId);
            builder.CloseElement();
            builder.OpenElement(260, "div");
            builder.AddAttribute(261, "class", "disk-cache-unit-group");
            builder.AddAttribute(262, ScopeId);
            builder.OpenElement(263, "button");
            builder.AddAttribute(264, "type", "button");
            // The active class marks the current unit. The inactive buttons keep a trailing space
            // in their class string, which has no effect.
            builder.AddAttribute(265, "class", "disk-cache-unit-btn " + (maxFileSizeUnit == "KB" ? "active" : ""));
            // Each unit button passes its unit string to SetMaxFileSizeUnit. That method converts
            // the current number to bytes before switching, so the size in bytes is kept and not
            // reinterpreted.
            builder.AddAttribute(266, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMaxFileSizeUnit("KB")));
            builder.AddAttribute(267, ScopeId);
            builder.AddContent(268, Localizer["ByteUnitKB"]);
            builder.CloseElement();
            builder.AddMarkupContent(269, " ");
            builder.OpenElement(270, "button");
            builder.AddAttribute(271, "type", "button");
            builder.AddAttribute(272, "class", "disk-cache-unit-btn " + (maxFileSizeUnit == "MB" ? "active" : ""));
            builder.AddAttribute(273, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMaxFileSizeUnit("MB")));
            builder.AddAttribute(274, ScopeId);
            builder.AddContent(275, Localizer["ByteUnitMB"]);
            builder.CloseElement();
            builder.AddMarkupContent(276, " ");
            builder.OpenElement(277, "button");
            builder.AddAttribute(278, "type", "button");
            builder.AddAttribute(279, "class", "disk-cache-unit-btn " + (maxFileSizeUnit == "GB" ? "active" : ""));
            builder.AddAttribute(280, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMaxFileSizeUnit("GB")));
            builder.AddAttribute(281, ScopeId);
            builder.AddContent(282, Localizer["ByteUnitGB"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(284, "small");
            builder.AddAttribute(285, "class", "form-help");
            builder.AddAttribute(286, ScopeId);
            builder.AddContent(287, Localizer["FileBufferDiskCacheMaxFileSizeHelp"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Proxy settings
            builder.OpenElement(289, "div");
            builder.AddAttribute(290, "class", "config-section");
            builder.AddAttribute(291, ScopeId);
            builder.OpenElement(292, "h4");
            builder.AddAttribute(293, "class", "section-title");
            builder.AddAttribute(294, ScopeId);
            builder.AddContent(295, Localizer["ProxySettings"]);
            builder.CloseElement();

            // API proxy
            builder.OpenElement(297, "div");
            builder.AddAttribute(298, "class", "proxy-section");
            builder.AddAttribute(299, ScopeId);
            builder.OpenElement(300, "h5");
            builder.AddAttribute(301, ScopeId);
            builder.AddContent(302, Localizer["APIProxy"]);
            builder.CloseElement();
            builder.OpenElement(304, "div");
            builder.AddAttribute(305, "class", "proxy-form");
            builder.AddAttribute(306, ScopeId);
            builder.OpenElement(307, "div");
            builder.AddAttribute(308, "class", "form-group");
            builder.AddAttribute(309, ScopeId);
            builder.OpenElement(310, "label");
            builder.AddAttribute(311, "for", "apiProxyType");
            builder.AddAttribute(312, ScopeId);
            builder.AddContent(313, Localizer["ProxyType"]);
            builder.AddContent(314, ":");
            builder.CloseElement();
            builder.OpenElement(316, "select");
            builder.AddAttribute(317, "id", "apiProxyType");
            builder.AddAttribute(318, "class", "form-control");
            // The select's value is the enum's name text. Each option's value is also an enum
            // value rendered as its name, and the binder parses the chosen name back into a
            // ProxyType.
            builder.AddAttribute(319, "value", BindConverter.FormatValue<ProxyType>(apiProxyType, null));
            builder.AddAttribute(320, "onchange", EventCallback.Factory.CreateBinder<ProxyType>(this, (ProxyType value) => apiProxyType = value, apiProxyType, null));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(321, ScopeId);
            builder.OpenElement(322, "option");
            builder.AddAttribute(323, "value", ProxyType.System);
            builder.AddAttribute(324, ScopeId);
            builder.AddContent(325, Localizer["SystemProxy"]);
            builder.CloseElement();
            builder.OpenElement(327, "option");
            builder.AddAttribute(328, "value", ProxyType.Noproxy);
            builder.AddAttribute(329, ScopeId);
            builder.AddContent(330, Localizer["NoProxy"]);
            builder.CloseElement();
            builder.OpenElement(332, "option");
            builder.AddAttribute(333, "value", ProxyType.Http);
            builder.AddAttribute(334, ScopeId);
            builder.AddContent(335, Localizer["HttpProxy"]);
            builder.CloseElement();
            builder.OpenElement(337, "option");
            builder.AddAttribute(338, "value", ProxyType.Socks5);
            builder.AddAttribute(339, ScopeId);
            builder.AddContent(340, Localizer["Socks5Proxy"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Host, port and credential inputs exist only for Http and Socks5. If the user
            // switches back to System or No proxy, the typed values stay in the private fields
            // until close or reload, but UpdateProxySettings does not save them.
            if (apiProxyType == ProxyType.Http || apiProxyType == ProxyType.Socks5)
            {
                builder.OpenElement(341, "div");
                builder.AddAttribute(342, "class", "proxy-details");
                builder.AddAttribute(343, ScopeId);
                builder.OpenElement(344, "div");
                builder.AddAttribute(345, "class", "form-row");
                builder.AddAttribute(346, ScopeId);
                builder.OpenElement(347, "div");
                builder.AddAttribute(348, "class", "form-group");
                builder.AddAttribute(349, ScopeId);
                builder.OpenElement(350, "label");
                builder.AddAttribute(351, "for", "apiProxyHost");
                builder.AddAttribute(352, ScopeId);
                builder.AddContent(353, Localizer["Host"]);
                builder.AddContent(354, ":");
                builder.CloseElement();
                builder.OpenElement(356, "input");
                builder.AddAttribute(357, "type", "text");
                builder.AddAttribute(358, "id", "apiProxyHost");
                builder.AddAttribute(359, "class", "form-control");
                builder.AddAttribute(360, "value", BindConverter.FormatValue(apiProxyHost, null));
                builder.AddAttribute(361, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => apiProxyHost = value, apiProxyHost, null));
                builder.SetUpdatesAttributeName("value");
                builder.AddAttribute(362, ScopeId);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(364, "div");
                builder.AddAttribute(365, "class", "form-group");
                builder.AddAttribute(366, ScopeId);
                builder.OpenElement(367, "label");
                builder.AddAttribute(368, "for", "apiProxyPort");
                builder.AddAttribute(369, ScopeId);
                builder.AddContent(370, Localizer["Port"]);
                builder.AddContent(371, ":");
                builder.CloseElement();
                builder.OpenElement(373, "input");
                builder.AddAttribute(374, "type", "number");
                builder.AddAttribute(375, "id", "apiProxyPort");
                builder.AddAttribute(376, "min", "1");
                builder.AddAttribute(377, "max", "65535");
                builder.AddAttribute(378, "class", "form-control");
                builder.AddAttribute(379, "value", BindConverter.FormatValue<uint>(apiProxyPort, CultureInfo.InvariantCulture));
                // The port is parsed as a uint. Values above 65535 are accepted by the binder,
                // because the max attribute only limits the spinner.
                builder.AddAttribute(380, "onchange", EventCallback.Factory.CreateBinder<uint>(this, (uint value) => apiProxyPort = value, apiProxyPort, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.AddAttribute(381, ScopeId);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(383, "div");
                builder.AddAttribute(384, "class", "form-row");
                builder.AddAttribute(385, ScopeId);
                builder.OpenElement(386, "div");
                builder.AddAttribute(387, "class", "form-group");
                builder.AddAttribute(388, ScopeId);
                builder.OpenElement(389, "label");
                builder.AddAttribute(390, "for", "apiProxyUsername");
                builder.AddAttribute(391, ScopeId);
                builder.AddContent(392, Localizer["Username"]);
                builder.AddContent(393, " (");
                builder.AddContent(394, Localizer["Optional"]);
                builder.AddContent(395, "):");
                builder.CloseElement();
                builder.OpenElement(397, "input");
                builder.AddAttribute(398, "type", "text");
                builder.AddAttribute(399, "id", "apiProxyUsername");
                builder.AddAttribute(400, "class", "form-control");
                // The fields start read-only, which browsers generally do not autofill, and the
                // inline onfocus handler removes readonly once the user clicks in. Together with
                // autocomplete set to new-password, this keeps saved login details from appearing
                // in the proxy fields.
                builder.AddAttribute(401, "autocomplete", "new-password");
                builder.AddAttribute(402, "readonly");
                builder.AddAttribute(403, "onfocus", "this.removeAttribute('readonly');");
                builder.AddAttribute(404, "value", BindConverter.FormatValue(apiProxyUsername, null));
                builder.AddAttribute(405, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => apiProxyUsername = value, apiProxyUsername, null));
                builder.SetUpdatesAttributeName("value");
                builder.AddAttribute(406, ScopeId);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(408, "div");
                builder.AddAttribute(409, "class", "form-group");
                builder.AddAttribute(410, ScopeId);
                builder.OpenElement(411, "label");
                builder.AddAttribute(412, "for", "apiProxyPassword");
                builder.AddAttribute(413, ScopeId);
                builder.AddContent(414, Localizer["Password"]);
                builder.AddContent(415, " (");
                builder.AddContent(416, Localizer["Optional"]);
                builder.AddContent(417, "):");
                builder.CloseElement();
                builder.OpenElement(419, "div");
                builder.AddAttribute(420, "class", "password-input-container");
                builder.AddAttribute(421, ScopeId);
                builder.OpenElement(422, "input");
                // The input type follows the eye toggle, so the same value shows as plain text or
                // masked without being re-entered.
                builder.AddAttribute(423, "type", showApiProxyPassword ? "text" : "password");
                builder.AddAttribute(424, "id", "apiProxyPassword");
                builder.AddAttribute(425, "class", "form-control");
                builder.AddAttribute(426, "autocomplete", "new-password");
                builder.AddAttribute(427, "readonly");
                builder.AddAttribute(428, "onfocus", "this.removeAttribute('readonly');");
                builder.AddAttribute(429, "value", BindConverter.FormatValue(apiProxyPassword, null));
                builder.AddAttribute(430, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => apiProxyPassword = value, apiProxyPassword, null));
                builder.SetUpdatesAttributeName("value");
                builder.AddAttribute(431, ScopeId);
                builder.CloseElement();
                builder.OpenElement(433, "button");
                builder.AddAttribute(434, "type", "button");
                builder.AddAttribute(435, "class", "password-toggle-btn");
                // The lambda only flips the flag. Because it runs as an EventCallback, Blazor
                // re-renders afterward and the input type and eye icon update.
                builder.AddAttribute(436, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showApiProxyPassword = !showApiProxyPassword));
                builder.AddAttribute(437, ScopeId);
                builder.OpenElement(438, "i");
                builder.AddAttribute(439, "class", "fas " + (showApiProxyPassword ? "fa-eye-slash" : "fa-eye"));
                builder.AddAttribute(440, ScopeId);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // Data proxy
            builder.OpenElement(442, "div");
            builder.AddAttribute(443, "class", "proxy-section");
            builder.AddAttribute(444, ScopeId);
            builder.OpenElement(445, "h5");
            builder.AddAttribute(446, ScopeId);
            builder.AddContent(447, Localizer["DataProxy"]);
            builder.CloseElement();
            builder.OpenElement(449, "div");
            builder.AddAttribute(450, "class", "proxy-form");
            builder.AddAttribute(451, ScopeId);
            builder.OpenElement(452, "div");
            builder.AddAttribute(453, "class", "form-group");
            builder.AddAttribute(454, ScopeId);
            builder.OpenElement(455, "label");
            builder.AddAttribute(456, "for", "dataProxyType");
            builder.AddAttribute(457, ScopeId);
            builder.AddContent(458, Localizer["ProxyType"]);
            builder.AddContent(459, ":");
            builder.CloseElement();
            builder.OpenElement(461, "select");
            builder.AddAttribute(462, "id", "dataProxyType");
            builder.AddAttribute(463, "class", "form-control");
            builder.AddAttribute(464, "value", BindConverter.FormatValue<ProxyType>(dataProxyType, null));
            builder.AddAttribute(465, "onchange", EventCallback.Factory.CreateBinder<ProxyType>(this, (ProxyType value) => dataProxyType = value, dataProxyType, null));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(466, ScopeId);
            builder.OpenElement(467, "option");
            builder.AddAttribute(468, "value", ProxyType.System);
            builder.AddAttribute(469, ScopeId);
            builder.AddContent(470, Localizer["SystemProxy"]);
            builder.CloseElement();
            builder.OpenElement(472, "option");
            builder.AddAttribute(473, "value", ProxyType.Noproxy);
            builder.AddAttribute(474, ScopeId);
            builder.AddContent(475, Localizer["NoProxy"]);
            builder.CloseElement();
            builder.OpenElement(477, "option");
            builder.AddAttribute(478, "value", ProxyType.Http);
            builder.AddAttribute(479, ScopeId);
            builder.AddContent(480, Localizer["HttpProxy"]);
            builder.CloseElement();
            builder.OpenElement(482, "option");
            builder.AddAttribute(483, "value", ProxyType.Socks5);
            builder.AddAttribute(484, ScopeId);
            builder.AddContent(485, Localizer["Socks5Proxy"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // The data proxy uses the same show/hide rule and field handling as the API proxy,
            // with its own set of fields.
            if (dataProxyType == ProxyType.Http || dataProxyType == ProxyType.Socks5)
            {
                builder.OpenElement(486, "div");
                builder.AddAttribute(487, "class", "proxy-details");
                builder.AddAttribute(488, ScopeId);
                builder.OpenElement(489, "div");
                builder.AddAttribute(490, "class", "form-row");
                builder.AddAttribute(491, ScopeId);
                builder.OpenElement(492, "div");
                builder.AddAttribute(493, "class", "form-group");
                builder.AddAttribute(494, ScopeId);
                builder.OpenElement(495, "label");
                builder.AddAttribute(496, "for", "dataProxyHost");
                builder.AddAttribute(497, ScopeId);
                builder.AddContent(498, Localizer["Host"]);
                builder.AddContent(499, ":");
                builder.CloseElement();
                builder.OpenElement(501, "input");
                builder.AddAttribute(502, "type", "text");
                builder.AddAttribute(503, "id", "dataProxyHost");
                builder.AddAttribute(504, "class", "form-control");
                builder.AddAttribute(505, "value", BindConverter.FormatValue(dataProxyHost, null));
                builder.AddAttribute(506, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => dataProxyHost = value, dataProxyHost, null));
                builder.SetUpdatesAttributeName("value");
                builder.AddAttribute(507, ScopeId);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(509, "div");
                builder.AddAttribute(510, "class", "form-group");
                builder.AddAttribute(511, ScopeId);
                builder.OpenElement(512, "label");
                builder.AddAttribute(513, "for", "dataProxyPort");
                builder.AddAttribute(514, ScopeId);
                builder.AddContent(515, Localizer["Port"]);
                builder.AddContent(516, ":");
                builder.CloseElement();
                builder.OpenElement(518, "input");
                builder.AddAttribute(519, "type", "number");
                builder.AddAttribute(520, "id", "dataProxyPort");
                builder.AddAttribute(521, "min", "1");
                builder.AddAttribute(522, "max", "65535");
                builder.AddAttribute(523, "class", "form-control");
                builder.AddAttribute(524, "value", BindConverter.FormatValue<uint>(dataProxyPort, CultureInfo.InvariantCulture));
                builder.AddAttribute(525, "onchange", EventCallback.Factory.CreateBinder<uint>(this, (uint value) => dataProxyPort = value, dataProxyPort, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.AddAttribute(526, ScopeId);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(528, "div");
                builder.AddAttribute(529, "class", "form-row");
                builder.AddAttribute(530, ScopeId);
                builder.OpenElement(531, "div");
                builder.AddAttribute(532, "class", "form-group");
                builder.AddAttribute(533, ScopeId);
                builder.OpenElement(534, "label");
                builder.AddAttribute(535, "for", "dataProxyUsername");
                builder.AddAttribute(536, ScopeId);
                builder.AddContent(537, Localizer["Username"]);
                builder.AddContent(538, " (");
                builder.AddContent(539, Localizer["Optional"]);
                builder.AddContent(540, "):");
                builder.CloseElement();
                builder.OpenElement(542, "input");
                builder.AddAttribute(543, "type", "text");
                builder.AddAttribute(544, "id", "dataProxyUsername");
                builder.AddAttribute(545, "class", "form-control");
                builder.AddAttribute(546, "autocomplete", "new-password");
                builder.AddAttribute(547, "readonly");
                // This is the same read-only-until-focus handling as the API proxy username field.
                builder.AddAttribute(548, "onfocus", "this.removeAttribute('readonly');");
                builder.AddAttribute(549, "value", BindConverter.FormatValue(dataProxyUsername, null));
                builder.AddAttribute(550, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => dataProxyUsername = value, dataProxyUsername, null));
                builder.SetUpdatesAttributeName("value");
                builder.AddAttribute(551, ScopeId);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(553, "div");
                builder.AddAttribute(554, "class", "form-group");
                builder.AddAttribute(555, ScopeId);
                builder.OpenElement(556, "label");
                builder.AddAttribute(557, "for", "dataProxyPassword");
                builder.AddAttribute(558, ScopeId);
                builder.AddContent(559, Localizer["Password"]);
                builder.AddContent(560, " (");
                builder.AddContent(561, Localizer["Optional"]);
                builder.AddContent(562, "):");
                builder.CloseElement();
                builder.OpenElement(564, "div");
                builder.AddAttribute(565, "class", "password-input-container");
                builder.AddAttribute(566, ScopeId);
                builder.OpenElement(567, "input");
                builder.AddAttribute(568, "type", showDataProxyPassword ? "text" : "password");
                builder.AddAttribute(569, "id", "dataProxyPassword");
                builder.AddAttribute(570, "class", "form-control");
                builder.AddAttribute(571, "autocomplete", "new-password");
                builder.AddAttribute(572, "readonly");
                builder.AddAttribute(573, "onfocus", "this.removeAttribute('readonly');");
                builder.AddAttribute(574, "value", BindConverter.FormatValue(dataProxyPassword, null));
                builder.AddAttribute(575, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => dataProxyPassword = value, dataProxyPassword, null));
                builder.SetUpdatesAttributeName("value");
                builder.AddAttribute(576, ScopeId);
                builder.CloseElement();
                builder.OpenElement(578, "button");
                builder.AddAttribute(579, "type", "button");
                builder.AddAttribute(580, "class", "password-toggle-btn");
                builder.AddAttribute(581, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showDataProxyPassword = !showDataProxyPassword));
                builder.AddAttribute(582, ScopeId);
                builder.OpenElement(583, "i");
                builder.AddAttribute(584, "class", "fas " + (showDataProxyPassword ? "fa-eye-slash" : "fa-eye"));
                builder.AddAttribute(585, ScopeId);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            // Closes, in order, the data proxy-form, the data proxy-section, the proxy settings
            // config-section and the form.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // Reached when nothing is loading and config is null. That happens after a failed
            // fetch, or if the parent keeps IsVisible true after CloseModal has cleared config.
            builder.OpenElement(586, "div");
            builder.AddAttribute(587, "class", "error-state");
            builder.AddAttribute(588, ScopeId);
            builder.AddMarkupContent(589, "<div class=\"error-icon\" b-wk08vb8yn1><i class=\"fas fa-exclamation-triangle\" b-wk08vb8yn1></i></div>");
            builder.OpenElement(590, "h3");
            builder.AddAttribute(591, ScopeId);
            builder.AddContent(592, Localizer["ErrorLoadingConfiguration"]);
            builder.CloseElement();
            builder.OpenElement(594, "p");
            builder.AddAttribute(595, ScopeId);
            // This shows the exception message from LoadConfiguration. It is empty when config
            // became null through CloseModal rather than a failure.
            builder.AddContent(596, errorMessage);
            builder.CloseElement();
            builder.CloseElement();
        }
        // Closes the modal-body, so the footer below renders in all three body states.
        builder.CloseElement();

        // Footer
        builder.OpenElement(598, "div");
        builder.AddAttribute(599, "class", "modal-footer");
        builder.AddAttribute(600, ScopeId);
        builder.OpenElement(601, "button");
        builder.AddAttribute(602, "type", "button");
        builder.AddAttribute(603, "class", "btn btn-secondary");
        builder.AddAttribute(604, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
        builder.AddAttribute(605, ScopeId);
        builder.AddContent(606, Localizer["Cancel"]);
        builder.CloseElement();
        // Reset and Save need a config object, so only Cancel appears while loading or in the
        // error state.
        if (config != null)
        {
            builder.OpenElement(607, "button");
            builder.AddAttribute(608, "type", "button");
            builder.AddAttribute(609, "class", "btn btn-outline");
            // Blazor omits a bool attribute whose value is false, so this renders no disabled
            // attribute at all.
            builder.AddAttribute(610, "disabled", false);
            builder.AddAttribute(611, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetToDefaults));
            builder.AddAttribute(612, ScopeId);
            builder.AddContent(613, Localizer["ResetToDefaults"]);
            builder.CloseElement();
            builder.AddMarkupContent(614, " ");
            builder.OpenElement(615, "button");
            builder.AddAttribute(616, "type", "button");
            builder.AddAttribute(617, "class", "btn btn-primary");
            // This button has type button, not submit, so it calls SaveConfiguration through
            // onclick instead of the form's onsubmit. Both paths land in the same guarded method.
            builder.AddAttribute(618, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveConfiguration));
            builder.AddAttribute(619, "disabled", isSaving);
            builder.AddAttribute(620, ScopeId);
            if (isSaving)
            {
                builder.AddMarkupContent(621, "<i class=\"fas fa-spinner fa-spin\" b-wk08vb8yn1></i>");
            }
            builder.AddContent(622, Localizer["SaveChanges"]);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// This runs on first render and again each time the parent passes parameters while the dialog
    /// is visible. Each run fetches the configuration again and replaces config and the form
    /// fields, which discards edits not yet saved. Account status is loaded first so
    /// HasDirectLinkRole finds it cached when the form first renders.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (IsVisible && !isLoading)
        {
            // Ensure account status is loaded
            await EnsureAccountStatusLoaded();
            await LoadConfiguration();
        }
    }

    /// <summary>
    /// The server is called only when nothing is cached, and then with a forced refresh. Any
    /// exception is logged and swallowed. HasDirectLinkRole then finds no cached status and returns
    /// false, so the direct-link option stays disabled while the rest of the dialog works.
    /// </summary>
    private async Task EnsureAccountStatusLoaded()
    {
        try
        {
            // Check if we have cached account status
            var cachedStatus = AccountStatusService.GetCachedAccountStatus();
            if (cachedStatus == null)
            {
                // Load account status if not cached (force refresh to ensure fresh data)
                Console.WriteLine("[CloudStorageConfigModal] Account status not cached, fetching from server...");
                // The returned status is not used here. HasDirectLinkRole reads status only
                // through GetCachedAccountStatus.
                await AccountStatusService.GetAccountStatusAsync(true);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] CloudStorageConfigModal: Failed to load account status: {ex.Message}");
            // Continue even if account status fails to load
        }
    }

    private async Task LoadConfiguration()
    {
        try
        {
            // The flag is set before the first await. A parameter update that arrives during the
            // fetch then sees isLoading and does not start a second load.
            isLoading = true;
            errorMessage = "";
            
            // 清除代理设置缓存
            ClearProxySettings();
            
            // Re-rendering before the await shows the spinner while the request is in flight.
            StateHasChanged();

            // Fetch configuration from server
            var configResult = await CloudDriveService.GetCloudAPIConfigAsync(CloudAPI?.Name ?? "", CloudAPI?.UserName ?? "");
            config = configResult;
            
            // Initialize proxy settings from configuration
            LoadProxySettings();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] Failed to load configuration: {ex.Message}");
            errorMessage = ex.Message;
            // Clearing config makes the body show the error state and hides Reset and Save.
            config = null;
        }
        finally
        {
            // The finally block ends loading and re-renders after both success and failure. The
            // form or the error state then replaces the spinner.
            isLoading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Only the proxy fields are reset here. displayMaxFileSize and maxFileSizeUnit are set
    /// separately by ConvertMaxFileSizeToDisplayUnits or ResetToDefaults.
    /// </summary>
    private void ClearProxySettings()
    {
        // 重置所有代理设置字段
        apiProxyType = ProxyType.System;
        apiProxyHost = "";
        apiProxyPort = 8080;
        apiProxyUsername = "";
        apiProxyPassword = "";
        showApiProxyPassword = false;
        
        dataProxyType = ProxyType.System;
        dataProxyHost = "";
        dataProxyPort = 8080;
        dataProxyUsername = "";
        dataProxyPassword = "";
        showDataProxyPassword = false;
    }

    /// <summary>
    /// Each proxy is copied only when present. A missing proxy leaves its fields as they were,
    /// which after ClearProxySettings means System with empty host and port 8080. Null strings
    /// become empty so the text bindings never get null.
    /// </summary>
    private void LoadProxySettings()
    {
        // Initialize API proxy fields from configuration
        if (config?.ApiProxy != null)
        {
            apiProxyType = config.ApiProxy.ProxyType;
            apiProxyHost = config.ApiProxy.Host ?? "";
            // The port is copied as stored. A stored 0 shows as 0 even though the input's min is
            // 1.
            apiProxyPort = config.ApiProxy.Port;
            apiProxyUsername = config.ApiProxy.Username ?? "";
            apiProxyPassword = config.ApiProxy.Password ?? "";
        }
        
        // Initialize data proxy fields from configuration
        if (config?.DataProxy != null)
        {
            dataProxyType = config.DataProxy.ProxyType;
            dataProxyHost = config.DataProxy.Host ?? "";
            dataProxyPort = config.DataProxy.Port;
            dataProxyUsername = config.DataProxy.Username ?? "";
            dataProxyPassword = config.DataProxy.Password ?? "";
        }
        
        // Initialize file buffer disk cache size fields from configuration
        ConvertMaxFileSizeToDisplayUnits();
    }

    /// <summary>
    /// Picks the largest binary unit in which the size is at least 1, and rounds to two decimals.
    /// For example, 3221225472 bytes gives 3 GB, 1572864 gives 1.5 MB and 512000 gives 500 KB.
    /// </summary>
    private void ConvertMaxFileSizeToDisplayUnits()
    {
        // A zero size, or no config, shows as 0 in MB, the same state ResetToDefaults sets.
        if (config == null || config.FileBufferDiskCacheMaxFileSize == 0)
        {
            displayMaxFileSize = 0;
            maxFileSizeUnit = "MB";
            return;
        }

        // Convert from bytes to appropriate unit
        if (config.FileBufferDiskCacheMaxFileSize >= 1024 * 1024 * 1024) // GB
        {
            displayMaxFileSize = Math.Round(config.FileBufferDiskCacheMaxFileSize / (1024.0 * 1024.0 * 1024.0), 2);
            maxFileSizeUnit = "GB";
        }
        else if (config.FileBufferDiskCacheMaxFileSize >= 1024 * 1024) // MB
        {
            displayMaxFileSize = Math.Round(config.FileBufferDiskCacheMaxFileSize / (1024.0 * 1024.0), 2);
            maxFileSizeUnit = "MB";
        }
        else // KB
        {
            // Sizes below 1 MB land here, including those under 1 KB. For example, 1000 bytes
            // shows as 0.98 KB.
            displayMaxFileSize = Math.Round(config.FileBufferDiskCacheMaxFileSize / 1024.0, 2);
            maxFileSizeUnit = "KB";
        }
    }

    /// <summary>
    /// Multiplies the displayed number by its unit and rounds to whole bytes. For example, 1.5 MB
    /// gives 1572864. Because the display was rounded to two decimals, a round trip can shift the
    /// bytes: 1000000 bytes shows as 976.56 KB and converts back to 999997.
    /// </summary>
    private void UpdateMaxFileSizeFromDisplay()
    {
        if (config == null)
            return;

        // Convert from display units back to bytes
        double multiplier = maxFileSizeUnit switch
        {
            "GB" => 1024.0 * 1024.0 * 1024.0,
            "MB" => 1024.0 * 1024.0,
            _ => 1024.0 // KB
        };
        
        double bytesDouble = displayMaxFileSize * multiplier;
        // Zero or negative products store 0. Positive values are rounded before the cast, so 1.5
        // KB gives exactly 1536 bytes.
        config.FileBufferDiskCacheMaxFileSize = bytesDouble <= 0 ? 0 : (ulong)Math.Round(bytesDouble);
    }

    /// <summary>
    /// Keeps the size in bytes and changes only how it is shown. The typed number is first
    /// converted to bytes in the old unit, then shown again in the new one.
    /// </summary>
    private void SetMaxFileSizeUnit(string unit)
    {
        // Clicking the unit that is already active does nothing. The value is not round-tripped
        // and is not rounded again.
        if (maxFileSizeUnit == unit)
            return;

        // Update max file size from current display value before switching unit
        UpdateMaxFileSizeFromDisplay();
        
        maxFileSizeUnit = unit;
        
        // Update display value based on new unit and current byte value
        if (config != null)
        {
            // This table must stay the same as the one in UpdateMaxFileSizeFromDisplay, or
            // switching units would change the byte value.
            double multiplier = maxFileSizeUnit switch
            {
                "GB" => 1024.0 * 1024.0 * 1024.0,
                "MB" => 1024.0 * 1024.0,
                _ => 1024.0
            };
            
            // For example, 1536 KB becomes 1572864 bytes and then shows as 1.5 MB. A size under
            // 0.005 of the new unit shows as 0, and that 0 is what a later save converts back to
            // bytes.
            displayMaxFileSize = Math.Round(config.FileBufferDiskCacheMaxFileSize / multiplier, 2);
        }
        
        // The call comes from a button EventCallback, which re-renders on its own afterward. This
        // explicit call just repeats that.
        StateHasChanged();
    }

    /// <summary>
    /// Copies every privately held form field into config: the disk-cache size and both proxies.
    /// SaveConfiguration calls it right before sending, because these fields are not bound to
    /// config directly.
    /// </summary>
    private void UpdateProxySettings()
    {
        if (config == null)
            return;
            
        // Update maximum file size from display fields
        UpdateMaxFileSizeFromDisplay();
            
        // Update API proxy settings
        if (apiProxyType == ProxyType.System || apiProxyType == ProxyType.Noproxy)
        {
            // For System and No proxy, a new ProxyInfo carries only the type. Any host, port or
            // credentials the config held before are not kept.
            config.ApiProxy = new ProxyInfo { ProxyType = apiProxyType };
        }
        else
        {
            // For Http and Socks5, all five fields are sent as typed. An empty username or
            // password is sent as an empty string.
            config.ApiProxy = new ProxyInfo
            {
                ProxyType = apiProxyType,
                Host = apiProxyHost,
                Port = apiProxyPort,
                Username = apiProxyUsername,
                Password = apiProxyPassword
            };
        }
        
        // Update data proxy settings
        if (dataProxyType == ProxyType.System || dataProxyType == ProxyType.Noproxy)
        {
            config.DataProxy = new ProxyInfo { ProxyType = dataProxyType };
        }
        else
        {
            config.DataProxy = new ProxyInfo
            {
                ProxyType = dataProxyType,
                Host = dataProxyHost,
                Port = dataProxyPort,
                Username = dataProxyUsername,
                Password = dataProxyPassword
            };
        }
    }

    /// <summary>
    /// Runs from the Save button and from form submit. It validates nothing beyond the parsing done
    /// by the binders, and it sends the whole config object, including settings that are not on the
    /// form.
    /// </summary>
    private async Task SaveConfiguration()
    {
        // The isSaving check stops a second save, for example Enter followed by a click, from
        // starting while the first is still awaiting the server.
        if (config == null || isSaving || CloudAPI == null)
            return;

        try
        {
            isSaving = true;
            // Re-renders before the await so the Save button shows disabled with its spinner
            // during the request.
            StateHasChanged();

            // Update proxy settings from form fields
            UpdateProxySettings();

            // Save configuration to server
            await CloudDriveService.SetCloudAPIConfigAsync(CloudAPI.Name, CloudAPI.UserName, config);
            
            // Notify parent that save was successful
            await OnSaved.InvokeAsync();
            
            // Close modal
            await CloseModal();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] Exception while saving configuration: {ex.Message}");
            // On failure the dialog stays open and config keeps the user's edits, so Save can be
            // tried again. The alert text is fixed English around the exception message.
            await JSRuntime.InvokeVoidAsync("alert", $"An error occurred while saving: {ex.Message}");
        }
        finally
        {
            // This runs after both success and failure, so the Save button is enabled again
            // whenever the dialog is next shown.
            isSaving = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Nothing is sent to the server. The defaults replace the in-memory config and take effect
    /// only if the user then saves. Cancelling the browser's confirm leaves everything untouched.
    /// </summary>
    private async Task ResetToDefaults()
    {
        var confirmed = await JSRuntime.InvokeAsync<bool>("confirm", 
            "Reset all settings to default values?");
        
        if (!confirmed)
            return;

        // A new object replaces the loaded one. Any property not set here, such as
        // SupportDirectLink or SupportDirectDownloadUrl, takes the value a new CloudAPIConfig
        // starts with instead of the server's value.
        config = new CloudAPIConfig
        {
            MaxDownloadThreads = 4,
            MaxUploadThreads = 2,
            MinReadLengthKB = 64,
            MaxReadLengthKB = 1024,
            DefaultReadLengthKB = 256,
            MaxBufferPoolSizeMB = 512,
            FileBufferDiskCacheEnabled = false,
            FileBufferDiskCacheMaxFileSize = 0,
            MaxQueriesPerSecond = 2.0,
            ForceIpv4 = false,
            CustomUserAgent = "",
            ApiProxy = new ProxyInfo { ProxyType = ProxyType.System },
            DataProxy = new ProxyInfo { ProxyType = ProxyType.System }
        };
        
        // Update display fields
        displayMaxFileSize = 0;
        maxFileSizeUnit = "MB";
        
        // Update proxy form fields to match defaults
        LoadProxySettings();
        
        StateHasChanged();
    }

    /// <summary>
    /// Discards the loaded config, any unsaved edits and the proxy fields, then raises OnClose. It
    /// does not change IsVisible. The parent must hide the dialog, otherwise the empty state shows
    /// the error view until the parent passes parameters again and triggers a reload.
    /// </summary>
    private async Task CloseModal()
    {
        config = null;
        errorMessage = "";
        isLoading = false;
        isSaving = false;
        
        // 清除代理设置缓存
        ClearProxySettings();
        
        await OnClose.InvokeAsync();
    }

    // Check if user has enable_direct_link role
    private bool HasDirectLinkRole()
    {
        // This reads only the cache and never fetches. If EnsureAccountStatusLoaded failed or has
        // not run, the result is false.
        var accountStatus = AccountStatusService.GetCachedAccountStatus();
        if (accountStatus == null)
            return false;

        // If AccountRoles is null, the null-conditional makes directLinkRole null, which the next
        // check treats as no role.
        var directLinkRole = accountStatus.AccountRoles
            ?.FirstOrDefault(r => r.RoleName == "enable_direct_link");
        
        if (directLinkRole == null)
            return false;

        // A role that has no value counts as granted. One with a value counts only when the value
        // is positive. For example, Value 1 gives true, while Value 0 gives false.
        return !directLinkRole.HasValue || directLinkRole.Value > 0;
    }

    // Navigate to membership view for upgrade
    private async Task NavigateToMembership()
    {
        // The dialog is closed first, so OnClose reaches the parent before the view changes to
        // membership.
        await CloseModal();
        ViewService.NavigateToView("membership");
    }
}
