using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Lanrera.Avalonia.Views.Insights.Charts;
using Lanrera.Windows.Views.Insights;

namespace Lanrera.Avalonia.Views.Insights;

/// <summary>Card block views that have no builder in the other parts of the card, and the card's converters.</summary>
public partial class InsightSectionCardView : UserControl
{
    private ResourceDictionary CreateSharedInsightResources() => new()
    {
        ["ToUpperConv"] = new ToUpperCaseConverter(),
    };

    private static Converters.ArgbBrushConverter CreateArgbBrushConverter() => new();

    private static Charts.ArgbColorConverter CreateArgbColorConverter() => new();

    private static OptionalArgbBrushConverter CreateOptionalArgbConverter() => new();

    private static CardLayoutConverter CreateCardLayoutConverter() => new();

    private static CardWeightConverter CreateCardWeightConverter() => new();

    /// <summary>
    /// CardText items are drawn by the section title builder.
    /// </summary>
    private IDataTemplate CreateCardTextTemplate() => new FuncDataTemplate<CardText>((_, _) => BuildSectionTitle());

    /// <summary>
    /// A single-row UniformGrid gives every cell the same width.
    /// </summary>
    private static ITemplate<Panel?> CreateGridCellsPanel() => new FuncTemplate<Panel?>(() => new UniformGrid { Rows = 1 });

    /// <summary>
    /// This is null when CardTextTemplate is not found from this view at the time of the call.
    /// </summary>
    private IDataTemplate? CreateCardCellTemplate() => this.FindResource("CardTextTemplate") as IDataTemplate;

    /// <summary>
    /// The CardLayout converter is looked up when the binding is created. If it is missing then,
    /// the binding has no converter and passes the DataContext through unchanged.
    /// </summary>
    private Binding Layout(string part) => new() { Converter = this.FindResource("CardLayout") as IValueConverter, ConverterParameter = part };

    private Control BuildRowBlockView()
    {
        var row = new DockPanel();
        // The row gets its "row" margin while the outer border adds the "top" margin, so the two
        // stack.
        row.Bind(Layoutable.MarginProperty, Layout("row"));
        var value = new TextBlock { FontSize = 12, Margin = new Thickness(8, 0, 0, 0) };
        DockPanel.SetDock(value, Dock.Right);
        // The value is docked right and added first, so the label ellipsizes instead of the value.
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        value.Bind(TextBlock.ForegroundProperty, value.GetResourceObservable("LanreraSystemLabelBrush"));
        row.Children.Add(value);
        var label = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));
        row.Children.Add(label);
        var outer = new Border { Child = row };
        outer.Bind(Layoutable.MarginProperty, Layout("top"));
        return outer;
    }

    private Control BuildLinesBlockView()
    {
        var lines = new ItemsControl { ItemTemplate = this.FindResource("CardLineTemplate") as IDataTemplate };
        lines.Bind(ItemsControl.ItemsSourceProperty, new Binding("Lines"));
        lines.Bind(Layoutable.MarginProperty, Layout("lines"));
        var outer = new Border { Child = lines };
        outer.Bind(Layoutable.MarginProperty, Layout("top"));
        return outer;
    }

    private Control BuildTableBlockView()
    {
        var rows = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<TableRowItem>((_, _) =>
            {
                var row = new StackPanel();
                var line = new DockPanel();
                var cell = new Border { Padding = new Thickness(12, 10), Child = line };
                // This toggles the "stripe" class on the cell while IsStriped is true, so styles
                // on that class can mark alternate rows.
                cell.BindClass("stripe", new Binding("IsStriped"), null!);
                var value = new TextBlock { FontSize = 12, Margin = new Thickness(8, 0, 0, 0) };
                DockPanel.SetDock(value, Dock.Right);
                value.Bind(TextBlock.TextProperty, new Binding("Value"));
                line.Children.Add(value);
                var label = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold };
                label.Bind(TextBlock.TextProperty, new Binding("Label"));
                line.Children.Add(label);
                row.Children.Add(cell);
                var separator = new Border { Height = 1 };
                separator.Bind(Border.BackgroundProperty, separator.GetResourceObservable("LanreraWorkspaceSeparatorBrush"));
                // Each row decides for itself whether a separator follows it.
                separator.Bind(Visual.IsVisibleProperty, new Binding("ShowSeparator"));
                row.Children.Add(separator);
                return row;
            }),
        };
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
        // ClipToBounds keeps striped cell backgrounds inside the rounded corners.
        var card = new Border { CornerRadius = new CornerRadius(8), ClipToBounds = true, BorderThickness = new Thickness(0.5), Child = rows };
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("LanreraWorkspaceSeparatorBrush"));
        card.Bind(Layoutable.MarginProperty, Layout("top"));
        return card;
    }

    private Control BuildStackBarBlockView()
    {
        var bar = new StackedBar();
        bar.Bind(Layoutable.MarginProperty, Layout("top"));
        bar.Bind(StackedBar.SegmentsProperty, new Binding("Segments"));
        bar.Bind(StackedBar.TotalProperty, new Binding("Total"));
        // The bar draws nothing while its height is zero.
        bar.Bind(Layoutable.HeightProperty, new Binding("BarHeight"));
        bar.Bind(StackedBar.GapProperty, new Binding("Gap"));
        bar.Bind(StackedBar.CornerProperty, new Binding("Corner"));
        return bar;
    }

    private Control BuildPersonRowBlockView()
    {
        var template = this.FindResource("CardTextTemplate") as IDataTemplate;
        var row = new DockPanel();
        row.Bind(Layoutable.MarginProperty, Layout("person"));
        // Lead is docked left and trailing is docked right. Both are added before the name, so the
        // name fills the middle.
        var lead = new ContentControl { ContentTemplate = template, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(lead, Dock.Left);
        lead.Bind(ContentControl.ContentProperty, new Binding("Lead"));
        lead.Bind(Layoutable.MarginProperty, Layout("leadgap"));
        row.Children.Add(lead);
        var trailing = new ContentControl { ContentTemplate = template, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(trailing, Dock.Right);
        trailing.Bind(ContentControl.ContentProperty, new Binding("Trailing"));
        trailing.Bind(Layoutable.MarginProperty, Layout("rightgap"));
        row.Children.Add(trailing);
        var name = new ContentControl { ContentTemplate = template, VerticalAlignment = VerticalAlignment.Center };
        name.Bind(ContentControl.ContentProperty, new Binding("Name"));
        row.Children.Add(name);
        var outer = new Border { Child = row };
        outer.Bind(Layoutable.MarginProperty, Layout("top"));
        return outer;
    }

    private Control BuildVBarsBlockView()
    {
        var bars = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new UniformGrid { Rows = 1 }),
            ItemTemplate = new FuncDataTemplate<Windows.Views.Insights.Charts.VerticalBar>((bar, _) =>
            {
                var column = new DockPanel { Margin = new Thickness(2, 0) };
                var axis = new TextBlock { FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center, Text = bar?.AxisLabel };
                axis.Bind(TextBlock.ForegroundProperty, axis.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));
                DockPanel.SetDock(axis, Dock.Bottom);
                column.Children.Add(axis);
                // The value label is shown only when ShowValue is true. "0.##" turns 3.456 into
                // "3.46" and 4 into "4".
                var value = new TextBlock { FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center, IsVisible = bar?.ShowValue == true, Text = bar?.Value.ToString("0.##") };
                DockPanel.SetDock(value, Dock.Top);
                column.Children.Add(value);
                // As the last child, the fill takes the height left between the value and axis
                // labels.
                column.Children.Add(new VerticalBarFill { Value = bar?.Value ?? 0 });
                return column;
            }),
        };
        bars.Bind(ItemsControl.ItemsSourceProperty, new Binding("Bars"));
        bars.Bind(Layoutable.HeightProperty, new Binding("Height"));
        bars.Bind(Layoutable.MarginProperty, Layout("top"));
        // The largest value is stored in Tag, where each VerticalBarFill reads it. It is
        // recomputed only when the DataContext changes.
        bars.DataContextChanged += (_, _) =>
        {
            // Each bar is drawn against the largest value of the block.
            double max = 0;
            if (bars.DataContext is VBarsBlock block)
                foreach (var b in block.Bars) max = Math.Max(max, b.Value);
            // With no bars, or none above 0, Tag is 0 and each fill falls back to its own value.
            bars.Tag = max;
        };
        return bars;
    }

    /// <summary>A bottom-aligned fill whose height is the bar's share of the largest bar in the block.</summary>
    private sealed class VerticalBarFill : Control
    {
        public double Value { get; init; }

        public override void Render(DrawingContext context)
        {
            // This reads the nearest ItemsControl ancestor, which must be the bars control.
            // Without a positive max, the bar's own value is used, so a positive bar fills the
            // full height.
            double max = this.FindAncestorOfType<ItemsControl>()?.Tag is double m && m > 0 ? m : Value;
            if (max <= 0 || Value <= 0) return;
            // Example: height 80, Value 5 and max 10 draw a 40-high fill from y 40 to the bottom.
            double h = Bounds.Height * Value / max;
            // The accent brush is looked up on each render. Gray is used when it is missing.
            var brush = this.FindResource("LanreraSemanticAccentBrush") as IBrush ?? Brushes.Gray;
            context.DrawRectangle(brush, null, new Rect(0, Bounds.Height - h, Bounds.Width, h), 3, 3);
        }
    }

    private Control BuildGridTableBlockView()
    {
        var rows = new ItemsControl { ItemTemplate = this.FindResource("GridRowTemplate") as IDataTemplate };
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
        var card = new Border { CornerRadius = new CornerRadius(8), ClipToBounds = true, Child = rows };
        // Border thickness comes from the "border" part of the layout converter, so it can be
        // zero.
        card.Bind(Border.BorderThicknessProperty, Layout("border"));
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("LanreraWorkspaceSeparatorBrush"));
        card.Bind(Layoutable.MarginProperty, Layout("top"));
        return card;
    }

    private Control BuildToolListBlockView()
    {
        var items = new ItemsControl { ItemTemplate = this.FindResource("CardLineTemplate") as IDataTemplate };
        items.ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 6 });
        items.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
        items.Bind(Layoutable.MarginProperty, Layout("top"));
        return items;
    }

    private Control BuildPillBlockView()
    {
        var items = new ItemsControl { ItemTemplate = this.FindResource("CardTextTemplate") as IDataTemplate };
        items.ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel { ItemSpacing = 6, LineSpacing = 6 });
        items.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
        items.Bind(Layoutable.MarginProperty, Layout("top"));
        return items;
    }

    private Control BuildDonutBlockView()
    {
        // The donut and its total share the fixed 120-wide first column. The legend takes the Auto
        // column.
        var grid = new Grid { Height = 120, HorizontalAlignment = HorizontalAlignment.Left, ColumnDefinitions = new ColumnDefinitions("120,Auto") };
        grid.Bind(Layoutable.MarginProperty, Layout("top"));
        var donut = new DonutChart();
        donut.Bind(DonutChart.SlicesProperty, new Binding("Slices"));
        grid.Children.Add(donut);
        var total = new TextBlock { FontSize = 20, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        total.Bind(TextBlock.TextProperty, new Binding("TotalText"));
        total.Bind(TextBlock.ForegroundProperty, total.GetResourceObservable("LanreraSystemLabelBrush"));
        // The total is added after the donut, so it draws on top of it, centred.
        grid.Children.Add(total);
        var legend = new ItemsControl
        {
            Margin = new Thickness(14, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            ItemTemplate = new FuncDataTemplate<Windows.Views.Insights.Charts.LegendEntry>((entry, _) =>
            {
                var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(0, 2) };
                // A null entry gets a dot with no fill.
                line.Children.Add(new Ellipse { Width = 6, Height = 6, VerticalAlignment = VerticalAlignment.Center, Fill = entry is null ? null : new SolidColorBrush(Color.FromUInt32(entry.Color)) });
                var text = new TextBlock { FontSize = 11, Text = entry?.Text };
                text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));
                line.Children.Add(text);
                return line;
            }),
        };
        Grid.SetColumn(legend, 1);
        legend.Bind(ItemsControl.ItemsSourceProperty, new Binding("Legend"));
        grid.Children.Add(legend);
        return grid;
    }

    // The headline builder takes no services; it looks its converter up on the application.
    private Control BuildHeadlineBlockView() => (Control)BlockTemplates.BuildHeadlineBlock(null!);
}
