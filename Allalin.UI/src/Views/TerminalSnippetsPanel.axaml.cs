using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Allalin.UI.Views;

/// <summary>
/// The transient in-terminal snippet panel. A right-pinned side panel
/// placed in the terminal workspace. It shares the snippet actions through
/// <see cref="Allalin.UI.ViewModels.TerminalSnippetsViewModel"/>; the quiet
/// "Manage snippets" link opens the full snippet management.
/// </summary>
public partial class TerminalSnippetsPanel : UserControl
{
    public TerminalSnippetsPanel()
    {
        // Loads the markup. Row buttons bind through this control's DataContext, so they stay
        // hidden or disabled until one is set.
        InitializeComponent();
    }
}
