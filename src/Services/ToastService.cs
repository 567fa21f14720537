/*
 * Event hub for toast notifications. The Show methods build a ToastMessage with a fresh GUID id,
 * append it to Toasts and raise OnToastShow, and HideToast removes a toast by id and raises
 * OnToastHide. Progress, message and action calls only raise events carrying the id and leave the
 * stored ToastMessage unchanged, so listening components must apply them. Persistent and progress
 * toasts stay until HideToast or CompleteProgress is called with their returned id.
 */
namespace CloudDriveModern.Services;

public class ToastService
{
    /// <summary>
    /// OnToastHide receives string.Empty when every toast is cleared at once.
    /// </summary>
    public event Action<ToastMessage>? OnToastShow;
    public event Action<string>? OnToastHide;
    public event Action<string, int, string?>? OnToastProgress;
    public event Action<string, string>? OnToastMessageUpdate;
    public event Action<string, string>? OnToastAction; // toastId, actionKey

    /// <summary>
    /// The toasts shown and not yet hidden, oldest first, for pages that draw their own overlay.
    /// </summary>
    public List<ToastMessage> Toasts { get; } = new();
    
    public void ShowSuccess(string message, int autoHideDelayMs = 5000)
    {
        ShowToast("success", message, autoHideDelayMs);
    }
    
    public void ShowError(string message, int autoHideDelayMs = 5000)
    {
        ShowToast("error", message, autoHideDelayMs);
    }
    
    public void ShowWarning(string message, int autoHideDelayMs = 5000)
    {
        ShowToast("warning", message, autoHideDelayMs);
    }
    
    public void ShowInfo(string message, int autoHideDelayMs = 5000)
    {
        ShowToast("info", message, autoHideDelayMs);
    }
    
    public void ShowToast(string type, string message, int autoHideDelayMs = 5000)
    {
        var toastMessage = new ToastMessage 
        { 
            Id = Guid.NewGuid().ToString(),
            Type = type, 
            Message = message, 
            AutoHideDelayMs = autoHideDelayMs,
            ShowProgress = false
        };
        
        Toasts.Add(toastMessage);
        OnToastShow?.Invoke(toastMessage);
        
        // 自动隐藏
        if (autoHideDelayMs > 0)
        {
            // This is fire-and-forget: after the delay, HideToast runs in a continuation. If the
            // toast was already hidden, RemoveAll finds nothing but OnToastHide is raised again
            // with the same id. A delay of 0 or less keeps the toast until it is hidden
            // explicitly.
            _ = Task.Delay(autoHideDelayMs).ContinueWith(_ => 
            {
                HideToast(toastMessage.Id);
            });
        }
    }
    
    // 显示持久性弹窗（不自动消失，用于连接失败等严重错误）
    public string ShowPersistent(string type, string message, IEnumerable<ToastAction>? actions = null)
    {
        var toastMessage = new ToastMessage 
        { 
            Id = Guid.NewGuid().ToString(),
            Type = type, 
            Message = message, 
            AutoHideDelayMs = 0, // 不自动隐藏
            ShowProgress = false,
            Actions = actions?.ToList()
        };

        Toasts.Add(toastMessage);
        OnToastShow?.Invoke(toastMessage);
        return toastMessage.Id;
    }
    
    // 显示进度弹窗（不自动消失）
    public string ShowProgress(string message, string type = "info", IEnumerable<ToastAction>? actions = null)
    {
        var toastMessage = new ToastMessage 
        { 
            Id = Guid.NewGuid().ToString(),
            Type = type, 
            Message = message, 
            AutoHideDelayMs = 0, // 不自动隐藏
            ShowProgress = true,
            Progress = 0,
            ProgressText = null,
            Actions = actions?.ToList()
        };

        Toasts.Add(toastMessage);
        OnToastShow?.Invoke(toastMessage);
        return toastMessage.Id;
    }
    
    // 更新进度
    public void UpdateProgress(string toastId, int progress, string? progressText = null)
    {
        // The value is passed through unclamped, so keeping it within the 0–100 range of
        // ToastMessage.Progress is up to callers.
        OnToastProgress?.Invoke(toastId, progress, progressText);
    }

    // 更新提示消息
    public void UpdateMessage(string toastId, string message)
    {
        OnToastMessageUpdate?.Invoke(toastId, message);
    }
    
    // 隐藏指定的toast
    public void HideToast(string toastId)
    {
        Toasts.RemoveAll(t => t.Id == toastId);
        OnToastHide?.Invoke(toastId);
    }

    // 隐藏指定的toast（按消息）
    public void RemoveToast(ToastMessage toast)
    {
        HideToast(toast.Id);
    }

    // 触发Toast内按钮
    public void RaiseAction(string toastId, string actionKey)
    {
        OnToastAction?.Invoke(toastId, actionKey);
    }
    
    // 隐藏当前toast（兼容性方法）
    public void HideToast()
    {
        // Empties the whole list and signals with string.Empty instead of an id.
        Toasts.Clear();
        OnToastHide?.Invoke(string.Empty);
    }
    
    // 完成进度并显示结果
    public void CompleteProgress(string toastId, string? completionMessage = null, string completionType = "success")
    {
        // Both paths hide the progress toast. A non-empty message then appears as a new toast with
        // a new id and the default 5000 ms auto-hide.
        if (!string.IsNullOrEmpty(completionMessage))
        {
            HideToast(toastId);
            ShowToast(completionType, completionMessage);
        }
        else
        {
            HideToast(toastId);
        }
    }
}

/// <summary>
/// An AutoHideDelayMs of 0 marks a toast that never hides itself. Actions lists buttons whose
/// ActionKey comes back through RaiseAction.
/// </summary>
public class ToastMessage
{
    public string Id { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty; // success, error, warning, info
    public string Message { get; set; } = string.Empty;
    public string Position { get; set; } = "top-right";
    public int AutoHideDelayMs { get; set; } = 5000;
    
    // 进度条相关属性
    public bool ShowProgress { get; set; } = false;
    public int Progress { get; set; } = 0; // 0-100
    public string? ProgressText { get; set; } = null;
    public List<ToastAction>? Actions { get; set; } = null;
}

/// <summary>
/// When the button fires, ActionKey is passed to OnToastAction alongside the toast id.
/// </summary>
public class ToastAction
{
    public string ActionKey { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Icon { get; set; }
    public string? CssClass { get; set; }
}
