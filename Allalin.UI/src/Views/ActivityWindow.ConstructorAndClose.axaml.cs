using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

/// <summary>
/// The operation log: what Allalin has done, over time.
/// </summary>
public partial class ActivityWindow : Window
{
    /// <summary>
    /// Constructs the window; InitializeComponent loads the markup and binds nothing until a
    /// DataContext is set.
    /// </summary>
    public ActivityWindow() => InitializeComponent();

    /// <summary>
    /// Handles the footer button, which also answers Escape because it is marked IsCancel.
    /// </summary>
    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
