namespace Allalin.UI;

/// <summary>
/// The user's current appearance, from the Appearance settings group: text sizes,
/// typeface, and accent colour. The UI reads it to resolve its resources and
/// re-resolves them from <see cref="Changed"/>.
///
/// The settings host assigns and notifies through <see cref="Set"/> on the UI
/// thread; the lock keeps those assignments whole.
/// </summary>
public sealed class AppearancePreference
{
    /// <summary>
    /// This is a private lock object, so outside code cannot take this lock and block readers.
    /// </summary>
    private readonly object _sync = new();
    private AppearanceCustomization _current = AppearanceCustomization.Default;

    /// <summary>The current appearance. Safe to read from any thread.</summary>
    public AppearanceCustomization Current
    {
        // The record struct is copied out inside the lock, so a reader never sees a half-written
        // mix of an old and a new choice.
        get { lock (_sync) return _current; }
    }

    /// <summary>Raised when the stored appearance changes.</summary>
    public event EventHandler? Changed;

    /// <summary>Assigns the current appearance and reports the change. Returns
    /// whether anything changed.</summary>
    public bool Set(AppearanceCustomization customization)
    {
        // A look built on a value Allalin does not offer is caught here, not painted.
        customization = customization.Validated();
        // Validation happens before the lock is taken, so an invalid value throws without ever
        // touching the current state.
        lock (_sync)
        {
            // Setting an equal value reports no change and raises no event.
            if (_current == customization)
            {
                return false;
            }
            _current = customization;
        }

        // The event is raised after the lock is released, so handlers that read Current, or that
        // run slowly, never hold up other readers.
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }
}
