/*
 * Loads the drawer's XAML, then calls BuildLayout; queue rows are built from a data template kept
 * in the control's resources.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Rendering;
using Avalonia.Threading;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views
{
    public partial class TransferQueueDrawer : UserControl
    {
        public TransferQueueDrawer()
        {
            // Runs first, so the QueueRow template exists before anything reads it.
            InitializeComponent();
            BuildLayout();
        }

        /// <summary>One queue row, from the row template the XAML keeps.</summary>
        private Control CreateQueueRow() => ((IDataTemplate)Resources["QueueRow"]!).Build(null)!;
    }
}
