/*
 * Defines static drawing geometries and template factories, created once and reusable by the
 * window's activity list, plus a button handler that closes the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Allalin.UI.Views;

/// <summary>
/// Standalone live activity viewer.
/// </summary>
public partial class ActivityWindow : Window
{
    /// <summary>
    /// Parsed once when the type initializes and shared by every window instance.
    /// </summary>
    private static readonly Geometry ShieldCheckIcon = StreamGeometry.Parse(
        "F1 M8,1 L14,3.5 V8 C14,11.5 11.5,14 8,15 C4.5,14 2,11.5 2,8 V3.5 Z M6.9,10.9 L4.6,8.6 L5.6,7.6 L6.9,8.9 L10.4,5.4 L11.4,6.4 Z");

    private static readonly Geometry RefreshIcon = StreamGeometry.Parse(
        "M13.2,5.0 A6,6 0 1 1 5.95,2.36 L6.46,3.77 A4.5,4.5 0 1 0 11.9,5.75 Z M14.71,4.12 L10.22,3.24 L10.38,6.62 Z");

    private static readonly Geometry InfoIcon = StreamGeometry.Parse(
        "F1 M1.5,8 A6.5,6.5 0 1 1 14.5,8 A6.5,6.5 0 1 1 1.5,8 Z M7.25,7 V12 H8.75 V7 Z M7.25,4.25 V5.75 H8.75 V4.25 Z");

    /// <summary>
    /// A virtualizing panel creates containers only for items in view, which keeps long activity
    /// lists cheap to render.
    /// </summary>
    private static readonly FuncTemplate<Panel?> ActivityItemsPanel = new(() => new VirtualizingStackPanel());

    private static FuncDataTemplate<object> CreateTextCellTemplate(string path) =>
        new((_, _) =>
        {
            var text = new TextBlock();
            // The binding resolves the path against the cell's data context, so each row shows its
            // own value.
            text.Bind(TextBlock.TextProperty, new Binding(path));
            return text;
        });

    private void Close_OnClick(object? sender, RoutedEventArgs e) => Close();
}
