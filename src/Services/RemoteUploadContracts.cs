/*
 * Records hold upload settings and a selected file's details; callers may omit the trailing
 * parameters that have defaults.
 */
using CloudDriveSrv.Protos;

namespace CloudDriveModern.Services;

public record RemoteUploadOptions(string TargetPath, ulong FileSize, HashSet<HashType> RequiredHashes, uint? Md5BlockSize = null);

public record JsUploadSelection(
    string SessionKey,
    string FileName,
    long Size,
    string RelativePath,
    string? HandleId = null,
    bool HasHandle = false);
