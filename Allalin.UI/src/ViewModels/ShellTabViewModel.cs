/*
 * Serves as the base for documents shown as tabs in a workspace strip. Select, close and move
 * actions are passed to owner-supplied callbacks along with the tab itself. The owner assigns
 * Number. Label, AccessibleName and CloseName are built from Number and the subclass's Title.
 * Subclasses must call AnnounceTitleChanged after their title changes, because Title has no
 * generated notification.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// A document opened in the workspace tab strip.
/// </summary>
public abstract partial class ShellTabViewModel : ViewModelBase, IDisposable
{
    protected ShellTabViewModel(
        Action<ShellTabViewModel> select,
        Action<ShellTabViewModel> close,
        Action<ShellTabViewModel, int>? move)
    {
        ArgumentNullException.ThrowIfNull(select);
        ArgumentNullException.ThrowIfNull(close);
        _select = select;
        _close = close;
        _move = move;
    }

    private readonly Action<ShellTabViewModel> _select;
    private readonly Action<ShellTabViewModel> _close;
    /// <summary>
    /// When no move callback is given, MoveLeft and MoveRight do nothing.
    /// </summary>
    private readonly Action<ShellTabViewModel, int>? _move;

    /// <summary>Short title of the document.</summary>
    public abstract string Title { get; }

    /// <summary>
    /// Every text built from the ordinal is re-announced when Number changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NumberText))]
    [NotifyPropertyChangedFor(nameof(Label))]
    [NotifyPropertyChangedFor(nameof(AccessibleName))]
    [NotifyPropertyChangedFor(nameof(CloseName))]
    public partial int Number { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccessibleName))]
    public partial bool IsSelected { get; set; }

    /// <summary>
    /// Invariant formatting keeps the ordinal in plain digits in any culture. Label omits it when
    /// Number is zero or negative, so Number 3 with Title "Notes" gives "3 Notes", while 0 gives
    /// "Notes".
    /// </summary>
    public string NumberText => Number.ToString(CultureInfo.InvariantCulture);

    /// <summary>The visible tab designation: tab ordinal first, then the title.</summary>
    public string Label => Number <= 0 ? Title : $"{NumberText} {Title}";

    /// <summary>
    /// Virtual, so subclasses can extend the spoken name; it changes with both IsSelected and
    /// Label.
    /// </summary>
    public virtual string AccessibleName => IsSelected
        ? Localized.Format("{0}, open tab, selected", Label)
        : Localized.Format("{0}, open tab", Label);

    /// <summary>The close control names a document, not a bare Close action, for assistive technology.</summary>
    public string CloseName => Localized.Format("Close the {0} tab", Label);

    public static string MoveLeftText => Localized.Of("Move tab left");
    public static string MoveRightText => Localized.Of("Move tab right");
    public static string CloseText => Localized.Of("Close tab");

    /// <summary>
    /// These return the same localized strings as the static properties, but as instance members.
    /// </summary>
    public string MoveLeftLabel => MoveLeftText;
    public string MoveRightLabel => MoveRightText;
    public string CloseLabel => CloseText;

    public static string CloseHint => Localized.Of("Close this tab");

    public string CloseTabHint => CloseHint;

    /// <summary>Call after changing <see cref="Title"/> so the composed label and accessible name update.</summary>
    protected void AnnounceTitleChanged()
    {
        // Title is abstract without a setter, so nothing generated raises these notifications; all
        // four depend on it.
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Label));
        OnPropertyChanged(nameof(AccessibleName));
        OnPropertyChanged(nameof(CloseName));
    }

    [RelayCommand]
    private void Select() => _select(this);

    [RelayCommand]
    private void Close() => _close(this);

    /// <summary>
    /// The move callback receives a step of -1 for left and +1 for right.
    /// </summary>
    [RelayCommand]
    private void MoveLeft() => _move?.Invoke(this, -1);

    [RelayCommand]
    private void MoveRight() => _move?.Invoke(this, 1);

    public abstract void Dispose();
}
