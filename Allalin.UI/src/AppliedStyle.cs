using Avalonia;
using Avalonia.Styling;

namespace Allalin.UI;

/// <summary>
/// Applies a <see cref="AppearanceStyle"/> to an Avalonia application as the colour variant
/// driving <c>DynamicResource</c> lookups (Light / Dark). Applied once at startup and
/// whenever the user's style choice changes, so the change is live and consistent
/// across every window.
/// </summary>
public static class AppliedStyle
{
    /// <summary>
    /// The Avalonia colour variant for an <see cref="AppearanceStyle"/> colour family, taken
    /// from the style's recorded core variant via <see cref="StyleCatalog"/>. A missing or
    /// unrecognised colour family falls back to <see cref="ThemeVariant.Default"/> (the
    /// operating system's preference).
    /// </summary>
    public static ThemeVariant VariantFor(AppearanceStyle? style) =>
        (style is { } selected ? StyleCatalog.Find(selected)?.BaseVariant : null) switch
        {
            AppearanceStyle.Light => ThemeVariant.Light,
            AppearanceStyle.Dark => ThemeVariant.Dark,
            _ => ThemeVariant.Default,
        };

    /// <summary>Applies the base colour variant of <paramref name="style"/> to the running application.</summary>
    public static void Apply(Application application, AppearanceStyle? style)
    {
        ArgumentNullException.ThrowIfNull(application);
        application.RequestedThemeVariant = VariantFor(style);
    }

    /// <summary>
    /// Follows a <see cref="StylePreference"/>: applies the current style now and again whenever the
    /// preference changes. Call once at startup, after the preference has been loaded.
    /// </summary>
    public static void Follow(Application application, StylePreference preference)
    {
        ArgumentNullException.ThrowIfNull(application);
        ArgumentNullException.ThrowIfNull(preference);

        // Applies immediately so the first window shows the stored style before any change event.
        Apply(application, preference.Selected);
        void ApplyLater() => Apply(application, preference.Selected);
        // The handler is never removed, so the application stays subscribed for as long as the
        // preference lives; calling Follow twice would apply every change twice.
        preference.Changed += (_, _) =>
        {
            // Avalonia objects may only be touched on the UI thread, so a Changed raised elsewhere
            // is marshalled there rather than setting the variant directly.
            if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            {
                ApplyLater();
            }
            else
            {
                // Post queues the apply asynchronously; ApplyLater reads preference.Selected when
                // it runs, so a later change wins over an earlier queued one.
                Avalonia.Threading.Dispatcher.UIThread.Post(ApplyLater);
            }
        };
    }
}
