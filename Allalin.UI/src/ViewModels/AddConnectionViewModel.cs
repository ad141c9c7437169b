using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.UI.Drives;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

public sealed partial class AddConnectionViewModel : ViewModelBase
{
    private readonly IConnectionCreation _creation;
    private readonly ConnectionTest _test;
    private readonly ILogger<AddConnectionViewModel> _logger;
    private readonly Guid? _workspaceId;
    private readonly LocalFilePicker? _filePicker;
    private readonly ConnectionSignIn? _signIn;

    // The sign-in tokens gathered against the values that identified them. Keeping both together
    // is what lets the tokens be thrown away the moment the identifying values change: a sign-in
    // for one account must never be saved with credentials for another.
    private IReadOnlyDictionary<string, string>? _tokens;
    private string? _tokensFor;

    private ProviderType? _formProviderType;
    private bool _refreshingVisibility;

    private ProviderCategoryFilterViewModel[]? _providerCategories;
    private ProviderCategoryFilterViewModel? _selectedProviderCategory;
    private string? _providerFilter;

    public static string ProvidersName => Localized.Of("Storage providers");

    public string ProvidersListName => ProvidersName;

    public static string FieldListName => Localized.Of("Connection details");

    public static string Title => Localized.Of("Add a connection");

    public static string ChooseProviderPrompt => Localized.Of("Which kind of storage is this connection to?");

    public static string BackLabel => Localized.Of("Back");

    public static string NextLabel => Localized.Of("Next");

    public static string CreateLabel => Localized.Of("Add connection");

    public static string CancelLabel => Localized.Of("Cancel");

    public static string TestLabel => Localized.Of("Test connection");

    public static string TestingNotice => Localized.Of("Checking these details against the server.");

    public static string TestFailureText => Localized.Of("Allalin could not test this connection. The details are in the log.");

    public static string SavingNotice => Localized.Of("Saving this connection and its credentials.");

    public static string ValidationFailureText => Localized.Of("Check the fields marked below, then try again.");

    public static string CreationFailureText => Localized.Of("Allalin could not add this connection. The details are in the log.");

    public static string SigningInNotice => Localized.Of("Waiting for you to finish signing in in your web browser.");

    public static string SignedInNotice => Localized.Of("Signed in. Allalin keeps this sign-in in the credential vault, never the password.");

    public static string SignInAgainLabel => Localized.Of("Sign in again");

    public static string NoSignInText => Localized.Of("This build of Allalin cannot open a browser sign-in, so this connection cannot be added.");

    public static string SignInLabelFor(string providerName)
        => Localized.Format("Sign in with {0}", providerName);

    public static string BuiltInSignInNoticeFor(string providerName)
        => Localized.Format("Allalin opens your web browser so you can choose your {0} account and allow access. You never type a password into Allalin.", providerName);

    public AddConnectionViewModel(
        IConnectionCreation creation,
        ConnectionTest test,
        ILogger<AddConnectionViewModel> logger,
        Guid? workspaceId = null,
        IFeatureGate? features = null,
        LocalFilePicker? filePicker = null,
        ConnectionSignIn? signIn = null)
    {
        ArgumentNullException.ThrowIfNull(creation);
        ArgumentNullException.ThrowIfNull(test);
        ArgumentNullException.ThrowIfNull(logger);

        _creation = creation;
        _test = test;
        _logger = logger;
        _workspaceId = workspaceId;
        _filePicker = filePicker;
        _signIn = signIn;

        // With no feature gate given, every form in the catalogue is offered.
        var gate = features ?? AllowAllFeatureGate.Instance;

        Providers = ConnectionFieldCatalog.Forms
            .Where(form => FeatureGates.IsAllowed(gate, form.ProviderType))
            .Select(form => new ProviderOptionViewModel(form))
            .ToArray();
        // Step is set after Providers so the CanGoNext and command notifications it raises see a
        // complete list.
        Step = AddConnectionStep.ChooseProvider;

        RedrawWhenTheLanguageChanges();
    }

    public IReadOnlyList<ProviderOptionViewModel> Providers { get; }

    public ObservableCollection<ConnectionFieldViewModel> Fields { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsChoosingProvider), nameof(IsEnteringDetails), nameof(StepLabel))]
    [NotifyPropertyChangedFor(nameof(CanGoNext), nameof(CanGoBack), nameof(CanCreate), nameof(CanTest))]
    [NotifyPropertyChangedFor(nameof(OffersSignIn), nameof(CanSignIn), nameof(SignInLabel))]
    [NotifyPropertyChangedFor(nameof(BuiltInSignInNotice), nameof(ShowsBuiltInSignInNotice), nameof(HasBuiltInOAuthClient))]
    [NotifyCanExecuteChangedFor(nameof(NextCommand), nameof(BackCommand), nameof(CreateCommand), nameof(TestConnectionCommand), nameof(SignInCommand))]
    public partial AddConnectionStep Step { get; private set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    [NotifyPropertyChangedFor(nameof(CanGoNext), nameof(StepLabel), nameof(OffersMountAsDrive), nameof(SelectedProviderText))]
    public partial ProviderOptionViewModel? SelectedProvider { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NextCommand), nameof(BackCommand), nameof(CreateCommand), nameof(TestConnectionCommand), nameof(SignInCommand))]
    [NotifyPropertyChangedFor(nameof(CanGoNext), nameof(CanGoBack), nameof(CanCreate), nameof(CanTest), nameof(CanSignIn))]
    public partial bool IsSaving { get; private set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NextCommand), nameof(BackCommand), nameof(CreateCommand), nameof(TestConnectionCommand), nameof(SignInCommand))]
    [NotifyPropertyChangedFor(nameof(CanGoNext), nameof(CanGoBack), nameof(CanCreate), nameof(CanTest), nameof(CanSignIn))]
    public partial bool IsCreated { get; private set; }

    [ObservableProperty]
    public partial string? FailureMessage { get; private set; }

    // Why the plan refuses another connection, worked out before the next screen is offered. Set,
    // it keeps Next disabled and names the plan as the reason on the provider picker.
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    [NotifyPropertyChangedFor(nameof(CanGoNext), nameof(IsAtPlanLimit))]
    public partial string? PlanLimitMessage { get; private set; }

    /// <summary>Whether the plan stops this workspace from adding another connection right now.</summary>
    public bool IsAtPlanLimit => PlanLimitMessage is not null;

    [ObservableProperty]
    public partial string? Name { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNameError))]
    public partial string? NameError { get; private set; }

    [ObservableProperty]
    public partial string? NamePlaceholder { get; private set; }

    public bool HasNameError => NameError is not null;

    public string MountAsDriveLabel => ConnectionMountText.Label;

    public string MountAsDriveHint => ConnectionMountText.Hint;

    [ObservableProperty]
    public partial bool MountAsDrive { get; set; }

    /// <summary>
    /// <see langword="true"/> only when the provider being added really mounts and the operating
    /// system can mount it here. The check box hangs off the provider screen and is hidden
    /// everywhere else, so it is never asked of a store that cannot honour it.
    /// </summary>
    public bool OffersMountAsDrive
    {
        get
        {
            var provider = SelectedProvider;
            return provider is not null && DriveMounts.Supports(provider.ProviderType);
        }
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NextCommand), nameof(BackCommand), nameof(CreateCommand), nameof(TestConnectionCommand), nameof(SignInCommand))]
    [NotifyPropertyChangedFor(nameof(CanGoNext), nameof(CanGoBack), nameof(CanCreate), nameof(CanTest), nameof(CanSignIn))]
    public partial bool IsTesting { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsTestSuccess), nameof(ShowsTestFailure), nameof(ShowsTestNotice))]
    public partial ConnectionTestOutcome? TestOutcome { get; private set; }

    [ObservableProperty]
    public partial string? TestMessage { get; private set; }

    /// <summary>
    /// The connection that was saved, once <see cref="IsCreated"/> is <see langword="true"/>.
    /// The shell uses it to focus the connection that has just been added.
    /// </summary>
    public Guid? CreatedConnectionId { get; private set; }

    public bool IsChoosingProvider => Step == AddConnectionStep.ChooseProvider;

    public bool IsEnteringDetails => Step == AddConnectionStep.EnterDetails;

    /// <summary>
    /// Next also waits for the plan check. Once a limit message is set, it stays disabled until a
    /// later check clears it.
    /// </summary>
    public bool CanGoNext => IsChoosingProvider && SelectedProvider is not null
        && !IsAtPlanLimit && !IsSaving && !IsTesting && !IsCreated && !IsSigningIn;

    public bool CanGoBack => IsEnteringDetails && !IsSaving && !IsTesting && !IsCreated && !IsSigningIn;

    public bool CanCreate => IsEnteringDetails && !IsSaving && !IsTesting && !IsCreated && !IsSigningIn;

    public bool CanTest => IsEnteringDetails && !IsSaving && !IsTesting && !IsCreated && !IsSigningIn;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NextCommand), nameof(BackCommand), nameof(CreateCommand), nameof(TestConnectionCommand), nameof(SignInCommand))]
    [NotifyPropertyChangedFor(nameof(CanGoNext), nameof(CanGoBack), nameof(CanCreate), nameof(CanTest), nameof(CanSignIn))]
    public partial bool IsSigningIn { get; private set; }

    /// <summary>
    /// Status text shown while the browser is waiting on the user, and on the screen once the
    /// sign-in has worked — so the sign-in button never looks empty or idle in either of those
    /// states.
    /// </summary>
    [ObservableProperty]
    public partial string? SignInStatus { get; private set; }

    public bool OffersSignIn => IsEnteringDetails
        && _formProviderType is { } provider
        && ConnectionFieldCatalog.FormFor(provider).SignsInThroughBrowser;

    public bool IsSignedIn => _tokens is not null;

    /// <summary>
    /// <see langword="true"/> when this build carries the application details the chosen
    /// provider's login needs, so the user does not have to register one of each.
    /// </summary>
    public bool HasBuiltInOAuthClient => FormHasBuiltInClient;

    public static string GoogleTestingNotice
        => Localized.Of("If Google warns that it has not verified Allalin, choose Continue. If Google says access is blocked, your Google account has not been added as a tester of Allalin yet.");

    /// <summary>
    /// What the screen says about the browser sign-in once the provider has been chosen — whether
    /// Allalin will fill it in itself or is waiting for the user to.
    /// </summary>
    public string? BuiltInSignInNotice
    {
        get
        {
            if (!OffersSignIn)
            {
                return null;
            }

            if (!FormHasBuiltInClient)
            {
                // A browser provider that this build cannot sign in to on its own is described by
                // the sign-in service's own text.
                return BrowserConnectionSignIn.NotSetUpTextFor(SelectedProvider?.DisplayName ?? "");
            }

            // The testing caveat belongs to Google only, not to every built-in provider.
            var isGoogle = _formProviderType == ProviderType.GoogleDrive;
            return BuiltInSignInNoticeFor(SelectedProvider?.DisplayName ?? "")
                + (isGoogle ? $" {GoogleTestingNotice}" : "");
        }
    }

    public bool ShowsBuiltInSignInNotice => BuiltInSignInNotice is not null;

    private bool FormSignsInThroughBrowser => _formProviderType is { } provider
        && ConnectionFieldCatalog.FormFor(provider).SignsInThroughBrowser;

    private bool FormHasBuiltInClient => _signIn is not null
        && _formProviderType is { } provider
        && FormSignsInThroughBrowser
        && _signIn.HasBuiltInClient(provider);

    /// <summary>
    /// The sign-in button needs the service as well as a browser provider; without the service the
    /// save path shows NoSignInText instead.
    /// </summary>
    public bool CanSignIn => OffersSignIn && _signIn is not null && !IsSaving && !IsTesting && !IsCreated && !IsSigningIn;

    public string SignInLabel
    {
        get
        {
            if (!IsSignedIn)
            {
                return SignInLabelFor(SelectedProvider?.DisplayName ?? "");
            }

            return SignInAgainLabel;
        }
    }

    public bool ShowsTestSuccess => TestOutcome == ConnectionTestOutcome.Connected;

    public bool ShowsTestFailure => TestOutcome == ConnectionTestOutcome.Failed;

    public bool ShowsTestNotice => TestOutcome == ConnectionTestOutcome.NotSupported;

    public string StepLabel => IsChoosingProvider
        ? Localized.Of("Step 1 of 2 — choose a provider")
        : Localized.Format("Step 2 of 2 — {0} details", SelectedProvider?.DisplayName);

    /// <summary>
    /// Raised once the connection has been saved. The shell hides the wizard on this, the same
    /// way a canvas hides itself from <see cref="WorkspaceViewModel.CloseRequested"/>.
    /// </summary>
    public event EventHandler? Created;

    /// <summary>The visible fields of the chosen provider form.</summary>
    public IEnumerable<ConnectionFieldViewModel> VisibleFields => Fields.Where(@field => @field.IsVisible);

    /// <summary>
    /// Works out whether another connection is allowed for this workspace and, when it is not,
    /// says so on the provider picker — before anyone has fetched a token from a store or filled
    /// in a form that the eventual save would only refuse.
    /// </summary>
    public async Task CheckPlanLimitAsync(CancellationToken cancellationToken = default)
    {
        string? refusal;

        try
        {
            // A null refusal means another connection is allowed, and that also clears any earlier
            // limit message.
            refusal = await _creation.RefusalForNewConnectionAsync(_workspaceId, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller rather than being logged as a failed check.
            throw;
        }
        catch (Exception exception)
        {
            // The save can still be refused, so the wizard carries on without an early warning.
            _logger.LogWarning(exception, "The plan's connection limit could not be checked before the wizard opened");
            return;
        }

        PlanLimitMessage = refusal;

        if (refusal is not null && IsChoosingProvider)
        {
            // The provider picker is the wizard's only screen until a provider is chosen, so the
            // limit has to be said there rather than deep inside it.
            FailureMessage = refusal;
        }
    }

    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private void Next()
    {
        // The CanGoNext check is repeated here because the command can be invoked directly,
        // bypassing CanExecute.
        if (!CanGoNext || SelectedProvider is null)
        {
            return;
        }

        BuildFieldsFor(SelectedProvider.Form);
        NamePlaceholder = SelectedProvider.DisplayName;
        // MountAsDrive is cleared before Step changes, so the details screen never opens with a
        // box ticked for a provider that cannot mount.
        if (!OffersMountAsDrive)
        {
            // No other provider can be mounted, and a box left ticked would claim the connection
            // still is.
            MountAsDrive = false;
        }

        FailureMessage = null;
        // A test result belongs to the previous form, so it is cleared on every move between
        // steps.
        ClearTestResult();
        Step = AddConnectionStep.EnterDetails;
    }

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void Back()
    {
        if (!CanGoBack)
        {
            return;
        }

        FailureMessage = null;
        ClearTestResult();
        Step = AddConnectionStep.ChooseProvider;
    }

    [RelayCommand(CanExecute = nameof(CanCreate))]
    private async Task CreateAsync(CancellationToken cancellationToken)
    {
        if (!CanCreate || SelectedProvider is null)
        {
            return;
        }

        FailureMessage = null;

        // Validation runs before the sign-in so that a browser never opens for a form that would
        // be refused anyway.
        if (!Validate())
        {
            FailureMessage = ValidationFailureText;
            return;
        }

        // The token has to be in hand before the values are summarised, because those values
        // are also what decide whether an already-granted sign-in may be reused at all.
        if (!await EnsureSignedInAsync(cancellationToken))
        {
            return;
        }

        NewConnectionDetails details;
        try
        {
            // Describe can throw on values it cannot turn into details. That is reported as a save
            // failure, and IsSaving has not yet been set at that point.
            details = Describe(SelectedProvider.Form);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "The {ProviderType} connection form produced values that could not be saved", SelectedProvider.ProviderType);
            FailureMessage = CreationFailureText;
            return;
        }

        // IsSaving is set only around the save call, so the validation and sign-in that came
        // before it keep Create disabled through IsSigningIn instead.
        IsSaving = true;
        try
        {
            var result = await _creation.CreateAsync(details, cancellationToken);
            if (result.Succeeded)
            {
                CreatedConnectionId = result.ConnectionId;
                IsCreated = true;
                // Created is raised only after IsCreated is set, which leaves every command
                // disabled for good.
                Created?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                // The creation service supplies its own message when it refuses, for example when
                // the plan limit is reached.
                FailureMessage = result.Message;
            }
        }
        catch (OperationCanceledException)
        {
            // The connection list closed before the save returned: nobody is left to read a
            // failure message about it.
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Adding a {ProviderType} connection failed", SelectedProvider.ProviderType);
            FailureMessage = CreationFailureText;
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanTest))]
    private async Task TestConnectionAsync(CancellationToken cancellationToken)
    {
        if (!CanTest || SelectedProvider is null)
        {
            return;
        }

        FailureMessage = null;
        // Clearing the result first means a validation failure never leaves an earlier "connected"
        // result on screen.
        ClearTestResult();

        if (!Validate())
        {
            FailureMessage = ValidationFailureText;
            return;
        }

        if (!await EnsureSignedInAsync(cancellationToken))
        {
            return;
        }

        NewConnectionDetails details;
        try
        {
            details = Describe(SelectedProvider.Form);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "The {ProviderType} connection form produced values that could not be tested", SelectedProvider.ProviderType);
            Report(ConnectionTestOutcome.Failed, TestFailureText);
            return;
        }

        IsTesting = true;
        try
        {
            var result = await _test.TestAsync(details, cancellationToken);
            Report(result.Outcome, result.Message);
        }
        catch (OperationCanceledException)
        {
            // The connection list closed before the test returned: nobody is left to read it.
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Testing a {ProviderType} connection's details failed", SelectedProvider.ProviderType);
            Report(ConnectionTestOutcome.Failed, TestFailureText);
        }
        finally
        {
            IsTesting = false;
        }
    }

    /// <summary>
    /// Stops anything this wizard is still waiting on when its window closes, so a browser that
    /// is never completed cannot keep a listener open after the user has walked away.
    /// </summary>
    public void CancelPendingWork()
    {
        // Cancelling a command that is not running has no effect, so all three are cancelled
        // without checking which one is running.
        SignInCommand.Cancel();
        CreateCommand.Cancel();
        TestConnectionCommand.Cancel();
    }

    [RelayCommand(CanExecute = nameof(CanSignIn))]
    private async Task SignInAsync(CancellationToken cancellationToken)
    {
        if (!CanSignIn)
        {
            return;
        }

        FailureMessage = null;
        ClearTestResult();

        // A first, deliberately small check: the values that identify the account are asked for
        // before a browser is allowed to open. Everything else is checked when the form itself is
        // validated.
        if (!ValidateCredentialFields())
        {
            FailureMessage = ValidationFailureText;
            return;
        }

        await SignInCoreAsync(cancellationToken);
    }

    /// <summary>
    /// Gathers a token for a provider that signs in through a browser, when one has not already
    /// been gathered for the values on the screen.
    /// </summary>
    private async Task<bool> EnsureSignedInAsync(CancellationToken cancellationToken)
    {
        // Providers without browser sign-in pass straight through, as does a sign-in still held
        // for the values on screen.
        if (!OffersSignIn || IsSignedIn)
        {
            return true;
        }

        if (_signIn is null)
        {
            // This build has no way to open a browser and read one back, so the connection is
            // refused rather than quietly saved without the credentials it needs.
            FailureMessage = NoSignInText;
            return false;
        }

        return await SignInCoreAsync(cancellationToken);
    }

    private async Task<bool> SignInCoreAsync(CancellationToken cancellationToken)
    {
        // With no sign-in service or no form chosen, the call fails without touching the failure
        // message; EnsureSignedInAsync reports the missing service first.
        if (_signIn is null || _formProviderType is not { } providerType)
        {
            return false;
        }

        var credentialValues = FormCredentialValues();
        // The fingerprint is taken before the browser opens, from the same values handed to the
        // sign-in, so the tokens are tied to what was actually signed in with rather than to
        // anything typed while the browser was waiting.
        var fingerprint = FingerprintOf(credentialValues);

        // A retry abandons whatever the previous attempt may have left behind, so a sign-in that
        // went wrong halfway can never be saved as though it had succeeded.
        DropTokens();

        IsSigningIn = true;
        SignInStatus = SigningInNotice;

        try
        {
            var result = await _signIn.SignInAsync(providerType, credentialValues, cancellationToken);
            if (result.IsSignedIn)
            {
                _tokens = result.TakeTokens();
                // The tokens and their fingerprint are set together; the field change handler
                // compares against _tokensFor, so setting one without the other would keep tokens
                // that no longer match the form.
                _tokensFor = fingerprint;
                SignInStatus = SignedInNotice;
                // IsSignedIn and SignInLabel are computed from _tokens, which raises no
                // notification of its own.
                OnPropertyChanged(nameof(IsSignedIn));
                OnPropertyChanged(nameof(SignInLabel));
                return true;
            }

            SignInStatus = null;
            FailureMessage = result.Message;
        }
        catch (OperationCanceledException)
        {
            // The wizard closed while the browser was still waiting: nobody is left to read
            // anything about it.
            SignInStatus = null;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Signing in for a {ProviderType} connection failed", providerType);
            SignInStatus = null;
            FailureMessage = BrowserConnectionSignIn.UnexpectedFailureText;
        }
        finally
        {
            IsSigningIn = false;
        }

        return false;
    }

    /// <summary>
    /// Checks only the visible credential fields. The root folder is deliberately skipped here:
    /// it is needed to save the connection, not to sign in, and the form-wide validation runs it
    /// when the form is checked.
    /// </summary>
    private bool ValidateCredentialFields()
    {
        var valid = true;
        // The root path field is left out so that signing in can start before a folder has been
        // chosen.
        foreach (var field in Fields.Where(field => field.IsVisible && !field.IsRootPath))
        {
            // &= checks every field, so each one shows its error in a single pass instead of
            // stopping at the first failure.
            valid &= field.Validate();
        }

        return valid;
    }

    /// <summary>The non-empty credential values currently entered on the form, keyed by field.</summary>
    private Dictionary<string, string> FormCredentialValues()
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var field in Fields.Where(field => field.IsVisible && !field.IsRootPath))
        {
            // Only non-empty normalized values are kept, so a blank optional field and an absent
            // one give the same fingerprint.
            var value = field.NormalizedValue;
            if (value.Length > 0)
            {
                values[field.Key] = value;
            }
        }

        return values;
    }

    /// <summary>
    /// What identifies an application registration and an account: the provider and every
    /// given credential value, in a stable order.
    /// </summary>
    private string FingerprintOf(IReadOnlyDictionary<string, string> values)
        => _formProviderType + "\n"
            + string.Join("\n", values.OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => pair.Key + "=" + pair.Value));

    private void DropTokens()
    {
        // With no tokens held, SignInStatus is left alone so that the "waiting" notice set by a
        // sign-in in progress is not cleared.
        if (_tokens is null)
        {
            return;
        }

        _tokens = null;
        _tokensFor = null;
        SignInStatus = null;
        OnPropertyChanged(nameof(IsSignedIn));
        OnPropertyChanged(nameof(SignInLabel));
    }

    private void Report(ConnectionTestOutcome outcome, string message)
    {
        TestMessage = message;
        // The message is set before the outcome, so the views that ShowsTest* reveals already
        // carry their text.
        TestOutcome = outcome;
    }

    private void ClearTestResult()
    {
        TestOutcome = null;
        TestMessage = null;
    }

    /// <summary>Refreshes <see cref="NameError"/> and each visible field's error message.</summary>
    private bool Validate()
    {
        NameError = ConnectionName.Validate(Name);
        var valid = NameError is null;

        // Only the visible fields take part: a hidden conditional field still carries whatever
        // the user typed before its condition changed, but asking for it now would block creating
        // a connection over a value that is no longer part of the form.
        foreach (var field in Fields)
        {
            // A hidden field's leftover error is cleared so it cannot show again when the field
            // reappears.
            if (!field.IsVisible)
            {
                field.ClearError();
            }
            else
            {
                valid &= field.Validate();
            }
        }

        return valid;
    }

    private NewConnectionDetails Describe(ConnectionProviderForm form)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var rootPath = string.Empty;

        // Hidden conditional fields are left out: their value belongs to whichever mode is no
        // longer showing, and the provider must not be handed values it was never asked for.
        foreach (var field in Fields.Where(field => field.IsVisible))
        {
            var value = field.NormalizedValue;
            if (field.IsRootPath)
            {
                rootPath = value;
            }
            else if (value.Length > 0)
            {
                values[field.Key] = value;
            }
        }

        // The token travels as an ordinary credential value, so it reaches the vault through the
        // exact path every other value takes.
        if (form.SignsInThroughBrowser && _tokens is not null)
        {
            // The tokens are written after the form values, so a token key that matches a field
            // key replaces the typed value.
            foreach (var (key, value) in _tokens)
            {
                values[key] = value;
            }
        }

        // Only types the platform really mounts are ever offered as a choice, and the same
        // condition keeps every saved connection honest.
        var mountAsDrive = DriveMounts.Supports(form.ProviderType) && MountAsDrive;

        return NewConnectionDetails.Create(form.ProviderType, rootPath, values, _workspaceId, Name, mountAsDrive);
    }

    /// <summary>
    /// Rebuilds <see cref="Fields"/> from the chosen form, so no value entered for one provider
    /// survives into another.
    /// </summary>
    private void BuildFieldsFor(ConnectionProviderForm form)
    {
        // Choosing the same provider again after Back keeps its fields, values and sign-in. Only a
        // different provider clears them.
        if (_formProviderType == form.ProviderType)
        {
            return;
        }

        // The handlers are removed before clearing; otherwise the old field objects would keep
        // calling back into this wizard and clearing its test result.
        foreach (var old in Fields)
        {
            old.PropertyChanged -= OnFieldPropertyChanged;
        }

        Fields.Clear();
        foreach (var definition in form.Fields)
        {
            var field = new ConnectionFieldViewModel(definition, _filePicker);
            field.PropertyChanged += OnFieldPropertyChanged;
            Fields.Add(field);
        }

        // The provider type is recorded before DropTokens and RefreshVisibility, because
        // OffersSignIn and the fingerprint read it.
        _formProviderType = form.ProviderType;
        DropTokens();
        RefreshVisibility();
    }

    private void OnFieldPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Only edits to Value matter here; errors, visibility and other field properties changing
        // must not clear a test result or drop a sign-in.
        if (args.PropertyName != nameof(ConnectionFieldViewModel.Value))
        {
            return;
        }

        // Editing a value retracts a "Test connection" outcome shown for an earlier set of values.
        ClearTestResult();
        // Visibility is refreshed before the fingerprint comparison because FormCredentialValues
        // reads only visible fields.
        RefreshVisibility();

        // A sign-in belongs to the values it was gathered against, so editing one of those
        // values retires the sign-in rather than trusting it.
        if (_tokens is not null && FingerprintOf(FormCredentialValues()) != _tokensFor)
        {
            DropTokens();
        }
    }

    private void RefreshVisibility()
    {
        // Showing or resetting a field raises Value changes, which call back into
        // RefreshVisibility; this flag stops that re-entry. A field whose visibility depends on
        // another conditional field may therefore settle only on the next edit.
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
            _refreshingVisibility = false;
        }
    }

    /// <summary>
    /// Shows a conditional field while the field it is conditional on holds the value it wants,
    /// hides it otherwise. A field the condition says should show is left alone while it is
    /// already showing, so what the user typed is not cleared by an unrelated keystroke.
    /// </summary>
    private void RefreshVisibilityOnce()
    {
        foreach (var field in Fields)
        {
            if (!field.Definition.IsConditional)
            {
                continue;
            }

            // A condition naming a key that no field carries leaves the field hidden.
            var condition = Fields.FirstOrDefault(candidate => string.Equals(
                candidate.Key,
                field.Definition.VisibleWhenKey,
                StringComparison.Ordinal));

            var shouldShow = condition is not null
                && string.Equals(condition.NormalizedValue, field.Definition.VisibleWhenValue, StringComparison.Ordinal);

            if (shouldShow != field.IsVisible)
            {
                field.IsVisible = shouldShow;
                if (!shouldShow)
                {
                    // A field is reset only when it goes from shown to hidden, so switching modes
                    // discards what was typed for the mode that is no longer showing.
                    field.Reset();
                }
            }
        }

        // VisibleFields is computed on each read, so it has to be announced by hand after any
        // visibility change.
        OnPropertyChanged(nameof(VisibleFields));
    }

    protected override void RedrawForLanguage()
    {
        base.RedrawForLanguage();

        foreach (var provider in Providers)
        {
            // The provider cards keep their own text, so each one takes the form again from the
            // catalogue in the new language.
            provider.Adopt(ConnectionFieldCatalog.FormFor(provider.ProviderType));
        }

        // This reads ProviderCategories and so creates the filters if they did not exist yet; they
        // are built from Providers, which the constructor has already filled.
        foreach (var filter in ProviderCategories)
        {
            filter.RefreshLocalizedText();
        }

        // The form holds the labels the screen is drawn with, so the connection being entered is
        // redrawn through the same catalogue the provider list uses.
        if (_formProviderType is { } providerType)
        {
            ConnectionFieldViewModel.AdoptAll(Fields, ConnectionFieldCatalog.FormFor(providerType));
        }

        // The reasons carry the language they were said in, so a connection name already judged
        // wrong is explained again rather than left behind.
        if (NameError is not null)
        {
            NameError = ConnectionName.Validate(Name);
        }

        OnPropertyChanged(nameof(StepLabel));
        OnPropertyChanged(nameof(SignInLabel));

        // Only the signed-in notice is re-translated; a "waiting" notice means a sign-in is still
        // running and sets its own text when it ends.
        if (IsSignedIn && SignInStatus is not null)
        {
            SignInStatus = SignedInNotice;
        }
    }

    public static string RevealSecretText => Localized.Of("Show or hide what is typed");

    /// <summary>The wizard's first step.</summary>
    public string ChooseProviderStepText => Localized.Of("Choose provider");

    /// <summary>The wizard's second step: the fields of the chosen provider's form.</summary>
    public string EnterDetailsStepText => Localized.Of("Configure connection");

    /// <summary>The heading of the wizard's first step.</summary>
    public string ChooseProviderHeading => Localized.Of("Add a new connection");

    public string EnterDetailsPrompt => Localized.Of("Enter the details Allalin needs to reach this storage.");

    /// <summary>The filter's hint, shown only while it is empty.</summary>
    public string ProviderFilterPlaceholder => Localized.Of("Filter providers...");

    /// <summary>The name the segmented filter itself announces itself as.</summary>
    public string ProviderCategoriesName => Localized.Of("Kinds of storage");

    /// <summary>Shown in place of the list when the filter hides every provider.</summary>
    public string NoProviderMatchesText => Localized.Of("No provider matches that filter.");

    public string CredentialsNoticeText => Localized.Of("Credentials are kept in the credential vault, never in plain text.");

    /// <summary>
    /// The chosen provider for an assistive technology to read aloud. <c>SelectingItemsControl</c>
    /// marks the card Selected only while its list has keyboard focus, so the information needs
    /// carrying as text as well.
    /// </summary>
    public string? SelectedProviderText => SelectedProvider is { } selected
        ? Localized.Format("Selected: {0}", selected.DisplayName)
        : null;

    /// <summary>
    /// The filter's choices, "All" first and then only the categories that actually have a
    /// provider behind them.
    /// </summary>
    public IReadOnlyList<ProviderCategoryFilterViewModel> ProviderCategories
        => _providerCategories ??=
        [
            new ProviderCategoryFilterViewModel(null, Providers.Count),
            .. Enum.GetValues<ProviderCategory>()
                .Select(category => new ProviderCategoryFilterViewModel(
                    category,
                    Providers.Count(provider => provider.Category == category)))
                .Where(filter => filter.Count > 0),
        ];

    public ProviderCategoryFilterViewModel SelectedProviderCategory
    {
        // The first entry is always "All", built with no category and the full count.
        get => _selectedProviderCategory ??= ProviderCategories[0];
        set
        {
            // The segmented filter is always showing one, so a null (a consumer clearing its
            // selection) is ignored and the current choice kept.
            if (value is not null && SetProperty(ref _selectedProviderCategory, value))
            {
                ShowTheMatchingProviders();
            }
        }
    }

    public string? ProviderFilter
    {
        get => _providerFilter;
        set
        {
            if (SetProperty(ref _providerFilter, value))
            {
                ShowTheMatchingProviders();
            }
        }
    }

    /// <summary>
    /// Shown inside the provider list in place of a card when the filter matches none of them, so
    /// a dead end reads as a result rather than as a broken window.
    /// </summary>
    public bool HasNoMatchingProvider => !Providers.Any(provider => provider.IsShown);

    /// <summary>
    /// Shows each provider under the category filter and the filter text, and keeps
    /// <see cref="ProviderOptionViewModel.IsShown"/> in step with what those controls say.
    /// </summary>
    /// <remarks>
    /// Rebuilding the list object for this is unnecessary, and worse: a new collection takes
    /// the keyboard focus and the scroll position that the user was in the middle of using.
    /// </remarks>
    private void ShowTheMatchingProviders()
    {
        // Surrounding spaces are trimmed, so a filter of only spaces shows every provider in the
        // chosen category.
        var filterText = ProviderFilter?.Trim();
        foreach (var provider in Providers)
        {
            provider.IsShown = SelectedProviderCategory.Includes(provider)
                && (string.IsNullOrEmpty(filterText) || provider.Matches(filterText));
        }

        OnPropertyChanged(nameof(HasNoMatchingProvider));
    }

    /// <summary>
    /// Any edit to the name clears its error at once; the error comes back only on the next
    /// validation.
    /// </summary>
    partial void OnNameChanged(string? value) => NameError = null;
}
