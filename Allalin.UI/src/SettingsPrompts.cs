namespace Allalin.UI;

/// <summary>Opens the settings, and says when the saved connections changed.</summary>
public abstract class SettingsPrompts
{
    public abstract Task ShowSettingsAsync(CancellationToken cancellationToken = default);

    public event EventHandler? ConnectionsChanged;

    internal void NotifyConnectionsChanged()
    {
        // Raised on the caller's thread; without subscribers nothing happens.
        ConnectionsChanged?.Invoke(this, EventArgs.Empty);
    }
}
