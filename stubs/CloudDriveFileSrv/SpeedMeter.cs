// Part of the stand-in for the cloud-drive server (see Program.cs): the transfer-speed meters and
// the speed limits.
using System.Diagnostics;

namespace CloudDriveFileSrv;

/// <summary>Bytes per second over the last few seconds, for the running info's transfer speeds.</summary>
public sealed class SpeedMeter
{
    /// <summary>Bytes sent to browsers (downloads) and bytes written into DataRoot (uploads, copies).</summary>
    public static readonly SpeedMeter Download = new(), Upload = new();

    private const int Seconds = 3;
    private readonly long[] _buckets = new long[Seconds + 1];
    private long _second = -1;

    private static long Now => Stopwatch.GetTimestamp() / Stopwatch.Frequency;

    /// <summary>
    /// The upload speed limit of the system settings in bytes per second (0: none); copies and
    /// uploads write into a cloud, so both keep to it.
    /// </summary>
    public static long UploadLimit(ServerConfig config)
    {
        lock (config.Lock) return (long)(config.Settings.MaxUploadSpeedKBytesPerSecond * 1024);
    }

    /// <summary>Waits as long as <paramref name="bytes"/> take at <paramref name="limit"/> bytes per second, less the time already spent.</summary>
    public static Task Throttle(long bytes, long limit, long startedTimestamp, CancellationToken ct)
    {
        if (limit <= 0) return Task.CompletedTask;
        var wait = TimeSpan.FromSeconds((double)bytes / limit) - Stopwatch.GetElapsedTime(startedTimestamp);
        return wait > TimeSpan.Zero ? Task.Delay(wait, ct) : Task.CompletedTask;
    }

    public void Add(long bytes)
    {
        lock (_buckets)
        {
            Roll();
            _buckets[_second % _buckets.Length] += bytes;
        }
    }

    /// <summary>The average of the last full seconds.</summary>
    public ulong BytesPerSecond
    {
        get
        {
            lock (_buckets)
            {
                Roll();
                long sum = 0;
                for (var s = _second - Seconds; s < _second; s++) if (s >= 0) sum += _buckets[s % _buckets.Length];
                return (ulong)(sum / Seconds);
            }
        }
    }

    private void Roll()
    {
        var now = Now;
        if (_second < 0) _second = now;
        for (var s = Math.Max(_second + 1, now - _buckets.Length + 1); s <= now; s++) _buckets[s % _buckets.Length] = 0;
        _second = now;
    }
}
