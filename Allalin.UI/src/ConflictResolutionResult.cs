namespace Allalin.UI;

/// <summary>
///     What happened, or was not about to happen, when a conflict resolution was carried out.
/// </summary>
/// <remarks>
///     Refused and failed both leave the conflict unresolved; refused means nothing was touched.
/// </remarks>
public sealed class ConflictResolutionResult
{
    /// <summary>
    /// A single shared instance is enough, since an undecided result carries no data that varies.
    /// </summary>
    private static readonly ConflictResolutionResult UndecidedResult =
        new(ConflictResolutionOutcome.Undecided, ConflictResolutionChoice.Undecided, bytesTransferred: 0, message: null);

    private ConflictResolutionResult(
        ConflictResolutionOutcome outcome,
        ConflictResolutionChoice choice,
        long bytesTransferred,
        string? message)
    {
        Outcome = outcome;
        Choice = choice;
        BytesTransferred = bytesTransferred;
        Message = message;
    }

    /// <summary>
    ///     What happened.
    /// </summary>
    public ConflictResolutionOutcome Outcome { get; }

    /// <summary>
    ///     What was carried out — <see cref="ConflictResolutionChoice.Undecided" /> for <see cref="Undecided" />.
    /// </summary>
    public ConflictResolutionChoice Choice { get; }

    /// <summary>
    ///     The bytes moved while it was carried out, for a prompt to show.
    /// </summary>
    public long BytesTransferred { get; }

    /// <summary>
    ///     What to tell about it, for the prompt to show; <see langword="null" /> when nobody decided.
    /// </summary>
    public string? Message { get; }

    /// <summary>
    ///     Whether the conflict is settled and its queued Transfers may move again.
    /// </summary>
    public bool Applied => Outcome == ConflictResolutionOutcome.Applied;

    /// <summary>
    ///     Whether whoever carried this out may run it again.
    /// </summary>
    public bool NothingWasTouched => Outcome is ConflictResolutionOutcome.Undecided or ConflictResolutionOutcome.Refused;

    /// <summary>
    ///     One that reports that nobody decided anything.
    /// </summary>
    public static ConflictResolutionResult Undecided() => UndecidedResult;

    /// <summary>
    ///     One that reports the resolution carried out.
    /// </summary>
    public static ConflictResolutionResult ForApplied(
        ConflictResolutionChoice choice,
        long bytesTransferred,
        string message)
        => Create(ConflictResolutionOutcome.Applied, choice, bytesTransferred, message);

    /// <summary>
    ///     One that reports the Connection's own behaviour declining to carry the resolution out.
    /// </summary>
    public static ConflictResolutionResult Refused(ConflictResolutionChoice choice, string message)
        => Create(ConflictResolutionOutcome.Refused, choice, bytesTransferred: 0, message);

    /// <summary>
    ///     One that reports the resolution did not carry through, and why.
    /// </summary>
    public static ConflictResolutionResult Failed(
        ConflictResolutionChoice choice,
        string message,
        long bytesTransferred = 0)
        => Create(ConflictResolutionOutcome.Failed, choice, bytesTransferred, message);

    public override string ToString()
        => Message is null
            ? $"{Outcome} ({Choice})"
            : $"{Outcome} ({Choice}): {Message}";

    private static ConflictResolutionResult Create(
        ConflictResolutionOutcome outcome,
        ConflictResolutionChoice choice,
        long bytesTransferred,
        string? message)
    {
        // An undefined value cast into the enum would get past the Undecided check below, so it is
        // refused first.
        if (!Enum.IsDefined(choice))
            throw new ArgumentOutOfRangeException(nameof(choice), choice, "Not a defined ConflictResolutionChoice.");
        // The Undecided result must come only from Undecided(), so that a null Message and a zero
        // byte count always mean that nobody decided.
        if (choice == ConflictResolutionChoice.Undecided)
            throw new ArgumentException(
                $"A conflict resolution cannot be {outcome} for a decision nobody has made; use {nameof(Undecided)}() instead.",
                nameof(choice));
        // Every result except Undecided carries a message, which is what makes Message null only
        // when nobody decided.
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        ArgumentOutOfRangeException.ThrowIfNegative(bytesTransferred);

        return new ConflictResolutionResult(outcome, choice, bytesTransferred, message);
    }
}
