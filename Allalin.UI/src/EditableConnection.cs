namespace Allalin.UI;

using System;
using System.Collections.Generic;
using System.Linq;
using Allalin.Core;

/// <summary>
/// The values the edit Open reads back from the vault - the Connection's name and its settings -
/// paired with the identity of the Connection they belong to.
/// </summary>
public sealed class EditableConnection
{
    private readonly Dictionary<string, string> _values;

    /// <summary>
    /// Values arrive already copied and checked by Create; this constructor trusts them.
    /// </summary>
    private EditableConnection(Guid connectionId, ProviderType providerType, string rootPath, Dictionary<string, string> values, string name, bool mountAsDrive, IReadOnlyList<string> tags)
    {
        Tags = tags;
        MountAsDrive = mountAsDrive;
        ConnectionId = connectionId;
        ProviderType = providerType;
        RootPath = rootPath;
        _values = values;
        Name = name;
    }

    /// <summary>Factory for one edit-prefill: the protected values the edit Open just read back from the vault, paired with the Connection's identity.</summary>
    public static EditableConnection Create(Guid connectionId, ProviderType providerType, string rootPath, IReadOnlyDictionary<string, string> values, string? name = null, bool mountAsDrive = false, IEnumerable<string>? tags = null)
    {
        ArgumentNullException.ThrowIfNull(rootPath);
        ArgumentNullException.ThrowIfNull(values);
        // An empty id could not be matched back to a stored Connection on submit.
        if (connectionId == Guid.Empty)
        {
            throw new ArgumentException("An editable Connection must have an id.", nameof(connectionId));
        }

        if (!Enum.IsDefined(providerType))
        {
            throw new ArgumentOutOfRangeException(nameof(providerType), providerType, "An editable Connection must name a defined ProviderType.");
        }

        // Copied with ordinal keys so later changes to the caller's dictionary never reach this
        // edit, and key lookups are case-sensitive.
        var copy = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in values)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentException("A field key must not be blank.", nameof(values));
            }

            if (value is null)
            {
                throw new ArgumentException($"Field '{key}' has no value.", nameof(values));
            }

            // Assigning by index means a key repeated by the source keeps its last value rather
            // than throwing.
            copy[key] = value;
        }

        // Holding the tags here keeps an edit from quietly stripping a Connection's grouping
        // just because it was opened.
        return new EditableConnection(connectionId, providerType, rootPath, copy, ConnectionName.Normalize(name), mountAsDrive, ConnectionTags.Normalize(tags ?? []));
    }

    public Guid ConnectionId { get; }
    public ProviderType ProviderType { get; }
    public string RootPath { get; }
    /// <summary>
    /// The Connection's name, "" when it has none.
    /// </summary>
    public string Name { get; }
    /// <summary>Whether the Connection is mounted as a drive - carried so an edit submit can write it back unchanged.</summary>
    public bool MountAsDrive { get; }
    public IReadOnlyList<string> Tags { get; }
    public IReadOnlyCollection<string> Keys => _values.Keys;

    public bool TryGetValue(string key, out string value) => _values.TryGetValue(key, out value!);

    /// <summary>
    /// Consume this editable Connection's protected settings. The caller should keep them in process memory only.
    /// </summary>
    public IReadOnlyDictionary<string, string> TakeValues() =>
        new Dictionary<string, string>(_values, StringComparer.Ordinal);

    /// <summary>
    /// Only the keys are listed, never the values, so logging this object leaves the protected
    /// settings out.
    /// </summary>
    public override string ToString() =>
        $"EditableConnection {{ ConnectionId = {ConnectionId}, ProviderType = {ProviderType}, " +
        $"RootPath = {RootPath}, Name = {Name}, MountAsDrive = {MountAsDrive}, " +
        $"Values = [{string.Join(", ", _values.Keys.OrderBy(key => key, StringComparer.Ordinal))}] }}";
}
