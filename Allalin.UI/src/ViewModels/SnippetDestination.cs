using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// One place a snippet can be run: a chosen target, or <c>every tab on screen</c>.
///
/// This is what the runner sheet lists, so anything that needs to explain a destination to
/// the screen reader -- whether it is an SSH session or a local shell, whether it is on screen
/// or in a background tab -- reads it here rather than re-deriving it in the button template.
/// </summary>
public sealed class SnippetDestination
{
    public SnippetDestination(SnippetTarget target, bool isChosen, bool broadcast)
    {
        Target       = target;
        IsChosen     = isChosen;
        IsBroadcast  = broadcast;
    }

    public SnippetTarget Target { get; }

    public bool IsChosen { get; }

    public bool IsBroadcast { get; }

    public bool IsSingle => !IsBroadcast;

    public TerminalTabViewModel? Tab => Target.Tab;

    /// <summary>
    /// A broadcast row is usable only while its tab is a live SSH session; a single target defers
    /// to its own rule.
    /// </summary>
    public bool IsAvailable
        => IsBroadcast
            ? Tab is { IsLive: true, IsRemote: true }
            : Target.IsAvailable;

    public string Title => Target.Label;

    /// <summary>SSH or a local shell.</summary>
    public bool IsRemote => Tab?.IsRemote ?? Target.OpensANewTerminal;

    public bool IsLocal => !IsRemote;

    public string KindText
        => IsRemote ? "SSH" : Localized.Of("Local");

    /// <summary>Connected, connecting, or not connected - the state a sighted user reads as a colour.</summary>
    public string StateText
    {
        get
        {
            // No tab yet, so there is no shell name or state to report.
            if (Tab is not { } tab)
            {
                return Localized.Of("Opens a new tab and signs in");
            }

            // Connecting is checked only when not live; any other state reads as not connected.
            return tab.IsLive
                ? Localized.Format("{0} · connected", tab.ShellName)
                : tab.State == TerminalTabState.Starting
                    ? Localized.Format("{0} · connecting", tab.ShellName)
                    : Localized.Format("{0} · not connected", tab.ShellName);
        }
    }

    /// <summary>Shown on background tabs so a screen reader announces why one item is different.</summary>
    public string BadgeText
        => Target.IsOnScreen
            ? Localized.Of("Active tab")
            : Localized.Of("Background tab");

    /// <summary>
    /// Only rows backed by an existing tab get the badge; new-terminal targets have nothing to
    /// mark.
    /// </summary>
    public bool ShowsBadge => Tab is not null;

    public bool IsOnScreen => Target.IsOnScreen;

    /// <summary>One sensible phrase for a screen reader: name, what it is, and the state.</summary>
    public string AccessibleName
        => IsChosen
            ? Localized.Format("{0}, {1}, chosen", Title, StateText)
            : Localized.Format("{0}, {1}", Title, StateText);
}
