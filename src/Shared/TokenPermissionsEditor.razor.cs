/*
 * Renders an interactive editor for the boolean flags of a TokenPermissions object, arranged as
 * collapsible groups that hold collapsible sections of checkboxes. A static table of groups,
 * sections and items pairs each flag with a getter and a setter lambda, so one set of loops can
 * read and write every flag. Each render first reads the flags to work out a None, Some or All
 * state for every group and section. That state drives the tri-state controls, their icons and
 * their tooltips. Clicking a checkbox or a tri-state control writes straight into Value through
 * the setters, and the next render shows the change. Expand and collapse state lives in one
 * dictionary keyed by title key, and an inline style block emitted after the markup handles all
 * layout and theming.
 */
using CloudDriveModern.Resources;
using CloudDriveSrv.Protos;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace CloudDriveModern.Shared;

/// <summary>
/// Builds its markup by hand in BuildRenderTree instead of a Razor template, and writes directly
/// into the Value instance rather than raising a change event.
/// </summary>
public class TokenPermissionsEditor : ComponentBase
{
    /// <summary>
    /// Bound permissions instance.
    /// </summary>
    [Parameter]
    public TokenPermissions Value { get; set; } = new TokenPermissions();

    /// <summary>
    /// One checkbox: a localization key for its label and a getter and setter for a single flag, so
    /// loops never name individual properties.
    /// </summary>
    private record PermItem(string LabelKey, Func<TokenPermissions, bool> Getter, Action<TokenPermissions, bool> Setter);
    /// <summary>
    /// A collapsible block of items; TitleKey is both the localization key for its heading and its
    /// key in the collapse dictionary.
    /// </summary>
    private record PermSection(string TitleKey, string Icon, PermItem[] Items);
    /// <summary>
    /// A top-level block of sections; TitleKey also picks the subtitle in GetGroupDescription and
    /// keys the collapse dictionary.
    /// </summary>
    private record PermGroup(string TitleKey, string Icon, PermSection[] Sections);

    /// <summary>
    /// Three-way summary of how many flags in a group or section are set, shared by both levels so
    /// the same helpers map it to CSS class, icon and tooltip.
    /// </summary>
    private enum GroupState { None, Some, All }

    /// <summary>
    /// Each OpenElement must be matched by a CloseElement in the same order, and the sequence
    /// numbers are fixed literals that repeat on every loop pass, which is the pattern Blazor's
    /// diffing expects for loops.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "permissions-editor-modern");

        // PermissionGroups is an expression-bodied property, so each render builds fresh arrays
        // and lambdas; the event handlers below capture the objects from this render.
        foreach (var group in PermissionGroups)
        {
            // Computed once before the header is written, so the track class, thumb class, icon
            // and tooltip all come from the same snapshot of the flags.
            var groupState = GetGroupState(group);

            builder.OpenElement(2, "div");
            // Collapsing only adds a CSS class; the group's sections are still rendered, and the
            // style block hides them with display none.
            builder.AddAttribute(3, "class", "permission-group " + (IsCollapsed(group.TitleKey) ? "collapsed" : "expanded"));

            // Group header
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "group-header");
            // Clicking anywhere on the header flips this group's entry in the collapse dictionary,
            // and because the callback is bound to this component it re-renders afterwards.
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleCollapsed(group.TitleKey)));

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "group-header-content");

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "group-icon-wrapper");
            builder.OpenElement(11, "i");
            builder.AddAttribute(12, "class", "fas " + group.Icon + " group-icon");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "group-info");
            builder.OpenElement(15, "h3");
            builder.AddAttribute(16, "class", "group-title");
            builder.AddContent(17, Localize(group.TitleKey));
            builder.CloseElement();
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "group-subtitle");
            builder.AddContent(20, GetGroupDescription(group));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "group-controls");

            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "tri-state-toggle " + GetTriClass(groupState));
            // Stops the click from bubbling to the header, otherwise selecting or clearing the
            // group would also expand or collapse it.
            builder.AddEventStopPropagationAttribute(25, "onclick", true);
            // All clears every flag in the group; None or Some sets every flag, so one click on a
            // partly filled group fills it.
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleGroupState(group)));
            // The tooltip names the action the next click will take, matching the branches in
            // ToggleGroupState.
            builder.AddAttribute(27, "title", GetTriCheckTitle(groupState));
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "toggle-track");
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "toggle-thumb " + GetTriClass(groupState));
            // In the None state the thumb stays empty, since GetTriIcon has no icon for None.
            if (groupState != GroupState.None)
            {
                builder.OpenElement(32, "i");
                builder.AddAttribute(33, "class", GetTriIcon(groupState) + " toggle-icon");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(34, "i");
            // The chevron carries the same collapsed or expanded class as its group, and the style
            // block rotates it 180 degrees when expanded.
            builder.AddAttribute(35, "class", "fas fa-chevron-down expand-icon " + (IsCollapsed(group.TitleKey) ? "collapsed" : "expanded"));
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            // Group content
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "group-content");
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "sections-container");

            foreach (var section in group.Sections)
            {
                // Section state is worked out per section, independent of the group state computed
                // above.
                var sectionState = GetSectionState(section);

                builder.OpenElement(40, "div");
                // Sections share the collapse dictionary with groups, so section and group title
                // keys must all be distinct or toggling one would also toggle the other.
                builder.AddAttribute(41, "class", "permission-section " + (IsCollapsed(section.TitleKey) ? "collapsed" : "expanded"));

                // Section header
                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", "section-header");
                builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleCollapsed(section.TitleKey)));

                builder.OpenElement(45, "div");
                builder.AddAttribute(46, "class", "section-header-content");
                builder.OpenElement(47, "i");
                builder.AddAttribute(48, "class", "fas " + section.Icon + " section-icon");
                builder.CloseElement();
                builder.OpenElement(49, "h4");
                builder.AddAttribute(50, "class", "section-title");
                builder.AddContent(51, Localize(section.TitleKey));
                builder.CloseElement();
                builder.OpenElement(52, "span");
                builder.AddAttribute(53, "class", "section-badge");
                // The badge reads checked over total; with 2 of the 6 file-read flags set it shows
                // 2/6.
                builder.AddContent(54, section.Items.Count(i => i.Getter(Value)));
                builder.AddContent(55, "/");
                builder.AddContent(56, section.Items.Length);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(57, "div");
                builder.AddAttribute(58, "class", "section-controls");
                builder.OpenElement(59, "div");
                builder.AddAttribute(60, "class", "tri-state-mini " + GetTriClass(sectionState));
                // As with the group toggle, this keeps the section header from collapsing when the
                // mini toggle is clicked.
                builder.AddEventStopPropagationAttribute(61, "onclick", true);
                // Same none-or-all rule as the group toggle, applied only to this section's items.
                builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleSectionState(section)));
                builder.AddAttribute(63, "title", GetTriCheckTitle(sectionState));
                if (sectionState != GroupState.None)
                {
                    builder.OpenElement(64, "i");
                    builder.AddAttribute(65, "class", GetTriIcon(sectionState) + " mini-icon");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.OpenElement(66, "i");
                builder.AddAttribute(67, "class", "fas fa-chevron-down section-expand-icon " + (IsCollapsed(section.TitleKey) ? "collapsed" : "expanded"));
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();

                // Section content
                builder.OpenElement(68, "div");
                builder.AddAttribute(69, "class", "section-content");
                builder.OpenElement(70, "div");
                builder.AddAttribute(71, "class", "permissions-grid");

                foreach (var item in section.Items)
                {
                    builder.OpenElement(72, "label");
                    builder.AddAttribute(73, "class", "permission-item");

                    builder.OpenElement(74, "div");
                    builder.AddAttribute(75, "class", "permission-checkbox");
                    builder.OpenElement(76, "input");
                    builder.AddAttribute(77, "type", "checkbox");
                    // The checkbox state is read from Value on every render, so a group or section
                    // toggle shows up here on the next render.
                    builder.AddAttribute(78, "checked", item.Getter(Value));
                    // The change event carries the checkbox's new boolean, which the item's setter
                    // writes straight into Value.
                    builder.AddAttribute(79, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => item.Setter(Value, (bool)e.Value!)));
                    builder.AddAttribute(80, "class", "checkbox-input");
                    builder.CloseElement();
                    // This markup must come right after the input, because the style block uses
                    // the adjacent-sibling selector on the checked input to draw the tick on this
                    // div.
                    builder.AddMarkupContent(81, "<div class=\"checkbox-custom\"><i class=\"fas fa-check checkbox-check\"></i></div>");
                    builder.CloseElement();

                    builder.OpenElement(82, "div");
                    builder.AddAttribute(83, "class", "permission-label");
                    builder.OpenElement(84, "span");
                    builder.AddAttribute(85, "class", "permission-name");
                    // Item label keys are the TokenPermissions property names from nameof, so the
                    // resource file needs one entry per property name.
                    builder.AddContent(86, Localize(item.LabelKey));
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        // The style block is written after the root div closes, once per render, with its own
        // sequence number after all the loop numbers.
        builder.AddMarkupContent(87, EditorStyles);
    }

    /// <summary>
    /// Permission groups with categorization and icons (no hard-coded base text).
    /// </summary>
    PermGroup[] PermissionGroups => new[]
    {            
        new PermGroup("PermGroup_FileOperations", "fa-folder", new[]
        {
            new PermSection("PermSection_FileRead", "fa-eye", new[]
            {
                new PermItem(nameof(TokenPermissions.AllowList), p => p.AllowList, (p,v) => p.AllowList = v),
                new PermItem(nameof(TokenPermissions.AllowSearch), p => p.AllowSearch, (p,v) => p.AllowSearch = v),
                new PermItem(nameof(TokenPermissions.AllowListLocal), p => p.AllowListLocal, (p,v) => p.AllowListLocal = v),
                new PermItem(nameof(TokenPermissions.AllowRead), p => p.AllowRead, (p,v) => p.AllowRead = v),
                new PermItem(nameof(TokenPermissions.AllowViewProperties), p => p.AllowViewProperties, (p,v) => p.AllowViewProperties = v),
                new PermItem(nameof(TokenPermissions.AllowGetSpaceInfo), p => p.AllowGetSpaceInfo, (p,v) => p.AllowGetSpaceInfo = v),
            }),
            new PermSection("PermSection_FileCreateWrite", "fa-plus", new[]
            {
                new PermItem(nameof(TokenPermissions.AllowCreateFolder), p => p.AllowCreateFolder, (p,v) => p.AllowCreateFolder = v),
                new PermItem(nameof(TokenPermissions.AllowCreateFile), p => p.AllowCreateFile, (p,v) => p.AllowCreateFile = v),
                new PermItem(nameof(TokenPermissions.AllowWrite), p => p.AllowWrite, (p,v) => p.AllowWrite = v),
                new PermItem(nameof(TokenPermissions.AllowCreateEncrypt), p => p.AllowCreateEncrypt, (p,v) => p.AllowCreateEncrypt = v),
                new PermItem(nameof(TokenPermissions.AllowUnlockEncrypted), p => p.AllowUnlockEncrypted, (p,v) => p.AllowUnlockEncrypted = v),
                new PermItem(nameof(TokenPermissions.AllowLockEncrypted), p => p.AllowLockEncrypted, (p,v) => p.AllowLockEncrypted = v),
            }),
            new PermSection("PermSection_FileModify", "fa-edit", new[]
            {
                new PermItem(nameof(TokenPermissions.AllowRename), p => p.AllowRename, (p,v) => p.AllowRename = v),
                new PermItem(nameof(TokenPermissions.AllowMove), p => p.AllowMove, (p,v) => p.AllowMove = v),
                new PermItem(nameof(TokenPermissions.AllowCopy), p => p.AllowCopy, (p,v) => p.AllowCopy = v),
                new PermItem(nameof(TokenPermissions.AllowDelete), p => p.AllowDelete, (p,v) => p.AllowDelete = v),
                new PermItem(nameof(TokenPermissions.AllowDeletePermanently), p => p.AllowDeletePermanently, (p,v) => p.AllowDeletePermanently = v),
            })
        }),
        
        new PermGroup("PermGroup_SystemOperations", "fa-cogs", new[]
        {
            new PermSection("PermSection_SystemRead", "fa-eye", new[]
            {
                new PermItem(nameof(TokenPermissions.AllowViewRuntimeInfo), p => p.AllowViewRuntimeInfo, (p,v) => p.AllowViewRuntimeInfo = v),
                new PermItem(nameof(TokenPermissions.AllowPushMessage), p => p.AllowPushMessage, (p,v) => p.AllowPushMessage = v),
                new PermItem(nameof(TokenPermissions.AllowGetMemberships), p => p.AllowGetMemberships, (p,v) => p.AllowGetMemberships = v),
                new PermItem(nameof(TokenPermissions.AllowGetMounts), p => p.AllowGetMounts, (p,v) => p.AllowGetMounts = v),
                new PermItem(nameof(TokenPermissions.AllowGetTransferTasks), p => p.AllowGetTransferTasks, (p,v) => p.AllowGetTransferTasks = v),
                new PermItem(nameof(TokenPermissions.AllowGetCloudApis), p => p.AllowGetCloudApis, (p,v) => p.AllowGetCloudApis = v),
                new PermItem(nameof(TokenPermissions.AllowGetSystemSettings), p => p.AllowGetSystemSettings, (p,v) => p.AllowGetSystemSettings = v),
                new PermItem(nameof(TokenPermissions.AllowGetBackups), p => p.AllowGetBackups, (p,v) => p.AllowGetBackups = v),
                new PermItem(nameof(TokenPermissions.AllowGetDavConfig), p => p.AllowGetDavConfig, (p,v) => p.AllowGetDavConfig = v),
            }),
            new PermSection("PermSection_CloudOperations", "fa-cloud", new[]
            {
                new PermItem(nameof(TokenPermissions.AllowAddOfflineDownload), p => p.AllowAddOfflineDownload, (p,v) => p.AllowAddOfflineDownload = v),
                new PermItem(nameof(TokenPermissions.AllowListOfflineDownloads), p => p.AllowListOfflineDownloads, (p,v) => p.AllowListOfflineDownloads = v),
                new PermItem(nameof(TokenPermissions.AllowModifyOfflineDownloads), p => p.AllowModifyOfflineDownloads, (p,v) => p.AllowModifyOfflineDownloads = v),
                new PermItem(nameof(TokenPermissions.AllowSharedLinks), p => p.AllowSharedLinks, (p,v) => p.AllowSharedLinks = v),
            }),
            new PermSection("PermSection_SystemWrite", "fa-edit", new[]
            {
                new PermItem(nameof(TokenPermissions.AllowModifyMemberships), p => p.AllowModifyMemberships, (p,v) => p.AllowModifyMemberships = v),
                new PermItem(nameof(TokenPermissions.AllowModifyMounts), p => p.AllowModifyMounts, (p,v) => p.AllowModifyMounts = v),
                new PermItem(nameof(TokenPermissions.AllowModifyTransferTasks), p => p.AllowModifyTransferTasks, (p,v) => p.AllowModifyTransferTasks = v),
                new PermItem(nameof(TokenPermissions.AllowModifyCloudApis), p => p.AllowModifyCloudApis, (p,v) => p.AllowModifyCloudApis = v),
                new PermItem(nameof(TokenPermissions.AllowModifySystemSettings), p => p.AllowModifySystemSettings, (p,v) => p.AllowModifySystemSettings = v),
                new PermItem(nameof(TokenPermissions.AllowModifyBackups), p => p.AllowModifyBackups, (p,v) => p.AllowModifyBackups = v),
                new PermItem(nameof(TokenPermissions.AllowModifyDavConfig), p => p.AllowModifyDavConfig, (p,v) => p.AllowModifyDavConfig = v),
                new PermItem(nameof(TokenPermissions.AllowTokenManagement), p => p.AllowTokenManagement, (p,v) => p.AllowTokenManagement = v),
                new PermItem(nameof(TokenPermissions.AllowServiceControl), p => p.AllowServiceControl, (p,v) => p.AllowServiceControl = v),
            })
        }),
        
        new PermGroup("PermGroup_AccountOperations", "fa-user", new[]
        {
            new PermSection("PermSection_AccountRead", "fa-eye", new[]
            {
                new PermItem(nameof(TokenPermissions.AllowGetAccountInfo), p => p.AllowGetAccountInfo, (p,v) => p.AllowGetAccountInfo = v),
            }),
            new PermSection("PermSection_AccountWrite", "fa-edit", new[]
            {
                new PermItem(nameof(TokenPermissions.AllowModifyAccount), p => p.AllowModifyAccount, (p,v) => p.AllowModifyAccount = v),
            })
        })
    };

    /// <summary>
    /// Writes the same value into every flag in every section of the group by way of each item's
    /// setter.
    /// </summary>
    void SetGroup(PermGroup group, bool value)
    {
        foreach (var s in group.Sections)
        {
            foreach (var item in s.Items)
            {
                item.Setter(Value, value);
            }
        }
    }

    /// <summary>
    /// Writes one value into every flag in the section; flags in other sections are left unchanged.
    /// </summary>
    void SetSection(PermSection section, bool value)
    {
        foreach (var item in section.Items)
        {
            item.Setter(Value, value);
        }
    }

    /// <summary>
    /// Holds expand and collapse state for groups and sections together, keyed by TitleKey; a key
    /// only appears once it has been toggled.
    /// </summary>
    readonly Dictionary<string, bool> _collapsed = new();
    /// <summary>
    /// A key that is missing counts as expanded, so everything starts open until the user collapses
    /// it.
    /// </summary>
    bool IsCollapsed(string key) => _collapsed.TryGetValue(key, out var c) && c;
    /// <summary>
    /// The first toggle of a key stores true (collapsed), and each later toggle flips the stored
    /// value.
    /// </summary>
    void ToggleCollapsed(string key) => _collapsed[key] = !IsCollapsed(key);

    /// <summary>
    /// Flattens all the group's sections into one list and classifies by how many flags are set.
    /// </summary>
    GroupState GetGroupState(PermGroup group)
    {
        var allItems = group.Sections.SelectMany(s => s.Items).ToArray();
        var total = allItems.Length;
        var count = allItems.Count(i => i.Getter(Value));
        // Zero is tested first, so a group with no items at all would come out as None rather than
        // All.
        if (count == 0) return GroupState.None;
        // With all three file sections filled, count and total are both 17 and the result is All;
        // 16 of 17 gives Some.
        if (count == total) return GroupState.All;
        return GroupState.Some;
    }

    /// <summary>
    /// Same rule as GetGroupState, limited to one section's items.
    /// </summary>
    GroupState GetSectionState(PermSection section)
    {
        var total = section.Items.Length;
        var count = section.Items.Count(i => i.Getter(Value));
        // An empty section would report None because the zero test comes before the equality test.
        if (count == 0) return GroupState.None;
        if (count == total) return GroupState.All;
        return GroupState.Some;
    }

    /// <summary>
    /// Reads the current state first, because the value it writes depends on it.
    /// </summary>
    void ToggleGroupState(PermGroup group)
    {
        var state = GetGroupState(group);
        // Toggle between none and all (ignore mixed to avoid accidental partial states)
        if (state == GroupState.All) SetGroup(group, false); else SetGroup(group, true);
    }

    /// <summary>
    /// A mixed section is filled rather than cleared, matching the group toggle.
    /// </summary>
    void ToggleSectionState(PermSection section)
    {
        var state = GetSectionState(section);
        if (state == GroupState.All) SetSection(section, false); else SetSection(section, true);
    }

    string GetAriaChecked(GroupState state) => state switch
    {
        GroupState.None => "false",
        GroupState.All => "true",
        _ => "mixed"
    };

    /// <summary>
    /// Some gets the same SelectAll text as None, because a click on a mixed group or section sets
    /// every flag.
    /// </summary>
    string GetTriCheckTitle(GroupState state) => state switch
    {
        GroupState.None => Localizer["SelectAll"],
        GroupState.All => Localizer["DeselectAll"],
        _ => Localizer["SelectAll"]
    };

    /// <summary>
    /// None maps to an empty string, but the render loop never adds an icon in that state.
    /// </summary>
    string GetTriIcon(GroupState state) => state switch
    {
        GroupState.Some => "fas fa-minus",
        GroupState.All => "fas fa-check",
        _ => string.Empty
    };

    /// <summary>
    /// These class names match the all and some selectors in the style block that colour the track
    /// and move the thumb.
    /// </summary>
    string GetTriClass(GroupState state) => state switch
    {
        GroupState.Some => "some",
        GroupState.All => "all",
        _ => "none"
    };

    /// <summary>
    /// Subtitles are fixed English strings chosen by the group's title key, and a key that is not
    /// listed gets an empty subtitle.
    /// </summary>
    string GetGroupDescription(PermGroup group) => group.TitleKey switch
    {
        "PermGroup_FileOperations" => "File and folder management permissions",
        "PermGroup_SystemOperations" => "System administration and configuration",
        "PermGroup_AccountOperations" => "Account and user management settings",
        _ => ""
    };

    /// <summary>
    /// Supplied by dependency injection after construction, so it is only usable from rendering and
    /// event handlers onward, not from a constructor.
    /// </summary>
    [Inject] private IStringLocalizer<SharedResources> Localizer { get; set; } = default!;
    /// <summary>
    /// Converts the localized result to a plain string for AddContent and for the tooltips.
    /// </summary>
    private string Localize(string key) => Localizer[key];

    /// <summary>
    /// The CSS here relies on the collapsed, expanded, all, some and none classes the render code
    /// writes. A data-theme attribute set to dark on an ancestor switches the colour scheme, and
    /// the media queries tighten spacing and drop the grid to one column on narrow screens.
    /// </summary>
    private const string EditorStyles = @"<style>
    /* Modern Permissions Editor Styles */
    .permissions-editor-modern {
        display: flex;
        flex-direction: column;
        gap: 1rem;
        padding: 0;
        font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', system-ui, sans-serif;
    }

    /* Permission Groups */
    .permission-group {
        background: #ffffff;
        border: 1px solid #e5e7eb;
        border-radius: 8px;
        overflow: hidden;
        transition: all 0.2s ease;
        box-shadow: 0 1px 2px rgba(0, 0, 0, 0.05);
        margin-bottom: 1rem;
    }

    .permission-group:hover {
        border-color: #d1d5db;
        box-shadow: 0 2px 8px rgba(0, 0, 0, 0.1);
    }

    .permission-group .group-content {
        display: block;
    }
    
    .permission-group.collapsed .group-content {
        display: none;
    }

    .permission-group.expanded .group-content {
        display: block;
    }

    /* Group Header */
    .group-header {
        display: flex;
        justify-content: space-between;
        align-items: center;
        padding: 1rem 1.25rem;
        cursor: pointer;
        background: #f9fafb;
        border-bottom: 1px solid #f3f4f6;
        transition: all 0.2s ease;
    }

    .group-header:hover {
        background: #f3f4f6;
    }

    .group-header-content {
        display: flex;
        align-items: center;
        gap: 1rem;
    }

    .group-icon-wrapper {
        display: flex;
        align-items: center;
        justify-content: center;
        width: 2.5rem;
        height: 2.5rem;
        border-radius: 8px;
        background: #eff6ff;
        border: 1px solid #dbeafe;
    }

    .group-icon {
        color: #1d4ed8;
        font-size: 1.125rem;
    }

    .group-info {
        flex: 1;
    }

    .group-title {
        margin: 0;
        font-size: 1.125rem;
        font-weight: 600;
        color: #111827;
        line-height: 1.3;
    }

    .group-subtitle {
        color: #6b7280;
        font-size: 0.8125rem;
        margin-top: 0.125rem;
        display: block;
    }

    .group-controls {
        display: flex;
        align-items: center;
        gap: 1rem;
    }

    /* Tri-State Toggle */
    .tri-state-toggle {
        position: relative;
        width: 3rem;
        height: 1.5rem;
        cursor: pointer;
    }

    .toggle-track {
        width: 100%;
        height: 100%;
        background: #f3f4f6;
        border-radius: 0.75rem;
        position: relative;
        transition: all 0.2s ease;
        border: 1px solid #e5e7eb;
    }

    .tri-state-toggle.all .toggle-track {
        background: #10b981;
        border-color: #10b981;
    }

    .tri-state-toggle.some .toggle-track {
        background: #f59e0b;
        border-color: #f59e0b;
    }

    .toggle-thumb {
        position: absolute;
        top: 1px;
        left: 1px;
        width: 1.25rem;
        height: 1.25rem;
        background: white;
        border-radius: 50%;
        transition: all 0.2s ease;
        display: flex;
        align-items: center;
        justify-content: center;
        box-shadow: 0 1px 3px rgba(0, 0, 0, 0.1);
        border: 1px solid #e5e7eb;
    }

    .tri-state-toggle.all .toggle-thumb,
    .tri-state-toggle.some .toggle-thumb {
        transform: translateX(1.375rem);
        border-color: transparent;
    }

    .toggle-icon {
        font-size: 0.75rem;
        color: #374151;
    }

    .expand-icon {
        color: #9ca3af;
        transition: transform 0.2s ease;
        font-size: 0.875rem;
    }

    .expand-icon.expanded {
        transform: rotate(180deg);
    }

    /* Group Content */
    .group-content {
        transition: opacity 0.2s ease;
        /* Allow full height; no clipping */
        overflow: visible;
    }

    .sections-container {
        padding: 0.75rem 1rem 1rem;
        display: flex;
        flex-direction: column;
        gap: 0.75rem;
    }

    /* Permission Sections */
    .permission-section {
        background: #fefefe;
        border-radius: 6px;
        border: 1px solid #f3f4f6;
        /* Remove overflow hidden so children aren't clipped at bottom on small screens */
        overflow: visible;
        transition: border-color 0.2s ease, box-shadow 0.2s ease;
    }

    .permission-section:hover {
        border-color: #e5e7eb;
        box-shadow: 0 1px 3px rgba(0, 0, 0, 0.05);
    }

    /* Collapse / expand without fixed max-height to avoid truncation */
    .permission-section .section-content {
        display: block;
    }
    .permission-section.collapsed .section-content {
        display: none;
    }
    .permission-section.expanded .section-content {
        display: block;
    }

    .section-header {
        display: flex;
        justify-content: space-between;
        align-items: center;
        padding: 0.75rem 1rem;
        cursor: pointer;
        background: #f9fafb;
        border-bottom: 1px solid #f3f4f6;
        transition: all 0.2s ease;
    }

    .section-header:hover {
        background: #f3f4f6;
    }

    .section-header-content {
        display: flex;
        align-items: center;
        gap: 0.75rem;
        flex: 1;
    }

    .section-icon {
        color: #3b82f6;
        font-size: 0.875rem;
    }

    .section-title {
        margin: 0;
        font-size: 0.875rem;
        font-weight: 500;
        color: #374151;
    }

    .section-badge {
        background: #f3f4f6;
        color: #6b7280;
        padding: 0.125rem 0.375rem;
        border-radius: 8px;
        font-size: 0.6875rem;
        font-weight: 500;
        margin-left: auto;
        border: 1px solid #e5e7eb;
    }

    .section-controls {
        display: flex;
        align-items: center;
        gap: 0.75rem;
    }

    .tri-state-mini {
        width: 1.5rem;
        height: 1.5rem;
        border-radius: 4px;
        background: #f1f5f9;
        display: flex;
        align-items: center;
        justify-content: center;
        cursor: pointer;
        transition: all 0.2s ease;
        border: 1px solid #e2e8f0;
    }

    .tri-state-mini.all {
        background: #10b981;
        color: white;
        border-color: #10b981;
    }

    .tri-state-mini.some {
        background: #f59e0b;
        color: white;
        border-color: #f59e0b;
    }

    .mini-icon {
        font-size: 0.75rem;
    }

    .section-expand-icon {
        color: #9ca3af;
        font-size: 0.875rem;
        transition: transform 0.3s ease;
    }

    .section-expand-icon.expanded {
        transform: rotate(180deg);
    }

    /* Section Content */
    .section-content {
        transition: opacity 0.2s ease;
        /* Allow full height content; no clipping */
        overflow: visible;
    }

    .permissions-grid {
        display: grid;
        grid-template-columns: repeat(auto-fit, minmax(200px, 1fr));
        gap: 0.25rem;
        padding: 0.75rem;
    }

    /* Permission Items */
    .permission-item {
        display: flex;
        align-items: center;
        gap: 0.625rem;
        padding: 0.5rem;
        border-radius: 4px;
        cursor: pointer;
        transition: all 0.2s ease;
        background: transparent;
    }

    .permission-item:hover {
        background: #f9fafb;
    }

    .permission-checkbox {
        position: relative;
        flex-shrink: 0;
    }

    .checkbox-input {
        opacity: 0;
        position: absolute;
        pointer-events: none;
    }

    .checkbox-custom {
        width: 1.125rem;
        height: 1.125rem;
        border: 1px solid #d1d5db;
        border-radius: 3px;
        display: flex;
        align-items: center;
        justify-content: center;
        transition: all 0.2s ease;
        background: white;
    }

    .permission-item:hover .checkbox-custom {
        border-color: #9ca3af;
    }

    .checkbox-input:checked + .checkbox-custom {
        background: #3b82f6;
        border-color: #3b82f6;
    }

    .checkbox-check {
        color: white;
        font-size: 0.75rem;
        opacity: 0;
        transition: opacity 0.2s ease;
    }

    .checkbox-input:checked + .checkbox-custom .checkbox-check {
        opacity: 1;
    }

    .permission-label {
        flex: 1;
    }

    .permission-name {
        color: #374151;
        font-size: 0.8125rem;
        font-weight: 400;
        line-height: 1.4;
    }

    /* Dark theme support */
    [data-theme=""dark""] .permissions-editor-modern {
        color: #f8fafc;
    }

    [data-theme=""dark""] .permission-group {
        background: #2d3748;
        border-color: #4a5568;
        box-shadow: 0 4px 6px rgba(0, 0, 0, 0.3);
    }

    [data-theme=""dark""] .group-header {
        background: #1a202c;
        border-bottom-color: #4a5568;
    }

    [data-theme=""dark""] .group-header:hover {
        background: #2d3748;
    }

    [data-theme=""dark""] .group-title {
        color: #f7fafc;
    }

    [data-theme=""dark""] .group-subtitle {
        color: #a0aec0;
    }

    [data-theme=""dark""] .group-icon-wrapper {
        background: #2b6cb0;
        border-color: #3182ce;
    }

    [data-theme=""dark""] .group-icon {
        color: #90cdf4;
    }

    [data-theme=""dark""] .permission-section {
        background: #1a202c;
        border-color: #4a5568;
    }

    [data-theme=""dark""] .section-header {
        background: #2d3748;
        border-bottom-color: #4a5568;
    }

    [data-theme=""dark""] .section-header:hover {
        background: #4a5568;
    }

    [data-theme=""dark""] .section-title {
        color: #f7fafc;
    }

    [data-theme=""dark""] .section-icon {
        color: #63b3ed;
    }

    [data-theme=""dark""] .section-badge {
        background: #4a5568;
        color: #a0aec0;
        border-color: #718096;
    }

    [data-theme=""dark""] .tri-state-mini {
        background: #4a5568;
        border-color: #718096;
        color: #e2e8f0;
    }

    [data-theme=""dark""] .permission-item:hover {
        background: #2d3748;
    }

    [data-theme=""dark""] .permission-name {
        color: #e2e8f0;
    }

    [data-theme=""dark""] .checkbox-custom {
        background: #2d3748;
        border-color: #718096;
    }

    [data-theme=""dark""] .expand-icon {
        color: #a0aec0;
    }

    [data-theme=""dark""] .section-expand-icon {
        color: #a0aec0;
    }

    [data-theme=""dark""] .toggle-track {
        background: #4a5568;
        border-color: #718096;
    }

    /* Mobile Responsive - Small devices */
    @media (max-width: 500px) {
        .permissions-grid {
            grid-template-columns: 1fr;
            gap: 0.5rem;
            padding: 0.75rem 0.5rem;
        }

        .permission-section.expanded .section-content {
            max-height: 1500px;
        }
    }

    /* Mobile Responsive */
    @media (max-width: 768px) {
        .permissions-editor-modern {
            gap: 0.75rem;
        }

        .group-header {
            padding: 1rem;
        }

        .group-header-content {
            gap: 0.75rem;
        }

        .group-icon-wrapper {
            width: 2.25rem;
            height: 2.25rem;
        }

        .group-icon {
            font-size: 1rem;
        }

        .group-title {
            font-size: 1rem;
        }

        .group-subtitle {
            font-size: 0.8125rem;
        }

        .sections-container {
            padding: 0.75rem;
            gap: 0.75rem;
        }

        .section-header {
            padding: 0.875rem 1rem;
        }

        .permissions-grid {
            grid-template-columns: 1fr;
            gap: 0.375rem;
            padding: 1rem;
        }

        .permission-section.expanded .section-content {
            max-height: 1500px;
        }

        .permission-item {
            padding: 0.625rem;
        }

        .tri-state-toggle {
            width: 2.5rem;
            height: 1.25rem;
        }

        .toggle-thumb {
            width: 1rem;
            height: 1rem;
        }

        .tri-state-toggle.all .toggle-thumb,
        .tri-state-toggle.some .toggle-thumb {
            transform: translateX(1.125rem);
        }
    }

    @media (max-width: 480px) {
        .group-header-content {
            gap: 0.5rem;
        }

        .group-icon-wrapper {
            width: 2rem;
            height: 2rem;
        }

        .group-icon {
            font-size: 0.875rem;
        }

        .group-title {
            font-size: 0.9375rem;
        }

        .group-subtitle {
            font-size: 0.75rem;
        }

        .permissions-grid {
            padding: 0.75rem;
        }

        .permission-item {
            padding: 0.5rem;
        }
    }
</style>";
}
