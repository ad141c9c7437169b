/*
 * Gates the hosts page behind a master-password dialog and builds the rows for workspace folders
 * in code. When the view joins the visual tree, it opens the dialog over its window. The vault the
 * dialog returns goes to the HostsViewModel, and a cancel hides the view. The workspace template
 * makes a grid with an icon, a name, a host-count pill and a rename/delete menu, all bound by
 * property name to each item.
 */
namespace Allalin.UI.Views;

using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Allalin.Core.Interfaces;
using Allalin.Core.Models;
using Allalin.Security.Interfaces;
using Allalin.UI.ViewModels;

public partial class HostsView : UserControl
{
    /// <summary>
    /// The factory ignores both of its arguments, so every call builds a fresh control tree whose
    /// bindings resolve against whatever item becomes its DataContext.
    /// </summary>
    internal static readonly FuncDataTemplate<object> WorkspaceItemTemplate =
        new FuncDataTemplate<object>((_, _) => BuildWorkspaceItem());

    public HostsView()
    {
        this.InitializeComponent();
        // The handler runs on every attach, so detaching and reattaching the view shows the prompt
        // again.
        this.AttachedToVisualTree += this.OnAttachedAsync;
    }

    /// <summary>
    /// Shows the master-password modal on attach. On success passes the vault
    /// to the ViewModel; on cancel hides the page.
    /// </summary>
    private async void OnAttachedAsync(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // If no HostsViewModel is set yet at attach time, no prompt appears and the view stays
        // visible.
        if (this.DataContext is not HostsViewModel vm)
        {
            return;
        }

        if (this.FindControl<Control>("FormGrid") is { } target)
        {
            // Background priority lets already queued, higher-priority dispatcher work run before
            // focus moves.
            Dispatcher.UIThread.Post(
                () => target.Focus(NavigationMethod.Tab),
                DispatcherPriority.Background);
        }

        var promptVm = new PasswordPromptViewModel();
        var prompt = new PasswordPromptView(promptVm);

        // Passes the enclosing Window as owner, or null when the top level isn't a Window.
        var result = await prompt.ShowDialog<ICredentialVault?>(
            TopLevel.GetTopLevel(this) as Window);

        // A null result is treated as a cancel.
        if (result is null)
        {
            this.IsVisible = false;
            return;
        }

        vm.Vault = result;
    }

    /// <summary>
    /// Builds a workspace folder entry: icon, trimmed name with tooltip,
    /// host count pill and a context menu with two actions.
    /// </summary>
    private static Control BuildWorkspaceItem()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 6,
        };

        var contextMenu = new ContextMenu();
        grid.ContextMenu = contextMenu;

        var renameItem = new MenuItem();
        contextMenu.Items.Add(renameItem);
        renameItem.Bind(MenuItem.HeaderProperty, new Binding("RenameHeader"));
        renameItem.Bind(MenuItem.CommandProperty, new Binding("RenameCommand"));

        var deleteItem = new MenuItem();
        contextMenu.Items.Add(deleteItem);
        deleteItem.Bind(MenuItem.HeaderProperty, new Binding("DeleteHeader"));
        deleteItem.Bind(MenuItem.CommandProperty, new Binding("DeleteCommand"));

        var icon = new PathIcon();
        grid.Children.Add(icon);
        Grid.SetColumn(icon, 0);
        icon.Width = 14;
        icon.Height = 14;
        icon.VerticalAlignment = VerticalAlignment.Center;
        icon.Data = StorageIconGeometry.WorkspaceFolder;
        // The resource observable keeps the icon brush in step if that resource changes later.
        icon.Bind(PathIcon.ForegroundProperty, icon.GetResourceObservable("SystemControlForegroundAccentBrush"));

        var nameText = new TextBlock();
        grid.Children.Add(nameText);
        Grid.SetColumn(nameText, 1);
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameText.VerticalAlignment = VerticalAlignment.Center;
        // Column 1 is star-sized, so long names are cut with an ellipsis and the tooltip shows the
        // full text.
        nameText.TextTrimming = TextTrimming.CharacterEllipsis;
        nameText.Bind(ToolTip.TipProperty, new Binding("Name"));

        var countPill = new Border();
        grid.Children.Add(countPill);
        Grid.SetColumn(countPill, 2);
        countPill.Classes.Add("countPill");

        var countText = new TextBlock();
        countPill.Child = countText;
        countText.Classes.Add("caption");
        // The count follows the item's Hosts collection through the binding path.
        countText.Bind(TextBlock.TextProperty, new Binding("Hosts.Count"));

        return grid;
    }
}
