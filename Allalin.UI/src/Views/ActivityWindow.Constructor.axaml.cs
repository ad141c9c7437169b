/*
 * Creates the activity window and loads its markup layout when constructed.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Allalin.Core.Models;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

public partial class ActivityWindow : Window
{
    public ActivityWindow()
    {
        // Named controls stay unset until this call loads the markup.
        InitializeComponent();
    }
}
