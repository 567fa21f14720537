// Part of the stand-in for the cloud-drive server (see Program.cs): browser uploads by the pull
// protocol.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading.Channels;
using CloudDriveSrv.Protos;
using Grpc.Core;

namespace CloudDriveFileSrv;

/// <summary>
/// Browser uploads by the pull protocol: StartRemoteUpload registers the file; once the app resumes
/// it, the server asks the browser over the user's RemoteUploadChannel for the file's MD5 and then for
/// its bytes range by range (RemoteHashProgress and RemoteReadData answer), writes them to a temporary
/// file, checks the MD5 and moves the file into place. A request that is still
/// unanswered is asked again when the user's channel reopens or the upload is resumed. Uploads keep
/// to the upload speed limit of the system settings.
/// </summary>
public sealed class Uploads(Drive drive, TaskCounts counts, ServerConfig config, ILogger<Uploads> log)
{
    private const ulong ChunkSize = 1 << 20;
    private const uint Md5 = (uint)CloudDriveFile.Types.HashType.Md5;

    private sealed class Upload(string id, string user, string path, ulong size, bool clientHashes)
    {
        public string Id { get; } = id;
        public string User { get; } = user;
        public string Path { get; } = path;
        public ulong Size { get; } = size;
        public bool ClientHashes { get; } = clientHashes;
        public DateTime Added { get; } = DateTime.UtcNow;
        public UploadFileInfo.Types.Status Status { get; set; } = UploadFileInfo.Types.Status.WaitforPreprocessing;
        /// <summary>The status to go back to after a pause.</summary>
        public UploadFileInfo.Types.Status Phase { get; set; } = UploadFileInfo.Types.Status.Preprocessing;
        public string Error { get; set; } = "";
        public ulong Transferred { get; set; }
        public string? Md5 { get; set; }
        public Gate Gate { get; } = new();
        public CancellationTokenSource Cts { get; set; } = new();
        public Task? Worker { get; set; }
        /// <summary>The request sent to the browser that is not answered yet.</summary>
        public RemoteUploadChannelReply? Pending { get; set; }
        public TaskCompletionSource<byte[]>? Data { get; set; }
        public TaskCompletionSource<string>? Hash { get; set; }

        public bool IsTerminal => Status is UploadFileInfo.Types.Status.Finished or UploadFileInfo.Types.Status.Skipped
            or UploadFileInfo.Types.Status.Cancelled or UploadFileInfo.Types.Status.Error or UploadFileInfo.Types.Status.FatalError;
    }

    private readonly ConcurrentDictionary<string, Upload> _uploads = new();
    private readonly ConcurrentDictionary<Channel<RemoteUploadChannelReply>, string> _channels = new();

    private string TempOf(Upload upload) => System.IO.Path.Combine(drive.TempDir, "upload-" + upload.Id);

    public string Start(string user, StartRemoteUploadRequest request)
    {
        var path = Drive.Normalize(request.FilePath);
        Drive.CheckName(Drive.NameOf(path));
        if (Drive.Parent(path) == "/") throw Drive.Invalid("Files are uploaded into a cloud storage's folders");
        var cloud = "/" + Drive.CloudName(path);
        if (drive.Find(cloud) is not DirectoryInfo) throw Drive.NotFound(cloud);
        drive.RequireUnlocked(Drive.Parent(path));
        var upload = new Upload(Guid.NewGuid().ToString("N"), user, path, request.FileSize, request.ClientCanCalculateHashes);
        if (request.KnownHashes.TryGetValue(Md5, out var md5) && !string.IsNullOrEmpty(md5)) upload.Md5 = md5.ToLowerInvariant();
        _uploads[upload.Id] = upload;
        Changed();
        return upload.Id;
    }

    /// <summary>Sends the user's upload requests to one open channel until the call ends.</summary>
    public async Task Channel(string user, IServerStreamWriter<RemoteUploadChannelReply> stream, CancellationToken ct)
    {
        var channel = System.Threading.Channels.Channel.CreateUnbounded<RemoteUploadChannelReply>();
        _channels[channel] = user;
        try
        {
            foreach (var upload in _uploads.Values.Where(u => u.User == user && !u.Gate.IsPaused))
                if (upload.Pending is { } pending) channel.Writer.TryWrite(pending);
            await foreach (var message in channel.Reader.ReadAllAsync(ct))
                await stream.WriteAsync(message, ct);
        }
        catch (OperationCanceledException) { }
        finally
        {
            _channels.TryRemove(channel, out _);
        }
    }

    private void Send(string user, RemoteUploadChannelReply message)
    {
        foreach (var (channel, owner) in _channels)
            if (owner == user) channel.Writer.TryWrite(message);
    }

    private void Ask(Upload upload, RemoteUploadChannelReply request)
    {
        upload.Pending = request;
        Send(upload.User, request);
    }

    private void SetStatus(Upload upload, UploadFileInfo.Types.Status status, string error = "")
    {
        lock (upload)
        {
            upload.Status = status;
            upload.Error = error;
        }
        Send(upload.User, new RemoteUploadChannelReply
        {
            UploadId = upload.Id, StatusChanged = new RemoteUploadStatusChanged { Status = status, ErrorMessage = error },
        });
        Changed();
    }

    private void Changed() => counts.SetUploads(_uploads.Values.Count(u => !u.IsTerminal));

    private Upload Get(string id) =>
        _uploads.TryGetValue(id ?? "", out var upload) ? upload : throw Drive.NotFound($"Upload {id}");

    /// <summary>The bytes of the range the server asked for; answers how many bytes it took.</summary>
    public ulong Data(RemoteReadDataUpload data)
    {
        var upload = Get(data.UploadId);
        if (upload.Pending?.ReadData is not { } asked || asked.Offset != data.Offset || upload.Data is not { } waiting) return 0;
        waiting.TrySetResult(data.Data.ToByteArray());
        return (ulong)data.Data.Length;
    }

    public void HashProgress(RemoteHashProgressUpload progress)
    {
        var upload = Get(progress.UploadId);
        if ((uint)progress.HashType == Md5 && !string.IsNullOrEmpty(progress.HashValue))
            upload.Hash?.TrySetResult(progress.HashValue.ToLowerInvariant());
    }

    public void Pause(IEnumerable<string>? ids)
    {
        foreach (var upload in Select(ids))
        {
            if (upload.IsTerminal) continue;
            upload.Gate.Pause();
            SetStatus(upload, UploadFileInfo.Types.Status.Pause);
        }
    }

    /// <summary>Starts or continues the uploads; one that failed starts over.</summary>
    public void Resume(IEnumerable<string>? ids)
    {
        foreach (var upload in Select(ids))
        {
            if (upload.Status is UploadFileInfo.Types.Status.Error or UploadFileInfo.Types.Status.FatalError)
            {
                upload.Transferred = 0;
                if (upload.Error.StartsWith("MD5", StringComparison.Ordinal)) upload.Md5 = null;
                upload.Worker = null;
            }
            else if (upload.IsTerminal) continue;
            upload.Gate.Resume();
            if (upload.Worker == null)
            {
                upload.Cts = new CancellationTokenSource();
                var ct = upload.Cts.Token;
                upload.Worker = Task.Run(() => Run(upload, ct));
                continue;
            }
            SetStatus(upload, upload.Phase);
            if (upload.Pending is { } pending) Send(upload.User, pending);
        }
    }

    /// <summary>Cancels the uploads that still run, and drops them all from the list.</summary>
    public void Cancel(IEnumerable<string>? ids)
    {
        foreach (var upload in Select(ids))
        {
            _uploads.TryRemove(upload.Id, out _);
            if (upload.IsTerminal) continue;
            upload.Cts.Cancel();
            SetStatus(upload, UploadFileInfo.Types.Status.Cancelled);
        }
        Changed();
    }

    private List<Upload> Select(IEnumerable<string>? ids) =>
        ids == null ? _uploads.Values.ToList() : ids.Select(id => _uploads.GetValueOrDefault(id)).OfType<Upload>().ToList();

    public GetUploadFileListResult List(GetUploadFileListRequest request)
    {
        var matching = _uploads.Values.OrderBy(u => u.Added).Where(u =>
            (string.IsNullOrEmpty(request.Filter) || u.Path.Contains(request.Filter, StringComparison.OrdinalIgnoreCase))
            && (!request.HasStatusFilter || u.Status == request.StatusFilter)
            && (!request.HasOperatorTypeFilter || request.OperatorTypeFilter == UploadFileInfo.Types.OperatorType.RemoteUpload)).ToList();
        var result = new GetUploadFileListResult { TotalCount = (uint)matching.Count };
        IEnumerable<Upload> page = matching;
        if (!request.GetAll && request.ItemsPerPage > 0)
            page = matching.Skip((int)(Math.Max(request.PageNumber, 1) - 1) * (int)request.ItemsPerPage).Take((int)request.ItemsPerPage);
        result.UploadFiles.AddRange(page.Select(u =>
        {
            lock (u)
                return new UploadFileInfo
                {
                    Key = u.Id, SourcePath = Drive.NameOf(u.Path), DestPath = u.Path, Size = u.Size, TransferedBytes = u.Transferred,
                    Status = u.Status, OperatorType = UploadFileInfo.Types.OperatorType.RemoteUpload, ErrorMessage = u.Error,
                };
        }));
        return result;
    }

    private async Task Run(Upload upload, CancellationToken ct)
    {
        var temp = TempOf(upload);
        try
        {
            Directory.CreateDirectory(drive.TempDir);
            if (upload.ClientHashes && upload.Md5 == null)
            {
                upload.Phase = UploadFileInfo.Types.Status.Preprocessing;
                SetStatus(upload, upload.Phase);
                upload.Hash = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                Ask(upload, new RemoteUploadChannelReply { UploadId = upload.Id, HashData = new RemoteHashDataRequest { HashType = Md5 } });
                upload.Md5 = await upload.Hash.Task.WaitAsync(ct);
                upload.Pending = null;
            }
            await upload.Gate.WaitAsync(ct);
            upload.Phase = UploadFileInfo.Types.Status.Transfer;
            SetStatus(upload, upload.Phase);

            using (OpenFiles.Open(upload.Path, "upload"))
            await using (var file = new FileStream(temp, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
            {
                file.SetLength((long)upload.Transferred);
                while (upload.Transferred < upload.Size)
                {
                    await upload.Gate.WaitAsync(ct);
                    var started = Stopwatch.GetTimestamp();
                    var offset = upload.Transferred;
                    upload.Data = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
                    Ask(upload, new RemoteUploadChannelReply
                    {
                        UploadId = upload.Id,
                        ReadData = new RemoteReadDataRequest { Offset = offset, Length = Math.Min(ChunkSize, upload.Size - offset) },
                    });
                    var data = await upload.Data.Task.WaitAsync(ct);
                    upload.Pending = null;
                    if (data.Length == 0) throw new IOException($"The browser sent no data at offset {offset}");
                    var length = (int)Math.Min((ulong)data.Length, upload.Size - offset);
                    file.Position = (long)offset;
                    await file.WriteAsync(data.AsMemory(0, length), ct);
                    SpeedMeter.Upload.Add(length);
                    lock (upload) upload.Transferred = offset + (ulong)length;
                    await SpeedMeter.Throttle(length, SpeedMeter.UploadLimit(config), started, ct);
                }
            }

            if (upload.Md5 != null)
            {
                await using var written = File.OpenRead(temp);
                var md5 = Convert.ToHexStringLower(await MD5.HashDataAsync(written, ct));
                if (md5 != upload.Md5)
                {
                    File.Delete(temp);
                    SetStatus(upload, UploadFileInfo.Types.Status.Error, $"MD5 mismatch: the browser's file is {upload.Md5}, the received one {md5}");
                    return;
                }
            }
            Place(upload, temp);
            SetStatus(upload, UploadFileInfo.Types.Status.Finished);
        }
        catch (OperationCanceledException)
        {
            File.Delete(temp);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or RpcException)
        {
            log.LogWarning("Upload of {Path} failed: {Error}", upload.Path, ex.Message);
            File.Delete(temp);
            SetStatus(upload, UploadFileInfo.Types.Status.Error, ex is RpcException rpc ? rpc.Status.Detail : ex.Message);
        }
        finally
        {
            upload.Pending = null;
        }
    }

    /// <summary>Moves the received file to its path, creating the folders on the way.</summary>
    private void Place(Upload upload, string temp)
    {
        var parent = Drive.Parent(upload.Path);
        drive.RequireUnlocked(parent);
        var firstNew = "";
        for (var p = parent; p != "/" && drive.Find(p) == null; p = Drive.Parent(p)) firstNew = p;
        if (drive.Find(parent) is FileInfo) throw new IOException($"{parent} is a file");
        Directory.CreateDirectory(drive.Disk(parent));
        var existed = drive.Find(upload.Path) != null;
        if (drive.Find(upload.Path) is DirectoryInfo) throw new IOException($"{upload.Path} is a folder");
        File.Move(temp, drive.Disk(upload.Path), true);
        if (firstNew != "") drive.Created(firstNew);
        else if (!existed) drive.Created(upload.Path);
    }
}
