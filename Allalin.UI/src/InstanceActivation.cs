namespace Allalin.UI;

/// <summary>
/// Carries a request from another launch to bring this instance's window forward. The request
/// arrives on the single-instance channel's own thread; whoever shows the window listens and
/// moves it onto the UI thread.
/// </summary>
public sealed class InstanceActivation
{
    /// <summary>Raised once per request, on the thread that made it.</summary>
    public event EventHandler? Requested;

    /// <summary>Asks the window to come forward. With nobody listening yet, the window that
    /// opens later is in front anyway.</summary>
    public void Request() => Requested?.Invoke(this, EventArgs.Empty);
}
