/*
 * Backs one form row built from a field definition: it holds the typed value, the row's
 * visibility, a read-only flag and the error shown for it. For choice fields, Value and
 * SelectedChoice are kept in step by the two partial change hooks, and any change to Value clears
 * the current error. Adopt swaps in a new definition with the same key and kind, selects the
 * choice again and re-checks only an error that is already showing. The browse command opens a
 * local file picker. It rejects a file its problem check flags before storing the path, then
 * validates the path against the definition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// One rendered specification field: its label, its rules, what has been typed into it and whether it
/// may be seen at all.
/// </summary>
public sealed partial class ConnectionFieldViewModel : ViewModelBase
{
    /// <summary>
    /// When this is null, OffersBrowse is false and the row never shows a browse button.
    /// </summary>
    private readonly LocalFilePicker? _filePicker;
    /// <summary>
    /// Takes the row's current normalized value and returns the folder the picker should open in,
    /// or null.
    /// </summary>
    private readonly Func<string, string?> _startFolderFor;
    /// <summary>
    /// Returns a message describing what is wrong with a picked path, or null if the path is
    /// acceptable.
    /// </summary>
    private readonly Func<string, string?> _describeFileProblem;

    public static string BrowseLabel => Localized.Of("Browse...");
    public static string PickerFailedText => Localized.Of("Allalin could not open this computer's file picker. Type the path instead.");

    public ConnectionFieldViewModel(ConnectionFieldDefinition definition, LocalFilePicker? filePicker = null)
        : this(definition, filePicker, LocalKeyFile.StartFolderFor, LocalKeyFile.DescribeProblem)
    {
    }

    /// <summary>
    /// Seam for the tests, which supply their own start-folder lookup and file check.
    /// </summary>
    internal ConnectionFieldViewModel(
        ConnectionFieldDefinition definition,
        LocalFilePicker? filePicker,
        Func<string, string?> startFolderFor,
        Func<string, string?> describeFileProblem)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(startFolderFor);
        ArgumentNullException.ThrowIfNull(describeFileProblem);

        _filePicker = filePicker;
        _startFolderFor = startFolderFor;
        _describeFileProblem = describeFileProblem;
        Definition = definition;
        // Definition is assigned before Value so that OnValueChanged already sees the field's
        // kind.
        Value = definition.DefaultValue;
        IsVisible = !definition.IsConditional;

        if (definition.Kind == ConnectionFieldKind.Choice)
        {
            // Needed even though OnValueChanged can select the choice: when the default is null,
            // Value does not change, so that hook never fires.
            SelectedChoice = ChoiceFor(definition.DefaultValue);
        }
    }

    public ConnectionFieldDefinition Definition { get; private set; }

    public string Key => Definition.Key;

    public string Label => Definition.Label;

    /// <summary>The label the page draws, with the marker for an optional field.</summary>
    public string DisplayLabel => IsRequired || IsChoiceEntry
        ? Label
        : Localized.Format("{0} (optional)", Label);

    public string? Hint => Definition.Hint;

    public bool IsRequired => Definition.IsRequired;

    public bool IsRootPath => Definition.IsRootPath;

    public bool BelongsInTheCredentialBag => Definition.BelongsInTheCredentialBag;

    public IReadOnlyList<ConnectionFieldChoice> Choices => Definition.Choices;

    public bool IsSecretEntry => Definition.Kind == ConnectionFieldKind.Secret;

    public bool IsChoiceEntry => Definition.Kind == ConnectionFieldKind.Choice;

    /// <summary>Typed text that is neither a secret nor a choice.</summary>
    public bool IsPlainEntry => !IsSecretEntry && !IsChoiceEntry;

    public bool HasHint => Hint is not null;

    /// <summary>Whether this row offers a local file picker at all.</summary>
    public bool OffersBrowse => Definition.BrowsesForLocalFile && _filePicker is not null && IsPlainEntry;

    /// <summary>Whether the file picker can be opened right now.</summary>
    public bool CanBrowse => OffersBrowse && IsChangeable && !IsBrowsing;

    public string BrowseName => Localized.Format("Browse for {0}", Label);

    public string BrowseTitle => Localized.Format("Choose the {0}", Label.ToLowerInvariant());

    public string NormalizedValue => Definition.Normalize(Value);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NormalizedValue))]
    private string? value;

    /// <summary>The radio bound to this entry; writes straight through to <see cref="Value"/>.</summary>
    [ObservableProperty]
    private ConnectionFieldChoice? selectedChoice;

    [ObservableProperty]
    private bool isVisible;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsChangeable))]
    [NotifyPropertyChangedFor(nameof(CanBrowse))]
    [NotifyCanExecuteChangedFor(nameof(BrowseCommand))]
    private bool isReadOnly;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanBrowse))]
    [NotifyCanExecuteChangedFor(nameof(BrowseCommand))]
    public partial bool IsBrowsing { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    public partial string? ErrorMessage { get; private set; }

    public bool HasError => ErrorMessage is not null;

    public bool IsChangeable => !IsReadOnly;

    /// <summary>
    /// Checks the value against the field's definition and shows the problem, if there is one.
    /// </summary>
    public bool Validate()
    {
        // The definition returns null for a valid value, which leaves HasError false.
        ErrorMessage = Definition.Validate(Value);
        return !HasError;
    }

    public void ClearError() => ErrorMessage = null;

    /// <summary>
    /// Hands every row the definition the form holds for the same key; a row the form does not name
    /// keeps the definition it has.
    /// </summary>
    internal static void AdoptAll(IEnumerable<ConnectionFieldViewModel> fields, ConnectionProviderForm form)
    {
        foreach (var field in fields)
        {
            var definition = form.Find(field.Key);
            if (definition is not null)
            {
                field.Adopt(definition);
            }
        }
    }

    internal void Adopt(ConnectionFieldDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);

        // Keys are compared ordinally and the kind must match, so that properties such as
        // IsChoiceEntry keep their meaning after the swap.
        if (!string.Equals(definition.Key, Definition.Key, StringComparison.Ordinal) || definition.Kind != Definition.Kind)
        {
            throw new ArgumentException("A row can only adopt the same field it was built for.", nameof(definition));
        }

        Definition = definition;
        if (IsChoiceEntry)
        {
            // Choices is derived from Definition and has no change attribute, so it is announced
            // by hand.
            OnPropertyChanged(nameof(Choices));
            // The new definition may supply different choice objects, so the selection is resolved
            // again by value. A value none of the new choices names leaves SelectedChoice null
            // without clearing Value.
            SelectedChoice = ChoiceFor(Value);
        }

        // Only a row that already shows an error is re-checked, so a row with no error showing
        // does not gain one just from the swap.
        if (HasError)
        {
            ErrorMessage = Definition.Validate(Value);
        }

        RefreshLocalizedText();
    }

    [RelayCommand(CanExecute = nameof(CanBrowse))]
    private async Task BrowseAsync(CancellationToken cancellationToken)
    {
        // Checked again, like the export command, because the command can be invoked directly.
        if (!CanBrowse || _filePicker is null)
        {
            return;
        }

        IsBrowsing = true;
        try
        {
            string? picked;
            try
            {
                picked = await _filePicker.PickFileAsync(BrowseTitle, _startFolderFor(NormalizedValue), cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                ErrorMessage = PickerFailedText;
                return;
            }

            // An empty or whitespace result counts as a dismissed picker and leaves the value
            // unchanged.
            if (string.IsNullOrWhiteSpace(picked))
            {
                return;
            }

            // The file check runs before Value is assigned, so a flagged file never replaces what
            // was there before.
            var chosenProblem = _describeFileProblem(picked);
            if (chosenProblem is not null)
            {
                ErrorMessage = chosenProblem;
                return;
            }

            // Value must be set before the validation error is shown, because OnValueChanged
            // clears ErrorMessage and would otherwise erase it.
            Value = picked;
            var rejection = Definition.Validate(picked);
            if (rejection is not null)
            {
                ErrorMessage = rejection;
            }
        }
        finally
        {
            IsBrowsing = false;
        }
    }

    public void Reset()
    {
        // Cleared explicitly because, when Value already equals the default, the change hook that
        // normally clears the error does not run.
        ErrorMessage = null;
        Value = Definition.DefaultValue;
        if (IsChoiceEntry)
        {
            // Selected explicitly for the same reason: an unchanged Value never reaches
            // OnValueChanged.
            SelectedChoice = ChoiceFor(Definition.DefaultValue);
        }
    }

    private ConnectionFieldChoice? ChoiceFor(string? value) =>
        Choices.FirstOrDefault(choice => string.Equals(choice.Value, value, StringComparison.Ordinal));

    // A value no option names leaves the selected radio where it is.
    partial void OnValueChanged(string? value)
    {
        ErrorMessage = null;

        if (!IsChoiceEntry)
        {
            return;
        }

        var match = ChoiceFor(value);
        // The reference check ends the back-and-forth between the hooks. Selecting a choice writes
        // its value to Value, which then finds that same choice and stops.
        if (match is not null && !ReferenceEquals(match, SelectedChoice))
        {
            SelectedChoice = match;
        }
    }

    partial void OnSelectedChoiceChanged(ConnectionFieldChoice? value)
    {
        // Clearing the selection leaves Value as it was.
        if (value is not null)
        {
            Value = value.Value;
        }
    }
}
