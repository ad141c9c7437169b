using System.Globalization;
using Allalin.UI.Localization;

namespace Allalin.UI;

/// <summary>
/// One field of a connection form: its key, its words, and the rules a value typed into it must follow.
/// </summary>
/// <remarks>
/// A definition holds no value. Every field but the root path is kept in the connection's credential bag in the
/// vault; the root path is kept on the connection itself.
/// </remarks>
public sealed class ConnectionFieldDefinition
{
    /// <summary>The key of the root path field, which every form that is not signed in through the browser has.</summary>
    public const string RootPathKey = "RootPath";

    private readonly string _rejectedCharacters;
    private readonly Func<string, string?>? _describeProblem;
    private readonly int _minimum;
    private readonly int _maximum;

    private ConnectionFieldDefinition(
        string key,
        string label,
        ConnectionFieldKind kind,
        bool isRequired,
        string? defaultValue,
        string? hint,
        string? rejectedCharacters = null,
        string? visibleWhenKey = null,
        string? visibleWhenValue = null,
        Func<string, string?>? describeProblem = null,
        bool browsesForLocalFile = false,
        IEnumerable<ConnectionFieldChoice>? choices = null,
        int minimum = int.MinValue,
        int maximum = int.MaxValue,
        bool isRootPath = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentException.ThrowIfNullOrWhiteSpace(label);

        Key = key;
        Label = label.Trim();
        Kind = kind;
        IsRequired = isRequired;
        DefaultValue = defaultValue ?? string.Empty;
        // An empty hint is no hint, so the page does not draw an empty line for it.
        Hint = string.IsNullOrWhiteSpace(hint) ? null : hint.Trim();
        _rejectedCharacters = rejectedCharacters ?? string.Empty;
        VisibleWhenKey = visibleWhenKey;
        VisibleWhenValue = visibleWhenKey is null ? null : visibleWhenValue ?? string.Empty;
        _describeProblem = describeProblem;
        BrowsesForLocalFile = browsesForLocalFile;
        Choices = choices?.ToArray() ?? [];
        _minimum = minimum;
        _maximum = maximum;
        IsRootPath = isRootPath;
    }

    /// <summary>The key the value is stored under.</summary>
    public string Key { get; }

    /// <summary>The label the form shows.</summary>
    public string Label { get; }

    public ConnectionFieldKind Kind { get; }

    public bool IsRequired { get; }

    /// <summary>The value a new form starts with; empty when there is none.</summary>
    public string DefaultValue { get; }

    /// <summary>The helper text under the field, or <see langword="null"/>.</summary>
    public string? Hint { get; }

    /// <summary>The options of a <see cref="ConnectionFieldKind.Choice"/> field; empty for every other kind.</summary>
    public IReadOnlyList<ConnectionFieldChoice> Choices { get; }

    /// <summary>The key of the choice that shows this field, or <see langword="null"/> when it always shows.</summary>
    public string? VisibleWhenKey { get; }

    /// <summary>The value of <see cref="VisibleWhenKey"/> that shows this field.</summary>
    public string? VisibleWhenValue { get; }

    /// <summary>Whether the field shows only while another field carries a given value.</summary>
    public bool IsConditional => VisibleWhenKey is not null;

    /// <summary>Whether the value is the folder the connection opens at.</summary>
    public bool IsRootPath { get; }

    public bool IsSecret => Kind == ConnectionFieldKind.Secret;

    /// <summary>Whether the value is kept in the credential bag in the vault rather than on the connection.</summary>
    public bool BelongsInTheCredentialBag => !IsRootPath;

    /// <summary>Whether the value is the path of a file on this computer, which may be picked rather than typed.</summary>
    public bool BrowsesForLocalFile { get; }

    public static ConnectionFieldDefinition Text(
        string key,
        string label,
        bool isRequired = false,
        string defaultValue = "",
        string? helperText = null,
        string rejectedCharacters = "",
        string? visibleWhenKey = null,
        string? visibleWhenValue = null,
        Func<string, string?>? describeProblem = null,
        bool browsesForLocalFile = false) =>
        new(key, label, ConnectionFieldKind.Text, isRequired, defaultValue, helperText, rejectedCharacters,
            visibleWhenKey, visibleWhenValue, describeProblem, browsesForLocalFile);

    public static ConnectionFieldDefinition Secret(
        string key,
        string label,
        bool isRequired = false,
        string? helperText = null,
        string? visibleWhenKey = null,
        string? visibleWhenValue = null) =>
        new(key, label, ConnectionFieldKind.Secret, isRequired, string.Empty, helperText,
            visibleWhenKey: visibleWhenKey, visibleWhenValue: visibleWhenValue);

    public static ConnectionFieldDefinition Integer(
        string key,
        string label,
        int defaultValue,
        int minimum = int.MinValue,
        int maximum = int.MaxValue,
        string? helperText = null) =>
        new(key, label, ConnectionFieldKind.Integer, true, defaultValue.ToString(CultureInfo.InvariantCulture), helperText,
            minimum: minimum, maximum: maximum);

    public static ConnectionFieldDefinition Choice(
        string key,
        string label,
        IEnumerable<ConnectionFieldChoice> choices,
        string defaultValue = "",
        string? helperText = null)
    {
        ArgumentNullException.ThrowIfNull(choices);
        return new(key, label, ConnectionFieldKind.Choice, false, defaultValue, helperText, choices: choices);
    }

    /// <summary>The optional folder the connection opens at.</summary>
    public static ConnectionFieldDefinition RootPath(string label, string? helperText = null) =>
        new(RootPathKey, label, ConnectionFieldKind.Text, false, string.Empty, helperText, isRootPath: true);

    /// <summary>
    /// The value as it is stored: trimmed, except a secret, which is kept exactly as typed. Null is empty.
    /// </summary>
    public string Normalize(string? value) =>
        value is null ? string.Empty : IsSecret ? value : value.Trim();

    /// <summary>What is wrong with <paramref name="value"/>, or <see langword="null"/> when it may be saved.</summary>
    public string? Validate(string? value)
    {
        var normalized = Normalize(value);
        if (normalized.Length == 0)
        {
            // Only a choice's empty option may stand for "let the provider decide".
            if (IsRequired)
            {
                return Localized.Format("{0} is required.", Label);
            }

            if (Kind != ConnectionFieldKind.Choice)
            {
                return null;
            }
        }

        switch (Kind)
        {
            case ConnectionFieldKind.Integer:
                if (!int.TryParse(normalized, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var number))
                {
                    return Localized.Format("{0} must be a whole number.", Label);
                }

                if (number < _minimum || number > _maximum)
                {
                    return Localized.Format("{0} must be between {1} and {2}.", Label, _minimum, _maximum);
                }

                break;

            case ConnectionFieldKind.Choice:
                if (!Choices.Any(choice => string.Equals(choice.Value, normalized, StringComparison.Ordinal)))
                {
                    return Localized.Format("{0} is not one of the available options.", Label);
                }

                break;
        }

        foreach (var rejected in _rejectedCharacters)
        {
            if (normalized.Contains(rejected, StringComparison.Ordinal))
            {
                return Localized.Format("{0} must not contain '{1}'.", Label, rejected);
            }
        }

        return _describeProblem?.Invoke(normalized);
    }

    public override string ToString() => $"{Kind} field {Key}";
}
