/*
 * Mutable state of one file upload: its destination, size, hashes per algorithm, status, and byte
 * counters for the read and hashing stages. UpdatePercent derives a 0–100 figure from those
 * counters. Clone copies every settable field; Hashes is get-only, so it starts empty in the copy.
 */
using Grpc.Core;
using CloudDriveSrv.Protos;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using Microsoft.JSInterop;



namespace CloudDriveModern.Services
{
    public sealed class UploadItem
    {
        public string UploadId { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public string TargetPath { get; set; } = string.Empty;
        public string? FullPathOverride { get; set; }
        public ulong FileSize { get; set; }
        public Dictionary<HashType, string> Hashes { get; } = new();
        public UploadItemStatus Status { get; set; }
        public string? ErrorMessage { get; set; }
        public bool NeedsHandleGrant { get; set; }


        public ulong BytesProgressRead { get; set; } = 0;
        public ulong BytesProgressHash { get; set; } = 0;
        public double Percent { get; private set; } = 0;

        public DateTimeOffset AddedAt { get; set; }
        public DateTimeOffset? CompletedAt { get; set; }


        public void SetHash(HashType t, string value)
        {
            Hashes[t] = value;
        }

    


        /// <summary>
        /// These four statuses end an upload; every other status is still in progress.
        /// </summary>
        public bool IsTerminal => Status is UploadItemStatus.Finished or UploadItemStatus.Error or UploadItemStatus.Cancelled or UploadItemStatus.DestConflict;

        /// <summary>
        /// A non-empty FullPathOverride wins. Otherwise TargetPath "/docs" or "/docs/" with "a.txt"
        /// gives "/docs/a.txt", and an empty TargetPath gives just "a.txt".
        /// </summary>
        public string FullPath
            => string.IsNullOrEmpty(FullPathOverride)
                ? (string.IsNullOrEmpty(TargetPath)
                    ? FileName
                    : (TargetPath.EndsWith('/') ? $"{TargetPath}{FileName}" : $"{TargetPath}/{FileName}"))
                : FullPathOverride!;

        /// <summary>
        /// Percent is set only here and in Clone, so call this after changing the counters or
        /// Status. Example: FileSize 200, read 50 and hashed 150 gives 25 in Transfer, 75 in
        /// Preprocessing, and 75 (the larger value) for unlisted statuses. Finished always gives
        /// 100, and a zero size gives 0.
        /// </summary>
        public void UpdatePercent()
        {
            if (FileSize == 0)
            {
                Percent = 0;
                return;
            }

            var readPct = (double)BytesProgressRead * 100.0 / FileSize;
            var hashPct = (double)BytesProgressHash * 100.0 / FileSize;

            var p = Status switch
            {
                UploadItemStatus.Transfer        => readPct,
                UploadItemStatus.Preprocessing   => hashPct,
                UploadItemStatus.Finished        => 100.0,
                _                                 => Math.Max(readPct, hashPct)
            };
 

            // Clamping keeps Percent within 0–100 even if a counter passes FileSize.
            if (p < 0) p = 0;
            if (p > 100) p = 100;
            Percent = p;
        }

        public UploadItem Clone() => new()
        {
            UploadId = UploadId,
            FileName = FileName,
            TargetPath = TargetPath,
            FullPathOverride = FullPathOverride,
            FileSize = FileSize,


            Status = Status,
            ErrorMessage = ErrorMessage,
            NeedsHandleGrant = NeedsHandleGrant,

            BytesProgressRead = BytesProgressRead,
            BytesProgressHash = BytesProgressHash,
            Percent = Percent,

            AddedAt = AddedAt,
            CompletedAt = CompletedAt
        };
    }
}
