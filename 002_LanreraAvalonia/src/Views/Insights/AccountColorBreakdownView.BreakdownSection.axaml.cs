/*
 * Builds a breakdown section in code and binds it to the data context's DotArgb, Title,
 * Description, HeaderCells, Rows and Footer values. The section stacks a header with a colored dot
 * and title, a description, a strip of column headers, the body rows and a footer row. Rows and
 * footer share the AcbGridRowTemplate resource. ArgbBrushConverter turns ARGB text into a brush,
 * and AccountBreakdownItem does the parsing for it.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Lanrera.Avalonia.Views.Insights;

public partial class AccountColorBreakdownView : UserControl
{
    private Control BuildBreakdownSection()
    {
        var root = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };

        var header = new StackPanel { Orientation = Orientation.Horizontal };
        var marker = new Ellipse
        {
            Width = 6,
            Height = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        // FindResource runs once while the section is built. If the converter resource cannot be
        // found there, the cast gives null and the fill is bound without conversion.
        marker.Bind(Shape.FillProperty, new Binding("DotArgb")
        {
            Converter = this.FindResource("ArgbBrushConv") as IValueConverter
        });
        // A null DotArgb hides the dot entirely. Text that is present but cannot be parsed still
        // shows the dot, filled with the converter's gray fallback.
        marker.Bind(Visual.IsVisibleProperty, new Binding("DotArgb") { Converter = ObjectConverters.IsNotNull });
        header.Children.Add(marker);

        var title = new TextBlock();
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.FontSize = 12;
        title.FontWeight = FontWeight.Bold;
        title.Margin = new Thickness(4, 0, 0, 0);
        // A resource observable re-applies the brush whenever the resource changes, such as on a
        // theme switch, unlike a one-time lookup.
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("LanreraTextBrush"));
        header.Children.Add(title);
        root.Children.Add(header);

        var subtitle = new TextBlock();
        subtitle.Bind(TextBlock.TextProperty, new Binding("Description"));
        subtitle.FontSize = 11;
        subtitle.Bind(TextBlock.ForegroundProperty, subtitle.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));
        subtitle.Margin = new Thickness(0, 2, 0, 4);
        root.Children.Add(subtitle);

        var headerBorder = new Border();
        headerBorder.Bind(Border.BackgroundProperty, headerBorder.GetResourceObservable("LanreraSurfaceBrush"));
        headerBorder.Padding = new Thickness(8, 4, 8, 4);
        var headerDock = new DockPanel();
        // The fixed 55-wide spacer is docked left, so the header cells start to its right.
        var labelSpacer = new TextBlock { Text = "", Width = 55 };
        DockPanel.SetDock(labelSpacer, Dock.Left);
        headerDock.Children.Add(labelSpacer);
        var columnHeaders = new ItemsControl();
        columnHeaders.Bind(ItemsControl.ItemsSourceProperty, new Binding("HeaderCells"));
        // A one-row UniformGrid gives every header cell equal width, with one column per
        // HeaderCells entry.
        columnHeaders.ItemsPanel = new FuncTemplate<Panel?>(() => new UniformGrid { Rows = 1 });
        columnHeaders.ItemTemplate = new FuncDataTemplate<string>((_, _) =>
        {
            var headerText = new TextBlock();
            // An empty Binding binds to the item itself, which here is the header string.
            headerText.Bind(TextBlock.TextProperty, new Binding());
            headerText.Classes.Add("acbColHeader");
            return headerText;
        });
        headerDock.Children.Add(columnHeaders);
        headerBorder.Child = headerDock;
        root.Children.Add(headerBorder);

        var rows = new ItemsControl();
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
        rows.ItemTemplate = this.FindResource("AcbGridRowTemplate") as IDataTemplate;
        rows.Margin = new Thickness(8, 2, 8, 2);
        root.Children.Add(rows);

        var totalBorder = new Border();
        totalBorder.Bind(Border.BackgroundProperty, totalBorder.GetResourceObservable("LanreraSurfaceBrush"));
        totalBorder.Padding = new Thickness(8, 4, 8, 4);
        var totalRow = new ContentControl();
        totalRow.Bind(ContentControl.ContentProperty, new Binding("Footer"));
        // The footer reuses the row template, so totals are laid out the same way as the body
        // rows.
        totalRow.ContentTemplate = this.FindResource("AcbGridRowTemplate") as IDataTemplate;
        totalBorder.Child = totalRow;
        root.Children.Add(totalBorder);

        return root;
    }
}

public class ArgbBrushConverter : IValueConverter
{
    public static readonly ArgbBrushConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo? culture)
    {
        if (value is string argb && AccountBreakdownItem.TryParseArgb(argb, out var color))
            return new SolidColorBrush(color);
        // Any input that is not a string, or that fails to parse (null included), falls back to a
        // gray brush instead of returning null.
        return SolidColorBrush.Parse("#888888");
    }

    /// <summary>
    /// Conversion is one-way; ARGB text is never rebuilt from a brush.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo? culture)
        => throw new NotSupportedException();
}

/// <summary>ARGB text of a breakdown item ("#AARRGGBB" or "#RRGGBB").</summary>
public static class AccountBreakdownItem
{
    /// <summary>
    /// Parsing is left entirely to Avalonia's Color.TryParse, which sets color and returns false on
    /// failure.
    /// </summary>
    public static bool TryParseArgb(string argb, out Color color) => Color.TryParse(argb, out color);
}
