/*
 * Sorts file lists for the browser view and turns touch events on file cards and names into taps,
 * long presses or drags. Every sort puts directories before files, orders by the chosen key, and
 * breaks ties by name. Lists over 5000 items compare names with ordinal ignore-case instead of
 * GetStringComparer. The touch handlers share fields across calls: start records the position and
 * arms a one-shot long-press timer, move cancels it after a drag, and end disposes it and treats
 * the touch as a tap unless a long press or drag already happened. InvalidateAllCaches resets the
 * cached lists, totals, sort key and selection flag.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using CloudDriveModern.Services;
using TinyPinyin.Core;
using System.Collections.Generic;

namespace CloudDriveModern.Pages
{
    /// <summary>
    /// Files 页面 - 文件浏览器
    /// </summary>
    public partial class Files : ComponentBase, IDisposable
    {
        /// <summary>
        /// Copies the input once, then sorts by IsDirectory descending so that true (folders) comes
        /// first. Names sort descending only under SortBy.Name; every other key breaks ties by
        /// ascending name even when the key itself is descending. An unknown sortBy returns the
        /// unsorted copy.
        /// </summary>
        private List<FileItem> SortFiles(IEnumerable<FileItem> files)
        {
            var fileList = files.ToList();

            // Size maps folders to 0, so folders keep their name order under either direction.
            // Example, ascending with folders B and A and files of 10 and 5 bytes: A, B, 5-byte
            // file, 10-byte file.
            return sortBy switch
            {
                SortBy.Name => sortAscending
                    ? fileList.OrderByDescending(f => f.IsDirectory).ThenBy(f => f.Name, GetStringComparer(true)).ToList()
                    : fileList.OrderByDescending(f => f.IsDirectory).ThenByDescending(f => f.Name, GetStringComparer(true)).ToList(),
                SortBy.Size => sortAscending
                    ? fileList.OrderByDescending(f => f.IsDirectory).ThenBy(f => f.IsDirectory ? 0 : f.Size).ThenBy(f => f.Name, GetStringComparer(true)).ToList()
                    : fileList.OrderByDescending(f => f.IsDirectory).ThenByDescending(f => f.IsDirectory ? 0 : f.Size).ThenBy(f => f.Name, GetStringComparer(true)).ToList(),
                SortBy.Type => sortAscending
                    ? fileList.OrderByDescending(f => f.IsDirectory).ThenBy(f => f.Type).ThenBy(f => f.Name, GetStringComparer(true)).ToList()
                    : fileList.OrderByDescending(f => f.IsDirectory).ThenByDescending(f => f.Type).ThenBy(f => f.Name, GetStringComparer(true)).ToList(),
                SortBy.ModifiedDate => sortAscending
                    ? fileList.OrderByDescending(f => f.IsDirectory).ThenBy(f => f.ModifiedTime).ThenBy(f => f.Name, GetStringComparer(true)).ToList()
                    : fileList.OrderByDescending(f => f.IsDirectory).ThenByDescending(f => f.ModifiedTime).ThenBy(f => f.Name, GetStringComparer(true)).ToList(),
                SortBy.CreateTime => sortAscending
                    ? fileList.OrderByDescending(f => f.IsDirectory).ThenBy(f => f.CreateTime).ThenBy(f => f.Name, GetStringComparer(true)).ToList()
                    : fileList.OrderByDescending(f => f.IsDirectory).ThenByDescending(f => f.CreateTime).ThenBy(f => f.Name, GetStringComparer(true)).ToList(),
                SortBy.AccessTime => sortAscending
                    ? fileList.OrderByDescending(f => f.IsDirectory).ThenBy(f => f.AccessTime).ThenBy(f => f.Name, GetStringComparer(true)).ToList()
                    : fileList.OrderByDescending(f => f.IsDirectory).ThenByDescending(f => f.AccessTime).ThenBy(f => f.Name, GetStringComparer(true)).ToList(),
                _ => fileList
            };
        }

        /// <summary>
        /// Returns the input list itself when empty, and a new list otherwise. Lists of up to 5000
        /// items go to SortFiles.
        /// </summary>
        private List<FileItem> SortFilesOptimized(List<FileItem> fileList)
        {
            if (fileList.Count == 0) return fileList;

            // Exactly 5000 items still use SortFiles, and 5001 take this branch. The branch
            // compares Type with OrdinalIgnoreCase, whereas SortFiles uses the default comparer
            // for Type.
            if (fileList.Count > 5000)
            {
                return sortBy switch
                {
                    SortBy.Name => sortAscending
                        ? fileList.OrderByDescending(f => f.IsDirectory).ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList()
                        : fileList.OrderByDescending(f => f.IsDirectory).ThenByDescending(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList(),
                    SortBy.Size => sortAscending
                        ? fileList.OrderByDescending(f => f.IsDirectory).ThenBy(f => f.IsDirectory ? 0 : f.Size).ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList()
                        : fileList.OrderByDescending(f => f.IsDirectory).ThenByDescending(f => f.IsDirectory ? 0 : f.Size).ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList(),
                    SortBy.Type => sortAscending
                        ? fileList.OrderByDescending(f => f.IsDirectory).ThenBy(f => f.Type, StringComparer.OrdinalIgnoreCase).ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList()
                        : fileList.OrderByDescending(f => f.IsDirectory).ThenByDescending(f => f.Type, StringComparer.OrdinalIgnoreCase).ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList(),
                    SortBy.ModifiedDate => sortAscending
                        ? fileList.OrderByDescending(f => f.IsDirectory).ThenBy(f => f.ModifiedTime).ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList()
                        : fileList.OrderByDescending(f => f.IsDirectory).ThenByDescending(f => f.ModifiedTime).ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList(),
                    SortBy.CreateTime => sortAscending
                        ? fileList.OrderByDescending(f => f.IsDirectory).ThenBy(f => f.CreateTime).ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList()
                        : fileList.OrderByDescending(f => f.IsDirectory).ThenByDescending(f => f.CreateTime).ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList(),
                    SortBy.AccessTime => sortAscending
                        ? fileList.OrderByDescending(f => f.IsDirectory).ThenBy(f => f.AccessTime).ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList()
                        : fileList.OrderByDescending(f => f.IsDirectory).ThenByDescending(f => f.AccessTime).ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList(),
                    _ => SortFiles(fileList)
                };
            }

            return SortFiles(fileList);
        }

        /// <summary>
        /// Clears the filtered, sorted, materialized and paged lists together with the count and
        /// byte totals, so no derived value from an older file set is left in these fields.
        /// </summary>
        private void InvalidateAllCaches()
        {
            _cachedFilteredFiles = null;
            _cachedSortedFiles = null;
            _materializedSortedFiles = null;
            _cachedPagedFilesList = null;
            _lastSortCacheKey = string.Empty;

            _cachedTotalItemsCount = 0;
            _cachedTotalBytesValue = 0;

            // 选择相关的缓存也要失效
            _selectionCacheValid = false;
        }

        /// <summary>
        /// Does nothing unless isTouch is set. It begins a new gesture and replaces any timer left
        /// from the previous one.
        /// </summary>
        private Task HandleMobileTouchStart(FileItem file, Microsoft.AspNetCore.Components.Web.TouchEventArgs e)
        {
            if (!isTouch) return Task.CompletedTask;

            // 清理之前的计时器
            longPressTimer?.Dispose();
            // Clears the flags from the last gesture so that its long press or drag cannot
            // suppress this tap.
            isLongPressActive = false;
            isDragging = false;
            longPressTarget = file;

            // 记录触摸起始位置
            if (e.Touches.Length > 0)
            {
                // Only the first touch point is tracked. If no touches are reported, the previous
                // start coordinates stay in place.
                var touch = e.Touches[0];
                touchStartX = touch.ClientX;
                touchStartY = touch.ClientY;
            }

            // 启动长按计时器
            var targetFile = file;
            // The due time is LONG_PRESS_MS and the period is Infinite, so the timer fires at most
            // once. The callback runs on a thread-pool thread as an async void lambda, so the
            // catch keeps an exception from HandleLongPress from escaping as an unhandled
            // exception.
            longPressTimer = new System.Threading.Timer(async (_) =>
            {
                try
                {
                    // This uses the file captured when the touch started, not longPressTarget,
                    // which a move or cancel may set to null.
                    await HandleLongPress(targetFile);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Long press error: " + ex.Message);
                }
            }, null, LONG_PRESS_MS, System.Threading.Timeout.Infinite);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Marks the gesture as a drag once the finger strays too far, which cancels any long press
        /// that has not fired yet.
        /// </summary>
        private Task HandleMobileTouchMove(FileItem file, Microsoft.AspNetCore.Components.Web.TouchEventArgs e)
        {
            if (!isTouch) return Task.CompletedTask;

            // 检测是否是拖动（移动距离超过阈值）
            if (e.Touches.Length > 0)
            {
                var touch = e.Touches[0];
                // Each axis is checked separately, not by straight-line distance. A move of 10
                // pixels on both axes (about 14 diagonally) is not a drag, while 16 pixels on one
                // axis is.
                var deltaX = Math.Abs(touch.ClientX - touchStartX);
                var deltaY = Math.Abs(touch.ClientY - touchStartY);

                const double DRAG_THRESHOLD = 15; // 拖动距离阈值

                if (deltaX > DRAG_THRESHOLD || deltaY > DRAG_THRESHOLD)
                {
                    // Disposing the timer stops a pending long press. A long press that has
                    // already fired is not undone; only its flag is cleared.
                    isDragging = true;
                    // 取消长按触发
                    longPressTimer?.Dispose();
                    isLongPressActive = false;
                    longPressTarget = null;
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Disposes the timer first, so a long press cannot fire after the finger lifts. It then
        /// acts as a tap only if neither a long press nor a drag consumed the gesture.
        /// </summary>
        private async Task HandleMobileTouchEnd(FileItem file, Microsoft.AspNetCore.Components.Web.TouchEventArgs e)
        {
            if (!isTouch) return;

            longPressTimer?.Dispose();

            // 如果长按已经触发，不执行点击操作
            if (isLongPressActive)
            {
                // The flag is consumed here, so the next gesture starts clean even if the touch
                // start does not run again.
                isLongPressActive = false;
                return;
            }

            // 如果是拖动，不执行点击操作
            if (isDragging)
            {
                isDragging = false;
                return;
            }

            bool shouldNavigate = false;

            // After a long press, select mode makes a tap toggle selection; otherwise a tap
            // navigates.
            if (isMobileSelectMode)
            {
                // 移动端选择模式（在长按后激活）
                HandleMobileSelectionTap(file);
            }
            else
            {
                // 默认模式：点击导航
                shouldNavigate = true;
            }

            if (shouldNavigate)
            {
                // The name-touch flag is cleared after this call. The early returns above leave it
                // as the wrapper set it.
                await HandleMobileNavigationTap(file);
            }

            // 重置文件名点击标志
            _lastTouchOnFileName = false;
        }

        /// <summary>
        /// Abandons the gesture without selecting or navigating, and resets every piece of gesture
        /// state.
        /// </summary>
        private Task HandleMobileTouchCancel(FileItem file, Microsoft.AspNetCore.Components.Web.TouchEventArgs e)
        {
            if (!isTouch) return Task.CompletedTask;

            longPressTimer?.Dispose();
            isLongPressActive = false;
            longPressTarget = null;
            isDragging = false;
            return Task.CompletedTask;
        }

        /// <summary>
        /// These wrappers record whether the touch landed on the file name before sharing the
        /// common handler. HandleMobileTouchEnd reads and clears this flag.
        /// </summary>
        private Task HandleMobileTouchStartOnName(FileItem file, Microsoft.AspNetCore.Components.Web.TouchEventArgs e)
        {
            _lastTouchOnFileName = true;
            return HandleMobileTouchStart(file, e);
        }

        private Task HandleMobileTouchStartOnCard(FileItem file, Microsoft.AspNetCore.Components.Web.TouchEventArgs e)
        {
            _lastTouchOnFileName = false;
            return HandleMobileTouchStart(file, e);
        }

        /// <summary>
        /// The move variants set the flag again, so it reflects the element that received the
        /// latest event.
        /// </summary>
        private Task HandleMobileTouchMoveOnName(FileItem file, Microsoft.AspNetCore.Components.Web.TouchEventArgs e)
        {
            _lastTouchOnFileName = true;
            return HandleMobileTouchMove(file, e);
        }

        private Task HandleMobileTouchMoveOnCard(FileItem file, Microsoft.AspNetCore.Components.Web.TouchEventArgs e)
        {
            _lastTouchOnFileName = false;
            return HandleMobileTouchMove(file, e);
        }
    }
}
