/*
 * Event argument classes carry task counts, server health, file system changes, update status,
 * version text and log messages to event handlers. Three of them wrap a single nullable message
 * object, so handlers should check it for null before use. The classes hold data only and have no
 * behaviour.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using CloudDriveSrv.Protos;


namespace CloudDriveModern.Services
{
    public class TaskCountUpdatedEventArgs : EventArgs
    {
        public int CopyTaskCount { get; set; }
        public int DownloadTaskCount { get; set; }
        public int UploadTaskCount { get; set; }
    }
    public class ServerHealthChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Defaults to false, so a new instance reports an unhealthy server until a value is set.
        /// </summary>
        public bool IsHealthy { get; set; } = false;
        public string StatusMessage { get; set; } = string.Empty;
    }

    public class FileSystemChangeEventArgs : EventArgs
    {
        public FileSystemChange? FileSystemChange { get; set; }
    }

    public class UpdateStatusEventArgs : EventArgs
    {
        public UpdateStatus? UpdateStatus { get; set; }
    }
    public class VersionEventArgs : EventArgs
    {
        /// <summary>
        /// Defaults to an empty string rather than null.
        /// </summary>
        public string Version { get; set; } = "";
    }

    public class LogMessageEventArgs : EventArgs
    {
        public LogMessage? LogMessage { get; set; }
    }
}
