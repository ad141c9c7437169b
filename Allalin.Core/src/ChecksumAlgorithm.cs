/*
 * Names the checksum kinds a value may carry; Unknown is the zero default.
 */
namespace Allalin.Core;

public enum ChecksumAlgorithm
{
    Unknown,
    Md5,
    Crc32C,
    Crc32,
    Sha1,
    Sha256,
    DropboxContentHash,
}
