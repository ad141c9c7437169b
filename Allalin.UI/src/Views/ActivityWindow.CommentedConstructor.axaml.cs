/*
 * Builds the activity window by loading its markup-defined controls through InitializeComponent
 * when constructed.
 */
using Allalin.UI.ViewModels;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace Allalin.UI.Views;

public partial class ActivityWindow : Window
{
    public ActivityWindow()
    {
        InitializeComponent();
    }
}
