/*
 * Draws the backup-task page from component fields. The top has a header with refresh,
 * show-all-status and add buttons. Below it, the list area shows a spinner while isLoading is set,
 * an empty state when backupList has no entries, or one card per backup sorted by source path.
 * Each card reads its BackupStatus and looks up its inline destination editor, status panel and
 * refresh spinner by the card's source path string. After the list, flags such as
 * showAddBackupWizard, showBackupSettingsModal and showRemoveBackupConfirmModal decide which
 * overlays are drawn, while two folder pickers are always present with their visibility passed in.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using CloudDriveModern.Shared;
using CloudDriveSrv.Protos;
using Microsoft.Extensions.Localization;

namespace CloudDriveModern.Pages
{
    public partial class Backups : ComponentBase, IDisposable
    {
        /// <summary>
        /// Rebuilds the entire page on every render from the current field values. The renderer
        /// compares each new tree with the previous one by sequence number, which is the first
        /// argument of every builder call. Each number therefore belongs to one call site and
        /// repeats inside loops, and rows produced by a loop are matched by their position in the
        /// sequence. Every Open call must be matched by a Close call inside the same branch. A
        /// branch that leaves an element open would nest all later markup, including the overlays
        /// at the end, inside the wrong parent.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // The page header holds a title block on the left and an action group on the right.
            // All of it is closed before the list container opens, so the buttons stay visible
            // whichever of the three list states is drawn.
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "content-header");
            __builder.AddAttribute(2, "b-goh01nakzb");
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "header-content");
            __builder.AddAttribute(5, "b-goh01nakzb");
            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "b-goh01nakzb");
            __builder.OpenElement(8, "h1");
            __builder.AddAttribute(9, "b-goh01nakzb");
// Localizer looks up each visible label by key, so the text follows the current UI culture.
// Passing the LocalizedString to AddContent renders its text; where a string is needed, such as an
// attribute value or a ternary result, the code casts it explicitly instead.
__builder.AddContent(10, Localizer["BackupTasks"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(11, "\n            ");
            __builder.OpenElement(12, "p");
            __builder.AddAttribute(13, "class", "content-description");
            __builder.AddAttribute(14, "b-goh01nakzb");
__builder.AddContent(15, Localizer["ManageBackupTasks"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(16, "\n        ");
            __builder.OpenElement(17, "div");
            __builder.AddAttribute(18, "class", "header-actions");
            __builder.AddAttribute(19, "b-goh01nakzb");
            __builder.OpenElement(20, "button");
            __builder.AddAttribute(21, "class", "btn btn-outline me-2");
            // The refresh button hands clicks to RefreshBackups. Because its disabled attribute is
            // bound to isLoading, a second load cannot be started from this button while one is
            // running. Blazor omits a boolean attribute whose value is false, so the button is
            // enabled again once isLoading drops back.
            __builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, RefreshBackups));
            __builder.AddAttribute(23, "disabled", isLoading);
            // The cast gives the title attribute the translated text as a plain string rather than
            // the LocalizedString object.
            __builder.AddAttribute(24, "title", (string)Localizer["Refresh"]);
            __builder.AddAttribute(25, "b-goh01nakzb");
            __builder.OpenElement(26, "i");
            // The same sync icon is reused in both states and gains fa-spin only while isLoading
            // is true. When idle, the class ends in a trailing space, which browsers ignore.
            __builder.AddAttribute(27, "class", "fas fa-sync-alt " + (isLoading ? "fa-spin" : ""));
            __builder.AddAttribute(28, "b-goh01nakzb");
            __builder.CloseElement();
            __builder.AddMarkupContent(29, "\n                ");
            __builder.OpenElement(30, "span");
            __builder.AddAttribute(31, "b-goh01nakzb");
__builder.AddContent(32, Localizer["Refresh"]);
            __builder.CloseElement();
            __builder.CloseElement();
            // The show-all-status toggle is drawn only when at least one backup exists. The
            // null-conditional chain compared with == true treats a null backupList or a null
            // Backups collection as "no backups" instead of throwing, so the button simply
            // disappears in those cases.
            if (backupList?.Backups?.Any() == true)
            {
                __builder.OpenElement(33, "button");
                __builder.AddAttribute(34, "class", "btn btn-outline me-2");
                __builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ToggleAllBackupStatusPanels));
                // Title and label both depend on showAllStatusPanels. When it is true, the button
                // offers to hide all panels, and otherwise to show them. Whatever
                // ToggleAllBackupStatusPanels does to the flag becomes visible on the render that
                // follows the click.
                __builder.AddAttribute(36, "title", showAllStatusPanels ? (string)Localizer["HideAllStatus"] : (string)Localizer["ShowAllStatus"]);
                __builder.AddAttribute(37, "b-goh01nakzb");
                __builder.OpenElement(38, "i");
                // The icon follows the same flag as the label: fa-eye-slash while the panels are
                // shown as a group, and fa-chart-line otherwise.
                __builder.AddAttribute(39, "class", "fas " + (showAllStatusPanels ? "fa-eye-slash" : "fa-chart-line"));
                __builder.AddAttribute(40, "b-goh01nakzb");
                __builder.CloseElement();
                __builder.AddMarkupContent(41, "\n                    ");
                __builder.OpenElement(42, "span");
                __builder.AddAttribute(43, "b-goh01nakzb");
__builder.AddContent(44, (string)(showAllStatusPanels ? Localizer["HideAllStatus"] : Localizer["ShowAllStatus"]));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // The header's primary Add button opens the step-by-step wizard through
            // ShowAddBackupWizard. The single-form dialog that depends on showAddBackupModal is
            // not reached from this button.
            __builder.OpenElement(45, "button");
            __builder.AddAttribute(46, "class", "btn btn-primary");
            __builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ShowAddBackupWizard));
            __builder.AddAttribute(48, "b-goh01nakzb");
            __builder.AddMarkupContent(49, "<i class=\"fas fa-plus\" b-goh01nakzb></i>\n                ");
            __builder.OpenElement(50, "span");
            __builder.AddAttribute(51, "b-goh01nakzb");
__builder.AddContent(52, Localizer["Add"]);
            __builder.CloseElement();
            __builder.CloseElement();
            // These three closes end header-actions, header-content and content-header in that
            // order. The list container that follows is therefore a sibling of the header, not a
            // child of it.
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(53, "\n\n");
            // The list container always exists. Exactly one of three states is drawn inside it,
            // and the states are checked in order: loading, then empty, then the card list.
            __builder.OpenElement(54, "div");
            __builder.AddAttribute(55, "class", "backups-container");
            __builder.AddAttribute(56, "b-goh01nakzb");
            // Loading is tested first, so cards from an earlier backupList are hidden while a
            // refresh runs rather than shown next to the spinner.
            if (isLoading)
            {
                __builder.OpenElement(57, "div");
                __builder.AddAttribute(58, "class", "loading-container");
                __builder.AddAttribute(59, "b-goh01nakzb");
                __builder.AddMarkupContent(60, "<div class=\"loading-spinner\" b-goh01nakzb><i class=\"fas fa-spinner fa-spin\" b-goh01nakzb></i></div>\n            ");
                __builder.OpenElement(61, "p");
                __builder.AddAttribute(62, "b-goh01nakzb");
__builder.AddContent(63, Localizer["LoadingBackups"]);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else if (backupList == null || !backupList.Backups.Any())
            {
                // Reached once loading has finished and backupList is either null or holds no
                // entries. The large button here calls the same ShowAddBackupWizard as the
                // header's Add button, so both entry points start the same wizard.
                __builder.OpenElement(64, "div");
                __builder.AddAttribute(65, "class", "empty-state");
                __builder.AddAttribute(66, "b-goh01nakzb");
                __builder.AddMarkupContent(67, "<div class=\"empty-icon\" b-goh01nakzb><i class=\"fas fa-shield-alt\" b-goh01nakzb></i></div>\n            ");
                __builder.OpenElement(68, "h3");
                __builder.AddAttribute(69, "b-goh01nakzb");
__builder.AddContent(70, Localizer["NoBackupsConfigured"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(71, "\n            ");
                __builder.OpenElement(72, "p");
                __builder.AddAttribute(73, "b-goh01nakzb");
__builder.AddContent(74, Localizer["ConfigureBackupsToProtectYourData"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(75, "\n            ");
                __builder.OpenElement(76, "button");
                __builder.AddAttribute(77, "class", "btn btn-primary btn-lg");
                // This button and the header button share a handler. Any change to how a new
                // backup is started therefore affects both of them.
                __builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ShowAddBackupWizard));
                __builder.AddAttribute(79, "b-goh01nakzb");
                __builder.AddMarkupContent(80, "<i class=\"fas fa-plus\" b-goh01nakzb></i>\n                ");
__builder.AddContent(81, Localizer["CreateYourFirstBackup"]);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else
            {
                // Holds one card per backup. Each card is a single element tagged with a
                // status-dependent class, and all of the card's sections nest inside it.
                __builder.OpenElement(82, "div");
                __builder.AddAttribute(83, "class", "backup-list");
                __builder.AddAttribute(84, "b-goh01nakzb");
                // Cards are sorted by source path with the default string comparer on every
                // render, so the order does not depend on the order the server returns entries. A
                // backup whose Backup or SourcePath is null sorts before every named path, because
                // the default comparer places null first.
                foreach (var backupStatus in backupList.Backups.OrderBy(b => b.Backup?.SourcePath))
                {
// sp is the card's key. Falling back to an empty string means every sp-keyed helper receives a
// non-null string, and this iteration's lambdas capture it. For example, a status with no Backup
// message gets sp equal to the empty string, which disables its Status toggle further down.
string sp = backupStatus.Backup?.SourcePath ?? string.Empty;
                    __builder.OpenElement(85, "div");
                    // Both the card's CSS class and the icon inside it are derived from
                    // backupStatus.Status. A status change therefore restyles the whole card on
                    // the next render without any other state changing.
                    __builder.AddAttribute(86, "class", "backup-card " + (GetBackupStatusClass(backupStatus.Status)));
                    __builder.AddAttribute(87, "b-goh01nakzb");
                    __builder.OpenElement(88, "div");
                    __builder.AddAttribute(89, "class", "backup-card-header");
                    __builder.AddAttribute(90, "b-goh01nakzb");
                    __builder.OpenElement(91, "div");
                    __builder.AddAttribute(92, "class", "backup-info");
                    __builder.AddAttribute(93, "b-goh01nakzb");
                    __builder.OpenElement(94, "div");
                    __builder.AddAttribute(95, "class", "backup-icon");
                    __builder.AddAttribute(96, "b-goh01nakzb");
                    __builder.OpenElement(97, "i");
                    // The icon class is "fas " followed by the name GetBackupIcon returns. The
                    // expanded status panel reuses the same helper, so card and panel show the
                    // same symbol for a given status.
                    __builder.AddAttribute(98, "class", "fas " + (GetBackupIcon(backupStatus.Status)));
                    __builder.AddAttribute(99, "b-goh01nakzb");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(100, "\n                        ");
                    __builder.OpenElement(101, "div");
                    __builder.AddAttribute(102, "class", "backup-details");
                    __builder.AddAttribute(103, "b-goh01nakzb");
                    __builder.OpenElement(104, "div");
                    __builder.AddAttribute(105, "class", "backup-source-container");
                    __builder.AddAttribute(106, "b-goh01nakzb");
                    // The source line is a labelled span pair inside a paragraph. The copy button
                    // sits next to the paragraph, not inside it, so the path text and the button
                    // wrap independently.
                    __builder.OpenElement(107, "p");
                    __builder.AddAttribute(108, "class", "backup-source");
                    __builder.AddAttribute(109, "b-goh01nakzb");
                    __builder.OpenElement(110, "span");
                    __builder.AddAttribute(111, "class", "backup-source-label");
                    __builder.AddAttribute(112, "b-goh01nakzb");
__builder.AddContent(113, Localizer["BackupSource"]);
                    __builder.AddContent(114, ":");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(115, "\n                                    ");
                    __builder.OpenElement(116, "span");
                    __builder.AddAttribute(117, "class", "backup-source-text");
                    // The full source path goes into the title attribute as well as the visible
                    // text, so a path that the layout cuts short can still be read on hover.
                    __builder.AddAttribute(118, "title", sp);
                    __builder.AddAttribute(119, "b-goh01nakzb");
                    __builder.AddContent(120, sp);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(121, "\n                                ");
                    __builder.OpenElement(122, "button");
                    __builder.AddAttribute(123, "class", "btn btn-link btn-sm backup-source-copy");
                    // The copy lambda captures this iteration's sp, so each card copies its own
                    // path. For a card without a source path, CopySourcePathToClipboard receives
                    // the empty string.
                    __builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => CopySourcePathToClipboard(sp)));
                    __builder.AddAttribute(125, "title", (string)Localizer["CopySourcePath"]);
                    __builder.AddAttribute(126, "b-goh01nakzb");
                    __builder.AddMarkupContent(127, "<i class=\"fas fa-copy\" b-goh01nakzb></i>");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(128, "\n\n                ");
                    // The destinations block sits directly inside the card, after the header row.
                    // It has a title row with a count and an add button, and then a list that can
                    // end with an inline add row.
                    __builder.OpenElement(129, "div");
                    __builder.AddAttribute(130, "class", "backup-destinations-compact");
                    __builder.AddAttribute(131, "b-goh01nakzb");
                    __builder.OpenElement(132, "div");
                    __builder.AddAttribute(133, "class", "destinations-title-compact");
                    __builder.AddAttribute(134, "b-goh01nakzb");
                    __builder.OpenElement(135, "div");
                    __builder.AddAttribute(136, "class", "destinations-title-text");
                    __builder.AddAttribute(137, "b-goh01nakzb");
                    __builder.AddMarkupContent(138, "<i class=\"fas fa-hdd\" b-goh01nakzb></i>\n                            ");
__builder.AddContent(139, Localizer["BackupDestinations"]);
                    __builder.AddContent(140, " (");
                    // The count uses a null-safe chain and shows 0 when Backup or Destinations is
                    // missing, giving a title like "(0)". The list below uses the same null test,
                    // so the count and the rows agree.
                    __builder.AddContent(141, backupStatus.Backup?.Destinations?.Count ?? 0);
                    __builder.AddMarkupContent(142, ")\n                        ");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(143, "\n                        ");
                    __builder.OpenElement(144, "button");
                    __builder.AddAttribute(145, "class", "backup-action-btn");
                    // The plus button passes the whole backupStatus to AddInlineDestination. The
                    // inline row it relates to is looked up later by sp through
                    // IsAddingDestination, so the two must refer to the same card.
                    __builder.AddAttribute(146, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => AddInlineDestination(backupStatus)));
                    __builder.AddAttribute(147, "title", (string)Localizer["AddDestination"]);
                    __builder.AddAttribute(148, "b-goh01nakzb");
                    __builder.AddMarkupContent(149, "<i class=\"fas fa-plus\" b-goh01nakzb></i>");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(150, "\n                    ");
                    __builder.OpenElement(151, "div");
                    __builder.AddAttribute(152, "class", "destinations-list-compact");
                    __builder.AddAttribute(153, "b-goh01nakzb");
                    // Existing destinations are listed only when the collection exists. A Backup
                    // without Destinations produces an empty list element rather than an
                    // exception.
                    if (backupStatus.Backup?.Destinations != null)
                    {
                        // foreach gives every iteration its own destination variable. The checkbox
                        // and trash handlers created in one row therefore act on that row's
                        // destination object, not on the last one in the list.
                        foreach (var destination in backupStatus.Backup.Destinations)
                        {
                            __builder.OpenElement(154, "div");
                            __builder.AddAttribute(155, "class", "destination-item-compact");
                            __builder.AddAttribute(156, "b-goh01nakzb");
                            __builder.OpenElement(157, "div");
                            __builder.AddAttribute(158, "class", "destination-info-compact");
                            __builder.AddAttribute(159, "b-goh01nakzb");
                            __builder.OpenElement(160, "span");
                            __builder.AddAttribute(161, "class", "destination-path-compact");
                            __builder.AddAttribute(162, "b-goh01nakzb");
                            // Shows the destination path as stored, with no title attribute. A
                            // long path here may be cut short by the compact layout, unlike the
                            // source path above.
                            __builder.AddContent(163, destination.DestinationPath);
                            __builder.CloseElement();
                            __builder.AddMarkupContent(164, "\n                                        ");
                            __builder.OpenElement(165, "div");
                            __builder.AddAttribute(166, "class", "destination-controls-compact");
                            __builder.AddAttribute(167, "b-goh01nakzb");
                            __builder.OpenElement(168, "label");
                            __builder.AddAttribute(169, "class", "destination-toggle-compact");
                            __builder.AddAttribute(170, "b-goh01nakzb");
                            __builder.OpenElement(171, "input");
                            __builder.AddAttribute(172, "type", "checkbox");
                            // The checked attribute is a one-way value taken from
                            // destination.IsEnabled on each render. A click changes the box in the
                            // browser, and the next render resets it to whatever IsEnabled then
                            // holds.
                            __builder.AddAttribute(173, "checked", destination.IsEnabled);
                            // The new checked value arrives in ChangeEventArgs as a bool, which
                            // the cast unwraps, and is passed with sp and the destination to
                            // ToggleDestinationEnabled. Because the lambda is async, ComponentBase
                            // renders once when the handler first awaits and again when the task
                            // completes.
                            __builder.AddAttribute(174, "onchange", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, async (e) => await ToggleDestinationEnabled(sp, destination, (bool)e.Value)));
                            __builder.AddAttribute(175, "class", "destination-checkbox");
                            __builder.AddAttribute(176, "b-goh01nakzb");
                            __builder.CloseElement();
                            __builder.AddMarkupContent(177, "\n                                                ");
                            __builder.OpenElement(178, "span");
                            // The status word and its enabled or disabled class both read
                            // destination.IsEnabled. The text and the colour therefore switch
                            // together on the next render after a toggle.
                            __builder.AddAttribute(179, "class", "destination-status-text " + (destination.IsEnabled ? "enabled" : "disabled"));
                            __builder.AddAttribute(180, "b-goh01nakzb");
__builder.AddContent(181, (string)(destination.IsEnabled ? Localizer["Enabled"] : Localizer["Disabled"]));
                            __builder.CloseElement();
                            __builder.CloseElement();
                            __builder.AddMarkupContent(182, "\n                                            ");
                            __builder.OpenElement(183, "button");
                            __builder.AddAttribute(184, "class", "backup-action-btn-small");
                            // Removal is keyed by sp and the destination object together. The
                            // trash button sits outside the label that wraps the checkbox, so
                            // clicking it cannot toggle the checkbox as a side effect.
                            __builder.AddAttribute(185, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => RemoveDestination(sp, destination)));
                            __builder.AddAttribute(186, "title", (string)Localizer["RemoveDestination"]);
                            __builder.AddAttribute(187, "b-goh01nakzb");
                            __builder.AddMarkupContent(188, "<i class=\"fas fa-trash\" b-goh01nakzb></i>");
                            __builder.CloseElement();
                            __builder.CloseElement();
                            __builder.CloseElement();
                            __builder.CloseElement();
                        }
                    }
                    // The inline add row appears under the existing destinations while
                    // IsAddingDestination(sp) is true. Its path, auto-create flag and folder name
                    // are all read through sp-keyed helpers, so each card keeps a separate draft,
                    // and the source path acts as the key for that draft.
                    if (IsAddingDestination(sp))
                    {
                        __builder.OpenElement(189, "div");
                        // The adding class on top of the normal row class marks this draft row
                        // apart from saved destinations, while it keeps the same compact layout.
                        __builder.AddAttribute(190, "class", "destination-item-compact destination-item-adding");
                        __builder.AddAttribute(191, "b-goh01nakzb");
                        __builder.OpenElement(192, "div");
                        __builder.AddAttribute(193, "class", "input-group");
                        __builder.AddAttribute(194, "b-goh01nakzb");
                        __builder.OpenElement(195, "input");
                        __builder.AddAttribute(196, "type", "text");
                        __builder.AddAttribute(197, "class", "form-control");
                        // The box shows GetDestinationPath(sp) as a one-way value. Typing is
                        // blocked by readonly, so the path normally arrives through the folder
                        // picker opened by the cloud button.
                        __builder.AddAttribute(198, "value", GetDestinationPath(sp));
                        // The oninput handler writes the current text through SetDestinationPath.
                        // A null event value becomes the empty string, so the stored draft path is
                        // never null from this handler.
                        __builder.AddAttribute(199, "oninput", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (e) => SetDestinationPath(sp, e.Value?.ToString() ?? "")));
                        __builder.AddAttribute(200, "placeholder", (string)Localizer["EnterDestinationPath"]);
                        // An attribute added with no value is rendered as present, which makes the
                        // box readonly.
                        __builder.AddAttribute(201, "readonly");
                        __builder.AddAttribute(202, "b-goh01nakzb");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(203, "\n                                    ");
                        __builder.OpenElement(204, "button");
                        __builder.AddAttribute(205, "class", "btn btn-outline-secondary btn-sm");
                        // The cloud button passes this card's sp to
                        // ShowDestinationPathSelectorForInline. The button has type="button", so
                        // if the row is ever placed inside a form, clicking it will not submit
                        // that form.
                        __builder.AddAttribute(206, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ShowDestinationPathSelectorForInline(sp)));
                        __builder.AddAttribute(207, "type", "button");
                        __builder.AddAttribute(208, "b-goh01nakzb");
                        __builder.AddMarkupContent(209, "<i class=\"fas fa-cloud\" b-goh01nakzb></i>");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(210, "\n                                    ");
                        __builder.OpenElement(211, "button");
                        __builder.AddAttribute(212, "class", "btn btn-outline-danger btn-sm");
                        // The cancel button passes only sp to CancelAddingDestination, so dropping
                        // the draft does not touch the card's saved destinations.
                        __builder.AddAttribute(213, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => CancelAddingDestination(sp)));
                        __builder.AddAttribute(214, "type", "button");
                        __builder.AddAttribute(215, "b-goh01nakzb");
                        __builder.AddMarkupContent(216, "<i class=\"fas fa-times\" b-goh01nakzb></i>");
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.AddMarkupContent(217, "\n                                \n                                ");
                        __builder.OpenElement(218, "div");
                        __builder.AddAttribute(219, "class", "destination-options");
                        __builder.AddAttribute(220, "b-goh01nakzb");
                        __builder.OpenElement(221, "label");
                        __builder.AddAttribute(222, "class", "form-check-label");
                        __builder.AddAttribute(223, "b-goh01nakzb");
                        __builder.OpenElement(224, "input");
                        __builder.AddAttribute(225, "type", "checkbox");
                        __builder.AddAttribute(226, "class", "form-check-input");
                        // The auto-create checkbox shows GetDestinationAutoCreate(sp) one-way. Its
                        // change handler passes the new bool to SetDestinationAutoCreate, so the
                        // draft flag lives in sp-keyed state rather than in a bound field.
                        __builder.AddAttribute(227, "checked", GetDestinationAutoCreate(sp));
                        __builder.AddAttribute(228, "onchange", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (e) => SetDestinationAutoCreate(sp, (bool)e.Value)));
                        __builder.AddAttribute(229, "b-goh01nakzb");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(230, "\n                                        ");
__builder.AddContent(231, Localizer["AutoCreate"]);
                        __builder.AddContent(232, " ");
                        __builder.OpenElement(233, "strong");
                        __builder.AddAttribute(234, "b-goh01nakzb");
                        // The bold name after the label comes from
                        // GetInlineDestinationSourceFolderName(sp), so it names the folder of the
                        // card that owns this draft.
                        __builder.AddContent(235, GetInlineDestinationSourceFolderName(sp));
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.AddMarkupContent(236, "\n                                    ");
                        __builder.OpenElement(237, "button");
                        __builder.AddAttribute(238, "class", "btn btn-sm btn-primary");
                        // Saving passes the whole backupStatus to SaveInlineDestination. The
                        // button is disabled until GetDestinationPath(sp) holds non-whitespace
                        // text, so an empty path or one made only of spaces cannot be submitted
                        // from here.
                        __builder.AddAttribute(239, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SaveInlineDestination(backupStatus)));
                        __builder.AddAttribute(240, "disabled", string.IsNullOrWhiteSpace(GetDestinationPath(sp)));
                        __builder.AddAttribute(241, "b-goh01nakzb");
                        __builder.AddMarkupContent(242, "<i class=\"fas fa-check\" b-goh01nakzb></i>\n                                        ");
__builder.AddContent(243, Localizer["Add"]);
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                    // The red error strip requires both an Error status and a non-empty message. A
                    // message attached to any other status is not shown here, although the
                    // expanded status panel prints it whatever the status.
                    if (!string.IsNullOrEmpty(backupStatus.StatusMessage) && backupStatus.Status == BackupStatus.Types.Status.Error)
                    {
                        __builder.OpenElement(244, "div");
                        __builder.AddAttribute(245, "class", "backup-error-message");
                        __builder.AddAttribute(246, "b-goh01nakzb");
                        __builder.AddMarkupContent(247, "<i class=\"fas fa-exclamation-triangle\" b-goh01nakzb></i>\n                        ");
                        // The message is added as text content, so any markup characters in it are
                        // shown literally rather than interpreted.
                        __builder.AddContent(248, backupStatus.StatusMessage);
                        __builder.CloseElement();
                    }
                    // The card body holds the grid of settings, the optional last-run line and the
                    // action bar. It is closed after the last-run check, before the actions open.
                    __builder.OpenElement(249, "div");
                    __builder.AddAttribute(250, "class", "backup-card-content");
                    __builder.AddAttribute(251, "b-goh01nakzb");
                    __builder.OpenElement(252, "div");
                    __builder.AddAttribute(253, "class", "backup-info-grid");
                    __builder.AddAttribute(254, "b-goh01nakzb");
                    __builder.OpenElement(255, "div");
                    __builder.AddAttribute(256, "class", "backup-info-item");
                    __builder.AddAttribute(257, "b-goh01nakzb");
                    __builder.AddMarkupContent(258, "<i class=\"fas fa-clock\" b-goh01nakzb></i>\n                            ");
                    __builder.OpenElement(259, "span");
                    __builder.AddAttribute(260, "class", "info-label");
                    __builder.AddAttribute(261, "b-goh01nakzb");
__builder.AddContent(262, Localizer["FileWatcher"]);
                    __builder.AddContent(263, ":");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(264, "\n                            ");
                    __builder.OpenElement(265, "span");
                    // Both the watcher's text and its class are computed from
                    // backupStatus.WatcherStatus. The wording and the colour therefore always
                    // describe the same watcher state.
                    __builder.AddAttribute(266, "class", "info-value " + (GetWatcherStatusClass(backupStatus.WatcherStatus)));
                    __builder.AddAttribute(267, "b-goh01nakzb");
                    // GetWatcherStatusText turns the watcher enum into the display text. The card
                    // shows no raw enum value here.
                    __builder.AddContent(268, GetWatcherStatusText(backupStatus.WatcherStatus));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(269, "\n                        \n                        ");
                    __builder.OpenElement(270, "div");
                    __builder.AddAttribute(271, "class", "backup-info-item");
                    __builder.AddAttribute(272, "b-goh01nakzb");
                    __builder.AddMarkupContent(273, "<i class=\"fas fa-check-circle\" b-goh01nakzb></i>\n                            ");
                    __builder.OpenElement(274, "span");
                    __builder.AddAttribute(275, "class", "info-label");
                    __builder.AddAttribute(276, "b-goh01nakzb");
__builder.AddContent(277, Localizer["CompletionRule"]);
                    __builder.AddContent(278, ":");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(279, "\n                            ");
                    __builder.OpenElement(280, "span");
                    __builder.AddAttribute(281, "class", "info-value");
                    __builder.AddAttribute(282, "b-goh01nakzb");
                    // When Backup is null, this row falls back to FileCompletionRule.None, so
                    // every card still shows a completion rule. The fallback only affects the
                    // display and is not written back anywhere.
                    __builder.AddContent(283, GetFileCompletionRuleShortText(backupStatus.Backup?.FileCompletionRule ?? FileCompletionRule.None));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(284, "\n                        \n                        ");
                    __builder.OpenElement(285, "div");
                    __builder.AddAttribute(286, "class", "backup-info-item");
                    __builder.AddAttribute(287, "b-goh01nakzb");
                    __builder.AddMarkupContent(288, "<i class=\"fas fa-trash\" b-goh01nakzb></i>\n                            ");
                    __builder.OpenElement(289, "span");
                    __builder.AddAttribute(290, "class", "info-label");
                    __builder.AddAttribute(291, "b-goh01nakzb");
__builder.AddContent(292, Localizer["DeleteRule"]);
                    __builder.AddContent(293, ":");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(294, "\n                            ");
                    __builder.OpenElement(295, "span");
                    __builder.AddAttribute(296, "class", "info-value");
                    __builder.AddAttribute(297, "b-goh01nakzb");
                    // The fallback for the delete rule is FileDeleteRule.Delete, not Keep. A card
                    // whose Backup is missing therefore reads as deleting, which is worth
                    // remembering when reading an incomplete entry.
                    __builder.AddContent(298, GetFileDeleteRuleShortText(backupStatus.Backup?.FileDeleteRule ?? FileDeleteRule.Delete));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(299, "\n                        \n                        ");
                    __builder.OpenElement(300, "div");
                    __builder.AddAttribute(301, "class", "backup-info-item");
                    __builder.AddAttribute(302, "b-goh01nakzb");
                    __builder.AddMarkupContent(303, "<i class=\"fas fa-copy\" b-goh01nakzb></i>\n                            ");
                    __builder.OpenElement(304, "span");
                    __builder.AddAttribute(305, "class", "info-label");
                    __builder.AddAttribute(306, "b-goh01nakzb");
__builder.AddContent(307, Localizer["ReplaceRule"]);
                    __builder.AddContent(308, ":");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(309, "\n                            ");
                    __builder.OpenElement(310, "span");
                    __builder.AddAttribute(311, "class", "info-value");
                    __builder.AddAttribute(312, "b-goh01nakzb");
                    // The replace-rule row falls back to FileReplaceRule.Skip when Backup is
                    // missing, in the same way as the two rule rows above it.
                    __builder.AddContent(313, GetFileReplaceRuleShortText(backupStatus.Backup?.FileReplaceRule ?? FileReplaceRule.Skip));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(314, "\n                        \n                        ");
                    __builder.OpenElement(315, "div");
                    __builder.AddAttribute(316, "class", "backup-info-item");
                    __builder.AddAttribute(317, "b-goh01nakzb");
                    __builder.AddMarkupContent(318, "<i class=\"fas fa-filter\" b-goh01nakzb></i>\n                            ");
                    __builder.OpenElement(319, "span");
                    __builder.AddAttribute(320, "class", "info-label");
                    __builder.AddAttribute(321, "b-goh01nakzb");
__builder.AddContent(322, Localizer["BackupRules"]);
                    __builder.AddContent(323, ":");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(324, "\n                            ");
                    __builder.OpenElement(325, "span");
                    __builder.AddAttribute(326, "class", "info-value");
                    __builder.AddAttribute(327, "b-goh01nakzb");
                    // Shows the number of filter rules, or 0 when Backup or FileBackupRules is
                    // missing, then a space and the localized "Rules" word. For example, three
                    // rules display as the number 3 followed by that label.
                    __builder.AddContent(328, backupStatus.Backup?.FileBackupRules?.Count ?? 0);
                    __builder.AddContent(329, " ");
                    __builder.AddContent(330, Localizer["Rules"]);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                    // The last-run line is considered only when the backup has at least one
                    // destination. The guard with == true also covers a null Backup or a null
                    // Destinations collection.
                    if (backupStatus.Backup?.Destinations?.Any() == true)
                    {
                        // Keeps the destinations that have a LastFinishTime, orders them from
                        // latest to earliest and takes the first. With two finished destinations,
                        // the later finish wins, and destinations that never finished are ignored.
                        var lastRun = backupStatus.Backup.Destinations
                            .Where(d => d.LastFinishTime != null)
                            .OrderByDescending(d => d.LastFinishTime)
                            .FirstOrDefault();
                        
                        // lastRun is null when no destination passed the filter. In that case the
                        // line is omitted instead of showing an empty time.
                        if (lastRun?.LastFinishTime != null)
                        {
                            __builder.OpenElement(331, "div");
                            __builder.AddAttribute(332, "class", "backup-last-run");
                            __builder.AddAttribute(333, "b-goh01nakzb");
                            __builder.AddMarkupContent(334, "<i class=\"fas fa-history\" b-goh01nakzb></i>\n                                ");
                            __builder.OpenElement(335, "span");
                            __builder.AddAttribute(336, "b-goh01nakzb");
__builder.AddContent(337, Localizer["LastBackup"]);
                            __builder.AddContent(338, ": ");
                            // The timestamp is converted with ToDateTime and then passed to
                            // FormatDateTime, which produces the text shown.
                            __builder.AddContent(339, FormatDateTime(lastRun.LastFinishTime.ToDateTime()));
                            __builder.CloseElement();
                            __builder.CloseElement();
                        }
                    }
                    __builder.CloseElement();
                    __builder.AddMarkupContent(340, "\n\n                ");
                    __builder.OpenElement(341, "div");
                    __builder.AddAttribute(342, "class", "backup-actions");
                    __builder.AddAttribute(343, "b-goh01nakzb");
                    // Backup?.IsEnabled == false holds only for a definition that exists and is
                    // disabled. When Backup is missing, the comparison is null against false,
                    // which is false, so such a card shows Disable rather than Enable.
                    if (backupStatus.Backup?.IsEnabled == false)
                    {
                        __builder.OpenElement(344, "button");
                        __builder.AddAttribute(345, "class", "btn btn-success btn-sm");
                        // Enable and Disable receive the whole backupStatus. Only one of the two
                        // buttons is drawn, and which one depends on the current enabled flag.
                        __builder.AddAttribute(346, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => EnableBackup(backupStatus)));
                        __builder.AddAttribute(347, "b-goh01nakzb");
                        __builder.AddMarkupContent(348, "<i class=\"fas fa-play\" b-goh01nakzb></i>\n                            ");
__builder.AddContent(349, Localizer["Enable"]);
                        __builder.CloseElement();
                    }
                    else
                    {
                        __builder.OpenElement(350, "button");
                        __builder.AddAttribute(351, "class", "btn btn-outline-secondary btn-sm");
                        // Shown for enabled backups and also when Backup is null, as explained for
                        // the condition above.
                        __builder.AddAttribute(352, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => DisableBackup(backupStatus)));
                        __builder.AddAttribute(353, "b-goh01nakzb");
                        __builder.AddMarkupContent(354, "<i class=\"fas fa-pause\" b-goh01nakzb></i>\n                            ");
__builder.AddContent(355, Localizer["Disable"]);
                        __builder.CloseElement();
                    }
                    __builder.OpenElement(356, "button");
                    __builder.AddAttribute(357, "class", "btn btn-outline-primary btn-sm");
                    // The restart button, shown with a redo icon and the RestartScan label, passes
                    // the card's backupStatus to RestartBackup.
                    __builder.AddAttribute(358, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => RestartBackup(backupStatus)));
                    __builder.AddAttribute(359, "b-goh01nakzb");
                    __builder.AddMarkupContent(360, "<i class=\"fas fa-redo\" b-goh01nakzb></i>\n                        ");
__builder.AddContent(361, Localizer["RestartScan"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(362, "\n\n                    ");
                    __builder.OpenElement(363, "button");
                    __builder.AddAttribute(364, "class", "btn btn-outline-info btn-sm");
                    // Settings passes the card's backupStatus to ShowBackupSettings. The settings
                    // dialog further down is drawn only once selectedBackupForSettings is
                    // non-null.
                    __builder.AddAttribute(365, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ShowBackupSettings(backupStatus)));
                    __builder.AddAttribute(366, "b-goh01nakzb");
                    __builder.AddMarkupContent(367, "<i class=\"fas fa-cog\" b-goh01nakzb></i>\n                        ");
__builder.AddContent(368, Localizer["Settings"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(369, "\n\n                    ");
                    __builder.OpenElement(370, "button");
                    __builder.AddAttribute(371, "class", "btn btn-outline-danger btn-sm");
                    // Remove does not delete anything directly. It hands the backupStatus to
                    // ShowRemoveBackupConfirmation, and the actual removal runs from the
                    // confirmation dialog at the end of the page.
                    __builder.AddAttribute(372, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ShowRemoveBackupConfirmation(backupStatus)));
                    __builder.AddAttribute(373, "b-goh01nakzb");
                    __builder.AddMarkupContent(374, "<i class=\"fas fa-trash\" b-goh01nakzb></i>\n                        ");
__builder.AddContent(375, Localizer["Remove"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(376, "\n\n        ");
                    __builder.OpenElement(377, "button");
                    __builder.AddAttribute(378, "class", "btn btn-outline-secondary btn-sm backup-status-toggle");
                    // The Status toggle is disabled when sp is empty. The expanded flag, the
                    // detailed status and the refresh spinner are all looked up by sp, and an
                    // empty key would not identify this card.
                    __builder.AddAttribute(379, "disabled", string.IsNullOrEmpty(sp));
                    // The toggle and the panel's own close button both call
                    // ToggleBackupStatusPanel(sp), so either one flips the same per-card state.
                    __builder.AddAttribute(380, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ToggleBackupStatusPanel(sp)));
                    // IsBackupStatusExpanded(sp) is asked three times in this render, for the
                    // title, the icon and whether to draw the panel. The button and the panel
                    // agree only if it returns the same answer each time within one render.
                    __builder.AddAttribute(381, "title", (string)(IsBackupStatusExpanded(sp) ? Localizer["HideStatus"] : Localizer["ShowStatus"]));
                    __builder.AddAttribute(382, "b-goh01nakzb");
                    __builder.OpenElement(383, "i");
                    __builder.AddAttribute(384, "class", "fas " + (IsBackupStatusExpanded(sp) ? "fa-chevron-up" : "fa-chart-line"));
                    __builder.AddAttribute(385, "b-goh01nakzb");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(386, "\n                        ");
__builder.AddContent(387, Localizer["Status"]);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    // The status panel is drawn inside the action bar, right after the Status
                    // button, so it opens below the buttons within the same card.
                    if (IsBackupStatusExpanded(sp))
                    {
                        __builder.OpenElement(388, "div");
                        __builder.AddAttribute(389, "class", "backup-status-panel");
                        __builder.AddAttribute(390, "b-goh01nakzb");
                        __builder.OpenElement(391, "div");
                        __builder.AddAttribute(392, "class", "status-panel-header");
                        __builder.AddAttribute(393, "b-goh01nakzb");
                        __builder.OpenElement(394, "h4");
                        __builder.AddAttribute(395, "b-goh01nakzb");
                        __builder.AddMarkupContent(396, "<i class=\"fas fa-chart-line\" b-goh01nakzb></i>\n                                ");
__builder.AddContent(397, Localizer["BackupStatusDetails"]);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(398, "\n                            ");
                        __builder.OpenElement(399, "div");
                        __builder.AddAttribute(400, "class", "status-panel-actions");
                        __builder.AddAttribute(401, "b-goh01nakzb");
                        __builder.OpenElement(402, "button");
                        __builder.AddAttribute(403, "class", "btn btn-sm btn-outline-secondary");
                        // The panel's refresh button calls RefreshBackupStatus(sp) for this card
                        // only. The page-wide refresh in the header is a separate call.
                        __builder.AddAttribute(404, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => RefreshBackupStatus(sp)));
                        __builder.AddAttribute(405, "b-goh01nakzb");
                        __builder.OpenElement(406, "i");
                        // The icon spins while IsRefreshingStatus(sp) is true. Each card tracks
                        // its own refresh, so one card refreshing does not animate the others.
                        __builder.AddAttribute(407, "class", "fas fa-sync-alt " + (IsRefreshingStatus(sp) ? "fa-spin" : ""));
                        __builder.AddAttribute(408, "b-goh01nakzb");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(409, "\n                                    ");
__builder.AddContent(410, Localizer["Refresh"]);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(411, "\n                                ");
                        __builder.OpenElement(412, "button");
                        __builder.AddAttribute(413, "class", "btn btn-sm btn-outline-secondary");
                        // The close button reuses the same toggle call as the card's Status button
                        // rather than a dedicated close method.
                        __builder.AddAttribute(414, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ToggleBackupStatusPanel(sp)));
                        __builder.AddAttribute(415, "b-goh01nakzb");
                        __builder.AddMarkupContent(416, "<i class=\"fas fa-times\" b-goh01nakzb></i>");
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.AddMarkupContent(417, "\n                        \n                        ");
                        __builder.OpenElement(418, "div");
                        __builder.AddAttribute(419, "class", "status-panel-content");
                        __builder.AddAttribute(420, "b-goh01nakzb");
                        // The panel prefers the detailed status held for sp and falls back to the
                        // card's own list entry. It therefore shows the overall status and message
                        // even before any detailed result exists.
                        var detailedStatus = GetExpandedBackupStatus(sp) ?? backupStatus;
                        __builder.OpenElement(421, "div");
                        __builder.AddAttribute(422, "class", "status-overview");
                        __builder.AddAttribute(423, "b-goh01nakzb");
                        __builder.OpenElement(424, "div");
                        __builder.AddAttribute(425, "class", "status-item");
                        __builder.AddAttribute(426, "b-goh01nakzb");
                        __builder.OpenElement(427, "div");
                        // The panel's icon colour comes from GetStatusClass, while the card uses
                        // GetBackupStatusClass. Both read the same Status value, but the two
                        // helpers can style it differently.
                        __builder.AddAttribute(428, "class", "status-icon " + (GetStatusClass(detailedStatus.Status)));
                        __builder.AddAttribute(429, "b-goh01nakzb");
                        __builder.OpenElement(430, "i");
                        __builder.AddAttribute(431, "class", "fas " + (GetBackupIcon(detailedStatus.Status)));
                        __builder.AddAttribute(432, "b-goh01nakzb");
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.AddMarkupContent(433, "\n                                    ");
                        __builder.OpenElement(434, "div");
                        __builder.AddAttribute(435, "class", "status-details");
                        __builder.AddAttribute(436, "b-goh01nakzb");
                        __builder.OpenElement(437, "span");
                        __builder.AddAttribute(438, "class", "status-label");
                        __builder.AddAttribute(439, "b-goh01nakzb");
__builder.AddContent(440, Localizer["CurrentStatus"]);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(441, "\n                                        ");
                        __builder.OpenElement(442, "span");
                        __builder.AddAttribute(443, "class", "status-value");
                        __builder.AddAttribute(444, "b-goh01nakzb");
                        // GetStatusText gives the status wording shown beside the icon. The card
                        // itself shows no status text, only its icon and class.
                        __builder.AddContent(445, GetStatusText(detailedStatus.Status));
                        __builder.CloseElement();
                        // Unlike the card's red strip, the panel prints any non-empty message
                        // regardless of status.
                        if (!string.IsNullOrEmpty(detailedStatus.StatusMessage))
                        {
                            __builder.OpenElement(446, "span");
                            __builder.AddAttribute(447, "class", "status-message");
                            __builder.AddAttribute(448, "b-goh01nakzb");
                            __builder.AddContent(449, detailedStatus.StatusMessage);
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.CloseElement();
                        // The recent-errors block appears only when Errors is non-null and
                        // non-empty. The null-conditional chain with == true handles a missing
                        // collection.
                        if (detailedStatus.Errors?.Any() == true)
                        {
                            __builder.OpenElement(450, "div");
                            __builder.AddAttribute(451, "class", "status-errors");
                            __builder.AddAttribute(452, "b-goh01nakzb");
                            __builder.OpenElement(453, "h5");
                            __builder.AddAttribute(454, "b-goh01nakzb");
                            __builder.AddMarkupContent(455, "<i class=\"fas fa-exclamation-triangle text-danger\" b-goh01nakzb></i>\n                                        ");
__builder.AddContent(456, Localizer["RecentErrors"]);
                            __builder.AddContent(457, " (");
                            // The heading shows the full error count, not the number of entries
                            // listed below it.
                            __builder.AddContent(458, detailedStatus.Errors.Count);
                            __builder.AddMarkupContent(459, ")\n                                    ");
                            __builder.CloseElement();
                            __builder.AddMarkupContent(460, "\n                                    ");
                            __builder.OpenElement(461, "div");
                            __builder.AddAttribute(462, "class", "error-list");
                            __builder.AddAttribute(463, "b-goh01nakzb");
                            // Errors are ordered newest first by Time and cut to five. With twelve
                            // errors, the heading reads "(12)" and the five most recent are
                            // listed.
                            foreach (var error in detailedStatus.Errors.OrderByDescending(e => e.Time).Take(5))
                            {
                                __builder.OpenElement(464, "div");
                                __builder.AddAttribute(465, "class", "error-item");
                                __builder.AddAttribute(466, "b-goh01nakzb");
                                __builder.OpenElement(467, "div");
                                __builder.AddAttribute(468, "class", "error-time");
                                __builder.AddAttribute(469, "b-goh01nakzb");
                                // Each error time is converted with ToDateTime and then formatted
                                // by FormatDateTime, the same formatter used for the last-run
                                // line.
                                __builder.AddContent(470, FormatDateTime(error.Time.ToDateTime()));
                                __builder.CloseElement();
                                __builder.AddMarkupContent(471, "\n                                                ");
                                __builder.OpenElement(472, "div");
                                __builder.AddAttribute(473, "class", "error-message");
                                __builder.AddAttribute(474, "b-goh01nakzb");
                                __builder.AddContent(475, error.Message);
                                __builder.CloseElement();
                                __builder.CloseElement();
                            }
                            __builder.CloseElement();
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(476, "\n\n");
            // A script element pointing at the modal helper file is drawn on every render, after
            // the list and before any overlay.
            __builder.OpenElement(477, "script");
            __builder.AddAttribute(478, "src", "/js/backups-modal-helper.js");
            __builder.AddAttribute(479, "b-goh01nakzb");
            __builder.CloseElement();
            // The single-form add dialog is drawn while showAddBackupModal is true. Clicking the
            // backdrop calls CloseModals, the same handler as the header close button and Cancel.
            if (showAddBackupModal)
            {
                __builder.OpenElement(480, "div");
                __builder.AddAttribute(481, "class", "backups-modal-backdrop");
                __builder.AddAttribute(482, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseModals));
                __builder.AddAttribute(483, "b-goh01nakzb");
                __builder.OpenElement(484, "div");
                __builder.AddAttribute(485, "class", "modal-content");
                // Stopping click propagation on the content box keeps clicks inside the dialog
                // from reaching the backdrop's CloseModals handler. Without it, any click in a
                // field would close the dialog.
                __builder.AddEventStopPropagationAttribute(486, "onclick", true);
                __builder.AddAttribute(487, "b-goh01nakzb");
                __builder.OpenElement(488, "div");
                __builder.AddAttribute(489, "class", "modal-header");
                __builder.AddAttribute(490, "b-goh01nakzb");
                __builder.OpenElement(491, "h3");
                __builder.AddAttribute(492, "b-goh01nakzb");
__builder.AddContent(493, Localizer["AddNewBackup"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(494, "\n                ");
                __builder.OpenElement(495, "button");
                __builder.AddAttribute(496, "class", "btn-close");
                __builder.AddAttribute(497, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseModals));
                __builder.AddAttribute(498, "b-goh01nakzb");
                __builder.AddMarkupContent(499, "<i class=\"fas fa-times\" b-goh01nakzb></i>");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(500, "\n            ");
                __builder.OpenElement(501, "div");
                __builder.AddAttribute(502, "class", "modal-body");
                __builder.AddAttribute(503, "b-goh01nakzb");
                __builder.OpenElement(504, "div");
                __builder.AddAttribute(505, "class", "form-group");
                __builder.AddAttribute(506, "b-goh01nakzb");
                __builder.OpenElement(507, "label");
                __builder.AddAttribute(508, "b-goh01nakzb");
__builder.AddContent(509, Localizer["SourcePath"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(510, "\n                    ");
                __builder.OpenElement(511, "input");
                __builder.AddAttribute(512, "type", "text");
                __builder.AddAttribute(513, "class", "form-control");
                __builder.AddAttribute(514, "placeholder", (string)Localizer["EnterSourcePath"]);
                // The source field shows newBackupSourcePath through BindConverter, so a null
                // field is displayed as an empty box.
                __builder.AddAttribute(515, "value", BindConverter.FormatValue(newBackupSourcePath));
                // The binder writes the text back on change, which for a text box fires when it
                // loses focus or the entry is committed, not on every keystroke.
                // SetUpdatesAttributeName tells the renderer that this event updates the value
                // attribute, so the field and the box stay in step.
                __builder.AddAttribute(516, "onchange", EventCallback.Factory.CreateBinder<string>(this, __value => newBackupSourcePath = __value, newBackupSourcePath));
                __builder.SetUpdatesAttributeName("value");
                __builder.AddAttribute(517, "b-goh01nakzb");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(518, "\n                ");
                __builder.OpenElement(519, "div");
                __builder.AddAttribute(520, "class", "form-group");
                __builder.AddAttribute(521, "b-goh01nakzb");
                __builder.OpenElement(522, "label");
                __builder.AddAttribute(523, "b-goh01nakzb");
__builder.AddContent(524, Localizer["DestinationPath"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(525, "\n                    ");
                __builder.OpenElement(526, "input");
                __builder.AddAttribute(527, "type", "text");
                __builder.AddAttribute(528, "class", "form-control");
                __builder.AddAttribute(529, "placeholder", (string)Localizer["EnterDestinationPath"]);
                // The destination field is bound to newBackupDestinationPath, the same field the
                // destination folder picker further down receives as its InitialPath.
                __builder.AddAttribute(530, "value", BindConverter.FormatValue(newBackupDestinationPath));
                __builder.AddAttribute(531, "onchange", EventCallback.Factory.CreateBinder<string>(this, __value => newBackupDestinationPath = __value, newBackupDestinationPath));
                __builder.SetUpdatesAttributeName("value");
                __builder.AddAttribute(532, "b-goh01nakzb");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(533, "\n            ");
                __builder.OpenElement(534, "div");
                __builder.AddAttribute(535, "class", "modal-footer");
                __builder.AddAttribute(536, "b-goh01nakzb");
                __builder.OpenElement(537, "button");
                __builder.AddAttribute(538, "class", "btn btn-secondary");
                __builder.AddAttribute(539, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseModals));
                __builder.AddAttribute(540, "b-goh01nakzb");
__builder.AddContent(541, Localizer["Cancel"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(542, "\n                ");
                __builder.OpenElement(543, "button");
                __builder.AddAttribute(544, "class", "btn btn-primary");
                __builder.AddAttribute(545, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, AddNewBackup));
                // Only the source path is required here. The Add button stays disabled while
                // newBackupSourcePath is empty or whitespace, and a blank destination does not
                // block it.
                __builder.AddAttribute(546, "disabled", string.IsNullOrWhiteSpace(newBackupSourcePath));
                __builder.AddAttribute(547, "b-goh01nakzb");
__builder.AddContent(548, Localizer["Add"]);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // The wizard dialog is drawn while showAddBackupWizard is true. Its title, step
            // markers, body and footer all follow wizardCurrentStep, and its backdrop closes it
            // through CloseModals like the other dialogs.
            if (showAddBackupWizard)
            {
                // The wizard's backdrop and content use the same click-propagation pattern as the
                // simple dialog, so only clicks outside the content box close it.
                __builder.OpenElement(549, "div");
                __builder.AddAttribute(550, "class", "backups-modal-backdrop");
                __builder.AddAttribute(551, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseModals));
                __builder.AddAttribute(552, "b-goh01nakzb");
                __builder.OpenElement(553, "div");
                __builder.AddAttribute(554, "class", "modal-content backup-settings-modal");
                // The wizard content carries the backup-settings-modal class, the same class the
                // edit dialog uses, so both forms share one dialog layout.
                __builder.AddEventStopPropagationAttribute(555, "onclick", true);
                __builder.AddAttribute(556, "b-goh01nakzb");
                __builder.OpenElement(557, "div");
                __builder.AddAttribute(558, "class", "modal-header");
                __builder.AddAttribute(559, "b-goh01nakzb");
                __builder.OpenElement(560, "h3");
                __builder.AddAttribute(561, "b-goh01nakzb");
__builder.AddContent(562, Localizer["AddNewBackup"]);
                __builder.AddContent(563, " - ");
__builder.AddContent(564, Localizer["Step"]);
                __builder.AddContent(565, " ");
                // The title reads "Step", the current step number, "Of", and WIZARD_TOTAL_STEPS.
                // On the second step it shows step 2 of that total.
                __builder.AddContent(566, wizardCurrentStep);
                __builder.AddContent(567, " ");
__builder.AddContent(568, Localizer["Of"]);
                __builder.AddContent(569, " ");
                __builder.AddContent(570, WIZARD_TOTAL_STEPS);
                __builder.CloseElement();
                __builder.AddMarkupContent(571, "\n                ");
                __builder.OpenElement(572, "button");
                __builder.AddAttribute(573, "class", "btn-close");
                __builder.AddAttribute(574, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseModals));
                __builder.AddAttribute(575, "b-goh01nakzb");
                __builder.AddMarkupContent(576, "<i class=\"fas fa-times\" b-goh01nakzb></i>");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(577, "\n\n            \n            ");
                __builder.OpenElement(578, "div");
                __builder.AddAttribute(579, "class", "wizard-progress");
                __builder.AddAttribute(580, "b-goh01nakzb");
                __builder.OpenElement(581, "div");
                __builder.AddAttribute(582, "class", "wizard-steps");
                __builder.AddAttribute(583, "b-goh01nakzb");
                __builder.OpenElement(584, "div");
                // A marker is active once the current step reaches it and completed once the
                // current step has passed it. On step 3, markers 1 and 2 get "active completed",
                // marker 3 gets "active" and marker 4 gets neither. The fourth marker has no
                // completed state because no step follows it.
                __builder.AddAttribute(585, "class", "wizard-step " + (wizardCurrentStep >= 1 ? "active" : "") + " " + (wizardCurrentStep > 1 ? "completed" : ""));
                __builder.AddAttribute(586, "b-goh01nakzb");
                __builder.AddMarkupContent(587, "<div class=\"step-number\" b-goh01nakzb>1</div>\n                        ");
                __builder.OpenElement(588, "div");
                __builder.AddAttribute(589, "class", "step-label");
                __builder.AddAttribute(590, "b-goh01nakzb");
__builder.AddContent(591, Localizer["BasicSettings"]);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(592, "\n                    ");
                __builder.OpenElement(593, "div");
                __builder.AddAttribute(594, "class", "wizard-step " + (wizardCurrentStep >= 2 ? "active" : "") + " " + (wizardCurrentStep > 2 ? "completed" : ""));
                __builder.AddAttribute(595, "b-goh01nakzb");
                __builder.AddMarkupContent(596, "<div class=\"step-number\" b-goh01nakzb>2</div>\n                        ");
                __builder.OpenElement(597, "div");
                __builder.AddAttribute(598, "class", "step-label");
                __builder.AddAttribute(599, "b-goh01nakzb");
__builder.AddContent(600, Localizer["BackupRules"]);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(601, "\n                    ");
                __builder.OpenElement(602, "div");
                __builder.AddAttribute(603, "class", "wizard-step " + (wizardCurrentStep >= 3 ? "active" : "") + " " + (wizardCurrentStep > 3 ? "completed" : ""));
                __builder.AddAttribute(604, "b-goh01nakzb");
                __builder.AddMarkupContent(605, "<div class=\"step-number\" b-goh01nakzb>3</div>\n                        ");
                __builder.OpenElement(606, "div");
                __builder.AddAttribute(607, "class", "step-label");
                __builder.AddAttribute(608, "b-goh01nakzb");
__builder.AddContent(609, Localizer["FullScanRules"]);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(610, "\n                    ");
                __builder.OpenElement(611, "div");
                // The four markers are written out by hand, so a step added to the body also needs
                // its own marker here and another look at the progress width below.
                __builder.AddAttribute(612, "class", "wizard-step " + (wizardCurrentStep >= 4 ? "active" : ""));
                __builder.AddAttribute(613, "b-goh01nakzb");
                __builder.AddMarkupContent(614, "<div class=\"step-number\" b-goh01nakzb>4</div>\n                        ");
                __builder.OpenElement(615, "div");
                __builder.AddAttribute(616, "class", "step-label");
                __builder.AddAttribute(617, "b-goh01nakzb");
__builder.AddContent(618, Localizer["FileFilterRules"]);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(619, "\n                ");
                __builder.OpenElement(620, "div");
                __builder.AddAttribute(621, "class", "wizard-progress-bar");
                __builder.AddAttribute(622, "b-goh01nakzb");
                __builder.OpenElement(623, "div");
                __builder.AddAttribute(624, "class", "progress-fill");
                // The width is (step - 1) / 3.0 × 100 percent. Step 1 gives 0%, step 2 gives about
                // 33.3%, step 3 about 66.7% and step 4 gives 100%, so the bar is full only on the
                // last of the four steps.
                __builder.AddAttribute(625, "style", "width: " + ((wizardCurrentStep - 1) / 3.0 * 100) + "%");
                __builder.AddAttribute(626, "b-goh01nakzb");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(627, "\n\n            ");
                __builder.OpenElement(628, "div");
                __builder.AddAttribute(629, "class", "modal-body");
                // A click anywhere in the wizard body closes the rule-type dropdown if it is open.
                // The add-rule area on step 4 stops propagation, so the click that opens the
                // dropdown does not reach this handler and close it straight away.
                __builder.AddAttribute(630, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => 
                {
                    // The flag is cleared only when it is set, so clicks while the dropdown is
                    // already closed do not change it.
                    if (showRuleTypeDropdown)
                    {
                        showRuleTypeDropdown = false;
                        StateHasChanged();
                    }
                }));
                __builder.AddAttribute(631, "b-goh01nakzb");
                // Each step's content is chosen by an equality test on wizardCurrentStep. A value
                // outside 1 to 4 leaves the body empty, while the footer still renders.
                if (wizardCurrentStep == 1)
                {
                    __builder.OpenElement(632, "div");
                    __builder.AddAttribute(633, "class", "wizard-step-content");
                    __builder.AddAttribute(634, "b-goh01nakzb");
                    __builder.OpenElement(635, "h4");
                    __builder.AddAttribute(636, "b-goh01nakzb");
__builder.AddContent(637, Localizer["BasicSettings"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(638, "\n                        ");
                    __builder.OpenElement(639, "div");
                    __builder.AddAttribute(640, "class", "form-group");
                    __builder.AddAttribute(641, "b-goh01nakzb");
                    __builder.OpenElement(642, "label");
                    __builder.AddAttribute(643, "b-goh01nakzb");
__builder.AddContent(644, Localizer["SourcePath"]);
                    __builder.AddContent(645, " *");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(646, "\n                            ");
                    __builder.OpenElement(647, "div");
                    __builder.AddAttribute(648, "class", "input-group");
                    __builder.AddAttribute(649, "b-goh01nakzb");
                    __builder.OpenElement(650, "input");
                    __builder.AddAttribute(651, "type", "text");
                    __builder.AddAttribute(652, "class", "form-control");
                    __builder.AddAttribute(653, "placeholder", (string)Localizer["EnterSourcePath"]);
                    // The source box is readonly. The path normally comes from the folder picker
                    // opened by the button beside it, while the two-way binding keeps the box
                    // showing newBackupSourcePath.
                    __builder.AddAttribute(654, "readonly");
                    // This binding targets the same newBackupSourcePath as the simple add dialog,
                    // so a value set in one is seen by the other.
                    __builder.AddAttribute(655, "value", BindConverter.FormatValue(newBackupSourcePath));
                    __builder.AddAttribute(656, "onchange", EventCallback.Factory.CreateBinder<string>(this, __value => newBackupSourcePath = __value, newBackupSourcePath));
                    __builder.SetUpdatesAttributeName("value");
                    __builder.AddAttribute(657, "b-goh01nakzb");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(658, "\n                                ");
                    __builder.OpenElement(659, "button");
                    __builder.AddAttribute(660, "class", "btn btn-outline-secondary");
                    // The folder button calls ShowSourcePathSelector. The source picker component
                    // further down reports its choice to OnSourcePathSelected and is opened with
                    // newBackupSourcePath as its starting path.
                    __builder.AddAttribute(661, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ShowSourcePathSelector()));
                    __builder.AddAttribute(662, "type", "button");
                    __builder.AddAttribute(663, "b-goh01nakzb");
                    __builder.AddMarkupContent(664, "<i class=\"fas fa-folder-open\" b-goh01nakzb></i>");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(665, "\n                            ");
                    __builder.OpenElement(666, "p");
                    __builder.AddAttribute(667, "class", "form-text");
                    __builder.AddAttribute(668, "b-goh01nakzb");
__builder.AddContent(669, Localizer["SelectFolderToBackup"]);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    // The destinations section appears only once a non-blank source path is set.
                    // The auto-create labels below name the source folder, which needs a path to
                    // exist.
                    if (!string.IsNullOrWhiteSpace(newBackupSourcePath))
                    {
                        __builder.OpenElement(670, "div");
                        __builder.AddAttribute(671, "class", "form-group");
                        __builder.AddAttribute(672, "b-goh01nakzb");
                        __builder.OpenElement(673, "div");
                        __builder.AddAttribute(674, "class", "destinations-section");
                        __builder.AddAttribute(675, "b-goh01nakzb");
                        __builder.OpenElement(676, "div");
                        __builder.AddAttribute(677, "class", "section-header");
                        __builder.AddAttribute(678, "b-goh01nakzb");
                        __builder.OpenElement(679, "label");
                        __builder.AddAttribute(680, "b-goh01nakzb");
__builder.AddContent(681, Localizer["DestinationPaths"]);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(682, "\n                                        ");
                        __builder.OpenElement(683, "button");
                        __builder.AddAttribute(684, "type", "button");
                        __builder.AddAttribute(685, "class", "btn btn-sm btn-primary");
                        // AddWizardDestination is passed as a method group. Every new row then
                        // appears on the render that follows the click.
                        __builder.AddAttribute(686, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, AddWizardDestination));
                        __builder.AddAttribute(687, "b-goh01nakzb");
                        __builder.AddMarkupContent(688, "<i class=\"fas fa-plus\" b-goh01nakzb></i>\n                                            ");
__builder.AddContent(689, Localizer["AddDestination"]);
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.AddMarkupContent(690, "\n                                    \n                                    ");
                        __builder.OpenElement(691, "div");
                        __builder.AddAttribute(692, "class", "destinations-list");
                        __builder.AddAttribute(693, "b-goh01nakzb");
                        // When wizardDestinations is empty, an info line says that destinations
                        // can be added later, so none is needed to continue.
                        if (wizardDestinations.Any())
                        {
                            // The for loop walks wizardDestinations by position, because the
                            // per-row buttons identify rows by index rather than by object.
                            for (int i = 0; i < wizardDestinations.Count; i++)
                            {
                                WizardDestination destination = wizardDestinations[i];
                                // index copies the loop counter because a C# for loop shares one
                                // counter variable across all iterations. Without the copy, every
                                // lambda below would read its final value. For example, with three
                                // rows each remove button would pass 3 instead of 0, 1 or 2.
                                int index = i;
                                __builder.OpenElement(694, "div");
                                __builder.AddAttribute(695, "class", "destination-item");
                                __builder.AddAttribute(696, "b-goh01nakzb");
                                __builder.OpenElement(697, "div");
                                __builder.AddAttribute(698, "class", "input-group");
                                __builder.AddAttribute(699, "b-goh01nakzb");
                                __builder.OpenElement(700, "input");
                                __builder.AddAttribute(701, "type", "text");
                                __builder.AddAttribute(702, "class", "form-control");
                                __builder.AddAttribute(703, "placeholder", (string)Localizer["EnterDestinationPath"]);
                                __builder.AddAttribute(704, "readonly");
                                // The row's path box is readonly and bound to destination.Path.
                                // Like the source box, it is normally filled from the folder
                                // picker.
                                __builder.AddAttribute(705, "value", BindConverter.FormatValue(destination.Path));
                                // The binder writes straight to destination.Path on the entry
                                // taken from wizardDestinations in this iteration.
                                __builder.AddAttribute(706, "onchange", EventCallback.Factory.CreateBinder<string>(this, __value => destination.Path = __value, destination.Path));
                                __builder.SetUpdatesAttributeName("value");
                                __builder.AddAttribute(707, "b-goh01nakzb");
                                __builder.CloseElement();
                                __builder.AddMarkupContent(708, "\n                                                        ");
                                __builder.OpenElement(709, "button");
                                __builder.AddAttribute(710, "class", "btn btn-outline-secondary");
                                // The cloud button passes the row index to
                                // ShowDestinationPathSelector, and the shared destination picker
                                // reports its result to OnDestinationPathSelected.
                                __builder.AddAttribute(711, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ShowDestinationPathSelector(index)));
                                __builder.AddAttribute(712, "type", "button");
                                __builder.AddAttribute(713, "b-goh01nakzb");
                                __builder.AddMarkupContent(714, "<i class=\"fas fa-cloud\" b-goh01nakzb></i>");
                                __builder.CloseElement();
                                __builder.AddMarkupContent(715, "\n                                                        ");
                                __builder.OpenElement(716, "button");
                                __builder.AddAttribute(717, "class", "btn btn-outline-danger");
                                // Removal is by index. After a row is removed, the next render
                                // rebuilds the rows from the list, so later rows move up one
                                // position and their buttons capture the new indexes.
                                __builder.AddAttribute(718, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => RemoveWizardDestination(index)));
                                __builder.AddAttribute(719, "type", "button");
                                __builder.AddAttribute(720, "b-goh01nakzb");
                                __builder.AddMarkupContent(721, "<i class=\"fas fa-trash\" b-goh01nakzb></i>");
                                __builder.CloseElement();
                                __builder.CloseElement();
                                __builder.AddMarkupContent(722, "\n                                                    \n                                                    ");
                                __builder.OpenElement(723, "div");
                                __builder.AddAttribute(724, "class", "destination-options");
                                __builder.AddAttribute(725, "b-goh01nakzb");
                                __builder.OpenElement(726, "label");
                                __builder.AddAttribute(727, "class", "form-check-label");
                                __builder.AddAttribute(728, "b-goh01nakzb");
                                __builder.OpenElement(729, "input");
                                __builder.AddAttribute(730, "type", "checkbox");
                                __builder.AddAttribute(731, "class", "form-check-input");
                                // The auto-create checkbox is bound two-way to
                                // destination.AutoCreateSubfolder. SetUpdatesAttributeName names
                                // checked as the attribute that the change event updates.
                                __builder.AddAttribute(732, "checked", BindConverter.FormatValue(destination.AutoCreateSubfolder));
                                __builder.AddAttribute(733, "onchange", EventCallback.Factory.CreateBinder<bool>(this, __value => destination.AutoCreateSubfolder = __value, destination.AutoCreateSubfolder));
                                __builder.SetUpdatesAttributeName("checked");
                                __builder.AddAttribute(734, "b-goh01nakzb");
                                __builder.CloseElement();
                                __builder.AddMarkupContent(735, "\n                                                            ");
__builder.AddContent(736, Localizer["AutoCreate"]);
                                __builder.AddContent(737, " ");
                                __builder.OpenElement(738, "strong");
                                __builder.AddAttribute(739, "b-goh01nakzb");
                                // GetSourceFolderName takes no argument here and serves every row,
                                // unlike the sp-keyed helper used by the inline editor on the
                                // cards.
                                __builder.AddContent(740, GetSourceFolderName());
                                __builder.CloseElement();
                                __builder.CloseElement();
                                __builder.CloseElement();
                                __builder.CloseElement();
                            }
                        }
                        else
                        {
                            // Shown when the wizard has a source path but no destinations yet. The
                            // message tells the user destinations can be added later instead of
                            // blocking the step.
                            __builder.OpenElement(741, "div");
                            __builder.AddAttribute(742, "class", "no-destinations-message");
                            __builder.AddAttribute(743, "b-goh01nakzb");
                            __builder.AddMarkupContent(744, "<i class=\"fas fa-info-circle\" b-goh01nakzb></i>\n                                                ");
                            __builder.OpenElement(745, "span");
                            __builder.AddAttribute(746, "b-goh01nakzb");
__builder.AddContent(747, Localizer["DestinationCanBeAddedLater"]);
                            __builder.CloseElement();
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                else if (wizardCurrentStep == 2)
                {
                    // Step 2 binds the watcher flag and the three file rules to their wizard*
                    // fields. None of these controls affects whether the step counts as valid
                    // unless IsCurrentWizardStepValid reads them.
                    __builder.OpenElement(748, "div");
                    __builder.AddAttribute(749, "class", "wizard-step-content");
                    __builder.AddAttribute(750, "b-goh01nakzb");
                    __builder.OpenElement(751, "h4");
                    __builder.AddAttribute(752, "b-goh01nakzb");
__builder.AddContent(753, Localizer["ConfigureBackupRules"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(754, "\n                        ");
                    __builder.OpenElement(755, "div");
                    __builder.AddAttribute(756, "class", "form-group");
                    __builder.AddAttribute(757, "b-goh01nakzb");
                    __builder.OpenElement(758, "label");
                    __builder.AddAttribute(759, "class", "form-check-label");
                    __builder.AddAttribute(760, "b-goh01nakzb");
                    __builder.OpenElement(761, "input");
                    __builder.AddAttribute(762, "type", "checkbox");
                    __builder.AddAttribute(763, "class", "form-check-input");
                    // The watcher checkbox is bound two-way to wizardFileSystemWatchEnabled.
                    __builder.AddAttribute(764, "checked", BindConverter.FormatValue(wizardFileSystemWatchEnabled));
                    __builder.AddAttribute(765, "onchange", EventCallback.Factory.CreateBinder<bool>(this, __value => wizardFileSystemWatchEnabled = __value, wizardFileSystemWatchEnabled));
                    __builder.SetUpdatesAttributeName("checked");
                    __builder.AddAttribute(766, "b-goh01nakzb");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(767, "\n                                ");
__builder.AddContent(768, Localizer["FileWatcher"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(769, "\n                            ");
                    __builder.OpenElement(770, "p");
                    __builder.AddAttribute(771, "class", "form-text");
                    __builder.AddAttribute(772, "b-goh01nakzb");
__builder.AddContent(773, Localizer["EnableFileSystemWatcher"]);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(774, "\n\n                        ");
                    __builder.OpenElement(775, "div");
                    __builder.AddAttribute(776, "class", "form-group");
                    __builder.AddAttribute(777, "b-goh01nakzb");
                    __builder.OpenElement(778, "label");
                    __builder.AddAttribute(779, "b-goh01nakzb");
__builder.AddContent(780, Localizer["CompletionRule"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(781, "\n                            ");
                    __builder.OpenElement(782, "select");
                    __builder.AddAttribute(783, "class", "form-control");
                    // The select is bound to an enum. BindConverter formats
                    // wizardFileCompletionRule as its member name, and the binder parses the
                    // chosen option's value back into FileCompletionRule. The option values are
                    // the enum members themselves, so the two always match.
                    __builder.AddAttribute(784, "value", BindConverter.FormatValue(wizardFileCompletionRule));
                    __builder.AddAttribute(785, "onchange", EventCallback.Factory.CreateBinder<FileCompletionRule>(this, __value => wizardFileCompletionRule = __value, wizardFileCompletionRule));
                    __builder.SetUpdatesAttributeName("value");
                    __builder.AddAttribute(786, "b-goh01nakzb");
                    __builder.OpenElement(787, "option");
                    // Each option's value is an enum member, written out as its name. Adding a
                    // member to FileCompletionRule does not add an option here.
                    __builder.AddAttribute(788, "value", FileCompletionRule.None);
                    __builder.AddAttribute(789, "b-goh01nakzb");
__builder.AddContent(790, Localizer["CompletionRuleNone"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(791, "\n                                ");
                    __builder.OpenElement(792, "option");
                    __builder.AddAttribute(793, "value", FileCompletionRule.DeleteSource);
                    __builder.AddAttribute(794, "b-goh01nakzb");
__builder.AddContent(795, Localizer["CompletionRuleDeleteSource"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(796, "\n                                ");
                    __builder.OpenElement(797, "option");
                    __builder.AddAttribute(798, "value", FileCompletionRule.DeleteSourceAndEmptyFolder);
                    __builder.AddAttribute(799, "b-goh01nakzb");
__builder.AddContent(800, Localizer["CompletionRuleDeleteSourceAndEmptyFolder"]);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(801, "\n                            ");
                    __builder.OpenElement(802, "p");
                    __builder.AddAttribute(803, "class", "form-text text-muted");
                    __builder.AddAttribute(804, "b-goh01nakzb");
__builder.AddContent(805, Localizer["CompletionRuleDescription"]);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(806, "\n\n                        ");
                    __builder.OpenElement(807, "div");
                    __builder.AddAttribute(808, "class", "form-group");
                    __builder.AddAttribute(809, "b-goh01nakzb");
                    __builder.OpenElement(810, "label");
                    __builder.AddAttribute(811, "b-goh01nakzb");
__builder.AddContent(812, Localizer["DeleteRule"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(813, "\n                            ");
                    __builder.OpenElement(814, "select");
                    __builder.AddAttribute(815, "class", "form-control");
                    // Whether the delete-rule select is disabled comes from
                    // IsDeleteRuleDisabled(). The method is evaluated again on every render,
                    // including the one that follows a change of the completion rule above.
                    __builder.AddAttribute(816, "disabled", IsDeleteRuleDisabled());
                    // A disabled select still shows the bound wizardFileDeleteRule value. It only
                    // stops the user from changing it.
                    __builder.AddAttribute(817, "value", BindConverter.FormatValue(wizardFileDeleteRule));
                    __builder.AddAttribute(818, "onchange", EventCallback.Factory.CreateBinder<FileDeleteRule>(this, __value => wizardFileDeleteRule = __value, wizardFileDeleteRule));
                    __builder.SetUpdatesAttributeName("value");
                    __builder.AddAttribute(819, "b-goh01nakzb");
                    __builder.OpenElement(820, "option");
                    __builder.AddAttribute(821, "value", FileDeleteRule.Keep);
                    __builder.AddAttribute(822, "b-goh01nakzb");
__builder.AddContent(823, Localizer["DeleteRuleKeep"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(824, "\n                                ");
                    __builder.OpenElement(825, "option");
                    __builder.AddAttribute(826, "value", FileDeleteRule.Delete);
                    __builder.AddAttribute(827, "b-goh01nakzb");
__builder.AddContent(828, Localizer["DeleteRuleDelete"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(829, "\n                                ");
                    __builder.OpenElement(830, "option");
                    __builder.AddAttribute(831, "value", FileDeleteRule.Recycle);
                    __builder.AddAttribute(832, "b-goh01nakzb");
__builder.AddContent(833, Localizer["DeleteRuleRecycle"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(834, "\n                                ");
                    __builder.OpenElement(835, "option");
                    __builder.AddAttribute(836, "value", FileDeleteRule.MoveToVersionHistory);
                    __builder.AddAttribute(837, "b-goh01nakzb");
__builder.AddContent(838, Localizer["DeleteRuleMoveToHistoryFolder"]);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(839, "\n                            ");
                    __builder.OpenElement(840, "p");
                    __builder.AddAttribute(841, "class", "form-text text-muted");
                    __builder.AddAttribute(842, "b-goh01nakzb");
__builder.AddContent(843, Localizer["DeleteRuleDescription"]);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(844, "\n\n                        ");
                    __builder.OpenElement(845, "div");
                    __builder.AddAttribute(846, "class", "form-group");
                    __builder.AddAttribute(847, "b-goh01nakzb");
                    __builder.OpenElement(848, "label");
                    __builder.AddAttribute(849, "b-goh01nakzb");
__builder.AddContent(850, Localizer["ReplaceRule"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(851, "\n                            ");
                    __builder.OpenElement(852, "select");
                    __builder.AddAttribute(853, "class", "form-control");
                    __builder.AddAttribute(854, "value", BindConverter.FormatValue(wizardFileReplaceRule));
                    // The replace-rule select binds to wizardFileReplaceRule in the same enum-name
                    // way as the other two selects, with Skip, Overwrite and KeepHistoryVersion as
                    // its options.
                    __builder.AddAttribute(855, "onchange", EventCallback.Factory.CreateBinder<FileReplaceRule>(this, __value => wizardFileReplaceRule = __value, wizardFileReplaceRule));
                    __builder.SetUpdatesAttributeName("value");
                    __builder.AddAttribute(856, "b-goh01nakzb");
                    __builder.OpenElement(857, "option");
                    __builder.AddAttribute(858, "value", FileReplaceRule.Skip);
                    __builder.AddAttribute(859, "b-goh01nakzb");
__builder.AddContent(860, Localizer["ReplaceRuleSkip"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(861, "\n                                ");
                    __builder.OpenElement(862, "option");
                    __builder.AddAttribute(863, "value", FileReplaceRule.Overwrite);
                    __builder.AddAttribute(864, "b-goh01nakzb");
__builder.AddContent(865, Localizer["ReplaceRuleOverwrite"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(866, "\n                                ");
                    __builder.OpenElement(867, "option");
                    __builder.AddAttribute(868, "value", FileReplaceRule.KeepHistoryVersion);
                    __builder.AddAttribute(869, "b-goh01nakzb");
__builder.AddContent(870, Localizer["ReplaceRuleKeepHistoryVersion"]);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(871, "\n                            ");
                    __builder.OpenElement(872, "p");
                    __builder.AddAttribute(873, "class", "form-text text-muted");
                    __builder.AddAttribute(874, "b-goh01nakzb");
__builder.AddContent(875, Localizer["ReplaceRuleDescription"]);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                else if (wizardCurrentStep == 3)
                {
                    // Step 3 holds the full-scan options and the optional time schedules, all
                    // bound to wizard* fields.
                    __builder.OpenElement(876, "div");
                    __builder.AddAttribute(877, "class", "wizard-step-content");
                    __builder.AddAttribute(878, "b-goh01nakzb");
                    __builder.OpenElement(879, "h4");
                    __builder.AddAttribute(880, "b-goh01nakzb");
__builder.AddContent(881, Localizer["ConfigureFullScanRules"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(882, "\n                        ");
                    __builder.OpenElement(883, "div");
                    __builder.AddAttribute(884, "class", "form-group");
                    __builder.AddAttribute(885, "b-goh01nakzb");
                    __builder.OpenElement(886, "label");
                    __builder.AddAttribute(887, "class", "form-check-label");
                    __builder.AddAttribute(888, "b-goh01nakzb");
                    __builder.OpenElement(889, "input");
                    __builder.AddAttribute(890, "type", "checkbox");
                    __builder.AddAttribute(891, "class", "form-check-input");
                    // The mirror-deletes checkbox is bound two-way to wizardSyncDeleteFromDest.
                    __builder.AddAttribute(892, "checked", BindConverter.FormatValue(wizardSyncDeleteFromDest));
                    __builder.AddAttribute(893, "onchange", EventCallback.Factory.CreateBinder<bool>(this, __value => wizardSyncDeleteFromDest = __value, wizardSyncDeleteFromDest));
                    __builder.SetUpdatesAttributeName("checked");
                    __builder.AddAttribute(894, "b-goh01nakzb");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(895, "\n                                ");
__builder.AddContent(896, Localizer["SyncDeleteFromDest"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(897, "\n                            ");
                    __builder.OpenElement(898, "p");
                    __builder.AddAttribute(899, "class", "form-text");
                    __builder.AddAttribute(900, "b-goh01nakzb");
__builder.AddContent(901, Localizer["SyncDeleteFromDestDescription"]);
                    __builder.CloseElement();
                    // The warning box is drawn only while wizardSyncDeleteFromDest is true. It
                    // appears and disappears on the render after the checkbox changes.
                    if (wizardSyncDeleteFromDest)
                    {
                        __builder.OpenElement(902, "div");
                        __builder.AddAttribute(903, "class", "alert alert-warning mt-2");
                        __builder.AddAttribute(904, "role", "alert");
                        __builder.AddAttribute(905, "style", "font-size: 0.875rem;");
                        __builder.AddAttribute(906, "b-goh01nakzb");
                        __builder.AddMarkupContent(907, "<i class=\"fas fa-exclamation-triangle\" b-goh01nakzb></i>\n                                    ");
__builder.AddContent(908, Localizer["SyncDeleteFromDestWarning"]);
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.AddMarkupContent(909, "\n\n                        ");
                    __builder.OpenElement(910, "div");
                    __builder.AddAttribute(911, "class", "form-group");
                    __builder.AddAttribute(912, "b-goh01nakzb");
                    __builder.OpenElement(913, "label");
                    __builder.AddAttribute(914, "class", "form-check-label");
                    __builder.AddAttribute(915, "b-goh01nakzb");
                    __builder.OpenElement(916, "input");
                    __builder.AddAttribute(917, "type", "checkbox");
                    __builder.AddAttribute(918, "class", "form-check-input");
                    // wizardForceWalkingThroughOnStart is bound two-way with the checked
                    // attribute, like the other option checkboxes.
                    __builder.AddAttribute(919, "checked", BindConverter.FormatValue(wizardForceWalkingThroughOnStart));
                    __builder.AddAttribute(920, "onchange", EventCallback.Factory.CreateBinder<bool>(this, __value => wizardForceWalkingThroughOnStart = __value, wizardForceWalkingThroughOnStart));
                    __builder.SetUpdatesAttributeName("checked");
                    __builder.AddAttribute(921, "b-goh01nakzb");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(922, "\n                                ");
__builder.AddContent(923, Localizer["ForceScanOnStart"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(924, "\n                            ");
                    __builder.OpenElement(925, "p");
                    __builder.AddAttribute(926, "class", "form-text");
                    __builder.AddAttribute(927, "b-goh01nakzb");
__builder.AddContent(928, Localizer["PerformFullScanWhenBackupStarts"]);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(929, "\n\n                        ");
                    __builder.OpenElement(930, "div");
                    __builder.AddAttribute(931, "class", "form-group");
                    __builder.AddAttribute(932, "b-goh01nakzb");
                    __builder.OpenElement(933, "label");
                    __builder.AddAttribute(934, "b-goh01nakzb");
__builder.AddContent(935, Localizer["AutoScanInterval"]);
                    __builder.AddContent(936, " (");
__builder.AddContent(937, Localizer["Seconds"]);
                    __builder.AddContent(938, ")");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(939, "\n                            ");
                    __builder.OpenElement(940, "input");
                    __builder.AddAttribute(941, "type", "number");
                    __builder.AddAttribute(942, "class", "form-control");
                    // The min attribute only guides the browser's number control. The binder
                    // itself does not clamp values.
                    __builder.AddAttribute(943, "min", "0");
                    // Invariant culture is used for both formatting and parsing the interval. A
                    // value like 3600 is therefore read the same way whatever the UI culture is.
                    __builder.AddAttribute(944, "value", BindConverter.FormatValue(wizardWalkingThroughIntervalSecs, System.Globalization.CultureInfo.InvariantCulture));
                    // The binder converts the text to long. Per the nearby label, an interval of 0
                    // means no automatic scan.
                    __builder.AddAttribute(945, "onchange", EventCallback.Factory.CreateBinder<long>(this, __value => wizardWalkingThroughIntervalSecs = __value, wizardWalkingThroughIntervalSecs, System.Globalization.CultureInfo.InvariantCulture));
                    __builder.SetUpdatesAttributeName("value");
                    __builder.AddAttribute(946, "b-goh01nakzb");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(947, "\n                            ");
                    __builder.OpenElement(948, "p");
                    __builder.AddAttribute(949, "class", "form-text");
                    __builder.AddAttribute(950, "b-goh01nakzb");
__builder.AddContent(951, Localizer["ZeroMeansNeverAutoScan"]);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(952, "\n\n                        ");
                    __builder.OpenElement(953, "div");
                    __builder.AddAttribute(954, "class", "form-group");
                    __builder.AddAttribute(955, "b-goh01nakzb");
                    __builder.OpenElement(956, "label");
                    __builder.AddAttribute(957, "class", "form-check-label");
                    __builder.AddAttribute(958, "b-goh01nakzb");
                    __builder.OpenElement(959, "input");
                    __builder.AddAttribute(960, "type", "checkbox");
                    __builder.AddAttribute(961, "class", "form-check-input");
                    // Turning scheduled scans off only hides the schedule list.
                    // wizardTimeSchedules is not cleared by this checkbox.
                    __builder.AddAttribute(962, "checked", BindConverter.FormatValue(wizardIsTimeSchedulesEnabled));
                    __builder.AddAttribute(963, "onchange", EventCallback.Factory.CreateBinder<bool>(this, __value => wizardIsTimeSchedulesEnabled = __value, wizardIsTimeSchedulesEnabled));
                    __builder.SetUpdatesAttributeName("checked");
                    __builder.AddAttribute(964, "b-goh01nakzb");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(965, "\n                                ");
__builder.AddContent(966, Localizer["EnableScheduledScans"]);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    // The schedules section, with its add button and rows, exists only while
                    // wizardIsTimeSchedulesEnabled is true.
                    if (wizardIsTimeSchedulesEnabled)
                    {
                        __builder.OpenElement(967, "div");
                        __builder.AddAttribute(968, "class", "schedules-section");
                        __builder.AddAttribute(969, "b-goh01nakzb");
                        __builder.OpenElement(970, "div");
                        __builder.AddAttribute(971, "class", "section-header");
                        __builder.AddAttribute(972, "b-goh01nakzb");
                        __builder.OpenElement(973, "h5");
                        __builder.AddAttribute(974, "b-goh01nakzb");
__builder.AddContent(975, Localizer["ScanSchedules"]);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(976, "\n                                    ");
                        __builder.OpenElement(977, "button");
                        __builder.AddAttribute(978, "type", "button");
                        __builder.AddAttribute(979, "class", "btn btn-sm btn-primary");
                        // AddWizardSchedule adds a row to wizardTimeSchedules, and the next render
                        // shows it at the end of the list.
                        __builder.AddAttribute(980, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, AddWizardSchedule));
                        __builder.AddAttribute(981, "b-goh01nakzb");
                        __builder.AddMarkupContent(982, "<i class=\"fas fa-plus\" b-goh01nakzb></i>\n                                        ");
__builder.AddContent(983, Localizer["AddSchedule"]);
                        __builder.CloseElement();
                        __builder.CloseElement();
                        // With no schedules, the section shows only its header and add button.
                        // Unlike destinations and rules, there is no empty-state message.
                        if (wizardTimeSchedules.Any())
                        {
                            for (int i = 0; i < wizardTimeSchedules.Count; i++)
                            {
                                TimeSchedule schedule = wizardTimeSchedules[i];
                                // The counter is copied into index for the same reason as for the
                                // destination rows: the remove lambda must keep this row's
                                // position, not the loop's final value.
                                int index = i;
                                __builder.OpenElement(984, "div");
                                __builder.AddAttribute(985, "class", "schedule-item");
                                __builder.AddAttribute(986, "b-goh01nakzb");
                                __builder.OpenElement(987, "div");
                                __builder.AddAttribute(988, "class", "schedule-controls");
                                __builder.AddAttribute(989, "b-goh01nakzb");
                                __builder.OpenElement(990, "label");
                                __builder.AddAttribute(991, "class", "form-check-label");
                                __builder.AddAttribute(992, "b-goh01nakzb");
                                __builder.OpenElement(993, "input");
                                __builder.AddAttribute(994, "type", "checkbox");
                                __builder.AddAttribute(995, "class", "form-check-input");
                                // Each schedule's enabled flag is bound directly to
                                // schedule.IsEnabled on the TimeSchedule taken from
                                // wizardTimeSchedules.
                                __builder.AddAttribute(996, "checked", BindConverter.FormatValue(schedule.IsEnabled));
                                __builder.AddAttribute(997, "onchange", EventCallback.Factory.CreateBinder<bool>(this, __value => schedule.IsEnabled = __value, schedule.IsEnabled));
                                __builder.SetUpdatesAttributeName("checked");
                                __builder.AddAttribute(998, "b-goh01nakzb");
                                __builder.CloseElement();
                                __builder.AddMarkupContent(999, "\n                                                    ");
__builder.AddContent(1000, Localizer["Enabled"]);
                                __builder.CloseElement();
                                __builder.AddMarkupContent(1001, "\n                                                \n                                                ");
                                __builder.OpenElement(1002, "div");
                                __builder.AddAttribute(1003, "class", "time-inputs");
                                __builder.AddAttribute(1004, "b-goh01nakzb");
                                __builder.OpenElement(1005, "input");
                                __builder.AddAttribute(1006, "type", "number");
                                __builder.AddAttribute(1007, "class", "form-control");
                                __builder.AddAttribute(1008, "min", "0");
                                // The hour box limits the browser's spinner to 0 to 23, and the
                                // minute and second boxes to 0 to 59. The uint binders parse with
                                // invariant culture.
                                __builder.AddAttribute(1009, "max", "23");
                                __builder.AddAttribute(1010, "placeholder", (string)Localizer["Hour"]);
                                __builder.AddAttribute(1011, "value", BindConverter.FormatValue(schedule.Hour, System.Globalization.CultureInfo.InvariantCulture));
                                // The binder for schedule.Hour uses uint. A negative number cannot
                                // be converted, and the binder then leaves the field unchanged, so
                                // the box shows the previous value again.
                                __builder.AddAttribute(1012, "onchange", EventCallback.Factory.CreateBinder<uint>(this, __value => schedule.Hour = __value, schedule.Hour, System.Globalization.CultureInfo.InvariantCulture));
                                __builder.SetUpdatesAttributeName("value");
                                __builder.AddAttribute(1013, "b-goh01nakzb");
                                __builder.CloseElement();
                                __builder.AddMarkupContent(1014, "\n                                                    ");
                                __builder.AddMarkupContent(1015, "<span b-goh01nakzb>:</span>\n                                                    ");
                                __builder.OpenElement(1016, "input");
                                __builder.AddAttribute(1017, "type", "number");
                                __builder.AddAttribute(1018, "class", "form-control");
                                __builder.AddAttribute(1019, "min", "0");
                                __builder.AddAttribute(1020, "max", "59");
                                __builder.AddAttribute(1021, "placeholder", (string)Localizer["Minute"]);
                                __builder.AddAttribute(1022, "value", BindConverter.FormatValue(schedule.Minute, System.Globalization.CultureInfo.InvariantCulture));
                                __builder.AddAttribute(1023, "onchange", EventCallback.Factory.CreateBinder<uint>(this, __value => schedule.Minute = __value, schedule.Minute, System.Globalization.CultureInfo.InvariantCulture));
                                __builder.SetUpdatesAttributeName("value");
                                __builder.AddAttribute(1024, "b-goh01nakzb");
                                __builder.CloseElement();
                                __builder.AddMarkupContent(1025, "\n                                                    ");
                                __builder.AddMarkupContent(1026, "<span b-goh01nakzb>:</span>\n                                                    ");
                                __builder.OpenElement(1027, "input");
                                __builder.AddAttribute(1028, "type", "number");
                                __builder.AddAttribute(1029, "class", "form-control");
                                __builder.AddAttribute(1030, "min", "0");
                                __builder.AddAttribute(1031, "max", "59");
                                __builder.AddAttribute(1032, "placeholder", (string)Localizer["Second"]);
                                __builder.AddAttribute(1033, "value", BindConverter.FormatValue(schedule.Second, System.Globalization.CultureInfo.InvariantCulture));
                                __builder.AddAttribute(1034, "onchange", EventCallback.Factory.CreateBinder<uint>(this, __value => schedule.Second = __value, schedule.Second, System.Globalization.CultureInfo.InvariantCulture));
                                __builder.SetUpdatesAttributeName("value");
                                __builder.AddAttribute(1035, "b-goh01nakzb");
                                __builder.CloseElement();
                                __builder.CloseElement();
                                __builder.AddMarkupContent(1036, "\n\n                                                ");
                                __builder.OpenElement(1037, "button");
                                __builder.AddAttribute(1038, "type", "button");
                                __builder.AddAttribute(1039, "class", "btn btn-sm btn-danger");
                                __builder.AddAttribute(1040, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => RemoveWizardSchedule(index)));
                                __builder.AddAttribute(1041, "b-goh01nakzb");
                                __builder.AddMarkupContent(1042, "<i class=\"fas fa-trash\" b-goh01nakzb></i>");
                                __builder.CloseElement();
                                __builder.CloseElement();
                                __builder.AddMarkupContent(1043, "\n\n                                            ");
                                __builder.OpenElement(1044, "div");
                                __builder.AddAttribute(1045, "class", "days-of-week-section");
                                __builder.AddAttribute(1046, "b-goh01nakzb");
                                __builder.OpenElement(1047, "label");
                                __builder.AddAttribute(1048, "class", "form-check-label");
                                __builder.AddAttribute(1049, "b-goh01nakzb");
                                __builder.OpenElement(1050, "input");
                                __builder.AddAttribute(1051, "type", "checkbox");
                                __builder.AddAttribute(1052, "class", "form-check-input");
                                // The specific-days checkbox shows HasDaysOfWeekEnabled(schedule)
                                // one-way and calls ToggleDaysOfWeekEnabled on change. Its state
                                // is derived from the schedule instead of being stored in a
                                // separate flag.
                                __builder.AddAttribute(1053, "checked", HasDaysOfWeekEnabled(schedule));
                                // The change handler ignores the event value and just toggles, so
                                // the schedule's data alone decides the next checked state.
                                __builder.AddAttribute(1054, "onchange", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, () => ToggleDaysOfWeekEnabled(schedule)));
                                __builder.AddAttribute(1055, "b-goh01nakzb");
                                __builder.CloseElement();
                                __builder.AddMarkupContent(1056, "\n                                                    ");
__builder.AddContent(1057, Localizer["SpecificDays"]);
                                __builder.CloseElement();
                                // Specific days are asked about a second time to choose between
                                // the day picker and the "runs every day" note. Both calls must
                                // agree within one render for the checkbox and the picker to
                                // match.
                                if (HasDaysOfWeekEnabled(schedule))
                                {
                                    __builder.OpenElement(1058, "div");
                                    __builder.AddAttribute(1059, "class", "days-selector");
                                    __builder.AddAttribute(1060, "b-goh01nakzb");
                                    // foreach gives every day its own variable, so each day
                                    // checkbox's lambda refers to its own day.
                                    foreach (var day in GetDaysOfWeek())
                                    {
                                        __builder.OpenElement(1061, "label");
                                        __builder.AddAttribute(1062, "class", "day-checkbox");
                                        __builder.AddAttribute(1063, "b-goh01nakzb");
                                        __builder.OpenElement(1064, "input");
                                        __builder.AddAttribute(1065, "type", "checkbox");
                                        // Each day's box shows IsDaySelected(schedule, day) and
                                        // calls ToggleDay with the same pair, so each box edits
                                        // only that day on that schedule.
                                        __builder.AddAttribute(1066, "checked", IsDaySelected(schedule, day));
                                        __builder.AddAttribute(1067, "onchange", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, () => ToggleDay(schedule, day)));
                                        __builder.AddAttribute(1068, "b-goh01nakzb");
                                        __builder.CloseElement();
                                        __builder.AddMarkupContent(1069, "\n                                                                    ");
                                        __builder.AddContent(1070, GetDayOfWeekText(day));
                                        __builder.CloseElement();
                                    }
                                    __builder.CloseElement();
                                }
                                else
                                {
                                    __builder.OpenElement(1071, "p");
                                    __builder.AddAttribute(1072, "class", "form-text");
                                    __builder.AddAttribute(1073, "b-goh01nakzb");
// When no specific days are set, the schedule is shown as running every day rather than as a day
// picker with nothing ticked.
__builder.AddContent(1074, Localizer["RunsEveryDay"]);
                                    __builder.CloseElement();
                                }
                                __builder.CloseElement();
                                __builder.CloseElement();
                            }
                        }
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                else if (wizardCurrentStep == 4)
                {
                    // Step 4 lists the wizard's filter rules with an add menu. The rule rows
                    // switch their editing controls on the type string from GetFileBackupRuleType.
                    __builder.OpenElement(1075, "div");
                    __builder.AddAttribute(1076, "class", "wizard-step-content");
                    __builder.AddAttribute(1077, "b-goh01nakzb");
                    __builder.OpenElement(1078, "h4");
                    __builder.AddAttribute(1079, "b-goh01nakzb");
__builder.AddContent(1080, Localizer["ConfigureFileFilterRules"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1081, "\n                        ");
                    __builder.OpenElement(1082, "p");
                    __builder.AddAttribute(1083, "class", "form-text text-muted mb-3");
                    __builder.AddAttribute(1084, "b-goh01nakzb");
__builder.AddContent(1085, Localizer["FileFilterRulesDescription"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1086, "\n                        ");
                    __builder.OpenElement(1087, "div");
                    __builder.AddAttribute(1088, "class", "filter-rules-section");
                    __builder.AddAttribute(1089, "b-goh01nakzb");
                    __builder.OpenElement(1090, "div");
                    __builder.AddAttribute(1091, "class", "section-header");
                    __builder.AddAttribute(1092, "b-goh01nakzb");
                    __builder.OpenElement(1093, "h5");
                    __builder.AddAttribute(1094, "b-goh01nakzb");
__builder.AddContent(1095, Localizer["FileFilterRules"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1096, "\n                                ");
                    __builder.OpenElement(1097, "div");
                    __builder.AddAttribute(1098, "class", "add-rule-section");
                    // Stopping click propagation here keeps the Add Rule click, and clicks on the
                    // dropdown items, from reaching the body handler that closes the dropdown.
                    // Without it, the menu would close in the same click that opened it.
                    __builder.AddEventStopPropagationAttribute(1099, "onclick", true);
                    __builder.AddAttribute(1100, "b-goh01nakzb");
                    __builder.OpenElement(1101, "button");
                    __builder.AddAttribute(1102, "type", "button");
                    __builder.AddAttribute(1103, "class", "btn btn-sm btn-primary");
                    // ShowRuleTypeDropdown is shared with the edit dialog's filter tab, and both
                    // menus show or hide on the same showRuleTypeDropdown flag.
                    __builder.AddAttribute(1104, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ShowRuleTypeDropdown));
                    __builder.AddAttribute(1105, "b-goh01nakzb");
                    __builder.AddMarkupContent(1106, "<i class=\"fas fa-plus\" b-goh01nakzb></i>\n                                        ");
__builder.AddContent(1107, Localizer["AddRule"]);
                    __builder.CloseElement();
                    // The four items pass the type keys "extensions", "filenames", "regex" and
                    // "minsize" to OnWizardRuleTypeSelected. These are the same strings matched by
                    // the switch on each rule below.
                    if (showRuleTypeDropdown)
                    {
                        __builder.OpenElement(1108, "div");
                        __builder.AddAttribute(1109, "class", "rule-type-dropdown-menu");
                        __builder.AddAttribute(1110, "b-goh01nakzb");
                        __builder.OpenElement(1111, "div");
                        __builder.AddAttribute(1112, "class", "dropdown-item");
                        // Each item has a title with a longer localized description, shown on
                        // hover next to the short name.
                        __builder.AddAttribute(1113, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnWizardRuleTypeSelected("extensions")));
                        __builder.AddAttribute(1114, "title", (string)Localizer["ExtensionsFilterDescription"]);
                        __builder.AddAttribute(1115, "b-goh01nakzb");
                        __builder.AddMarkupContent(1116, "<i class=\"fas fa-file-alt\" b-goh01nakzb></i>\n                                                ");
__builder.AddContent(1117, Localizer["Extensions"]);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(1118, "\n                                            ");
                        __builder.OpenElement(1119, "div");
                        __builder.AddAttribute(1120, "class", "dropdown-item");
                        __builder.AddAttribute(1121, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnWizardRuleTypeSelected("filenames")));
                        __builder.AddAttribute(1122, "title", (string)Localizer["FileNamesFilterDescription"]);
                        __builder.AddAttribute(1123, "b-goh01nakzb");
                        __builder.AddMarkupContent(1124, "<i class=\"fas fa-file\" b-goh01nakzb></i>\n                                                ");
__builder.AddContent(1125, Localizer["FileNames"]);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(1126, "\n                                            ");
                        __builder.OpenElement(1127, "div");
                        __builder.AddAttribute(1128, "class", "dropdown-item");
                        __builder.AddAttribute(1129, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnWizardRuleTypeSelected("regex")));
                        __builder.AddAttribute(1130, "title", (string)Localizer["RegexFilterDescription"]);
                        __builder.AddAttribute(1131, "b-goh01nakzb");
                        __builder.AddMarkupContent(1132, "<i class=\"fas fa-code\" b-goh01nakzb></i>\n                                                ");
__builder.AddContent(1133, Localizer["Regex"]);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(1134, "\n                                            ");
                        __builder.OpenElement(1135, "div");
                        __builder.AddAttribute(1136, "class", "dropdown-item");
                        __builder.AddAttribute(1137, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnWizardRuleTypeSelected("minsize")));
                        __builder.AddAttribute(1138, "title", (string)Localizer["MinSizeFilterDescription"]);
                        __builder.AddAttribute(1139, "b-goh01nakzb");
                        __builder.AddMarkupContent(1140, "<i class=\"fas fa-weight-hanging\" b-goh01nakzb></i>\n                                                ");
__builder.AddContent(1141, Localizer["MinSize"]);
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                    // When wizardFileBackupRules is empty, a message with a filter icon is shown
                    // in place of the rows.
                    if (wizardFileBackupRules.Any())
                    {
                        for (int i = 0; i < wizardFileBackupRules.Count; i++)
                        {
                            FileBackupRule rule = wizardFileBackupRules[i];
                            // Copying the counter keeps the radio ids, the radio group names and
                            // the delete lambda tied to this row's position.
                            int index = i;
                            __builder.OpenElement(1142, "div");
                            __builder.AddAttribute(1143, "class", "filter-rule-item");
                            __builder.AddAttribute(1144, "b-goh01nakzb");
                            __builder.OpenElement(1145, "div");
                            __builder.AddAttribute(1146, "class", "rule-header");
                            __builder.AddAttribute(1147, "b-goh01nakzb");
                            __builder.OpenElement(1148, "div");
                            __builder.AddAttribute(1149, "class", "rule-info");
                            __builder.AddAttribute(1150, "b-goh01nakzb");
                            __builder.OpenElement(1151, "label");
                            __builder.AddAttribute(1152, "class", "form-check-label rule-title");
                            __builder.AddAttribute(1153, "b-goh01nakzb");
                            __builder.OpenElement(1154, "input");
                            __builder.AddAttribute(1155, "type", "checkbox");
                            __builder.AddAttribute(1156, "class", "form-check-input");
                            // The rule's enabled checkbox is bound two-way to rule.IsEnabled. The
                            // label text next to it comes from GetRuleTypeText(rule).
                            __builder.AddAttribute(1157, "checked", BindConverter.FormatValue(rule.IsEnabled));
                            __builder.AddAttribute(1158, "onchange", EventCallback.Factory.CreateBinder<bool>(this, __value => rule.IsEnabled = __value, rule.IsEnabled));
                            __builder.SetUpdatesAttributeName("checked");
                            __builder.AddAttribute(1159, "b-goh01nakzb");
                            __builder.CloseElement();
                            __builder.AddMarkupContent(1160, "\n                                                    ");
                            __builder.AddContent(1161, GetRuleTypeText(rule));
                            __builder.CloseElement();
                            __builder.CloseElement();
                            __builder.AddMarkupContent(1162, "\n                                            \n                                            ");
                            __builder.OpenElement(1163, "div");
                            __builder.AddAttribute(1164, "class", "rule-controls");
                            __builder.AddAttribute(1165, "b-goh01nakzb");
                            __builder.OpenElement(1166, "div");
                            __builder.AddAttribute(1167, "class", "rule-toggle-group");
                            __builder.AddAttribute(1168, "b-goh01nakzb");
                            __builder.OpenElement(1169, "input");
                            __builder.AddAttribute(1170, "type", "radio");
                            // The id and name both include the index and a wizard- prefix. Each
                            // rule's allow/deny pair is its own radio group, and these ids stay
                            // distinct from the edit dialog's, which have no prefix.
                            __builder.AddAttribute(1171, "id", $"wizard-whitelist-{index}");
                            // Sharing the name between the two radios makes the browser untick one
                            // when the other is picked. A different name per row keeps rows from
                            // unticking each other.
                            __builder.AddAttribute(1172, "name", $"wizard-list-type-{index}");
                            __builder.AddAttribute(1173, "checked", !rule.IsBlackList);
                            // The radios are not two-way bound. Each change handler assigns a
                            // fixed value, false for the allow list and true for the deny list,
                            // and checked is derived from rule.IsBlackList on render.
                            __builder.AddAttribute(1174, "onchange", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, () => rule.IsBlackList = false));
                            __builder.AddAttribute(1175, "b-goh01nakzb");
                            __builder.CloseElement();
                            __builder.AddMarkupContent(1176, "\n                                                    ");
                            __builder.OpenElement(1177, "label");
                            __builder.AddAttribute(1178, "for", $"wizard-whitelist-{index}");
                            __builder.AddAttribute(1179, "class", "toggle-label");
                            __builder.AddAttribute(1180, "b-goh01nakzb");
__builder.AddContent(1181, Localizer["WhiteList"]);
                            __builder.CloseElement();
                            __builder.AddMarkupContent(1182, "\n                                                    \n                                                    ");
                            __builder.OpenElement(1183, "input");
                            __builder.AddAttribute(1184, "type", "radio");
                            __builder.AddAttribute(1185, "id", $"wizard-blacklist-{index}");
                            __builder.AddAttribute(1186, "name", $"wizard-list-type-{index}");
                            __builder.AddAttribute(1187, "checked", rule.IsBlackList);
                            __builder.AddAttribute(1188, "onchange", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, () => rule.IsBlackList = true));
                            __builder.AddAttribute(1189, "b-goh01nakzb");
                            __builder.CloseElement();
                            __builder.AddMarkupContent(1190, "\n                                                    ");
                            __builder.OpenElement(1191, "label");
                            __builder.AddAttribute(1192, "for", $"wizard-blacklist-{index}");
                            __builder.AddAttribute(1193, "class", "toggle-label");
                            __builder.AddAttribute(1194, "b-goh01nakzb");
__builder.AddContent(1195, Localizer["BlackList"]);
                            __builder.CloseElement();
                            __builder.CloseElement();
                            __builder.AddMarkupContent(1196, "\n                                                \n                                                ");
                            __builder.OpenElement(1197, "label");
                            __builder.AddAttribute(1198, "class", "form-check-label apply-folder-check");
                            __builder.AddAttribute(1199, "b-goh01nakzb");
                            __builder.OpenElement(1200, "input");
                            __builder.AddAttribute(1201, "type", "checkbox");
                            __builder.AddAttribute(1202, "class", "form-check-input");
                            // ApplyToFolder and ApplyToFile are independent booleans, each bound
                            // two-way. Both can be ticked, or neither.
                            __builder.AddAttribute(1203, "checked", BindConverter.FormatValue(rule.ApplyToFolder));
                            __builder.AddAttribute(1204, "onchange", EventCallback.Factory.CreateBinder<bool>(this, __value => rule.ApplyToFolder = __value, rule.ApplyToFolder));
                            __builder.SetUpdatesAttributeName("checked");
                            __builder.AddAttribute(1205, "b-goh01nakzb");
                            __builder.CloseElement();
                            __builder.AddMarkupContent(1206, "\n                                                    ");
__builder.AddContent(1207, Localizer["ApplyToFolder"]);
                            __builder.CloseElement();
                            __builder.AddMarkupContent(1208, "\n                                                ");
                            __builder.OpenElement(1209, "label");
                            __builder.AddAttribute(1210, "class", "form-check-label apply-folder-check");
                            __builder.AddAttribute(1211, "title", (string)Localizer["ApplyToFileDescription"]);
                            __builder.AddAttribute(1212, "b-goh01nakzb");
                            __builder.OpenElement(1213, "input");
                            __builder.AddAttribute(1214, "type", "checkbox");
                            __builder.AddAttribute(1215, "class", "form-check-input");
                            // The apply-to-file label carries a localized title describing the
                            // option, shown on hover.
                            __builder.AddAttribute(1216, "checked", BindConverter.FormatValue(rule.ApplyToFile));
                            __builder.AddAttribute(1217, "onchange", EventCallback.Factory.CreateBinder<bool>(this, __value => rule.ApplyToFile = __value, rule.ApplyToFile));
                            __builder.SetUpdatesAttributeName("checked");
                            __builder.AddAttribute(1218, "b-goh01nakzb");
                            __builder.CloseElement();
                            __builder.AddMarkupContent(1219, "\n                                                    ");
__builder.AddContent(1220, Localizer["ApplyToFile"]);
                            __builder.CloseElement();
                            __builder.AddMarkupContent(1221, "\n                                                \n                                                ");
                            __builder.OpenElement(1222, "button");
                            __builder.AddAttribute(1223, "type", "button");
                            __builder.AddAttribute(1224, "class", "btn btn-sm btn-danger rule-delete-btn");
                            // Deleting by index has the same shifting effect as removing
                            // destinations: rows after the removed one move up on the next render.
                            __builder.AddAttribute(1225, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => RemoveWizardFileFilter(index)));
                            __builder.AddAttribute(1226, "b-goh01nakzb");
                            __builder.AddMarkupContent(1227, "<i class=\"fas fa-trash\" b-goh01nakzb></i>");
                            __builder.CloseElement();
                            __builder.CloseElement();
                            __builder.CloseElement();
                            __builder.AddMarkupContent(1228, "\n\n                                        ");
                            __builder.OpenElement(1229, "div");
                            __builder.AddAttribute(1230, "class", "rule-content");
                            __builder.AddAttribute(1231, "b-goh01nakzb");
                            // The switch on GetFileBackupRuleType(rule) chooses the editor for the
                            // rule. A type string matching none of the four cases leaves
                            // rule-content empty, with no error shown.
                            switch (GetFileBackupRuleType(rule))
                            {
                                case "extensions":
                                    __builder.OpenElement(1232, "div");
                                    __builder.AddAttribute(1233, "class", "form-group");
                                    __builder.AddAttribute(1234, "b-goh01nakzb");
                                    __builder.OpenElement(1235, "label");
                                    __builder.AddAttribute(1236, "b-goh01nakzb");
__builder.AddContent(1237, Localizer["Extensions"]);
                                    __builder.CloseElement();
                                    __builder.AddMarkupContent(1238, "\n                                                    ");
                                    // The extension list uses the StringListEditor child
                                    // component. Value passes rule.Extensions in, and ValueChanged
                                    // writes the edited string back to the same property.
                                    __builder.OpenComponent<StringListEditor>(1239);
                                    __builder.AddAttribute(1240, "Placeholder", (string)Localizer["EnterFileExtensions"]);
                                    __builder.AddAttribute(1241, "HelpText", (string)Localizer["ExtensionsHelp"]);
                                    // StripStartDots is set only for extensions. File names keep
                                    // their leading dots, while extension entries have them
                                    // removed by the editor.
                                    __builder.AddAttribute(1242, "StripStartDots", true);
                                    __builder.AddAttribute(1243, "Value", rule.Extensions);
                                    // Because ValueChanged assigns rule.Extensions through an
                                    // EventCallback bound to this component, the page renders
                                    // again after each change from the editor.
                                    __builder.AddAttribute(1244, "ValueChanged", EventCallback.Factory.Create<string>(this, __value => rule.Extensions = __value));
                                    __builder.CloseComponent();
                                    __builder.CloseElement();
                                    break;
                                case "filenames":
                                    __builder.OpenElement(1245, "div");
                                    __builder.AddAttribute(1246, "class", "form-group");
                                    __builder.AddAttribute(1247, "b-goh01nakzb");
                                    __builder.OpenElement(1248, "label");
                                    __builder.AddAttribute(1249, "b-goh01nakzb");
__builder.AddContent(1250, Localizer["FileNames"]);
                                    __builder.CloseElement();
                                    __builder.AddMarkupContent(1251, "\n                                                    ");
                                    // The file-name editor mirrors the extension one but without
                                    // StripStartDots, and it writes back to rule.FileNames.
                                    __builder.OpenComponent<StringListEditor>(1252);
                                    __builder.AddAttribute(1253, "Placeholder", (string)Localizer["EnterFileNames"]);
                                    __builder.AddAttribute(1254, "HelpText", (string)Localizer["FileNamesHelp"]);
                                    __builder.AddAttribute(1255, "Value", rule.FileNames);
                                    __builder.AddAttribute(1256, "ValueChanged", EventCallback.Factory.Create<string>(this, __value => rule.FileNames = __value));
                                    __builder.CloseComponent();
                                    __builder.CloseElement();
                                    break;
                                case "regex":
                                    __builder.OpenElement(1257, "div");
                                    __builder.AddAttribute(1258, "class", "form-group");
                                    __builder.AddAttribute(1259, "b-goh01nakzb");
                                    __builder.OpenElement(1260, "label");
                                    __builder.AddAttribute(1261, "b-goh01nakzb");
__builder.AddContent(1262, Localizer["RegularExpression"]);
                                    __builder.CloseElement();
                                    __builder.AddMarkupContent(1263, "\n                                                    ");
                                    __builder.OpenElement(1264, "input");
                                    __builder.AddAttribute(1265, "type", "text");
                                    // The regex box class depends on its content: no state class
                                    // when empty, is-valid when IsValidRegex accepts the pattern,
                                    // and is-invalid otherwise.
                                    __builder.AddAttribute(1266, "class", "form-control " + (string.IsNullOrEmpty(rule.Regex) ? "" : (IsValidRegex(rule.Regex) ? "is-valid" : "is-invalid")));
                                    __builder.AddAttribute(1267, "placeholder", (string)Localizer["EnterRegexPattern"]);
                                    __builder.AddAttribute(1268, "value", BindConverter.FormatValue(rule.Regex));
                                    __builder.AddAttribute(1269, "onchange", EventCallback.Factory.CreateBinder<string>(this, __value => rule.Regex = __value, rule.Regex));
                                    __builder.SetUpdatesAttributeName("value");
                                    __builder.AddAttribute(1270, "b-goh01nakzb");
                                    __builder.CloseElement();
                                    // The validation line appears only for a non-empty pattern.
                                    // IsValidRegex is called again for its class and for its text,
                                    // so it runs several times for each rule on every render.
                                    if (!string.IsNullOrEmpty(rule.Regex))
                                    {
                                        __builder.OpenElement(1271, "div");
                                        __builder.AddAttribute(1272, "class", "validation-message " + (IsValidRegex(rule.Regex) ? "success" : "error"));
                                        __builder.AddAttribute(1273, "b-goh01nakzb");
                                        // In the wizard, the check or cross icon is fixed markup
                                        // in each branch. The edit dialog instead builds one icon
                                        // element with a computed class.
                                        if (IsValidRegex(rule.Regex))
                                        {
                                            __builder.AddMarkupContent(1274, "<i class=\"fas fa-check\" b-goh01nakzb></i>");
__builder.AddContent(1275, Localizer["ValidRegex"]);
                                        }
                                        else
                                        {
                                            __builder.AddMarkupContent(1276, "<i class=\"fas fa-times\" b-goh01nakzb></i>");
__builder.AddContent(1277, Localizer["InvalidRegex"]);
                                        }
                                        __builder.CloseElement();
                                    }
                                    __builder.OpenElement(1278, "p");
                                    __builder.AddAttribute(1279, "class", "form-text");
                                    __builder.AddAttribute(1280, "b-goh01nakzb");
__builder.AddContent(1281, Localizer["RegexHelp"]);
                                    __builder.CloseElement();
                                    __builder.CloseElement();
                                    break;
                                case "minsize":
                                    __builder.OpenElement(1282, "div");
                                    __builder.AddAttribute(1283, "class", "form-group");
                                    __builder.AddAttribute(1284, "b-goh01nakzb");
                                    __builder.OpenElement(1285, "label");
                                    __builder.AddAttribute(1286, "b-goh01nakzb");
__builder.AddContent(1287, Localizer["MinimumFileSize"]);
                                    __builder.CloseElement();
                                    __builder.AddMarkupContent(1288, "\n                                                    ");
                                    __builder.OpenElement(1289, "div");
                                    __builder.AddAttribute(1290, "class", "size-input-group");
                                    __builder.AddAttribute(1291, "b-goh01nakzb");
                                    // GetSizeValueAndUnit splits rule.MinSize into the number
                                    // shown in the box and the unit chosen in the select. The two
                                    // are recomputed from MinSize on every render.
                                    var (sizeValue, sizeUnit) = GetSizeValueAndUnit(rule.MinSize);
                                    __builder.OpenElement(1292, "input");
                                    __builder.AddAttribute(1293, "type", "number");
                                    __builder.AddAttribute(1294, "class", "form-control");
                                    // The number box's value is one-way. Whatever is typed is
                                    // turned into a new MinSize by the change handler, and the
                                    // next render shows the number recomputed from that.
                                    __builder.AddAttribute(1295, "value", sizeValue);
                                    // The typed text is parsed as a double with invariant culture
                                    // and float style, so "2.5" becomes 2.5. Text that does not
                                    // parse, including an empty box, becomes 0. The result is
                                    // passed to UpdateRuleMinSize together with the unit from this
                                    // render.
                                    __builder.AddAttribute(1296, "onchange", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (e) => UpdateRuleMinSize(rule, double.TryParse(e.Value?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsedSize) ? parsedSize : 0, sizeUnit)));
                                    __builder.AddAttribute(1297, "min", "0");
                                    // A step of 0.1 lets the browser's spinner move in tenths,
                                    // matching the fractional values the handler parses.
                                    __builder.AddAttribute(1298, "step", "0.1");
                                    __builder.AddAttribute(1299, "placeholder", "0");
                                    __builder.AddAttribute(1300, "b-goh01nakzb");
                                    __builder.CloseElement();
                                    __builder.AddMarkupContent(1301, "\n                                                        ");
                                    __builder.OpenElement(1302, "select");
                                    __builder.AddAttribute(1303, "class", "form-control");
                                    // The select shows the option whose value text equals
                                    // sizeUnit. For example, a unit of 1048576 selects MB.
                                    __builder.AddAttribute(1304, "value", sizeUnit);
                                    // Changing the unit keeps sizeValue from this render and
                                    // parses the option value as ulong, falling back to "1" when
                                    // the value is null. For example, 2.5 with KB picked sends 2.5
                                    // and 1024 to UpdateRuleMinSize.
                                    __builder.AddAttribute(1305, "onchange", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (e) => UpdateRuleMinSize(rule, sizeValue, ulong.Parse(e.Value?.ToString() ?? "1"))));
                                    __builder.AddAttribute(1306, "b-goh01nakzb");
                                    __builder.OpenElement(1307, "option");
                                    // The option values are the number of bytes in each unit: 1
                                    // for bytes, 1024 for KB, 1048576 (1024 × 1024) for MB and
                                    // 1073741824 (1024 × 1024 × 1024) for GB.
                                    __builder.AddAttribute(1308, "value", "1");
                                    __builder.AddAttribute(1309, "b-goh01nakzb");
__builder.AddContent(1310, Localizer["Bytes"]);
                                    __builder.CloseElement();
                                    __builder.AddMarkupContent(1311, "\n                                                            ");
                                    __builder.OpenElement(1312, "option");
                                    __builder.AddAttribute(1313, "value", "1024");
                                    __builder.AddAttribute(1314, "b-goh01nakzb");
                                    __builder.AddContent(1315, "KB");
                                    __builder.CloseElement();
                                    __builder.AddMarkupContent(1316, "\n                                                            ");
                                    __builder.OpenElement(1317, "option");
                                    // KB, MB and GB are fixed text, while only the bytes option
                                    // goes through the localizer.
                                    __builder.AddAttribute(1318, "value", "1048576");
                                    __builder.AddAttribute(1319, "b-goh01nakzb");
                                    __builder.AddContent(1320, "MB");
                                    __builder.CloseElement();
                                    __builder.AddMarkupContent(1321, "\n                                                            ");
                                    __builder.OpenElement(1322, "option");
                                    __builder.AddAttribute(1323, "value", "1073741824");
                                    __builder.AddAttribute(1324, "b-goh01nakzb");
                                    __builder.AddContent(1325, "GB");
                                    __builder.CloseElement();
                                    __builder.CloseElement();
                                    __builder.CloseElement();
                                    // The current-size line appears only when MinSize is above
                                    // zero. It shows FormatFileSize(rule.MinSize), so the stored
                                    // byte count can be checked against what was typed.
                                    if (rule.MinSize > 0)
                                    {
                                        __builder.OpenElement(1326, "p");
                                        __builder.AddAttribute(1327, "class", "form-text");
                                        __builder.AddAttribute(1328, "b-goh01nakzb");
__builder.AddContent(1329, Localizer["CurrentSize"]);
                                        __builder.AddContent(1330, ": ");
                                        __builder.AddContent(1331, FormatFileSize(rule.MinSize));
                                        __builder.CloseElement();
                                    }
                                    __builder.CloseElement();
                                    break;
                            }
                            __builder.CloseElement();
                            __builder.CloseElement();
                        }
                    }
                    else
                    {
                        // Shown when the wizard has no filter rules. Having no rules is allowed,
                        // since the Finish button depends only on IsCurrentWizardStepValid.
                        __builder.OpenElement(1332, "div");
                        __builder.AddAttribute(1333, "class", "no-rules-message");
                        __builder.AddAttribute(1334, "b-goh01nakzb");
                        __builder.AddMarkupContent(1335, "<i class=\"fas fa-filter\" b-goh01nakzb></i>\n                                    ");
                        __builder.OpenElement(1336, "p");
                        __builder.AddAttribute(1337, "b-goh01nakzb");
__builder.AddContent(1338, Localizer["NoFilterRulesConfigured"]);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(1339, "\n                                    ");
                        __builder.OpenElement(1340, "small");
                        __builder.AddAttribute(1341, "b-goh01nakzb");
__builder.AddContent(1342, Localizer["AddFilterRulesToControlBackup"]);
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(1343, "\n            \n            ");
                __builder.OpenElement(1344, "div");
                __builder.AddAttribute(1345, "class", "modal-footer");
                __builder.AddAttribute(1346, "b-goh01nakzb");
                // Previous appears from step 2 onward and calls WizardPreviousStep. On step 1 the
                // footer has no back button.
                if (wizardCurrentStep > 1)
                {
                    __builder.OpenElement(1347, "button");
                    __builder.AddAttribute(1348, "class", "btn btn-secondary");
                    __builder.AddAttribute(1349, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, WizardPreviousStep));
                    __builder.AddAttribute(1350, "b-goh01nakzb");
                    __builder.AddMarkupContent(1351, "<i class=\"fas fa-arrow-left\" b-goh01nakzb></i>\n                        ");
__builder.AddContent(1352, Localizer["Previous"]);
                    __builder.CloseElement();
                }
                __builder.OpenElement(1353, "button");
                __builder.AddAttribute(1354, "class", "btn btn-secondary");
                // Cancel is present on every step and calls CloseModals, the same handler as the
                // backdrop and the header X.
                __builder.AddAttribute(1355, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseModals));
                __builder.AddAttribute(1356, "b-goh01nakzb");
__builder.AddContent(1357, Localizer["Cancel"]);
                __builder.CloseElement();
                // Below WIZARD_TOTAL_STEPS, the primary button is Next. On the last step it
                // becomes Finish. The two share their disabled rule but call different handlers.
                if (wizardCurrentStep < WIZARD_TOTAL_STEPS)
                {
                    __builder.OpenElement(1358, "button");
                    __builder.AddAttribute(1359, "class", "btn btn-primary");
                    __builder.AddAttribute(1360, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, WizardNextStep));
                    // Next is disabled while IsCurrentWizardStepValid() returns false, so moving
                    // forward from this button depends entirely on that method's check for the
                    // current step.
                    __builder.AddAttribute(1361, "disabled", !IsCurrentWizardStepValid());
                    __builder.AddAttribute(1362, "b-goh01nakzb");
__builder.AddContent(1363, Localizer["Next"]);
                    __builder.AddMarkupContent(1364, "\n                        <i class=\"fas fa-arrow-right\" b-goh01nakzb></i>");
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(1365, "button");
                    __builder.AddAttribute(1366, "class", "btn btn-primary");
                    // Finish calls FinishAddBackupWizard and uses the same validity check as Next.
                    // Only a valid last step can finish.
                    __builder.AddAttribute(1367, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, FinishAddBackupWizard));
                    __builder.AddAttribute(1368, "disabled", !IsCurrentWizardStepValid());
                    __builder.AddAttribute(1369, "b-goh01nakzb");
                    __builder.AddMarkupContent(1370, "<i class=\"fas fa-check\" b-goh01nakzb></i>\n                        ");
__builder.AddContent(1371, Localizer["Finish"]);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // The source folder picker is drawn on every render and shown or hidden through
            // IsVisible, bound to showSourcePathSelector. It stays part of the page even while no
            // dialog is open.
            __builder.OpenComponent<FolderSelectorModal>(1372);
            __builder.AddAttribute(1373, "IsVisible", showSourcePathSelector);
            // IsLocalFolder is false for both pickers on this page.
            __builder.AddAttribute(1374, "IsLocalFolder", false);
            __builder.AddAttribute(1375, "OnFolderSelected", EventCallback.Factory.Create<string>(this, OnSourcePathSelected));
            // OnClosed clears showSourcePathSelector. Because the callback is created against this
            // component, the page renders again and passes IsVisible as false.
            __builder.AddAttribute(1376, "OnClosed", EventCallback.Factory.Create(this, () => showSourcePathSelector = false));
            // The picker opens at newBackupSourcePath, so reopening it starts from the folder
            // chosen last time.
            __builder.AddAttribute(1377, "InitialPath", newBackupSourcePath);
            // Both pickers get a z-index of 24000 and the same overlay class, so they can be
            // layered above the backup dialogs, whose backdrops come earlier in the page.
            __builder.AddAttribute(1378, "ZIndex", (int?)24000);
            __builder.AddAttribute(1379, "OverlayClass", "folder-selector-above-backups");
            __builder.CloseComponent();
            __builder.AddMarkupContent(1380, "\n\n\n");
            // The destination picker is shared by the wizard rows and the inline card editor.
            // Which row or card it fills depends on what the Show…Selector call recorded before it
            // opened and on how OnDestinationPathSelected handles the choice.
            __builder.OpenComponent<FolderSelectorModal>(1381);
            __builder.AddAttribute(1382, "IsVisible", showDestinationPathSelector);
            __builder.AddAttribute(1383, "IsLocalFolder", false);
            // OnDestinationPathSelected receives the chosen folder as a string for both callers of
            // this picker.
            __builder.AddAttribute(1384, "OnFolderSelected", EventCallback.Factory.Create<string>(this, OnDestinationPathSelected));
            __builder.AddAttribute(1385, "OnClosed", EventCallback.Factory.Create(this, () => showDestinationPathSelector = false));
            // The starting folder is always newBackupDestinationPath, whichever wizard row or card
            // opened the picker.
            __builder.AddAttribute(1386, "InitialPath", newBackupDestinationPath);
            __builder.AddAttribute(1387, "ZIndex", (int?)24000);
            __builder.AddAttribute(1388, "OverlayClass", "folder-selector-above-backups");
            __builder.CloseComponent();
            // The settings dialog needs both the flag and a selected backup. Setting
            // showBackupSettingsModal with no selection draws nothing, which protects the title's
            // use of selectedBackupForSettings.
            if (showBackupSettingsModal && selectedBackupForSettings != null)
            {
                __builder.OpenElement(1389, "div");
                __builder.AddAttribute(1390, "class", "backups-modal-backdrop");
                // The backdrop closes this dialog through CloseModals like the others. Nothing in
                // this dialog is applied unless the Apply button is used.
                __builder.AddAttribute(1391, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseModals));
                __builder.AddAttribute(1392, "b-goh01nakzb");
                __builder.OpenElement(1393, "div");
                __builder.AddAttribute(1394, "class", "modal-content backup-settings-modal");
                __builder.AddEventStopPropagationAttribute(1395, "onclick", true);
                __builder.AddAttribute(1396, "b-goh01nakzb");
                __builder.OpenElement(1397, "div");
                __builder.AddAttribute(1398, "class", "modal-header");
                __builder.AddAttribute(1399, "b-goh01nakzb");
                __builder.OpenElement(1400, "h3");
                __builder.AddAttribute(1401, "b-goh01nakzb");
__builder.AddContent(1402, Localizer["EditRules"]);
                __builder.AddContent(1403, " - ");
                // The title appends GetBackupDisplayName of the selected source path, which may be
                // null when Backup is missing.
                __builder.AddContent(1404, GetBackupDisplayName(selectedBackupForSettings.Backup?.SourcePath));
                __builder.CloseElement();
                __builder.AddMarkupContent(1405, "\n                ");
                __builder.OpenElement(1406, "button");
                __builder.AddAttribute(1407, "class", "btn-close");
                __builder.AddAttribute(1408, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseModals));
                __builder.AddAttribute(1409, "b-goh01nakzb");
                __builder.AddMarkupContent(1410, "<i class=\"fas fa-times\" b-goh01nakzb></i>");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(1411, "\n            \n            ");
                __builder.OpenElement(1412, "div");
                __builder.AddAttribute(1413, "class", "modal-body");
                // Clicks in the dialog body call CloseTabDropdownOnMobile. Propagation is
                // explicitly left on here, so the click still rises to the content box, where it
                // stops.
                __builder.AddAttribute(1414, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => CloseTabDropdownOnMobile()));
                // Leaving stopPropagation false means the click continues past the body. The
                // content box's own stop is what keeps it from closing the dialog.
                __builder.AddEventStopPropagationAttribute(1415, "onclick", false);
                __builder.AddAttribute(1416, "b-goh01nakzb");
                __builder.OpenElement(1417, "div");
                __builder.AddAttribute(1418, "class", "tab-navigation");
                __builder.AddAttribute(1419, "id", "tabNavigation");
                // The tab bar stops propagation, so clicking a tab does not also trigger the
                // body's CloseTabDropdownOnMobile handler.
                __builder.AddEventStopPropagationAttribute(1420, "onclick", true);
                __builder.AddAttribute(1421, "b-goh01nakzb");
                __builder.OpenElement(1422, "button");
                // The tab keys "backup", "fullscan" and "filefilter" are compared with activeTab
                // both for the active class and for choosing the panel below. HandleTabClick must
                // set exactly these strings for a panel to appear.
                __builder.AddAttribute(1423, "class", "tab-btn " + (activeTab == "backup" ? "active" : ""));
                __builder.AddAttribute(1424, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => HandleTabClick("backup")));
                __builder.AddAttribute(1425, "b-goh01nakzb");
                __builder.AddMarkupContent(1426, "<i class=\"fas fa-shield-alt\" b-goh01nakzb></i>\n                        ");
__builder.AddContent(1427, Localizer["BackupRules"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(1428, "\n                    ");
                __builder.OpenElement(1429, "button");
                __builder.AddAttribute(1430, "class", "tab-btn " + (activeTab == "fullscan" ? "active" : ""));
                __builder.AddAttribute(1431, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => HandleTabClick("fullscan")));
                __builder.AddAttribute(1432, "b-goh01nakzb");
                __builder.AddMarkupContent(1433, "<i class=\"fas fa-search\" b-goh01nakzb></i>\n                        ");
__builder.AddContent(1434, Localizer["FullScanRules"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(1435, "\n                    ");
                __builder.OpenElement(1436, "button");
                __builder.AddAttribute(1437, "class", "tab-btn " + (activeTab == "filefilter" ? "active" : ""));
                __builder.AddAttribute(1438, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => HandleTabClick("filefilter")));
                __builder.AddAttribute(1439, "b-goh01nakzb");
                __builder.AddMarkupContent(1440, "<i class=\"fas fa-filter\" b-goh01nakzb></i>\n                        ");
__builder.AddContent(1441, Localizer["FileFilterRules"]);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(1442, "\n\n                \n                ");
                __builder.OpenElement(1443, "div");
                __builder.AddAttribute(1444, "class", "tab-content");
                __builder.AddAttribute(1445, "b-goh01nakzb");
                // Only the panel matching activeTab is drawn. Any other value leaves the tab area
                // empty while the tab buttons stay visible.
                if (activeTab == "backup")
                {
                    __builder.OpenElement(1446, "div");
                    __builder.AddAttribute(1447, "class", "tab-panel");
                    __builder.AddAttribute(1448, "b-goh01nakzb");
                    __builder.OpenElement(1449, "div");
                    __builder.AddAttribute(1450, "class", "form-group");
                    __builder.AddAttribute(1451, "b-goh01nakzb");
                    __builder.OpenElement(1452, "label");
                    __builder.AddAttribute(1453, "class", "form-check-label");
                    __builder.AddAttribute(1454, "b-goh01nakzb");
                    __builder.OpenElement(1455, "input");
                    __builder.AddAttribute(1456, "type", "checkbox");
                    __builder.AddAttribute(1457, "class", "form-check-input");
                    // These controls bind to the edit dialog's fields, such as
                    // fileSystemWatchEnabled, not to the wizard* fields. Here they only assign
                    // those fields, and saving is left to the Apply button.
                    __builder.AddAttribute(1458, "checked", BindConverter.FormatValue(fileSystemWatchEnabled));
                    __builder.AddAttribute(1459, "onchange", EventCallback.Factory.CreateBinder<bool>(this, __value => fileSystemWatchEnabled = __value, fileSystemWatchEnabled));
                    __builder.SetUpdatesAttributeName("checked");
                    __builder.AddAttribute(1460, "b-goh01nakzb");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1461, "\n                                    ");
__builder.AddContent(1462, Localizer["FileWatcher"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1463, "\n                                ");
                    __builder.OpenElement(1464, "p");
                    __builder.AddAttribute(1465, "class", "form-text");
                    __builder.AddAttribute(1466, "b-goh01nakzb");
__builder.AddContent(1467, Localizer["EnableFileSystemWatcher"]);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1468, "\n\n                            ");
                    __builder.OpenElement(1469, "div");
                    __builder.AddAttribute(1470, "class", "form-group");
                    __builder.AddAttribute(1471, "b-goh01nakzb");
                    __builder.OpenElement(1472, "label");
                    __builder.AddAttribute(1473, "b-goh01nakzb");
__builder.AddContent(1474, Localizer["CompletionRule"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1475, "\n                                ");
                    __builder.OpenElement(1476, "select");
                    __builder.AddAttribute(1477, "class", "form-control");
                    // The completion-rule select uses enum-name binding on fileCompletionRule,
                    // with the same three options as the wizard's select.
                    __builder.AddAttribute(1478, "value", BindConverter.FormatValue(fileCompletionRule));
                    __builder.AddAttribute(1479, "onchange", EventCallback.Factory.CreateBinder<FileCompletionRule>(this, __value => fileCompletionRule = __value, fileCompletionRule));
                    __builder.SetUpdatesAttributeName("value");
                    __builder.AddAttribute(1480, "b-goh01nakzb");
                    __builder.OpenElement(1481, "option");
                    __builder.AddAttribute(1482, "value", FileCompletionRule.None);
                    __builder.AddAttribute(1483, "b-goh01nakzb");
__builder.AddContent(1484, Localizer["CompletionRuleNone"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1485, "\n                                    ");
                    __builder.OpenElement(1486, "option");
                    __builder.AddAttribute(1487, "value", FileCompletionRule.DeleteSource);
                    __builder.AddAttribute(1488, "b-goh01nakzb");
__builder.AddContent(1489, Localizer["CompletionRuleDeleteSource"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1490, "\n                                    ");
                    __builder.OpenElement(1491, "option");
                    __builder.AddAttribute(1492, "value", FileCompletionRule.DeleteSourceAndEmptyFolder);
                    __builder.AddAttribute(1493, "b-goh01nakzb");
__builder.AddContent(1494, Localizer["CompletionRuleDeleteSourceAndEmptyFolder"]);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1495, "\n                                ");
                    __builder.OpenElement(1496, "p");
                    __builder.AddAttribute(1497, "class", "form-text text-muted");
                    __builder.AddAttribute(1498, "b-goh01nakzb");
__builder.AddContent(1499, Localizer["CompletionRuleDescription"]);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1500, "\n\n                            ");
                    __builder.OpenElement(1501, "div");
                    __builder.AddAttribute(1502, "class", "form-group");
                    __builder.AddAttribute(1503, "b-goh01nakzb");
                    __builder.OpenElement(1504, "label");
                    __builder.AddAttribute(1505, "b-goh01nakzb");
__builder.AddContent(1506, Localizer["DeleteRule"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1507, "\n                                ");
                    __builder.OpenElement(1508, "select");
                    __builder.AddAttribute(1509, "class", "form-control");
                    // The edit dialog asks IsDeleteRuleDisabledInEdit() rather than the wizard's
                    // IsDeleteRuleDisabled(), so each form decides from its own fields.
                    __builder.AddAttribute(1510, "disabled", IsDeleteRuleDisabledInEdit());
                    __builder.AddAttribute(1511, "value", BindConverter.FormatValue(fileDeleteRule));
                    __builder.AddAttribute(1512, "onchange", EventCallback.Factory.CreateBinder<FileDeleteRule>(this, __value => fileDeleteRule = __value, fileDeleteRule));
                    __builder.SetUpdatesAttributeName("value");
                    __builder.AddAttribute(1513, "b-goh01nakzb");
                    __builder.OpenElement(1514, "option");
                    __builder.AddAttribute(1515, "value", FileDeleteRule.Keep);
                    __builder.AddAttribute(1516, "b-goh01nakzb");
__builder.AddContent(1517, Localizer["DeleteRuleKeep"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1518, "\n                                    ");
                    __builder.OpenElement(1519, "option");
                    __builder.AddAttribute(1520, "value", FileDeleteRule.Delete);
                    __builder.AddAttribute(1521, "b-goh01nakzb");
__builder.AddContent(1522, Localizer["DeleteRuleDelete"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1523, "\n                                    ");
                    __builder.OpenElement(1524, "option");
                    __builder.AddAttribute(1525, "value", FileDeleteRule.Recycle);
                    __builder.AddAttribute(1526, "b-goh01nakzb");
__builder.AddContent(1527, Localizer["DeleteRuleRecycle"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1528, "\n                                    ");
                    __builder.OpenElement(1529, "option");
                    __builder.AddAttribute(1530, "value", FileDeleteRule.MoveToVersionHistory);
                    __builder.AddAttribute(1531, "b-goh01nakzb");
__builder.AddContent(1532, Localizer["DeleteRuleMoveToHistoryFolder"]);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1533, "\n                                ");
                    __builder.OpenElement(1534, "p");
                    __builder.AddAttribute(1535, "class", "form-text text-muted");
                    __builder.AddAttribute(1536, "b-goh01nakzb");
__builder.AddContent(1537, Localizer["DeleteRuleDescription"]);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1538, "\n\n                            ");
                    __builder.OpenElement(1539, "div");
                    __builder.AddAttribute(1540, "class", "form-group");
                    __builder.AddAttribute(1541, "b-goh01nakzb");
                    __builder.OpenElement(1542, "label");
                    __builder.AddAttribute(1543, "b-goh01nakzb");
__builder.AddContent(1544, Localizer["ReplaceRule"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1545, "\n                                ");
                    __builder.OpenElement(1546, "select");
                    __builder.AddAttribute(1547, "class", "form-control");
                    // fileReplaceRule is bound in the same enum-name way as the wizard's field,
                    // with the same three options.
                    __builder.AddAttribute(1548, "value", BindConverter.FormatValue(fileReplaceRule));
                    __builder.AddAttribute(1549, "onchange", EventCallback.Factory.CreateBinder<FileReplaceRule>(this, __value => fileReplaceRule = __value, fileReplaceRule));
                    __builder.SetUpdatesAttributeName("value");
                    __builder.AddAttribute(1550, "b-goh01nakzb");
                    __builder.OpenElement(1551, "option");
                    __builder.AddAttribute(1552, "value", FileReplaceRule.Skip);
                    __builder.AddAttribute(1553, "b-goh01nakzb");
__builder.AddContent(1554, Localizer["ReplaceRuleSkip"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1555, "\n                                    ");
                    __builder.OpenElement(1556, "option");
                    __builder.AddAttribute(1557, "value", FileReplaceRule.Overwrite);
                    __builder.AddAttribute(1558, "b-goh01nakzb");
__builder.AddContent(1559, Localizer["ReplaceRuleOverwrite"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1560, "\n                                    ");
                    __builder.OpenElement(1561, "option");
                    __builder.AddAttribute(1562, "value", FileReplaceRule.KeepHistoryVersion);
                    __builder.AddAttribute(1563, "b-goh01nakzb");
__builder.AddContent(1564, Localizer["ReplaceRuleKeepHistoryVersion"]);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1565, "\n                                ");
                    __builder.OpenElement(1566, "p");
                    __builder.AddAttribute(1567, "class", "form-text text-muted");
                    __builder.AddAttribute(1568, "b-goh01nakzb");
__builder.AddContent(1569, Localizer["ReplaceRuleDescription"]);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                else if (activeTab == "fullscan")
                {
                    // The full-scan tab binds to syncDeleteFromDest, forceWalkingThroughOnStart,
                    // walkingThroughIntervalSecs, isTimeSchedulesEnabled and timeSchedules, the
                    // edit dialog's own versions of the wizard's step-3 fields.
                    __builder.OpenElement(1570, "div");
                    __builder.AddAttribute(1571, "class", "tab-panel");
                    __builder.AddAttribute(1572, "b-goh01nakzb");
                    __builder.OpenElement(1573, "div");
                    __builder.AddAttribute(1574, "class", "form-group");
                    __builder.AddAttribute(1575, "b-goh01nakzb");
                    __builder.OpenElement(1576, "label");
                    __builder.AddAttribute(1577, "class", "form-check-label");
                    __builder.AddAttribute(1578, "b-goh01nakzb");
                    __builder.OpenElement(1579, "input");
                    __builder.AddAttribute(1580, "type", "checkbox");
                    __builder.AddAttribute(1581, "class", "form-check-input");
                    // The mirror-deletes checkbox writes syncDeleteFromDest through the binder,
                    // and the warning below follows the same flag.
                    __builder.AddAttribute(1582, "checked", BindConverter.FormatValue(syncDeleteFromDest));
                    __builder.AddAttribute(1583, "onchange", EventCallback.Factory.CreateBinder<bool>(this, __value => syncDeleteFromDest = __value, syncDeleteFromDest));
                    __builder.SetUpdatesAttributeName("checked");
                    __builder.AddAttribute(1584, "b-goh01nakzb");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1585, "\n                                    ");
__builder.AddContent(1586, Localizer["SyncDeleteFromDest"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1587, "\n                                ");
                    __builder.OpenElement(1588, "p");
                    __builder.AddAttribute(1589, "class", "form-text");
                    __builder.AddAttribute(1590, "b-goh01nakzb");
__builder.AddContent(1591, Localizer["SyncDeleteFromDestDescription"]);
                    __builder.CloseElement();
                    // The warning appears while syncDeleteFromDest is true, using the same
                    // localized text as the wizard's warning.
                    if (syncDeleteFromDest)
                    {
                        __builder.OpenElement(1592, "div");
                        __builder.AddAttribute(1593, "class", "alert alert-warning mt-2");
                        __builder.AddAttribute(1594, "role", "alert");
                        __builder.AddAttribute(1595, "style", "font-size: 0.875rem;");
                        __builder.AddAttribute(1596, "b-goh01nakzb");
                        __builder.AddMarkupContent(1597, "<i class=\"fas fa-exclamation-triangle\" b-goh01nakzb></i>\n                                        ");
__builder.AddContent(1598, Localizer["SyncDeleteFromDestWarning"]);
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1599, "\n\n                            ");
                    __builder.OpenElement(1600, "div");
                    __builder.AddAttribute(1601, "class", "form-group");
                    __builder.AddAttribute(1602, "b-goh01nakzb");
                    __builder.OpenElement(1603, "label");
                    __builder.AddAttribute(1604, "class", "form-check-label");
                    __builder.AddAttribute(1605, "b-goh01nakzb");
                    __builder.OpenElement(1606, "input");
                    __builder.AddAttribute(1607, "type", "checkbox");
                    __builder.AddAttribute(1608, "class", "form-check-input");
                    // forceWalkingThroughOnStart is a plain two-way checkbox binding.
                    __builder.AddAttribute(1609, "checked", BindConverter.FormatValue(forceWalkingThroughOnStart));
                    __builder.AddAttribute(1610, "onchange", EventCallback.Factory.CreateBinder<bool>(this, __value => forceWalkingThroughOnStart = __value, forceWalkingThroughOnStart));
                    __builder.SetUpdatesAttributeName("checked");
                    __builder.AddAttribute(1611, "b-goh01nakzb");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1612, "\n                                    ");
__builder.AddContent(1613, Localizer["ForceScanOnStart"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1614, "\n                                ");
                    __builder.OpenElement(1615, "p");
                    __builder.AddAttribute(1616, "class", "form-text");
                    __builder.AddAttribute(1617, "b-goh01nakzb");
__builder.AddContent(1618, Localizer["PerformFullScanWhenBackupStarts"]);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1619, "\n\n                            ");
                    __builder.OpenElement(1620, "div");
                    __builder.AddAttribute(1621, "class", "form-group");
                    __builder.AddAttribute(1622, "b-goh01nakzb");
                    __builder.OpenElement(1623, "label");
                    __builder.AddAttribute(1624, "b-goh01nakzb");
__builder.AddContent(1625, Localizer["AutoScanInterval"]);
                    __builder.AddContent(1626, " (");
__builder.AddContent(1627, Localizer["Seconds"]);
                    __builder.AddContent(1628, ")");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1629, "\n                                ");
                    __builder.OpenElement(1630, "input");
                    __builder.AddAttribute(1631, "type", "number");
                    __builder.AddAttribute(1632, "class", "form-control");
                    __builder.AddAttribute(1633, "min", "0");
                    // Invariant culture is applied here too, so a typed interval is read the same
                    // way as in the wizard.
                    __builder.AddAttribute(1634, "value", BindConverter.FormatValue(walkingThroughIntervalSecs, System.Globalization.CultureInfo.InvariantCulture));
                    __builder.AddAttribute(1635, "onchange", EventCallback.Factory.CreateBinder<long>(this, __value => walkingThroughIntervalSecs = __value, walkingThroughIntervalSecs, System.Globalization.CultureInfo.InvariantCulture));
                    __builder.SetUpdatesAttributeName("value");
                    __builder.AddAttribute(1636, "b-goh01nakzb");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1637, "\n                                ");
                    __builder.OpenElement(1638, "p");
                    __builder.AddAttribute(1639, "class", "form-text");
                    __builder.AddAttribute(1640, "b-goh01nakzb");
__builder.AddContent(1641, Localizer["ZeroMeansNeverAutoScan"]);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1642, "\n\n                            ");
                    __builder.OpenElement(1643, "div");
                    __builder.AddAttribute(1644, "class", "form-group");
                    __builder.AddAttribute(1645, "b-goh01nakzb");
                    __builder.OpenElement(1646, "label");
                    __builder.AddAttribute(1647, "class", "form-check-label");
                    __builder.AddAttribute(1648, "b-goh01nakzb");
                    __builder.OpenElement(1649, "input");
                    __builder.AddAttribute(1650, "type", "checkbox");
                    __builder.AddAttribute(1651, "class", "form-check-input");
                    // Unticking scheduled scans only hides the list. timeSchedules keeps its rows,
                    // and they show again if the box is ticked.
                    __builder.AddAttribute(1652, "checked", BindConverter.FormatValue(isTimeSchedulesEnabled));
                    __builder.AddAttribute(1653, "onchange", EventCallback.Factory.CreateBinder<bool>(this, __value => isTimeSchedulesEnabled = __value, isTimeSchedulesEnabled));
                    __builder.SetUpdatesAttributeName("checked");
                    __builder.AddAttribute(1654, "b-goh01nakzb");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1655, "\n                                    ");
__builder.AddContent(1656, Localizer["EnableScheduledScans"]);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    // The schedule section and its add button depend on isTimeSchedulesEnabled,
                    // the edit dialog's flag.
                    if (isTimeSchedulesEnabled)
                    {
                        __builder.OpenElement(1657, "div");
                        __builder.AddAttribute(1658, "class", "schedules-section");
                        __builder.AddAttribute(1659, "b-goh01nakzb");
                        __builder.OpenElement(1660, "div");
                        __builder.AddAttribute(1661, "class", "section-header");
                        __builder.AddAttribute(1662, "b-goh01nakzb");
                        __builder.OpenElement(1663, "h4");
                        __builder.AddAttribute(1664, "b-goh01nakzb");
__builder.AddContent(1665, Localizer["ScanSchedules"]);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(1666, "\n                                        ");
                        __builder.OpenElement(1667, "button");
                        __builder.AddAttribute(1668, "type", "button");
                        __builder.AddAttribute(1669, "class", "btn btn-sm btn-primary");
                        // AddSchedule works on the edit dialog's list, while AddWizardSchedule
                        // serves the wizard.
                        __builder.AddAttribute(1670, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, AddSchedule));
                        __builder.AddAttribute(1671, "b-goh01nakzb");
                        __builder.AddMarkupContent(1672, "<i class=\"fas fa-plus\" b-goh01nakzb></i>\n                                            ");
__builder.AddContent(1673, Localizer["AddSchedule"]);
                        __builder.CloseElement();
                        __builder.CloseElement();
                        // With an empty timeSchedules, only the header and add button are drawn,
                        // as in the wizard.
                        if (timeSchedules.Any())
                        {
                            for (int i = 0; i < timeSchedules.Count; i++)
                            {
                                TimeSchedule schedule = timeSchedules[i];
                                // The copy into index keeps each remove lambda on its own row,
                                // since the for counter is shared by all iterations.
                                int index = i;
                                __builder.OpenElement(1674, "div");
                                __builder.AddAttribute(1675, "class", "schedule-item");
                                __builder.AddAttribute(1676, "b-goh01nakzb");
                                __builder.OpenElement(1677, "div");
                                __builder.AddAttribute(1678, "class", "schedule-controls");
                                __builder.AddAttribute(1679, "b-goh01nakzb");
                                __builder.OpenElement(1680, "label");
                                __builder.AddAttribute(1681, "class", "form-check-label");
                                __builder.AddAttribute(1682, "b-goh01nakzb");
                                __builder.OpenElement(1683, "input");
                                __builder.AddAttribute(1684, "type", "checkbox");
                                __builder.AddAttribute(1685, "class", "form-check-input");
                                // The time boxes here add a time-input class that the wizard's
                                // boxes do not have. The bindings are the same uint
                                // invariant-culture binders.
                                __builder.AddAttribute(1686, "checked", BindConverter.FormatValue(schedule.IsEnabled));
                                __builder.AddAttribute(1687, "onchange", EventCallback.Factory.CreateBinder<bool>(this, __value => schedule.IsEnabled = __value, schedule.IsEnabled));
                                __builder.SetUpdatesAttributeName("checked");
                                __builder.AddAttribute(1688, "b-goh01nakzb");
                                __builder.CloseElement();
                                __builder.AddMarkupContent(1689, "\n                                                        ");
__builder.AddContent(1690, Localizer["Enabled"]);
                                __builder.CloseElement();
                                __builder.AddMarkupContent(1691, "\n                                                    \n                                                    ");
                                __builder.OpenElement(1692, "div");
                                __builder.AddAttribute(1693, "class", "time-inputs");
                                __builder.AddAttribute(1694, "b-goh01nakzb");
                                __builder.OpenElement(1695, "input");
                                __builder.AddAttribute(1696, "type", "number");
                                __builder.AddAttribute(1697, "class", "form-control time-input");
                                __builder.AddAttribute(1698, "min", "0");
                                __builder.AddAttribute(1699, "max", "23");
                                __builder.AddAttribute(1700, "placeholder", (string)Localizer["Hour"]);
                                __builder.AddAttribute(1701, "value", BindConverter.FormatValue(schedule.Hour, System.Globalization.CultureInfo.InvariantCulture));
                                // The hour binder writes schedule.Hour on the TimeSchedule taken
                                // from timeSchedules.
                                __builder.AddAttribute(1702, "onchange", EventCallback.Factory.CreateBinder<uint>(this, __value => schedule.Hour = __value, schedule.Hour, System.Globalization.CultureInfo.InvariantCulture));
                                __builder.SetUpdatesAttributeName("value");
                                __builder.AddAttribute(1703, "b-goh01nakzb");
                                __builder.CloseElement();
                                __builder.AddMarkupContent(1704, "\n                                                        ");
                                __builder.AddMarkupContent(1705, "<span b-goh01nakzb>:</span>\n                                                        ");
                                __builder.OpenElement(1706, "input");
                                __builder.AddAttribute(1707, "type", "number");
                                __builder.AddAttribute(1708, "class", "form-control time-input");
                                __builder.AddAttribute(1709, "min", "0");
                                __builder.AddAttribute(1710, "max", "59");
                                __builder.AddAttribute(1711, "placeholder", (string)Localizer["Minute"]);
                                __builder.AddAttribute(1712, "value", BindConverter.FormatValue(schedule.Minute, System.Globalization.CultureInfo.InvariantCulture));
                                __builder.AddAttribute(1713, "onchange", EventCallback.Factory.CreateBinder<uint>(this, __value => schedule.Minute = __value, schedule.Minute, System.Globalization.CultureInfo.InvariantCulture));
                                __builder.SetUpdatesAttributeName("value");
                                __builder.AddAttribute(1714, "b-goh01nakzb");
                                __builder.CloseElement();
                                __builder.AddMarkupContent(1715, "\n                                                        ");
                                __builder.AddMarkupContent(1716, "<span b-goh01nakzb>:</span>\n                                                        ");
                                __builder.OpenElement(1717, "input");
                                __builder.AddAttribute(1718, "type", "number");
                                __builder.AddAttribute(1719, "class", "form-control time-input");
                                __builder.AddAttribute(1720, "min", "0");
                                __builder.AddAttribute(1721, "max", "59");
                                __builder.AddAttribute(1722, "placeholder", (string)Localizer["Second"]);
                                __builder.AddAttribute(1723, "value", BindConverter.FormatValue(schedule.Second, System.Globalization.CultureInfo.InvariantCulture));
                                __builder.AddAttribute(1724, "onchange", EventCallback.Factory.CreateBinder<uint>(this, __value => schedule.Second = __value, schedule.Second, System.Globalization.CultureInfo.InvariantCulture));
                                __builder.SetUpdatesAttributeName("value");
                                __builder.AddAttribute(1725, "b-goh01nakzb");
                                __builder.CloseElement();
                                __builder.CloseElement();
                                __builder.AddMarkupContent(1726, "\n\n                                                    ");
                                __builder.OpenElement(1727, "button");
                                __builder.AddAttribute(1728, "type", "button");
                                __builder.AddAttribute(1729, "class", "btn btn-sm btn-danger");
                                // RemoveSchedule takes the row index, and later rows move up one
                                // position on the next render.
                                __builder.AddAttribute(1730, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => RemoveSchedule(index)));
                                __builder.AddAttribute(1731, "b-goh01nakzb");
                                __builder.AddMarkupContent(1732, "<i class=\"fas fa-trash\" b-goh01nakzb></i>");
                                __builder.CloseElement();
                                __builder.CloseElement();
                                __builder.AddMarkupContent(1733, "\n\n                                                ");
                                __builder.OpenElement(1734, "div");
                                __builder.AddAttribute(1735, "class", "days-of-week-section");
                                __builder.AddAttribute(1736, "b-goh01nakzb");
                                __builder.OpenElement(1737, "label");
                                __builder.AddAttribute(1738, "class", "form-check-label");
                                __builder.AddAttribute(1739, "b-goh01nakzb");
                                __builder.OpenElement(1740, "input");
                                __builder.AddAttribute(1741, "type", "checkbox");
                                __builder.AddAttribute(1742, "class", "form-check-input");
                                // Whether the day picker is shown is decided from the schedule by
                                // HasDaysOfWeekEnabled, the same helper the wizard uses.
                                __builder.AddAttribute(1743, "checked", HasDaysOfWeekEnabled(schedule));
                                __builder.AddAttribute(1744, "onchange", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, () => ToggleDaysOfWeekEnabled(schedule)));
                                __builder.AddAttribute(1745, "b-goh01nakzb");
                                __builder.CloseElement();
                                __builder.AddMarkupContent(1746, "\n                                                        ");
// This tab's label uses the EnableDaysOfWeek key, while the wizard's uses SpecificDays. The
// behaviour behind the two labels is the same.
__builder.AddContent(1747, Localizer["EnableDaysOfWeek"]);
                                __builder.CloseElement();
                                if (HasDaysOfWeekEnabled(schedule))
                                {
                                    __builder.OpenElement(1748, "div");
                                    __builder.AddAttribute(1749, "class", "days-selector");
                                    __builder.AddAttribute(1750, "b-goh01nakzb");
                                    // Each day in GetDaysOfWeek() gets a checkbox bound through
                                    // IsDaySelected and ToggleDay for this schedule.
                                    foreach (var day in GetDaysOfWeek())
                                    {
                                        __builder.OpenElement(1751, "label");
                                        __builder.AddAttribute(1752, "class", "day-checkbox");
                                        __builder.AddAttribute(1753, "b-goh01nakzb");
                                        __builder.OpenElement(1754, "input");
                                        __builder.AddAttribute(1755, "type", "checkbox");
                                        __builder.AddAttribute(1756, "checked", IsDaySelected(schedule, day));
                                        __builder.AddAttribute(1757, "onchange", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, () => ToggleDay(schedule, day)));
                                        __builder.AddAttribute(1758, "b-goh01nakzb");
                                        __builder.CloseElement();
                                        __builder.AddMarkupContent(1759, "\n                                                                    ");
                                        __builder.AddContent(1760, GetDayOfWeekText(day));
                                        __builder.CloseElement();
                                    }
                                    __builder.CloseElement();
                                }
                                else
                                {
                                    __builder.OpenElement(1761, "p");
                                    __builder.AddAttribute(1762, "class", "form-text");
                                    __builder.AddAttribute(1763, "b-goh01nakzb");
__builder.AddContent(1764, Localizer["RunsEveryDay"]);
                                    __builder.CloseElement();
                                }
                                __builder.CloseElement();
                                __builder.CloseElement();
                            }
                        }
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                else if (activeTab == "filefilter")
                {
                    __builder.OpenElement(1765, "div");
                    __builder.AddAttribute(1766, "class", "tab-panel");
                    __builder.AddAttribute(1767, "b-goh01nakzb");
                    __builder.OpenElement(1768, "p");
                    __builder.AddAttribute(1769, "class", "form-text text-muted mb-3");
                    __builder.AddAttribute(1770, "b-goh01nakzb");
__builder.AddContent(1771, Localizer["FileFilterRulesDescription"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1772, "\n                            ");
                    __builder.OpenElement(1773, "div");
                    __builder.AddAttribute(1774, "class", "filter-rules-section");
                    __builder.AddAttribute(1775, "b-goh01nakzb");
                    __builder.OpenElement(1776, "div");
                    __builder.AddAttribute(1777, "class", "section-header");
                    __builder.AddAttribute(1778, "b-goh01nakzb");
                    __builder.OpenElement(1779, "h4");
                    __builder.AddAttribute(1780, "b-goh01nakzb");
__builder.AddContent(1781, Localizer["FileFilterRules"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1782, "\n                                    ");
                    __builder.OpenElement(1783, "div");
                    __builder.AddAttribute(1784, "class", "add-rule-section");
                    // Stopping propagation on the add-rule area keeps the Add Rule click and the
                    // dropdown item clicks from reaching the body's CloseTabDropdownOnMobile
                    // handler.
                    __builder.AddEventStopPropagationAttribute(1785, "onclick", true);
                    __builder.AddAttribute(1786, "b-goh01nakzb");
                    __builder.OpenElement(1787, "button");
                    __builder.AddAttribute(1788, "type", "button");
                    __builder.AddAttribute(1789, "class", "btn btn-sm btn-primary");
                    // The same ShowRuleTypeDropdown method and showRuleTypeDropdown flag are used
                    // here as in the wizard.
                    __builder.AddAttribute(1790, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ShowRuleTypeDropdown));
                    __builder.AddAttribute(1791, "b-goh01nakzb");
                    __builder.AddMarkupContent(1792, "<i class=\"fas fa-plus\" b-goh01nakzb></i>\n                                            ");
__builder.AddContent(1793, Localizer["AddRule"]);
                    __builder.CloseElement();
                    // The menu is drawn from the shared flag but its items call
                    // OnRuleTypeSelected, the edit dialog's handler, rather than the wizard's.
                    if (showRuleTypeDropdown)
                    {
                        __builder.OpenElement(1794, "div");
                        __builder.AddAttribute(1795, "class", "rule-type-dropdown-menu");
                        __builder.AddAttribute(1796, "b-goh01nakzb");
                        __builder.OpenElement(1797, "div");
                        __builder.AddAttribute(1798, "class", "dropdown-item");
                        // The type keys match the switch cases below, as in the wizard's menu.
                        __builder.AddAttribute(1799, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnRuleTypeSelected("extensions")));
                        __builder.AddAttribute(1800, "title", (string)Localizer["ExtensionsFilterDescription"]);
                        __builder.AddAttribute(1801, "b-goh01nakzb");
                        __builder.AddMarkupContent(1802, "<i class=\"fas fa-file-alt\" b-goh01nakzb></i>\n                                                    ");
__builder.AddContent(1803, Localizer["Extensions"]);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(1804, "\n                                                ");
                        __builder.OpenElement(1805, "div");
                        __builder.AddAttribute(1806, "class", "dropdown-item");
                        __builder.AddAttribute(1807, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnRuleTypeSelected("filenames")));
                        __builder.AddAttribute(1808, "title", (string)Localizer["FileNamesFilterDescription"]);
                        __builder.AddAttribute(1809, "b-goh01nakzb");
                        __builder.AddMarkupContent(1810, "<i class=\"fas fa-file\" b-goh01nakzb></i>\n                                                    ");
__builder.AddContent(1811, Localizer["FileNames"]);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(1812, "\n                                                ");
                        __builder.OpenElement(1813, "div");
                        __builder.AddAttribute(1814, "class", "dropdown-item");
                        __builder.AddAttribute(1815, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnRuleTypeSelected("regex")));
                        __builder.AddAttribute(1816, "title", (string)Localizer["RegexFilterDescription"]);
                        __builder.AddAttribute(1817, "b-goh01nakzb");
                        __builder.AddMarkupContent(1818, "<i class=\"fas fa-code\" b-goh01nakzb></i>\n                                                    ");
__builder.AddContent(1819, Localizer["Regex"]);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(1820, "\n                                                ");
                        __builder.OpenElement(1821, "div");
                        __builder.AddAttribute(1822, "class", "dropdown-item");
                        __builder.AddAttribute(1823, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnRuleTypeSelected("minsize")));
                        __builder.AddAttribute(1824, "title", (string)Localizer["MinSizeFilterDescription"]);
                        __builder.AddAttribute(1825, "b-goh01nakzb");
                        __builder.AddMarkupContent(1826, "<i class=\"fas fa-weight-hanging\" b-goh01nakzb></i>\n                                                    ");
__builder.AddContent(1827, Localizer["MinSize"]);
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                    // The rows list fileBackupRules, the edit dialog's rules. An empty list shows
                    // the no-rules message instead.
                    if (fileBackupRules.Any())
                    {
                        for (int i = 0; i < fileBackupRules.Count; i++)
                        {
                            FileBackupRule rule = fileBackupRules[i];
                            // index ties the radio ids, group names and delete call to this row's
                            // position.
                            int index = i;
                            __builder.OpenElement(1828, "div");
                            __builder.AddAttribute(1829, "class", "filter-rule-item");
                            __builder.AddAttribute(1830, "b-goh01nakzb");
                            __builder.OpenElement(1831, "div");
                            __builder.AddAttribute(1832, "class", "rule-header");
                            __builder.AddAttribute(1833, "b-goh01nakzb");
                            __builder.OpenElement(1834, "div");
                            __builder.AddAttribute(1835, "class", "rule-info");
                            __builder.AddAttribute(1836, "b-goh01nakzb");
                            __builder.OpenElement(1837, "label");
                            __builder.AddAttribute(1838, "class", "form-check-label rule-title");
                            __builder.AddAttribute(1839, "b-goh01nakzb");
                            __builder.OpenElement(1840, "input");
                            __builder.AddAttribute(1841, "type", "checkbox");
                            __builder.AddAttribute(1842, "class", "form-check-input");
                            __builder.AddAttribute(1843, "checked", BindConverter.FormatValue(rule.IsEnabled));
                            __builder.AddAttribute(1844, "onchange", EventCallback.Factory.CreateBinder<bool>(this, __value => rule.IsEnabled = __value, rule.IsEnabled));
                            __builder.SetUpdatesAttributeName("checked");
                            __builder.AddAttribute(1845, "b-goh01nakzb");
                            __builder.CloseElement();
                            __builder.AddMarkupContent(1846, "\n                                                        ");
                            __builder.AddContent(1847, GetRuleTypeText(rule));
                            __builder.CloseElement();
                            __builder.CloseElement();
                            __builder.AddMarkupContent(1848, "\n                                                \n                                                ");
                            __builder.OpenElement(1849, "div");
                            __builder.AddAttribute(1850, "class", "rule-controls");
                            __builder.AddAttribute(1851, "b-goh01nakzb");
                            __builder.OpenElement(1852, "div");
                            __builder.AddAttribute(1853, "class", "rule-toggle-group");
                            __builder.AddAttribute(1854, "b-goh01nakzb");
                            __builder.OpenElement(1855, "input");
                            __builder.AddAttribute(1856, "type", "radio");
                            // These ids and names have no wizard- prefix, which keeps them apart
                            // from the wizard's row ids.
                            __builder.AddAttribute(1857, "id", $"whitelist-{index}");
                            __builder.AddAttribute(1858, "name", $"list-type-{index}");
                            __builder.AddAttribute(1859, "checked", !rule.IsBlackList);
                            // As in the wizard, each radio assigns a fixed IsBlackList value on
                            // change, and checked is read back from the rule.
                            __builder.AddAttribute(1860, "onchange", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, () => rule.IsBlackList = false));
                            __builder.AddAttribute(1861, "b-goh01nakzb");
                            __builder.CloseElement();
                            __builder.AddMarkupContent(1862, "\n                                                        ");
                            __builder.OpenElement(1863, "label");
                            __builder.AddAttribute(1864, "for", $"whitelist-{index}");
                            __builder.AddAttribute(1865, "class", "toggle-label");
                            __builder.AddAttribute(1866, "b-goh01nakzb");
__builder.AddContent(1867, Localizer["WhiteList"]);
                            __builder.CloseElement();
                            __builder.AddMarkupContent(1868, "\n                                                        \n                                                        ");
                            __builder.OpenElement(1869, "input");
                            __builder.AddAttribute(1870, "type", "radio");
                            __builder.AddAttribute(1871, "id", $"blacklist-{index}");
                            __builder.AddAttribute(1872, "name", $"list-type-{index}");
                            __builder.AddAttribute(1873, "checked", rule.IsBlackList);
                            __builder.AddAttribute(1874, "onchange", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, () => rule.IsBlackList = true));
                            __builder.AddAttribute(1875, "b-goh01nakzb");
                            __builder.CloseElement();
                            __builder.AddMarkupContent(1876, "\n                                                        ");
                            __builder.OpenElement(1877, "label");
                            __builder.AddAttribute(1878, "for", $"blacklist-{index}");
                            __builder.AddAttribute(1879, "class", "toggle-label");
                            __builder.AddAttribute(1880, "b-goh01nakzb");
__builder.AddContent(1881, Localizer["BlackList"]);
                            __builder.CloseElement();
                            __builder.CloseElement();
                            __builder.AddMarkupContent(1882, "\n                                                    \n                                                    ");
                            __builder.OpenElement(1883, "label");
                            __builder.AddAttribute(1884, "class", "form-check-label apply-folder-check");
                            __builder.AddAttribute(1885, "b-goh01nakzb");
                            __builder.OpenElement(1886, "input");
                            __builder.AddAttribute(1887, "type", "checkbox");
                            __builder.AddAttribute(1888, "class", "form-check-input");
                            __builder.AddAttribute(1889, "checked", BindConverter.FormatValue(rule.ApplyToFolder));
                            __builder.AddAttribute(1890, "onchange", EventCallback.Factory.CreateBinder<bool>(this, __value => rule.ApplyToFolder = __value, rule.ApplyToFolder));
                            __builder.SetUpdatesAttributeName("checked");
                            __builder.AddAttribute(1891, "b-goh01nakzb");
                            __builder.CloseElement();
                            __builder.AddMarkupContent(1892, "\n                                                        ");
__builder.AddContent(1893, Localizer["ApplyToFolder"]);
                            __builder.CloseElement();
                            __builder.AddMarkupContent(1894, "\n                                                    ");
                            __builder.OpenElement(1895, "label");
                            __builder.AddAttribute(1896, "class", "form-check-label apply-folder-check");
                            __builder.AddAttribute(1897, "title", (string)Localizer["ApplyToFileDescription"]);
                            __builder.AddAttribute(1898, "b-goh01nakzb");
                            __builder.OpenElement(1899, "input");
                            __builder.AddAttribute(1900, "type", "checkbox");
                            __builder.AddAttribute(1901, "class", "form-check-input");
                            __builder.AddAttribute(1902, "checked", BindConverter.FormatValue(rule.ApplyToFile));
                            __builder.AddAttribute(1903, "onchange", EventCallback.Factory.CreateBinder<bool>(this, __value => rule.ApplyToFile = __value, rule.ApplyToFile));
                            __builder.SetUpdatesAttributeName("checked");
                            __builder.AddAttribute(1904, "b-goh01nakzb");
                            __builder.CloseElement();
                            __builder.AddMarkupContent(1905, "\n                                                        ");
__builder.AddContent(1906, Localizer["ApplyToFile"]);
                            __builder.CloseElement();
                            __builder.AddMarkupContent(1907, "\n                                                    \n                                                    ");
                            __builder.OpenElement(1908, "button");
                            __builder.AddAttribute(1909, "type", "button");
                            __builder.AddAttribute(1910, "class", "btn btn-sm btn-danger rule-delete-btn");
                            // RemoveFileFilter removes by index from the edit dialog's rules.
                            __builder.AddAttribute(1911, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => RemoveFileFilter(index)));
                            __builder.AddAttribute(1912, "b-goh01nakzb");
                            __builder.AddMarkupContent(1913, "<i class=\"fas fa-trash\" b-goh01nakzb></i>");
                            __builder.CloseElement();
                            __builder.CloseElement();
                            __builder.CloseElement();
                            __builder.AddMarkupContent(1914, "\n\n                                            ");
                            __builder.OpenElement(1915, "div");
                            __builder.AddAttribute(1916, "class", "rule-content");
                            __builder.AddAttribute(1917, "b-goh01nakzb");
                            // The same four type keys pick the editor for each rule. A type with
                            // no matching case leaves the content empty.
                            switch (GetFileBackupRuleType(rule))
                            {
                                case "extensions":
                                    __builder.OpenElement(1918, "div");
                                    __builder.AddAttribute(1919, "class", "form-group");
                                    __builder.AddAttribute(1920, "b-goh01nakzb");
                                    __builder.OpenElement(1921, "label");
                                    __builder.AddAttribute(1922, "b-goh01nakzb");
__builder.AddContent(1923, Localizer["Extensions"]);
                                    __builder.CloseElement();
                                    __builder.AddMarkupContent(1924, "\n                                                        ");
                                    __builder.OpenComponent<StringListEditor>(1925);
                                    __builder.AddAttribute(1926, "Placeholder", (string)Localizer["EnterFileExtensions"]);
                                    __builder.AddAttribute(1927, "HelpText", (string)Localizer["ExtensionsHelp"]);
                                    __builder.AddAttribute(1928, "StripStartDots", true);
                                    // The extension editor reads rule.Extensions and writes back
                                    // through ValueChanged, with leading dots stripped by the
                                    // editor.
                                    __builder.AddAttribute(1929, "Value", rule.Extensions);
                                    __builder.AddAttribute(1930, "ValueChanged", EventCallback.Factory.Create<string>(this, __value => rule.Extensions = __value));
                                    __builder.CloseComponent();
                                    __builder.CloseElement();
                                    break;
                                case "filenames":
                                    __builder.OpenElement(1931, "div");
                                    __builder.AddAttribute(1932, "class", "form-group");
                                    __builder.AddAttribute(1933, "b-goh01nakzb");
                                    __builder.OpenElement(1934, "label");
                                    __builder.AddAttribute(1935, "b-goh01nakzb");
__builder.AddContent(1936, Localizer["FileNames"]);
                                    __builder.CloseElement();
                                    __builder.AddMarkupContent(1937, "\n                                                        ");
                                    __builder.OpenComponent<StringListEditor>(1938);
                                    __builder.AddAttribute(1939, "Placeholder", (string)Localizer["EnterFileNames"]);
                                    __builder.AddAttribute(1940, "HelpText", (string)Localizer["FileNamesHelp"]);
                                    __builder.AddAttribute(1941, "Value", rule.FileNames);
                                    __builder.AddAttribute(1942, "ValueChanged", EventCallback.Factory.Create<string>(this, __value => rule.FileNames = __value));
                                    __builder.CloseComponent();
                                    __builder.CloseElement();
                                    break;
                                case "regex":
                                    __builder.OpenElement(1943, "div");
                                    __builder.AddAttribute(1944, "class", "form-group");
                                    __builder.AddAttribute(1945, "b-goh01nakzb");
                                    __builder.OpenElement(1946, "label");
                                    __builder.AddAttribute(1947, "b-goh01nakzb");
__builder.AddContent(1948, Localizer["RegularExpression"]);
                                    __builder.CloseElement();
                                    __builder.AddMarkupContent(1949, "\n                                                        ");
                                    __builder.OpenElement(1950, "input");
                                    __builder.AddAttribute(1951, "type", "text");
                                    // The state class follows the same three-way rule as in the
                                    // wizard: none when the pattern is empty, is-valid when it
                                    // passes IsValidRegex, and is-invalid otherwise.
                                    __builder.AddAttribute(1952, "class", "form-control " + (string.IsNullOrEmpty(rule.Regex) ? "" : (IsValidRegex(rule.Regex) ? "is-valid" : "is-invalid")));
                                    __builder.AddAttribute(1953, "placeholder", (string)Localizer["EnterRegexPattern"]);
                                    __builder.AddAttribute(1954, "value", BindConverter.FormatValue(rule.Regex));
                                    __builder.AddAttribute(1955, "onchange", EventCallback.Factory.CreateBinder<string>(this, __value => rule.Regex = __value, rule.Regex));
                                    __builder.SetUpdatesAttributeName("value");
                                    __builder.AddAttribute(1956, "b-goh01nakzb");
                                    __builder.CloseElement();
                                    // A validation line is drawn only for a non-empty pattern.
                                    if (!string.IsNullOrEmpty(rule.Regex))
                                    {
                                        __builder.OpenElement(1957, "div");
                                        __builder.AddAttribute(1958, "class", "validation-message " + (IsValidRegex(rule.Regex) ? "success" : "error"));
                                        __builder.AddAttribute(1959, "b-goh01nakzb");
                                        __builder.OpenElement(1960, "i");
                                        // A single icon element takes fa-check-circle or
                                        // fa-exclamation-circle from IsValidRegex, and the text
                                        // beside it is picked the same way.
                                        __builder.AddAttribute(1961, "class", "fas " + (IsValidRegex(rule.Regex) ? "fa-check-circle" : "fa-exclamation-circle"));
                                        __builder.AddAttribute(1962, "b-goh01nakzb");
                                        __builder.CloseElement();
                                        __builder.AddMarkupContent(1963, "\n                                                                ");
                                        __builder.AddContent(1964, IsValidRegex(rule.Regex) ? (string)Localizer["ValidRegex"] : (string)Localizer["InvalidRegex"]);
                                        __builder.CloseElement();
                                    }
                                    __builder.OpenElement(1965, "p");
                                    __builder.AddAttribute(1966, "class", "form-text");
                                    __builder.AddAttribute(1967, "b-goh01nakzb");
__builder.AddContent(1968, Localizer["RegexHelp"]);
                                    __builder.CloseElement();
                                    __builder.CloseElement();
                                    break;
                                case "minsize":
                                    __builder.OpenElement(1969, "div");
                                    __builder.AddAttribute(1970, "class", "form-group");
                                    __builder.AddAttribute(1971, "b-goh01nakzb");
                                    __builder.OpenElement(1972, "label");
                                    __builder.AddAttribute(1973, "b-goh01nakzb");
__builder.AddContent(1974, Localizer["MinimumFileSize"]);
                                    __builder.CloseElement();
                                    __builder.AddMarkupContent(1975, "\n                                                        ");
                                    __builder.OpenElement(1976, "div");
                                    __builder.AddAttribute(1977, "class", "size-input-group");
                                    __builder.AddAttribute(1978, "b-goh01nakzb");
                                    // The displayed number and unit are split from rule.MinSize on
                                    // every render, so the box and the select always reflect the
                                    // stored size.
                                    var (sizeValue, sizeUnit) = GetSizeValueAndUnit(rule.MinSize);
                                    __builder.OpenElement(1979, "input");
                                    __builder.AddAttribute(1980, "type", "number");
                                    __builder.AddAttribute(1981, "class", "form-control");
                                    __builder.AddAttribute(1982, "value", sizeValue);
                                    // Parsing matches the wizard's: invariant float parsing, with
                                    // 0 for text that does not parse.
                                    __builder.AddAttribute(1983, "onchange", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (e) => UpdateRuleMinSize(rule, double.TryParse(e.Value?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsedSize) ? parsedSize : 0, sizeUnit)));
                                    __builder.AddAttribute(1984, "min", "0");
                                    __builder.AddAttribute(1985, "step", "0.1");
                                    __builder.AddAttribute(1986, "placeholder", "0");
                                    __builder.AddAttribute(1987, "b-goh01nakzb");
                                    __builder.CloseElement();
                                    __builder.AddMarkupContent(1988, "\n                                                            ");
                                    __builder.OpenElement(1989, "select");
                                    __builder.AddAttribute(1990, "class", "form-control");
                                    __builder.AddAttribute(1991, "value", sizeUnit);
                                    // A unit change keeps the number shown in this render and
                                    // parses the option value as ulong.
                                    __builder.AddAttribute(1992, "onchange", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (e) => UpdateRuleMinSize(rule, sizeValue, ulong.Parse(e.Value?.ToString() ?? "1"))));
                                    __builder.AddAttribute(1993, "b-goh01nakzb");
                                    __builder.OpenElement(1994, "option");
                                    __builder.AddAttribute(1995, "value", "1");
                                    __builder.AddAttribute(1996, "b-goh01nakzb");
                                    __builder.AddContent(1997, Localizer["Bytes"]);
                                    __builder.CloseElement();
                                    __builder.AddMarkupContent(1998, "\n                                                                ");
                                    __builder.OpenElement(1999, "option");
                                    __builder.AddAttribute(2000, "value", "1024");
                                    __builder.AddAttribute(2001, "b-goh01nakzb");
                                    __builder.AddContent(2002, "KB");
                                    __builder.CloseElement();
                                    __builder.AddMarkupContent(2003, "\n                                                                ");
                                    __builder.OpenElement(2004, "option");
                                    __builder.AddAttribute(2005, "value", "1048576");
                                    __builder.AddAttribute(2006, "b-goh01nakzb");
                                    __builder.AddContent(2007, "MB");
                                    __builder.CloseElement();
                                    __builder.AddMarkupContent(2008, "\n                                                                ");
                                    __builder.OpenElement(2009, "option");
                                    __builder.AddAttribute(2010, "value", "1073741824");
                                    __builder.AddAttribute(2011, "b-goh01nakzb");
                                    __builder.AddContent(2012, "GB");
                                    __builder.CloseElement();
                                    __builder.CloseElement();
                                    __builder.CloseElement();
                                    // The current-size line is shown only for a positive MinSize.
                                    if (rule.MinSize > 0)
                                    {
                                        __builder.OpenElement(2013, "p");
                                        __builder.AddAttribute(2014, "class", "form-text");
                                        __builder.AddAttribute(2015, "b-goh01nakzb");
__builder.AddContent(2016, Localizer["CurrentSize"]);
                                        __builder.AddContent(2017, ": ");
                                        __builder.AddContent(2018, FormatFileSize(rule.MinSize));
                                        __builder.CloseElement();
                                    }
                                    __builder.CloseElement();
                                    break;
                            }
                            __builder.CloseElement();
                            __builder.CloseElement();
                        }
                    }
                    else
                    {
                        // This is the edit dialog's empty state for filter rules, with the same
                        // wording as the wizard's.
                        __builder.OpenElement(2019, "div");
                        __builder.AddAttribute(2020, "class", "no-rules-message");
                        __builder.AddAttribute(2021, "b-goh01nakzb");
                        __builder.AddMarkupContent(2022, "<i class=\"fas fa-filter\" b-goh01nakzb></i>\n                                        ");
                        __builder.OpenElement(2023, "p");
                        __builder.AddAttribute(2024, "b-goh01nakzb");
__builder.AddContent(2025, Localizer["NoFilterRulesConfigured"]);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(2026, "\n                                        ");
                        __builder.OpenElement(2027, "small");
                        __builder.AddAttribute(2028, "b-goh01nakzb");
__builder.AddContent(2029, Localizer["AddFilterRulesToControlBackup"]);
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(2030, "\n            \n            ");
                __builder.OpenElement(2031, "div");
                __builder.AddAttribute(2032, "class", "modal-footer");
                __builder.AddAttribute(2033, "b-goh01nakzb");
                // Cancel calls CloseModals and does not call SaveBackupSettings.
                __builder.OpenElement(2034, "button");
                __builder.AddAttribute(2035, "class", "btn btn-secondary");
                __builder.AddAttribute(2036, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseModals));
                __builder.AddAttribute(2037, "b-goh01nakzb");
__builder.AddContent(2038, Localizer["Cancel"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(2039, "\n                ");
                __builder.OpenElement(2040, "button");
                __builder.AddAttribute(2041, "class", "btn btn-primary");
                // Apply calls SaveBackupSettings. It is the only button in this dialog that calls
                // the save method, and it has no disabled condition.
                __builder.AddAttribute(2042, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SaveBackupSettings));
                __builder.AddAttribute(2043, "b-goh01nakzb");
                __builder.AddMarkupContent(2044, "<i class=\"fas fa-save\" b-goh01nakzb></i>\n                    ");
__builder.AddContent(2045, Localizer["Apply"]);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // The removal confirmation needs both the flag and a selected backup, so the source
            // path shown below is read from a non-null selection.
            if (showRemoveBackupConfirmModal && selectedBackupForRemoval != null)
            {
                __builder.OpenElement(2046, "div");
                __builder.AddAttribute(2047, "class", "backups-modal-backdrop");
                // The backdrop, the X and Cancel all call CloseRemoveBackupConfirmation, not
                // CloseModals, so this dialog closes independently of the others.
                __builder.AddAttribute(2048, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseRemoveBackupConfirmation));
                __builder.AddAttribute(2049, "b-goh01nakzb");
                __builder.OpenElement(2050, "div");
                __builder.AddAttribute(2051, "class", "modal-content confirm-modal");
                // Stopping click propagation on the content box keeps clicks inside the
                // confirmation from reaching the backdrop and cancelling it.
                __builder.AddEventStopPropagationAttribute(2052, "onclick", true);
                __builder.AddAttribute(2053, "b-goh01nakzb");
                __builder.OpenElement(2054, "div");
                __builder.AddAttribute(2055, "class", "modal-header");
                __builder.AddAttribute(2056, "b-goh01nakzb");
                __builder.OpenElement(2057, "h3");
                __builder.AddAttribute(2058, "b-goh01nakzb");
__builder.AddContent(2059, Localizer["ConfirmRemoveBackup"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(2060, "\n                ");
                __builder.OpenElement(2061, "button");
                __builder.AddAttribute(2062, "class", "btn-close");
                __builder.AddAttribute(2063, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseRemoveBackupConfirmation));
                __builder.AddAttribute(2064, "b-goh01nakzb");
                __builder.AddMarkupContent(2065, "<i class=\"fas fa-times\" b-goh01nakzb></i>");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(2066, "\n            ");
                __builder.OpenElement(2067, "div");
                __builder.AddAttribute(2068, "class", "modal-body");
                __builder.AddAttribute(2069, "b-goh01nakzb");
                __builder.OpenElement(2070, "div");
                __builder.AddAttribute(2071, "class", "confirm-message");
                __builder.AddAttribute(2072, "b-goh01nakzb");
                __builder.AddMarkupContent(2073, "<i class=\"fas fa-exclamation-triangle text-warning\" b-goh01nakzb></i>\n                    ");
                __builder.OpenElement(2074, "p");
                __builder.AddAttribute(2075, "b-goh01nakzb");
__builder.AddContent(2076, Localizer["ConfirmRemoveBackupMessage"]);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(2077, "\n                ");
                __builder.OpenElement(2078, "div");
                __builder.AddAttribute(2079, "class", "backup-info");
                __builder.AddAttribute(2080, "b-goh01nakzb");
                __builder.OpenElement(2081, "label");
                __builder.AddAttribute(2082, "b-goh01nakzb");
__builder.AddContent(2083, Localizer["BackupSource"]);
                __builder.AddContent(2084, ":");
                __builder.CloseElement();
                __builder.AddMarkupContent(2085, "\n                    ");
                __builder.OpenElement(2086, "span");
                __builder.AddAttribute(2087, "class", "backup-path");
                __builder.AddAttribute(2088, "b-goh01nakzb");
                // The source path is shown exactly as stored and renders empty when Backup is
                // null.
                __builder.AddContent(2089, selectedBackupForRemoval.Backup?.SourcePath);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(2090, "\n            ");
                __builder.OpenElement(2091, "div");
                __builder.AddAttribute(2092, "class", "modal-footer");
                __builder.AddAttribute(2093, "b-goh01nakzb");
                __builder.OpenElement(2094, "button");
                __builder.AddAttribute(2095, "class", "btn btn-secondary");
                __builder.AddAttribute(2096, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseRemoveBackupConfirmation));
                __builder.AddAttribute(2097, "b-goh01nakzb");
                __builder.AddMarkupContent(2098, "<i class=\"fas fa-times\" b-goh01nakzb></i>\n                    ");
__builder.AddContent(2099, Localizer["Cancel"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(2100, "\n                ");
                __builder.OpenElement(2101, "button");
                __builder.AddAttribute(2102, "class", "btn btn-danger confirm-remove-btn");
                // Only this button calls ExecuteRemoveBackup. Removing a backup always passes
                // through this confirmation first.
                __builder.AddAttribute(2103, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ExecuteRemoveBackup));
                __builder.AddAttribute(2104, "b-goh01nakzb");
                __builder.AddMarkupContent(2105, "<i class=\"fas fa-trash\" b-goh01nakzb></i>\n                    ");
__builder.AddContent(2106, Localizer["ConfirmRemove"]);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
    }
}
