using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace Allalin.UI;

/// <summary>
/// Applies the Appearance choices to a running application — text size, the
/// interface font and the accent colour — and follows
/// <see cref="AppearancePreference.Changed"/> so a change applies immediately.
///
/// Everything is written as application resources, the root of the resource
/// lookup. Each choice removes its keys first, so the default choice leaves the
/// theme's own values in place. A custom accent recolours the
/// SystemAccentColor* family the controls shade themselves with.
/// </summary>
public static class AppliedAppearance
{
    public const string BodyFontSizeKey = "TypeBodyFontSize";
    public const string UiFontFamilyKey = "TypeFontFamilyUi";
    public const string MonoFontFamilyKey = "TypeFontFamilyMono";
    public const string ControlFontSizeKey = "ControlContentThemeFontSize";
    public const string ControlFontFamilyKey = "ContentControlThemeFontFamily";

    public static IReadOnlyList<string> TypeTokens { get; } = [
        "Display", "H1", "H2", "H3", "Body", "Caption", "Label", "Mono", "MonoSmall"];

    public static IReadOnlyList<string> AccentKeys { get; } = [
        "SystemAccentColor",
        "SystemAccentColorLight1", "SystemAccentColorLight2", "SystemAccentColorLight3",
        "SystemAccentColorDark1", "SystemAccentColorDark2", "SystemAccentColorDark3"];

    /// <summary>
    /// Every key a size application writes — the type family's size and line
    /// height per token, and the control font size.
    /// </summary>
    public static IEnumerable<string> SizeKeys
    {
        get
        {
            foreach (string token in TypeTokens)
            {
                yield return "Type" + token + "FontSize";
                yield return "Type" + token + "LineHeight";
            }
            yield return ControlFontSizeKey;
        }
    }

    /// <summary>
    /// Writes the text size, font and accent choices as application resources.
    /// </summary>
    public static void Apply(Application application, AppearanceCustomization customization)
    {
        ArgumentNullException.ThrowIfNull(application);
        customization = customization.Validated();
        IResourceDictionary resources = application.Resources;

        // The font changes only the font-family keys, so its order relative to sizes has no
        // effect; the accent is applied last for the same reason.
        ApplyInterfaceFont(resources, application, customization.Font);

        double scale = AppearanceCatalog.ScaleFor(customization.TextSize);
        foreach (string key in SizeKeys)
        {
            // Removed before any base is read, so TryGetResource falls through to the theme's
            // value and not to a size already scaled by an earlier Apply. Without this, scaling
            // would compound.
            resources.Remove(key);
        }
        // At scale 1 the removal alone restores the theme sizes.
        if (scale != 1d)
        {
            // Every base is read before any is written, so each key scales
            // from the theme's value; the control size has no base of its own
            // and scales from the body size.
            var sizes = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (string key in SizeKeys)
            {
                string baseKey = key == ControlFontSizeKey ? BodyFontSizeKey : key;
                if (!application.TryGetResource(baseKey, null, out object? baseValue)
                    || baseValue is not double d)
                {
                    // Tokens the theme does not define as a double are left unset and are not
                    // scaled.
                    continue;
                }
                sizes[key] = Scaled(d, scale);
            }
            foreach (var (key, value) in sizes)
            {
                resources[key] = value;
            }
        }

        ApplyAccent(resources, AppearanceCatalog.ColorFor(customization.Accent));
    }

    /// <summary>
    /// Rounds to whole pixels: 14 × 1.15 = 16.1 gives 16, and 13 × 1.5 = 19.5 gives 20.
    /// </summary>
    public static double Scaled(double size, double scale) => Math.Round(size * scale, MidpointRounding.AwayFromZero);

    private static void ApplyInterfaceFont(
        IResourceDictionary resources, Application application, AppearanceFont font)
    {
        // Always removed first: the choices share two keys, and a re-pick
        // must leave nothing of the previous one behind.
        resources.Remove(UiFontFamilyKey);
        resources.Remove(ControlFontFamilyKey);
        // Any other font choice, or a mono resource that is missing or not a FontFamily, writes
        // nothing and leaves the theme's font.
        FontFamily? family = font switch
        {
            AppearanceFont.System => FontFamily.Default,
            AppearanceFont.Monospaced => application.TryGetResource(MonoFontFamilyKey, null, out object? v)
                ? v as FontFamily
                : null,
            _ => null,
        };
        if (family is null)
        {
            return;
        }
        resources[UiFontFamilyKey] = family;
        resources[ControlFontFamilyKey] = family;
    }

    /// <summary>
    /// A null accent removes the overrides and returns to the theme's own accent family.
    /// </summary>
    private static void ApplyAccent(IResourceDictionary resources, Color? accent)
    {
        foreach (string key in AccentKeys)
        {
            resources.Remove(key);
        }
        if (accent is not { } chosen)
        {
            return;
        }
        foreach (var (key, value) in ShadesOf(chosen))
        {
            resources[key] = value;
        }
    }

    /// <summary>
    /// The accent and the six shades controls shade themselves with — the
    /// same seven resources the theme declares, derived from one colour.
    /// </summary>
    public static IReadOnlyDictionary<string, Color> ShadesOf(Color accent) => new Dictionary<string, Color>(StringComparer.Ordinal)
    {
        ["SystemAccentColor"] = accent,
        ["SystemAccentColorLight1"] = Mix(accent, Colors.White, 0.25),
        ["SystemAccentColorLight2"] = Mix(accent, Colors.White, 0.50),
        ["SystemAccentColorLight3"] = Mix(accent, Colors.White, 0.70),
        ["SystemAccentColorDark1"] = Mix(accent, Colors.Black, 0.25),
        ["SystemAccentColorDark2"] = Mix(accent, Colors.Black, 0.45),
        ["SystemAccentColorDark3"] = Mix(accent, Colors.Black, 0.60),
    };

    /// <summary>
    /// Alpha is dropped, so the shades are always opaque. Mixing (0,120,215) with white at 0.25
    /// gives (64,154,225).
    /// </summary>
    private static Color Mix(Color from, Color to, double amount) => Color.FromRgb(
        (byte)Math.Round(from.R + (to.R - from.R) * amount, MidpointRounding.AwayFromZero),
        (byte)Math.Round(from.G + (to.G - from.G) * amount, MidpointRounding.AwayFromZero),
        (byte)Math.Round(from.B + (to.B - from.B) * amount, MidpointRounding.AwayFromZero));

    /// <summary>
    /// Applies the current choices and re-applies on every change, on the UI
    /// thread: the event may be raised off-thread, and Avalonia resources are
    /// UI-thread-only.
    /// </summary>
    public static void Follow(Application application, AppearancePreference preference)
    {
        ArgumentNullException.ThrowIfNull(application);
        ArgumentNullException.ThrowIfNull(preference);
        Apply(application, preference.Current);
        preference.Changed += (_, _) =>
        {
            // Applied inline when already on the UI thread, so the change shows without waiting
            // for a dispatcher pass.
            if (Dispatcher.UIThread.CheckAccess())
            {
                Apply(application, preference.Current);
                return;
            }
            Dispatcher.UIThread.Post(() => Apply(application, preference.Current));
        };
    }
}
