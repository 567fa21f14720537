// Part of the stand-in for the cloud-drive server (see Program.cs): the gRPC service's mount-point,
// local-folder and device sign-out RPCs.
using CloudDriveSrv.Protos;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

namespace CloudDriveFileSrv;

/// <summary>
/// This part: mount points (stored; Mount and Unmount flip the state), this machine's folders for
/// the pickers, and signing a device out.
/// </summary>
public partial class FileSrv
{
    private MountPoints Mounts(ServerCallContext context)
    {
        sessions.Require(context);
        return Service<MountPoints>(context);
    }

    private static MountPointResult MountFailed(string reason) => new() { Success = false, FailReason = reason };

    /// <summary>The refusal for an option that can't be stored, or null.</summary>
    private string? CheckMountOption(MountPoints mounts, MountOption option, string? replacing)
    {
        if (string.IsNullOrWhiteSpace(option.Name)) return "A name is required";
        if (string.IsNullOrWhiteSpace(option.MountPoint)) return "A mount point is required";
        if (string.IsNullOrWhiteSpace(option.SourceDir)) return "A source folder is required";
        var source = Path.GetFullPath(Path.Combine(store.DataRoot, AppPath(option.SourceDir).TrimStart('/')));
        if (!Directory.Exists(source)) return "The source folder does not exist";
        var mountPoint = option.MountPoint.Trim();
        if (mountPoint != replacing && mounts.Find(mountPoint) != null) return "The mount point is already used";
        return null;
    }

    public override Task<GetMountPointsResult> GetMountPoints(Empty request, ServerCallContext context)
    {
        var mounts = Mounts(context);
        var result = new GetMountPointsResult();
        lock (mounts.Lock) result.MountPoints.AddRange(mounts.List.Select(m => m.Clone()));
        return Task.FromResult(result);
    }

    public override Task<MountPointResult> AddMountPoint(MountOption request, ServerCallContext context)
    {
        var mounts = Mounts(context);
        lock (mounts.Lock)
        {
            if (CheckMountOption(mounts, request, null) is { } refused) return Task.FromResult(MountFailed(refused));
            mounts.List.Add(MountPoints.Of(request));
        }
        log.LogInformation("Mount point {MountPoint} added for {Source}", request.MountPoint, request.SourceDir);
        return Task.FromResult(new MountPointResult { Success = true });
    }

    public override Task<MountPointResult> UpdateMountPoint(UpdateMountPointRequest request, ServerCallContext context)
    {
        var mounts = Mounts(context);
        lock (mounts.Lock)
        {
            if (mounts.Find(request.MountPoint) is not { } mount) return Task.FromResult(MountFailed("No such mount point"));
            if (mount.IsMounted) return Task.FromResult(MountFailed("Unmount it before changing it"));
            var option = request.NewMountOption ?? new MountOption();
            if (CheckMountOption(mounts, option, request.MountPoint) is { } refused) return Task.FromResult(MountFailed(refused));
            mounts.List[mounts.List.IndexOf(mount)] = MountPoints.Of(option);
        }
        return Task.FromResult(new MountPointResult { Success = true });
    }

    public override Task<MountPointResult> RemoveMountPoint(MountPointRequest request, ServerCallContext context)
    {
        var mounts = Mounts(context);
        lock (mounts.Lock)
        {
            if (mounts.Find(request.MountPoint) is not { } mount) return Task.FromResult(MountFailed("No such mount point"));
            if (mount.IsMounted) return Task.FromResult(MountFailed("Unmount it before removing it"));
            mounts.List.Remove(mount);
        }
        log.LogInformation("Mount point {MountPoint} removed", request.MountPoint);
        return Task.FromResult(new MountPointResult { Success = true });
    }

    private Task<MountPointResult> SetMounted(MountPointRequest request, ServerCallContext context, bool mounted)
    {
        var mounts = Mounts(context);
        lock (mounts.Lock)
        {
            if (mounts.Find(request.MountPoint) is not { } mount) return Task.FromResult(MountFailed("No such mount point"));
            // Only the stored flag changes in this stub: nothing is mounted on or unmounted from
            // this machine, unlike the real server, which mounts the drive at the mount point.
            mount.IsMounted = mounted;
            mount.FailReason = "";
        }
        log.LogInformation("{MountPoint} {State}", request.MountPoint, mounted ? "mounted" : "unmounted");
        return Task.FromResult(new MountPointResult { Success = true });
    }

    public override Task<MountPointResult> Mount(MountPointRequest request, ServerCallContext context) =>
        SetMounted(request, context, true);

    public override Task<MountPointResult> Unmount(MountPointRequest request, ServerCallContext context) =>
        SetMounted(request, context, false);

    /// <summary>Local and network mounts are a Windows distinction, as are drive letters.</summary>
    public override Task<BoolResult> CanMountBothLocalAndCloud(Empty request, ServerCallContext context)
    {
        sessions.Require(context);
        return Task.FromResult(new BoolResult { Result = OperatingSystem.IsWindows() });
    }

    public override Task<HasDriveLettersResult> HasDriveLetters(Empty request, ServerCallContext context)
    {
        sessions.Require(context);
        return Task.FromResult(new HasDriveLettersResult { HasDriveLetters = OperatingSystem.IsWindows() });
    }

    /// <summary>The full paths of a folder of this machine ("/" or blank: the root; with drive letters, the drives).</summary>
    public override async Task LocalGetSubFiles(LocalGetSubFilesRequest request, IServerStreamWriter<LocalGetSubFilesResult> responseStream, ServerCallContext context)
    {
        sessions.Require(context);
        var parent = request.ParentFolder?.Trim() ?? "";
        IEnumerable<string> entries;
        if (parent is "" or "/" && OperatingSystem.IsWindows())
            entries = DriveInfo.GetDrives().Where(d => d.IsReady).Select(d => d.Name);
        else
        {
            parent = parent == "" ? "/" : parent;
            if (!Path.IsPathFullyQualified(parent) || !Directory.Exists(parent))
                throw new RpcException(new Status(StatusCode.NotFound, "Folder not found: " + parent));
            var options = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = 0 };
            entries = (request.FolderOnly
                    ? Directory.EnumerateDirectories(parent, "*", options)
                    : Directory.EnumerateFileSystemEntries(parent, "*", options))
                .Order(StringComparer.Ordinal);
        }
        foreach (var chunk in entries.Chunk(200))
        {
            var reply = new LocalGetSubFilesResult();
            reply.SubFiles.AddRange(chunk);
            await responseStream.WriteAsync(reply);
        }
    }

    /// <summary>Ends that session of the signed-in user: its push streams get ForceExit, its next call is refused.</summary>
    public override Task<Empty> KickoutDevice(DeviceRequest request, ServerCallContext context)
    {
        var user = sessions.Require(context).User;
        if (sessions.All.FirstOrDefault(s => s.Id == request.DeviceId && s.User == user) is not { } session)
            throw new RpcException(new Status(StatusCode.NotFound, "No such device"));
        sessions.End(session.Id);
        push.ForceExit(session.Id);
        log.LogInformation("Device {Device} of {User} signed out", session.Id, user);
        return Task.FromResult(new Empty());
    }
}
