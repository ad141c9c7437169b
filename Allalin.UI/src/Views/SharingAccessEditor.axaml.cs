using Avalonia.Controls;

namespace Allalin.UI.Views;

/// <summary>
/// The access one sharing scope gives: its role, and the permissions a custom role is made of.
/// Takes the <see cref="ViewModels.SharingScopeRowViewModel"/> it is given as its data context.
/// </summary>
public partial class SharingAccessEditor : UserControl
{
    public SharingAccessEditor()
    {
        InitializeComponent();
    }
}
