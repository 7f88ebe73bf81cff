/*
 * Builds two Avalonia control trees in code, a content card and a labelled bar row, whose visuals
 * come from bindings against the current data context. Templates and converters are looked up by
 * resource key through this control's resource scope, so those keys must be reachable from here.
 * Each builder returns a fresh tree on each call.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Lanrera.Avalonia.Views.Insights.Charts;

namespace Lanrera.Avalonia.Views.Insights;

public partial class InsightSectionCardView : UserControl
{
    /// <summary>
    /// Creates a rounded card with two grid columns: the "Main" item fills the star column, which
    /// takes the leftover width, and the "Note" text sits top-aligned in an auto-sized column on
    /// the right.
    /// </summary>
    private Control BuildColumnsCard()
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(8.0, 8.0, 8.0, 8.0),
            Padding = new Thickness(10.0, 10.0, 10.0, 10.0)
        };
        // A binding with no path binds to the whole data context, so the CardLayout converter
        // receives the item itself with "top" as its parameter when it works out the margin.
        card.Bind(Layoutable.MarginProperty, new Binding
        {
            Converter = (IValueConverter)this.FindResource("CardLayout"),
            ConverterParameter = "top"
        });
        // The BackgroundArgb value passes through the OptArgb converter before it reaches the
        // background property.
        card.Bind(Border.BackgroundProperty, new Binding("BackgroundArgb")
        {
            Converter = (IValueConverter)this.FindResource("OptArgb")
        });

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        card.Child = grid;

        var main = new ContentControl
        {
            ContentTemplate = (IDataTemplate)this.FindResource("CardColumnTemplate")
        };
        Grid.SetColumn(main, 0);
        main.Bind(ContentControl.ContentProperty, new Binding("Main"));
        grid.Children.Add(main);

        var side = new ContentControl
        {
            ContentTemplate = (IDataTemplate)this.FindResource("CardTextTemplate"),
            Margin = new Thickness(8.0, 0.0, 0.0, 0.0),
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(side, 1);
        side.Bind(ContentControl.ContentProperty, new Binding("Note"));
        // When HasNote is false the side control is hidden, so the Auto column measures to zero
        // and the main content gets the full width.
        side.Bind(Visual.IsVisibleProperty, new Binding("HasNote"));
        grid.Children.Add(side);

        return card;
    }

    /// <summary>
    /// Creates one row in which the label and value take auto widths at the edges, and the
    /// ProgressBarRow stretches across the star column between them with 4 units of spacing.
    /// </summary>
    private Control BuildBarRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 4.0
        };
        grid.Bind(Layoutable.MarginProperty, new Binding
        {
            Converter = (IValueConverter)this.FindResource("CardLayout"),
            ConverterParameter = "top"
        });

        var label = new ContentControl
        {
            ContentTemplate = (IDataTemplate)this.FindResource("CardTextTemplate"),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(label, 0);
        label.Bind(ContentControl.ContentProperty, new Binding("Label"));
        grid.Children.Add(label);

        var bar = new ProgressBarRow
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(bar, 1);
        // The bar's height comes from the item's BarHeight rather than a fixed value, so each row
        // can size its own bar.
        bar.Bind(Layoutable.HeightProperty, new Binding("BarHeight"));
        bar.Bind(ProgressBarRow.RatioProperty, new Binding("Ratio"));
        // The ColorArgb value is converted through ArgbColorConv before it is set as the fill
        // color.
        bar.Bind(ProgressBarRow.FillColorProperty, new Binding("ColorArgb")
        {
            Converter = (IValueConverter)this.FindResource("ArgbColorConv")
        });
        grid.Children.Add(bar);

        var value = new ContentControl
        {
            ContentTemplate = (IDataTemplate)this.FindResource("CardTextTemplate"),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(value, 2);
        value.Bind(ContentControl.ContentProperty, new Binding("ValueText"));
        grid.Children.Add(value);

        return grid;
    }
}
