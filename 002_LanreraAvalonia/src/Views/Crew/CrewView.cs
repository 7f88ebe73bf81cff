/*
 * Builds two pieces of item-list UI in code: a horizontal StackPanel and a chip-shaped button for
 * one bound item. The button's command comes from the nearest enclosing UserControl's DataContext,
 * and its parameter is the item itself. The button wraps a pill-cornered border tinted from the
 * item's ColorHex, holding an optional icon and a name label. Resources are resolved through the
 * passed service provider, so both must be reachable from it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Lanrera.Avalonia.Controls;

namespace Lanrera.Avalonia.Views.Crew
{
    public partial class CrewView : UserControl
    {
        private partial class XamlClosure_15
        {
            public static object Build_14(IServiceProvider serviceProvider)
            {
                var panel = new StackPanel();
                // Template priority lets a local value override this orientation.
                panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                return panel;
            }

            public static object Build_15(IServiceProvider serviceProvider)
            {
                var button = new Button();
                button.Classes.Add("bare");
                button.Margin = new Thickness(0d, 0d, 4d, 0d);
                // The button's own DataContext is the item, so the command is read from the
                // nearest ancestor UserControl's DataContext instead.
                button.Bind(Button.CommandProperty, new Binding("DataContext.ConnectDeviceCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(UserControl)
                    }
                });
                // An empty path binds the whole item, so the command receives the clicked item as
                // its parameter.
                button.Bind(Button.CommandParameterProperty, new Binding());

                var border = new Border();
                button.Content = border;
                // The cast unboxes the resource, so a missing or non-CornerRadius resource makes
                // this line throw.
                border.CornerRadius = (CornerRadius)new StaticResourceExtension("LanreraCornerRadius.Pill").ProvideValue(serviceProvider)!;
                border.Padding = new Thickness(8d, 4d, 8d, 4d);
                border.Bind(Border.BackgroundProperty, new Binding("ColorHex")
                {
                    Converter = (IValueConverter?)new StaticResourceExtension("HexBrushConv").ProvideValue(serviceProvider)
                });

                var content = new StackPanel();
                border.Child = content;
                content.Orientation = Orientation.Horizontal;

                var icon = new LanreraIcon();
                content.Children.Add(icon);
                icon.Classes.Add("chipIcon");
                // Icon and label both gain class "on" while IsHighlighted is true, so they restyle
                // together.
                icon.BindClass("on", new Binding("IsHighlighted"), null);
                icon.Bind(LanreraIcon.DataProperty, new Binding("DeviceIcon")
                {
                    Converter = (IValueConverter?)new StaticResourceExtension("IconKeyConv").ProvideValue(serviceProvider),
                    ConverterParameter = "doc"
                });
                icon.Size = 8d;
                icon.VerticalAlignment = VerticalAlignment.Center;
                icon.Margin = new Thickness(0d, 0d, 3d, 0d);
                // When DeviceIcon is null the icon is hidden, so neither its 8-unit size nor its
                // 3-unit margin takes space.
                icon.Bind(Visual.IsVisibleProperty, new Binding("DeviceIcon")
                {
                    Converter = ObjectConverters.IsNotNull
                });

                var label = new TextBlock();
                content.Children.Add(label);
                label.Classes.Add("chipLabel");
                label.BindClass("on", new Binding("IsHighlighted"), null);
                label.Bind(TextBlock.TextProperty, new Binding("DeviceDisplayName"));
                label.FontSize = 10d;
                label.VerticalAlignment = VerticalAlignment.Center;

                return button;
            }
        }
    }
}
