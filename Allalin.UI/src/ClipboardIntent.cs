namespace Allalin.UI;

/// <summary>
///     The internal file clipboard's mode, and so whether paste goes on to remove the source.
/// </summary>
public enum ClipboardIntent
{
    /// <summary>
    /// Zero is neither copy nor cut, so an empty clipboard never removes a source on paste.
    /// </summary>
    Unknown = 0,
    Copy,
    Cut
}
