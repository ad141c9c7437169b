/*
 * Builds the item templates for the tunnel list, host picker and log list in code, then follows
 * whichever PortForwardingViewModel is the data context, so a non-null Editor change posts a focus
 * request to the tunnel name box.
 */
using System;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Threading;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

/// <summary>
/// Port-forwarding view: moves focus to the tunnel name field whenever
/// the view model opens its editor.
/// </summary>
public partial class PortForwardingView : UserControl
{
	private PortForwardingViewModel? _followed;

	public PortForwardingView()
	{
		InitializeComponent();
		TunnelList.ItemTemplate = CreateTunnelCardTemplate();
		HostBox.ItemTemplate = new FuncDataTemplate<TunnelHostChoice>((_, _) => (Control)RowTemplates.BuildHostChoice(null));
		LogList.ItemTemplate = new FuncDataTemplate<TunnelLogRow>((_, _) => (Control)RowTemplates.BuildLogRow(null));
		DataContextChanged += OnDataContextChanged;
	}

	private void OnDataContextChanged(object? sender, EventArgs args)
	{
		// Detach from the previous view model first, so a replaced data context stops triggering
		// focus moves.
		if (_followed is not null)
			_followed.PropertyChanged -= OnViewModelPropertyChanged;

		_followed = DataContext as PortForwardingViewModel;
		if (_followed is not null)
			_followed.PropertyChanged += OnViewModelPropertyChanged;
	}

	private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs args)
	{
		if (args.PropertyName != nameof(PortForwardingViewModel.Editor) || _followed?.Editor is null)
			return;
		// Posting at Loaded priority defers the focus until pending layout work has run after the
		// Editor change.
		Dispatcher.UIThread.Post(() => TunnelNameBox.Focus(), DispatcherPriority.Loaded);
	}
}
