/*
 * Builds the Avalonia connection-editing control and fills its named text blocks with labels and
 * notices read from static members of EditConnectionViewModel.
 */
using Avalonia.Controls;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

public partial class EditConnectionForm : UserControl
{
    public EditConnectionForm()
    {
        InitializeComponent();
        // These assignments must follow InitializeComponent, which creates the named controls they
        // write to.
        SecretsText.Text = EditConnectionViewModel.SecretsNotice;
        NameLabelText.Text = EditConnectionViewModel.NameLabel;
        NameHintText.Text = EditConnectionViewModel.NameHint;
        LoadingText.Text = EditConnectionViewModel.LoadingNotice;
        SavingText.Text = EditConnectionViewModel.SavingNotice;
    }
}
