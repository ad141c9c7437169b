/*
 * Avalonia user control whose content comes entirely from its paired XAML markup.
 */
using Avalonia.Controls;

namespace Allalin.UI.Views;

public partial class ShareConnectionForm : UserControl
{
    public ShareConnectionForm()
    {
        // Loads the XAML-defined layout; without this call the control shows nothing.
        InitializeComponent();
    }
}
