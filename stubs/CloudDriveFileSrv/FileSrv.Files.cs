// Part of the stand-in for the cloud-drive server (see Program.cs): the gRPC service's file RPCs:
// listing, search, folders, rename, move, copy, delete.
using System.Collections.Concurrent;
using CloudDriveSrv.Protos;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

namespace CloudDriveFileSrv;

/// <summary>
/// This part: the files under DataRoot — listing, search, folders, encrypted folders, rename, move,
/// copy (as copy tasks), delete, properties, space — and the FileSystemChange pushes of each change.
/// </summary>
public partial class FileSrv
{
    private const int FilesPerReply = 500;

    /// <summary>The fuzzy flag of the last search behind each "&lt;folder&gt;/[Search]&lt;term&gt;" path.</summary>
    private static readonly ConcurrentDictionary<string, bool> FuzzySearches = new();

    private static Drive DriveOf(ServerCallContext context) => context.GetHttpContext().RequestServices.GetRequiredService<Drive>();

    private static CopyTasks CopyTasksOf(ServerCallContext context) => context.GetHttpContext().RequestServices.GetRequiredService<CopyTasks>();

    /// <summary>Runs a file operation; its expected failures come back as an unsuccessful result.</summary>
    private static FileOperationResult Attempt(Action action)
    {
        try
        {
            action();
            return new FileOperationResult { Success = true };
        }
        catch (RpcException ex) when (ex.StatusCode is not (StatusCode.AlreadyExists or StatusCode.Unauthenticated))
        {
            return new FileOperationResult { ErrorMessage = ex.Status.Detail };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new FileOperationResult { ErrorMessage = ex.Message };
        }
    }

    private static async Task WriteFiles(IEnumerable<CloudDriveFile> files, IServerStreamWriter<SubFilesReply> stream, CancellationToken ct)
    {
        var reply = new SubFilesReply();
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            reply.SubFiles.Add(file);
            if (reply.SubFiles.Count < FilesPerReply) continue;
            await stream.WriteAsync(reply, ct);
            reply = new SubFilesReply();
        }
        if (reply.SubFiles.Count > 0) await stream.WriteAsync(reply, ct);
    }

    public override async Task GetSubFiles(ListSubFileRequest request, IServerStreamWriter<SubFilesReply> responseStream, ServerCallContext context)
    {
        sessions.Require(context);
        var drive = DriveOf(context);
        var path = Drive.Normalize(request.Path);
        // The app shows search results under "<folder>/[Search]<term>"; listing that path searches again, as fuzzy as before.
        if (Drive.NameOf(path).StartsWith("[Search]", StringComparison.Ordinal))
        {
            var term = Drive.NameOf(path)["[Search]".Length..];
            var fuzzy = FuzzySearches.GetValueOrDefault(path);
            await WriteFiles(Search(drive, Drive.Parent(path), term, fuzzy, context.CancellationToken), responseStream, context.CancellationToken);
            return;
        }
        drive.RequireFolder(path);
        drive.RequireUnlocked(path);
        await WriteFiles(drive.Children(path).Select(c => drive.ToFile(c.Path, c.Info)), responseStream, context.CancellationToken);
    }

    public override async Task GetSearchResults(SearchRequest request, IServerStreamWriter<SubFilesReply> responseStream, ServerCallContext context)
    {
        sessions.Require(context);
        var drive = DriveOf(context);
        var path = Drive.Normalize(request.Path);
        drive.RequireFolder(path);
        drive.RequireUnlocked(path);
        if (string.IsNullOrWhiteSpace(request.SearchFor)) throw Invalid("Nothing to search for");
        FuzzySearches[Drive.Combine(path, "[Search]" + request.SearchFor.Trim())] = request.FuzzyMatch;
        await WriteFiles(Search(drive, path, request.SearchFor.Trim(), request.FuzzyMatch, context.CancellationToken), responseStream, context.CancellationToken);
    }

    /// <summary>
    /// Every item under <paramref name="folder"/> whose name contains the term (case-insensitive);
    /// a fuzzy search matches names that hold the term's characters in order. Locked folders are not searched.
    /// </summary>
    private static IEnumerable<CloudDriveFile> Search(Drive drive, string folder, string term, bool fuzzy, CancellationToken ct)
    {
        var pending = new Stack<string>();
        pending.Push(folder);
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var current = pending.Pop();
            if (drive.LockedFolderOf(current) != null) continue;
            foreach (var (path, info) in drive.Children(current))
            {
                if (info is DirectoryInfo) pending.Push(path);
                if (!NameMatches(info.Name, term, fuzzy)) continue;
                var file = drive.ToFile(path, info);
                file.IsSearchResult = true;
                yield return file;
            }
        }
    }

    private static bool NameMatches(string name, string term, bool fuzzy)
    {
        if (!fuzzy) return name.Contains(term, StringComparison.OrdinalIgnoreCase);
        var i = 0;
        foreach (var c in name)
            if (i < term.Length && char.ToLowerInvariant(c) == char.ToLowerInvariant(term[i])) i++;
        return i == term.Length;
    }

    public override Task<CloudDriveFile> FindFileByPath(FindFileByPathRequest request, ServerCallContext context)
    {
        sessions.Require(context);
        var drive = DriveOf(context);
        var path = Drive.Normalize(request.Path);
        if (path != "/") drive.RequireUnlocked(Drive.Parent(path));
        return Task.FromResult(drive.ToFile(path));
    }

    /// <summary>The folder name may hold "/" to create nested folders at once.</summary>
    public override Task<CreateFolderResult> CreateFolder(CreateFolderRequest request, ServerCallContext context)
    {
        sessions.Require(context);
        var drive = DriveOf(context);
        var path = "";
        var result = Attempt(() =>
        {
            var parent = Drive.Normalize(request.ParentPath);
            var names = (request.FolderName ?? "").Trim().Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (names.Length == 0) throw Invalid("The folder name must not be empty");
            foreach (var name in names) Drive.CheckName(name);
            if (parent == "/") throw Invalid("Top-level folders are cloud storages; add one under Cloud storages");
            drive.RequireFolder(parent);
            drive.RequireUnlocked(parent);
            path = names.Aggregate(parent, Drive.Combine);
            if (drive.Find(path) != null) throw Invalid($"{path} already exists");
            var first = Drive.Combine(parent, names[0]);
            var firstExisted = drive.Find(first) != null;
            Directory.CreateDirectory(drive.Disk(path));
            drive.Created(firstExisted ? path : first);
        });
        var reply = new CreateFolderResult { Result = result };
        if (result.Success) reply.FolderCreated = drive.ToFile(path);
        return Task.FromResult(reply);
    }

    public override Task<CreateFolderResult> CreateEncryptedFolder(CreateEncryptedFolderRequest request, ServerCallContext context)
    {
        sessions.Require(context);
        var drive = DriveOf(context);
        var path = "";
        var result = Attempt(() =>
        {
            var parent = Drive.Normalize(request.ParentPath);
            var name = (request.FolderName ?? "").Trim();
            Drive.CheckName(name);
            if (string.IsNullOrEmpty(request.Password)) throw Invalid("A password is required");
            if (parent == "/") throw Invalid("Top-level folders are cloud storages; add one under Cloud storages");
            drive.RequireFolder(parent);
            drive.RequireUnlocked(parent);
            path = Drive.Combine(parent, name);
            if (drive.Find(path) != null) throw Invalid($"{path} already exists");
            Directory.CreateDirectory(drive.Disk(path));
            drive.Encrypt(path, request.Password);
            drive.Created(path);
        });
        var reply = new CreateFolderResult { Result = result };
        if (result.Success) reply.FolderCreated = drive.ToFile(path);
        return Task.FromResult(reply);
    }

    public override Task<FileOperationResult> UnlockEncryptedFile(UnlockEncryptedFileRequest request, ServerCallContext context)
    {
        sessions.Require(context);
        var drive = DriveOf(context);
        return Task.FromResult(Attempt(() =>
        {
            var path = Drive.Normalize(request.Path);
            drive.RequireFolder(path);
            if (!drive.IsEncrypted(path)) throw Invalid($"{path} is not an encrypted folder");
            if (!drive.Unlock(path, request.Password)) throw Invalid("Wrong password");
        }));
    }

    public override Task<FileOperationResult> LockEncryptedFile(FileRequest request, ServerCallContext context)
    {
        sessions.Require(context);
        var drive = DriveOf(context);
        return Task.FromResult(Attempt(() =>
        {
            var path = Drive.Normalize(request.Path);
            drive.RequireFolder(path);
            if (!drive.IsEncrypted(path)) throw Invalid($"{path} is not an encrypted folder");
            drive.Lock(path);
        }));
    }

    public override Task<FileOperationResult> RenameFile(RenameFileRequest request, ServerCallContext context)
    {
        sessions.Require(context);
        var drive = DriveOf(context);
        return Task.FromResult(Attempt(() =>
        {
            var path = Drive.Normalize(request.TheFilePath);
            var name = (request.NewName ?? "").Trim();
            Drive.CheckName(name);
            if (path == "/" || Drive.IsCloudRoot(path)) throw Invalid("A cloud storage is renamed under Cloud storages");
            var info = drive.Require(path);
            drive.RequireUnlocked(Drive.Parent(path));
            var newPath = Drive.Combine(Drive.Parent(path), name);
            if (newPath == path) return;
            if (drive.Find(newPath) != null && !string.Equals(newPath, path, StringComparison.OrdinalIgnoreCase))
                throw Invalid($"{name} already exists");
            MoveOnDisk(drive, info, newPath);
            drive.Renamed(path, newPath);
        }));
    }

    private static void MoveOnDisk(Drive drive, FileSystemInfo info, string newPath)
    {
        if (info is DirectoryInfo) Directory.Move(info.FullName, drive.Disk(newPath));
        else File.Move(info.FullName, drive.Disk(newPath), true);
    }

    /// <summary>
    /// The source paths that clash with an item of the destination; without a conflict policy the
    /// request fails with AlreadyExists naming them, which the app answers with a policy.
    /// </summary>
    private static void CheckConflicts(Drive drive, List<string> sources, string dest, bool hasPolicy)
    {
        if (hasPolicy) return;
        var clashes = sources.Where(s => drive.Find(Drive.Combine(dest, Drive.NameOf(s))) != null).Select(Drive.NameOf).ToList();
        if (clashes.Count > 0)
            throw new RpcException(new Status(StatusCode.AlreadyExists, $"Already in {dest}: {string.Join(", ", clashes)}"));
    }

    /// <summary>The destination folder and the sources of a move or copy, checked.</summary>
    private static (string Dest, List<string> Sources) MoveCopyPaths(Drive drive, IEnumerable<string> paths, string destPath, string verb)
    {
        var dest = Drive.Normalize(destPath);
        if (dest == "/") throw Invalid($"Items can't be {verb} to the root; choose a folder of a cloud storage");
        drive.RequireFolder(dest);
        drive.RequireUnlocked(dest);
        var sources = paths.Select(Drive.Normalize).Distinct().ToList();
        if (sources.Count == 0) throw Invalid("Nothing to do");
        foreach (var source in sources)
        {
            if (source == "/" || Drive.IsCloudRoot(source)) throw Invalid($"A cloud storage can't be {verb}");
            drive.Require(source);
            drive.RequireUnlocked(source);
            if (Drive.IsWithin(dest, source)) throw Invalid($"{source} can't be {verb} into itself");
        }
        return (dest, sources);
    }

    public override async Task<FileOperationResult> MoveFile(MoveFileRequest request, ServerCallContext context)
    {
        sessions.Require(context);
        var drive = DriveOf(context);
        var tasks = CopyTasksOf(context);
        string dest = "";
        List<string> sources = [];
        var checkedPaths = Attempt(() => (dest, sources) = MoveCopyPaths(drive, request.TheFilePaths, request.DestPath, "moved"));
        if (!checkedPaths.Success) return checkedPaths;
        sources.RemoveAll(s => Drive.Parent(s) == dest);
        CheckConflicts(drive, sources, dest, request.HasConflictPolicy);

        var policy = request.ConflictPolicy;
        foreach (var source in sources)
        {
            var name = Drive.NameOf(source);
            var target = Drive.Combine(dest, name);
            var info = drive.Require(source);
            var existing = drive.Find(target);
            var result = Attempt(() =>
            {
                if (existing == null)
                {
                    MoveOnDisk(drive, info, target);
                    drive.Renamed(source, target);
                    return;
                }
                var bothFolders = info is DirectoryInfo && existing is DirectoryInfo;
                switch (policy)
                {
                    case MoveFileRequest.Types.ConflictPolicy.Rename:
                        target = Drive.Combine(dest, drive.FreeName(dest, name));
                        MoveOnDisk(drive, info, target);
                        drive.Renamed(source, target);
                        return;
                    case MoveFileRequest.Types.ConflictPolicy.Skip when !(bothFolders && request.HandleConflictRecursively):
                        return;
                    case MoveFileRequest.Types.ConflictPolicy.Overwrite when !(bothFolders && request.HandleConflictRecursively):
                        if (existing is DirectoryInfo dir) dir.Delete(true); else existing.Delete();
                        drive.Deleted(target);
                        MoveOnDisk(drive, info, target);
                        drive.Renamed(source, target);
                        return;
                }
            });
            if (!result.Success) return result;
            if (existing != null && info is DirectoryInfo && existing is DirectoryInfo && request.HandleConflictRecursively
                && policy != MoveFileRequest.Types.ConflictPolicy.Rename)
            {
                var merge = await tasks.Merge(source, target, policy);
                if (merge.Status == MergeTask.Types.TaskStatus.Failed)
                    return new FileOperationResult { ErrorMessage = merge.ErrorMessage };
            }
        }
        return new FileOperationResult { Success = true };
    }

    /// <summary>Each source becomes one copy task that copies in the background.</summary>
    public override Task<FileOperationResult> CopyFile(CopyFileRequest request, ServerCallContext context)
    {
        sessions.Require(context);
        var drive = DriveOf(context);
        var tasks = CopyTasksOf(context);
        string dest = "";
        List<string> sources = [];
        var checkedPaths = Attempt(() => (dest, sources) = MoveCopyPaths(drive, request.TheFilePaths, request.DestPath, "copied"));
        if (!checkedPaths.Success) return Task.FromResult(checkedPaths);
        CheckConflicts(drive, sources, dest, request.HasConflictPolicy);

        var policy = request.HasConflictPolicy ? request.ConflictPolicy : MoveFileRequest.Types.ConflictPolicy.Overwrite;
        foreach (var source in sources)
        {
            var name = Drive.NameOf(source);
            var target = Drive.Combine(dest, name);
            var existing = drive.Find(target);
            if (existing != null)
            {
                var bothFolders = existing is DirectoryInfo && drive.Find(source) is DirectoryInfo;
                if (policy == MoveFileRequest.Types.ConflictPolicy.Rename || source == target)
                    target = Drive.Combine(dest, drive.FreeName(dest, name));
                else if (policy == MoveFileRequest.Types.ConflictPolicy.Skip && !(bothFolders && request.HandleConflictRecursively))
                    continue;
            }
            tasks.Add(source, target, policy);
        }
        return Task.FromResult(new FileOperationResult { Success = true });
    }

    public override Task<FileOperationResult> DeleteFiles(MultiFileRequest request, ServerCallContext context) =>
        Delete(context, request.Path, false);

    public override Task<FileOperationResult> DeleteFilesPermanently(MultiFileRequest request, ServerCallContext context) =>
        Delete(context, request.Path, true);

    /// <summary>Moves the items to the trash, or deletes them for good.</summary>
    private Task<FileOperationResult> Delete(ServerCallContext context, IEnumerable<string> paths, bool permanently)
    {
        sessions.Require(context);
        var drive = DriveOf(context);
        return Task.FromResult(Attempt(() =>
        {
            var list = paths.Select(Drive.Normalize).Distinct().ToList();
            if (list.Count == 0) throw Invalid("Nothing to delete");
            foreach (var path in list)
                if (path == "/" || Drive.IsCloudRoot(path)) throw Invalid("A cloud storage is removed under Cloud storages");
            foreach (var path in list)
            {
                if (drive.Find(path) is not { } info) continue;
                if (permanently)
                {
                    if (info is DirectoryInfo dir) dir.Delete(true); else info.Delete();
                }
                else
                {
                    var bin = Path.Combine(drive.TrashRoot, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8]);
                    Directory.CreateDirectory(bin);
                    var trashed = Path.Combine(bin, info.Name);
                    if (info is DirectoryInfo) Directory.Move(info.FullName, trashed); else File.Move(info.FullName, trashed);
                }
                drive.Deleted(path);
            }
        }));
    }

    /// <summary>The number of files and their total size at or under the path; a locked folder's contents are not counted.</summary>
    public override Task<FileDetailProperties> GetFileDetailProperties(FileRequest request, ServerCallContext context)
    {
        sessions.Require(context);
        var drive = DriveOf(context);
        var path = Drive.Normalize(request.Path);
        var result = new FileDetailProperties();
        var folders = new Stack<string>();
        if (drive.Require(path) is FileInfo file) (result.TotalFileCount, result.TotalSize) = (1, file.Length);
        else folders.Push(path);
        while (folders.Count > 0)
        {
            var folder = folders.Pop();
            if (drive.LockedFolderOf(folder) != null) continue;
            foreach (var (child, info) in drive.Children(folder))
            {
                if (info is FileInfo f) (result.TotalFileCount, result.TotalSize) = (result.TotalFileCount + 1, result.TotalSize + f.Length);
                else folders.Push(child);
            }
        }
        return Task.FromResult(result);
    }

    /// <summary>Used: the real size of the path's cloud folder; free: what the disk holding it has left.</summary>
    public override Task<SpaceInfo> GetSpaceInfo(FileRequest request, ServerCallContext context)
    {
        sessions.Require(context);
        var drive = DriveOf(context);
        var path = Drive.Normalize(request.Path);
        drive.Require(path);
        var cloud = new DirectoryInfo(drive.Disk("/" + Drive.CloudName(path)));
        var used = cloud.EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 }).Sum(f => f.Length);
        var free = new DriveInfo(cloud.ResolveLinkTarget(true)?.FullName ?? cloud.FullName).AvailableFreeSpace;
        return Task.FromResult(new SpaceInfo { TotalSpace = used + free, FreeSpace = free, UsedSpace = used });
    }

    /// <summary>
    /// The path of the /static download URL; the app fills in {SCHEME}, {HOST} and {PREVIEW}. The
    /// caller's token rides along so that the browser can open the URL without headers.
    /// </summary>
    public override Task<DownloadUrlPathInfo> GetDownloadUrlPath(GetDownloadUrlPathRequest request, ServerCallContext context)
    {
        sessions.Require(context);
        var drive = DriveOf(context);
        var path = Drive.Normalize(request.Path);
        if (drive.Require(path) is not FileInfo) throw Invalid($"{path} is not a file");
        var token = context.RequestHeaders.GetValue("authorization")?[7..].Trim() ?? "";
        var escaped = string.Join('/', path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString));
        return Task.FromResult(new DownloadUrlPathInfo
        {
            DownloadUrlPath = $"/static/{{SCHEME}}/{{HOST}}/{{PREVIEW}}/{escaped}?token={Uri.EscapeDataString(token)}",
        });
    }
}
