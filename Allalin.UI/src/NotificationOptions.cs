namespace Allalin.UI;

/// <summary>
/// How notifications are grouped and paced. One of these is used if the caller gave none, so a
/// forgotten setting gives sensible behaviour rather than an error.
/// </summary>
public sealed record NotificationOptions
{
    /// <summary>The settings used when none are given.</summary>
    public static readonly NotificationOptions Default = new();

    /// <summary>
    /// How close together two notifications about the same thing have to be to be shown as a
    /// single notification saying how many there were. Half a minute groups what happened
    /// during one action without hiding the next one, which is what the user did on purpose.
    /// </summary>
    public TimeSpan GroupWindow { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The shortest time between two toasts, however unrelated. Without a floor, a batch
    /// operation that fails a hundred times produces a hundred interruptions.
    /// </summary>
    public TimeSpan MinimumInterval { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>
    /// How many distinct things one notification can answer for before further occurrences
    /// only count. A safeguard against an operation that invents a new action on every
    /// iteration.
    /// </summary>
    public int MostActionsRemembered { get; init; } = 256;
}
