// Part of the stand-in for the cloud-drive server (see Program.cs): the offline downloader that
// fetches URLs into a cloud folder.
using System.Collections.Concurrent;
using CloudDriveSrv.Protos;

namespace CloudDriveFileSrv;

/// <summary>
/// The cloud's offline downloader, played by the stand-in itself: each http(s) URL is fetched into
/// its folder in the background; a URL that can't be fetched ends as an error task. Each cloud has
/// a quota of `OfflineQuota` tasks (default 100).
/// </summary>
public sealed class OfflineDownloads(Drive drive, IConfiguration config, ILogger<OfflineDownloads> log)
{
    public const uint PageSize = 20;

    private static readonly HttpClient Http = new();

    private sealed class Job(OfflineFile file, CancellationTokenSource cts)
    {
        /// <summary>Guarded by lock (this).</summary>
        public OfflineFile File { get; } = file;
        public CancellationTokenSource Cts { get; set; } = cts;
    }

    private readonly ConcurrentDictionary<string, Job> _jobs = new();

    public int Quota => config.GetValue("OfflineQuota", 100);

    /// <summary>The tasks of the cloud that <paramref name="path"/> lies in.</summary>
    public int CountIn(string path) => _jobs.Values.Count(j => Drive.CloudName(j.File.ParentId) == Drive.CloudName(path));

    /// <summary>Adds one task per non-empty line of <paramref name="urls"/>.</summary>
    public void Add(string urls, string folder)
    {
        var lines = (urls ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (lines.Length == 0) throw Drive.Invalid("No URL given");
        if (CountIn(folder) + lines.Length > Quota) throw Drive.Invalid($"The offline download quota ({Quota}) is used up");
        foreach (var url in lines)
        {
            var job = new Job(new OfflineFile
            {
                Name = NameFromUrl(url), Url = url, Status = OfflineFileStatus.OfflineInit, InfoHash = Guid.NewGuid().ToString("N"),
                ParentId = folder, AddTime = (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            }, new CancellationTokenSource());
            _jobs[job.File.InfoHash] = job;
            Start(job);
        }
    }

    /// <summary>The tasks of folders at or under <paramref name="path"/>, newest first.</summary>
    public List<OfflineFile> In(string path) => _jobs.Values
        .Where(j => Drive.IsWithin(j.File.ParentId, path))
        .Select(j => { lock (j) return j.File.Clone(); })
        .OrderByDescending(f => f.AddTime).ThenBy(f => f.Name).ToList();

    public void Restart(string infoHash)
    {
        if (!_jobs.TryGetValue(infoHash ?? "", out var job)) throw Drive.NotFound($"Offline task {infoHash}");
        job.Cts.Cancel();
        job.Cts = new CancellationTokenSource();
        lock (job) (job.File.Status, job.File.PercendDone) = (OfflineFileStatus.OfflineInit, 0);
        Start(job);
    }

    /// <summary>Drops the tasks, and with <paramref name="deleteFiles"/> the files they downloaded.</summary>
    public void Remove(IEnumerable<OfflineFile> files, bool deleteFiles)
    {
        foreach (var file in files)
        {
            if (!_jobs.TryRemove(file.InfoHash, out var job)) continue;
            job.Cts.Cancel();
            var path = Drive.Combine(file.ParentId, file.Name);
            if (!deleteFiles || file.Status != OfflineFileStatus.OfflineFinished || drive.Find(path) is not FileInfo done) continue;
            done.Delete();
            drive.Deleted(path);
        }
    }

    private void Start(Job job)
    {
        var ct = job.Cts.Token;
        _ = Task.Run(() => Run(job, ct));
    }

    private async Task Run(Job job, CancellationToken ct)
    {
        string url, folder;
        lock (job) (url, folder, job.File.Status) = (job.File.Url, job.File.ParentId, OfflineFileStatus.OfflineDownloading);
        var temp = Path.Combine(drive.TempDir, "offline-" + job.File.InfoHash);
        try
        {
            Directory.CreateDirectory(drive.TempDir);
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
                throw new InvalidOperationException("Only http and https URLs can be downloaded");
            using var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            var name = Clean(response.Content.Headers.ContentDisposition?.FileNameStar
                ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"')) ?? NameFromUrl(url);
            var length = response.Content.Headers.ContentLength;
            lock (job) (job.File.Name, job.File.Size) = (name, (ulong)(length ?? 0));
            await using (var from = await response.Content.ReadAsStreamAsync(ct))
            await using (var to = File.Create(temp))
            {
                var buffer = new byte[1 << 16];
                long received = 0;
                int read;
                while ((read = await from.ReadAsync(buffer, ct)) > 0)
                {
                    await to.WriteAsync(buffer.AsMemory(0, read), ct);
                    received += read;
                    SpeedMeter.Download.Add(read);
                    if (length > 0) lock (job) job.File.PercendDone = 100.0 * received / length.Value;
                }
                lock (job) job.File.Size = (ulong)received;
            }
            if (drive.Find(folder) is not DirectoryInfo) throw new DirectoryNotFoundException($"{folder} no longer exists");
            var target = Drive.Combine(folder, drive.FreeName(folder, name));
            File.Move(temp, drive.Disk(target));
            lock (job) (job.File.Name, job.File.Status, job.File.PercendDone) = (Drive.NameOf(target), OfflineFileStatus.OfflineFinished, 100);
            drive.Created(target);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            File.Delete(temp);
        }
        catch (Exception ex)
        {
            log.LogInformation("Offline download of {Url} failed: {Error}", url, ex.Message);
            File.Delete(temp);
            lock (job) job.File.Status = OfflineFileStatus.OfflineError;
        }
    }

    private static string NameFromUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
            ? Clean(Uri.UnescapeDataString(uri.Segments.LastOrDefault() ?? "")) ?? Clean(uri.Host) ?? "download"
            : Clean(url) ?? "download";

    /// <summary>A usable file name made of <paramref name="name"/>, or null.</summary>
    private static string? Clean(string? name)
    {
        name = string.Concat((name ?? "").Trim().Select(c => c is '/' or '\\' or '\0' || char.IsControl(c) ? '_' : c));
        return name is "" or "." or ".." or Drive.EncryptedMarker ? null : name;
    }
}
