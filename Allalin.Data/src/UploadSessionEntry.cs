namespace Allalin.Data;

/// <summary>
/// One file's resumable-upload session: the Transfer it belongs to, its state and when that state
/// last changed.
/// </summary>
/// <remarks>
/// <see cref="State"/> is one of <see cref="UploadSessionState"/>'s values, carried as a persisted string.
/// </remarks>
public sealed class UploadSessionEntry
{
    /// <summary>
    /// Only Create builds a row in code; the empty State stands in until the properties are set.
    /// </summary>
    private UploadSessionEntry() { State = string.Empty; }

    /// <summary>The Transfer the session belongs to.</summary>
    public Guid TransferId { get; private set; }

    /// <summary>The persisted vocabulary in <see cref="UploadSessionState"/>.</summary>
    public string State { get; private set; }

    /// <summary>
    /// When the session last changed state, as UTC ticks.
    /// </summary>
    public long UpdatedAtUtcTicks { get; private set; }

    /// <summary><see cref="UpdatedAtUtcTicks"/> as the offset type the rest of the system speaks.</summary>
    public DateTimeOffset UpdatedAt => new(UpdatedAtUtcTicks, TimeSpan.Zero);

    /// <summary>Stamps a new session row.</summary>
    public static UploadSessionEntry Create(Guid transferId, string state, DateTimeOffset updatedAt)
    {
        // Guid.Empty is refused so every session row names a real Transfer id.
        if (transferId == Guid.Empty)
        {
            throw new ArgumentException(
                "An upload session must belong to a Transfer.",
                nameof(transferId));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(state);

        return new UploadSessionEntry
        {
            TransferId = transferId,
            State = state,
            UpdatedAtUtcTicks = updatedAt.UtcTicks,
        };
    }

    /// <summary>
    /// Replaces the session's state and stamp in place, so a re-save never mints a second row.
    /// </summary>
    public void Replace(string state, DateTimeOffset updatedAt)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(state);

        State = state;
        // State and stamp are replaced together, so a changed state always carries the time it
        // changed.
        UpdatedAtUtcTicks = updatedAt.UtcTicks;
    }

    /// <inheritdoc />
    public override string ToString() =>
        $"UploadSessionEntry {{ TransferId = {TransferId}, UpdatedAt = {UpdatedAt:O} }}";
}
