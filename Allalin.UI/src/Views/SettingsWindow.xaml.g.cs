namespace Allalin.UI.Views {
    using System;
    using Avalonia;
    using Avalonia.Automation;
    using Avalonia.Controls;
    using Avalonia.Controls.Shapes;
    using Avalonia.Controls.Templates;
    using Avalonia.Data;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Media;
    using Allalin.UI.ViewModels;

    public partial class SettingsWindow : Avalonia.Controls.Window {

        private partial class RowTemplates 
        {
            public static System.Object BuildSharingScopeGroup(global::System.IServiceProvider provider) 
            {
                var sharingScopeRows = new StackPanel
                {
                    Spacing = 4d,
                    Margin = new Thickness(0d, 4d, 0d, 4d),
                };

                var calloutPanel = new ContentControl();
                sharingScopeRows.Children.Add(calloutPanel);
                calloutPanel.Bind(ContentControl.ContentProperty, new ReflectionBinding());
                calloutPanel.ContentTemplate = new StaticResourceExtension("SharingScopeControls").ProvideValue(provider) as IDataTemplate;

                var scopesItemsControl = new ItemsControl();
                sharingScopeRows.Children.Add(scopesItemsControl);
                scopesItemsControl.Margin = new Thickness(16d, 0d, 0d, 0d);
                scopesItemsControl.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("ActionScopes"));
                scopesItemsControl.Bind(AutomationProperties.NameProperty, new ReflectionBinding("Label"));
                scopesItemsControl.ItemTemplate = new FuncDataTemplate<SharingScopeRowViewModel>((row, nameScope) => (Control)BuildSharingScopeRow(provider));

                return sharingScopeRows;
            }

            public static System.Object BuildSharingScopeRow(global::System.IServiceProvider provider) 
            {
                var rowContent = new ContentControl
                {
                    Margin = new Thickness(0d, 2d, 0d, 2d),
                };
                rowContent.Bind(ContentControl.ContentProperty, new ReflectionBinding());
                rowContent.ContentTemplate = new StaticResourceExtension("SharingScopeControls").ProvideValue(provider) as IDataTemplate;
                return rowContent;
            }

            public static System.Object BuildHintText(global::System.IServiceProvider provider) 
            {
                var hintText = new TextBlock();
                hintText.Classes.Add("caption");
                hintText.Classes.Add("hint");
                hintText.Bind(TextBlock.TextProperty, new ReflectionBinding());
                return hintText;
            }

            public static System.Object BuildSafetyNoteRow(global::System.IServiceProvider provider) 
            {
                var rowRoot = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                    ColumnSpacing = 10d,
                    Margin = new Thickness(0d, 4d, 0d, 4d),
                };

                var bullet = new Ellipse();
                rowRoot.Children.Add(bullet);
                bullet.Classes.Add("bullet");

                var safetyText = new TextBlock();
                rowRoot.Children.Add(safetyText);
                Grid.SetColumn(safetyText, 1);
                safetyText.Bind(TextBlock.TextProperty, new ReflectionBinding());
                safetyText.TextWrapping = TextWrapping.Wrap;

                return rowRoot;
            }

            public static System.Object BuildSecondSafetyNoteRow(global::System.IServiceProvider provider) 
            {
                var rowRoot = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                    ColumnSpacing = 10d,
                    Margin = new Thickness(0d, 4d, 0d, 4d),
                };

                var bullet = new Ellipse();
                rowRoot.Children.Add(bullet);
                bullet.Classes.Add("bullet");

                var safetyText = new TextBlock();
                rowRoot.Children.Add(safetyText);
                Grid.SetColumn(safetyText, 1);
                safetyText.Bind(TextBlock.TextProperty, new ReflectionBinding());
                safetyText.TextWrapping = TextWrapping.Wrap;

                return rowRoot;
            }
        }
    }
}
