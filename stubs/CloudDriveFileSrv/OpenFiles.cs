// Part of the stand-in for the cloud-drive server (see Program.cs): the list of files it holds open
// right now.
using System.Collections.Concurrent;
using CloudDriveSrv.Protos;
using Google.Protobuf.WellKnownTypes;

namespace CloudDriveFileSrv;

/// <summary>The files the stand-in holds open right now (downloads, uploads, copies, written files).</summary>
public static class OpenFiles
{
    private static readonly ConcurrentDictionary<Handle, byte> Handles = new();

    public sealed class Handle(OpenFileHandle info) : IDisposable
    {
        public OpenFileHandle Info { get; } = info;
        public void Dispose() => Handles.TryRemove(this, out _);
    }

    /// <summary>Records an open file until the returned handle is disposed.</summary>
    public static Handle Open(string path, string command, bool isDirectory = false)
    {
        var handle = new Handle(new OpenFileHandle
        {
            FilePath = path, IsDirectory = isDirectory, ProcessId = (uint)Environment.ProcessId,
            ProcessPath = Environment.ProcessPath ?? "", SpecialCommand = command,
            OpenTime = Timestamp.FromDateTime(DateTime.UtcNow),
        });
        Handles[handle] = 0;
        return handle;
    }

    public static int Count => Handles.Count;

    public static IEnumerable<OpenFileHandle> All => Handles.Keys.Select(h => h.Info).OrderBy(h => h.OpenTime);
}
