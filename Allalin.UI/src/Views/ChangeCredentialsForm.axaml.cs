/*
 * Avalonia user control whose layout is defined entirely in its markup.
 */
using Avalonia.Controls;

namespace Allalin.UI.Views;

/// <summary>UI for <see cref="Allalin.UI.ViewModels.ChangeCredentialsViewModel"/>.</summary>
public partial class ChangeCredentialsForm : UserControl
{
    /// <summary>
    /// Loads the control tree declared in the matching AXAML file.
    /// </summary>
    public ChangeCredentialsForm() => InitializeComponent();
}
