namespace Allalin.UI;

/// <summary>
///     How a connection's form shows one field, and so what kind of value it holds when it's saved.
/// </summary>
public enum ConnectionFieldKind
{
    /// <summary>Plain text.</summary>
    Text = 1,

    /// <summary>A password: stored in the vault, echoed dotted.</summary>
    Secret,

    /// <summary>Whole numbers.</summary>
    Integer,

    /// <summary>One of a fixed set of options.</summary>
    Choice
}
