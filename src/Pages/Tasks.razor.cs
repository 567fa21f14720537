using CloudDriveSrv.Protos;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CloudDriveModern.Pages
{
    public partial class Tasks: ComponentBase,IDisposable
    {
        string? errorMessage=null;
        /// <summary>
        /// Cancelled on dispose so the refresh loop stops; a fresh source is needed before
        /// restarting the loop.
        /// </summary>
        private CancellationTokenSource refreshCts= new CancellationTokenSource();
        private Task? refreshLoopTask;

        public void Dispose()
        {
            refreshCts.Cancel();
        }
        /// <summary>
        /// Holds 0 or 1 as a busy flag, an int rather than a bool so it can be switched with
        /// Interlocked; a refresh that finds it already set is skipped instead of overlapping the
        /// running one.
        /// </summary>
        private int _refreshInProgress = 0;     // 忙复用

        /// <summary>
        /// While true, periodic refreshes leave the task lists and totals unchanged.
        /// </summary>
        private bool isRefreshPaused = false;  // 暂停刷新标志

        #region 复制相关初始化
        private int copyTasksCount = 0; // 显示 “复制” 任务页当前所有任务总数（未过滤）
        private int completedCopyTasksCount = 0; // 已完成任务数

        #endregion

        #region 下载相关初始化
        private int downloadTasksCount = 0; // 下载任务页内所有任务总数(未过滤)

        private double downloadGlobalSpeed = 0.0; // 下载速度
        #endregion

        #region 上传相关初始化
        /// <summary>
        /// Counts tasks before the close and upload-status dropdown filters, unlike
        /// uploadTotalCount, which is after filtering.
        /// </summary>
        private int uploadTasksCount = 0;   // 去除 close 筛选条件与 DropDown[上传状态] 筛选条件外的所有任务数(未过滤)

        #region uploadTasks "上传" 任务页数字统计
        private uint uploadTotalCount = 0;              // uploadTasks 内任务数(已过滤)
        private uint uploadTotalCountUnfiltered = 0;    // uploadTasks 内任务总数(未过滤)
        private double uploadGlobalSpeed = 0.0;         // uploadTasks 内速度
        private ulong uploadTotalBytes = 0;             // uploadTasks 内全部文件总字节数
        private ulong uploadFinishedBytes = 0;          // uploadTasks 内已上传文件字节数
        #endregion

        private bool showUploadFilters = false;     // 是否显示筛选框
        private bool isAllUploadTasksSelected = false;
        // 全局筛选状态
        private UploadFileInfo.Types.Status? uploadStatusFilter = null;
        private UploadFileInfo.Types.OperatorType? uploadOperatorTypeFilter = null;
        private bool isAllCopyTasksSelected = false;

        #endregion
    }
}
