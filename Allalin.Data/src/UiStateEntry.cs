namespace Allalin.Data;

/// <summary>
/// One durable fact about how this install has its UI laid out — the position of a dock —
/// stored under a key of its own.
/// </summary>
/// <remarks>
/// A key/value pair rather than one column per setting, so a new piece of layout state is a new
/// key — not a migration, and not a table.
/// </remarks>
public sealed class UiStateEntry
{
    /// <summary>
    /// A private constructor leaves Create as the only way to build a row in code; the empty
    /// strings give the non-nullable properties a value before they are filled in.
    /// </summary>
    private UiStateEntry() { Key = string.Empty; Value = string.Empty; }

    /// <summary>What the value is layout state for — a namespaced identifier such as <c>dock.activity</c>.</summary>
    public string Key { get; private set; }

    /// <summary>What is stored under that key, as text — parsing stays the caller's job.</summary>
    public string Value { get; private set; }

    /// <summary>Creates the row under its key for the first time.</summary>
    public static UiStateEntry Create(string key, string value)
    {
        // A blank key would match every prefix lookup in no useful way, so it is refused; an empty
        // value is still allowed.
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentNullException.ThrowIfNull(value);

        return new UiStateEntry { Key = key, Value = value };
    }

    /// <summary>Replaces the value in place.</summary>
    public void SetValue(string value)
    {
        // Null is refused but an empty string is accepted, matching Create.
        ArgumentNullException.ThrowIfNull(value);
        Value = value;
    }

    /// <inheritdoc />
    public override string ToString() => $"UiStateEntry {{ Key = {Key}, Value = {Value} }}";
}
