namespace Allalin.UI;

/// <summary>
/// The visual style chosen for Allalin's windows, one of those <see cref="StyleCatalog"/> offers.
/// </summary>
public sealed class StylePreference
{
    /// <summary>
    /// The lock guards only the selected value; the event is raised outside it.
    /// </summary>
    private readonly object _sync = new();

    private AppearanceStyle? _selected;

    /// <summary>Raised when the stored choice changes to a different value.</summary>
    public event EventHandler? Changed;

    /// <summary>The style stored as chosen, or nothing when no style has been chosen yet.</summary>
    public AppearanceStyle? Selected
    {
        get
        {
            lock (_sync)
            {
                return _selected;
            }
        }
    }

    public static bool IsChoosable(AppearanceStyle style) => StyleCatalog.Offers(style);

    /// <summary>Chooses <paramref name="style"/>. Returns whether the choice changed.</summary>
    /// <remarks>
    /// This only stores the choice and raises <see cref="Changed"/>, synchronously. Restyling what is already open
    /// is the caller's job.
    /// </remarks>
    public bool Set(AppearanceStyle style)
    {
        // Checked before the lock, so a style that is not offered throws without touching the
        // stored choice.
        if (!IsChoosable(style))
        {
            throw new ArgumentOutOfRangeException(nameof(style), style, "Only a style Allalin offers can be chosen.");
        }

        lock (_sync)
        {
            // Choosing the current style again returns false and raises no event.
            if (_selected == style)
            {
                return false;
            }

            _selected = style;
        }

        // Handlers run on the caller's thread, after the lock is released, so a handler can read
        // Selected without deadlock.
        Changed?.Invoke(this, EventArgs.Empty);

        return true;
    }
}

/// <summary>Watches which visual style Allalin should currently draw in.</summary>
public abstract class StyleWatcher
{
    /// <summary>The style currently in effect.</summary>
    public abstract AppearanceStyle Current { get; }

    /// <summary>Raised when <see cref="Current"/> changes.</summary>
    public abstract event EventHandler? Changed;
}
