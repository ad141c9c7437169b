namespace Allalin.Core;

/// <summary>Whether a paired device's call was let into a shared Connection session.</summary>
public enum SessionAdmission
{
    Admitted,

    /// <summary>Too many sessions or calls are open; the device may try again shortly.</summary>
    Busy,

    /// <summary>This device is shutting down and takes no new calls.</summary>
    ShuttingDown,
}
