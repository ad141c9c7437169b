namespace Allalin.UI;

/// <summary>What an import did: how many connections it added, which it passed over, and whether it was stopped.</summary>
/// <param name="Imported">The connections added.</param>
/// <param name="Duplicates">The connections left out because the same one is already here.</param>
/// <param name="Skipped">The entries not brought in, with why, in the order of the file.</param>
/// <param name="IgnoredSettingCount">The settings passed over because no form declares them.</param>
/// <param name="WasCancelled">Whether the import was stopped before the last entry.</param>
public sealed record ConnectionImportResult(
    int Imported,
    int Duplicates,
    IReadOnlyList<ConnectionImportSkip> Skipped,
    int IgnoredSettingCount,
    bool WasCancelled)
{
    /// <summary>Whether the list of connections changed, so it is worth reading again.</summary>
    public bool ChangedAnything => Imported > 0;
}
