namespace Allalin.Core;

/// <summary>
/// Whether the user turned usage statistics on. Off until they do; every part that records or sends
/// telemetry reads this one shared answer.
/// </summary>
public sealed class TelemetryPreference
{
    private volatile bool _isEnabled;

    public bool IsEnabled => _isEnabled;

    /// <summary>Raised after the choice changed.</summary>
    public event EventHandler? Changed;

    public void Set(bool enabled)
    {
        if (_isEnabled == enabled)
        {
            return;
        }

        _isEnabled = enabled;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
