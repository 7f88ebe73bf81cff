/*
 * Builds one read-only table section in code: a colored dot and title, a shaded header row of five
 * column labels, one row per item of Rows from BuildAfterHoursRow, and a shaded footer of totals.
 * Every binding resolves against the data context the section inherits, except the footer grid,
 * which switches its context to Footer. The header and footer grids take the same column layout
 * from CreateColumns, so their cells line up. Brushes are taken from resources by key, so they
 * follow changes to those resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Windows.Views.Insights;

namespace Lanrera.Avalonia.Views.Insights;

/// <summary>
/// Dedicated read-only view for the Account Color Tracking table.
/// No selection, no buttons, no user interaction.
/// </summary>
public partial class AccountColorBreakdownView : UserControl
{
    /// <summary>
    /// Builds one section. Every binding is relative to the section's data context, which must
    /// supply Title, DotArgb, the five column labels, Rows and Footer.
    /// </summary>
    private Control BuildAccountSection()
    {
        // The as cast yields null if the resource is absent or is not a converter; the dot fill
        // and ratio color bindings below share this one instance.
        var argbBrushConverter = this.FindResource("ArgbBrushConv") as IValueConverter;

        var section = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };

        var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
        var dot = new Ellipse { Width = 6, Height = 6, VerticalAlignment = VerticalAlignment.Center };
        // The ARGB value passes through the shared converter to become the fill brush.
        dot.Bind(Shape.FillProperty, new Binding("DotArgb") { Converter = argbBrushConverter });
        // The dot is hidden while DotArgb is null, so a section without a color shows only its
        // title.
        dot.Bind(Visual.IsVisibleProperty, new Binding("DotArgb") { Converter = ObjectConverters.IsNotNull });
        titleRow.Children.Add(dot);

        var titleText = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(4, 0, 0, 0)
        };
        titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
        // Binding to the resource observable, rather than reading the brush once, lets the text
        // color update when the resource changes.
        titleText.Bind(TextBlock.ForegroundProperty, titleText.GetResourceObservable("LanreraTextBrush"));
        titleRow.Children.Add(titleText);
        section.Children.Add(titleRow);

        var header = new Border { Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 4, 0, 0) };
        header.Bind(Border.BackgroundProperty, header.GetResourceObservable("LanreraSurfaceBrush"));
        // CreateColumns returns a new set on each call, so each grid gets its own column
        // definitions.
        var headerGrid = new Grid { ColumnDefinitions = CreateColumns() };
        var accountHeader = CreateHeaderCell(0, "ColInboxCategoryLabel");
        // Only the first column is forced left; the other header cells keep whatever alignment the
        // acbColHeader style gives them.
        accountHeader.TextAlignment = TextAlignment.Left;
        headerGrid.Children.Add(accountHeader);
        headerGrid.Children.Add(CreateHeaderCell(1, "ColWorkHoursLabel"));
        headerGrid.Children.Add(CreateHeaderCell(2, "ColAfterHoursLabel"));
        headerGrid.Children.Add(CreateHeaderCell(3, "ColTotalLabel"));
        headerGrid.Children.Add(CreateHeaderCell(4, "ColAfterHoursRatioLabel"));
        header.Child = headerGrid;
        section.Children.Add(header);

        var rows = new ItemsControl
        {
            Margin = new Thickness(8, 2, 8, 2),
            ItemTemplate = new FuncDataTemplate<AfterHoursRowVm>((_, _) => BuildAfterHoursRow())
        };
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
        section.Children.Add(rows);

        var footer = new Border { Padding = new Thickness(8, 4, 8, 4) };
        footer.Bind(Border.BackgroundProperty, footer.GetResourceObservable("LanreraSurfaceBrush"));
        var totalGrid = new Grid { ColumnDefinitions = CreateColumns() };
        // Rebinding the grid's data context to Footer makes every path below resolve against the
        // total object, not the section.
        totalGrid.Bind(StyledElement.DataContextProperty, new Binding("Footer"));

        var totalLabel = new TextBlock { FontSize = 12, FontWeight = FontWeight.Bold };
        Grid.SetColumn(totalLabel, 0);
        totalLabel.Bind(TextBlock.TextProperty, new Binding("Label"));
        totalLabel.Bind(TextBlock.ForegroundProperty, totalLabel.GetResourceObservable("LanreraTextBrush"));
        totalGrid.Children.Add(totalLabel);

        totalGrid.Children.Add(CreateTotalCell(1, "WorkText"));
        totalGrid.Children.Add(CreateTotalCell(2, "AfterText"));
        totalGrid.Children.Add(CreateTotalCell(3, "TotalText"));

        var totalLast = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            TextAlignment = TextAlignment.Right
        };
        Grid.SetColumn(totalLast, 4);
        totalLast.Bind(TextBlock.TextProperty, new Binding("RatioText"));
        // The footer ratio is colored from the Footer object's RatioArgb through the same
        // converter used for the dot.
        totalLast.Bind(TextBlock.ForegroundProperty, new Binding("RatioArgb") { Converter = argbBrushConverter });
        totalGrid.Children.Add(totalLast);

        footer.Child = totalGrid;
        section.Children.Add(footer);

        return section;
    }

    /// <summary>
    /// The star column takes whatever width the four fixed 70-unit columns leave; for example, at
    /// 400 wide the first column gets 120.
    /// </summary>
    private static ColumnDefinitions CreateColumns() => new ColumnDefinitions("*,70,70,70,70");

    /// <summary>
    /// The cell text binds to the given label path on the section's data context.
    /// </summary>
    private static TextBlock CreateHeaderCell(int column, string path)
    {
        var cell = new TextBlock();
        Grid.SetColumn(cell, column);
        cell.Bind(TextBlock.TextProperty, new Binding(path));
        cell.Classes.Add("acbColHeader");
        return cell;
    }

    /// <summary>
    /// Placed inside the footer grid, the path resolves against the Footer object rather than the
    /// section.
    /// </summary>
    private static TextBlock CreateTotalCell(int column, string path)
    {
        var cell = new TextBlock { FontWeight = FontWeight.Bold };
        Grid.SetColumn(cell, column);
        cell.Bind(TextBlock.TextProperty, new Binding(path));
        cell.Classes.Add("acbCell");
        return cell;
    }
}
