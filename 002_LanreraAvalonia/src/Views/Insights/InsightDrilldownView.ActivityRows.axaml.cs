/*
 * Builds in code the templates for the drilldown table rows: each row becomes a grid with a
 * stretching label column and four fixed-width value columns, and every cell is bound by property
 * path to the row object.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Lanrera.Windows.Views.Insights;

namespace Lanrera.Avalonia.Views.Insights;

public partial class InsightDrilldownView : UserControl
{
    private static IDataTemplate CreateActivityRowTemplate()
    {
        // Both lambda arguments are ignored, so a new grid is built for each row and its bindings
        // resolve against the row item set as its data context.
        return new FuncDataTemplate<ActivityTableRow>((_, _) => BuildActivityRow());
    }

    private static Grid BuildActivityRow()
    {
        var grid = new Grid
        {
            Margin = new Thickness(0, 3, 0, 3),
            ColumnDefinitions = new ColumnDefinitions("*,55,55,55,60")
        };

        grid.Children.Add(CreateLabelCell("Name"));
        grid.Children.Add(CreateValueCell(1, "Received"));
        grid.Children.Add(CreateValueCell(2, "Sent"));
        grid.Children.Add(CreateValueCell(3, "Unread"));

        var lastCell = CreateValueCell(4, "LastActivity");
        // Binding to the resource observable rather than reading the brush once keeps this cell in
        // step with later changes to that resource.
        lastCell.Bind(TextBlock.ForegroundProperty, lastCell.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));
        grid.Children.Add(lastCell);

        return grid;
    }

    private static IDataTemplate CreateInboxRowTemplate()
    {
        return new FuncDataTemplate<InboxTableRow>((_, _) => BuildInboxRow());
    }

    private static TextBlock CreateLabelCell(string path)
    {
        var cell = new TextBlock();
        Grid.SetColumn(cell, 0);
        cell.Bind(TextBlock.TextProperty, new Binding(path));
        cell.FontSize = 11;
        cell.Bind(TextBlock.ForegroundProperty, cell.GetResourceObservable("LanreraSystemLabelBrush"));
        return cell;
    }

    private static TextBlock CreateValueCell(int column, string path)
    {
        var cell = new TextBlock();
        Grid.SetColumn(cell, column);
        cell.Bind(TextBlock.TextProperty, new Binding(path));
        // Value cells take their look from the drillCell style class, while the label cell sets
        // its size and brush inline.
        cell.Classes.Add("drillCell");
        return cell;
    }
}
