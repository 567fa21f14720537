// Part of the stand-in for the cloud-drive server (see Program.cs): the gRPC service's
// offline-download and shared-link RPCs.
using System.Collections.Concurrent;
using CloudDriveSrv.Protos;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

namespace CloudDriveFileSrv;

/// <summary>This part: offline downloads into a folder, and shared links added to a folder.</summary>
public partial class FileSrv
{
    /// <summary>The shared links added so far: the link, its password and the folder made for it.</summary>
    private static readonly ConcurrentQueue<(string Url, string Password, string Folder)> SharedLinks = new();

    private static OfflineDownloads OfflineOf(ServerCallContext context) => context.GetHttpContext().RequestServices.GetRequiredService<OfflineDownloads>();

    private static string OfflinePath(string? path) => string.IsNullOrEmpty(path) ? "/" : Drive.Normalize(path);

    public override Task<FileOperationResult> AddOfflineFiles(AddOfflineFileRequest request, ServerCallContext context)
    {
        sessions.Require(context);
        var drive = DriveOf(context);
        return Task.FromResult(Attempt(() =>
        {
            var folder = Drive.Normalize(request.ToFolder);
            if (folder == "/") throw Invalid("Choose a folder of a cloud storage");
            drive.RequireFolder(folder);
            drive.RequireUnlocked(folder);
            OfflineOf(context).Add(request.Urls, folder);
        }));
    }

    public override Task<OfflineFileListAllResult> ListAllOfflineFiles(OfflineFileListAllRequest request, ServerCallContext context)
    {
        sessions.Require(context);
        var offline = OfflineOf(context);
        var path = OfflinePath(request.Path);
        var files = offline.In(path);
        var page = Math.Max(request.Page, 1);
        var result = new OfflineFileListAllResult
        {
            Status = new OfflineStatus { Total = (uint)offline.Quota, Quota = (uint)Math.Max(0, offline.Quota - offline.CountIn(path)) },
            PageCount = (uint)Math.Max(1, (files.Count + OfflineDownloads.PageSize - 1) / OfflineDownloads.PageSize),
            PageRowCount = OfflineDownloads.PageSize, TotalCount = (uint)files.Count,
        };
        result.OfflineFiles.AddRange(files.Skip((int)((page - 1) * OfflineDownloads.PageSize)).Take((int)OfflineDownloads.PageSize));
        return Task.FromResult(result);
    }

    public override Task<OfflineQuotaInfo> GetOfflineQuotaInfo(OfflineQuotaRequest request, ServerCallContext context)
    {
        sessions.Require(context);
        var offline = OfflineOf(context);
        var path = OfflinePath(request.Path);
        return Task.FromResult(new OfflineQuotaInfo { Total = offline.Quota, Left = Math.Max(0, offline.Quota - offline.CountIn(path)) });
    }

    public override Task<Empty> ClearOfflineFiles(ClearOfflineFileRequest request, ServerCallContext context)
    {
        sessions.Require(context);
        var offline = OfflineOf(context);
        var matching = offline.In(OfflinePath(request.Path)).Where(f => request.Filter switch
        {
            ClearOfflineFileRequest.Types.Filter.Finished => f.Status == OfflineFileStatus.OfflineFinished,
            ClearOfflineFileRequest.Types.Filter.Error => f.Status == OfflineFileStatus.OfflineError,
            ClearOfflineFileRequest.Types.Filter.Downloading => f.Status is OfflineFileStatus.OfflineDownloading or OfflineFileStatus.OfflineInit,
            _ => true,
        });
        offline.Remove(matching, request.DeleteFiles);
        return Task.FromResult(new Empty());
    }

    public override Task<Empty> RestartOfflineTask(RestartOfflineFileRequest request, ServerCallContext context)
    {
        sessions.Require(context);
        OfflineOf(context).Restart(request.InfoHash);
        return Task.FromResult(new Empty());
    }

    public override Task<FileOperationResult> RemoveOfflineFiles(RemoveOfflineFilesRequest request, ServerCallContext context)
    {
        sessions.Require(context);
        var offline = OfflineOf(context);
        offline.Remove(offline.In(OfflinePath(request.Path)).Where(f => request.InfoHashes.Contains(f.InfoHash)), request.DeleteFiles);
        return Task.FromResult(new FileOperationResult { Success = true });
    }

    /// <summary>Another user's shared files can't be had here: the link is recorded and its folder created.</summary>
    public override Task<Empty> AddSharedLink(AddSharedLinkRequest request, ServerCallContext context)
    {
        sessions.Require(context);
        var drive = DriveOf(context);
        if (!Uri.TryCreate(request.SharedLinkUrl, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            throw Invalid("The shared link must be an http or https URL");
        var parent = Drive.Normalize(request.ToFolder);
        if (parent == "/") throw Invalid("Choose a folder of a cloud storage");
        drive.RequireFolder(parent);
        drive.RequireUnlocked(parent);
        var name = Uri.UnescapeDataString(uri.Segments.LastOrDefault()?.Trim('/') ?? "");
        if (name is "" or "." or ".." || name.IndexOfAny(['/', '\\', '\0']) >= 0) name = uri.Host;
        var folder = Drive.Combine(parent, drive.FreeName(parent, name));
        Directory.CreateDirectory(drive.Disk(folder));
        SharedLinks.Enqueue((request.SharedLinkUrl, request.SharedPassword, folder));
        drive.Created(folder);
        return Task.FromResult(new Empty());
    }
}
