/*
 * Holds one RuntimeInfo reference behind a lock and derives the product name, version and page
 * titles from it. While nothing is loaded, the name falls back to "CloudDrive" and the version to
 * an empty string. SetRuntimeInfo and Clear are the only writers, every reader takes the same
 * lock, and listeners learn of a change through OnRuntimeInfoChanged.
 */
using CloudDriveSrv.Protos;
using System;

namespace CloudDriveModern.Services;

/// <summary>
/// 运行时信息服务，管理产品名称等运行时配置
/// </summary>
public class RuntimeInfoService
{
    private readonly object _lock = new object();
    private RuntimeInfo? _runtimeInfo;
    
    /// <summary>
    /// 运行时信息变更事件
    /// </summary>
    public event Action? OnRuntimeInfoChanged;

    /// <summary>
    /// 获取当前运行时信息
    /// </summary>
    public RuntimeInfo? RuntimeInfo
    {
        get
        {
            lock (_lock)
            {
                return _runtimeInfo;
            }
        }
    }

    /// <summary>
    /// 获取产品名称（用于页面标题等）
    /// </summary>
    public string ProductName
    {
        get
        {
            lock (_lock)
            {
                return _runtimeInfo?.ProductName ?? "CloudDrive";
            }
        }
    }

    /// <summary>
    /// 获取产品版本号
    /// </summary>
    public string ProductVersion
    {
        get
        {
            lock (_lock)
            {
                return _runtimeInfo?.ProductVersion ?? string.Empty;
            }
        }
    }

    /// <summary>
    /// 更新运行时信息
    /// </summary>
    public void SetRuntimeInfo(RuntimeInfo? runtimeInfo)
    {
        bool changed;
        lock (_lock)
        {
            // The check uses != before the overwrite, so passing the value already held raises no
            // event, and neither does calling Clear when nothing is loaded.
            changed = _runtimeInfo != runtimeInfo;
            _runtimeInfo = runtimeInfo;
        }
        
        if (changed)
        {
            // The event is raised after the lock is released. An exception from one handler is
            // logged and stops the handlers after it in the invocation list, and it never reaches
            // the caller.
            try
            {
                OnRuntimeInfoChanged?.Invoke();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] RuntimeInfoService: Error notifying listeners: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// 清除运行时信息（用于断开连接时）
    /// </summary>
    public void Clear()
    {
        SetRuntimeInfo(null);
    }

    /// <summary>
    /// 检查运行时信息是否已加载
    /// </summary>
    public bool IsLoaded
    {
        get
        {
            lock (_lock)
            {
                return _runtimeInfo != null;
            }
        }
    }

    /// <summary>
    /// 获取带产品名称的页面标题
    /// </summary>
    public string GetPageTitle(string pageTitle)
    {
        if (string.IsNullOrWhiteSpace(pageTitle))
        {
            return ProductName;
        }
        // Example: with ProductName "CloudDrive" and pageTitle "Files" this returns "CloudDrive -
        // Files". A blank title returns just the product name.
        return $"{ProductName} - {pageTitle}";
    }
}
