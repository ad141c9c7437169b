/*
 * Builds the settings window's visuals in code: icon geometries parsed from path data, plus
 * templates for navigation tabs, icon buttons and sharing-scope rows. The tab template reads the
 * group label and icon from attached SettingsNavigation properties on the enclosing TabItem. The
 * icon-button template reads its icon from the Button's Tag and its text from the data it
 * presents. Both templates reach those properties through AncestorBinding, and it returns a new
 * binding on each call. The tab template also registers its named parts in the template name scope
 * so the parts can be looked up by name.
 */
namespace Allalin.UI.Views
{
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Presenters;
    using Avalonia.Controls.Primitives;
    using Avalonia.Controls.Templates;
    using Avalonia.Data;
    using Avalonia.Data.Converters;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
    using Avalonia.Media;
    using Avalonia.Media.Immutable;
    using Allalin.UI.ViewModels;

    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Holds only static factories and keeps no state, so every call returns new objects that
        /// share nothing with earlier results.
        /// </summary>
        private static class SettingsLayout
        {
            /// <summary>
            /// Each icon method parses its path data again on every call instead of caching it, so
            /// each caller owns its own geometry, and any error in the path data only shows up when
            /// that method is called.
            /// </summary>
            public static StreamGeometry SlidersIcon() =>
                StreamGeometry.Parse("M4,6 H13 M17,6 H20 M4,12 H7 M11,12 H20 M4,18 H11 M15,18 H20 M15,4 V8 M9,10 V14 M13,16 V20");

            public static StreamGeometry SyncIcon() =>
                StreamGeometry.Parse("M20,11 A8,8 0 0 0 5.3,7 M4,4 V8 H8 M4,13 A8,8 0 0 0 18.7,17 M20,20 V16 H16");

            public static StreamGeometry TerminalIcon() =>
                StreamGeometry.Parse("M4,5 H20 A1,1 0 0 1 21,6 V18 A1,1 0 0 1 20,19 H4 A1,1 0 0 1 3,18 V6 A1,1 0 0 1 4,5 Z M7,10 L10,12.5 L7,15 M12.5,15 H17");

            public static StreamGeometry ShieldCheckIcon() =>
                StreamGeometry.Parse("M12,3 L19,6 V11.5 C19,15.8 16,19.2 12,21 C8,19.2 5,15.8 5,11.5 V6 Z M9,12 L11.2,14.2 L15.2,10");

            public static StreamGeometry TransferIcon() =>
                StreamGeometry.Parse("M4,8 H18 M14,4 L18,8 L14,12 M20,16 H6 M10,12 L6,16 L10,20");

            public static StreamGeometry InfoIcon() =>
                StreamGeometry.Parse("M3,12 A9,9 0 1 1 21,12 A9,9 0 1 1 3,12 Z M12,11 V16.5 M12,7.6 V7.7");

            public static StreamGeometry HelpIcon() =>
                StreamGeometry.Parse("M3,12 A9,9 0 1 1 21,12 A9,9 0 1 1 3,12 Z M9.5,9.5 A2.5,2.5 0 1 1 13.2,11.7 C12.4,12.1 12,12.6 12,13.4 V14 M12,17.1 V17.2");

            public static StreamGeometry PaletteIcon() =>
                StreamGeometry.Parse("M12,3 A9,9 0 1 0 12,21 C13.4,21 14,20.2 14,19.2 C14,18.1 13.2,17.6 13.2,16.6 C13.2,15.5 14.1,14.8 15.2,14.8 H17 C19.3,14.8 21,13.2 21,11 C21,6.5 17,3 12,3 Z M7.5,11.5 V11.6 M9.5,7.5 V7.6 M14.5,7.5 V7.6");

            public static StreamGeometry GlobeIcon() =>
                StreamGeometry.Parse("M3,12 A9,9 0 1 1 21,12 A9,9 0 1 1 3,12 Z M3.5,9 H20.5 M3.5,15 H20.5 M12,3 C9.5,6 9.5,18 12,21 M12,3 C14.5,6 14.5,18 12,21");

            public static StreamGeometry HistoryIcon() =>
                StreamGeometry.Parse("M4,12 A8,8 0 1 0 6.3,6.3 M4,4 V8.5 H8.5 M12,8 V12 L14.5,14");

            public static StreamGeometry ClockIcon() =>
                StreamGeometry.Parse("M3,12 A9,9 0 1 1 21,12 A9,9 0 1 1 3,12 Z M12,7 V12 L15,14");

            public static StreamGeometry GaugeIcon() =>
                StreamGeometry.Parse("M5,18 A9,9 0 1 1 19,18 M12,13 L16,9");

            public static StreamGeometry ArrowUpIcon() =>
                StreamGeometry.Parse("M12,19 V5 M6,11 L12,5 L18,11");

            public static StreamGeometry ArrowDownIcon() =>
                StreamGeometry.Parse("M12,5 V19 M6,13 L12,19 L18,13");

            public static StreamGeometry DownloadIcon() =>
                StreamGeometry.Parse("M12,4 V15 M7,10 L12,15 L17,10 M5,20 H19");

            public static StreamGeometry UploadIcon() =>
                StreamGeometry.Parse("M12,15 V4 M7,9 L12,4 L17,9 M5,20 H19");

            public static StreamGeometry BoltIcon() =>
                StreamGeometry.Parse("M13,3 L5,13.5 H11.5 L10.5,21 L19,10.5 H12.5 Z");

            public static StreamGeometry FilterIcon() =>
                StreamGeometry.Parse("M4,5 H20 L14,12.5 V19 L10,17 V12.5 Z");

            public static StreamGeometry ServerIcon() =>
                StreamGeometry.Parse("M4,4 H20 V10 H4 Z M4,14 H20 V20 H4 Z M7.5,7 V7.1 M7.5,17 V17.1");

            public static StreamGeometry BranchIcon() =>
                StreamGeometry.Parse("M6,4 V20 M6,8 C6,13 18,11 18,16 V20 M18,4 V8");

            public static StreamGeometry KeyIcon() =>
                StreamGeometry.Parse("M4,15 A4,4 0 1 1 12,15 A4,4 0 1 1 4,15 Z M10.8,12.2 L19,4 M15.5,7.5 L18,10 M17.5,5.5 L20,8");

            public static StreamGeometry DevicesIcon() =>
                StreamGeometry.Parse("M3,5 H15 V15 H3 Z M7,19 H11 M9,15 V19 M17,9 H21 V19 H17 Z");

            public static StreamGeometry LockIcon() =>
                StreamGeometry.Parse("M6,11 H18 V20 H6 Z M8.5,11 V8 A3.5,3.5 0 0 1 15.5,8 V11");

            public static StreamGeometry PackageIcon() =>
                StreamGeometry.Parse("M12,3 L20,7.5 V16.5 L12,21 L4,16.5 V7.5 Z M4,7.5 L12,12 L20,7.5 M12,12 V21");

            public static StreamGeometry ActivityIcon() =>
                StreamGeometry.Parse("M3,12 H7 L10,5 L14,19 L17,12 H21");

            public static StreamGeometry CheckCircleIcon() =>
                StreamGeometry.Parse("M3,12 A9,9 0 1 1 21,12 A9,9 0 1 1 3,12 Z M8.5,12 L11,14.5 L15.5,10");

            public static StreamGeometry CheckIcon() =>
                StreamGeometry.Parse("M5,12.5 L10,17 L19,7.5");

            public static StreamGeometry PowerIcon() =>
                StreamGeometry.Parse("M12,3 V11 M7,5.8 A8,8 0 1 0 17,5.8");

            public static StreamGeometry WarningIcon() =>
                StreamGeometry.Parse("M12,4 L21,19.5 H3 Z M12,10 V14 M12,16.8 V16.9");

            /// <summary>
            /// Matches only SharingScopeRowViewModel items and ignores the item argument; the new
            /// SharingAccessEditor gets the row through the DataContext that the presenting control
            /// assigns to template content.
            /// </summary>
            public static IDataTemplate SharingScopeRowTemplate() =>
                new FuncDataTemplate<SharingScopeRowViewModel>((_, _) => new SharingAccessEditor());

            /// <summary>
            /// Receives the name scope of the templated TabItem and passes it on, so the PART_
            /// names in NavigationTabContent resolve against that TabItem.
            /// </summary>
            public static IControlTemplate NavigationTabTemplate() =>
                new FuncControlTemplate<TabItem>((_, scope) => NavigationTabContent(scope));

            /// <summary>
            /// Matches any data object, so every content value shown with this template gets the
            /// icon-and-text layout.
            /// </summary>
            public static IDataTemplate IconButtonContentTemplate() =>
                new FuncDataTemplate<object>((_, _) => IconButtonContent());

            /// <summary>
            /// Stacks the group label above the bordered row that holds the icon and header.
            /// </summary>
            private static Control NavigationTabContent(INameScope scope)
            {
                var root = new StackPanel();

                // Each part sets its Name and also calls scope.Register with the same string; the
                // two must stay in step for lookups by part name to find the control.
                var groupLabel = new TextBlock { Name = "PART_GroupLabel" };
                root.Children.Add(groupLabel);
                scope.Register("PART_GroupLabel", groupLabel);
                groupLabel.Classes.Add("label");
                // Values set at Template priority lose to local values and to pseudo-class style
                // triggers, so those can restyle the parts without editing this method.
                groupLabel.SetValue(InputElement.IsHitTestVisibleProperty, false, BindingPriority.Template);
                // The foreground comes from a resource observable, so it follows resource changes
                // such as a theme switch instead of being read once.
                groupLabel.Bind(TextBlock.ForegroundProperty,
                    groupLabel.GetResourceObservable("SystemControlForegroundBaseMediumBrush"));
                groupLabel.Bind(TextBlock.TextProperty,
                    AncestorBinding(typeof(TabItem), SettingsNavigation.GroupProperty));
                // A second binding object is needed because the converter would otherwise also
                // turn the label text into a boolean; with a null or empty group the label is
                // hidden and takes no space.
                var groupVisible = AncestorBinding(typeof(TabItem), SettingsNavigation.GroupProperty);
                groupVisible.Converter = StringConverters.IsNotNullOrEmpty;
                groupLabel.Bind(Visual.IsVisibleProperty, groupVisible);

                var layoutRoot = new Border { Name = "PART_LayoutRoot" };
                root.Children.Add(layoutRoot);
                scope.Register("PART_LayoutRoot", layoutRoot);
                // Worked height: the 18-pixel icon plus 7+7 padding plus 2+2 border gives 36
                // pixels, and the 1+1 vertical margin makes each tab row 38 pixels tall.
                layoutRoot.SetValue(Layoutable.MarginProperty, new Thickness(10, 1, 10, 1), BindingPriority.Template);
                layoutRoot.SetValue(Decorator.PaddingProperty, new Thickness(10, 7, 10, 7), BindingPriority.Template);
                layoutRoot.SetValue(Border.CornerRadiusProperty, new CornerRadius(8), BindingPriority.Template);
                layoutRoot.SetValue(Border.BorderThicknessProperty, new Thickness(2), BindingPriority.Template);
                // The alpha byte of this colour is zero, so the 2-pixel border is invisible but
                // still reserves its space; a style that later gives it a visible brush does not
                // shift the row.
                layoutRoot.SetValue(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0x00FFFFFFu), BindingPriority.Template);
                // The background follows the TabItem's own Background, so setting that property on
                // the tab recolours this border.
                layoutRoot.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));

                var row = new StackPanel();
                layoutRoot.Child = row;
                row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                row.SetValue(StackPanel.SpacingProperty, 12d, BindingPriority.Template);

                var icon = new LineIcon { Name = "PART_Icon" };
                row.Children.Add(icon);
                scope.Register("PART_Icon", icon);
                icon.SetValue(Layoutable.WidthProperty, 18d, BindingPriority.Template);
                icon.SetValue(Layoutable.HeightProperty, 18d, BindingPriority.Template);
                icon.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
                // The icon geometry comes from the attached Icon property on the TabItem, for
                // example a geometry returned by one of the icon methods above.
                icon.Bind(LineIcon.DataProperty,
                    AncestorBinding(typeof(TabItem), SettingsNavigation.IconProperty));

                var contentPresenter = new ContentPresenter { Name = "PART_ContentPresenter" };
                row.Children.Add(contentPresenter);
                scope.Register("PART_ContentPresenter", contentPresenter);
                contentPresenter.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
                // The presenter shows the tab's Header and HeaderTemplate, not its Content, so the
                // header text sits beside the icon in the navigation list.
                contentPresenter.Bind(ContentPresenter.ContentProperty,
                    new TemplateBinding(HeaderedContentControl.HeaderProperty));
                contentPresenter.Bind(ContentPresenter.ContentTemplateProperty,
                    new TemplateBinding(HeaderedContentControl.HeaderTemplateProperty));

                return root;
            }

            /// <summary>
            /// Builds a fresh control tree for each use; unlike the tab template it registers no
            /// names, because it receives no name scope.
            /// </summary>
            private static Control IconButtonContent()
            {
                var root = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                };

                var icon = new LineIcon
                {
                    Width = 16,
                    Height = 16,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                root.Children.Add(icon);
                // The icon comes from the nearest Button's Tag. A Button with Tag set to
                // SyncIcon() and Content "Sync" shows that geometry beside the word Sync.
                icon.Bind(LineIcon.DataProperty, AncestorBinding(typeof(Button), Control.TagProperty));

                var text = new TextBlock();
                root.Children.Add(text);
                // A path built with no steps binds to the DataContext itself, which here is the
                // content the button presents.
                text.Bind(TextBlock.TextProperty, new CompiledBinding(new CompiledBindingPathBuilder().Build()));
                text.VerticalAlignment = VerticalAlignment.Center;

                return root;
            }

            /// <summary>
            /// Level 0 selects the nearest ancestor of the given type. A new binding is built on
            /// each call because callers such as the group-visibility binding attach their own
            /// converter, and a shared instance would carry it to every other use.
            /// </summary>
            private static CompiledBinding AncestorBinding(Type ancestorType, AvaloniaProperty property)
            {
                return new CompiledBinding(new CompiledBindingPathBuilder()
                    .Ancestor(ancestorType, 0)
                    .Property(property, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                    .Build());
            }
        }
    }
}
