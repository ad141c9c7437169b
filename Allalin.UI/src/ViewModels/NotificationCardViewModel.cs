using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>One live card: what was said, when, and when it goes (ADR-061).</summary>
public sealed partial class NotificationCardViewModel : ViewModelBase
{
    /// <summary>The one name every platform's popups read -- never translated (RP-105).</summary>
    public const string ApplicationName = "Allalin";

    private readonly NotificationCenterViewModel _center;
    private Action? _action;

    public static string JustNowText => Localized.Of("Just now");
    public static string CopyText => Localized.Of("Copy");
    public static string CopiedText => Localized.Of("Copied");
    public static string ShowMoreText => Localized.Of("Show more");
    public static string ShowLessText => Localized.Of("Show less");
    public static string DismissText => Localized.Of("Dismiss notification");

    [ObservableProperty] public partial string Title { get; private set; } = string.Empty;
    [ObservableProperty] public partial string Message { get; private set; } = string.Empty;
    [ObservableProperty] public partial string TimestampText { get; private set; } = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ToggleLabel))]
    public partial bool IsExpanded { get; private set; } = true;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CopyLabel))]
    public partial bool HasCopied { get; private set; }

    internal NotificationCardViewModel(NotificationCenterViewModel center, NotificationPresentedEventArgs presented)
    {
        _center = center;
        Adopt(presented);
    }

    public NotificationSeverity Severity { get; private set; }

    /// <summary>What this notification replaces when it has a key already on screen.</summary>
    public string? GroupKey { get; private set; }

    /// <summary>The instant the request was accepted -- the basis for every later look at the time.</summary>
    public DateTimeOffset ShownAt { get; private set; }

    public string? Detail { get; private set; }

    /// <summary>True when Detail is a filesystem path -- the basis for OffersOpenFolder.</summary>
    public bool DetailIsFolder { get; private set; }

    public string? ActionLabel { get; private set; }

    public bool IsSuccess => Severity == NotificationSeverity.Success;
    public bool IsInformation => Severity == NotificationSeverity.Information;
    public bool IsWarning => Severity == NotificationSeverity.Warning;
    public bool IsError => Severity == NotificationSeverity.Error;
    public bool HasDetail => Detail is not null;
    public bool HasAction => ActionLabel is not null;
    public bool HasFooter => HasAction || OffersOpenFolder;

    /// <summary>True when DETAIL is a folder to open -- an activatable part, never the whole card (ADR-062).</summary>
    public bool OffersOpenFolder => DetailIsFolder && !HasAction && _center.CanOpenFolders;
    public string ApplicationLabel => ApplicationName;
    public string OpenInFileManagerLabel => FileManager.OpenText;
    public string DismissLabel => DismissText;
    public string ToggleLabel => IsExpanded ? ShowLessText : ShowMoreText;
    public string CopyLabel => HasCopied ? CopiedText : CopyText;

    /// <summary>Title and message as one sentence, for a screen reader reading the card whole.</summary>
    public string AccessibleName => Title + ": " + Message;

    /// <summary>Under a minute is "just now", under an hour the minutes are counted, and past that
    /// the card says when it happened rather than how long ago (ADR-061).</summary>
    internal static string TimestampFor(DateTimeOffset shownAt, DateTimeOffset now)
    {
        var age = now - shownAt;
        if (age < TimeSpan.FromMinutes(1))
            return JustNowText;
        // Whole minutes are truncated: 59 min 50 s reads as "59 min ago".
        if (age < TimeSpan.FromHours(1))
            return Localized.Format("{0} min ago", (int)age.TotalMinutes);
        // From one hour on, the local clock time is shown in the current culture's short format.
        return shownAt.ToLocalTime().ToString("t", System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Reused when a grouped notification replaces this card, so every field is overwritten and the
    /// copied state is reset.
    /// </summary>
    internal void Adopt(NotificationPresentedEventArgs presented)
    {
        Severity = presented.Request.Severity;
        GroupKey = presented.GroupKey;
        ShownAt = presented.ShownAt;
        Detail = presented.Request.Detail;
        DetailIsFolder = presented.Request.DetailIsFolder;
        ActionLabel = presented.Request.ActionLabel;
        _action = presented.Request.Action;
        Title = presented.Summary.Title;
        Message = presented.Summary.Message;
        HasCopied = false;
        RefreshLocalizedText();
    }

    internal void RefreshTimestamp(DateTimeOffset now) => TimestampText = TimestampFor(ShownAt, now);

    [RelayCommand]
    private void Dismiss() => _center.Dismiss(this);

    [RelayCommand]
    private void ToggleExpanded()
    {
        // Expanding or collapsing cancels the automatic dismissal for good, until the card is
        // presented again.
        IsExpanded = !IsExpanded;
        _center.KeepOpen(this);
    }

    [RelayCommand]
    private void RunAction()
    {
        // The action is taken before dismissal so the card leaving the screen cannot affect what
        // runs; Run logs a failing action instead of throwing.
        var action = _action;
        _center.Dismiss(this);
        _center.Run(action);
    }

    [RelayCommand]
    private async Task CopyDetailAsync()
    {
        // HasCopied turns on only when the copy succeeded; the card then loses its timer so the
        // person can still read it.
        if (Detail is { } detail && await _center.CopyAsync(detail))
        {
            HasCopied = true;
            _center.KeepOpen(this);
        }
    }

    [RelayCommand]
    private async Task OpenFolderAsync()
    {
        // A successful open dismisses the card; a failed one leaves it on screen so the path is
        // not lost.
        if (DetailIsFolder && Detail is { } folder && await _center.OpenFolderAsync(folder))
            _center.Dismiss(this);
    }
}
