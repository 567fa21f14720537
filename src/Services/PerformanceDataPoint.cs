/*
 * Holds one timestamped sample of CPU, memory and transfer-speed readings; it is data only, with
 * no behavior.
 */
namespace CloudDriveModern.Services
{
    /// <summary>
    /// 性能数据点
    /// </summary>
    public class PerformanceDataPoint
    {
        public DateTime Timestamp { get; set; }
        public double CpuUsage { get; set; }
        public double MemoryUsageMB { get; set; }
        public double MemoryUsagePercentage { get; set; }
        public double DownloadSpeed { get; set; }
        public double UploadSpeed { get; set; }
    }
}
