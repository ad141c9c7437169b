namespace Allalin.UI;

/// <summary>
/// The one place <see cref="TerminalSettings"/> is held, applied to, and announced
/// from, for the same reason <see cref="SoundPreferences"/> exists: every open
/// pane should repaint the moment a choice is made.
///
/// A class rather than an observable on the view model, because the <em>launch</em>
/// has to read these too – and a tab's session starts <em>behind</em> the window
/// being open, so taking the current values through the view model would mean a
/// framework-scheduled startup racing a background connect for the same window.
/// </summary>
public sealed class TerminalPreferences
{
    private TerminalSettings _current;
    private readonly object _sync = new();

    public TerminalPreferences(TerminalSettings? initial = null)
    {
        // Normalised before it is stored, so Current never returns anything un-normalised, even
        // from the first read.
        _current = (initial ?? TerminalSettings.Default).Normalized();
    }

    public event EventHandler? Changed;

    /// <summary>
    /// What is in force. Normalised before it is ever stored, so nothing further
    /// along has to defend against a value pasted in or loaded elsewhere.
    /// </summary>
    public TerminalSettings Current
    {
        get
        {
            lock (_sync)
            {
                return _current;
            }
        }
    }

    /// <summary>
    /// Replaces them. A choice equal to what is in place is not an event at all,
    /// which is what stops the view model's own assignment from being echoed back
    /// at it when it responds to the announcement rather than completing its own.
    /// </summary>
    /// <param name="settings">What is to be in force from now on.</param>
    /// <returns>
    /// <see langword="true"/> when it differs from what was, and so was applied
    /// and announced; <see langword="false"/> when it was already in force.
    /// </returns>
    /// <exception cref="ArgumentNullException"><paramref name="settings"/> was <see langword="null"/>.</exception>
    public bool Set(TerminalSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var value = settings.Normalized();

        lock (_sync)
        {
            // Compared after normalising, so two inputs that normalise to the same settings do not
            // raise Changed.
            if (value == _current)
            {
                return false;
            }

            _current = value;
        }

        // Raised outside the lock so a handler may read Current, or call Set, without deadlocking.
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }
}
