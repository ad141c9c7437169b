namespace Allalin.Core;

/// <summary>Whether the storage keeps earlier versions of the files it holds.</summary>
public enum VersioningState
{
    /// <summary>
    /// Unknown is the zero default: nothing was learned about versioning.
    /// </summary>
    Unknown,
    Enabled,

    /// <summary>Versioning was turned off after it was on; versions kept until then remain.</summary>
    Suspended,

    /// <summary>Versioning was never turned on.</summary>
    Disabled,

    /// <summary>The storage was asked but gave no usable answer.</summary>
    Indeterminate,
}
