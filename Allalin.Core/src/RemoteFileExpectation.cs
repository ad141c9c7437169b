namespace Allalin.Core;

/// <summary>
/// What a remote file looked like when its deletion was queued, so the deletion can leave alone a
/// file that changed since.
/// </summary>
public sealed record RemoteFileExpectation
{
    private RemoteFileExpectation(long? size, DateTimeOffset? modifiedAt)
    {
        Size = size;
        ModifiedAt = modifiedAt;
    }

    /// <summary>The file's size in bytes, or <see langword="null"/> when it was not noted.</summary>
    public long? Size { get; }

    /// <summary>The file's modification time, or <see langword="null"/> when it was not noted.</summary>
    public DateTimeOffset? ModifiedAt { get; }

    /// <summary>
    /// An expectation from what was noted, or <see langword="null"/> when neither the size nor the time was.
    /// </summary>
    public static RemoteFileExpectation? TryCreate(long? size, DateTimeOffset? modifiedAt) =>
        size is null && modifiedAt is null ? null : new RemoteFileExpectation(size, modifiedAt);
}
