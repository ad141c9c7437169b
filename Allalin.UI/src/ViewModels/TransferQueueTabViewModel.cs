using CommunityToolkit.Mvvm.ComponentModel;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// One tab of the transfer-queue panel — Queued, Active, Completed or Failed — together with
/// the number of jobs in it. The header text is the tab's <see cref="Name"/> followed by a
/// parenthesised <see cref="Count"/>.
/// </summary>
public sealed partial class TransferQueueTabViewModel : ViewModelBase
{
    public TransferQueueTabViewModel(TransferQueueTab tab)
    {
        // Tab is set only here, so Name never changes for this instance and only Count can change
        // Label.
        Tab = tab;
    }

    /// <summary>Which tab of the transfer queue this is.</summary>
    public TransferQueueTab Tab { get; }

    /// <summary>
    /// Localised name of <see cref="Tab"/>.
    /// </summary>
    public string Name
    {
        get { return NameFor(Tab); }
    }

    internal static string NameFor(TransferQueueTab tab)
    {
        // Each case passes a fixed key to Localized.Of, so renaming an enum member leaves the
        // shown text unchanged.
        switch (tab)
        {
            case TransferQueueTab.Queued:
                return Localized.Of("Queued");
            case TransferQueueTab.Active:
                return Localized.Of("Active");
            case TransferQueueTab.Completed:
                return Localized.Of("Completed");
            case TransferQueueTab.Failed:
                return Localized.Of("Failed");
            default:
                // Values outside the four named tabs fall back to the enum member's own name (or
                // its number when it has none), untranslated, so a newly added tab still shows a
                // header.
                return tab.ToString();
        }
    }

    /// <summary>
    /// Jobs this tab currently holds. Notifies <see cref="Label"/> as well because the header
    /// text is composed from both.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Label))]
    public partial int Count { get; internal set; }

    /// <summary>
    /// Localised header text — e.g. "Queued (3)". Recomputed whenever <see cref="Count"/>
    /// changes thanks to <see cref="NotifyPropertyChangedForAttribute"/> above.
    /// </summary>
    public string Label => Localized.Format("{0} ({1})", Name, Count);
}
