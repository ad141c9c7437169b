using Avalonia.Controls;

namespace Allalin.UI.Views;

/// <summary>
/// Form-only panel listing the recipients a connection is shared with.
/// No own title/footer chrome.
/// </summary>
public partial class ManageSharingForm : UserControl
{
    public ManageSharingForm()
    {
        // Loads the XAML; named controls stay unassigned until this runs.
        InitializeComponent();
    }
}
