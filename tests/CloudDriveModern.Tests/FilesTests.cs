/*
 * Drives the running app in a browser against real folders under the fixture's DataRoot, then
 * checks both the page and the disk; a second group calls the Files view's own non-public members
 * by reflection to check its rules without a browser. NewCloud gives each test its own top-level
 * folder, so tests sharing the "app" collection never list each other's items, and Disk maps an
 * app path onto that folder on disk. The browser helpers wait for a visible state before acting,
 * and WaitForAsync polls the disk, because the server applies changes and pushes list updates
 * asynchronously.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using CloudDriveModern.Models;
using CloudDriveModern.Pages;
using CloudDriveModern.Services;
using Microsoft.Playwright;
using static Microsoft.Playwright.Assertions;

namespace CloudDriveModern.Tests;

/// <summary>The Files view jobs (browse, create, rename, delete, move, copy, search, live changes) and their rules.</summary>
[Collection("app")]
public class FilesTests(AppFixture app)
{
    /// <summary>A new cloud storage (top-level folder of DataRoot) with the given files, each holding its own name.</summary>
    private string NewCloud(params string[] files)
    {
        // A "c" plus the first 8 of the GUID's 32 hex digits gives a name that is unique in
        // practice, so parallel or repeated runs don't collide.
        var cloud = "c" + Guid.NewGuid().ToString("N")[..8];
        Directory.CreateDirectory(Path.Combine(app.DataRoot, cloud));
        foreach (var file in files)
        {
            // A trailing slash marks a folder: for "folder/", GetDirectoryName of ".../folder/" is
            // ".../folder", so the folder itself is created and no file is written.
            var disk = Disk("/" + cloud + "/" + file);
            Directory.CreateDirectory(Path.GetDirectoryName(disk)!);
            // Each file holds its own relative name, e.g. "dir/inner.txt" holds "dir/inner.txt",
            // so later reads can tell which file ended up where.
            if (!file.EndsWith('/')) File.WriteAllText(disk, file);
        }
        // Returns the app path, e.g. "/c1a2b3c4d", not the disk path.
        return "/" + cloud;
    }

    /// <summary>
    /// The leading slash is trimmed because Path.Combine drops DataRoot when its second argument is
    /// rooted.
    /// </summary>
    private string Disk(string path) => Path.Combine(app.DataRoot, path.TrimStart('/'));

    private async Task<IPage> OpenFolderAsync(string path)
    {
        var page = await app.SignInAsync();
        // The path is escaped so its slashes and spaces survive as one query value.
        await AppFixture.GotoWithPushStreamAsync(page, "/?page=files&path=" + Uri.EscapeDataString(path));
        // Waiting for the view's root means callers act only after it has rendered.
        await page.Locator("#files-page").WaitForAsync();
        return page;
    }

    /// <summary>
    /// Opens the rename dialog and waits until it has focused the name and selected it, which it does a
    /// moment after it opens; text typed before that would be partly replaced.
    /// </summary>
    private static async Task OpenRenameAsync(IPage page)
    {
        await page.ClickAsync("#files-btn-rename");
        // selectionStart 0 with a non-zero selectionEnd means some text from the start of the name
        // is selected, which happens only once the dialog has finished preparing the input.
        await page.WaitForFunctionAsync("() => { const input = document.getElementById('newFileName');"
            + " return input === document.activeElement && input.selectionStart === 0 && input.selectionEnd > 0; }");
    }

    /// <summary>
    /// Items are found by their full app path in data-path; the path goes inside single quotes
    /// unescaped, so it must not contain one.
    /// </summary>
    private static ILocator Item(IPage page, string path) => page.Locator($".file-item[data-path='{path}']");

    private static async Task WaitForAsync(Func<bool> condition)
    {
        // Polls at most 100 times, 100 ms apart (about 10 seconds), then checks once more so a
        // condition that never came true fails the test.
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }

    /// <summary>Selects the items with their check boxes and sends them to a folder with the folder selector.</summary>
    internal static async Task MoveOrCopyAsync(IPage page, string action, string folderName, params string[] paths)
    {
        foreach (var path in paths) await Item(page, path).Locator(".file-select").CheckAsync();
        await page.ClickAsync(action == "Move" ? "#files-btn-move" : "#files-btn-copy");
        // Clicking a folder enters it; the breadcrumb check below confirms the dialog is inside it
        // before the action is confirmed.
        await page.Locator(".folder-selector-modal .folder-item").Filter(new() { HasText = folderName }).ClickAsync();
        await Expect(page.Locator(".folder-selector-modal .breadcrumb-container")).ToContainTextAsync(folderName);
        // The confirm button is matched by its text, so action must be the button's label ("Move"
        // or "Copy").
        await page.Locator(".folder-selector-modal .right-actions button").Filter(new() { HasText = action }).ClickAsync();
        // The dialog closing means the request was sent.
        await Expect(page.Locator(".folder-selector-modal")).ToHaveCountAsync(0);
    }

    [Fact]
    public async Task Browse_by_breadcrumb_and_tree_sort_switch_views_and_page()
    {
        // 120 files in "many" fill two pages; the checks below find 20 on page 2, so a page holds
        // 100.
        var cloud = NewCloud([.. Enumerable.Range(1, 120).Select(i => $"many/f{i}.txt"), "folder/", "big.txt", "z.txt"]);
        // big.txt now holds 500 bytes while z.txt holds its 5-byte name, and z.txt is 3 days old
        // against big.txt's 1 day, so size and date order them differently.
        File.WriteAllText(Disk(cloud + "/big.txt"), new string('x', 500));
        File.SetLastWriteTimeUtc(Disk(cloud + "/z.txt"), DateTime.UtcNow.AddDays(-3));
        File.SetLastWriteTimeUtc(Disk(cloud + "/big.txt"), DateTime.UtcNow.AddDays(-1));
        var page = await app.SignInAsync();
        await page.ClickAsync("nav >> text=My files");
        await Item(page, cloud).DblClickAsync();
        await Expect(page).ToHaveURLAsync(new Regex("path=" + Regex.Escape(Uri.EscapeDataString(cloud))));

        await page.ClickAsync("#files-view-list");
        var names = page.Locator("#files-list .file-name");
        // Folders come first, then files by name.
        await Expect(names).ToHaveTextAsync(["folder", "many", "big.txt", "z.txt"]);
        await page.SelectOptionAsync("#files-sort-by", "Size");
        await Expect(names).ToHaveTextAsync(["folder", "many", "z.txt", "big.txt"]);
        await page.ClickAsync("#files-sort-direction");
        await Expect(names).ToHaveTextAsync(["folder", "many", "big.txt", "z.txt"]);
        await page.ClickAsync(".files-sort-header[data-sort=ModifiedDate]");
        // Both folders were made during the test, so their times are nearly equal and either order
        // is accepted; of the files, z.txt (older) is expected before big.txt.
        await Expect(names).ToHaveTextAsync([new Regex("folder|many"), new Regex("folder|many"), new("z.txt"), new("big.txt")]);

        await page.ClickAsync("#files-view-grid");
        // The four items of the cloud's root: folder, many, big.txt and z.txt.
        await Expect(page.Locator("#files-grid .file-item")).ToHaveCountAsync(4);
        await page.ClickAsync("#files-view-waterfall");
        await Expect(page.Locator("#files-waterfall .file-item")).ToHaveCountAsync(4);

        await Item(page, cloud + "/many").DblClickAsync();
        await Expect(page.Locator("#files-page-total")).ToHaveTextAsync("/ 2");
        await page.ClickAsync("#files-page-next");
        // Page 2 holds f101 to f120.
        await Expect(page.Locator(".file-item")).ToHaveCountAsync(20);
        await Expect(Item(page, cloud + "/many/f120.txt")).ToBeVisibleAsync();
        await Expect(page).ToHaveURLAsync(new Regex("p=2"));

        // cloud[1..] is the cloud's name without the slash, as the breadcrumb shows it; Exact
        // keeps longer texts that contain it from matching.
        await page.Locator("#files-breadcrumb").GetByText(cloud[1..], new() { Exact = true }).ClickAsync();
        await Expect(Item(page, cloud + "/folder")).ToBeVisibleAsync();
        await page.ClickAsync($".tree-node-content[data-path='{cloud}/many'] .tree-node-name");
        await Expect(Item(page, cloud + "/many/f1.txt")).ToBeVisibleAsync();

        // The tree's refresh shows a cloud added since My files last listed the root.
        var added = NewCloud();
        await page.ClickAsync(".tree-refresh-btn");
        await Expect(page.Locator($".tree-node-content[data-path='{added}']")).ToBeVisibleAsync();

        // A folder that can't be listed (here locked) shows none of the previous folder's items.
        File.WriteAllText(Disk(cloud + "/folder/.clouddrive-encrypted"), "");
        await page.ClickAsync($".tree-node-content[data-path='{cloud}/folder'] .tree-node-name");
        await Expect(page.Locator("#files-breadcrumb")).ToContainTextAsync("folder");
        await Expect(page.Locator(".file-item")).ToHaveCountAsync(0);
    }

    [Fact]
    public async Task Create_a_folder_and_a_blank_name_is_refused()
    {
        var cloud = NewCloud("work/");
        var page = await OpenFolderAsync(cloud + "/work");
        await page.ClickAsync("#files-btn-new-folder");
        // A name of only spaces counts as blank, so Create stays disabled.
        await page.FillAsync("#folderNameInput", "   ");
        var create = page.Locator(".modal-footer .btn-primary").Filter(new() { HasText = "Create" });
        await Expect(create).ToBeDisabledAsync();
        await page.FillAsync("#folderNameInput", "New folder");
        await create.ClickAsync();
        await Expect(Item(page, cloud + "/work/New folder")).ToHaveAttributeAsync("data-type", "folder");
        Assert.True(Directory.Exists(Disk(cloud + "/work/New folder")));
    }

    [Fact]
    public async Task Rename_a_file_and_a_folder()
    {
        var cloud = NewCloud("a.txt", "dir/inner.txt");
        var page = await OpenFolderAsync(cloud);
        // The same steps are run for a file and then a folder.
        foreach (var (from, to) in new[] { ("a.txt", "b.txt"), ("dir", "renamed") })
        {
            await Item(page, $"{cloud}/{from}").ClickAsync();
            await OpenRenameAsync(page);
            await page.FillAsync("#newFileName", to);
            await page.PressAsync("#newFileName", "Enter");
            // The dialog closing means the new name was accepted.
            await Expect(page.Locator("#newFileName")).ToHaveCountAsync(0);
            await Expect(Item(page, $"{cloud}/{to}")).ToBeVisibleAsync();
            await Expect(Item(page, $"{cloud}/{from}")).ToHaveCountAsync(0);
        }
        // b.txt still holds "a.txt", so it is the same file renamed rather than a new one.
        Assert.Equal("a.txt", File.ReadAllText(Disk(cloud + "/b.txt")));
        // The folder's contents moved with it.
        Assert.True(File.Exists(Disk(cloud + "/renamed/inner.txt")));
    }

    [Fact]
    public async Task Renaming_to_a_taken_name_shows_the_servers_error_and_changes_nothing()
    {
        var cloud = NewCloud("a.txt", "b.txt");
        var page = await OpenFolderAsync(cloud);
        await Item(page, cloud + "/a.txt").ClickAsync();
        await OpenRenameAsync(page);
        await page.FillAsync("#newFileName", "b.txt");
        await page.PressAsync("#newFileName", "Enter");
        // The server's message appears under the input and the dialog stays open.
        await Expect(page.Locator("#newFileName + .invalid-feedback")).ToContainTextAsync("already exists");
        Assert.Equal("a.txt", File.ReadAllText(Disk(cloud + "/a.txt")));
        Assert.Equal("b.txt", File.ReadAllText(Disk(cloud + "/b.txt")));
    }

    [Fact]
    public async Task Delete_one_item_to_trash_and_several_permanently()
    {
        var cloud = NewCloud("one.txt", "two.txt", "three/x.txt", "keep.txt");
        // The trash sits in "state/trash" beside DataRoot, under DataRoot's parent folder.
        var trash = Path.Combine(Path.GetDirectoryName(app.DataRoot)!, "state", "trash");
        var page = await OpenFolderAsync(cloud);
        await Item(page, cloud + "/one.txt").ClickAsync();
        await page.ClickAsync("#files-btn-delete");
        await page.ClickAsync("#deleteConfirmationModal .btn-danger");
        await Expect(Item(page, cloud + "/one.txt")).ToHaveCountAsync(0);
        Assert.False(File.Exists(Disk(cloud + "/one.txt")));
        // The trash is searched through all its subfolders and the file matched by its content.
        Assert.Contains(Directory.GetFiles(trash, "one.txt", SearchOption.AllDirectories), f => File.ReadAllText(f) == "one.txt");

        // A fresh listing: the reload after a delete would drop a selection made while it runs.
        await page.ReloadAsync();
        await Item(page, cloud + "/two.txt").Locator(".file-select").CheckAsync();
        await Item(page, cloud + "/three").Locator(".file-select").CheckAsync();
        await page.ClickAsync("#files-btn-delete");
        await page.CheckAsync("#deletePermanently");
        await page.ClickAsync("#deleteConfirmationModal .btn-danger");
        // Only keep.txt is left in the list.
        await Expect(page.Locator(".file-item")).ToHaveCountAsync(1);
        Assert.Equal(["keep.txt"], Directory.GetFileSystemEntries(Disk(cloud)).Select(Path.GetFileName));
        // A permanent delete leaves nothing named "three" in the trash.
        Assert.Empty(Directory.GetFileSystemEntries(trash, "three", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task Move_and_copy_with_the_folder_selector()
    {
        var cloud = NewCloud("m.txt", "c.txt", "dest/");
        var page = await OpenFolderAsync(cloud);
        await MoveOrCopyAsync(page, "Move", "dest", cloud + "/m.txt");
        await Expect(Item(page, cloud + "/m.txt")).ToHaveCountAsync(0);
        Assert.True(File.Exists(Disk(cloud + "/dest/m.txt")));

        await MoveOrCopyAsync(page, "Copy", "dest", cloud + "/c.txt");
        // The copy is polled rather than checked at once; the original must still be there.
        await WaitForAsync(() => File.Exists(Disk(cloud + "/dest/c.txt")));
        Assert.True(File.Exists(Disk(cloud + "/c.txt")));

        // ".." goes up from a folder without subfolders too.
        await page.ClickAsync("#files-btn-copy");
        var selector = page.Locator(".folder-selector-modal");
        await selector.Locator(".folder-item").Filter(new() { HasText = "dest" }).ClickAsync();
        await Expect(selector.Locator(".breadcrumb-container")).ToContainTextAsync("dest");
        // ".." leaves dest even though dest has no subfolders to list.
        await selector.Locator(".up-folder").ClickAsync();
        await Expect(selector.Locator(".breadcrumb-container")).Not.ToContainTextAsync("dest");
    }

    [Theory]
    [InlineData("Move", "overwrite", "new", "")]
    [InlineData("Move", "rename", "old", "new")]
    [InlineData("Copy", "skip", "old", "")]
    [InlineData("Copy", "rename", "old", "new")]
    public async Task A_name_conflict_asks_and_each_choice_does_what_it_says(string action, string choice, string kept, string renamed)
    {
        var cloud = NewCloud("dest/");
        // The source holds "new" and the target "old", so the final contents show which file won.
        File.WriteAllText(Disk(cloud + "/a.txt"), "new");
        File.WriteAllText(Disk(cloud + "/dest/a.txt"), "old");
        var page = await OpenFolderAsync(cloud);
        await MoveOrCopyAsync(page, action, "dest", cloud + "/a.txt");
        await Expect(page.Locator("#conflict-modal-title")).ToBeVisibleAsync();
        // The choice names the radio's label, e.g. "#overwrite-label".
        await page.ClickAsync($"#{choice}-label");
        await page.Locator(".modal-footer .btn-primary").Filter(new() { HasText = "Continue" }).ClickAsync();
        await Expect(page.Locator("#conflict-modal-title")).ToHaveCountAsync(0);

        var copy = Disk(cloud + "/dest/a (1).txt");
        // The wait is for the choice's visible effect: the renamed copy, or the source leaving
        // after a move; skip has nothing to wait for.
        if (renamed != "") await WaitForAsync(() => File.Exists(copy));
        else if (action == "Move") await WaitForAsync(() => !File.Exists(Disk(cloud + "/a.txt")));
        // A short pause lets any further write land before the contents are read.
        await Task.Delay(500);
        Assert.Equal(kept, File.ReadAllText(Disk(cloud + "/dest/a.txt")));
        Assert.Equal(renamed, File.Exists(copy) ? File.ReadAllText(copy) : "");
        // The source survives only a copy.
        Assert.Equal(action == "Copy", File.Exists(Disk(cloud + "/a.txt")));
    }

    [Fact]
    public async Task Dragging_an_item_onto_a_folder_moves_it_and_a_refusal_is_shown()
    {
        var cloud = NewCloud("d.txt", "target/", "vault/");
        // The marker file locks the vault folder.
        File.WriteAllText(Disk(cloud + "/vault/.clouddrive-encrypted"), "");
        var page = await OpenFolderAsync(cloud);
        // The list's rows keep their place; the grid's cards shrink once its column count is worked out.
        await page.ClickAsync("#files-view-list");
        // Dropping onto the locked folder is refused with an error toast, no "Moved" toast, and
        // the file stays put.
        await page.DragAndDropAsync($".file-item[data-path='{cloud}/d.txt']", $".file-item[data-path='{cloud}/vault']");
        await Expect(page.Locator(".toast-notification.error")).ToContainTextAsync("locked");
        await Expect(page.Locator(".toast-notification", new() { HasText = "Moved" })).ToHaveCountAsync(0);
        Assert.True(File.Exists(Disk(cloud + "/d.txt")));

        // The same item dropped onto an unlocked folder leaves the list and arrives there on disk.
        await page.DragAndDropAsync($".file-item[data-path='{cloud}/d.txt']", $".file-item[data-path='{cloud}/target']");
        await Expect(Item(page, cloud + "/d.txt")).ToHaveCountAsync(0);
        await WaitForAsync(() => File.Exists(Disk(cloud + "/target/d.txt")));
    }

    [Fact]
    public async Task Search_finds_a_name_and_a_result_opens()
    {
        // Only "needle-folder" holds the letters n, d and l in that order, so with fuzzy search
        // the test expects it as the single result.
        var cloud = NewCloud("deep/er/needle-folder/inside.txt", "other.txt");
        var page = await OpenFolderAsync(cloud);
        await page.ClickAsync("#files-btn-search");
        await page.FillAsync("#files-search-input", "ndl");
        await page.CheckAsync("#files-search-fuzzy");
        await page.ClickAsync("#files-search-submit");
        var result = Item(page, cloud + "/deep/er/needle-folder");
        await Expect(page.Locator(".file-item")).ToHaveCountAsync(1);
        // The breadcrumb shows the search as "[Search]" followed by the query.
        await Expect(page.Locator("#files-breadcrumb")).ToContainTextAsync("[Search]ndl");
        // Refresh reruns the search instead of falling back to the folder's listing.
        await page.ClickAsync("#files-btn-refresh");
        await Expect(result).ToBeVisibleAsync();
        await Expect(page.Locator(".file-item")).ToHaveCountAsync(1);
        // Opening a folder result lists that folder.
        await result.DblClickAsync();
        await Expect(Item(page, cloud + "/deep/er/needle-folder/inside.txt")).ToBeVisibleAsync();
    }

    [Fact]
    public async Task A_change_made_in_another_tab_shows_up_through_the_push_stream()
    {
        var cloud = NewCloud("x.txt");
        // The watcher tab keeps a rename dialog open with typed text while the other tab changes
        // the same folder.
        var watcher = await OpenFolderAsync(cloud);
        await Item(watcher, cloud + "/x.txt").ClickAsync();
        await OpenRenameAsync(watcher);
        await watcher.FillAsync("#newFileName", "typed.txt");

        var other = await OpenFolderAsync(cloud);
        await other.ClickAsync("#files-btn-new-folder");
        await other.FillAsync("#folderNameInput", "from-other-tab");
        await other.PressAsync("#folderNameInput", "Enter");
        // The new folder reaches the watcher only through the push stream, as that tab does
        // nothing itself.
        await Expect(Item(watcher, cloud + "/from-other-tab")).ToBeVisibleAsync();

        // The open rename dialog keeps what was typed while the list changes under it.
        await Expect(watcher.Locator("#newFileName")).ToHaveValueAsync("typed.txt");
        // Enter renames x.txt to the text kept in the dialog.
        await watcher.PressAsync("#newFileName", "Enter");
        await Expect(Item(watcher, cloud + "/typed.txt")).ToBeVisibleAsync();
        Assert.True(File.Exists(Disk(cloud + "/typed.txt")));

        // With a filter typed, a rename from the other tab shows the new name.
        await watcher.FillAsync("#files-filter", "typed");
        // The filter leaves only typed.txt shown.
        await Expect(watcher.Locator(".file-item")).ToHaveCountAsync(1);
        await Item(other, cloud + "/typed.txt").ClickAsync();
        await OpenRenameAsync(other);
        await other.FillAsync("#newFileName", "typed-again.txt");
        await other.PressAsync("#newFileName", "Enter");
        // The renamed item shows in the filtered list even though the filter was typed for the old
        // name's prefix.
        await Expect(Item(watcher, cloud + "/typed-again.txt")).ToBeVisibleAsync();
    }

    [Fact]
    public async Task A_narrow_toolbar_moves_its_buttons_into_a_menu_that_works()
    {
        var cloud = NewCloud("a.mp4");
        var page = await OpenFolderAsync(cloud);
        // At 700 pixels the toolbar is too narrow, so its buttons go into the overflow menu.
        await page.SetViewportSizeAsync(700, 720);
        // A selected item enables the item buttons in the menu.
        await Item(page, cloud + "/a.mp4").Locator(".file-select").CheckAsync();
        await page.ClickAsync(".overflow-toggle");
        var menu = page.Locator("#files-overflow-menu");
        await menu.Locator("#files-btn-properties").ClickAsync();
        await Expect(page.Locator("#files-properties")).ToBeVisibleAsync();
        // Choosing a plain action closes the menu.
        await Expect(menu).ToHaveCountAsync(0);

        // Opening Play with keeps the menu open; choosing a player closes both.
        await page.ClickAsync(".overflow-toggle");
        await menu.Locator("#files-btn-play-with").ClickAsync();
        await menu.Locator("#play-with-submenu").GetByText("VLC").ClickAsync();
        await Expect(menu).ToHaveCountAsync(0);
    }

    // ---- rules, through the Files view's own members ----

    /// <summary>The view as the renderer makes it (its required members are set when it loads).</summary>
    private static Files NewFiles() => (Files)Activator.CreateInstance(typeof(Files))!;

    /// <summary>
    /// Finds the member by name, public or not; a wrong name fails on the null method, and a
    /// failure inside the member comes back wrapped in a TargetInvocationException. The result is
    /// cast to T, so value tuples need their exact types.
    /// </summary>
    private static T Call<T>(Files files, string method, params object[] args) =>
        (T)typeof(Files).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(files, args)!;

    private static void Set(Files files, string member, object? value)
    {
        // Fields are tried first, then non-public properties, so a member can be set whichever it
        // is; a name that is neither fails.
        var field = typeof(Files).GetField(member, BindingFlags.Instance | BindingFlags.NonPublic);
        if (field != null) field.SetValue(files, value);
        else typeof(Files).GetProperty(member, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(files, value);
    }

    /// <summary>
    /// Name is the text after the last slash, e.g. "/c/a10.txt" gives "a10.txt"; the date is today
    /// minus daysOld, and the required members get fixed values.
    /// </summary>
    private static FileItem Entry(string path, bool folder = false, long size = 0, int daysOld = 0) => new()
    {
        Name = path[(path.LastIndexOf('/') + 1)..], FullPath = path, IsDirectory = folder, Size = size,
        ModifiedTime = DateTime.Today.AddDays(-daysOld),
        CanSearch = false, CanOfflineDownload = false, CanAddShareLink = false, CanDeletePermanently = false, CloudAPI = new(),
    };

    [Theory]
    [InlineData("/c/a", false)]        // the item itself
    [InlineData("/c/a/sub", false)]    // a subfolder of the dragged folder
    [InlineData("/c", false)]          // the folder that holds it
    [InlineData("/c/ab", true)]        // a sibling sharing the name's start
    [InlineData("/d", true)]
    public void A_drag_target_refuses_the_item_its_subfolders_and_its_own_folder(string target, bool allowed) =>
        Assert.Equal(allowed, Call<bool>(NewFiles(), "ValidateMoveTarget", Entry(target, folder: true), new List<FileItem> { Entry("/c/a", folder: true) }));

    [Theory]
    [InlineData("/c", "CannotMoveToSameFolder", "CannotCopyToSameFolder")]
    [InlineData("/c/a", "CannotMoveToItself", "CannotCopyToItself")]
    [InlineData("/c/a/b", "CannotMoveFolderToSubfolder", "CannotCopyFolderToSubfolder")]
    [InlineData("/d", null, null)]
    public void The_folder_selector_refuses_the_current_folder_the_item_and_its_subfolders(string dest, string? moveReason, string? copyReason)
    {
        var files = NewFiles();
        var selected = Entry("/c/a", folder: true);
        selected.Selected = true;
        // The validators read the selection from the view's list and the current folder from
        // currentPath.
        Set(files, "files", new List<FileItem> { selected, Entry("/c/other.txt") });
        Set(files, "currentPath", "/c");
        // Each check returns (allowed, reason key); e.g. "/c/a/b" gives (false,
        // "CannotMoveFolderToSubfolder") and "/d" gives (true, null).
        Assert.Equal((moveReason == null, moveReason), Call<(bool, string?)>(files, "ValidateMoveDestination", dest));
        Assert.Equal((copyReason == null, copyReason), Call<(bool, string?)>(files, "ValidateCopyDestination", dest));
    }

    [Theory]
    [InlineData(SortBy.Name, true, "a2, a10, b, a1.txt, a2.txt, a10.txt")]
    [InlineData(SortBy.Size, false, "a2, a10, b, a2.txt, a10.txt, a1.txt")]
    [InlineData(SortBy.ModifiedDate, true, "a2, a10, b, a10.txt, a2.txt, a1.txt")]
    public void Sorting_keeps_folders_first_then_orders_by_the_column(SortBy by, bool ascending, string expected)
    {
        var files = NewFiles();
        // Names are compared through this service; the expected "a2" before "a10" shows numbers
        // within a name ordered by value.
        Set(files, "StringComparisonService", new StringComparisonService());
        Set(files, "sortBy", by);
        Set(files, "sortAscending", ascending);
        // Expected orders: by name ascending a1, a2, a10; by size descending a2 and a10 (both 5,
        // in name order) before a1 (1); by date ascending a10 (2 days old), a2, then a1 (today).
        // The folders keep name order each time.
        var list = new List<FileItem>
        {
            Entry("/c/a10.txt", size: 5, daysOld: 2), Entry("/c/a2.txt", size: 5, daysOld: 1), Entry("/c/a1.txt", size: 1),
            Entry("/c/b", folder: true), Entry("/c/a10", folder: true), Entry("/c/a2", folder: true),
        };
        // The list is given in mixed order so the sort has to move every group.
        Assert.Equal(expected, string.Join(", ", Call<List<FileItem>>(files, "SortFilesOptimized", list).Select(f => f.Name)));
    }
}
