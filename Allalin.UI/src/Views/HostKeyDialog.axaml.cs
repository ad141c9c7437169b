using Avalonia.Controls;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

/// <summary>
/// Asks whether to trust an SSH server's new host key, or to replace the one trusted for it. The answer is
/// <see cref="HostKeyViewModel"/>'s; the window closes once it is given. Closing it any other way refuses.
/// </summary>
public partial class HostKeyDialog : Window
{
    public HostKeyDialog()
    {
        InitializeComponent();
        // Refusing is the safe answer, so the focus starts there.
        DialogKeyboard.FocusWhenOpened(this, () => RefuseButton);
    }

    public static HostKeyDialog For(HostKeyViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        var dialog = new HostKeyDialog { DataContext = viewModel };
        EventHandler onDecided = (_, _) => dialog.Close();
        viewModel.Decided += onDecided;
        dialog.Closed += (_, _) => viewModel.Decided -= onDecided;
        return dialog;
    }
}
