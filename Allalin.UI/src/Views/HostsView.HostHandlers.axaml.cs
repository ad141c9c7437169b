/*
 * Code-behind for a hosts list. It forwards button, tap and menu events to commands on the
 * HostsViewModel held in _vm, and builds each host entry in code with bindings to the entry's
 * data. The view model is picked up again on every DataContext change, followed by a Refresh call.
 * A value converter supplies the provider icon for each entry.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Allalin.Core.Models;
using Allalin.Providers;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

public partial class HostsView : UserControl
{
    /// <summary>
    /// Null until the DataContext is a HostsViewModel. Every handler uses ?. on it, so events that
    /// arrive before then, or while another DataContext is set, do nothing.
    /// </summary>
    private HostsViewModel? _vm;

    public HostsView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // The cast replaces the previous view model. It becomes null when the new DataContext
            // is not a HostsViewModel.
            _vm = DataContext as HostsViewModel;
            Refresh();
        };
    }

    /// <summary>
    /// These handlers pass null as the command parameter, while the assign and connect handlers
    /// pass the selected host.
    /// </summary>
    private void OnRefreshClicked(object? sender, RoutedEventArgs e) => _vm?.RefreshCommand.Execute(null);
    private void OnNewClicked(object? sender, RoutedEventArgs e) => _vm?.NewHostCommand.Execute(null);
    private void OnDoubleTapped(object? sender, TappedEventArgs e) => _vm?.EditCommand.Execute(null);

    private void OnTest(object? sender, RoutedEventArgs e) => _vm?.TestCommand.Execute(null);
    private void OnDelete(object? sender, RoutedEventArgs e) => _vm?.DeleteCommand.Execute(null);
    private void OnSelectExisting(object? sender, RoutedEventArgs e) => AssignCommand("select");
    private void OnSetNewKey(object? sender, RoutedEventArgs e) => AssignCommand("newkey");
    private void OnSetPassword(object? sender, RoutedEventArgs e) => AssignCommand("password");

    /// <summary>
    /// The pattern captures Selected once, so ExecuteAsync gets that same host even if the
    /// selection changes while the call is awaited.
    /// </summary>
    private async void OnConnect(object? sender, RoutedEventArgs e)
    {
        if (_vm?.Selected is { } host) await _vm.ConnectSshCommand.ExecuteAsync(host);
    }

    /// <summary>
    /// Maps an action string to an assign command and executes it with the selected host. "newkey"
    /// and "password" pick their own commands, and any other string, "select" included, falls to
    /// AssignExistingCommand.
    /// </summary>
    private void AssignCommand(string action)
    {
        if (_vm?.Selected == null) return;
        var cmd = action switch
        {
            "newkey" => (System.Windows.Input.ICommand?)_vm.AssignNewKeyCommand,
            "password" => _vm.AssignPasswordCommand,
            _ => _vm.AssignExistingCommand
        };
        cmd?.Execute(_vm.Selected);
    }

    /// <summary>Builds a host entry: provider icon and name, with a context menu of host actions.</summary>
    private static StackPanel BuildHostItem()
    {
        // All bindings here are plain paths, so they resolve against the DataContext the panel
        // inherits. The header and command properties named below must exist on that object.
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };

        var menu = new ContextMenu();
        menu.Items.Add(CreateMenuItem("EditHeader", "EditCommand"));

        var sshItem = CreateMenuItem("ConnectSshHeader", "ConnectSshCommand");
        // Only the SSH item is hidden, whenever CanConnectSsh is false.
        sshItem.Bind(Visual.IsVisibleProperty, new Binding("CanConnectSsh"));
        menu.Items.Add(sshItem);

        menu.Items.Add(CreateMenuItem("TestHeader", "TestCommand"));
        menu.Items.Add(CreateMenuItem("AssignExistingHeader", "AssignExistingCommand"));
        menu.Items.Add(CreateMenuItem("AssignNewKeyHeader", "AssignNewKeyCommand"));
        menu.Items.Add(CreateMenuItem("AssignPasswordHeader", "AssignPasswordCommand"));
        menu.Items.Add(CreateMenuItem("DuplicateHeader", "DuplicateCommand"));
        menu.Items.Add(CreateMenuItem("DeleteHeader", "DeleteCommand"));
        panel.ContextMenu = menu;

        var icon = new PathIcon
        {
            Width = 12,
            Height = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        icon.Bind(PathIcon.DataProperty, new Binding("ProviderType") { Converter = ProviderTypeIconConverter.Instance });
        icon.Bind(ToolTip.TipProperty, new Binding("ProviderDisplayName"));
        panel.Children.Add(icon);

        // Names longer than 150 units are cut with an ellipsis; the tooltip bound below still
        // shows the full name.
        var name = new TextBlock
        {
            MaxWidth = 150,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.Bind(ToolTip.TipProperty, new Binding("Name"));
        panel.Children.Add(name);

        return panel;
    }

    /// <summary>
    /// Both the label and the command come from bindings, so neither is fixed in code.
    /// </summary>
    private static MenuItem CreateMenuItem(string headerPath, string commandPath)
    {
        var item = new MenuItem();
        item.Bind(MenuItem.HeaderProperty, new Binding(headerPath));
        item.Bind(MenuItem.CommandProperty, new Binding(commandPath));
        return item;
    }
}

/// <summary>Maps a provider type to a display icon.</summary>
public partial class ProviderTypeIconConverter : Avalonia.Data.Converters.IValueConverter
{
    /// <summary>
    /// The converter holds no state, so this one shared instance serves every binding.
    /// </summary>
    public static readonly ProviderTypeIconConverter Instance = new();

    /// <summary>
    /// A ProviderType goes to ViewUtility.GetIcon by its enum name. Any other value, null included,
    /// goes to Geo with a fixed string.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        value is ProviderType pt ? ViewUtility.GetIcon(pt.ToString()) : Geo("M21 8.25c0-2.485");

    /// <summary>
    /// Conversion works one way only.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException();
}
