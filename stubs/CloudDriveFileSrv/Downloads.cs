// Part of the stand-in for the cloud-drive server (see Program.cs): the /static download URLs that
// stream files to the browser, and the download list.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using CloudDriveSrv.Protos;
using Grpc.Core;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;

namespace CloudDriveFileSrv;

/// <summary>
/// GET /static/{scheme}/{host}/{preview}/{path}?token=: streams a file of DataRoot (with ranges) to a
/// signed-in browser; "{folder}.clfsplaylist.m3u" is an m3u playlist of the folder's media files.
/// The streams that are open make the download list.
/// </summary>
public sealed class Downloads(Drive drive, Sessions sessions, TaskCounts counts)
{
    private const string PlaylistSuffix = ".clfsplaylist.m3u";

    private static readonly HashSet<string> MediaExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mkv", ".mov", ".avi", ".webm", ".m4v", ".ts", ".wmv", ".flv", ".mp3", ".m4a", ".wav", ".flac", ".aac", ".ogg", ".opus",
    };

    private static readonly FileExtensionContentTypeProvider ContentTypes = new();

    private sealed class Entry(DownloadFileInfo info)
    {
        public DownloadFileInfo Info { get; } = info;
        public long Sent;
        public long Started { get; } = Stopwatch.GetTimestamp();
    }

    private readonly ConcurrentDictionary<Entry, byte> _active = new();

    public List<DownloadFileInfo> All() => _active.Keys.Select(e =>
    {
        var info = e.Info.Clone();
        var seconds = Stopwatch.GetElapsedTime(e.Started).TotalSeconds;
        info.BytesPerSecond = seconds > 0 ? Interlocked.Read(ref e.Sent) / seconds : 0;
        return info;
    }).OrderBy(i => i.FilePath).ToList();

    public static IResult Serve(HttpContext http, Downloads downloads) => downloads.Serve(http);

    private IResult Serve(HttpContext http)
    {
        var token = http.Request.Query["token"].FirstOrDefault();
        var auth = http.Request.Headers.Authorization.ToString();
        if (string.IsNullOrEmpty(token) && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) token = auth[7..];
        if (sessions.FindToken(token) == null) return Results.Unauthorized();

        // The raw target keeps an escaped path ("%2Fcloud%2Fa.txt") in one piece.
        var raw = http.Features.Get<IHttpRequestFeature>()?.RawTarget ?? http.Request.Path.Value ?? "";
        var query = raw.IndexOf('?');
        if (query >= 0) raw = raw[..query];
        var parts = raw.Split('/', 6);
        if (parts.Length < 6) return Results.NotFound();
        var preview = string.Equals(parts[4], "true", StringComparison.OrdinalIgnoreCase);
        string path;
        try
        {
            path = Drive.Normalize(Uri.UnescapeDataString(parts[5]));
        }
        catch (RpcException)
        {
            return Results.BadRequest();
        }
        if (drive.LockedFolderOf(path) != null) return Results.StatusCode(StatusCodes.Status403Forbidden);

        if (path.EndsWith(PlaylistSuffix, StringComparison.Ordinal) && drive.Find(path[..^PlaylistSuffix.Length]) is DirectoryInfo)
            return Playlist(path[..^PlaylistSuffix.Length], Uri.UnescapeDataString(parts[2]), Uri.UnescapeDataString(parts[3]), token!);

        if (drive.Find(path) is not FileInfo file) return Results.NotFound();
        if (!ContentTypes.TryGetContentType(file.Name, out var contentType)) contentType = "application/octet-stream";
        var entry = new Entry(new DownloadFileInfo
        {
            FilePath = path, FileLength = (ulong)file.Length, DownloadThreadCount = 1,
            Process = { $"{http.Request.Headers.UserAgent} ({http.Connection.RemoteIpAddress})" },
        });
        var stream = new CountingStream(file.OpenRead(), OpenFiles.Open(path, "download"), entry, () =>
        {
            _active.TryRemove(entry, out _);
            counts.SetDownloads(_active.Count);
        });
        _active[entry] = 0;
        counts.SetDownloads(_active.Count);
        return Results.File(stream, contentType, preview ? null : file.Name, file.LastWriteTimeUtc, enableRangeProcessing: true);
    }

    /// <summary>The folder's media files as URLs on the scheme and host that the app reached this server at.</summary>
    private IResult Playlist(string folder, string scheme, string host, string token)
    {
        var text = new StringBuilder("#EXTM3U\n");
        foreach (var (path, info) in drive.Children(folder))
        {
            if (info is not FileInfo || !MediaExtensions.Contains(info.Extension)) continue;
            var escaped = string.Join('/', path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString));
            text.Append($"#EXTINF:-1,{info.Name}\n{scheme}://{host}/static/{scheme}/{host}/True/{escaped}?token={Uri.EscapeDataString(token)}\n");
        }
        return Results.Text(text.ToString(), "audio/x-mpegurl", Encoding.UTF8);
    }

    /// <summary>A file stream that counts what is read from it and ends the download when disposed.</summary>
    private sealed class CountingStream(FileStream inner, IDisposable handle, Entry entry, Action closed) : Stream
    {
        private int _closed;

        public override bool CanRead => true;
        public override bool CanSeek => inner.CanSeek;
        public override bool CanWrite => false;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => inner.Position = value; }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override int Read(byte[] buffer, int offset, int count) => Counted(inner.Read(buffer, offset, count));

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
            Counted(await inner.ReadAsync(buffer, cancellationToken));

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        private int Counted(int read)
        {
            Interlocked.Add(ref entry.Sent, read);
            SpeedMeter.Download.Add(read);
            return read;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Interlocked.Exchange(ref _closed, 1) == 0)
            {
                inner.Dispose();
                handle.Dispose();
                closed();
            }
            base.Dispose(disposing);
        }
    }
}
