using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Allalin.Security;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// The view model of the window for changing the secrets a connection uses. It lists the values
/// the connection's provider asks for, prefilled with everything stored except the secrets, then
/// checks the new set with the service and stores it in one step. Whether it offers sign in
/// again is left to the same editing service the edit window uses.
/// </summary>
public sealed partial class ChangeCredentialsViewModel : ViewModelBase
{
    private readonly ConnectionCredentialManager _manager;
    private readonly ILogger<ChangeCredentialsViewModel> _logger;
    private readonly IConnectionEditing? _editing;
    private readonly LocalFilePicker? _filePicker;
    private readonly Guid _connectionId;
    private CredentialsToChange? _loaded;
    private bool _refreshingVisibility;

    public static string Title => Localized.Of("Change credentials");
    public static string FieldListName => Localized.Of("Credentials");
    public static string SaveLabel => Localized.Of("Save credentials");
    public static string SaveWithoutCheckingLabel => Localized.Of("Save without checking");
    public static string CancelLabel => Localized.Of("Cancel");

    public static string IntroNotice => Localized.Of(
        "Passwords and keys are never shown here. Leave a stored one empty to keep it. Allalin checks the new credentials with the server before saving them.");

    /// <summary>The note shown when this connection is missing credentials.</summary>
    public static string MissingNotice => Localized.Of(
        "Some credentials this connection needs are not stored yet, for example because it was imported from a file. Enter them below.");
    public static string LoadingNotice => Localized.Of("Reading this connection's credentials.");
    public static string CheckingNotice => Localized.Of("Checking the new credentials with the server, then saving them.");
    public static string SavingNotice => Localized.Of("Saving the new credentials.");
    public static string NothingChangedText => Localized.Of("Nothing was changed. Enter a new value to save.");

    /// <summary>The line shown when the server refused the values; the message there is the server's own.</summary>
    public static string RefusedGuidance => Localized.Of(
        "Nothing was saved. Check the credentials and try again, or save them without checking.");

    public static string LoadFailureText => Localized.Of(
        "Allalin could not read this connection's credentials. The details are in the log.");

    public static string SaveFailureText => Localized.Of(
        "Allalin could not save these credentials. The details are in the log.");

    /// <summary>The credential rows in the order the provider defines.</summary>
    public ObservableCollection<CredentialFieldViewModel> Fields { get; } = [];

    /// <summary>Builds the view model; nothing is read until loading.</summary>
    /// <param name="editing">The editing service; without it the sign in again button is never offered.</param>
    /// <param name="filePicker">The file browse dialog, or null when there is no window to host one.</param>
    public ChangeCredentialsViewModel(Guid connectionId, ConnectionCredentialManager manager,
        ILogger<ChangeCredentialsViewModel> logger, IConnectionEditing? editing = null,
        LocalFilePicker? filePicker = null)
    {
        ArgumentNullException.ThrowIfNull(manager);
        ArgumentNullException.ThrowIfNull(logger);
        // An empty id could never name a stored connection, so it is refused here rather than
        // failing later during the load.
        if (connectionId == Guid.Empty)
        {
            throw new ArgumentException("Connection id must not be empty.", nameof(connectionId));
        }

        _connectionId = connectionId;
        _manager = manager;
        _logger = logger;
        _editing = editing;
        _filePicker = filePicker;

        RedrawWhenTheLanguageChanges();
    }

    /// <summary>The connection whose credentials are being changed.</summary>
    public Guid ConnectionId => _connectionId;

    public string FieldListLabel => FieldListName;
    public string IntroText => IntroNotice;
    public string MissingText => MissingNotice;
    public string LoadingText => LoadingNotice;
    public string SaveButtonLabel => SaveLabel;
    public string SaveWithoutCheckingButtonLabel => SaveWithoutCheckingLabel;
    public string CancelButtonLabel => CancelLabel;

    /// <summary>The sign in again caption, with the edit window's wording.</summary>
    public string SignInAgainButtonLabel => EditConnectionViewModel.SignInAgainLabel;

    /// <summary>The sign in again button's explanation, with the edit window's wording.</summary>
    public string SignInAgainButtonHint => EditConnectionViewModel.SignInAgainHint;

    /// <summary>The browser explanation shown for a connection that signs in through a browser.</summary>
    public string BrowserText => ConnectionCredentialManager.SignsInThroughBrowserText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsReady))]
    [NotifyPropertyChangedFor(nameof(CanSave))]
    [NotifyPropertyChangedFor(nameof(CanSignInAgain))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyCanExecuteChangedFor(nameof(SaveWithoutCheckingCommand))]
    [NotifyCanExecuteChangedFor(nameof(SignInAgainCommand))]
    public partial bool IsLoading { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsReady))]
    [NotifyPropertyChangedFor(nameof(CanSave))]
    [NotifyPropertyChangedFor(nameof(CanSignInAgain))]
    [NotifyPropertyChangedFor(nameof(HasFields))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyCanExecuteChangedFor(nameof(SaveWithoutCheckingCommand))]
    [NotifyCanExecuteChangedFor(nameof(SignInAgainCommand))]
    public partial bool IsLoaded { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSave))]
    [NotifyPropertyChangedFor(nameof(CanSignInAgain))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyCanExecuteChangedFor(nameof(SaveWithoutCheckingCommand))]
    [NotifyCanExecuteChangedFor(nameof(SignInAgainCommand))]
    public partial bool IsSaving { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSave))]
    [NotifyPropertyChangedFor(nameof(CanSignInAgain))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyCanExecuteChangedFor(nameof(SaveWithoutCheckingCommand))]
    [NotifyCanExecuteChangedFor(nameof(SignInAgainCommand))]
    public partial bool IsSaved { get; private set; }

    [ObservableProperty]
    public partial string? SavingText { get; private set; }

    [ObservableProperty]
    public partial string? FailureMessage { get; private set; }

    [ObservableProperty]
    public partial string? ConnectionLabel { get; private set; }

    [ObservableProperty]
    public partial string? ProviderLabel { get; private set; }

    /// <summary>Whether the connection is missing a credential it needs.</summary>
    [ObservableProperty]
    public partial bool IsMissingCredentials { get; private set; }

    /// <summary>Whether the connection signs in through a browser.</summary>
    [ObservableProperty]
    public partial bool SignsInThroughBrowser { get; private set; }

    /// <summary>Whether the sign in again section is offered, with the edit window's rule for it.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSignInAgain))]
    [NotifyCanExecuteChangedFor(nameof(SignInAgainCommand))]
    public partial bool OffersSignInAgain { get; private set; }

    /// <summary>The progress or outcome line for the sign in again, with the edit window's wording.</summary>
    [ObservableProperty]
    public partial string? SignInAgainStatus { get; private set; }

    /// <summary>
    /// Whether the save can go through without the check, after a server refusal. Typing a new
    /// value withdraws it, since the refusal was about the values that were checked.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveWithoutCheckingCommand))]
    public partial bool OffersSaveWithoutChecking { get; private set; }

    /// <summary>True once the stored values are loaded and the rows can be shown.</summary>
    public bool IsReady => IsLoaded && !IsLoading;

    /// <summary>True when there is at least one row to show.</summary>
    public bool HasFields => IsLoaded && Fields.Count > 0;

    /// <summary>
    /// Whether the change can be saved: the values are loaded, no save is running, this one has
    /// not finished, and there is something to write.
    /// </summary>
    public bool CanSave => IsLoaded && !IsLoading && !IsSaving && !IsSaved && Fields.Count > 0;

    /// <summary>
    /// Whether the change can be saved without checking it, which is offered once a check was
    /// refused and no value has been typed since.
    /// </summary>
    public bool CanSaveWithoutChecking => CanSave && OffersSaveWithoutChecking;

    /// <summary>Whether the sign in again button can be used, with the edit window's rule for it.</summary>
    public bool CanSignInAgain => OffersSignInAgain && IsLoaded && !IsLoading && !IsSaving && !IsSaved;

    /// <summary>Raised once the new credentials are stored, so the window can close itself.</summary>
    public event EventHandler? Saved;

    /// <summary>Reads the stored values and builds the rows. A second call does nothing once loaded.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // This also ignores a call made while a load is still running, so two reads never build
        // the rows twice.
        if (IsLoading || IsLoaded)
        {
            return;
        }

        IsLoading = true;
        FailureMessage = null;
        try
        {
            var loaded = await _manager.LoadAsync(_connectionId, cancellationToken);
            // A null result means the connection no longer exists. IsLoaded stays false, which
            // keeps every save and sign-in command disabled.
            if (loaded is null)
            {
                FailureMessage = StoredConnectionEditing.GoneText;
                return;
            }

            Build(loaded);
            // IsLoaded is set only after Build, so CanSave cannot become true before the rows are
            // in place.
            IsLoaded = true;
        }
        catch (OperationCanceledException)
        {
            // The window closed while the values were being read.
        }
        catch (CredentialVaultUnavailableException ex)
        {
            _logger.LogWarning(ex, "The credentials of connection {ConnectionId} could not be read", _connectionId);
            FailureMessage = ex.Message;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Reading the credentials of connection {ConnectionId} failed", _connectionId);
            FailureMessage = LoadFailureText;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Checks the chosen changes and stores them. A refused check keeps them and offers saving
    /// without checking; a set the server accepts is stored and the window closes.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    private Task SaveAsync(CancellationToken cancellationToken) => SaveCoreAsync(_manager.CanVerify, cancellationToken);

    /// <summary>Stores the chosen changes without checking them, for a refused or unverifiable set.</summary>
    [RelayCommand(CanExecute = nameof(CanSaveWithoutChecking))]
    private Task SaveWithoutCheckingAsync(CancellationToken cancellationToken) => SaveCoreAsync(verify: false, cancellationToken);

    /// <summary>
    /// Signs the connection in again through the editing service; this window stays open so a
    /// value can be changed afterwards.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSignInAgain))]
    private async Task SignInAgainAsync(CancellationToken cancellationToken)
    {
        // The CanExecute rule is checked again because the command can be run directly. The
        // _editing check guards the call below.
        if (!CanSignInAgain || _editing is null)
        {
            return;
        }

        FailureMessage = null;
        SignInAgainStatus = EditConnectionViewModel.SigningInAgainNotice;

        // Sign in again reuses IsSaving so that both save commands and this one stay disabled
        // while it runs.
        IsSaving = true;
        try
        {
            var result = await _editing.SignInAgainAsync(_connectionId, cancellationToken);
            if (result.Succeeded)
            {
                SignInAgainStatus = EditConnectionViewModel.SignedInAgainNotice;
            }
            else
            {
                SignInAgainStatus = null;
                FailureMessage = result.Message;
            }
        }
        catch (OperationCanceledException)
        {
            SignInAgainStatus = null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Signing in to connection {ConnectionId} again failed", _connectionId);
            SignInAgainStatus = null;
            FailureMessage = EditConnectionViewModel.SignInAgainFailureText;
        }
        finally
        {
            IsSaving = false;
        }
    }

    private async Task SaveCoreAsync(bool verify, CancellationToken cancellationToken)
    {
        if (!CanSave)
        {
            return;
        }

        FailureMessage = null;

        var allValid = true;
        foreach (var field in Fields)
        {
            // The &= operator is used rather than a short-circuiting && so that every row runs its
            // own Validate and shows its error at once. Stopping at the first invalid row would
            // hide the errors of the rows after it.
            allValid &= field.Validate();
        }

        if (!allValid)
        {
            FailureMessage = EditConnectionViewModel.ValidationFailureText;
            return;
        }

        var changes = Describe();
        // Nothing is sent to the manager when no row produces a change, so an unchanged form never
        // starts a server check.
        if (changes.IsEmpty)
        {
            FailureMessage = NothingChangedText;
            return;
        }

        IsSaving = true;
        // The verify value comes from the manager's CanVerify for a normal save and is false for
        // the unchecked one, which changes only the progress wording here.
        SavingText = verify ? CheckingNotice : SavingNotice;
        try
        {
            var result = await _manager.ChangeAsync(_connectionId, changes, verify, cancellationToken);
            switch (result.Outcome)
            {
                case CredentialChangeOutcome.Saved:
                    OffersSaveWithoutChecking = false;
                    // IsSaved is set before Saved is raised, so every command is already disabled
                    // when the window reacts. The typed secrets are emptied before the window
                    // closes.
                    IsSaved = true;
                    ClearTypedSecrets();
                    Saved?.Invoke(this, EventArgs.Empty);
                    break;
                case CredentialChangeOutcome.Unchanged:
                    FailureMessage = NothingChangedText;
                    break;
                case CredentialChangeOutcome.RefusedByTheServer:
                    OffersSaveWithoutChecking = true;
                    // The server's own message comes first and the guidance follows it. If the
                    // message is null, the line starts with the space.
                    FailureMessage = result.Message + " " + RefusedGuidance;
                    break;
                case CredentialChangeOutcome.Invalid:
                    // The row named by the service is validated again so that it shows its own
                    // error. If no row has that key, only the message is shown.
                    var row = Fields.FirstOrDefault(candidate => candidate.Key == result.FieldKey);
                    row?.Field.Validate();
                    FailureMessage = result.Message;
                    break;
                default:
                    // An outcome without a message falls back to the generic save failure text.
                    FailureMessage = result.Message ?? SaveFailureText;
                    break;
            }
        }
        catch (OperationCanceledException)
        {
            // The window closed while the credentials were being checked.
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Saving the credentials of connection {ConnectionId} failed", _connectionId);
            FailureMessage = SaveFailureText;
        }
        finally
        {
            // This runs on success, failure and cancellation alike, so the buttons come back and
            // the progress line goes away.
            IsSaving = false;
            SavingText = null;
        }
    }

    /// <summary>
    /// Works out what to store from the visible rows. An empty secret row keeps the stored secret
    /// unless the row asks to clear it; an emptied textual row clears its stored value.
    /// </summary>
    private CredentialChanges Describe()
    {
        // Keys are compared ordinally. If two rows share a key, the later row's value wins.
        var changed = new Dictionary<string, string>(StringComparer.Ordinal);
        var cleared = new List<string>();
        // Hidden rows are skipped entirely, so a value left in a hidden textual row is neither
        // written nor cleared.
        foreach (var row in Fields.Where(row => row.Field.IsVisible))
        {
            var value = row.Field.NormalizedValue;
            if (row.IsSecret)
            {
                // An empty secret box means "keep the stored secret". Only an explicit ClearStored
                // on the row turns it into a removal.
                if (value.Length > 0)
                {
                    changed[row.Key] = value;
                }
                else if (row.ClearStored)
                {
                    cleared.Add(row.Key);
                }
            }
            else if (value.Length > 0)
            {
                // Textual values are prefilled from the store, so only a real change is written.
                if (_loaded is null || !_loaded.TryGetValue(row.Key, out var stored) ||
                    !string.Equals(stored, value, StringComparison.Ordinal))
                {
                    changed[row.Key] = value;
                }
            }
            else if (row.HasStoredValue)
            {
                cleared.Add(row.Key);
            }
        }

        return CredentialChanges.Create(changed, cleared);
    }

    /// <summary>Builds the rows from the stored values, prefilled except the secrets.</summary>
    private void Build(CredentialsToChange loaded)
    {
        // The loaded set is kept for the change comparison in Describe and for relabelling when
        // the language changes.
        _loaded = loaded;
        var form = ConnectionFieldCatalog.FormFor(loaded.ProviderType);
        ConnectionLabel = loaded.Label;
        ProviderLabel = form.DisplayName;
        IsMissingCredentials = loaded.IsMissingCredentials;
        SignsInThroughBrowser = loaded.SignsInThroughBrowser;
        // Sign in again is offered only for a browser connection, when an editing service was
        // given and it supports this provider type.
        OffersSignInAgain = loaded.SignsInThroughBrowser && _editing is not null && _editing.CanSignInAgain(loaded.ProviderType);

        // Handlers on the old rows are removed before the list is cleared. Otherwise, edits on
        // discarded rows would still reach this view model.
        foreach (var stale in Fields)
        {
            stale.Field.PropertyChanged -= OnFieldPropertyChanged;
        }

        Fields.Clear();
        foreach (var definition in loaded.Fields)
        {
            // The return value is ignored. When no value is stored for the key, value stays null
            // and the row starts empty.
            loaded.TryGetValue(definition.Key, out var value);
            var field = new CredentialFieldViewModel(definition, loaded.HasStoredValue(definition.Key), value, _filePicker);
            field.Field.PropertyChanged += OnFieldPropertyChanged;
            Fields.Add(field);
        }

        // HasFields and CanSave depend on Fields.Count, which the generated property notifications
        // do not cover, so they are raised here by hand.
        OnPropertyChanged(nameof(HasFields));
        OnPropertyChanged(nameof(CanSave));
        SaveCommand.NotifyCanExecuteChanged();
        // Visibility is applied once after all rows exist, because a conditional row's trigger may
        // come later in the provider's order.
        RefreshVisibility();
    }

    /// <summary>The typed secrets that were stored are cleared from view once the save succeeds.</summary>
    private void ClearTypedSecrets()
    {
        foreach (var row in Fields.Where(row => row.IsSecret))
        {
            row.Field.Value = string.Empty;
        }
    }

    private void OnFieldPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName != nameof(ConnectionFieldViewModel.Value))
        {
            return;
        }

        // Any typed value withdraws the unchecked save, because the refusal applied to the values
        // that were checked. Values set by this class also count, such as a secret emptied on
        // hiding or cleared after saving.
        OffersSaveWithoutChecking = false;
        RefreshVisibility();
    }

    /// <summary>
    /// Keeps the conditional rows in step with the choices. A secret row that gets hidden
    /// empties itself and no longer asks to clear the stored value.
    /// </summary>
    private void RefreshVisibility()
    {
        if (_refreshingVisibility)
        {
            return;
        }

        // Emptying a hidden secret row below sets Value. That raises PropertyChanged, which calls
        // OnFieldPropertyChanged and then this method again. The flag turns that nested call into
        // a no-op instead of a recursion over half-updated rows.
        _refreshingVisibility = true;
        try
        {
            foreach (var row in Fields.Where(row => row.Field.Definition.IsConditional))
            {
                var trigger = Fields.FirstOrDefault(candidate => string.Equals(
                    candidate.Key,
                    row.Field.Definition.VisibleWhenKey,
                    StringComparison.Ordinal))?.Field;
                // If the trigger row is absent, the conditional row stays hidden. The match is an
                // exact ordinal comparison against the trigger's normalized value.
                var visible = trigger is not null && string.Equals(
                    trigger.NormalizedValue,
                    row.Field.Definition.VisibleWhenValue,
                    StringComparison.Ordinal);
                // A row whose visibility did not change is left alone, so a secret is emptied only
                // when its row goes from visible to hidden, not on every refresh.
                if (visible == row.Field.IsVisible)
                {
                    continue;
                }

                row.Field.IsVisible = visible;
                // Only secret rows are emptied on hiding. Textual rows keep their text, and
                // Describe skips them while they are hidden.
                if (!visible && row.IsSecret)
                {
                    row.Field.Value = string.Empty;
                    row.ClearStored = false;
                    row.Field.ClearError();
                }
            }
        }
        finally
        {
            _refreshingVisibility = false;
        }
    }

    protected override void RedrawForLanguage()
    {
        base.RedrawForLanguage();
        // Before loading there are no rows and no provider form to relabel.
        if (_loaded is null)
        {
            return;
        }

        var form = ConnectionFieldCatalog.FormFor(_loaded.ProviderType);
        ProviderLabel = form.DisplayName;
        ConnectionFieldViewModel.AdoptAll(Fields.Select(row => row.Field), form);
        foreach (var row in Fields)
        {
            row.RedrawLabels();
        }
    }
}
