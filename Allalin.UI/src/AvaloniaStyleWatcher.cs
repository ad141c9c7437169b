using Avalonia;
using Avalonia.Platform;

namespace Allalin.UI;

/// <summary>
/// The style this computer's own theme asks for, read from Avalonia's platform settings and
/// followed as the person switches between light and dark.
/// </summary>
public sealed class AvaloniaStyleWatcher : StyleWatcher
{
    /// <summary>The one watcher; the platform has one theme.</summary>
    public static AvaloniaStyleWatcher Instance { get; } = new();

    private readonly object _sync = new();
    private EventHandler? _changed;
    private IPlatformSettings? _watched;

    private AvaloniaStyleWatcher()
    {
    }

    /// <inheritdoc />
    public override AppearanceStyle Current =>
        Application.Current?.PlatformSettings?.GetColorValues().ThemeVariant == PlatformThemeVariant.Dark
            ? AppearanceStyle.Dark
            : AppearanceStyle.Light;

    /// <inheritdoc />
    /// <remarks>The platform is watched from the first subscription on, once an application exists.</remarks>
    public override event EventHandler? Changed
    {
        add
        {
            lock (_sync)
            {
                _changed += value;
                if (_watched is null && Application.Current?.PlatformSettings is { } settings)
                {
                    _watched = settings;
                    settings.ColorValuesChanged += (_, _) => _changed?.Invoke(this, EventArgs.Empty);
                }
            }
        }
        remove
        {
            lock (_sync)
            {
                _changed -= value;
            }
        }
    }
}
