// Part of the stand-in for the cloud-drive server (see Program.cs): the files under DataRoot as the
// app sees them, encrypted folders and the trash.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using CloudDriveSrv.Protos;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

namespace CloudDriveFileSrv;

/// <summary>
/// The files under DataRoot as the app sees them: app paths are "/" + the path relative to DataRoot,
/// each top-level folder is one cloud storage. Deleted items go to the trash folder under StateDir.
/// An encrypted folder holds a marker file with its password hash; it stays locked (not listed)
/// until unlocked with the password.
/// </summary>
public sealed class Drive(Store store, PushHub push, CloudApis clouds, ServerConfig config)
{
    public const string EncryptedMarker = ".clouddrive-encrypted";

    private readonly ConcurrentDictionary<string, byte> _unlocked = new();

    public string Root => store.DataRoot;
    public string TrashRoot => config.InState("trash");

    /// <summary>Where transfers keep their partial files: the temp file location of the system settings.</summary>
    public string TempDir
    {
        get
        {
            lock (config.Lock)
            {
                var location = config.Settings.TempFileLocation;
                return string.IsNullOrWhiteSpace(location) ? config.InState("temp") : config.InState(location);
            }
        }
    }

    public static RpcException NotFound(string path) => new(new Status(StatusCode.NotFound, $"{path} not found"));
    public static RpcException Invalid(string message) => new(new Status(StatusCode.InvalidArgument, message));

    /// <summary>"/a//b/" → "/a/b"; ".." and "." segments are refused.</summary>
    public static string Normalize(string? path)
    {
        var parts = (path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Any(p => p is "." or ".." || p.Contains('\\') || p.Contains('\0'))) throw Invalid($"Invalid path: {path}");
        return "/" + string.Join('/', parts);
    }

    public static string Parent(string path)
    {
        var i = path.LastIndexOf('/');
        return i <= 0 ? "/" : path[..i];
    }

    public static string NameOf(string path) => path[(path.LastIndexOf('/') + 1)..];

    public static string Combine(string folder, string name) => folder == "/" ? "/" + name : folder + "/" + name;

    /// <summary>The top-level folder (the cloud) of a path, or "" for the root.</summary>
    public static string CloudName(string path) => path.Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";

    public static bool IsCloudRoot(string path) => path != "/" && Parent(path) == "/";

    /// <summary>True when <paramref name="path"/> is <paramref name="folder"/> or lies under it.</summary>
    public static bool IsWithin(string path, string folder) =>
        path == folder || folder == "/" || path.StartsWith(folder + "/", StringComparison.Ordinal);

    public static void CheckName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) throw Invalid("The name must not be empty");
        if (name is "." or ".." || name.IndexOfAny(['/', '\\', '\0']) >= 0 || name == EncryptedMarker)
            throw Invalid($"Invalid name: {name}");
        if (Encoding.UTF8.GetByteCount(name) > 255) throw Invalid("The name is too long");
    }

    /// <summary>The disk path of a normalized app path.</summary>
    public string Disk(string path) =>
        path == "/" ? Root : Path.Combine(Root, path[1..].Replace('/', Path.DirectorySeparatorChar));

    /// <summary>The file or folder at an app path, or null.</summary>
    public FileSystemInfo? Find(string path)
    {
        var disk = Disk(path);
        if (Directory.Exists(disk)) return new DirectoryInfo(disk);
        if (path != "/" && !IsCloudRoot(path) && File.Exists(disk) && NameOf(path) != EncryptedMarker) return new FileInfo(disk);
        return null;
    }

    public FileSystemInfo Require(string path) => Find(path) ?? throw NotFound(path);

    public DirectoryInfo RequireFolder(string path) =>
        Require(path) as DirectoryInfo ?? throw Invalid($"{path} is not a folder");

    /// <summary>The entries of a folder as app paths: the clouds at the root, else files and folders.</summary>
    public IEnumerable<(string Path, FileSystemInfo Info)> Children(string folder)
    {
        var dir = new DirectoryInfo(Disk(folder));
        IEnumerable<FileSystemInfo> entries = folder == "/"
            ? dir.EnumerateDirectories().Where(d => !d.Name.StartsWith('.'))
            : dir.EnumerateFileSystemInfos();
        return entries.Where(e => e.Name != EncryptedMarker)
            .OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
            .Select(e => (Combine(folder, e.Name), e));
    }

    public CloudDriveFile ToFile(string path, FileSystemInfo info)
    {
        var isDir = info is DirectoryInfo;
        var cloud = CloudName(path);
        var encrypted = isDir && IsEncrypted(path);
        var file = new CloudDriveFile
        {
            Id = path,
            Name = path == "/" ? "/" : info.Name,
            FullPathName = path,
            Size = info is FileInfo f ? f.Length : 0,
            FileType = isDir ? CloudDriveFile.Types.FileType.Directory : CloudDriveFile.Types.FileType.File,
            CreateTime = Timestamp.FromDateTime(info.CreationTimeUtc),
            WriteTime = Timestamp.FromDateTime(info.LastWriteTimeUtc),
            AccessTime = Timestamp.FromDateTime(info.LastAccessTimeUtc),
            IsDirectory = isDir,
            IsCloudRoot = IsCloudRoot(path),
            HasDetailProperties = path != "/",
            CanLock = encrypted && IsUnlocked(path),
            FileEncryptionType = !encrypted ? CloudDriveFile.Types.FileEncryptionType.None
                : IsUnlocked(path) ? CloudDriveFile.Types.FileEncryptionType.Unlocked : CloudDriveFile.Types.FileEncryptionType.Encrypted,
            CanSearch = isDir,
            CanAddShareLink = isDir && path != "/",
            CanDeletePermanently = path != "/" && !IsCloudRoot(path),
            CanOfflineDownload = isDir && path != "/",
            SupportOfflineDownloadManagement = isDir && path != "/",
        };
        if (cloud != "") file.CloudAPI = CloudOf(cloud);
        return file;
    }

    public CloudDriveFile ToFile(string path) => ToFile(path, Require(path));

    /// <summary>The cloud storage that a top-level folder stands for: its recorded login, else a plain local cloud.</summary>
    public CloudAPI CloudOf(string cloud)
    {
        CloudApis.Entry? entry;
        lock (clouds.Lock) clouds.Entries.TryGetValue(cloud, out entry);
        return new CloudAPI
        {
            Name = entry?.Name ?? CloudApis.LocalName, UserName = entry?.UserName ?? cloud, Path = "/" + cloud, SupportHttpDownload = true,
        };
    }

    /// <summary>A name that is free in <paramref name="folder"/>: "a.txt", "a (1).txt", "a (2).txt"…</summary>
    public string FreeName(string folder, string name)
    {
        var stem = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        var candidate = name;
        for (var i = 1; Find(Combine(folder, candidate)) != null; i++) candidate = $"{stem} ({i}){ext}";
        return candidate;
    }

    // ---- encrypted folders ----

    public bool IsEncrypted(string folder) => folder != "/" && File.Exists(Path.Combine(Disk(folder), EncryptedMarker));

    public bool IsUnlocked(string folder) => _unlocked.ContainsKey(folder);

    /// <summary>The nearest encrypted folder at or above <paramref name="path"/> that is locked, or null.</summary>
    public string? LockedFolderOf(string path)
    {
        for (var p = path; p != "/"; p = Parent(p))
            if (IsEncrypted(p) && !IsUnlocked(p)) return p;
        return null;
    }

    /// <summary>Throws PermissionDenied when the path lies in a locked encrypted folder.</summary>
    public void RequireUnlocked(string path)
    {
        if (LockedFolderOf(path) is { } locked)
            throw new RpcException(new Status(StatusCode.PermissionDenied, $"{locked} is encrypted and locked; unlock it with its password"));
    }

    public void Encrypt(string folder, string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        File.WriteAllText(Path.Combine(Disk(folder), EncryptedMarker),
            Convert.ToHexString(salt) + ":" + Convert.ToHexString(Hash(salt, password)));
        _unlocked[folder] = 0;
    }

    public bool Unlock(string folder, string password)
    {
        var parts = File.ReadAllText(Path.Combine(Disk(folder), EncryptedMarker)).Trim().Split(':');
        var ok = parts.Length == 2 && CryptographicOperations.FixedTimeEquals(
            Hash(Convert.FromHexString(parts[0]), password), Convert.FromHexString(parts[1]));
        if (ok) _unlocked[folder] = 0;
        return ok;
    }

    public void Lock(string folder) => _unlocked.TryRemove(folder, out _);

    private static byte[] Hash(byte[] salt, string password) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password ?? ""), salt, 100_000, HashAlgorithmName.SHA256, 32);

    // ---- changes pushed to the app ----

    public void Created(string path)
    {
        if (Find(path) is not { } info) return;
        Send(new FileSystemChange { ChangeType = FileSystemChange.Types.ChangeType.Create, Path = path, TheFile = ToFile(path, info) });
    }

    public void Deleted(string path) =>
        Send(new FileSystemChange { ChangeType = FileSystemChange.Types.ChangeType.Delete, Path = path });

    public void Renamed(string path, string newPath)
    {
        var change = new FileSystemChange { ChangeType = FileSystemChange.Types.ChangeType.Rename, Path = path, NewPath = newPath };
        if (Find(newPath) is { } info) change.TheFile = ToFile(newPath, info);
        Send(change);
    }

    private void Send(FileSystemChange change) => push.Send(new CloudDrivePushMessage
    {
        MessageType = CloudDrivePushMessage.Types.MessageType.FileSystemChange, FileSystemChange = change,
    });
}
