/*
 * Builds in code the control trees for two kinds of card content: a rounded, clipped card listing
 * table rows, and a stacked bar chart. Both look up the CardLayout converter through the supplied
 * service provider and bind their margin through it with the parameter "top". The table card uses
 * a FuncDataTemplate to hand each TableRowItem to BuildTableRow, so every row gets its own tree
 * bound to that item. Brushes come from resource observables, so colors update when those
 * resources change while the controls are attached.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using System;
namespace Lanrera.Avalonia.Views.Insights
{
    /// <summary>
    /// A card that shows an insight section either as table rows or as a stacked bar.
    /// </summary>
    public partial class InsightSectionCardView : UserControl
    {
        /// <summary>
        /// Resource keys used by the card templates.
        /// </summary>
        private static class XamlResourceIds
        {
            public const string LanreraSystemLabelBrush = "LanreraSystemLabelBrush";
            public const string LanreraWorkspaceSeparatorBrush = "LanreraWorkspaceSeparatorBrush";
            public const string CardLayout = "CardLayout";
        }
        private partial class BlockTemplates
        {
            public static object BuildTableBlock(IServiceProvider serviceProvider)
            {
                var card = new Border
                {
                    CornerRadius = new CornerRadius(8d, 8d, 8d, 8d),
                    ClipToBounds = true,
                };
                // StaticResourceExtension resolves CardLayout through the caller's service
                // provider, so this must run where that resource can be found, and the cast throws
                // if it is not an IValueConverter. A Binding with no path passes the whole
                // DataContext to the converter.
                var cardLayout = (IValueConverter)new StaticResourceExtension(XamlResourceIds.CardLayout).ProvideValue(serviceProvider);
                card.Bind(Layoutable.MarginProperty, new Binding { Converter = cardLayout, ConverterParameter = "top" });

                var layers = new Panel();
                card.Child = layers;

                // Each item in Rows gets a new row tree, bound with that item as its DataContext.
                var rows = new ItemsControl
                {
                    ItemTemplate = new FuncDataTemplate<global::Lanrera.Windows.Views.Insights.TableRowItem>(
                        (_, _) => (Control)BuildTableRow(serviceProvider)),
                };
                layers.Children.Add(rows);
                rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));

                // The outline is added after the rows in the same Panel, so it draws on top of the
                // row backgrounds. The -0.25 margin shifts the 0.5 stroke outward by half its
                // width, and IsHitTestVisible false lets pointer input reach the rows.
                var outline = new Border
                {
                    CornerRadius = new CornerRadius(8d, 8d, 8d, 8d),
                    BorderThickness = new Thickness(0.5d, 0.5d, 0.5d, 0.5d),
                    Margin = new Thickness(-0.25d, -0.25d, -0.25d, -0.25d),
                    UseLayoutRounding = false,
                    IsHitTestVisible = false,
                };
                layers.Children.Add(outline);
                outline.Bind(Border.BorderBrushProperty, outline.GetResourceObservable(XamlResourceIds.LanreraWorkspaceSeparatorBrush));

                return card;
            }
            public static object BuildTableRow(IServiceProvider serviceProvider)
            {
                var row = new StackPanel();

                var cell = new Border
                {
                    Padding = new Thickness(12d, 10d, 12d, 10d),
                };
                row.Children.Add(cell);
                // The "stripe" style class is present only while IsStriped is true, so any striped
                // background comes from styles that match that class.
                cell.BindClass("stripe", new Binding("IsStriped"), null);

                var line = new DockPanel();
                cell.Child = line;

                var valueText = new TextBlock
                {
                    FontSize = 12d,
                    LineHeight = 15d,
                    Margin = new Thickness(8d, 0d, 0d, 0d),
                };
                line.Children.Add(valueText);
                // The value goes in first and is docked right, so the label, added last, fills the
                // remaining width as the DockPanel's last child.
                DockPanel.SetDock(valueText, Dock.Right);
                valueText.Bind(TextBlock.TextProperty, new Binding("Value"));
                valueText.Bind(TextBlock.ForegroundProperty, valueText.GetResourceObservable(XamlResourceIds.LanreraSystemLabelBrush));

                var labelText = new TextBlock
                {
                    FontSize = 12d,
                    FontWeight = FontWeight.SemiBold,
                    LineHeight = 15d,
                };
                line.Children.Add(labelText);
                labelText.Bind(TextBlock.TextProperty, new Binding("Label"));
                labelText.Bind(TextBlock.ForegroundProperty, labelText.GetResourceObservable(XamlResourceIds.LanreraSystemLabelBrush));

                var separator = new Border
                {
                    Height = 1d,
                };
                row.Children.Add(separator);
                separator.Bind(Border.BackgroundProperty, separator.GetResourceObservable(XamlResourceIds.LanreraWorkspaceSeparatorBrush));
                // Rows whose ShowSeparator is false, such as a final row, draw no divider line.
                separator.Bind(Visual.IsVisibleProperty, new Binding("ShowSeparator"));

                return row;
            }
            public static object BuildStackedBar(IServiceProvider serviceProvider)
            {
                // Every chart input is bound from the DataContext: Segments, Total, Gap and
                // Corner, and BarHeight sets the control's Height.
                var bar = new Charts.StackedBar();

                var cardLayout = (IValueConverter)new StaticResourceExtension(XamlResourceIds.CardLayout).ProvideValue(serviceProvider);
                bar.Bind(Layoutable.MarginProperty, new Binding { Converter = cardLayout, ConverterParameter = "top" });
                bar.Bind(Charts.StackedBar.SegmentsProperty, new Binding("Segments"));
                bar.Bind(Charts.StackedBar.TotalProperty, new Binding("Total"));
                bar.Bind(Layoutable.HeightProperty, new Binding("BarHeight"));
                bar.Bind(Charts.StackedBar.GapProperty, new Binding("Gap"));
                bar.Bind(Charts.StackedBar.CornerProperty, new Binding("Corner"));

                return bar;
            }
        }
    }
}
