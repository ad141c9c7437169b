namespace Allalin.Core;

/// <summary>
/// What the owner made of a device's answer. It travels as one byte; only <see cref="Accepted"/> and
/// <see cref="OfferChanged"/> carry the access they settle on.
/// </summary>
public enum SharingResponseOutcome : byte
{
    /// <summary>The answer was taken and the access stands.</summary>
    Accepted = 1,

    /// <summary>The access on offer changed since the device saw it; the reply carries the current offer.</summary>
    OfferChanged = 2,

    /// <summary>The decline was noted.</summary>
    Declined = 3,

    /// <summary>The offer is no longer there to answer.</summary>
    Withdrawn = 4,
}
