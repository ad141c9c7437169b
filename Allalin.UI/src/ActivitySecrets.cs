using Allalin.Core;

namespace Allalin.UI;

/// <summary>
/// The connection secret values that must not leave with an exported bundle: those
/// whose field the protocol's form does not mark as exportable.
/// </summary>
public static class ActivitySecrets
{
    /// <summary>
    /// The non-empty values whose fields may not be exported.
    /// </summary>
    public static IReadOnlyList<string> Of(
        ProviderType providerType,
        IReadOnlyDictionary<string, string> values) =>
        values is { Count: > 0 }
            ? (from pair in values
               where !string.IsNullOrEmpty(pair.Value) && !MayBeShown(ConnectionFieldCatalog.TryFormFor(providerType), pair.Key)
               select pair.Value).ToArray()
            : Array.Empty<string>();

    private static bool MayBeShown(ConnectionProviderForm? form, string key)
    {
        // Field keys are matched exactly and are case-sensitive.
        var field = form?.Fields.FirstOrDefault(candidate => string.Equals(candidate.Key, key, StringComparison.Ordinal));
        return field is not null && ConnectionExportFormat.MayBeExported(field);
    }
}
