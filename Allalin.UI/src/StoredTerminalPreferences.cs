namespace Allalin.UI;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Allalin.Data;

/// <summary>
/// Remembers the Terminal settings through the same state store that already
/// holds the window size, shell sidebar mode, and theme, so the choice survives
/// a relaunch.
/// </summary>
/// <remarks>
/// Every setting is stored as text because that is all the state store offers.
/// The default under every key is the one Allalin has always used, so a setting
/// that was never stored changes nothing, and a stored value that no longer
/// reads back falls back to that default rather than failing the screen that
/// asked for it.
/// </remarks>
public class StoredTerminalPreferences
{
    /// <summary>
    /// The prefix every Terminal setting is stored under, read once at startup
    /// and handed to <see cref="LoadAsync"/> as one mapping.
    /// </summary>
    public const string KeyPrefix = "settings.terminal.";

    /// <summary>The state key the startup program is stored under.</summary>
    public const string ShellKey = "settings.terminal.shell";

    /// <summary>The state key the text size is stored under.</summary>
    public const string TextSizeKey = "settings.terminal.textSize";

    /// <summary>The state key the scrollback is stored under.</summary>
    public const string ScrollbackKey = "settings.terminal.scrollback";

    /// <summary>The state key whether sessions are restored at launch is stored under.</summary>
    public const string RestoreSessionsKey = "settings.terminal.restoreSessions";

    /// <summary>The state key the background color is stored under.</summary>
    public const string BackgroundColorKey = "settings.terminal.backgroundColor";

    /// <summary>The state key the text color is stored under.</summary>
    public const string TextColorKey = "settings.terminal.textColor";

    /// <summary>The state key whether program colors move with the text color is stored under.</summary>
    public const string ProgramColorsKey = "settings.terminal.programColorsFollowText";

    /// <summary>The stored value a setting holds when it has never been chosen.</summary>
    public const string DefaultValue = "default";

    private readonly TerminalPreferences _preferences;
    private readonly UiStateStore _uiState;

    /// <summary>Creates the store bound to the shared preference and state store.</summary>
    /// <exception cref="ArgumentNullException">A dependency is null.</exception>
    public StoredTerminalPreferences(TerminalPreferences preferences, UiStateStore uiState)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        ArgumentNullException.ThrowIfNull(uiState);

        _preferences = preferences;
        _uiState = uiState;
    }

    /// <summary>The shared preference this store writes through.</summary>
    public TerminalPreferences Preferences => _preferences;

    /// <summary>The settings currently in effect.</summary>
    public TerminalSettings Current => _preferences.Current;

    /// <summary>The stored form of a text size; <see cref="DefaultValue"/> for the default.</summary>
    public static string FormatTextSize(double? size)
    {
        double? clamped = TerminalSettings.ClampTextSize(size);
        // A clamped size is cut to whole pixels, so 13.7 is stored as "13"; no size at all is
        // stored as the default word.
        return clamped is double value ? ((int)value).ToString(CultureInfo.InvariantCulture) : DefaultValue;
    }

    /// <summary>The stored form of a scrollback length.</summary>
    public static string FormatScrollback(int lines)
    {
        return TerminalSettings.ClampScrollback(lines).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reads a stored text size back: a number of pixels becomes that size,
    /// <see cref="DefaultValue"/> the default, and anything else a failure, so a
    /// stored value that no longer reads back falls back to the default rather
    /// than to whichever value happens to be current.
    /// </summary>
    public static (bool IsValid, double? Value) TryParseTextSize(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored))
        {
            return (false, null);
        }

        string value = stored.Trim();
        if (string.Equals(value, DefaultValue, StringComparison.OrdinalIgnoreCase))
        {
            return (true, null);
        }

        // NumberStyles.None allows no sign or decimal point, so a stored "13.5" is a failure
        // rather than 13.
        if (int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int size) && size > 0)
        {
            return (true, TerminalSettings.ClampTextSize(size));
        }

        return (false, null);
    }

    /// <summary>
    /// Reads a stored scrollback length back as a number of lines, or
    /// <c>null</c> when the stored text is not a whole number of lines at least
    /// one line long, so a bad value does not become an empty history.
    /// </summary>
    public static int? TryParseScrollback(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored)
            || !int.TryParse(stored.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int lines)
            || lines <= 0)
        {
            return null;
        }

        // A positive count above the allowed range is clamped to it rather than rejected.
        return TerminalSettings.ClampScrollback(lines);
    }

    /// <summary>
    /// Reads a stored color back: a hex pair or six-digit color becomes that
    /// color in lowercase, <see cref="DefaultValue"/> none, and anything else a
    /// failure.
    /// </summary>
    public static (bool IsValid, string? Color) TryParseColor(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored))
        {
            return (false, null);
        }

        // The default word is checked before the color is normalized, so it means no color and
        // never reaches color parsing.
        if (string.Equals(stored.Trim(), DefaultValue, StringComparison.OrdinalIgnoreCase))
        {
            return (true, null);
        }

        // The untrimmed text is handed on, so surrounding spaces are left to the normalizer.
        string? color = TerminalSettings.NormalizeColor(stored);
        return color is null ? (false, null) : (true, color);
    }

    /// <summary>
    /// Reads a stored on or off value back, or <c>null</c> when the stored text
    /// is neither, so a bad value does not silently become either one.
    /// </summary>
    public static bool? TryParseFlag(string? stored)
    {
        // Shares the sync parser so every stored flag accepts exactly the same two words.
        return StoredSyncSchedule.TryParseEnabled(stored);
    }

    /// <summary>
    /// Reads the settings left last time, if there are any, and applies them.
    /// The returned task resolves once every stored value has been read back, so
    /// the screen the user next opens reports the state they left it in rather
    /// than the defaults.
    /// </summary>
    public virtual async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyDictionary<string, string> stored = await _uiState.LoadAsync(KeyPrefix, cancellationToken).ConfigureAwait(false);
        // Each setting starts from what is in effect, so a missing or unreadable key leaves that
        // one setting unchanged.
        TerminalSettings settings = _preferences.Current;

        // A blank shell value is skipped, while the default word clears the path so the platform's
        // shell is used.
        if (stored.TryGetValue(ShellKey, out string? shell) && !string.IsNullOrWhiteSpace(shell))
        {
            string value = shell.Trim();
            settings = settings with { ShellPath = string.Equals(value, DefaultValue, StringComparison.OrdinalIgnoreCase) ? null : value };
        }

        if (stored.TryGetValue(TextSizeKey, out string? textSize))
        {
            (bool isValid, double? size) = TryParseTextSize(textSize);
            // The pair separates a valid "default", which clears the size, from a failure, which
            // keeps the current size.
            if (isValid)
            {
                settings = settings with { TextSize = size };
            }
        }

        if (stored.TryGetValue(ScrollbackKey, out string? scrollback) && TryParseScrollback(scrollback) is int lines)
        {
            settings = settings with { Scrollback = lines };
        }

        if (stored.TryGetValue(RestoreSessionsKey, out string? restore) && TryParseFlag(restore) is bool restores)
        {
            settings = settings with { RestoresSessions = restores };
        }

        if (stored.TryGetValue(BackgroundColorKey, out string? background))
        {
            (bool isValid, string? color) = TryParseColor(background);
            if (isValid)
            {
                settings = settings with { BackgroundColor = color };
            }
        }

        if (stored.TryGetValue(TextColorKey, out string? text))
        {
            (bool isValid, string? color) = TryParseColor(text);
            if (isValid)
            {
                settings = settings with { TextColor = color };
            }
        }

        if (stored.TryGetValue(ProgramColorsKey, out string? follows) && TryParseFlag(follows) is bool programColorsFollowText)
        {
            settings = settings with { ProgramColorsFollowText = programColorsFollowText };
        }

        // All settings are applied in one call after every key is read, so the screen never shows
        // a half-restored set.
        _preferences.Set(settings);
    }

    /// <summary>Sets every Terminal setting and remembers them for the next launch.</summary>
    public virtual async Task SetAsync(TerminalSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);

        _preferences.Set(settings);
        // Values are read back after Set, so what is stored is the normalized, clamped form the
        // preferences accepted.
        TerminalSettings current = _preferences.Current;

        await _uiState.SetAsync(ShellKey, current.ShellPath ?? DefaultValue, cancellationToken).ConfigureAwait(false);
        await _uiState.SetAsync(TextSizeKey, FormatTextSize(current.TextSize), cancellationToken).ConfigureAwait(false);
        await _uiState.SetAsync(ScrollbackKey, FormatScrollback(current.Scrollback), cancellationToken).ConfigureAwait(false);
        await _uiState.SetAsync(RestoreSessionsKey, current.RestoresSessions ? "true" : "false", cancellationToken).ConfigureAwait(false);
        await _uiState.SetAsync(BackgroundColorKey, current.BackgroundColor ?? DefaultValue, cancellationToken).ConfigureAwait(false);
        await _uiState.SetAsync(TextColorKey, current.TextColor ?? DefaultValue, cancellationToken).ConfigureAwait(false);
        await _uiState.SetAsync(ProgramColorsKey, current.ProgramColorsFollowText ? "true" : "false", cancellationToken).ConfigureAwait(false);
    }
}
