using Avalonia.Controls;
using Avalonia.Media;
using Avalonia;

namespace Allalin.UI.Views;

/// <summary>
/// Attached properties consumed by the settings TabItem template
/// (icon + heading next to the body).
/// </summary>
public static class SettingsNavigation
{
    /// <summary>
    /// Registered with TabItem as owner, so the value can only be set on TabItem elements; getters
    /// return null when unset.
    /// </summary>
    public static readonly AttachedProperty<Geometry> IconProperty =
        AvaloniaProperty.RegisterAttached<TabItem, Geometry>(
            "Icon", typeof(SettingsNavigation));

    public static Geometry GetIcon(TabItem tab) => tab.GetValue(IconProperty);
    public static void SetIcon(TabItem tab, Geometry value) => tab.SetValue(IconProperty, value);

    /// <summary>
    /// Display group label shown in the settings sidebar.
    /// </summary>
    public static readonly AttachedProperty<string> GroupProperty =
        AvaloniaProperty.RegisterAttached<TabItem, string>(
            "Group", typeof(SettingsNavigation));

    /// <summary>
    /// Tabs share a sidebar group by holding equal strings; an unset group reads as null.
    /// </summary>
    public static string GetGroup(TabItem tab) => tab.GetValue(GroupProperty);
    public static void SetGroup(TabItem tab, string value) => tab.SetValue(GroupProperty, value);
}
