using CommunityToolkit.Mvvm.ComponentModel;

namespace Allalin.UI.ViewModels;

/// <summary>
/// A row the sidebar can show.
/// </summary>
public abstract partial class SidebarNodeViewModel : ViewModelBase
{
    [ObservableProperty]
    public partial bool IsExpanded { get; set; }

    /// <summary>
    /// Subclasses supply the name that assistive technology reads for the row.
    /// </summary>
    public abstract string AccessibleName { get; }
}
