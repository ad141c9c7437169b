using Avalonia;
using Avalonia.Input;
using Avalonia.Input.Platform;

namespace Allalin.UI;

/// <summary>
/// Which keyboard gesture means which action in the file manager - the one place that
/// both the window and the tab strip call, so the two never answer to different keys and
/// a platform convention is decided once.
/// </summary>
/// <remarks>
/// <para>
/// On macOS the copy/cut/paste/select-all chords arrive on the Meta (command) key rather
/// than on <see cref="KeyModifiers.Control"/>. Those chords are therefore derived from
/// <see cref="PlatformHotkeyConfiguration.CommandModifiers"/> rather than naming Control.
/// </para>
/// <para>
/// Switching tab keeps Control+Tab on every platform; macOS adds command-Shift with the
/// bracket keys, the other platforms Control with Page Up and Page Down.
/// </para>
/// </remarks>
public sealed class FileShortcuts
{
    private readonly IReadOnlyDictionary<ShortcutCommand, IReadOnlyList<KeyGesture>> _gestures;

    private FileShortcuts(
        KeyModifiers commandModifiers,
        IReadOnlyDictionary<ShortcutCommand, IReadOnlyList<KeyGesture>> gestures)
    {
        CommandModifiers = commandModifiers;
        _gestures = gestures;
    }

    /// <summary>The platform's command modifier, the key most file-manager gestures are held down with.</summary>
    public KeyModifiers CommandModifiers { get; }

    /// <summary>The file manager's gestures, derived from the platform's command modifier.</summary>
    /// <exception cref="ArgumentException"><paramref name="commandModifiers"/> is
    /// <see cref="KeyModifiers.None"/>, which is not a key a platform puts in front of its
    /// shortcuts.</exception>
    public static FileShortcuts ForCommandModifier(KeyModifiers commandModifiers)
    {
        // None would make every derived chord bare, so Control-less C, X and V would collide with
        // typing and with Open, Rename and Delete.
        if (commandModifiers == KeyModifiers.None)
        {
            throw new ArgumentException(
                "A command modifier is the key an operating system puts in front of its " +
                "shortcuts, so it is never none.",
                nameof(commandModifiers));
        }

        // The same value feeds every helper below, so a Meta command modifier switches all the
        // macOS branches together.
        KeyModifiers command = commandModifiers;

        // Each command needs an entry even when it has a single gesture, because GesturesFor
        // returns an empty list for a missing command rather than a default chord.
        IReadOnlyDictionary<ShortcutCommand, IReadOnlyList<KeyGesture>> gestures =
            new Dictionary<ShortcutCommand, IReadOnlyList<KeyGesture>>
            {
                [ShortcutCommand.Open] = [new KeyGesture(Key.Enter, KeyModifiers.None)],
                [ShortcutCommand.Download] = GesturesFor(command, Key.D),
                [ShortcutCommand.Rename] = [new KeyGesture(Key.F2, KeyModifiers.None)],
                [ShortcutCommand.Delete] = DeleteGesturesFor(command),
                [ShortcutCommand.Copy] = GesturesFor(command, Key.C),
                [ShortcutCommand.Cut] = GesturesFor(command, Key.X),
                [ShortcutCommand.Paste] = GesturesFor(command, Key.V),
                [ShortcutCommand.SelectAll] = GesturesFor(command, Key.A),
                [ShortcutCommand.Search] = GesturesFor(command, Key.F),
                [ShortcutCommand.Refresh] = RefreshGesturesFor(command),
                [ShortcutCommand.GoUp] = GoUpGesturesFor(command),
                [ShortcutCommand.CopyPath] = CopyPathGesturesFor(command),
                [ShortcutCommand.Properties] = PropertiesGesturesFor(command),
                [ShortcutCommand.CloseTab] = GesturesFor(command, Key.W),
                [ShortcutCommand.NewTab] = GesturesFor(command, Key.T),
                [ShortcutCommand.CloseAllTabs] = GesturesFor(command, Key.W, KeyModifiers.Shift),
                [ShortcutCommand.ReopenClosedTab] = GesturesFor(command, Key.T, KeyModifiers.Shift),
                [ShortcutCommand.AddConnection] = GesturesFor(command, Key.N),
                [ShortcutCommand.NewFolder] = GesturesFor(command, Key.N, KeyModifiers.Shift),
                [ShortcutCommand.OpenSettings] = GesturesFor(command, Key.OemComma),
                [ShortcutCommand.NextTab] = NextTabGesturesFor(command),
                [ShortcutCommand.PreviousTab] = PreviousTabGesturesFor(command)
            };

        // The dictionary is handed over without a copy; For copies it before adopting extra
        // chords, so an instance built here is never changed afterwards.
        return new FileShortcuts(command, gestures);
    }

    /// <summary>
    /// The file manager's gestures for the platform <see cref="Application.PlatformSettings"/>
    /// reports, or Windows's and Linux's when there are no settings to ask - so switching
    /// tab is always available.
    /// </summary>
    public static FileShortcuts ForThisPlatform() =>
        Application.Current?.PlatformSettings?.HotkeyConfiguration is { } configuration
            ? For(configuration)
            : ForCommandModifier(KeyModifiers.Control);

    /// <summary>The gestures for <paramref name="configuration"/>'s command modifier.</summary>
    /// <remarks>
    /// Copy, cut, paste and select-all also take the platform's own hotkey configuration
    /// rather than only being re-derived from its command modifier, so they answer to
    /// whatever chords the platform itself uses for them.
    /// </remarks>
    public static FileShortcuts For(PlatformHotkeyConfiguration configuration)
    {
        // The configuration's command modifier feeds ForCommandModifier, which throws on None, so
        // a configuration reporting None fails here too.
        ArgumentNullException.ThrowIfNull(configuration);

        // A copy is taken because Adopt replaces entries, and the base instance's dictionary must
        // stay as it was built.
        Dictionary<ShortcutCommand, IReadOnlyList<KeyGesture>> gestures =
            ForCommandModifier(configuration.CommandModifiers)._gestures.ToDictionary(
                entry => entry.Key, entry => entry.Value);

        // Adopting runs in this order, so an earlier command keeps a chord that a later one is
        // also offered; for example, a chord offered to both Copy and Cut stays with Copy.
        Adopt(gestures, ShortcutCommand.Copy, configuration.Copy);
        Adopt(gestures, ShortcutCommand.Cut, configuration.Cut);
        Adopt(gestures, ShortcutCommand.Paste, configuration.Paste);
        Adopt(gestures, ShortcutCommand.SelectAll, configuration.SelectAll);

        return new FileShortcuts(configuration.CommandModifiers, gestures);
    }

    /// <summary>The gestures for <paramref name="command"/>, or none when it has none.</summary>
    public IReadOnlyList<KeyGesture> GesturesFor(ShortcutCommand command) =>
        _gestures.TryGetValue(command, out IReadOnlyList<KeyGesture>? gestures)
            ? gestures
            : Array.Empty<KeyGesture>();

    /// <summary><paramref name="args"/>' command, or <see cref="ShortcutCommand.Unknown"/>.</summary>
    public ShortcutCommand CommandFor(KeyEventArgs? args) =>
        args is null ? ShortcutCommand.Unknown : CommandFor(args.Key, args.KeyModifiers);

    /// <summary>The command a key chord means, or <see cref="ShortcutCommand.Unknown"/>.</summary>
    public ShortcutCommand CommandFor(Key key, KeyModifiers modifiers)
    {
        // The first matching gesture wins; IsTakenByAnother keeps adopted chords unique, so the
        // order of enumeration only matters for chords the fixed table itself shares.
        foreach ((ShortcutCommand command, IReadOnlyList<KeyGesture> gestures) in _gestures)
        {
            foreach (KeyGesture gesture in gestures)
            {
                if (gesture.Key == key && gesture.KeyModifiers == modifiers)
                {
                    return command;
                }
            }
        }

        // A chord no command holds, including a bare letter with no modifier, reports Unknown so
        // the caller can let the key through.
        return ShortcutCommand.Unknown;
    }

    /// <summary>The platform rendering of <paramref name="command"/>'s gesture, for a tooltip.</summary>
    public string Describe(ShortcutCommand command) =>
        GesturesFor(command) is [var first, ..]
            ? first.ToString()
            : string.Empty;

    /// <summary>
    /// Extra modifiers are combined with the command key, so on Windows CloseAllTabs is
    /// Control+Shift+W and on macOS Meta+Shift+W.
    /// </summary>
    private static IReadOnlyList<KeyGesture> GesturesFor(
        KeyModifiers command, Key key, KeyModifiers extra = KeyModifiers.None) =>
        [new KeyGesture(key, command | extra)];

    /// <summary>
    /// Bare Delete is kept on both branches, so the chord is the same everywhere and only macOS
    /// gains the command chords.
    /// </summary>
    private static IReadOnlyList<KeyGesture> DeleteGesturesFor(KeyModifiers command)
    {
        // On macOS the key labelled Delete arrives as Backspace, so command-Backspace is
        // added beside the Delete chords.
        if (command == KeyModifiers.Meta)
        {
            // Bare Backspace is not listed here, since it already means GoUp and a chord must mean
            // one command.
            return
            [
                new KeyGesture(Key.Back, command),
                new KeyGesture(Key.Delete, command),
                new KeyGesture(Key.Delete, KeyModifiers.None)
            ];
        }

        return [new KeyGesture(Key.Delete, KeyModifiers.None)];
    }

    // F5 and the command chord with R both refresh, on every platform.
    private static IReadOnlyList<KeyGesture> RefreshGesturesFor(KeyModifiers command) =>
    [
        new KeyGesture(Key.F5, KeyModifiers.None),
        new KeyGesture(Key.R, command)
    ];

    // Backspace goes up a folder as well as the modified Up arrow.
    private static IReadOnlyList<KeyGesture> GoUpGesturesFor(KeyModifiers command) =>
        command == KeyModifiers.Meta
            ? [new KeyGesture(Key.Up, KeyModifiers.Meta), new KeyGesture(Key.Back, KeyModifiers.None)]
            : [new KeyGesture(Key.Up, KeyModifiers.Alt), new KeyGesture(Key.Back, KeyModifiers.None)];

    /// <summary>
    /// Control+Tab is first in both lists, so Describe shows it on every platform.
    /// </summary>
    private static IReadOnlyList<KeyGesture> NextTabGesturesFor(KeyModifiers command) =>
        command == KeyModifiers.Meta
            ? [new KeyGesture(Key.Tab, KeyModifiers.Control), new KeyGesture(Key.OemCloseBrackets, command | KeyModifiers.Shift)]
            : [new KeyGesture(Key.Tab, KeyModifiers.Control), new KeyGesture(Key.PageDown, KeyModifiers.Control)];

    private static IReadOnlyList<KeyGesture> PreviousTabGesturesFor(KeyModifiers command) =>
        command == KeyModifiers.Meta
            ? [new KeyGesture(Key.Tab, KeyModifiers.Control | KeyModifiers.Shift), new KeyGesture(Key.OemOpenBrackets, command | KeyModifiers.Shift)]
            : [new KeyGesture(Key.Tab, KeyModifiers.Control | KeyModifiers.Shift), new KeyGesture(Key.PageUp, KeyModifiers.Control)];

    // Copying a path adds Alt to the C chord, so it never collides with plain copy.
    private static IReadOnlyList<KeyGesture> CopyPathGesturesFor(KeyModifiers command) =>
        command == KeyModifiers.Meta
            ? [new KeyGesture(Key.C, command | KeyModifiers.Alt)]
            : [new KeyGesture(Key.C, KeyModifiers.Alt | KeyModifiers.Shift)];

    /// <summary>
    /// Meta is named directly because this branch is only reached when the command modifier is
    /// Meta.
    /// </summary>
    private static IReadOnlyList<KeyGesture> PropertiesGesturesFor(KeyModifiers command) =>
        command == KeyModifiers.Meta
            ? [new KeyGesture(Key.I, KeyModifiers.Meta)]
            : [new KeyGesture(Key.Enter, KeyModifiers.Alt)];

    /// <summary>
    /// A null offer leaves the derived gestures untouched; a null entry inside the offer is skipped
    /// on its own.
    /// </summary>
    private static void Adopt(
        Dictionary<ShortcutCommand, IReadOnlyList<KeyGesture>> gestures,
        ShortcutCommand command,
        IEnumerable<KeyGesture>? offered)
    {
        if (offered is null)
        {
            return;
        }

        var adopted = gestures[command].ToList();
        foreach (KeyGesture gesture in offered)
        {
            // Duplicates are dropped, so adopting the chord the table already derived, such as
            // Control+C for Copy, adds nothing.
            if (gesture is not null && !adopted.Contains(gesture)
                && !IsTakenByAnother(gestures, command, gesture))
            {
                adopted.Add(gesture);
            }
        }

        // The replaced list is a new one, so the list taken from the base instance is never
        // mutated.
        gestures[command] = adopted;
    }

    /// <summary>
    /// Whether another command already holds <paramref name="gesture"/> - a chord has to
    /// mean one command, so a chord the platform offers is not adopted when another
    /// command already answers to it.
    /// </summary>
    private static bool IsTakenByAnother(
        IReadOnlyDictionary<ShortcutCommand, IReadOnlyList<KeyGesture>> gestures,
        ShortcutCommand command,
        KeyGesture gesture) =>
        gestures.Any(entry =>
            entry.Key != command && entry.Value.Contains(gesture));
}
