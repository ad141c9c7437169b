namespace Allalin.Core;

/// <summary>Discovery list changed.</summary>
public sealed class LanDeviceChangedEventArgs : EventArgs
{
    /// <summary>
    /// The device is stored as given, with no check for null.
    /// </summary>
    public LanDeviceChangedEventArgs(LanDeviceChangeKind kind, LanDevice device)
    {
        Kind = kind;
        Device = device;
    }

    /// <summary>Kind of change.</summary>
    public LanDeviceChangeKind Kind { get; }

    /// <summary>The affected device.</summary>
    public LanDevice Device { get; }
}
