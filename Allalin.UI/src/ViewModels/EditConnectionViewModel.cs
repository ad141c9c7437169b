using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.UI.Drives;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// The edit form for one saved connection — its name, and every field the type asks for
/// except its secrets, which this form does not show and does not change.
///
/// Opening it for provider X edits a connection of provider X. The type is fixed by the sign-in,
/// not by this screen, and the form never offers to change it.
/// </summary>
public sealed partial class EditConnectionViewModel : ViewModelBase
{
    private readonly IConnectionEditing _editing;
    private readonly ILogger<EditConnectionViewModel> _logger;
    private readonly Guid _connectionId;
    private readonly LocalFilePicker? _filePicker;
    private ConnectionProviderForm? _form;

    /// <summary>
    /// The root path the connection was saved with, kept apart from <see cref="Fields"/> because not
    /// every provider has a root-path field, and the connection always has one.
    /// </summary>
    private string _loadedRootPath = string.Empty;

    // Hiding a conditional field puts its default back, and that write is itself a value
    // change, so without a guard the handler would ask again while it is still running.
    private bool _refreshingVisibility;

    /// <summary>
    /// The connection's non-secret settings, in the order the form shows them. The secrets are
    /// never loaded, never shown, and never written by this screen. The setting that decides which
    /// of these are shown is part of this list rather than beside it, so the two cannot disagree.
    /// </summary>
    public ObservableCollection<ConnectionFieldViewModel> Fields { get; } = new();

    public EditConnectionViewModel(
        Guid connectionId,
        IConnectionEditing editing,
        ILogger<EditConnectionViewModel> logger,
        LocalFilePicker? filePicker = null,
        BuiltInOAuthClients? builtInClients = null)
    {
        ArgumentNullException.ThrowIfNull(editing);
        ArgumentNullException.ThrowIfNull(logger);

        // An empty id could never name a saved connection, so it is rejected at construction
        // rather than at load.
        if (connectionId == Guid.Empty)
        {
            throw new ArgumentException("Connection id must not be empty.", nameof(connectionId));
        }

        _connectionId = connectionId;
        _editing = editing;
        _logger = logger;
        _filePicker = filePicker;

        RedrawWhenTheLanguageChanges();
    }

    /// <summary>The connection being edited.</summary>
    public Guid ConnectionId => _connectionId;

    /// <summary>True while the connection's details are being read.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsReady), nameof(CanSave))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand), nameof(SignInAgainCommand))]
    [NotifyPropertyChangedFor(nameof(CanSignInAgain))]
    public partial bool IsLoading { get; private set; }

    /// <summary>True once the connection has been read.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsReady), nameof(CanSave))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand), nameof(SignInAgainCommand))]
    [NotifyPropertyChangedFor(nameof(CanSignInAgain))]
    public partial bool IsLoaded { get; private set; }

    /// <summary>True while the changes are being saved.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsReady), nameof(CanSave))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand), nameof(SignInAgainCommand))]
    [NotifyPropertyChangedFor(nameof(CanSignInAgain))]
    public partial bool IsSaving { get; private set; }

    /// <summary>True once the changes have been saved. Further taps do nothing.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsReady), nameof(CanSave))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand), nameof(SignInAgainCommand))]
    [NotifyPropertyChangedFor(nameof(CanSignInAgain))]
    public partial bool IsSaved { get; private set; }

    /// <summary>The failure behind a failed read or save, already in plain language. Null otherwise.</summary>
    [ObservableProperty] public partial string? FailureMessage { get; private set; }

    /// <summary>The provider this connection uses. It cannot be changed here.</summary>
    [ObservableProperty] public partial string? ProviderLabel { get; private set; }

    /// <summary>The connection's name, as the person currently has it typed.</summary>
    [ObservableProperty] public partial string? Name { get; set; }

    /// <summary>The problem with the name, in plain language. Null when it is fine.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNameError))]
    public partial string? NameError { get; private set; }

    /// <summary>
    /// The derived name, shown while the name box is empty — so what leaving it empty saves is visible
    /// before it is left empty. It is never the saved value.
    /// </summary>
    [ObservableProperty] public partial string? NamePlaceholder { get; private set; }

    /// <summary>True while <see cref="NameError"/> is showing.</summary>
    public bool HasNameError => NameError is not null;

    /// <summary>The mount setting's own wording, shared rather than re-sentenced here.</summary>
    public static string MountAsDriveText => ConnectionMountText.Label;

    /// <summary>The mount setting's hint, shared rather than re-sentenced here.</summary>
    public static string MountAsDriveHintText => ConnectionMountText.Hint;

    /// <summary>The mount setting's label, as the form shows it.</summary>
    public string MountAsDriveLabel => MountAsDriveText;

    /// <summary>The mount setting's hint, as the form shows it.</summary>
    public string MountAsDriveHint => MountAsDriveHintText;

    /// <summary>
    /// Mount this connection as a real drive letter. Offered only for the providers with somewhere
    /// real to mount, so for any other this is always false and saves as false.
    /// </summary>
    [ObservableProperty] public partial bool MountAsDrive { get; set; }

    /// <summary>True for the providers listed in <c>Allalin.UI.Drives.DriveMounts</c>.</summary>
    [ObservableProperty] public partial bool OffersMountAsDrive { get; private set; }

    /// <summary>The tags currently on this connection — what is saved, plus any not yet committed.</summary>
    public ObservableCollection<string> Tags { get; } = new();

    /// <summary>What has been typed into the tag box and not yet turned into a tag. Never saved.</summary>
    [ObservableProperty] public partial string? NewTag { get; set; }

    /// <summary>The problem with the pending tag, in plain language. Null when it is fine.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTagError))]
    public partial string? TagError { get; private set; }

    /// <summary>True while <see cref="TagError"/> is showing.</summary>
    public bool HasTagError => TagError is not null;

    /// <summary>True while the connection has at least one tag.</summary>
    public bool HasTags => Tags.Count > 0;

    public string TagsLabel => Localized.Of("Tags");
    public string TagsHint => Localized.Of("Type a tag and press Enter, or separate several with commas. Select a tag to edit it.");
    public string NewTagPlaceholder => Localized.Of("Add a tag");
    public string AddTagLabel => Localized.Of("Add");
    public string TagListName => Localized.Of("Tags on this connection");
    public static string EditTagHint => Localized.Of("Edit this tag");
    public static string RemoveTagName => Localized.Of("Remove this tag");

    /// <summary>
    /// Whether the connection's type can be signed in to again in a browser, so sign-in is the one
    /// route back once its sign-in has expired or been revoked.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSignInAgain))]
    [NotifyCanExecuteChangedFor(nameof(SignInAgainCommand))]
    public partial bool OffersSignInAgain { get; private set; }

    /// <summary>True while the browser sign-in from <see cref="SignInAgainCommand"/> is still running.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSave), nameof(CanSignInAgain))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand), nameof(SignInAgainCommand))]
    public partial bool IsSigningInAgain { get; private set; }

    /// <summary>What the button that opens the browser sign-in is called.</summary>
    public static string SignInAgainLabel => Localized.Of("Sign in again");

    /// <summary>How to say <see cref="SignInAgainLabel"/> as an automation name.</summary>
    public static string SignInAgainHint => Localized.Of("Opens your web browser to sign in to this connection again, for when its sign-in has expired or been revoked. Nothing else about the connection changes.");

    /// <summary>What is shown while they are finishing the sign-in in the browser.</summary>
    public static string SigningInAgainNotice => Localized.Of("Waiting for you to finish signing in in your web browser.");

    /// <summary>What the button is called, for the UI that has them on separate lines.</summary>
    public string SignInAgainButtonLabel => SignInAgainLabel;

    /// <summary>What the button may be called by assistive technology.</summary>
    public string SignInAgainButtonHint => SignInAgainHint;

    /// <summary>What is shown once the sign-in taken again has been reached and kept.</summary>
    public static string SignedInAgainNotice => Localized.Of("Signed in again. The new sign-in has been kept.");

    /// <summary>
    /// What <see cref="FailureMessage"/> shows when signing in again did not work.
    /// </summary>
    public static string SignInAgainFailureText => Localized.Of("Allalin could not sign in to this connection again. The details are in the log.");

    /// <summary>True once <see cref="SignInAgainCommand"/> is allowed to run.</summary>
    public bool CanSignInAgain => OffersSignInAgain && IsLoaded && !IsLoading && !IsSaving && !IsSaved && !IsSigningInAgain;

    /// <summary>True once the form has something to show in edit mode.</summary>
    public bool IsReady => IsLoaded && !IsLoading;

    /// <summary>True while the form is allowed to be saved.</summary>
    public bool CanSave => IsLoaded && !IsLoading && !IsSaving && !IsSaved && !IsSigningInAgain;

    public static string FieldListName => Localized.Of("Connection details");
    public static string Title => Localized.Of("Edit connection");
    public static string SaveLabel => Localized.Of("Save changes");
    public static string CancelLabel => Localized.Of("Cancel");
    public static string LoadingNotice => Localized.Of("Reading this connection's details.");
    public static string SavingNotice => Localized.Of("Saving this connection's details.");

    /// <summary>
    /// Said once, here, rather than restated under each page. Naming where the change is made is what
    /// stops this being read as "you cannot update your credentials".
    /// </summary>
    public static string SecretsNotice => Localized.Of("Passwords and keys are not shown here and are left exactly as they are. To change one, use Change credentials in the connection's menu.");
    public static string NameLabel => ConnectionName.Label;
    public static string NameHint => ConnectionName.Hint;
    public static string LockedFieldHint => Localized.Of("This cannot be changed here. Use Change credentials in the connection's menu to sign in a different way.");
    public static string ValidationFailureText => Localized.Of("Check the fields marked below, then try again.");
    public static string LoadFailureText => Localized.Of("Allalin could not read this connection's details. The details are in the log.");
    public static string SaveFailureText => Localized.Of("Allalin could not save this connection. The details are in the log.");

    /// <summary>
    /// The visible fields, for a screen to lay out. Announced again each time the fields' visibility
    /// is refreshed.
    /// </summary>
    public IEnumerable<ConnectionFieldViewModel> VisibleFields => Fields.Where(row => row.IsVisible);

    /// <summary>Raised once the changes have been saved.</summary>
    public event EventHandler? Saved;

    /// <summary>
    /// Reads the connection's non-secret details and fills the form with them.
    ///
    /// Only the non-secret details are read. The credentials are never loaded here, because nothing
    /// on this screen shows them.
    /// </summary>
    /// <param name="cancellationToken">Stops the read.</param>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // A second load, whether running or finished, does nothing, so the fields are not rebuilt
        // over edits already made.
        if (IsLoading || IsLoaded)
        {
            return;
        }

        IsLoading = true;
        FailureMessage = null;

        try
        {
            EditableConnection? loaded = await _editing.LoadAsync(_connectionId, cancellationToken);

            // A null result leaves IsLoaded false, so Save and Sign in again stay unavailable.
            if (loaded is null)
            {
                // The connection is gone; said in the same words used everywhere else for it.
                FailureMessage = StoredConnectionEditing.GoneText;

                return;
            }

            Build(loaded);
            // IsLoaded is set only after Build completes, so a failure during Build leaves the
            // form not ready.
            IsLoaded = true;
        }
        catch (OperationCanceledException)
        {
            // The screen left; nothing is shown for a screen nobody is looking at.
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Reading connection {ConnectionId} for editing failed", _connectionId);
            FailureMessage = LoadFailureText;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync(CancellationToken cancellationToken)
    {
        // The command may still be invoked directly. When it is, CanSave and a built form are
        // checked again here.
        if (!CanSave || _form is null)
        {
            return;
        }

        FailureMessage = null;

        // Validation runs before IsSaving is set, so a failed check never disables the form or
        // announces a save.
        if (!Validate())
        {
            FailureMessage = ValidationFailureText;
            return;
        }

        ConnectionEdits edits;

        try
        {
            // Describe runs outside the IsSaving block, so a failure here leaves the form editable
            // with nothing sent.
            edits = Describe();
        }
        catch (Exception ex)
        {
            // A form that could not say what it holds is reported, not fatal.
            _logger.LogError(ex, "The edit form of connection {ConnectionId} produced values that could not be saved", _connectionId);
            FailureMessage = SaveFailureText;
            return;
        }

        IsSaving = true;

        try
        {
            ConnectionChangeResult result = await _editing.SaveAsync(_connectionId, edits, cancellationToken);

            if (result.Succeeded)
            {
                IsSaved = true;
                // IsSaved is set before Saved is raised, so a handler that reads CanSave already
                // sees false and cannot start a second save.
                Saved?.Invoke(this, EventArgs.Empty);

                return;
            }

            // A save that completed but did not succeed shows the result's own message rather than
            // SaveFailureText, and the form stays editable.
            FailureMessage = result.Message;
        }
        catch (OperationCanceledException)
        {
            // Left before the save finished.
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Saving connection {ConnectionId} failed", _connectionId);
            FailureMessage = SaveFailureText;
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>Stops the work still running in this form. Called by the screen when it is left.</summary>
    public void CancelPendingWork()
    {
        // Two commands, so both are stopped.
        SignInAgainCommand.Cancel();
        // Cancelling an idle command does nothing, so both can be cancelled unconditionally.
        SaveCommand.Cancel();
    }

    /// <summary>
    /// Opens a browser sign-in for the connection being edited again, and replaces its remembered
    /// sign-in with the new one on success. Nothing else on the connection changes.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSignInAgain))]
    private async Task SignInAgainAsync(CancellationToken cancellationToken)
    {
        // Rechecked on entry because the command can be executed without its CanExecute being
        // consulted.
        if (!CanSignInAgain)
        {
            return;
        }

        FailureMessage = null;
        SignInAgainStatus = SigningInAgainNotice;
        // The status is set before the flag, so the notice is already in place when the UI reacts
        // to IsSigningInAgain.
        IsSigningInAgain = true;

        try
        {
            // The token reaches the browser wait, so CancelPendingWork releases it on leave.
            ConnectionChangeResult result = await _editing.SignInAgainAsync(_connectionId, cancellationToken);

            if (result.Succeeded)
            {
                SignInAgainStatus = SignedInAgainNotice;
            }
            else
            {
                SignInAgainStatus = null;
                FailureMessage = result.Message;
            }
        }
        catch (OperationCanceledException)
        {
            // Left the screen while the browser was still open.
            SignInAgainStatus = null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Signing in to connection {ConnectionId} again failed", _connectionId);
            SignInAgainStatus = null;
            FailureMessage = SignInAgainFailureText;
        }
        finally
        {
            IsSigningInAgain = false;
        }
    }

    /// <summary>What the sign-in from <see cref="SignInAgainCommand"/> is doing, or that it worked. Null otherwise.</summary>
    [ObservableProperty] public partial string? SignInAgainStatus { get; private set; }

    private void Build(EditableConnection loaded)
    {
        ConnectionProviderForm form = ConnectionFieldCatalog.FormFor(loaded.ProviderType);
        _form = form;
        _loadedRootPath = loaded.RootPath;

        ProviderLabel = form.DisplayName;
        Name = loaded.Name;
        NameError = null;
        // The placeholder is computed with no name, so it shows the name a blank box would turn
        // into.
        NamePlaceholder = ConnectionName.LabelFor(null, loaded.ProviderType, loaded.RootPath);
        OffersMountAsDrive = DriveMounts.Supports(loaded.ProviderType);
        OffersSignInAgain = _editing.CanSignInAgain(loaded.ProviderType);
        // A stored mount flag for a provider that cannot mount is dropped at load, matching what
        // Describe saves.
        MountAsDrive = OffersMountAsDrive && loaded.MountAsDrive;
        AdoptTags(loaded.Tags);

        // The handlers are detached from the old rows before Clear, so a row left over from an
        // earlier build cannot trigger a visibility refresh here.
        foreach (ConnectionFieldViewModel row in Fields)
        {
            row.PropertyChanged -= OnFieldPropertyChanged;
        }

        Fields.Clear();

        foreach (ConnectionFieldDefinition definition in form.NonSecretFields)
        {
            var row = new ConnectionFieldViewModel(definition, _filePicker)
            {
                // Not only the secrets: a provider's sign-in type can fix its own non-secret choice too.
                IsReadOnly = form.ControlsASecret(definition) || form.IsFixedBySignIn(definition)
            };

            if (definition.IsRootPath)
            {
                // The root path comes from the connection's own property, not from its settings.
                row.Value = loaded.RootPath;
            }
            else if (loaded.TryGetValue(definition.Key, out string? stored) && Offers(definition, stored))
            {
                // Only a stored value this form offers is shown. One that is not stays at its default.
                row.Value = stored;
            }

            // Errors are cleared after the value is set, so the values put in at load never show
            // as mistakes.
            row.ClearError();
            // The handler is attached after the initial value is set, so filling the rows does not
            // trigger a refresh per row. One refresh follows once all rows are added.
            row.PropertyChanged += OnFieldPropertyChanged;
            Fields.Add(row);
        }

        RefreshVisibility();
    }

    private static bool Offers(ConnectionFieldDefinition definition, string value)
    {
        // Fields that are not choices accept any stored value. A choice accepts only an exact,
        // case-sensitive match to one of its options.
        return definition.Kind != ConnectionFieldKind.Choice
            || definition.Choices.Any(choice => string.Equals(choice.Value, value, StringComparison.Ordinal));
    }

    /// <summary>
    /// Every visible field, all at once. Stopping at the first wrong one would send them back and
    /// forth field by field, and the name and the pending tags are checked as well.
    /// </summary>
    private bool Validate()
    {
        NameError = ConnectionName.Validate(Name);
        bool valid = NameError is null;

        // Pending tags are committed during validation, so tags typed but never added are still
        // saved. A bad tag fails the whole save, while the other checks still run.
        valid &= AddPendingTags();

        foreach (ConnectionFieldViewModel row in Fields)
        {
            // A hidden field's stale error is cleared and its value is not checked, because it is
            // not saved.
            if (!row.IsVisible)
            {
                row.ClearError();
                continue;
            }

            valid &= row.Validate();
        }

        return valid;
    }

    private ConnectionEdits Describe()
    {
        var settings = new Dictionary<string, string>(StringComparer.Ordinal);

        // When the type has no root-path field, the root path the connection already has is kept.
        string rootPath = _form?.RootPathField is null ? _loadedRootPath : string.Empty;

        // Hidden fields are left out entirely. They were reset on hiding, and skipping them keeps
        // a default from being saved as a chosen setting.
        foreach (ConnectionFieldViewModel row in Fields.Where(field => field.IsVisible))
        {
            string normalized = row.NormalizedValue;

            if (row.IsRootPath)
            {
                rootPath = normalized;
            }
            // An empty value is simply left out.
            else if (normalized.Length > 0)
            {
                settings[row.Key] = normalized;
            }
        }

        // The mount flag is masked again here, so a provider without drive mounts always saves
        // false even if MountAsDrive was set.
        return ConnectionEdits.Create(rootPath, settings, Name, OffersMountAsDrive && MountAsDrive, Tags);
    }

    private void OnFieldPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Only a change of a value can change which fields are offered. Revalidating on every
        // keystroke would scold someone for a value they have not typed yet.
        if (args.PropertyName == nameof(ConnectionFieldViewModel.Value))
        {
            RefreshVisibility();
        }
    }

    /// <summary>
    /// Shows only the fields the provider's setting currently offers. A hidden field that still held
    /// a value would be stored as a second, silently unchosen setting, so hiding it always resets
    /// it to its default.
    /// </summary>
    private void RefreshVisibility()
    {
        // Returning here keeps the nested call from a reset-triggered value change from walking
        // the fields a second time while the outer pass is still in its loop.
        if (_refreshingVisibility)
        {
            return;
        }

        _refreshingVisibility = true;

        try
        {
            RefreshVisibilityOnce();
        }
        finally
        {
            // Cleared in finally so that an exception from a field's reset cannot leave visibility
            // refreshing switched off for the rest of the form's life.
            _refreshingVisibility = false;
        }
    }

    private void RefreshVisibilityOnce()
    {
        foreach (ConnectionFieldViewModel field in Fields.Where(field => field.Definition.IsConditional))
        {
            ConnectionFieldViewModel? controller = Fields.FirstOrDefault(candidate =>
                string.Equals(candidate.Key, field.Definition.VisibleWhenKey, StringComparison.Ordinal));

            // A conditional field whose controlling key is not among the rows is always hidden.
            // The match is an ordinal comparison against the normalized value, so case and spacing
            // in the raw text do not matter only so far as normalization removes them.
            bool visible = controller is not null &&
                string.Equals(controller.NormalizedValue, field.Definition.VisibleWhenValue, StringComparison.Ordinal);

            // Visibility is written only when it differs, so a field that stays visible keeps what
            // was typed and a field that stays hidden is not reset again.
            if (visible != field.IsVisible)
            {
                field.IsVisible = visible;

                if (!visible)
                {
                    // Only a field that has just become hidden is reset. Once its default is
                    // written back, that write raises a value change, which the guard in
                    // RefreshVisibility swallows.
                    field.Reset();
                }
            }
        }

        OnPropertyChanged(nameof(VisibleFields));
    }

    protected override void RedrawForLanguage()
    {
        base.RedrawForLanguage();

        // The type is fixed by the sign-in, so the catalogue is asked again for the one already
        // on show, and the fields take its new wording.
        if (_form is not null)
        {
            // The provider type is kept, and only the catalogue's wording for it is refreshed.
            // Field values are left to AdoptAll.
            _form = ConnectionFieldCatalog.FormFor(_form.ProviderType);
            ConnectionFieldViewModel.AdoptAll(Fields, _form);
        }

        // The name's error is re-worded only while it is showing.
        if (NameError is not null)
        {
            // Validating again only re-words the message. Validate returns null once the name is
            // fine, which also hides a message that no longer applies.
            NameError = ConnectionName.Validate(Name);
        }
    }

    partial void OnNameChanged(string? value)
    {
        // Any edit to the name hides its error until the next save attempt.
        NameError = null;
    }

    partial void OnNewTagChanged(string? value)
    {
        TagError = null;
    }

    /// <summary>
    /// Turns the text in the tag box into tags — all of them, or none when one of them is not
    /// allowed. Anything already entered as a tag stays a tag.
    /// </summary>
    private bool AddPendingTags()
    {
        List<string> pieces = (NewTag ?? string.Empty)
            .Split(',')
            .Select(ConnectionTags.Clean)
            .Where(piece => piece.Length > 0)
            .ToList();

        // A box of only commas and spaces counts as nothing pending. It is cleared and treated as
        // valid, so saving is not blocked by it.
        if (pieces.Count == 0)
        {
            // Nothing to add.
            NewTag = null;
            return true;
        }

        string? problem = ProblemWith(pieces);

        if (problem is not null)
        {
            TagError = problem;
            return false;
        }

        foreach (string piece in pieces)
        {
            Tags.Add(piece);
        }

        NewTag = null;
        TagError = null;
        OnPropertyChanged(nameof(HasTags));
        return true;
    }

    /// <summary>The single reason the pending tags cannot all be added, or null when they can.</summary>
    private string? ProblemWith(IReadOnlyList<string> pieces)
    {
        var known = new HashSet<string>(Tags, ConnectionTags.Comparer);

        foreach (string piece in pieces)
        {
            if (!ConnectionTags.IsAllowed(piece))
            {
                return Localized.Format("A tag can be at most {0} characters long.", 32);
            }

            // A piece that matches an existing tag, or an earlier piece in the same box, is
            // rejected by the tag comparer. One duplicate blocks the whole batch.
            if (!known.Add(piece))
            {
                return Localized.Format("“{0}” is already a tag on this connection.", piece);
            }
        }

        // The limit is counted over existing tags plus the new ones together. For example, 18
        // saved tags plus 3 pending gives 21, so none of the three are added.
        return known.Count > 20
            ? Localized.Format("A connection can have at most {0} tags.", 20)
            : null;
    }

    /// <summary>
    /// Replaces the tags with the ones the connection was saved with, and clears the tag box.
    /// </summary>
    private void AdoptTags(IEnumerable<string> tags)
    {
        Tags.Clear();

        foreach (string tag in tags)
        {
            Tags.Add(tag);
        }

        NewTag = null;
        TagError = null;
        OnPropertyChanged(nameof(HasTags));
    }

    /// <summary>Commits what is in the tag box, however it was typed.</summary>
    [RelayCommand]
    private void AddTag() => AddPendingTags();

    /// <summary>Takes a tag off. From the tag's own button, so there is no ambiguous tag to pick.</summary>
    [RelayCommand]
    private void RemoveTag(string? tag)
    {
        if (tag is not null && Tags.Remove(tag))
        {
            TagError = null;
            OnPropertyChanged(nameof(HasTags));
        }
    }

    /// <summary>
    /// Editing a tag takes it off and puts it back in the tag box as text to change.
    /// </summary>
    [RelayCommand]
    private void EditTag(string? tag)
    {
        if (tag is null || !Tags.Remove(tag))
        {
            return;
        }

        OnPropertyChanged(nameof(HasTags));
        // The edited tag is appended after whatever is already in the box, so pending text is
        // kept. For example, a box holding " work " and the tag "home" becomes "work, home", which
        // AddPendingTags later splits back into two tags.
        NewTag = string.IsNullOrWhiteSpace(NewTag) ? tag : NewTag.Trim() + ", " + tag;
    }
}
