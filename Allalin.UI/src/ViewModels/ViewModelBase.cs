namespace Allalin.UI.ViewModels;

using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Allalin.UI.Localization;

/// <summary>
/// Base class for the application's view models.
/// </summary>
/// <remarks>
/// Carries no operations logic. It exists to own the one technique every view model here
/// shares, which is speaking through <see cref="Localized"/> and staying correct when the
/// language changes: <see cref="ILanguageFollower"/>. View models that want a different
/// redraw strategy override <see cref="RedrawForLanguage"/>.
/// </remarks>
public abstract class ViewModelBase : ObservableObject, ILanguageFollower
{
    /// <summary>
    /// Tells <see cref="ObservableObject.OnPropertyChanged(PropertyChangedEventArgs)"/> that every property on the view model changed,
    /// so a bound view re-reads all of its text at once.
    /// </summary>
    private static readonly PropertyChangedEventArgs EverythingChanged = new(propertyName: null);

    /// <summary>
    /// Starts this view model following the language through <see cref="LanguageRedraws"/>.
    /// </summary>
    /// <remarks>
    /// Call this once, when the view model takes on a presence, meaning when its window is
    /// opened and its commands can run.
    /// </remarks>
    protected void RedrawWhenTheLanguageChanges() => LanguageRedraws.Follow(this);

    /// <summary>
    /// Stops following the language. Call when the window closes.
    /// </summary>
    protected void StopRedrawingWhenTheLanguageChanges() => LanguageRedraws.StopFollowing(this);

    /// <inheritdoc />
    void ILanguageFollower.RedrawForLanguage() => RedrawForLanguage();

    /// <summary>
    /// Tells the bound view that all of this view model's text has changed.
    /// </summary>
    protected virtual void RedrawForLanguage() => OnPropertyChanged(EverythingChanged);

    /// <summary>
    /// Does the same as the default RedrawForLanguage, but cannot be overridden, so callers get a
    /// full redraw even where a subclass has its own redraw strategy.
    /// </summary>
    internal void RefreshLocalizedText() => OnPropertyChanged(EverythingChanged);
}
