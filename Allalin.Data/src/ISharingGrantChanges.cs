namespace Allalin.Data;

/// <summary>
/// Tells when a device's stored sharing grants change.
/// </summary>
public interface ISharingGrantChanges
{
    /// <summary>
    /// Raised after a device's grants were written; the argument is that device's id.
    /// </summary>
    event EventHandler<Guid>? GrantsChanged;
}
