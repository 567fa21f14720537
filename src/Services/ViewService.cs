namespace CloudDriveModern.Services;

/// <summary>
/// Tracks which view MainApplication shows and mirrors it in the address bar as
/// ?page=&lt;view&gt; (files: ?page=files&amp;path=&lt;path&gt;&amp;p=&lt;page&gt;, tasks: ?page=tasks&amp;tab=&lt;tab&gt;).
/// Keeps an app-level back history of the views left behind.
/// </summary>
public class ViewService
{
    private readonly NavigationManager _navigation;
    private readonly Stack<(string View, string Url)> _history = new();
    private string? _currentUrl;

    public ViewService(NavigationManager navigation)
    {
        _navigation = navigation;
    }

    public string CurrentView { get; private set; } = "";
    public string? LastFilesPath { get; private set; }
    public FilesPageState? LastFilesState { get; private set; }
    public bool CanGoBack => _history.Count > 0;
    public bool IsHomePage => CurrentView == "" || CurrentView == "dashboard";

    public event Action<string>? ViewChanged;
    public event Action<bool>? CanGoBackChanged;
    public event Action<string>? PathChanged;
    public event Action<string, List<string>>? FolderOrderChanged;
    public event Action? SidebarToggled;
    public event Func<Task>? FilesStateSaveRequested;

    public void NavigateToView(string view)
    {
        Navigate(view, $"?page={Uri.EscapeDataString(view)}");
    }

    public void NavigateToDashboard()
    {
        NavigateToView("dashboard");
    }

    /// <summary>
    /// The login view is never kept in the back history, and the history before it is dropped.
    /// </summary>
    public void NavigateToLogin()
    {
        ClearHistory();
        Navigate("login", "?page=login", addToHistory: false);
    }

    public void NavigateToFiles(string path, int page = 1)
    {
        var filesPath = string.IsNullOrWhiteSpace(path) ? "/" : path;
        LastFilesPath = filesPath;
        Navigate("files", $"?page=files&path={Uri.EscapeDataString(filesPath)}&p={Math.Max(1, page)}");
    }

    public void NavigateToTasks(string tab)
    {
        Navigate("tasks", $"?page=tasks&tab={Uri.EscapeDataString(tab)}");
    }

    public void GoBack()
    {
        if (_history.Count == 0)
            return;

        var (view, url) = _history.Pop();
        CanGoBackChanged?.Invoke(CanGoBack);
        Navigate(view, url, addToHistory: false);
    }

    public void ClearHistory()
    {
        if (_history.Count == 0)
            return;

        _history.Clear();
        CanGoBackChanged?.Invoke(false);
    }

    /// <summary>
    /// An address that names no page or path opens the startup page chosen in Settings.
    /// </summary>
    public Task InitializeWithStartupPageAsync(string? startupPage = null)
    {
        var uri = _navigation.Uri;
        if (startupPage == "files" && _navigation.ToBaseRelativePath(uri).Trim('/').Length == 0)
            _navigation.NavigateTo(uri = "?page=files&path=%2F&p=1", replace: true);
        return ParseUrlAndUpdateViewAsync(uri);
    }

    /// <summary>
    /// Sets the view named by the address (browser back/forward, reload, start-up) without
    /// navigating again and without touching the back history. Without ?page=, a path
    /// parameter means files, a first path segment names the view, and otherwise it is the
    /// dashboard.
    /// </summary>
    public Task ParseUrlAndUpdateViewAsync(string uri)
    {
        var relative = _navigation.ToBaseRelativePath(_navigation.ToAbsoluteUri(uri).AbsoluteUri);
        var queryStart = relative.IndexOf('?');
        var localPath = (queryStart >= 0 ? relative[..queryStart] : relative).Split('#')[0].Trim('/');
        var query = System.Web.HttpUtility.ParseQueryString(queryStart >= 0 ? relative[queryStart..] : "");

        var view = query["page"];
        if (string.IsNullOrWhiteSpace(view))
            view = !string.IsNullOrEmpty(query["path"]) ? "files" : (localPath.Length > 0 ? localPath.Split('/')[0] : "dashboard");
        view = view.ToLowerInvariant();

        if (view == "files")
            LastFilesPath = string.IsNullOrEmpty(query["path"]) ? "/" : query["path"];

        _currentUrl = relative;
        if (view != CurrentView)
        {
            CurrentView = view;
            ViewChanged?.Invoke(view);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Called by Files once it has taken a new path from the address.
    /// </summary>
    public void UpdateCurrentPath(string path)
    {
        LastFilesPath = path;
        PathChanged?.Invoke(path);
    }

    public void NotifyFolderOrderChanged(string path, List<string> folderNames)
    {
        FolderOrderChanged?.Invoke(path, folderNames);
    }

    public void NotifySidebarToggled()
    {
        SidebarToggled?.Invoke();
    }

    public void SaveFilesState(FilesPageState state)
    {
        LastFilesState = state;
        LastFilesPath = state.Path;
    }

    /// <summary>
    /// Asks the Files page (if it is listening) to save its state now, before navigation leaves it.
    /// </summary>
    public async Task RequestFilesStateSaveAsync()
    {
        var handlers = FilesStateSaveRequested;
        if (handlers == null)
            return;

        foreach (Func<Task> handler in handlers.GetInvocationList())
        {
            await handler();
        }
    }

    /// <summary>
    /// The view is set before the address changes, so the LocationChanged that follows finds the
    /// view already current. ViewChanged is raised after the address has changed, so the page
    /// that opens reads the new address.
    /// </summary>
    private void Navigate(string view, string url, bool addToHistory = true)
    {
        if (addToHistory && _currentUrl != null && _currentUrl != url && CurrentView != "login")
        {
            var couldGoBack = CanGoBack;
            _history.Push((CurrentView, _currentUrl));
            if (!couldGoBack)
                CanGoBackChanged?.Invoke(true);
        }

        var viewChanged = view != CurrentView;
        CurrentView = view;
        if (_currentUrl != url)
            _navigation.NavigateTo(url);
        _currentUrl = url;

        if (viewChanged)
            ViewChanged?.Invoke(view);
    }
}
