using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Allalin.UI.Views;

/// <summary>
/// SSH command snippets manager.
/// </summary>
public partial class SnippetsView : UserControl
{
    /// <summary>Initializes a new instance of the <see cref="SnippetsView"/> class.</summary>
    public SnippetsView() => InitializeComponent();
}
