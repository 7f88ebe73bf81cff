/*
 * Builds in code the item visuals that the crew settings sheet shows inside its lists, and holds a
 * few vector icon paths. Three builders return a TextBlock whose text is the bound item passed
 * through a converter taken from resources. The fourth builds a bordered card with a remove button
 * and three two-way text fields. Every builder resolves its resources through the IServiceProvider
 * it receives, so the resource keys it names must be reachable from there.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using global::Lanrera.Avalonia.Controls;
using global::Lanrera.Windows.Views.Crew;

namespace Lanrera.Avalonia.Views.Crew;

public partial class CrewSettingsSheet : UserControl
{
    private static class SheetTemplates
    {
        /// <summary>
        /// A CompiledBindingExtension with no path binds to the item itself, so the text is the
        /// whole data context run through TwoDigitConv; StaticResource resolves that converter
        /// once, when the item is built.
        /// </summary>
        public static object? BuildFirstTwoDigitItem(IServiceProvider services)
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new CompiledBindingExtension
            {
                Converter = (IValueConverter)new StaticResourceExtension("TwoDigitConv").ProvideValue(services)
            });
            return text;
        }

        /// <summary>
        /// Builds the same TextBlock as BuildFirstTwoDigitItem, again with TwoDigitConv applied to
        /// the whole item.
        /// </summary>
        public static object? BuildSecondTwoDigitItem(IServiceProvider services)
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new CompiledBindingExtension
            {
                Converter = (IValueConverter)new StaticResourceExtension("TwoDigitConv").ProvideValue(services)
            });
            return text;
        }

        /// <summary>
        /// Only the converter resource differs from the two-digit builders: LangLabelConv.
        /// </summary>
        public static object? BuildLanguageItem(IServiceProvider services)
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new CompiledBindingExtension
            {
                Converter = (IValueConverter)new StaticResourceExtension("LangLabelConv").ProvideValue(services)
            });
            return text;
        }

        public static object? BuildEditableEntry(IServiceProvider services)
        {
            var border = new Border
            {
                Margin = new Thickness(0, 0, 0, 6),
                Padding = new Thickness(8, 8, 8, 8),
                CornerRadius = new CornerRadius(6, 6, 6, 6),
                Background = new ImmutableSolidColorBrush(0x06FFFFFFu)
            };
            // DynamicResource keeps the border colour tied to LanreraBorderBrush, so the border
            // follows that resource if it is replaced, unlike the StaticResource lookups here,
            // which are read once.
            border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("LanreraBorderBrush").ProvideValue(services));
            border.BorderThickness = new Thickness(1, 1, 1, 1);

            var dock = new DockPanel();
            border.Child = dock;

            var removeButton = new Button();
            // The button is added and docked right before the fields panel is added. A DockPanel
            // stretches its last child over the remaining space, so the fields must stay the last
            // child.
            dock.Children.Add(removeButton);
            DockPanel.SetDock(removeButton, Dock.Right);
            removeButton.Classes.Add("sheetBare");
            removeButton.Padding = new Thickness(4, 4, 4, 4);
            removeButton.Margin = new Thickness(6, 0, 0, 0);
            removeButton.VerticalAlignment = VerticalAlignment.Top;
            // Not inverts kfw, so the button shows only while the item's kfw is false.
            removeButton.Bind(Visual.IsVisibleProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder().Not()
                .Property(CompiledAvaloniaXaml.XamlIlHelpers.kfw(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build()));
            // An item's DataContext is the item itself, so the command is reached by walking up to
            // the nearest UserControl (level 0), casting its DataContext to CrewViewModel and
            // reading kfy there.
            removeButton.Bind(Button.CommandProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Ancestor(typeof(UserControl), 0)
                .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .TypeCast<CrewViewModel>()
                .Property(CompiledAvaloniaXaml.XamlIlHelpers.kfy(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build()));
            // An empty binding passes the item itself as the parameter, which tells the command
            // which entry was clicked.
            removeButton.Bind(Button.CommandParameterProperty, new CompiledBindingExtension());

            var closeIcon = new LanreraIcon();
            removeButton.Content = closeIcon;
            closeIcon.SetValue(LanreraIcon.DataProperty, new StaticResourceExtension("CrewSheetIcon.Close").ProvideValue(services));
            closeIcon.Size = 9;
            closeIcon.Bind(LanreraIcon.BrushProperty, new DynamicResourceExtension("LanreraTextTertiaryBrush").ProvideValue(services));

            var fields = new StackPanel();
            dock.Children.Add(fields);

            var nameBox = new TextBox
            {
                FontSize = 11,
                FontWeight = FontWeight.SemiBold
            };
            fields.Children.Add(nameBox);
            // TwoWay sends edits back into the item's kgb; the next two boxes do the same for kge
            // and kgh.
            nameBox.Bind(TextBox.TextProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(CompiledAvaloniaXaml.XamlIlHelpers.kgb(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build())
            {
                Mode = BindingMode.TwoWay
            });

            var secondBox = new TextBox
            {
                FontSize = 10,
                Margin = new Thickness(0, 4, 0, 0)
            };
            fields.Children.Add(secondBox);
            secondBox.Bind(TextBox.TextProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(CompiledAvaloniaXaml.XamlIlHelpers.kge(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build())
            {
                Mode = BindingMode.TwoWay
            });

            var thirdBox = new TextBox
            {
                FontSize = 10,
                Margin = new Thickness(0, 4, 0, 0)
            };
            fields.Children.Add(thirdBox);
            thirdBox.Bind(TextBox.TextProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(CompiledAvaloniaXaml.XamlIlHelpers.kgh(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build())
            {
                Mode = BindingMode.TwoWay
            });

            return border;
        }
    }

    private static class SheetIcon
    {
        /// <summary>
        /// Paths use a 24-unit box; Close draws two strokes that cross at 12,12.
        /// </summary>
        public const string Close = "M 5,5 L 19,19 M 19,5 L 5,19";
        public const string ChevronRight = "M 8,4 L 16,12 L 8,20";
        /// <summary>
        /// Two arcs of radius 9, from the top point 12,3 to the bottom point 12,21 and back, form a
        /// full circle centred at 12,12.
        /// </summary>
        public const string Circle = "M 12,3 A 9,9 0 1,1 12,21 A 9,9 0 1,1 12,3 Z";
        /// <summary>
        /// Same construction at radius 10, then an open check stroke from 8,12 down to 11,15 and up
        /// to 16,9.
        /// </summary>
        public const string CheckCircle = "M 12,2 A 10,10 0 1,1 12,22 A 10,10 0 1,1 12,2 Z M 8,12 L 11,15 L 16,9";
    }
}
