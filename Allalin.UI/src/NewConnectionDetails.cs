namespace Allalin.UI;

using Allalin.Core;

/// <summary>
/// What the add-connection wizard collected for a connection not saved yet: its kind, name, root path, workspace
/// and the values that go to the credential vault.
/// </summary>
public sealed class NewConnectionDetails
{
    private readonly Dictionary<string, string> _values;

    private NewConnectionDetails(ProviderType providerType, string rootPath, Dictionary<string, string> values, Guid? workspaceId, string name, bool mountAsDrive)
    {
        ProviderType = providerType;
        RootPath = rootPath;
        _values = values;
        WorkspaceId = workspaceId;
        Name = name;
        MountAsDrive = mountAsDrive;
    }

    /// <summary>The values are copied, so later changes to the caller's dictionary do not reach the connection.</summary>
    public static NewConnectionDetails Create(ProviderType providerType, string? rootPath, IReadOnlyDictionary<string, string> values, Guid? workspaceId = null, string? name = null, bool mountAsDrive = false)
    {
        ArgumentNullException.ThrowIfNull(values);
        if (!Enum.IsDefined(providerType))
        {
            throw new ArgumentOutOfRangeException(nameof(providerType), providerType, "A new Connection must name a defined ProviderType.");
        }

        return new NewConnectionDetails(providerType, rootPath ?? string.Empty, new Dictionary<string, string>(values, StringComparer.Ordinal), workspaceId, ConnectionName.Normalize(name) ?? string.Empty, mountAsDrive);
    }

    public ProviderType ProviderType { get; }

    /// <summary>The folder the connection opens at; empty for the whole storage.</summary>
    public string RootPath { get; }

    /// <summary>The workspace the connection joins; null for the first one.</summary>
    public Guid? WorkspaceId { get; }

    /// <summary>The connection's name, "" when it has none.</summary>
    public string Name { get; }

    public bool MountAsDrive { get; }

    /// <summary>
    /// The values for the credential vault. The caller should keep them in process memory only.
    /// </summary>
    public IReadOnlyDictionary<string, string> TakeValues() =>
        new Dictionary<string, string>(_values, StringComparer.Ordinal);

    /// <summary>Only the keys are listed, never the values.</summary>
    public override string ToString() =>
        $"NewConnectionDetails {{ ProviderType = {ProviderType}, RootPath = {RootPath}, Name = {Name}, " +
        $"Values = [{string.Join(", ", _values.Keys.OrderBy(key => key, StringComparer.Ordinal))}] }}";
}
