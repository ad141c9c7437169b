using System;

namespace Allalin.Data;

/// <summary>
/// What the drive looked like at a path the last time it was looked at successfully: the remote observation
/// taken before a change is carried out, so that a change something else made in the meantime is not overwritten.
/// </summary>
public sealed record RemoteVersionObservation
{
    /// <summary>
    /// Parameter names match the property names so that Deconstruct and positional use read like a
    /// positional record; the last two can be left out and default to null.
    /// </summary>
    public RemoteVersionObservation(
        string Path,
        DateTimeOffset? ModifiedAt,
        string VersionTag,
        DateTimeOffset BaselineRecordedAt,
        DateTimeOffset? ExactTimeReadAt = null,
        string? LocalContentHash = null)
    {
        this.Path = Path;
        this.ModifiedAt = ModifiedAt;
        this.VersionTag = VersionTag;
        // BaselineRecordedAt is never null, while ModifiedAt may be null when the provider gives
        // no write time, so only BaselineRecordedAt always orders observations.
        this.BaselineRecordedAt = BaselineRecordedAt;
        // This is null exactly when the provider has no exact time, so a null here is not a failed
        // read.
        this.ExactTimeReadAt = ExactTimeReadAt;
        this.LocalContentHash = LocalContentHash;
    }

    public string Path { get; init; }

    /// <summary>
    /// The provider's answer of when the file was written, if it had one to give.
    /// </summary>
    public DateTimeOffset? ModifiedAt { get; init; }

    /// <summary>
    /// The opaque tag the drive attached to that moment, where it had one.
    /// </summary>
    public string VersionTag { get; init; }

    /// <summary>When this observation was taken.</summary>
    public DateTimeOffset BaselineRecordedAt { get; init; }

    /// <summary>
    /// When the provider's exact time was read, for a provider that has one to give — or null for one that
    /// does not.
    /// </summary>
    public DateTimeOffset? ExactTimeReadAt { get; init; }

    /// <summary>
    /// The local directory's content fingerprint when this observation describes a directory, and null
    /// otherwise.
    /// </summary>
    public string? LocalContentHash { get; init; }

    /// <summary>
    /// This is written by hand because the record is not positional; it gives all six values in
    /// constructor order, the two optional ones included.
    /// </summary>
    public void Deconstruct(
        out string Path,
        out DateTimeOffset? ModifiedAt,
        out string VersionTag,
        out DateTimeOffset BaselineRecordedAt,
        out DateTimeOffset? ExactTimeReadAt,
        out string? LocalContentHash)
    {
        Path = this.Path;
        ModifiedAt = this.ModifiedAt;
        VersionTag = this.VersionTag;
        BaselineRecordedAt = this.BaselineRecordedAt;
        ExactTimeReadAt = this.ExactTimeReadAt;
        LocalContentHash = this.LocalContentHash;
    }
}
