namespace Allalin.UI.ViewModels;

using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Allalin.UI.Localization;

/// <summary>
/// One editable field of a connection, shown when there is something to fill in about a
/// connection that already exists.
/// </summary>
/// <remarks>
/// A secret is never read back out of the vault, so a stored one can only be replaced or
/// forgotten, never revealed.
/// </remarks>
public sealed partial class CredentialFieldViewModel : ViewModelBase
{
    /// <summary>What a stored secret's empty entry means: keep it.</summary>
    public static string KeepStoredPlaceholderText
        => Localized.Of("Stored. Leave empty to keep it.");

    /// <summary>What a secret shows while nothing is stored yet.</summary>
    public static string NothingStoredPlaceholderText
        => Localized.Of("Nothing stored yet");

    /// <summary>
    /// Secrets are never passed in; for those only hasStoredValue says whether one exists.
    /// </summary>
    public CredentialFieldViewModel(
        ConnectionFieldDefinition definition,
        bool hasStoredValue,
        string? storedValue = null,
        LocalFilePicker? filePicker = null)
    {
        ArgumentNullException.ThrowIfNull(definition);

        HasStoredValue = hasStoredValue;
        // Set before the Field and its placeholder are read, since Placeholder and OffersClear
        // depend on HasStoredValue.
        Field = new ConnectionFieldViewModel(definition, filePicker);

        // A stored non-secret value is shown as it is; secrets are never filled in.
        if (!definition.IsSecret && storedValue is not null)
        {
            Field.Value = storedValue;
        }

        // Filling in the stored value may raise a validation error; clearing it keeps a freshly
        // opened field from showing one.
        Field.ClearError();
    }

    /// <summary>The same field the connect dialog uses, with its label, prompt and validation filled in.</summary>
    public ConnectionFieldViewModel Field { get; }

    public string Key => Field.Key;

    public bool HasStoredValue { get; }

    public bool IsSecret => Field.IsSecretEntry;

    /// <summary>The entry's placeholder: only a secret has one, telling whether a value is stored.</summary>
    public string Placeholder => !IsSecret
        ? null!
        : HasStoredValue
            ? KeepStoredPlaceholderText
            : NothingStoredPlaceholderText;

    /// <summary>Only a saved secret is worth offering to forget; a required one is replaced rather than cleared.</summary>
    public bool OffersClear => IsSecret && HasStoredValue && !Field.IsRequired;

    /// <summary>The checkbox's label: "Forget the stored client secret".</summary>
    public string ClearLabel => Localized.Format("Forget the stored {0}", Field.Label.ToLowerInvariant());

    /// <summary>
    /// Whether the stored secret should be forgotten; checking it empties the entry.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSecretChangeable))]
    private bool _clearStored;

    /// <summary>
    /// Raised along with ClearStored, so the entry is disabled while the stored secret is marked to
    /// be forgotten.
    /// </summary>
    public bool IsSecretChangeable => !ClearStored;

    partial void OnClearStoredChanged(bool value)
    {
        if (value)
        {
            // Emptied so a half-typed replacement isn't saved along with the request to forget;
            // clearing the error keeps the field from being marked for it.
            Field.Value = string.Empty;
            Field.ClearError();
        }
    }

    /// <summary>A hidden field is part of another choice, so it can't be wrong; a secret left empty isn't being changed either.</summary>
    public bool Validate()
    {
        if (!Field.IsVisible)
        {
            Field.ClearError();
            return true;
        }

        // An empty entry over a stored secret means keep it, unless the user chose to forget it;
        // then the normal rules apply again.
        if (IsSecret && Field.Value.Length == 0 && HasStoredValue && !ClearStored)
        {
            Field.ClearError();
            return true;
        }

        return Field.Validate();
    }

    /// <summary>Refreshes the localized texts of this field.</summary>
    internal void RedrawLabels() => RefreshLocalizedText();
}
