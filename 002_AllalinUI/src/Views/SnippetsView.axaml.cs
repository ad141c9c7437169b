using Avalonia.Controls;
using Avalonia.Input;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

public partial class SnippetsView : UserControl
{
    public SnippetsView()
    {
        // Loads the AXAML layout; named controls stay null until this runs.
        InitializeComponent();
    }
}
