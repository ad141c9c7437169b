using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

public partial class ApplicationLogsView : UserControl
{
    // The exact design width of a log row — the measure the fit must reach.
    public static readonly StyledProperty<double> RowWidthProperty =
        AvaloniaProperty.Register<ApplicationLogsView, double>(nameof(RowWidth), 880);
}
