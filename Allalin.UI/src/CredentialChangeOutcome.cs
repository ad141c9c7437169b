namespace Allalin.UI;

/// <summary>
///     What changing credentials can end up saying, of which only <see cref="Saved" /> changed anything. An empty
///     password field is not a cancel, and a server refusing the new password is not a mistyped field.
/// </summary>
public enum CredentialChangeOutcome
{
    /// <summary>
    /// Only Saved changed anything; every other value leaves the stored credentials as they were.
    /// </summary>
    Unknown = 0,
    Saved,
    Unchanged,
    RefusedByTheServer,
    Invalid,
    Failed
}
