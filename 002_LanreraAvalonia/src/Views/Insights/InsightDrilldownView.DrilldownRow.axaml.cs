/*
 * Builds one drilldown row in code: a rounded border whose fill comes from the bound
 * BackgroundArgb, holding a two-column grid. The left column stacks a title over a subtitle, and
 * the right column shows the value text. All data bindings use paths with no explicit source, so
 * they resolve against the DataContext the row inherits from wherever it is placed.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Avalonia.Controls;

namespace Lanrera.Avalonia.Views.Insights
{
    public partial class InsightDrilldownView : UserControl
    {
        private Control BuildDrilldownRow()
        {
            // The lookup walks up from this view; if the key resolves to something other than an
            // IValueConverter, the cast yields null and both ARGB bindings run with no converter.
            var argbBrushConverter = this.FindResource("ArgbBrushConv") as IValueConverter;

            var row = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10),
                Margin = new Thickness(16, 0, 16, 0),
            };
            row.Bind(Border.BackgroundProperty, new Binding("BackgroundArgb") { Converter = argbBrushConverter });

            // "*,Auto" sizes the value column to its content and gives the rest to the text, so
            // long titles wrap instead of pushing the value out.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            };
            row.Child = grid;

            var textStack = new StackPanel
            {
                Spacing = 2,
            };
            // No column is set, so the stack stays in column 0.
            grid.Children.Add(textStack);

            // Wrapping plus MaxLines 2 and ellipsis caps titles at two lines, trimming any
            // overflow.
            var titleText = new KoreanTextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.Medium,
                LineHeight = 15,
                MaxLines = 2,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            // The resource observable updates the brush whenever the resource changes, unlike a
            // one-time lookup.
            titleText.Bind(TextBlock.ForegroundProperty, titleText.GetResourceObservable("LanreraSystemLabelBrush"));
            textStack.Children.Add(titleText);

            var subtitleText = new TextBlock
            {
                FontSize = 11,
                LineHeight = 14,
            };
            subtitleText.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            subtitleText.Bind(TextBlock.ForegroundProperty, subtitleText.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));
            textStack.Children.Add(subtitleText);

            // VerticalAlignment Top lines the value up with the title's first line when the title
            // wraps.
            var valueText = new TextBlock
            {
                Margin = new Thickness(16, 0, 0, 0),
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                LineHeight = 14,
                VerticalAlignment = VerticalAlignment.Top,
            };
            Grid.SetColumn(valueText, 1);
            valueText.Bind(TextBlock.TextProperty, new Binding("ValueText"));
            // This uses the same converter as the background, so both colours take the same ARGB
            // form.
            valueText.Bind(TextBlock.ForegroundProperty, new Binding("ValueColorArgb") { Converter = argbBrushConverter });
            grid.Children.Add(valueText);

            return row;
        }
    }
}
