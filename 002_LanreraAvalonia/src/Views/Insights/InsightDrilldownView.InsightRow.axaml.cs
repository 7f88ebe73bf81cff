/*
 * Builds one insight row entirely in code and fills it only through bindings to the row's data
 * context, which must expose Label, Caption, Description, Category, Value and IsEven.
 * BuildInsightRow lays out a padded Border around a four-column Grid. BindBrush gives each text
 * block a foreground that follows a named resource, so colours change when that resource changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Lanrera.Avalonia.Views.Insights;

public partial class InsightDrilldownView : UserControl
{
    /// <summary>
    /// Returns a fresh, unattached control each call; its bindings have no explicit source, so they
    /// resolve against whatever data context the row inherits once it is placed.
    /// </summary>
    private static Control BuildInsightRow()
    {
        var row = new Border
        {
            Padding = new Thickness(8, 5, 8, 5)
        };
        row.Classes.Add("aiRow");
        // Adds the "even" class while IsEven is true and removes it when false, so styles can
        // alternate row backgrounds.
        row.BindClass("even", new Binding("IsEven"), null);

        // Two fixed 80 px columns follow a 160 px header; the star column takes what remains, e.g.
        // a 600 px row minus 16 px padding, 24 px spacing and 320 px fixed leaves 240 px for the
        // description.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(160, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(80, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(80, GridUnitType.Pixel))
            },
            ColumnSpacing = 8
        };
        row.Child = grid;

        // Label stacked over caption, both trimmed with an ellipsis so long text cannot widen the
        // fixed 160 px column.
        var header = new StackPanel
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(header, 0);
        grid.Children.Add(header);

        var label = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Medium,
            LineHeight = 15,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        BindBrush(label, "LanreraSystemLabelBrush");
        header.Children.Add(label);

        var caption = new TextBlock
        {
            FontSize = 10,
            LineHeight = 13,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        caption.Bind(TextBlock.TextProperty, new Binding("Caption"));
        BindBrush(caption, "LanreraSystemSecondaryLabelBrush");
        header.Children.Add(caption);

        var description = new TextBlock
        {
            FontSize = 12,
            LineHeight = 15,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(description, 1);
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        BindBrush(description, "LanreraSystemLabelBrush");
        grid.Children.Add(description);

        var category = new TextBlock
        {
            FontSize = 11,
            LineHeight = 14,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(category, 2);
        category.Bind(TextBlock.TextProperty, new Binding("Category"));
        BindBrush(category, "LanreraSystemSecondaryLabelBrush");
        grid.Children.Add(category);

        // Unlike the other cells, the value has no trimming, so a value wider than 80 px is
        // clipped rather than ellipsized.
        var value = new TextBlock
        {
            FontSize = 11,
            LineHeight = 14,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(value, 3);
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        BindBrush(value, "LanreraSystemSecondaryLabelBrush");
        grid.Children.Add(value);

        return row;
    }

    private static void BindBrush(TextBlock textBlock, string resourceKey)
    {
        // Binds to an observable resource rather than a one-time lookup, so the foreground updates
        // when the resource under this key changes.
        textBlock.Bind(TextBlock.ForegroundProperty, textBlock.GetResourceObservable(resourceKey));
    }
}
