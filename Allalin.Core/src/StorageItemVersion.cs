namespace Allalin.Core;

/// <summary>One stored version of an object.</summary>
/// <remarks>
/// <see cref="VersionId"/> is nullable: a version without one can be browsed but not addressed.
/// </remarks>
public sealed record StorageItemVersion(
    string? VersionId,
    DateTimeOffset? LastModifiedAt,
    long? SizeInBytes,
    bool IsCurrent)
{
    /// <summary>
    /// The content tag of that version, where the service hands one out per version.
    /// Null where a version is identified by its id alone.
    /// </summary>
    public string? ContentTag { get; init; }
}
