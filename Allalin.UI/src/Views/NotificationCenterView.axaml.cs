/*
 * Avalonia user control whose constructor only builds its visual tree from markup.
 */
using Avalonia.Controls;
using Avalonia.Input;
using CommunityToolkit.Mvvm.Input;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

public partial class NotificationCenterView : UserControl
{
    public NotificationCenterView()
    {
        // Without this call, the control displays none of its markup content.
        InitializeComponent();
    }
}
