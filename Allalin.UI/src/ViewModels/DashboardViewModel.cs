using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Allalin.UI.ViewModels;

/// <summary>
/// Drives the dashboard screen: the quick-look widget grid, and the walkthrough that lets the
/// user change it.
/// </summary>
public sealed partial class DashboardViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Built once in the constructor, so each widget keeps one instance for the whole life of the
    /// view model; ShowCore and the in-place edits of Widgets depend on comparing those instances
    /// by reference.
    /// </summary>
    private readonly IReadOnlyList<DashboardWidgetViewModel> _library;
    private readonly WorkspaceStorageDetector? _storageDetector;
    private readonly StoredDashboardWidgets? _storedWidgets;
    private bool _chosenThisSession;
    private bool _disposed;

    /// <summary>Creates a view model using the supplied storage detector and stored widget choice.</summary>
    public DashboardViewModel(WorkspaceStorageDetector? storageDetector = null, StoredDashboardWidgets? storedWidgets = null)
    {
        // Every library widget is on the Dashboard at first, in library order, until a stored or
        // new choice replaces them.
        _library = DashboardWidgetLibrary.All.Select(definition => new DashboardWidgetViewModel(definition)).ToList();
        Widgets = new ObservableCollection<DashboardWidgetViewModel>(_library);
        _storageDetector = storageDetector;
        _storedWidgets = storedWidgets;
        // Worked out after Widgets is filled, because the recommender is given the widgets already
        // shown.
        Recommendations = Recommend();
        if (_storageDetector is not null)
        {
            _storageDetector.Changed += OnDetectedStorageChanged;
        }

        RedrawWhenTheLanguageChanges();
    }

    /// <summary>Heading of the dashboard screen.</summary>
    public static string TitleText => Allalin.UI.Localization.Localized.Of("Dashboard");

    /// <summary>Line under the heading.</summary>
    public static string SubtitleText => Allalin.UI.Localization.Localized.Of("An overview of your storage, connections and transfers");

    /// <summary>Button that opens the walkthrough.</summary>
    public static string CustomizeText => Allalin.UI.Localization.Localized.Of("Customize Dashboard");

    /// <summary>Tooltip on the button that opens the walkthrough.</summary>
    public static string CustomizeHint => Allalin.UI.Localization.Localized.Of("Choose which widgets your Dashboard shows");

    /// <summary>Line under the walkthrough's heading.</summary>
    public static string CustomizeSubtitleText => Allalin.UI.Localization.Localized.Of("Tick the widgets to show. Recommended widgets suit the connections in this workspace.");

    /// <summary>Accessible name of the widget grid.</summary>
    public static string WidgetsName => Allalin.UI.Localization.Localized.Of("Dashboard widgets");

    /// <summary>Accessible name of the walkthrough's list of choices.</summary>
    public static string ChoicesName => Allalin.UI.Localization.Localized.Of("Available widgets");

    /// <summary>Button that ticks every recommended widget.</summary>
    public static string SelectRecommendedText => Allalin.UI.Localization.Localized.Of("Select recommended");

    /// <summary>Button that applies the walkthrough.</summary>
    public static string ApplyText => Allalin.UI.Localization.Localized.Of("Update Dashboard");

    /// <summary>Button that closes the walkthrough without applying it.</summary>
    public static string CancelText => Allalin.UI.Localization.Localized.Of("Cancel");

    /// <summary>Invitation shown when the dashboard has no widgets.</summary>
    public static string NoWidgetsText => Allalin.UI.Localization.Localized.Of("Your Dashboard has no widgets. Choose Customize Dashboard to add some.");

    /// <summary>Text shown when a widget's data is unavailable.</summary>
    public static string NoDataYetText => Allalin.UI.Localization.Localized.Of("No data yet");

    /// <summary>The widgets on the dashboard.</summary>
    public ObservableCollection<DashboardWidgetViewModel> Widgets { get; }

    /// <summary>Whether the dashboard has nothing on it, which is when its invitation is shown.</summary>
    public bool HasNoWidgets => Widgets.Count == 0;

    /// <summary>The storage detected in the background right now, drawn by the recommendations.</summary>
    public WorkspaceStorage DetectedStorage => _storageDetector?.Current ?? WorkspaceStorage.None;

    /// <summary>The widgets the walkthrough recommends, most useful first.</summary>
    public IReadOnlyList<DashboardWidgetRecommendation> Recommendations { get; private set; }

    /// <summary>Whether there is anything to recommend, so the Dashboard can say so.</summary>
    public bool HasRecommendations => Recommendations.Count > 0;

    /// <summary>Whether the walkthrough is open.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCustomize))]
    [NotifyCanExecuteChangedFor(nameof(CustomizeCommand))]
    public partial bool IsCustomizing { get; private set; }

    /// <summary>Whether the walkthrough can be opened, which is every time except while it is open.</summary>
    public bool CanCustomize => !IsCustomizing;

    /// <summary>The widgets offered by the walkthrough, the tick boxes pre-filled to match the Dashboard.</summary>
    public IReadOnlyList<DashboardWidgetChoiceViewModel> Choices { get; private set; } =
        Array.Empty<DashboardWidgetChoiceViewModel>();

    /// <summary>Shows the widgets the user chose on an earlier run, unless a choice was already made this session.</summary>
    public async Task RestoreWidgetsAsync(CancellationToken cancellationToken = default)
    {
        // With no store there is nothing to restore, and the full library stays on.
        if (_storedWidgets is null)
        {
            return;
        }

        // The load is awaited, so the user may have applied a choice, or the view model may have
        // been disposed, by the time it returns; the check below then drops the stored choice.
        var widgetIds = await _storedWidgets.LoadAsync(cancellationToken);
        // A null result means no stored choice, and the Dashboard is left as it is.
        if (widgetIds is null || _chosenThisSession || _disposed)
        {
            return;
        }

        ShowCore(widgetIds);
    }

    /// <summary>
    /// Replaces the Dashboard with exactly these widgets, in this order, and says the choice matters so
    /// a restore still running cannot put the earlier choice back afterwards.
    /// </summary>
    /// <param name="widgetIds">The widgets to show, ordered.</param>
    public void ShowWidgets(IEnumerable<string> widgetIds)
    {
        // The flag is set before showing, so a restore that finishes later sees it and steps
        // aside, even if this choice matches what is already shown.
        ArgumentNullException.ThrowIfNull(widgetIds);
        _chosenThisSession = true;
        ShowCore(widgetIds);
    }

    [RelayCommand(CanExecute = nameof(CanCustomize))]
    private void Customize()
    {
        // Ordinal sets, so widget ids match exactly, whatever the culture.
        var recommended = Recommendations.Select(r => r.Widget.Id).ToHashSet(StringComparer.Ordinal);
        var onDashboard = Widgets.Select(widget => widget.Id).ToHashSet(StringComparer.Ordinal);

        // A fresh set of choices every time, so the ticks always match what the Dashboard shows.
        var choices = new List<DashboardWidgetChoiceViewModel>();
        choices.AddRange(
            DashboardWidgetLibrary.All.Select(definition =>
                new DashboardWidgetChoiceViewModel(
                    definition,
                    isOnDashboard: onDashboard.Contains(definition.Id),
                    isRecommended: recommended.Contains(definition.Id))));
        // Choices has no change notification of its own, so it is raised by hand.
        Choices = choices.AsReadOnly();
        OnPropertyChanged(nameof(Choices));
        IsCustomizing = true;
    }

    [RelayCommand]
    private void SelectRecommended()
    {
        foreach (var choice in Choices.Where(choice => choice.IsRecommended))
        {
            choice.IsSelected = true;
        }
    }

    [RelayCommand]
    private async Task ApplyCustomizationAsync()
    {
        // Guards a second apply, for example a double press, after the walkthrough has already
        // closed.
        if (!IsCustomizing)
        {
            return;
        }

        // Library order, not the order the tick boxes were ticked in.
        var chosen = Choices.Where(choice => choice.IsSelected).Select(choice => choice.Id).ToList();
        // Shown and closed before the save is awaited, so the Dashboard updates at once and a slow
        // save does not hold the walkthrough open.
        ShowWidgets(chosen);
        CloseCustomization();

        // Remembered so the next visit to the Dashboard shows the same widgets. Saved only now, after
        // the walkthrough applied, so a cancelled walkthrough can never remember anything.
        if (_storedWidgets is not null)
        {
            // No cancellation token is passed, so the save still runs even if the view model is
            // disposed meanwhile.
            await _storedWidgets.SaveAsync(chosen);
        }
    }

    [RelayCommand]
    private void CancelCustomization() => CloseCustomization();

    /// <summary>
    /// Emptying Choices stops RefreshRecommendations and RedrawForLanguage from touching tick boxes
    /// that are no longer shown.
    /// </summary>
    private void CloseCustomization()
    {
        IsCustomizing = false;
        Choices = Array.Empty<DashboardWidgetChoiceViewModel>();
        OnPropertyChanged(nameof(Choices));
    }

    private void ShowCore(IEnumerable<string> widgetIds)
    {
        // Ids not in the library are dropped, and duplicates count once. The order always follows
        // the library, not the order given, so for library A, B, C and ids "C", "A" the Dashboard
        // shows A, C.
        var wanted = widgetIds.ToHashSet(StringComparer.Ordinal);
        var chosen = _library.Where(widget => wanted.Contains(widget.Id)).ToList();
        // An unchanged result skips the notifications and the recomputed recommendations.
        if (chosen.SequenceEqual(Widgets))
        {
            return;
        }

        // Edited in place rather than rebuilt, so widgets on the list survive.
        for (var index = Widgets.Count - 1; index >= 0; index--)
        {
            if (!wanted.Contains(Widgets[index].Id))
            {
                Widgets.RemoveAt(index);
            }
        }

        // After the removals, Widgets holds a subsequence of chosen in the same order, so
        // inserting each missing instance at its index produces chosen exactly. For shown A, C and
        // chosen A, B, C, only B is inserted, at index 1.
        for (var index = 0; index < chosen.Count; index++)
        {
            if (index >= Widgets.Count || !ReferenceEquals(Widgets[index], chosen[index]))
            {
                Widgets.Insert(index, chosen[index]);
            }
        }

        OnPropertyChanged(nameof(HasNoWidgets));
        // Recommendations depend on what is shown, so they are recomputed after every change.
        RefreshRecommendations();
    }

    private IReadOnlyList<DashboardWidgetRecommendation> Recommend() =>
        DashboardWidgetRecommender.Recommend(DetectedStorage, Widgets.Select(widget => widget.Id));

    /// <summary>
    /// The storage passed in is not used; DetectedStorage reads the detector's Current value again.
    /// </summary>
    private void OnDetectedStorageChanged(object? sender, WorkspaceStorage storage)
    {
        OnPropertyChanged(nameof(DetectedStorage));
        RefreshRecommendations();
    }

    private void RefreshRecommendations()
    {
        var recommendations = Recommend();
        // Equal lists skip the notifications, so bound views do not redraw when nothing changed.
        if (recommendations.SequenceEqual(Recommendations))
        {
            return;
        }

        Recommendations = recommendations;
        OnPropertyChanged(nameof(Recommendations));
        OnPropertyChanged(nameof(HasRecommendations));

        var recommendedIds = Recommendations.Select(recommendation => recommendation.Widget.Id)
            .ToHashSet(StringComparer.Ordinal);
        // Only updates tick boxes while the walkthrough is open, since Choices is empty otherwise.
        foreach (var choice in Choices)
        {
            choice.IsRecommended = recommendedIds.Contains(choice.Id);
        }
    }

    /// <summary>Redraws the library and walkthrough after the signed-in organisation's translations change.</summary>
    protected override void RedrawForLanguage()
    {
        base.RedrawForLanguage();
        // The whole library is redrawn, not only Widgets, so widgets that are off the Dashboard
        // now show the new language when they are added back.
        foreach (var widget in _library)
        {
            widget.Redraw();
        }

        foreach (var choice in Choices)
        {
            choice.RefreshLocalizedText();
        }
    }

    /// <summary>Stops watching the storage detector and releases its resources.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first, so a restore still being awaited returns without touching Widgets.
        _disposed = true;
        if (_storageDetector is not null)
        {
            _storageDetector.Changed -= OnDetectedStorageChanged;
            // The view model disposes the detector it was given, so a detector must not be shared
            // with another owner.
            _storageDetector.Dispose();
        }

        StopRedrawingWhenTheLanguageChanges();
    }
}
