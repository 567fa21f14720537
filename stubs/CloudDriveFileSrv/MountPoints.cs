// Part of the stand-in for the cloud-drive server (see Program.cs): the stored mount points.
using CloudDriveSrv.Protos;

namespace CloudDriveFileSrv;

/// <summary>The stored mount points and whether each is mounted (mounting itself is a device's work: plain).</summary>
public sealed class MountPoints
{
    public object Lock { get; } = new();
    public List<MountPoint> List { get; } = new();

    public MountPoint? Find(string mountPoint) => List.FirstOrDefault(m => m.MountPoint_ == mountPoint);

    public static MountPoint Of(MountOption option) => new()
    {
        MountPoint_ = option.MountPoint.Trim(), SourceDir = option.SourceDir, LocalMount = option.LocalMount,
        ReadOnly = option.ReadOnly, AutoMount = option.AutoMount, Uid = option.Uid, Gid = option.Gid,
        Permissions = option.Permissions,
    };
}
