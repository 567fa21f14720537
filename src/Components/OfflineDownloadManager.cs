/*
 * Blazor component that shows a modal listing one page of offline download tasks for CurrentPath.
 * It also shows a quota bar, per-row and batch remove and restart actions, clearing by status
 * filter, and paging. LoadOfflineFiles is the single fetch path: it requests currentPage from
 * CloudDriveService, replaces offlineFiles, the status and the page counters, and clears the
 * selection. Paging, refresh, retry, clearing and restarting all end by calling it. Selection is
 * kept in selectedFiles as InfoHash strings and drives the batch buttons, row highlighting and the
 * select-all checkbox, whose indeterminate state is pushed through JavaScript after each render.
 * Each remove, clear or restart takes two steps: a Show method stores the pending target and sets
 * a flag that switches a dialog's CSS class, then a Confirm method makes the service call and
 * resets that state through the matching Close method.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Extensions.Localization;
using CloudDriveModern.Services;
using CloudDriveModern.Resources;
using CloudDriveSrv.Protos;

namespace CloudDriveModern.Components;

/// <summary>
/// All view state lives in private fields of the component. The parent controls visibility through
/// IsVisible and the folder through CurrentPath, and it is told to close through OnClose. The
/// markup below reads those fields on every render, and the event handlers change them and request
/// renders with StateHasChanged.
/// </summary>
public class OfflineDownloadManager : ComponentBase, IDisposable
{
    /// <summary>
    /// Builds the main modal and the three confirmation dialogs from the current field values on
    /// every render. The first integer of each builder call is a sequence number that Blazor's
    /// diffing uses to match frames between renders. Each call site keeps one fixed, unique number,
    /// so a new element needs new literal numbers. Computing or reusing numbers would make the
    /// renderer match the wrong frames.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        // The modal is always in the render tree, and IsVisible only switches its class between
        // show and hidden. Its DOM, including the captured select-all checkbox, therefore stays in
        // place while it is hidden.
        __builder.AddAttribute(1, "class", "offline-manager-modal " + (IsVisible ? "show" : "hidden"));
        __builder.AddAttribute(2, "b-s1xggin9xp");
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "modal-overlay");
        // Clicking the backdrop overlay calls CloseModal, which only notifies the parent. The
        // component never clears IsVisible itself, so the modal stays shown until the parent
        // passes false.
        __builder.AddAttribute(5, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseModal));
        __builder.AddAttribute(6, "b-s1xggin9xp");
        __builder.CloseElement();
        __builder.AddMarkupContent(7, "\n    ");
        __builder.OpenElement(8, "div");
        __builder.AddAttribute(9, "class", "modal-container");
        // Clicks inside the dialog container stop propagating here, so they do not bubble out to
        // the container's ancestor elements.
        __builder.AddEventStopPropagationAttribute(10, "onclick", true);
        __builder.AddAttribute(11, "b-s1xggin9xp");
        __builder.OpenElement(12, "div");
        __builder.AddAttribute(13, "class", "modal-header");
        __builder.AddAttribute(14, "b-s1xggin9xp");
        __builder.OpenElement(15, "div");
        __builder.AddAttribute(16, "class", "header-left");
        __builder.AddAttribute(17, "b-s1xggin9xp");
        __builder.AddMarkupContent(18, "<div class=\"header-icon\" b-s1xggin9xp><i class=\"fas fa-cloud-download-alt\" b-s1xggin9xp></i></div>\n                ");
        __builder.OpenElement(19, "div");
        __builder.AddAttribute(20, "class", "header-info");
        __builder.AddAttribute(21, "b-s1xggin9xp");
        __builder.OpenElement(22, "h4");
        __builder.AddAttribute(23, "class", "modal-title");
        __builder.AddAttribute(24, "b-s1xggin9xp");
        // Every visible text goes through Localizer, so the keys used here and below must exist in
        // SharedResources for translated text to appear.
        __builder.AddContent(25, Localizer["OfflineDownloadManager"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(26, "\n            ");
        __builder.OpenElement(27, "div");
        __builder.AddAttribute(28, "class", "header-right");
        __builder.AddAttribute(29, "b-s1xggin9xp");
        // The quota widget and the clear menu appear only after a load has returned a status.
        // Before the first successful load, or while every load has failed, the header holds just
        // the refresh and close buttons.
        if (offlineStatus != null)
        {
            __builder.OpenElement(30, "div");
            __builder.AddAttribute(31, "class", "status-summary");
            __builder.AddAttribute(32, "b-s1xggin9xp");
            __builder.OpenElement(33, "div");
            __builder.AddAttribute(34, "class", "quota-widget");
            __builder.AddAttribute(35, "b-s1xggin9xp");
            __builder.OpenElement(36, "div");
            __builder.AddAttribute(37, "class", "quota-progress-bar");
            __builder.AddAttribute(38, "b-s1xggin9xp");
            __builder.OpenElement(39, "div");
            __builder.AddAttribute(40, "class", "quota-progress-fill");
            // The bar width is the share of Total not covered by Quota, formatted with the
            // invariant culture so the CSS value always has a dot. For example, Total 100 and
            // Quota 30 give (100 - 30) / 100 * 100 = 70.0%, and GetQuotaGradientColor(70) picks
            // the yellow-ending gradient. With Total 0 the width is 0, the green band is used, and
            // no division happens.
            __builder.AddAttribute(41, "style", "width: " + (offlineStatus.Total > 0 ? ((double)(offlineStatus.Total - offlineStatus.Quota) / offlineStatus.Total * 100).ToString("F1", System.Globalization.CultureInfo.InvariantCulture) : "0") + "%; background: " + GetQuotaGradientColor(offlineStatus.Total > 0 ? (double)(offlineStatus.Total - offlineStatus.Quota) / offlineStatus.Total * 100 : 0) + ";");
            __builder.AddAttribute(42, "b-s1xggin9xp");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(43, "\n                            ");
            __builder.OpenElement(44, "div");
            __builder.AddAttribute(45, "class", "quota-content");
            __builder.AddAttribute(46, "b-s1xggin9xp");
            __builder.OpenElement(47, "span");
            __builder.AddAttribute(48, "class", "quota-label");
            __builder.AddAttribute(49, "b-s1xggin9xp");
            __builder.AddContent(50, Localizer["Quota"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(51, "\n                                 ");
            __builder.OpenElement(52, "span");
            __builder.AddAttribute(53, "class", "quota-values");
            __builder.AddAttribute(54, "b-s1xggin9xp");
            __builder.OpenElement(55, "span");
            __builder.AddAttribute(56, "class", "quota-used");
            __builder.AddAttribute(57, "b-s1xggin9xp");
            // The raw Quota and Total values are shown as returned by the server, with no byte
            // formatting.
            __builder.AddContent(58, offlineStatus.Quota);
            __builder.CloseElement();
            __builder.AddMarkupContent(59, "\n                                     ");
            __builder.AddMarkupContent(60, "<span class=\"quota-separator\" b-s1xggin9xp>/</span>\n                                     ");
            __builder.OpenElement(61, "span");
            __builder.AddAttribute(62, "class", "quota-total");
            __builder.AddAttribute(63, "b-s1xggin9xp");
            __builder.AddContent(64, offlineStatus.Total);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(65, "\n                        ");
            __builder.OpenElement(66, "div");
            __builder.AddAttribute(67, "class", "ms-2 d-flex gap-1");
            __builder.AddAttribute(68, "b-s1xggin9xp");
            __builder.OpenElement(69, "div");
            __builder.AddAttribute(70, "class", "btn-group");
            __builder.AddAttribute(71, "b-s1xggin9xp");
            __builder.OpenElement(72, "button");
            __builder.AddAttribute(73, "class", "btn btn-sm btn-outline-light dropdown-toggle clear-btn");
            // The menu opens through Bootstrap's dropdown behaviour, selected by data-bs-toggle,
            // and not through component state. No field records whether the menu is open.
            __builder.AddAttribute(74, "data-bs-toggle", "dropdown");
            __builder.AddAttribute(75, "b-s1xggin9xp");
            __builder.AddMarkupContent(76, "<i class=\"fas fa-broom me-1\" b-s1xggin9xp></i>\n                                    ");
            __builder.OpenElement(77, "span");
            __builder.AddAttribute(78, "class", "btn-text");
            __builder.AddAttribute(79, "b-s1xggin9xp");
            __builder.AddContent(80, Localizer["Clear"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(81, "\n                                ");
            __builder.OpenElement(82, "ul");
            __builder.AddAttribute(83, "class", "dropdown-menu");
            __builder.AddAttribute(84, "b-s1xggin9xp");
            __builder.OpenElement(85, "li");
            __builder.AddAttribute(86, "b-s1xggin9xp");
            __builder.OpenElement(87, "a");
            __builder.AddAttribute(88, "class", "dropdown-item");
            // Each menu item only opens the clear confirmation with its filter. Nothing is cleared
            // until ConfirmClear runs from that dialog.
            __builder.AddAttribute(89, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ShowClearConfirmation(CloudDriveSrv.Protos.ClearOfflineFileRequest.Types.Filter.All)));
            __builder.AddAttribute(90, "b-s1xggin9xp");
            __builder.AddContent(91, Localizer["All"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(92, "\n                                    ");
            __builder.OpenElement(93, "li");
            __builder.AddAttribute(94, "b-s1xggin9xp");
            __builder.OpenElement(95, "a");
            __builder.AddAttribute(96, "class", "dropdown-item");
            __builder.AddAttribute(97, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ShowClearConfirmation(CloudDriveSrv.Protos.ClearOfflineFileRequest.Types.Filter.Finished)));
            __builder.AddAttribute(98, "b-s1xggin9xp");
            __builder.AddContent(99, Localizer["Completed"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(100, "\n                                    ");
            __builder.OpenElement(101, "li");
            __builder.AddAttribute(102, "b-s1xggin9xp");
            __builder.OpenElement(103, "a");
            __builder.AddAttribute(104, "class", "dropdown-item");
            __builder.AddAttribute(105, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ShowClearConfirmation(CloudDriveSrv.Protos.ClearOfflineFileRequest.Types.Filter.Error)));
            __builder.AddAttribute(106, "b-s1xggin9xp");
            __builder.AddContent(107, Localizer["Error"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(108, "\n                                    ");
            __builder.OpenElement(109, "li");
            __builder.AddAttribute(110, "b-s1xggin9xp");
            __builder.OpenElement(111, "a");
            __builder.AddAttribute(112, "class", "dropdown-item");
            __builder.AddAttribute(113, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ShowClearConfirmation(CloudDriveSrv.Protos.ClearOfflineFileRequest.Types.Filter.Downloading)));
            __builder.AddAttribute(114, "b-s1xggin9xp");
            __builder.AddContent(115, Localizer["Downloading"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // The header refresh button appears in every content state, including loading and error.
        // It reloads currentPage without resetting it to the first page.
        __builder.OpenElement(116, "button");
        __builder.AddAttribute(117, "class", "header-tool-btn refresh-btn");
        __builder.AddAttribute(118, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, RefreshList));
        __builder.AddAttribute(119, "title", Localizer["Refresh"]);
        __builder.AddAttribute(120, "aria-label", Localizer["Refresh"]);
        __builder.AddAttribute(121, "b-s1xggin9xp");
        __builder.AddMarkupContent(122, "<i class=\"fas fa-sync-alt\" b-s1xggin9xp></i>");
        __builder.CloseElement();
        __builder.AddMarkupContent(123, "\n                ");
        // The close button and the backdrop share CloseModal, so both leave the decision to hide
        // the modal to the parent.
        __builder.OpenElement(124, "button");
        __builder.AddAttribute(125, "class", "close-btn");
        __builder.AddAttribute(126, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseModal));
        __builder.AddAttribute(127, "b-s1xggin9xp");
        __builder.AddMarkupContent(128, "<i class=\"fas fa-times\" b-s1xggin9xp></i>");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(129, "\n\n        \n        ");
        __builder.OpenElement(130, "div");
        __builder.AddAttribute(131, "class", "modal-content");
        __builder.AddAttribute(132, "b-s1xggin9xp");
        // The content area shows exactly one state, checked in this order: loading, then error,
        // then an empty list, then the table. Because isLoading is tested first, RemoveFiles also
        // swaps the table for the spinner while its request runs.
        if (isLoading)
        {
            __builder.OpenElement(133, "div");
            __builder.AddAttribute(134, "class", "state-container loading-state");
            __builder.AddAttribute(135, "b-s1xggin9xp");
            __builder.AddMarkupContent(136, "<div class=\"state-icon\" b-s1xggin9xp><i class=\"fas fa-spinner fa-spin\" b-s1xggin9xp></i></div>\n                    ");
            __builder.OpenElement(137, "h5");
            __builder.AddAttribute(138, "b-s1xggin9xp");
            __builder.AddContent(139, Localizer["LoadingOfflineFiles"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(140, "\n                    ");
            __builder.OpenElement(141, "p");
            __builder.AddAttribute(142, "b-s1xggin9xp");
            __builder.AddContent(143, Localizer["PleaseWait"]);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else if (error != null)
        {
            __builder.OpenElement(144, "div");
            __builder.AddAttribute(145, "class", "state-container error-state");
            __builder.AddAttribute(146, "b-s1xggin9xp");
            __builder.AddMarkupContent(147, "<div class=\"state-icon\" b-s1xggin9xp><i class=\"fas fa-exclamation-triangle\" b-s1xggin9xp></i></div>\n                    ");
            __builder.OpenElement(148, "h5");
            __builder.AddAttribute(149, "b-s1xggin9xp");
            __builder.AddContent(150, Localizer["Error"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(151, "\n                    ");
            __builder.OpenElement(152, "p");
            __builder.AddAttribute(153, "b-s1xggin9xp");
            // The error text is the exception message kept by LoadOfflineFiles. It is added as
            // content, so it is rendered as text and not as markup.
            __builder.AddContent(154, error);
            __builder.CloseElement();
            __builder.AddMarkupContent(155, "\n                    ");
            __builder.OpenElement(156, "button");
            __builder.AddAttribute(157, "class", "btn btn-primary");
            // Retry calls LoadOfflineFiles directly, with the same currentPage and CurrentPath
            // that failed.
            __builder.AddAttribute(158, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, LoadOfflineFiles));
            __builder.AddAttribute(159, "b-s1xggin9xp");
            __builder.AddMarkupContent(160, "<i class=\"fas fa-retry me-2\" b-s1xggin9xp></i>");
            __builder.AddContent(161, Localizer["Retry"]);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else if (!offlineFiles.Any())
        {
            // An empty page after a successful load lands here. The action bar, the compact pager
            // and the footer pager live in the table branch, so paging controls disappear along
            // with the rows.
            __builder.OpenElement(162, "div");
            __builder.AddAttribute(163, "class", "state-container empty-state");
            __builder.AddAttribute(164, "b-s1xggin9xp");
            __builder.AddMarkupContent(165, "<div class=\"state-icon\" b-s1xggin9xp><i class=\"fas fa-cloud-download-alt\" b-s1xggin9xp></i></div>\n                    ");
            __builder.OpenElement(166, "h5");
            __builder.AddAttribute(167, "b-s1xggin9xp");
            __builder.AddContent(168, Localizer["NoOfflineFiles"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(169, "\n                    ");
            __builder.OpenElement(170, "p");
            __builder.AddAttribute(171, "b-s1xggin9xp");
            __builder.AddContent(172, Localizer["NoOfflineFilesDescription"]);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else
        {
            // The action bar holds refresh, select-all and the batch actions on one side, and the
            // selection count and compact pager on the other.
            __builder.OpenElement(173, "div");
            __builder.AddAttribute(174, "class", "action-bar");
            __builder.AddAttribute(175, "b-s1xggin9xp");
            __builder.OpenElement(176, "div");
            __builder.AddAttribute(177, "class", "action-group");
            __builder.AddAttribute(178, "b-s1xggin9xp");
            __builder.OpenElement(179, "button");
            __builder.AddAttribute(180, "class", "btn btn-sm btn-outline-primary");
            __builder.AddAttribute(181, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, RefreshList));
            __builder.AddAttribute(182, "b-s1xggin9xp");
            __builder.AddMarkupContent(183, "<i class=\"fas fa-sync-alt\" b-s1xggin9xp></i>\n                            ");
            __builder.OpenElement(184, "span");
            __builder.AddAttribute(185, "class", "btn-text");
            __builder.AddAttribute(186, "b-s1xggin9xp");
            __builder.AddContent(187, Localizer["Refresh"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(188, "\n                        ");
            __builder.OpenElement(189, "button");
            __builder.AddAttribute(190, "class", "btn btn-sm btn-outline-secondary");
            // The toggle button and the header checkbox both change the selection for the current
            // page only. Rows on other pages are never in selectedFiles, because each successful
            // load clears it.
            __builder.AddAttribute(191, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ToggleSelectAll));
            __builder.AddAttribute(192, "disabled", !offlineFiles.Any());
            __builder.AddAttribute(193, "b-s1xggin9xp");
            __builder.OpenElement(194, "i");
            // The icon follows IsAllSelected, which compares the selection count with the row
            // count. A partial selection therefore shows the empty square.
            __builder.AddAttribute(195, "class", "fas " + (IsAllSelected ? "fa-check-square" : "fa-square"));
            __builder.AddAttribute(196, "b-s1xggin9xp");
            __builder.CloseElement();
            __builder.AddMarkupContent(197, "\n                            ");
            __builder.OpenElement(198, "span");
            __builder.AddAttribute(199, "class", "btn-text");
            __builder.AddAttribute(200, "b-s1xggin9xp");
            __builder.AddContent(201, IsAllSelected ? Localizer["DeselectAll"] : Localizer["SelectAll"]);
            __builder.CloseElement();
            __builder.CloseElement();
            // The batch restart and remove buttons appear only while at least one row is selected.
            // Their Show handlers also return early on an empty selection.
            if (selectedFiles.Any())
            {
                __builder.OpenElement(202, "button");
                __builder.AddAttribute(203, "class", "btn btn-sm btn-outline-warning");
                __builder.AddAttribute(204, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ShowBatchRestartConfirmation));
                __builder.AddAttribute(205, "b-s1xggin9xp");
                __builder.AddMarkupContent(206, "<i class=\"fas fa-redo\" b-s1xggin9xp></i>\n                                ");
                __builder.OpenElement(207, "span");
                __builder.AddAttribute(208, "class", "btn-text");
                __builder.AddAttribute(209, "b-s1xggin9xp");
                __builder.AddContent(210, Localizer["RestartDownload"]);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(211, "\n                            ");
                __builder.OpenElement(212, "button");
                __builder.AddAttribute(213, "class", "btn btn-sm btn-outline-danger");
                __builder.AddAttribute(214, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ShowBatchRemoveConfirmation));
                __builder.AddAttribute(215, "b-s1xggin9xp");
                __builder.AddMarkupContent(216, "<i class=\"fas fa-trash\" b-s1xggin9xp></i>\n                                ");
                __builder.OpenElement(217, "span");
                __builder.AddAttribute(218, "class", "btn-text");
                __builder.AddAttribute(219, "b-s1xggin9xp");
                __builder.AddContent(220, Localizer["Remove"]);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(221, "\n                    ");
            __builder.OpenElement(222, "div");
            __builder.AddAttribute(223, "class", "selection-info");
            __builder.AddAttribute(224, "b-s1xggin9xp");
            if (selectedFiles.Any())
            {
                __builder.OpenElement(225, "span");
                __builder.AddAttribute(226, "class", "selection-count");
                __builder.AddAttribute(227, "b-s1xggin9xp");
                // The count is the size of the InfoHash set, so rows sharing one hash count once.
                __builder.AddContent(228, selectedFiles.Count);
                __builder.AddContent(229, " ");
                __builder.AddContent(230, Localizer["Selected"]);
                __builder.CloseElement();
            }
            // The compact pager appears only when the server reports more than one page. It
            // repeats the previous and next buttons of the footer pager.
            if (totalPages > 1)
            {
                __builder.OpenElement(231, "div");
                __builder.AddAttribute(232, "class", "pagination-compact");
                __builder.AddAttribute(233, "b-s1xggin9xp");
                __builder.OpenElement(234, "button");
                __builder.AddAttribute(235, "class", "page-btn");
                // currentPage is a uint, so on page 1 the expression currentPage - 1 wraps to
                // uint.MaxValue under default unchecked arithmetic. ChangePage rejects that value
                // because it exceeds totalPages, and the button is disabled on page 1 anyway.
                __builder.AddAttribute(236, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ChangePage(currentPage - 1)));
                __builder.AddAttribute(237, "disabled", currentPage == 1);
                __builder.AddAttribute(238, "b-s1xggin9xp");
                __builder.AddMarkupContent(239, "<i class=\"fas fa-chevron-left\" b-s1xggin9xp></i>");
                __builder.CloseElement();
                __builder.AddMarkupContent(240, "\n                                ");
                __builder.OpenElement(241, "span");
                __builder.AddAttribute(242, "class", "page-info");
                __builder.AddAttribute(243, "b-s1xggin9xp");
                // Shows the one-based current page over the page count from the last successful
                // load.
                __builder.AddContent(244, currentPage);
                __builder.AddContent(245, " / ");
                __builder.AddContent(246, totalPages);
                __builder.CloseElement();
                __builder.AddMarkupContent(247, "\n                                ");
                __builder.OpenElement(248, "button");
                __builder.AddAttribute(249, "class", "page-btn");
                __builder.AddAttribute(250, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ChangePage(currentPage + 1)));
                __builder.AddAttribute(251, "disabled", currentPage == totalPages);
                __builder.AddAttribute(252, "b-s1xggin9xp");
                __builder.AddMarkupContent(253, "<i class=\"fas fa-chevron-right\" b-s1xggin9xp></i>");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            // Header row and body of the task table. Column order here must match the cell order
            // used for each row below.
            __builder.OpenElement(254, "div");
            __builder.AddAttribute(255, "class", "files-container");
            __builder.AddAttribute(256, "b-s1xggin9xp");
            __builder.OpenElement(257, "div");
            __builder.AddAttribute(258, "class", "files-header");
            __builder.AddAttribute(259, "b-s1xggin9xp");
            __builder.OpenElement(260, "div");
            __builder.AddAttribute(261, "class", "header-cell select-cell");
            __builder.AddAttribute(262, "b-s1xggin9xp");
            __builder.OpenElement(263, "input");
            __builder.AddAttribute(264, "type", "checkbox");
            // For the header checkbox, checked mirrors IsAllSelected, and a change selects or
            // clears every row of the current page through HandleSelectAllChange.
            __builder.AddAttribute(265, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, new System.Action<Microsoft.AspNetCore.Components.ChangeEventArgs>(HandleSelectAllChange)));
            __builder.AddAttribute(266, "checked", IsAllSelected);
            __builder.AddAttribute(267, "b-s1xggin9xp");
            // Captures the header checkbox element so OnAfterRenderAsync can set its indeterminate
            // property. That property has no HTML attribute and can only be set from script.
            __builder.AddElementReferenceCapture(268, (__value) => {
                selectAllCheckbox = __value;
            });
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(269, "\n                        ");
            __builder.OpenElement(270, "div");
            __builder.AddAttribute(271, "class", "header-cell name-cell");
            __builder.AddAttribute(272, "b-s1xggin9xp");
            __builder.AddContent(273, Localizer["Name"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(274, "\n                        ");
            __builder.OpenElement(275, "div");
            __builder.AddAttribute(276, "class", "header-cell size-cell");
            __builder.AddAttribute(277, "b-s1xggin9xp");
            __builder.AddContent(278, Localizer["Size"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(279, "\n                        ");
            __builder.OpenElement(280, "div");
            __builder.AddAttribute(281, "class", "header-cell status-cell");
            __builder.AddAttribute(282, "b-s1xggin9xp");
            __builder.AddContent(283, Localizer["Status"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(284, "\n                        ");
            __builder.OpenElement(285, "div");
            __builder.AddAttribute(286, "class", "header-cell progress-cell");
            __builder.AddAttribute(287, "b-s1xggin9xp");
            __builder.AddContent(288, Localizer["Progress"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(289, "\n                        ");
            __builder.OpenElement(290, "div");
            __builder.AddAttribute(291, "class", "header-cell date-cell");
            __builder.AddAttribute(292, "b-s1xggin9xp");
            __builder.AddContent(293, Localizer["Added"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(294, "\n                        ");
            __builder.OpenElement(295, "div");
            __builder.AddAttribute(296, "class", "header-cell actions-cell");
            __builder.AddAttribute(297, "b-s1xggin9xp");
            __builder.AddContent(298, Localizer["Actions"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(299, "\n                    \n                    ");
            __builder.OpenElement(300, "div");
            __builder.AddAttribute(301, "class", "files-body");
            __builder.AddAttribute(302, "b-s1xggin9xp");
            // Rows come only from offlineFiles, the single page last loaded. Each file is rendered
            // twice, once as table cells and once inside file-mobile-layout, and both copies are
            // in the DOM at the same time.
            foreach (var file in offlineFiles)
            {
                __builder.OpenElement(303, "div");
                // The row highlight and both checkboxes read selectedFiles, so toggling either
                // copy of a row updates the other on the next render.
                __builder.AddAttribute(304, "class", "file-row " + (selectedFiles.Contains(file.InfoHash) ? "selected" : ""));
                __builder.AddAttribute(305, "b-s1xggin9xp");
                __builder.OpenElement(306, "div");
                __builder.AddAttribute(307, "class", "file-cell select-cell");
                __builder.AddAttribute(308, "b-s1xggin9xp");
                __builder.OpenElement(309, "input");
                __builder.AddAttribute(310, "type", "checkbox");
                // In C#, the foreach variable is a fresh binding for each iteration, so every
                // lambda captures its own file. The checkbox change event carries a bool in
                // e.Value, which is cast directly.
                __builder.AddAttribute(311, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (Microsoft.AspNetCore.Components.ChangeEventArgs e) => HandleFileSelectionChange(file.InfoHash, (bool)e.Value!)));
                __builder.AddAttribute(312, "checked", selectedFiles.Contains(file.InfoHash));
                __builder.AddAttribute(313, "b-s1xggin9xp");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(314, "\n                                ");
                __builder.OpenElement(315, "div");
                __builder.AddAttribute(316, "class", "file-cell name-cell");
                __builder.AddAttribute(317, "b-s1xggin9xp");
                __builder.OpenElement(318, "div");
                __builder.AddAttribute(319, "class", "file-info");
                __builder.AddAttribute(320, "b-s1xggin9xp");
                __builder.OpenElement(321, "i");
                // GetFileIcon maps the extension of the name to a Font Awesome class. The full
                // name is also set as the title, so it stays readable when the cell truncates it.
                __builder.AddAttribute(322, "class", GetFileIcon(file.Name));
                __builder.AddAttribute(323, "b-s1xggin9xp");
                __builder.CloseElement();
                __builder.AddMarkupContent(324, "\n                                        ");
                __builder.OpenElement(325, "span");
                __builder.AddAttribute(326, "class", "file-name");
                __builder.AddAttribute(327, "title", file.Name);
                __builder.AddAttribute(328, "b-s1xggin9xp");
                __builder.AddContent(329, file.Name);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(330, "\n                                ");
                __builder.OpenElement(331, "div");
                __builder.AddAttribute(332, "class", "file-cell size-cell");
                __builder.AddAttribute(333, "b-s1xggin9xp");
                __builder.OpenElement(334, "span");
                __builder.AddAttribute(335, "class", "file-size");
                __builder.AddAttribute(336, "b-s1xggin9xp");
                // Size is formatted in binary units by FormatBytes. For example, 1536 bytes shows
                // as 1.5 KB.
                __builder.AddContent(337, FormatBytes(file.Size));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(338, "\n                                ");
                __builder.OpenElement(339, "div");
                __builder.AddAttribute(340, "class", "file-cell status-cell");
                __builder.AddAttribute(341, "b-s1xggin9xp");
                __builder.OpenElement(342, "span");
                // The badge class, icon and text come from three parallel switches on the same
                // status. Each switch has its own fallback for values outside the four known
                // states, so a new status value renders as unknown and does not throw.
                __builder.AddAttribute(343, "class", "status-badge " + GetStatusClass(file.Status));
                __builder.AddAttribute(344, "b-s1xggin9xp");
                __builder.OpenElement(345, "i");
                __builder.AddAttribute(346, "class", GetStatusIcon(file.Status));
                __builder.AddAttribute(347, "b-s1xggin9xp");
                __builder.CloseElement();
                __builder.AddMarkupContent(348, "\n                                        ");
                __builder.OpenElement(349, "span");
                __builder.AddAttribute(350, "class", "status-text");
                __builder.AddAttribute(351, "b-s1xggin9xp");
                __builder.AddContent(352, GetStatusText(file.Status));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(353, "\n                                ");
                __builder.OpenElement(354, "div");
                __builder.AddAttribute(355, "class", "file-cell progress-cell");
                __builder.AddAttribute(356, "b-s1xggin9xp");
                // Only downloading tasks show a bar. Finished tasks show a fixed 100%, and every
                // other status shows a dash, whatever PercendDone holds.
                if (file.Status == CloudDriveSrv.Protos.OfflineFileStatus.OfflineDownloading)
                {
                    __builder.OpenElement(357, "div");
                    __builder.AddAttribute(358, "class", "progress-wrapper");
                    __builder.AddAttribute(359, "b-s1xggin9xp");
                    __builder.OpenElement(360, "div");
                    __builder.AddAttribute(361, "class", "progress-bar");
                    __builder.AddAttribute(362, "b-s1xggin9xp");
                    __builder.OpenElement(363, "div");
                    __builder.AddAttribute(364, "class", "progress-fill");
                    // F1 formatting uses the invariant culture, so the CSS width value always uses
                    // a dot as decimal separator.
                    __builder.AddAttribute(365, "style", "width: " + file.PercendDone.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + "%");
                    __builder.AddAttribute(366, "b-s1xggin9xp");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(367, "\n                                            ");
                    __builder.OpenElement(368, "span");
                    __builder.AddAttribute(369, "class", "progress-text");
                    __builder.AddAttribute(370, "b-s1xggin9xp");
                    // The label rounds to a whole percent in the current culture, while the bar
                    // width keeps one decimal. For example, PercendDone 42.56 gives a bar width of
                    // 42.6% and a label of 43%.
                    __builder.AddContent(371, file.PercendDone.ToString("F0"));
                    __builder.AddContent(372, "%");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                else if (file.Status == CloudDriveSrv.Protos.OfflineFileStatus.OfflineFinished)
                {
                    __builder.AddMarkupContent(373, "<span class=\"progress-complete\" b-s1xggin9xp>100%</span>");
                }
                else
                {
                    __builder.AddMarkupContent(374, "<span class=\"progress-none\" b-s1xggin9xp>-</span>");
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(375, "\n                                ");
                __builder.OpenElement(376, "div");
                __builder.AddAttribute(377, "class", "file-cell date-cell");
                __builder.AddAttribute(378, "b-s1xggin9xp");
                __builder.OpenElement(379, "span");
                __builder.AddAttribute(380, "class", "file-date");
                __builder.AddAttribute(381, "b-s1xggin9xp");
                // AddTime is shown through FormatUnixTime as month, day and time of day, without
                // the year.
                __builder.AddContent(382, FormatUnixTime(file.AddTime));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(383, "\n                                ");
                __builder.OpenElement(384, "div");
                __builder.AddAttribute(385, "class", "file-cell actions-cell");
                __builder.AddAttribute(386, "b-s1xggin9xp");
                __builder.OpenElement(387, "div");
                __builder.AddAttribute(388, "class", "action-buttons");
                __builder.AddAttribute(389, "b-s1xggin9xp");
                __builder.OpenElement(390, "button");
                __builder.AddAttribute(391, "class", "action-btn copy-btn");
                // Copy hands the task's Url to a JavaScript clipboard helper through
                // CopyUrlToClipboard, which reports success or failure with a toast.
                __builder.AddAttribute(392, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => CopyUrlToClipboard(file.Url)));
                __builder.AddAttribute(393, "title", Localizer["CopyURL"]);
                __builder.AddAttribute(394, "b-s1xggin9xp");
                __builder.AddMarkupContent(395, "<i class=\"fas fa-copy\" b-s1xggin9xp></i>");
                __builder.CloseElement();
                __builder.AddMarkupContent(396, "\n                                        ");
                __builder.OpenElement(397, "button");
                __builder.AddAttribute(398, "class", "action-btn remove-btn");
                // Single remove opens the confirmation for this InfoHash. The dialog decides
                // whether the downloaded files are deleted as well.
                __builder.AddAttribute(399, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ShowRemoveConfirmation(file.InfoHash)));
                __builder.AddAttribute(400, "title", Localizer["Remove"]);
                __builder.AddAttribute(401, "b-s1xggin9xp");
                __builder.AddMarkupContent(402, "<i class=\"fas fa-trash\" b-s1xggin9xp></i>");
                __builder.CloseElement();
                __builder.AddMarkupContent(403, "\n                    ");
                __builder.OpenElement(404, "button");
                __builder.AddAttribute(405, "class", "action-btn");
                // Restart keeps the whole OfflineFile and not only its hash, because the restart
                // request needs its InfoHash, Url and ParentId.
                __builder.AddAttribute(406, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ShowRestartConfirmation(file)));
                __builder.AddAttribute(407, "title", Localizer["RestartDownload"]);
                __builder.AddAttribute(408, "b-s1xggin9xp");
                __builder.AddMarkupContent(409, "<i class=\"fas fa-redo\" b-s1xggin9xp></i>");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(410, "\n\n                                \n                                ");
                // Second layout of the same row. The checkbox, name and actions come first, then
                // size, status, progress and date, all wired to the same handlers and state as the
                // cells above.
                __builder.OpenElement(411, "div");
                __builder.AddAttribute(412, "class", "file-mobile-layout");
                __builder.AddAttribute(413, "b-s1xggin9xp");
                __builder.OpenElement(414, "div");
                __builder.AddAttribute(415, "class", "file-row-main");
                __builder.AddAttribute(416, "b-s1xggin9xp");
                __builder.OpenElement(417, "div");
                __builder.AddAttribute(418, "class", "file-cell select-cell");
                __builder.AddAttribute(419, "b-s1xggin9xp");
                __builder.OpenElement(420, "input");
                __builder.AddAttribute(421, "type", "checkbox");
                __builder.AddAttribute(422, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (Microsoft.AspNetCore.Components.ChangeEventArgs e) => HandleFileSelectionChange(file.InfoHash, (bool)e.Value!)));
                __builder.AddAttribute(423, "checked", selectedFiles.Contains(file.InfoHash));
                __builder.AddAttribute(424, "b-s1xggin9xp");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(425, "\n                                        ");
                __builder.OpenElement(426, "div");
                __builder.AddAttribute(427, "class", "file-cell name-cell");
                __builder.AddAttribute(428, "b-s1xggin9xp");
                __builder.OpenElement(429, "div");
                __builder.AddAttribute(430, "class", "file-info");
                __builder.AddAttribute(431, "b-s1xggin9xp");
                __builder.OpenElement(432, "i");
                __builder.AddAttribute(433, "class", GetFileIcon(file.Name));
                __builder.AddAttribute(434, "b-s1xggin9xp");
                __builder.CloseElement();
                __builder.AddMarkupContent(435, "\n                                                ");
                __builder.OpenElement(436, "span");
                __builder.AddAttribute(437, "class", "file-name");
                __builder.AddAttribute(438, "title", file.Name);
                __builder.AddAttribute(439, "b-s1xggin9xp");
                __builder.AddContent(440, file.Name);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(441, "\n                                        ");
                __builder.OpenElement(442, "div");
                __builder.AddAttribute(443, "class", "file-cell actions-cell");
                __builder.AddAttribute(444, "b-s1xggin9xp");
                __builder.OpenElement(445, "div");
                __builder.AddAttribute(446, "class", "action-buttons");
                __builder.AddAttribute(447, "b-s1xggin9xp");
                __builder.OpenElement(448, "button");
                __builder.AddAttribute(449, "class", "action-btn copy-btn");
                __builder.AddAttribute(450, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => CopyUrlToClipboard(file.Url)));
                __builder.AddAttribute(451, "title", Localizer["CopyURL"]);
                __builder.AddAttribute(452, "b-s1xggin9xp");
                __builder.AddMarkupContent(453, "<i class=\"fas fa-copy\" b-s1xggin9xp></i>");
                __builder.CloseElement();
                __builder.AddMarkupContent(454, "\n                                                ");
                __builder.OpenElement(455, "button");
                __builder.AddAttribute(456, "class", "action-btn remove-btn");
                __builder.AddAttribute(457, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ShowRemoveConfirmation(file.InfoHash)));
                __builder.AddAttribute(458, "title", Localizer["Remove"]);
                __builder.AddAttribute(459, "b-s1xggin9xp");
                __builder.AddMarkupContent(460, "<i class=\"fas fa-trash\" b-s1xggin9xp></i>");
                __builder.CloseElement();
                __builder.AddMarkupContent(461, "\n                        ");
                __builder.OpenElement(462, "button");
                __builder.AddAttribute(463, "class", "action-btn");
                __builder.AddAttribute(464, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ShowRestartConfirmation(file)));
                __builder.AddAttribute(465, "title", Localizer["RestartDownload"]);
                __builder.AddAttribute(466, "b-s1xggin9xp");
                __builder.AddMarkupContent(467, "<i class=\"fas fa-redo\" b-s1xggin9xp></i>");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(468, "\n                                    \n                                    \n                                    ");
                __builder.OpenElement(469, "div");
                __builder.AddAttribute(470, "class", "file-row-details");
                __builder.AddAttribute(471, "b-s1xggin9xp");
                __builder.OpenElement(472, "div");
                __builder.AddAttribute(473, "class", "file-cell size-cell");
                __builder.AddAttribute(474, "b-s1xggin9xp");
                __builder.OpenElement(475, "span");
                __builder.AddAttribute(476, "class", "file-size");
                __builder.AddAttribute(477, "b-s1xggin9xp");
                __builder.AddContent(478, FormatBytes(file.Size));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(479, "\n                                        ");
                __builder.OpenElement(480, "div");
                __builder.AddAttribute(481, "class", "file-cell status-cell");
                __builder.AddAttribute(482, "b-s1xggin9xp");
                __builder.OpenElement(483, "span");
                __builder.AddAttribute(484, "class", "status-badge " + GetStatusClass(file.Status));
                __builder.AddAttribute(485, "b-s1xggin9xp");
                __builder.OpenElement(486, "i");
                __builder.AddAttribute(487, "class", GetStatusIcon(file.Status));
                __builder.AddAttribute(488, "b-s1xggin9xp");
                __builder.CloseElement();
                __builder.AddMarkupContent(489, "\n                                                ");
                __builder.OpenElement(490, "span");
                __builder.AddAttribute(491, "class", "status-text");
                __builder.AddAttribute(492, "b-s1xggin9xp");
                __builder.AddContent(493, GetStatusText(file.Status));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(494, "\n                                        ");
                __builder.OpenElement(495, "div");
                __builder.AddAttribute(496, "class", "file-cell progress-cell");
                __builder.AddAttribute(497, "b-s1xggin9xp");
                // Same progress rules as the table copy: a bar only while downloading, 100% when
                // finished, otherwise a dash.
                if (file.Status == CloudDriveSrv.Protos.OfflineFileStatus.OfflineDownloading)
                {
                    __builder.OpenElement(498, "div");
                    __builder.AddAttribute(499, "class", "progress-wrapper");
                    __builder.AddAttribute(500, "b-s1xggin9xp");
                    __builder.OpenElement(501, "div");
                    __builder.AddAttribute(502, "class", "progress-bar");
                    __builder.AddAttribute(503, "b-s1xggin9xp");
                    __builder.OpenElement(504, "div");
                    __builder.AddAttribute(505, "class", "progress-fill");
                    __builder.AddAttribute(506, "style", "width: " + file.PercendDone.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + "%");
                    __builder.AddAttribute(507, "b-s1xggin9xp");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(508, "\n                                                    ");
                    __builder.OpenElement(509, "span");
                    __builder.AddAttribute(510, "class", "progress-text");
                    __builder.AddAttribute(511, "b-s1xggin9xp");
                    __builder.AddContent(512, file.PercendDone.ToString("F0"));
                    __builder.AddContent(513, "%");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                else if (file.Status == CloudDriveSrv.Protos.OfflineFileStatus.OfflineFinished)
                {
                    __builder.AddMarkupContent(514, "<span class=\"progress-complete\" b-s1xggin9xp>100%</span>");
                }
                else
                {
                    __builder.AddMarkupContent(515, "<span class=\"progress-none\" b-s1xggin9xp>-</span>");
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(516, "\n                                        ");
                __builder.OpenElement(517, "div");
                __builder.AddAttribute(518, "class", "file-cell date-cell");
                __builder.AddAttribute(519, "b-s1xggin9xp");
                __builder.OpenElement(520, "span");
                __builder.AddAttribute(521, "class", "file-date");
                __builder.AddAttribute(522, "b-s1xggin9xp");
                __builder.AddContent(523, FormatUnixTime(file.AddTime));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            // The footer pager has first, previous, a window of page numbers, next and last. It is
            // shown only with more than one page. totalCount is the server's count over all pages,
            // not the number of rows on this page.
            if (totalPages > 1)
            {
                __builder.OpenElement(524, "div");
                __builder.AddAttribute(525, "class", "modal-footer");
                __builder.AddAttribute(526, "b-s1xggin9xp");
                __builder.OpenElement(527, "div");
                __builder.AddAttribute(528, "class", "pagination-info");
                __builder.AddAttribute(529, "b-s1xggin9xp");
                __builder.OpenElement(530, "span");
                __builder.AddAttribute(531, "b-s1xggin9xp");
                __builder.AddContent(532, Localizer["Page"]);
                __builder.AddContent(533, " ");
                __builder.AddContent(534, currentPage);
                __builder.AddContent(535, "/");
                __builder.AddContent(536, totalPages);
                __builder.AddMarkupContent(537, " • ");
                __builder.AddContent(538, totalCount);
                __builder.AddContent(539, " ");
                __builder.AddContent(540, Localizer["Files"]);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(541, "\n                        ");
                __builder.OpenElement(542, "div");
                __builder.AddAttribute(543, "class", "pagination-controls");
                __builder.AddAttribute(544, "b-s1xggin9xp");
                __builder.OpenElement(545, "button");
                __builder.AddAttribute(546, "class", "page-btn");
                // First page uses ChangePage(1). It is disabled on page 1, where it would only
                // reload the same page.
                __builder.AddAttribute(547, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ChangePage(1)));
                __builder.AddAttribute(548, "disabled", currentPage == 1);
                __builder.AddAttribute(549, "title", Localizer["FirstPage"]);
                __builder.AddAttribute(550, "b-s1xggin9xp");
                __builder.AddMarkupContent(551, "<i class=\"fas fa-angle-double-left\" b-s1xggin9xp></i>");
                __builder.CloseElement();
                __builder.AddMarkupContent(552, "\n                            ");
                __builder.OpenElement(553, "button");
                __builder.AddAttribute(554, "class", "page-btn");
                __builder.AddAttribute(555, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ChangePage(currentPage - 1)));
                __builder.AddAttribute(556, "disabled", currentPage == 1);
                __builder.AddAttribute(557, "title", Localizer["PreviousPage"]);
                __builder.AddAttribute(558, "b-s1xggin9xp");
                __builder.AddMarkupContent(559, "<i class=\"fas fa-angle-left\" b-s1xggin9xp></i>");
                __builder.CloseElement();
                // The window runs from GetStartPage to GetEndPage inclusive. GetEndPage is
                // evaluated again on each pass, but it reads only fields that do not change during
                // rendering.
                for (int i = GetStartPage(); i <= GetEndPage(); i++)
                {
                    // The loop counter must be copied here. A C# for loop shares one variable
                    // across iterations, so lambdas that captured i directly would all see its
                    // final value, one past the last page.
                    var pageNum = i;
                    __builder.OpenElement(560, "button");
                    // Only the button equal to currentPage gets the active class. Clicking it
                    // still calls ChangePage, which reloads that page.
                    __builder.AddAttribute(561, "class", "page-btn page-number " + (currentPage == pageNum ? "active" : ""));
                    __builder.AddAttribute(562, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ChangePage((uint)pageNum)));
                    __builder.AddAttribute(563, "b-s1xggin9xp");
                    __builder.AddContent(564, pageNum);
                    __builder.CloseElement();
                }
                __builder.OpenElement(565, "button");
                __builder.AddAttribute(566, "class", "page-btn");
                __builder.AddAttribute(567, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ChangePage(currentPage + 1)));
                __builder.AddAttribute(568, "disabled", currentPage == totalPages);
                __builder.AddAttribute(569, "title", Localizer["NextPage"]);
                __builder.AddAttribute(570, "b-s1xggin9xp");
                __builder.AddMarkupContent(571, "<i class=\"fas fa-angle-right\" b-s1xggin9xp></i>");
                __builder.CloseElement();
                __builder.AddMarkupContent(572, "\n                            ");
                __builder.OpenElement(573, "button");
                __builder.AddAttribute(574, "class", "page-btn");
                // Last jumps to totalPages as reported by the latest successful load.
                __builder.AddAttribute(575, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ChangePage(totalPages)));
                __builder.AddAttribute(576, "disabled", currentPage == totalPages);
                __builder.AddAttribute(577, "title", Localizer["LastPage"]);
                __builder.AddAttribute(578, "b-s1xggin9xp");
                __builder.AddMarkupContent(579, "<i class=\"fas fa-angle-double-right\" b-s1xggin9xp></i>");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(580, "\n\n\n");
        __builder.OpenElement(581, "div");
        // The remove confirmation serves both single and batch removal. isBatchRemoval selects the
        // message, and it also decides which targets ConfirmRemove sends.
        __builder.AddAttribute(582, "class", "remove-confirm-modal " + (showRemoveConfirm ? "show" : "hidden"));
        __builder.AddAttribute(583, "b-s1xggin9xp");
        __builder.OpenElement(584, "div");
        __builder.AddAttribute(585, "class", "modal-overlay");
        __builder.AddAttribute(586, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseRemoveConfirmation));
        __builder.AddAttribute(587, "b-s1xggin9xp");
        __builder.CloseElement();
        __builder.AddMarkupContent(588, "\n    ");
        __builder.OpenElement(589, "div");
        __builder.AddAttribute(590, "class", "confirm-dialog");
        // Clicks inside the dialog stop propagating here, so they do not bubble out to the
        // dialog's ancestor elements.
        __builder.AddEventStopPropagationAttribute(591, "onclick", true);
        __builder.AddAttribute(592, "b-s1xggin9xp");
        __builder.OpenElement(593, "div");
        __builder.AddAttribute(594, "class", "confirm-header");
        __builder.AddAttribute(595, "b-s1xggin9xp");
        __builder.OpenElement(596, "h5");
        __builder.AddAttribute(597, "b-s1xggin9xp");
        __builder.AddContent(598, Localizer["ConfirmRemove"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(599, "\n            ");
        __builder.OpenElement(600, "button");
        __builder.AddAttribute(601, "class", "close-btn");
        __builder.AddAttribute(602, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseRemoveConfirmation));
        __builder.AddAttribute(603, "b-s1xggin9xp");
        __builder.AddMarkupContent(604, "<i class=\"fas fa-times\" b-s1xggin9xp></i>");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(605, "\n        ");
        __builder.OpenElement(606, "div");
        __builder.AddAttribute(607, "class", "confirm-body");
        __builder.AddAttribute(608, "b-s1xggin9xp");
        // The message depends only on the mode and does not name the file or the number of
        // selected files.
        if (isBatchRemoval)
        {
            __builder.OpenElement(609, "p");
            __builder.AddAttribute(610, "b-s1xggin9xp");
            __builder.AddContent(611, Localizer["ConfirmRemoveSelectedFiles"]);
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(612, "p");
            __builder.AddAttribute(613, "b-s1xggin9xp");
            __builder.AddContent(614, Localizer["ConfirmRemoveFile"]);
            __builder.CloseElement();
        }
        __builder.OpenElement(615, "div");
        __builder.AddAttribute(616, "class", "form-check");
        __builder.AddAttribute(617, "b-s1xggin9xp");
        __builder.OpenElement(618, "label");
        __builder.AddAttribute(619, "class", "form-check-label");
        // The label's for and the input's id are fixed strings. They are unique only while a
        // single instance of this component is on the page.
        __builder.AddAttribute(620, "for", "deleteCheckbox");
        __builder.AddAttribute(621, "b-s1xggin9xp");
        __builder.OpenElement(622, "input");
        __builder.AddAttribute(623, "class", "form-check-input");
        __builder.AddAttribute(624, "type", "checkbox");
        __builder.AddAttribute(625, "id", "deleteCheckbox");
        // Two-way binding of deleteFilesPermanently: checked is formatted from the field, and the
        // change event writes the parsed bool back. SetUpdatesAttributeName tells the renderer
        // that the browser event updates checked, so diffing does not overwrite the live DOM
        // value.
        __builder.AddAttribute(626, "checked", BindConverter.FormatValue(deleteFilesPermanently));
        __builder.AddAttribute(627, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => deleteFilesPermanently = __value, deleteFilesPermanently));
        __builder.SetUpdatesAttributeName("checked");
        __builder.AddAttribute(628, "b-s1xggin9xp");
        __builder.CloseElement();
        __builder.AddMarkupContent(629, "\n                    ");
        __builder.AddContent(630, Localizer["DeleteFiles"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(631, "\n                ");
        __builder.OpenElement(632, "small");
        __builder.AddAttribute(633, "class", "form-text text-muted");
        __builder.AddAttribute(634, "b-s1xggin9xp");
        __builder.AddContent(635, Localizer["DeleteFilesHelp"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(636, "\n        ");
        __builder.OpenElement(637, "div");
        __builder.AddAttribute(638, "class", "confirm-footer");
        __builder.AddAttribute(639, "b-s1xggin9xp");
        __builder.OpenElement(640, "button");
        __builder.AddAttribute(641, "class", "btn btn-secondary");
        __builder.AddAttribute(642, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseRemoveConfirmation));
        __builder.AddAttribute(643, "b-s1xggin9xp");
        __builder.AddContent(644, Localizer["Cancel"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(645, "\n            ");
        __builder.OpenElement(646, "button");
        __builder.AddAttribute(647, "class", "btn btn-danger");
        // Confirm runs ConfirmRemove, which closes the dialog after the request whether it
        // succeeded or failed.
        __builder.AddAttribute(648, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ConfirmRemove));
        __builder.AddAttribute(649, "b-s1xggin9xp");
        // The button label and icon follow the checkbox. They read Delete when the downloaded
        // files will also be deleted, and Remove otherwise.
        if (deleteFilesPermanently)
        {
            __builder.AddMarkupContent(650, "<i class=\"fas fa-trash me-2\" b-s1xggin9xp></i>");
            __builder.AddContent(651, Localizer["Delete"]);
        }
        else
        {
            __builder.AddMarkupContent(652, "<i class=\"fas fa-times me-2\" b-s1xggin9xp></i>");
            __builder.AddContent(653, Localizer["Remove"]);
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(654, "\n\n\n");
        __builder.OpenElement(655, "div");
        // The clear confirmation shows the localized name of the chosen filter. Like the other
        // dialogs, it is always rendered and only toggled by class.
        __builder.AddAttribute(656, "class", "clear-confirm-modal " + (showClearConfirm ? "show" : "hidden"));
        __builder.AddAttribute(657, "b-s1xggin9xp");
        __builder.OpenElement(658, "div");
        __builder.AddAttribute(659, "class", "modal-overlay");
        __builder.AddAttribute(660, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseClearConfirmation));
        __builder.AddAttribute(661, "b-s1xggin9xp");
        __builder.CloseElement();
        __builder.AddMarkupContent(662, "\n    ");
        __builder.OpenElement(663, "div");
        __builder.AddAttribute(664, "class", "confirm-dialog");
        __builder.AddEventStopPropagationAttribute(665, "onclick", true);
        __builder.AddAttribute(666, "b-s1xggin9xp");
        __builder.OpenElement(667, "div");
        __builder.AddAttribute(668, "class", "confirm-header");
        __builder.AddAttribute(669, "b-s1xggin9xp");
        __builder.OpenElement(670, "h5");
        __builder.AddAttribute(671, "b-s1xggin9xp");
        __builder.AddContent(672, Localizer["ConfirmClear"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(673, "\n            ");
        __builder.OpenElement(674, "button");
        __builder.AddAttribute(675, "class", "close-btn");
        __builder.AddAttribute(676, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseClearConfirmation));
        __builder.AddAttribute(677, "b-s1xggin9xp");
        __builder.AddMarkupContent(678, "<i class=\"fas fa-times\" b-s1xggin9xp></i>");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(679, "\n        ");
        __builder.OpenElement(680, "div");
        __builder.AddAttribute(681, "class", "confirm-body");
        __builder.AddAttribute(682, "b-s1xggin9xp");
        __builder.OpenElement(683, "p");
        __builder.AddAttribute(684, "b-s1xggin9xp");
        __builder.AddContent(685, Localizer["Type"]);
        __builder.AddContent(686, ": ");
        __builder.AddContent(687, GetFilterName(pendingClearFilter));
        __builder.CloseElement();
        // The delete-files option is offered only for All and Finished. ClearByFilter applies the
        // same rule and sends false for the other filters.
        if (pendingClearFilter == CloudDriveSrv.Protos.ClearOfflineFileRequest.Types.Filter.All || 
            pendingClearFilter == CloudDriveSrv.Protos.ClearOfflineFileRequest.Types.Filter.Finished)
        {
            __builder.OpenElement(688, "div");
            __builder.AddAttribute(689, "class", "form-check");
            __builder.AddAttribute(690, "b-s1xggin9xp");
            __builder.OpenElement(691, "label");
            __builder.AddAttribute(692, "class", "form-check-label");
            __builder.AddAttribute(693, "for", "clearDeleteCheckbox");
            __builder.AddAttribute(694, "b-s1xggin9xp");
            __builder.OpenElement(695, "input");
            __builder.AddAttribute(696, "class", "form-check-input");
            __builder.AddAttribute(697, "type", "checkbox");
            __builder.AddAttribute(698, "id", "clearDeleteCheckbox");
            __builder.AddAttribute(699, "checked", BindConverter.FormatValue(deleteFilesPermanently));
            // This checkbox writes the same deleteFilesPermanently field as the remove dialog.
            // Both dialogs reset it when they open and close, so a choice made in one never
            // carries over to the other.
            __builder.AddAttribute(700, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => deleteFilesPermanently = __value, deleteFilesPermanently));
            __builder.SetUpdatesAttributeName("checked");
            __builder.AddAttribute(701, "b-s1xggin9xp");
            __builder.CloseElement();
            __builder.AddMarkupContent(702, "\n                        ");
            __builder.AddContent(703, Localizer["DeleteFiles"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(704, "\n                    ");
            __builder.OpenElement(705, "small");
            __builder.AddAttribute(706, "class", "form-text text-muted");
            __builder.AddAttribute(707, "b-s1xggin9xp");
            __builder.AddContent(708, Localizer["DeleteFilesHelp"]);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(709, "\n        ");
        __builder.OpenElement(710, "div");
        __builder.AddAttribute(711, "class", "confirm-footer");
        __builder.AddAttribute(712, "b-s1xggin9xp");
        __builder.OpenElement(713, "button");
        __builder.AddAttribute(714, "class", "btn btn-secondary");
        __builder.AddAttribute(715, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseClearConfirmation));
        __builder.AddAttribute(716, "b-s1xggin9xp");
        __builder.AddContent(717, Localizer["Cancel"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(718, "\n            ");
        __builder.OpenElement(719, "button");
        __builder.AddAttribute(720, "class", "btn btn-warning");
        // ConfirmClear runs the clear and then closes this dialog. A failure shows a toast, and
        // the dialog still closes.
        __builder.AddAttribute(721, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ConfirmClear));
        __builder.AddAttribute(722, "b-s1xggin9xp");
        __builder.AddMarkupContent(723, "<i class=\"fas fa-broom me-2\" b-s1xggin9xp></i>");
        __builder.AddContent(724, Localizer["Clear"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(725, "\n\n\n");
        __builder.OpenElement(726, "div");
        // The restart confirmation serves both a single task and the batch. isBatchRestart decides
        // which summary line is shown and which branch ConfirmRestart takes.
        __builder.AddAttribute(727, "class", "restart-confirm-modal " + (showRestartConfirm ? "show" : "hidden"));
        __builder.AddAttribute(728, "b-s1xggin9xp");
        __builder.OpenElement(729, "div");
        __builder.AddAttribute(730, "class", "modal-overlay");
        __builder.AddAttribute(731, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseRestartConfirmation));
        __builder.AddAttribute(732, "b-s1xggin9xp");
        __builder.CloseElement();
        __builder.AddMarkupContent(733, "\n    ");
        __builder.OpenElement(734, "div");
        __builder.AddAttribute(735, "class", "confirm-dialog");
        __builder.AddEventStopPropagationAttribute(736, "onclick", true);
        __builder.AddAttribute(737, "b-s1xggin9xp");
        __builder.OpenElement(738, "div");
        __builder.AddAttribute(739, "class", "confirm-header");
        __builder.AddAttribute(740, "b-s1xggin9xp");
        __builder.OpenElement(741, "h5");
        __builder.AddAttribute(742, "b-s1xggin9xp");
        __builder.AddContent(743, Localizer["RestartDownload"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(744, "\n            ");
        __builder.OpenElement(745, "button");
        __builder.AddAttribute(746, "class", "close-btn");
        __builder.AddAttribute(747, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseRestartConfirmation));
        __builder.AddAttribute(748, "b-s1xggin9xp");
        __builder.AddMarkupContent(749, "<i class=\"fas fa-times\" b-s1xggin9xp></i>");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(750, "\n        ");
        __builder.OpenElement(751, "div");
        __builder.AddAttribute(752, "class", "confirm-body");
        __builder.AddAttribute(753, "b-s1xggin9xp");
        __builder.OpenElement(754, "p");
        __builder.AddAttribute(755, "class", "text-muted");
        __builder.AddAttribute(756, "b-s1xggin9xp");
        __builder.AddContent(757, Localizer["RestartDownloadWarning"]);
        __builder.CloseElement();
        // In batch mode the count shown is the whole selection. ConfirmRestart restarts the
        // selected rows of the loaded page, and those are the whole selection, because selections
        // can only come from rows of that page and are cleared on each successful load.
        if (isBatchRestart)
        {
            __builder.OpenElement(758, "div");
            __builder.AddAttribute(759, "class", "mt-2 small");
            __builder.AddAttribute(760, "b-s1xggin9xp");
            __builder.AddMarkupContent(761, "<i class=\"fas fa-list me-2\" b-s1xggin9xp></i>");
            __builder.OpenElement(762, "strong");
            __builder.AddAttribute(763, "b-s1xggin9xp");
            __builder.AddContent(764, selectedFiles.Count);
            __builder.AddContent(765, " ");
            __builder.AddContent(766, Localizer["Selected"]);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else if (pendingRestartFile != null)
        {
            __builder.OpenElement(767, "div");
            __builder.AddAttribute(768, "class", "mt-2 small");
            __builder.AddAttribute(769, "b-s1xggin9xp");
            __builder.AddMarkupContent(770, "<i class=\"fas fa-file me-2\" b-s1xggin9xp></i>");
            __builder.OpenElement(771, "strong");
            __builder.AddAttribute(772, "b-s1xggin9xp");
            // In single mode the dialog names the pending file. If pendingRestartFile is null and
            // the mode is not batch, no summary line is rendered.
            __builder.AddContent(773, pendingRestartFile.Name);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(774, "\n        ");
        __builder.OpenElement(775, "div");
        __builder.AddAttribute(776, "class", "confirm-footer");
        __builder.AddAttribute(777, "b-s1xggin9xp");
        __builder.OpenElement(778, "button");
        __builder.AddAttribute(779, "class", "btn btn-secondary");
        __builder.AddAttribute(780, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseRestartConfirmation));
        __builder.AddAttribute(781, "b-s1xggin9xp");
        __builder.AddContent(782, Localizer["Cancel"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(783, "\n            ");
        __builder.OpenElement(784, "button");
        __builder.AddAttribute(785, "class", "btn btn-warning");
        // isRestarting disables the confirm button from the first StateHasChanged in
        // ConfirmRestart until CloseRestartConfirmation, so a second click cannot start another
        // round of restart requests.
        __builder.AddAttribute(786, "disabled", isRestarting);
        __builder.AddAttribute(787, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ConfirmRestart));
        __builder.AddAttribute(788, "b-s1xggin9xp");
        __builder.AddMarkupContent(789, "<i class=\"fas fa-redo me-2\" b-s1xggin9xp></i>");
        __builder.AddContent(790, Localizer["RestartDownload"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// Set by the parent. When it is true and CurrentPath is not empty, every parameter update can
    /// trigger a load through OnParametersSetAsync.
    /// </summary>
    [Parameter] public bool IsVisible { get; set; }
    /// <summary>
    /// Raised by the close button and the backdrop. The parent must set IsVisible to false itself
    /// to hide the modal.
    /// </summary>
    [Parameter] public EventCallback OnClose { get; set; }
    /// <summary>
    /// Folder context sent with every service call. While it is empty, loading, clearing,
    /// restarting and removing all return without doing anything.
    /// </summary>
    [Parameter] public string CurrentPath { get; set; } = "";
    
    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
    [Inject] private ToastService ToastService { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResources> Localizer { get; set; } = default!;
    [Inject] private CloudDriveService CloudDriveService { get; set; } = default!;
    
    /// <summary>
    /// Rows of the current page as last loaded. RemoveFiles also trims it locally after a removal.
    /// </summary>
    private List<OfflineFile> offlineFiles = new();
    /// <summary>
    /// Selected rows, keyed by InfoHash. Because it is a set, adding a hash that is already
    /// selected changes nothing.
    /// </summary>
    private HashSet<string> selectedFiles = new();
    private bool isLoading = false;
    private string? error = null;
    /// <summary>
    /// One-based page number sent to the server. ChangePage keeps it within 1 to totalPages, and
    /// LoadOfflineFiles clamps it when the server reports fewer pages.
    /// </summary>
    private uint currentPage = 1;
    /// <summary>
    /// Page count from the last successful load. When the server returns 0, the clamp in
    /// LoadOfflineFiles is skipped and both pagers stay hidden.
    /// </summary>
    private uint totalPages = 1;
    /// <summary>
    /// Quota figures from the last successful load. It is null until then, which hides the header
    /// widget and the clear menu.
    /// </summary>
    private CloudDriveSrv.Protos.OfflineStatus? offlineStatus;
    /// <summary>
    /// Task count over all pages, shown only in the footer pager.
    /// </summary>
    private uint totalCount = 0;
    private uint pageRowCount = 0;
    private bool showRemoveConfirm = false;
    /// <summary>
    /// Shared by the remove and clear dialogs. Every Show and Close method of those two dialogs
    /// resets it to false, so the option starts unchecked each time.
    /// </summary>
    private bool deleteFilesPermanently = false;
    /// <summary>
    /// Target of a single remove. It is null in batch mode, where ConfirmRemove uses selectedFiles
    /// instead.
    /// </summary>
    private string? pendingRemovalInfoHash = null;
    private bool isBatchRemoval = false;
    private bool showRestartConfirm = false;
    /// <summary>
    /// Target of a single restart. It is null in batch mode, and CloseRestartConfirmation sets it
    /// to null after every confirmation.
    /// </summary>
    private OfflineFile? pendingRestartFile = null;
    private bool isRestarting = false;
    private bool isBatchRestart = false;
    private bool showClearConfirm = false;
    /// <summary>
    /// Filter chosen in the clear menu, held between ShowClearConfirmation and ConfirmClear. Before
    /// any menu choice, its initial value only affects the text of the hidden dialog.
    /// </summary>
    private CloudDriveSrv.Protos.ClearOfflineFileRequest.Types.Filter pendingClearFilter = CloudDriveSrv.Protos.ClearOfflineFileRequest.Types.Filter.All;
    private ElementReference selectAllCheckbox;
    
    
    /// <summary>
    /// Runs after each parameter update from the parent. A load starts when the modal is visible
    /// and CurrentPath is set, unless a load is already running and rows are already shown. So
    /// every parameter update while visible fetches the current page again, and an empty list is
    /// fetched again even during a load.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (IsVisible && !string.IsNullOrEmpty(CurrentPath))
        {
            if (offlineFiles.Count == 0 || !isLoading)
            {
                await LoadOfflineFiles();
            }
        }
    }
    
    /// <summary>
    /// Fetches page currentPage for CurrentPath and replaces the page state. Calling
    /// StateHasChanged before the await lets the spinner render while the request runs. If the
    /// request throws, offlineFiles and the counters keep their previous values, and error is set,
    /// which switches the content area to the error state with a retry button.
    /// </summary>
    private async Task LoadOfflineFiles()
    {
        if (string.IsNullOrEmpty(CurrentPath)) return;

        isLoading = true;
        error = null;
        StateHasChanged();
        
        try
        {
            // The first two arguments are empty strings here, as in every CloudDriveService call
            // in this component. The page number and CurrentPath select what is returned.
            var result = await CloudDriveService.ListAllOfflineFilesAsync($"", $"", currentPage, CurrentPath);
            
            // ToList builds a new List, so the local removals in RemoveFiles change this copy and
            // not the response's collection.
            offlineFiles = result.OfflineFiles.ToList();
            offlineStatus = result.Status;
            totalPages = result.PageCount;
            totalCount = result.TotalCount;
            pageRowCount = result.PageRowCount;
            
            // Handles a page that no longer exists. For example, if a clear leaves 2 pages while
            // the user is on page 4, currentPage becomes 2 and the method calls itself for that
            // page. The return skips the selection clear below, because the inner call does it. A
            // totalPages of 0 leaves currentPage unchanged.
            if (currentPage > totalPages && totalPages > 0)
            {
                currentPage = totalPages;
                await LoadOfflineFiles();
                return;
            }
            
            // Clear selection when loading new page
            selectedFiles.Clear();
        }
        catch (Exception ex)
        {
            // Only the exception message is kept, and it is rendered under the Error heading. The
            // full exception goes only to the console line below.
            error = ex.Message;
            Console.WriteLine($"[ERROR] Failed to load offline files: {ex.Message}");
        }
        finally
        {
            // The finally block runs on success, on failure and after the early return of the
            // clamp branch, so isLoading is cleared on every exit and the spinner is replaced.
            isLoading = false;
            StateHasChanged();
        }
    }
    
    /// <summary>
    /// Reloads the same page. Both refresh buttons use it.
    /// </summary>
    private async Task RefreshList()
    {
        await LoadOfflineFiles();
    }
    
    /// <summary>
    /// Asks the server to clear the tasks that match the filter, then reloads so the list, quota
    /// and page count reflect the result. The reload may also clamp currentPage. Failures show a
    /// toast, are not rethrown, and leave the list unchanged.
    /// </summary>
    private async Task ClearByFilter(CloudDriveSrv.Protos.ClearOfflineFileRequest.Types.Filter filter)
    {
        if (string.IsNullOrEmpty(CurrentPath)) return;
        
        try
        {
            // The downloaded files can be deleted only for All and Finished, and for every other
            // filter the flag is forced to false. For example, Finished with the box ticked sends
            // true, while Error sends false.
            var deleteFiles = filter == CloudDriveSrv.Protos.ClearOfflineFileRequest.Types.Filter.All || 
                             filter == CloudDriveSrv.Protos.ClearOfflineFileRequest.Types.Filter.Finished 
                             ? deleteFilesPermanently : false;
                             
            await CloudDriveService.ClearOfflineFilesAsync($"", $"", filter, deleteFiles, CurrentPath);
            // The success toast is shown before the reload. A failed reload therefore shows as the
            // error state in the modal, not as a failed clear.
            ToastService.ShowSuccess(Localizer["OperationSucceeded"], 5000);
            await LoadOfflineFiles();
        }
        catch (Exception ex)
        {
            ToastService.ShowError($"{Localizer["OperationFailed"]}: {ex.Message}", 5000);
        }
    }
    
    /// <summary>
    /// Records which filter the user picked and opens the dialog with the delete option unchecked.
    /// </summary>
    private void ShowClearConfirmation(CloudDriveSrv.Protos.ClearOfflineFileRequest.Types.Filter filter)
    {
        pendingClearFilter = filter;
        deleteFilesPermanently = false;
        showClearConfirm = true;
        StateHasChanged();
    }
    
    /// <summary>
    /// Hides the dialog and resets the delete option. pendingClearFilter is kept, so it only
    /// matters again after the next menu choice.
    /// </summary>
    private void CloseClearConfirmation()
    {
        showClearConfirm = false;
        deleteFilesPermanently = false;
        StateHasChanged();
    }
    
    /// <summary>
    /// The clear runs before the dialog closes. ClearByFilter must still see the user's
    /// deleteFilesPermanently choice, and CloseClearConfirmation resets that field, so the order of
    /// these two calls matters.
    /// </summary>
    private async Task ConfirmClear()
    {
        await ClearByFilter(pendingClearFilter);
        CloseClearConfirmation();
    }
    
    /// <summary>
    /// Localized name of each known filter. Any other value falls back to its enum name.
    /// </summary>
    private string GetFilterName(CloudDriveSrv.Protos.ClearOfflineFileRequest.Types.Filter filter)
    {
        return filter switch
        {
            CloudDriveSrv.Protos.ClearOfflineFileRequest.Types.Filter.All => Localizer["All"],
            CloudDriveSrv.Protos.ClearOfflineFileRequest.Types.Filter.Finished => Localizer["Completed"],
            CloudDriveSrv.Protos.ClearOfflineFileRequest.Types.Filter.Error => Localizer["Error"],
            CloudDriveSrv.Protos.ClearOfflineFileRequest.Types.Filter.Downloading => Localizer["Downloading"],
            _ => filter.ToString()
        };
    }
    
    
    /// <summary>
    /// Stores the row object because ConfirmRestart needs its Url and ParentId. Clearing
    /// isBatchRestart makes the dialog show this file's name.
    /// </summary>
    private void ShowRestartConfirmation(OfflineFile file)
    {
        pendingRestartFile = file;
        isBatchRestart = false;
        showRestartConfirm = true;
        StateHasChanged();
    }
    
    /// <summary>
    /// Returns early when nothing is selected. pendingRestartFile is cleared, so ConfirmRestart
    /// uses only the batch branch.
    /// </summary>
    private void ShowBatchRestartConfirmation()
    {
        if (!selectedFiles.Any()) return;
        
        pendingRestartFile = null;
        isBatchRestart = true;
        showRestartConfirm = true;
        StateHasChanged();
    }
    
    /// <summary>
    /// Also resets isRestarting. ConfirmRestart relies on this method in its finally block to
    /// enable the button again.
    /// </summary>
    private void CloseRestartConfirmation()
    {
        showRestartConfirm = false;
        pendingRestartFile = null;
        isBatchRestart = false;
        isRestarting = false;
        StateHasChanged();
    }
    
    /// <summary>
    /// Restarts either the selected rows or the single pending file, one request at a time, then
    /// reloads the page. If a request throws, the remaining files are not sent, requests already
    /// sent are not undone here, and a single error toast is shown. In every case the finally block
    /// closes the dialog.
    /// </summary>
    private async Task ConfirmRestart()
    {
        if (string.IsNullOrEmpty(CurrentPath)) return;
        
        isRestarting = true;
        StateHasChanged();
        
        try
        {
            if (isBatchRestart)
            {
                // The selection is matched against rows of the loaded page, so the full
                // OfflineFile, including its Url and ParentId, is available for each selected
                // hash.
                var filesToRestart = offlineFiles.Where(f => selectedFiles.Contains(f.InfoHash)).ToList();
                
                foreach (var file in filesToRestart)
                {
                    await CloudDriveService.RestartOfflineTaskAsync($"", $"", 
                        file.InfoHash, file.Url, file.ParentId, path: CurrentPath);
                    // Task.Yield lets the current context run other queued work, such as renders,
                    // between one restart request and the next.
                    await Task.Yield();
                }
                
                ToastService.ShowSuccess(Localizer["OperationSucceeded"], 5000);
            }
            else if (pendingRestartFile != null)
            {
                await CloudDriveService.RestartOfflineTaskAsync($"", $"",
                    pendingRestartFile.InfoHash, pendingRestartFile.Url, 
                    pendingRestartFile.ParentId, path: CurrentPath);
                ToastService.ShowSuccess(Localizer["OperationSucceeded"], 5000);
            }
            
            // LoadOfflineFiles already clears the selection when it succeeds. The Clear after it
            // also empties the selection when the reload fails, because the reload catches its own
            // exception.
            await LoadOfflineFiles();
            selectedFiles.Clear();
        }
        catch (Exception ex)
        {
            ToastService.ShowError($"{Localizer["OperationFailed"]}: {ex.Message}", 5000);
        }
        finally
        {
            CloseRestartConfirmation();
        }
    }
    
    // Pagination methods
    private async Task ChangePage(uint page)
    {
        // Pages are one-based. The check rejects 0 and anything past totalPages, including the
        // uint.MaxValue that currentPage - 1 produces on page 1. A rejected page stores nothing
        // and fetches nothing.
        if (page < 1 || page > totalPages) return;
        
        currentPage = page;
        await LoadOfflineFiles();
    }
    
    /// <summary>
    /// Start of a window of up to five page buttons around currentPage. The int cast happens before
    /// subtracting, so pages 1 and 2 give -1 and 0, which Math.Max raises to 1 instead of wrapping.
    /// For example, page 1 of 10 gives the range 1 to 3, and page 5 gives 3 to 7.
    /// </summary>
    private int GetStartPage()
    {
        return Math.Max(1, (int)currentPage - 2);
    }
    
    /// <summary>
    /// End of the window, limited to totalPages. For example, page 10 of 10 gives the range 8 to
    /// 10, and page 1 of 2 gives 1 to 2.
    /// </summary>
    private int GetEndPage()
    {
        return Math.Min((int)totalPages, (int)currentPage + 2);
    }
    
    // Selection methods
    private void HandleSelectAllChange(ChangeEventArgs e)
    {
        // The header checkbox reports a bool. Checked selects every row of the current page, and
        // unchecked clears the selection.
        var isChecked = (bool)e.Value!;
        
        if (isChecked)
        {
            // Select all
            selectedFiles.Clear();
            // Clearing before UnionWith makes the set equal to exactly this page's hashes, with no
            // stale entries left.
            selectedFiles.UnionWith(offlineFiles.Select(f => f.InfoHash));
        }
        else
        {
            // Deselect all
            selectedFiles.Clear();
        }
        
        StateHasChanged();
    }
    
    /// <summary>
    /// Same effect as ticking the header checkbox. The toggle button uses it through
    /// ToggleSelectAll.
    /// </summary>
    private void SelectAll()
    {
        selectedFiles.Clear();
        selectedFiles.UnionWith(offlineFiles.Select(f => f.InfoHash));
        StateHasChanged();
    }
    
    /// <summary>
    /// A partial selection counts as not all selected, so the button selects every row in that case
    /// instead of clearing.
    /// </summary>
    private void ToggleSelectAll()
    {
        if (IsAllSelected)
        {
            ClearSelection();
        }
        else
        {
            SelectAll();
        }
    }
    
    private void ClearSelection()
    {
        selectedFiles.Clear();
        StateHasChanged();
    }
    
    /// <summary>
    /// Add and Remove on the set ignore a hash that is already present or already absent. The
    /// desktop and mobile checkboxes of one row therefore cannot count it twice.
    /// </summary>
    private void HandleFileSelectionChange(string infoHash, bool isSelected)
    {
        if (isSelected)
        {
            selectedFiles.Add(infoHash);
        }
        else
        {
            selectedFiles.Remove(infoHash);
        }
        
        StateHasChanged();
    }
    
    /// <summary>
    /// Sends one request for all the hashes, then updates the page locally instead of reloading.
    /// The matching rows and their selection entries are dropped, while totalCount, totalPages and
    /// offlineStatus keep the values from the last load until the next fetch. Failures show a
    /// toast, log to the console, and leave the list untouched.
    /// </summary>
    private async Task RemoveFiles(List<string> infoHashes, bool deleteFiles)
    {
        if (string.IsNullOrEmpty(CurrentPath)) return;

        // Raising isLoading replaces the table with the spinner for the duration of the request.
        isLoading = true;
        StateHasChanged();
        
        try
        {
            await CloudDriveService.RemoveOfflineFilesAsync($"", $"", deleteFiles, infoHashes, CurrentPath);

            // Remove from local list
            offlineFiles.RemoveAll(f => infoHashes.Contains(f.InfoHash));
            selectedFiles.ExceptWith(infoHashes);
            
            // The toast text says deleted or removed, following the same flag that was sent to the
            // server.
            ToastService.ShowSuccess(deleteFiles ? Localizer["FilesDeletedSuccessfully"] : Localizer["FilesRemovedSuccessfully"], 5000);
        }
        catch (Exception ex)
        {
            ToastService.ShowError($"{Localizer["OperationFailed"]}: {ex.Message}", 5000);
            Console.WriteLine($"[ERROR] Failed to remove offline files: {ex.Message}");
        }
        finally
        {
            isLoading = false;
            StateHasChanged();
        }
    }
    
    /// <summary>
    /// Calls a JavaScript function named copyToClipboard, which must be defined on the page. If the
    /// call throws, the exception is caught and its message shown in an error toast.
    /// </summary>
    private async Task CopyUrlToClipboard(string url)
    {
        try
        {
            await JSRuntime.InvokeVoidAsync("copyToClipboard", url);
            ToastService.ShowSuccess(Localizer["URLCopiedToClipboard"], 5000);
        }
        catch (Exception ex)
        {
            ToastService.ShowError($"{Localizer["Error"]}: {ex.Message}", 5000);
            Console.WriteLine($"[ERROR] Failed to copy URL to clipboard: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Opens the remove dialog for one row. Batch mode is cleared and the delete option starts
    /// unchecked.
    /// </summary>
    private void ShowRemoveConfirmation(string infoHash)
    {
        pendingRemovalInfoHash = infoHash;
        isBatchRemoval = false;
        deleteFilesPermanently = false;
        showRemoveConfirm = true;
        StateHasChanged();
    }
    
    /// <summary>
    /// Returns early with nothing selected. Otherwise it opens the dialog in batch mode, with no
    /// single target and the delete option unchecked.
    /// </summary>
    private void ShowBatchRemoveConfirmation()
    {
        if (!selectedFiles.Any()) return;
        
        pendingRemovalInfoHash = null;
        isBatchRemoval = true;
        deleteFilesPermanently = false;
        showRemoveConfirm = true;
        StateHasChanged();
    }
    
    /// <summary>
    /// Resets every piece of remove state, so the next opening starts from a single, unchecked,
    /// target-free dialog.
    /// </summary>
    private void CloseRemoveConfirmation()
    {
        showRemoveConfirm = false;
        pendingRemovalInfoHash = null;
        isBatchRemoval = false;
        deleteFilesPermanently = false;
        StateHasChanged();
    }
    
    /// <summary>
    /// Reads deleteFilesPermanently before CloseRemoveConfirmation resets it. In batch mode, ToList
    /// gives RemoveFiles a separate list, so the ExceptWith on selectedFiles there does not read
    /// from the set it is changing. If the selection is empty, nothing is sent, but the dialog
    /// still closes.
    /// </summary>
    private async Task ConfirmRemove()
    {
        if (isBatchRemoval)
        {
            if (selectedFiles.Any())
            {
                await RemoveFiles(selectedFiles.ToList(), deleteFilesPermanently);
            }
        }
        else if (pendingRemovalInfoHash != null)
        {
            await RemoveFiles(new List<string> { pendingRemovalInfoHash }, deleteFilesPermanently);
        }
        
        CloseRemoveConfirmation();
    }
    
    /// <summary>
    /// Only raises OnClose. A default EventCallback with no delegate completes without doing
    /// anything.
    /// </summary>
    private async Task CloseModal()
    {
        await OnClose.InvokeAsync();
    }
    
    // Helper methods
    private string GetFileIcon(string fileName)
    {
        // Matching ignores case through ToLowerInvariant, and a name without an extension gets the
        // generic icon. For example, Movie.MKV becomes .mkv and maps to fa-video.
        var extension = Path.GetExtension(fileName).ToLowerInvariant();
        return extension switch
        {
            ".mp4" or ".mkv" or ".mov" or ".avi" or ".wmv" => "fas fa-video",
            ".mp3" or ".aac" or ".wav" or ".flac" => "fas fa-music",
            ".jpg" or ".png" or ".gif" or ".bmp" or ".jpeg" => "fas fa-image",
            ".pdf" => "fas fa-file-pdf",
            ".doc" or ".docx" => "fas fa-file-word",
            ".xls" or ".xlsx" => "fas fa-file-excel",
            ".ppt" or ".pptx" => "fas fa-file-powerpoint",
            ".zip" or ".rar" or ".7z" => "fas fa-file-archive",
            ".txt" => "fas fa-file-alt",
            _ => "fas fa-file"
        };
    }
    
    /// <summary>
    /// CSS class for the status badge, with status-unknown for any value outside the four known
    /// states.
    /// </summary>
    private string GetStatusClass(OfflineFileStatus status)
    {
        return status switch
        {
            OfflineFileStatus.OfflineInit => "status-init",
            OfflineFileStatus.OfflineDownloading => "status-downloading",
            OfflineFileStatus.OfflineFinished => "status-finished",
            OfflineFileStatus.OfflineError => "status-error",
            _ => "status-unknown"
        };
    }
    
    /// <summary>
    /// Icon class for the status badge, with a question mark for any value outside the four known
    /// states.
    /// </summary>
    private string GetStatusIcon(OfflineFileStatus status)
    {
        return status switch
        {
            OfflineFileStatus.OfflineInit => "fas fa-clock",
            OfflineFileStatus.OfflineDownloading => "fas fa-download",
            OfflineFileStatus.OfflineFinished => "fas fa-check-circle",
            OfflineFileStatus.OfflineError => "fas fa-exclamation-triangle",
            _ => "fas fa-question-circle"
        };
    }
    
    /// <summary>
    /// Localized status text, with the Unknown key as the fallback.
    /// </summary>
    private string GetStatusText(OfflineFileStatus status)
    {
        return status switch
        {
            OfflineFileStatus.OfflineInit => Localizer["Queued"],
            OfflineFileStatus.OfflineDownloading => Localizer["Downloading"],
            OfflineFileStatus.OfflineFinished => Localizer["Completed"],
            OfflineFileStatus.OfflineError => Localizer["Error"],
            _ => Localizer["Unknown"]
        };
    }
    
    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit is TB, so sizes of 1024 TB and
    /// more stay in TB. For example, 1536 gives 1.5 KB, and 5368709120 gives 5 GB. The 0.## format
    /// drops trailing zeros and uses the current culture's decimal separator.
    /// </summary>
    private string FormatBytes(ulong bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        double len = bytes;
        int order = 0;
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len /= 1024;
        }
        return $"{len:0.##} {sizes[order]}";
    }
    
    private string FormatUnixTime(ulong unixTime)
    {
        // Treats the value as seconds since the Unix epoch. The ulong is cast to long, and
        // FromUnixTimeSeconds throws ArgumentOutOfRangeException for values past the year 9999
        // range.
        var dateTime = DateTimeOffset.FromUnixTimeSeconds((long)unixTime);
        // Converts to the local time zone of the process running the component. The format has no
        // year, so tasks from different years can show the same text.
        return dateTime.ToLocalTime().ToString("MM/dd HH:mm");
    }
    
    /// <summary>
    /// Picks the bar gradient from the percentage computed in the markup. The bounds 50, 80 and 90
    /// are exclusive: 49.9 stays in the first band, exactly 80 gives the orange-ending gradient,
    /// and 90 or more gives red.
    /// </summary>
    private string GetQuotaGradientColor(double usagePercentage)
    {
        // Gradient from green -> yellow -> orange -> red based on usage percentage
        if (usagePercentage < 50)
        {
            return "linear-gradient(90deg, #22c55e 0%, #16a34a 100%)";
        }
        else if (usagePercentage < 80)
        {
            return "linear-gradient(90deg, #22c55e 0%, #eab308 100%)";
        }
        else if (usagePercentage < 90)
        {
            return "linear-gradient(90deg, #22c55e 0%, #f97316 100%)";
        }
        else
        {
            return "linear-gradient(90deg, #22c55e 0%, #ef4444 100%)";
        }
    }
    
    private int GetCompletedCount()
    {
        return offlineFiles.Count(f => f.Status == CloudDriveSrv.Protos.OfflineFileStatus.OfflineFinished);
    }
    
    private int GetActiveCount()
    {
        return offlineFiles.Count(f => f.Status == CloudDriveSrv.Protos.OfflineFileStatus.OfflineDownloading);
    }
    
    // Selection state properties
    private bool IsAllSelected => offlineFiles.Any() && selectedFiles.Count == offlineFiles.Count;
    /// <summary>
    /// True only for a partial selection. An empty page, no selection or a full selection all give
    /// false; in the full case the checkbox shows checked instead.
    /// </summary>
    private bool IsIndeterminate => selectedFiles.Count > 0 && selectedFiles.Count < offlineFiles.Count;
    
    // Set indeterminate state for checkbox
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Only try to access checkbox if it's been rendered
        try
        {
            // Context is null until the header checkbox has been captured, which happens only
            // after the table branch has rendered at least once. The row check skips the call
            // while the list is empty.
            if (selectAllCheckbox.Context != null && offlineFiles.Any())
            {
                // After every render, the flag is pushed through a JavaScript helper named
                // setCheckboxIndeterminate, because indeterminate exists only as a DOM property.
                // Any exception from the call is caught below and logged.
                await JSRuntime.InvokeVoidAsync("setCheckboxIndeterminate", selectAllCheckbox, IsIndeterminate);
            }
        }
        catch (Exception ex)
        {
            // Log but don't fail - this is just for UI enhancement
            Console.WriteLine($"Error setting indeterminate state: {ex.Message}");
        }
        
        // Always runs after the checkbox update attempt, whether that attempt succeeded, threw or
        // was skipped.
        await base.OnAfterRenderAsync(firstRender);
    }

    public void Dispose()
    {
    }
}
