namespace Allalin.UI;

using Allalin.Core;

/// <summary>
/// Exactly which credentials a Transfer's endpoints need, resolved from the
/// configured Connection for one Transfer only.
/// </summary>
/// <remarks>
/// <para>
/// Whether a field's value came from the supplied set or the store is
/// reported only as <see cref="HasStoredValue"/> - never as the value itself.
/// </para>
/// </remarks>
public sealed class CredentialsToChange
{
    /// <summary>
    /// Values and stored flags are kept apart, so the flag can be shown without ever exposing the
    /// secret.
    /// </summary>
    private readonly Dictionary<string, string> _values;
    private readonly HashSet<string> _stored;

    internal CredentialsToChange(
        Guid connectionId,
        ProviderType providerType,
        string label,
        bool signsInThroughBrowser,
        IReadOnlyList<ConnectionFieldDefinition> fields,
        Dictionary<string, string> values,
        HashSet<string> stored,
        bool isMissingCredentials)
    {
        // The dictionaries are kept as passed, not copied, so the caller must not change them
        // afterwards.
        ConnectionId = connectionId;
        ProviderType = providerType;
        Label = label;
        SignsInThroughBrowser = signsInThroughBrowser;
        Fields = fields;
        _values = values;
        _stored = stored;
        IsMissingCredentials = isMissingCredentials;
    }

    /// <summary>The saved Connection whose information was resolved.</summary>
    public Guid ConnectionId { get; }

    /// <summary>The provider built from this Connection's information.</summary>
    public ProviderType ProviderType { get; }

    /// <summary>The Connection's name.</summary>
    public string Label { get; }

    /// <summary>
    /// Whether the operator's identity rides a browser sign-in rather than a
    /// value held here.
    /// </summary>
    public bool SignsInThroughBrowser { get; }

    /// <summary>
    /// The provider's submittable fields.
    /// </summary>
    public IReadOnlyList<ConnectionFieldDefinition> Fields { get; }

    /// <summary>
    /// Whether credentials the Transfer needs are still missing.
    /// </summary>
    public bool IsMissingCredentials { get; }

    /// <summary>
    /// Whether this field's value was filled from a saved Connection;
    /// <see langword="false"/> means the value came from the supplied set
    /// instead, or the store had nothing under that key. A secret's text is
    /// never exposed for this - only this flag.
    /// </summary>
    public bool HasStoredValue(string key) => _stored.Contains(key);

    /// <summary>
    /// Reads the value held for a field; <see langword="false"/> when this field was
    /// neither supplied nor stored.
    /// </summary>
    public bool TryGetValue(string key, out string value) => _values.TryGetValue(key, out value!);

    /// <summary>
    /// How the resolution reads in a log line: which fields it holds, never the
    /// values - several of these are secrets.
    /// </summary>
    public override string ToString()
        => $"CredentialsToChange {{ ProviderType = {ProviderType}, Fields = [{string.Join(", ", Fields.Select(field => field.Key))}], " +
           $"Stored = [{string.Join(", ", _stored.OrderBy(key => key, StringComparer.Ordinal))}] }}";
}
