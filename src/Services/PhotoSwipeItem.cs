/*
 * Data shapes for the PhotoSwipe image viewer: the items it shows, its options, and image sizes
 * that callers wait on through a semaphore.
 */
using System.Threading;

namespace CloudDriveModern.Services
{
    /// <summary>
    /// PhotoSwipe 数据模型
    /// </summary>
    public class PhotoSwipeItem
    {
        public string src { get; set; } = string.Empty;
        public string msrc { get; set; } = string.Empty;
        public string title { get; set; } = string.Empty;
        public string html { get; set; } = string.Empty;
        public int w { get; set; }
        public int h { get; set; }
        public bool autoSize { get; set; }

        public string? videoId { get; set; }

        /// <summary>
        /// FileSelectionMediaViewer专用：字幕文件URL数组
        /// </summary>
        public object[]? subtitleFiles { get; set; }
    }

    /// <summary>
    /// PhotoSwipe 配置选项
    /// </summary>
    public class PhotoSwipeOptions
    {
        public int index { get; set; } = 0;
        public double bgOpacity { get; set; } = 0.85;
        public bool mouseUsed { get; set; } = false;
        public bool escKey { get; set; } = true;
        public bool arrowKeys { get; set; } = true;
        public bool loop { get; set; } = false;
        public bool closeOnScroll { get; set; } = false;
        
    }

    public class RectDimensions
    {
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class ImageSizeCallbackData
    {
        /// <summary>
        /// Starts at count 0 with a maximum of 1, so a waiter blocks until one Release arrives. A
        /// second Release before any wait throws SemaphoreFullException.
        /// </summary>
        public SemaphoreSlim evt { get; set; } = new(0, 1);
        /// <summary>
        /// A value of -1 means no size has been reported yet.
        /// </summary>
        public int width { get; set; } = -1;
        public int height { get; set; } = -1;
    }


    public class SelectableItemBase
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Both dimensions start at -1 to mark them as unknown until measured.
        /// </summary>
        public RectDimensions PreviewDimension { get; set; } = new() { Width = -1, Height = -1 };
        public RectDimensions FullDimension { get; set; } = new() { Width = -1, Height = -1 };

        /// <summary>
        /// 是否为视频文件
        /// </summary>
        public bool IsVideo { get; set; } = false;

        /// <summary>
        /// 是否为音频文件
        /// </summary>
        public bool IsAudio { get; set; } = false;

        /// <summary>
        /// 是否为图片文件
        /// </summary>
        public bool IsImage { get; set; } = false;

        /// <summary>
        /// True when any one of the three media flags is set.
        /// </summary>
        public bool IsPlayable => IsVideo || IsAudio || IsImage;
    }
}
