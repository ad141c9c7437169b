namespace Allalin.UI;

/// <summary>
/// The credentials an edit of existing Connection information proposes.
/// </summary>
/// <remarks>
/// <para>
/// Empty on both sides is a valid value and means nothing changes. Neither the
/// provider nor the location is part of a proposal.
/// </para>
/// </remarks>
public sealed class CredentialChanges
{
    private readonly Dictionary<string, string> _values;
    private readonly HashSet<string> _cleared;

    private CredentialChanges(Dictionary<string, string> values, HashSet<string> cleared)
    {
        _values = values;
        _cleared = cleared;
    }

    /// <summary>Builds a proposal from the provider's fields.</summary>
    /// <param name="values">The new and kept values, keyed by field key. The
    /// verbatim form: a value stored with surrounding blanks keeps them.</param>
    /// <param name="cleared">The keys whose stored value is to be removed
    /// outright, for providers where blank means "keep what is stored".</param>
    public static CredentialChanges Create(IReadOnlyDictionary<string, string> values, IEnumerable<string>? cleared = null)
    {
        ArgumentNullException.ThrowIfNull(values);

        var valuesByKey = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach ((string key, string value) in values)
        {
            // Keys are checked but values are kept verbatim, so a blank value is a real value and
            // not the same as a kept field.
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentException("A credential key must not be blank.", nameof(values));
            }

            // A null value is rejected rather than treated as cleared; clearing a value has to be
            // asked for through cleared.
            valuesByKey[key] = value ?? throw new ArgumentException($"Credential '{key}' has no value.", nameof(values));
        }

        var clearedKeys = new HashSet<string>(StringComparer.Ordinal);
        // A null cleared list means nothing is removed.
        foreach (string key in cleared ?? [])
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentException("A credential key must not be blank.", nameof(cleared));
            }

            // A key cannot be both set and cleared, since that would contradict itself; duplicates
            // within cleared collapse in the set.
            if (valuesByKey.ContainsKey(key))
            {
                throw new ArgumentException($"Credential '{key}' cannot be both set and cleared.", nameof(cleared));
            }

            clearedKeys.Add(key);
        }

        return new CredentialChanges(valuesByKey, clearedKeys);
    }

    /// <summary>Every key the proposal names a value for.</summary>
    public IReadOnlyCollection<string> Keys => _values.Keys;

    /// <summary>Every key the proposal removes.</summary>
    public IReadOnlyCollection<string> Cleared => _cleared;

    /// <summary>
    /// <see langword="true"/> when the proposal changes nothing, so a caller
    /// never asks the provider to prove credentials that were not touched.
    /// </summary>
    public bool IsEmpty => _values.Count is 0 && _cleared.Count is 0;

    /// <summary>
    /// Reads what the proposal holds for <paramref name="key"/>; <see langword="false"/>
    /// when it is a kept field, which is not the same as blank.
    /// </summary>
    public bool TryGetValue(string key, out string value) => _values.TryGetValue(key, out value!);

    /// <summary>Whether the proposal removes the stored value of <paramref name="key"/>.</summary>
    public bool Clears(string key) => _cleared.Contains(key);

    /// <summary>
    /// How a proposal reads in a log line: which fields it names, never the
    /// values - these are the secrets themselves.
    /// </summary>
    public override string ToString()
        => $"CredentialChanges {{ Set = [{string.Join(", ", _values.Keys.OrderBy(key => key, StringComparer.Ordinal))}], " +
           $"Cleared = [{string.Join(", ", _cleared.OrderBy(key => key, StringComparer.Ordinal))}] }}";
}
