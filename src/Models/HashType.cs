namespace CloudDriveModern.Models;

/// <summary>
/// A hash that the server asks the browser to compute for an upload; the values match
/// CloudDriveFile.Types.HashType on the wire.
/// </summary>
public enum HashType
{
    Unknown = 0,
    Md5 = 1,
    Sha1 = 2
}
