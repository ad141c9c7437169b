using System.Diagnostics.CodeAnalysis;

namespace Allalin.Core;

/// <summary>
/// What a provider is given to connect: which Connection, its kind, the folder it is rooted at, and
/// the stored values (keys, secrets, endpoints) by name.
/// </summary>
public sealed class ProviderCredentials
{
    private readonly IReadOnlyDictionary<string, string> _values;

    private ProviderCredentials(Guid connectionId, ProviderType providerType, string rootPath, IReadOnlyDictionary<string, string> values)
    {
        ConnectionId = connectionId;
        ProviderType = providerType;
        RootPath = rootPath;
        _values = values;
    }

    public Guid ConnectionId { get; }

    public ProviderType ProviderType { get; }

    /// <summary>The folder or container the Connection is rooted at; empty for the whole storage.</summary>
    public string RootPath { get; }

    /// <summary>
    /// The values are copied, so later changes to the caller's dictionary do not reach the provider.
    /// </summary>
    public static ProviderCredentials Create(
        Guid connectionId,
        ProviderType providerType,
        string? rootPath,
        IReadOnlyDictionary<string, string> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        return new ProviderCredentials(
            connectionId,
            providerType,
            rootPath ?? string.Empty,
            new Dictionary<string, string>(values, StringComparer.Ordinal));
    }

    /// <summary>The stored value named <paramref name="key"/>, when there is one.</summary>
    public bool TryGetValue(string key, [MaybeNullWhen(false)] out string value) =>
        _values.TryGetValue(key, out value);

    /// <summary>Never prints the values: they hold secrets.</summary>
    public override string ToString() =>
        $"ProviderCredentials {{ ConnectionId = {ConnectionId}, ProviderType = {ProviderType}, Values = [redacted] }}";
}
