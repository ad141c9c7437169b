using Allalin.Core;

namespace Allalin.UI;

/// <summary>
/// One provider's connection form: which fields the dialog shows for it and the words it uses.
/// </summary>
/// <remarks>
/// The form decides which fields are shown, what they are labelled, and which one the connection is rooted at; it
/// holds no values of its own.
/// </remarks>
public sealed class ConnectionProviderForm
{
    /// <param name="providerType">The provider this form belongs to.</param>
    /// <param name="displayName">The provider's name for the connection.</param>
    /// <param name="description">The heading copy the sheet shows above the fields.</param>
    /// <param name="fields">The fields the provider asks for. Must contain exactly one root path field.</param>
    /// <param name="signsInThroughBrowser">
    /// Whether the provider signs in through the system browser rather than through the fields. Such a form may
    /// have no fields and no root path field.
    /// </param>
    public ConnectionProviderForm(
        ProviderType providerType,
        string displayName,
        string description,
        IEnumerable<ConnectionFieldDefinition> fields,
        bool signsInThroughBrowser = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
        ArgumentException.ThrowIfNullOrWhiteSpace(description);
        ArgumentNullException.ThrowIfNull(fields);

        if (!Enum.IsDefined(providerType))
        {
            throw new ArgumentOutOfRangeException(nameof(providerType), providerType,
                "A connection form must belong to a defined ProviderType.");
        }

        // Materialised once so the checks below and the Fields property all see the same sequence,
        // even when the caller passes a lazy or single-pass enumerable.
        var all = fields.ToArray();

        // A form with nothing in it cannot collect the input it claims to.
        if (all.Length == 0 && !signsInThroughBrowser)
        {
            throw new ArgumentException($"The {displayName} form has no fields.", nameof(fields));
        }

        // Checked before the duplicate-key grouping, which reads field.Key and would throw a
        // NullReferenceException on a null entry instead of a clear ArgumentException.
        if (all.Any(field => field is null))
        {
            throw new ArgumentException($"The {displayName} form was given a null field.", nameof(fields));
        }

        // Values are keyed by field key, so a duplicate would silently let one field's value stand in for another's.
        var repeated = all.GroupBy(field => field.Key, StringComparer.Ordinal).FirstOrDefault(group => group.Count() > 1);
        if (repeated is not null)
        {
            throw new ArgumentException($"The {displayName} form uses the key '{repeated.Key}' more than once.", nameof(fields));
        }

        var roots = all.Where(field => field.IsRootPath).ToArray();
        // Browser sign-in forms may have zero root fields but never two; every other form needs
        // exactly one, so RootPathField is non-null for them.
        if (roots.Length > 1 || (roots.Length == 0 && !signsInThroughBrowser))
        {
            throw new ArgumentException(
                $"The {displayName} form must carry exactly one root path field; it has {roots.Length}.", nameof(fields));
        }

        // A field shown only while a control carries a value no option offers is unreachable, and a conditional
        // field that names a field which does not exist never shows at all.
        foreach (var conditional in all.Where(field => field.IsConditional))
        {
            // Ordinal match, so a VisibleWhenKey differing from the switcher's key only in case is
            // reported as missing rather than matched.
            var switcher = all.FirstOrDefault(candidate => string.Equals(candidate.Key, conditional.VisibleWhenKey, StringComparison.Ordinal));
            if (switcher is null)
            {
                throw new ArgumentException(
                    $"Field '{conditional.Key}' of the {displayName} form depends on '{conditional.VisibleWhenKey}', which the " +
                    "form does not have.", nameof(fields));
            }

            // Only a choice field can reveal another field.
            if (switcher.Kind != ConnectionFieldKind.Choice)
            {
                throw new ArgumentException(
                    $"Field '{conditional.Key}' of the {displayName} form depends on '{switcher.Key}', which is not a " +
                    "Choice field, so no value could ever reveal it.", nameof(fields));
            }

            if (!switcher.Choices.Any(option => string.Equals(option.Value, conditional.VisibleWhenValue, StringComparison.Ordinal)))
            {
                throw new ArgumentException(
                    $"Field '{conditional.Key}' of the {displayName} form is revealed by a value '{switcher.Key}' never " +
                    "offers, so it would be unreachable.", nameof(fields));
            }
        }

        ProviderType = providerType;
        // Trimmed after validation; the whitespace check above already rejects blank names, so the
        // trimmed value is never empty.
        DisplayName = displayName.Trim();
        Description = description.Trim();
        Fields = all;
        // Null only for a browser sign-in form with no root field, since the check above
        // guarantees one root otherwise.
        RootPathField = roots.FirstOrDefault();
        SignsInThroughBrowser = signsInThroughBrowser;
    }

    /// <summary>The provider this form belongs to.</summary>
    public ProviderType ProviderType { get; }

    /// <summary>The provider's name for the connection, shown as the form's heading.</summary>
    public string DisplayName { get; }

    /// <summary>The heading copy the sheet shows above the fields.</summary>
    public string Description { get; }

    /// <summary>The fields the dialog renders, in the order they are shown.</summary>
    public IReadOnlyList<ConnectionFieldDefinition> Fields { get; }

    /// <summary>
    /// The field the connection is rooted at, or <see langword="null"/> when the provider signs in through the
    /// browser and the form holds no root path field.
    /// </summary>
    public ConnectionFieldDefinition? RootPathField { get; }

    /// <summary>Whether the provider signs in through the system browser rather than through <see cref="Fields"/>.</summary>
    public bool SignsInThroughBrowser { get; }

    /// <summary>The fields whose values belong in the protected credential bag rather than the database row.</summary>
    public IEnumerable<ConnectionFieldDefinition> CredentialFields => Fields.Where(definition => definition.BelongsInTheCredentialBag);

    /// <summary>The fields that are not secret.</summary>
    public IEnumerable<ConnectionFieldDefinition> NonSecretFields => Fields.Where(definition => !definition.IsSecret);

    /// <summary>Whether the choice <paramref name="field"/> reveals a secret field.</summary>
    public bool ControlsASecret(ConnectionFieldDefinition field)
    {
        ArgumentNullException.ThrowIfNull(field);
        // A secret revealed by this choice counts whatever value reveals it; the value it needs is
        // not compared.
        return field.Kind == ConnectionFieldKind.Choice && Fields.Any(candidate =>
            candidate.IsSecret && string.Equals(candidate.VisibleWhenKey, field.Key, StringComparison.Ordinal));
    }

    /// <summary>
    /// Whether <paramref name="field"/> is the client ID or client secret of a provider that signs in through the
    /// system browser.
    /// </summary>
    public bool IsOAuthClientField(ConnectionFieldDefinition field)
    {
        ArgumentNullException.ThrowIfNull(field);
        return SignsInThroughBrowser &&
            (string.Equals(field.Key, "ClientId", StringComparison.Ordinal) ||
             string.Equals(field.Key, "ClientSecret", StringComparison.Ordinal));
    }

    /// <summary>
    /// Whether <paramref name="field"/> is the client ID of a provider that signs in through the system browser.
    /// </summary>
    public bool IsFixedBySignIn(ConnectionFieldDefinition field)
    {
        ArgumentNullException.ThrowIfNull(field);
        return SignsInThroughBrowser && string.Equals(field.Key, "ClientId", StringComparison.Ordinal);
    }

    /// <summary>
    /// The fields that decide which credentials the connection holds.
    /// </summary>
    public IEnumerable<ConnectionFieldDefinition> CredentialChangeFields => Fields.Where(IsCredentialChangeField);

    /// <summary>
    /// Whether <paramref name="field"/> decides which credentials the connection holds. The secret fields, the
    /// choices that reveal a secret field, the fields revealed by such a choice, the username and any field that
    /// may not be exported are; the root path is not, and no field is for a provider that signs in through the
    /// browser.
    /// </summary>
    public bool IsCredentialChangeField(ConnectionFieldDefinition field)
    {
        ArgumentNullException.ThrowIfNull(field);

        // Checked first, so the root path stays out of the credential set even when it is secret
        // or never exported.
        if (SignsInThroughBrowser || field.IsRootPath)
        {
            return false;
        }

        if (field.IsSecret || ControlsASecret(field))
        {
            return true;
        }

        // A field revealed by a choice that also reveals a secret counts as credential data, even
        // when this field is not secret itself.
        if (field.VisibleWhenKey is { } switchedBy &&
            Find(switchedBy) is { } switcher &&
            ControlsASecret(switcher))
        {
            return true;
        }

        if (string.Equals(field.Key, "Username", StringComparison.Ordinal))
        {
            return true;
        }

        // A field that can never be exported is treated as part of the credentials.
        return !ConnectionExportFormat.MayBeExported(field.Key);
    }

    /// <summary>
    /// Whether <paramref name="field"/> is shown for the recorded <paramref name="values"/>. A field that is not
    /// conditional is always in use; a conditional one is in use while the choice it depends on, or that choice's
    /// default when nothing is recorded, carries the value that reveals it.
    /// </summary>
    public bool IsInUse(ConnectionFieldDefinition field, IReadOnlyDictionary<string, string> values)
    {
        ArgumentNullException.ThrowIfNull(field);
        ArgumentNullException.ThrowIfNull(values);

        if (field.VisibleWhenKey is not { } switchedBy)
        {
            return true;
        }

        var switcher = Find(switchedBy);
        // A recorded value wins even when it is empty; the switcher's default applies only when
        // the key is absent. With no recorded value and no matching field the mode is empty, which
        // reveals only a field whose VisibleWhenValue is empty.
        var mode = values.TryGetValue(switchedBy, out var recorded) ? recorded : switcher?.DefaultValue ?? string.Empty;
        // Ordinal comparison, so a value differing only in case does not reveal the field.
        return string.Equals(mode, field.VisibleWhenValue, StringComparison.Ordinal);
    }

    /// <summary>The field with the given key, or <see langword="null"/> when the form has no such field.</summary>
    public ConnectionFieldDefinition? Find(string key) =>
        Fields.FirstOrDefault(field => string.Equals(field.Key, key, StringComparison.Ordinal));

    /// <inheritdoc />
    public override string ToString() => $"{DisplayName} form ({Fields.Count} fields)";
}
