namespace Allalin.Core;

/// <summary>What receiving an invitation did to a <see cref="SharedConnectionReference"/>.</summary>
public enum SharedConnectionReceipt
{
    /// <summary>A new offer, waiting for an answer.</summary>
    Offered,

    /// <summary>The same offer again; it still waits, with its expiry restarted.</summary>
    Repeated,

    /// <summary>A waiting offer whose details changed.</summary>
    OfferUpdated,

    /// <summary>An accepted Connection whose access changed.</summary>
    AccessChanged,

    /// <summary>An accepted Connection, nothing changed.</summary>
    Unchanged,
}
