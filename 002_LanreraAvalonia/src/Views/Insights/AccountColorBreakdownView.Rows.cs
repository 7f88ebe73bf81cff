using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Lanrera.Avalonia.Views.Insights.Charts;
using Avalonia.Media;
using Lanrera.Windows.Views.Insights;

namespace Lanrera.Avalonia.Views.Insights;

/// <summary>Row views of the breakdown tables that have no builder in the other parts of the view.</summary>
public partial class AccountColorBreakdownView : UserControl
{
    private static readonly Converters.ArgbBrushConverter RowArgbBrush = new();

    // Content of a row control of the markup for the item it shows; null for an item it does not show.
    internal Control? BuildRowContent(BreakdownRow row, object? item) => (row, item) switch
    {
        (CategoryBarRow, CategoryShareRowVm) => BuildCategoryShareRow(),
        (CategoryBarRow, AutoRatioRowVm) => CreateRatioRowTemplate().Build(item),
        (CategoryBarHeaderRow, AutoMailAccountVm) => CreateAccountHeaderTemplate().Build(item),
        (CrossGridRow, CrossGridVm) => BuildBreakdownSection(),
        (CrossGridRow, CrossGridRowVm) => CreateCrossGridRowTemplate().Build(item),
        (AutoMailAccountRow, AutoMailAccountVm) => (this.FindResource("AcbAccountColumnTemplate") as IDataTemplate)?.Build(item),
        (AfterHoursTableBody, AfterHoursTableVm) => BuildAccountSection(),
        _ => null,
    };

    // Category name, count and percent on one line, the per-account stacked bar under it.
    private Control BuildCategoryShareRow() => new StackPanel
    {
        Margin = new Thickness(0, 0, 0, 6),
        Children =
        {
            new DockPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        [DockPanel.DockProperty] = Dock.Right,
                        [!TextBlock.TextProperty] = new Binding(nameof(CategoryShareRowVm.PercentText)),
                        FontSize = 12,
                        FontWeight = FontWeight.Bold,
                        [!TextBlock.ForegroundProperty] = this.GetResourceObservable("LanreraTextBrush").ToBinding(),
                        Margin = new Thickness(8, 0, 0, 0),
                    },
                    new TextBlock
                    {
                        [DockPanel.DockProperty] = Dock.Right,
                        [!TextBlock.TextProperty] = new Binding(nameof(CategoryShareRowVm.CountText)),
                        FontSize = 12,
                        [!TextBlock.ForegroundProperty] = this.GetResourceObservable("LanreraSystemSecondaryLabelBrush").ToBinding(),
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding(nameof(CategoryShareRowVm.Label)),
                        FontSize = 12,
                        FontWeight = FontWeight.Medium,
                        [!TextBlock.ForegroundProperty] = this.GetResourceObservable("LanreraTextBrush").ToBinding(),
                    },
                },
            },
            new StackedBar
            {
                Height = 10,
                Margin = new Thickness(0, 4, 0, 0),
                [!StackedBar.SegmentsProperty] = new Binding(nameof(CategoryShareRowVm.Segments)),
            },
        },
    };

    // Label, then one cell per column, each in its own colour and weight.
    private Control BuildCrossGridRow()
    {
        var row = new DockPanel { Margin = new Thickness(0, 2) };
        var label = new TextBlock { Width = 55, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };
        DockPanel.SetDock(label, Dock.Left);
        label.Bind(TextBlock.TextProperty, new Binding(nameof(CrossGridRowVm.Label)));
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("LanreraSystemLabelBrush"));
        row.Children.Add(label);
        var cells = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new UniformGrid { Rows = 1 }),
            ItemTemplate = new FuncDataTemplate<GridCellVm>((cell, _) => new TextBlock
            {
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Right,
                Text = cell?.Text,
                FontWeight = cell?.Bold == true ? FontWeight.SemiBold : FontWeight.Normal,
                Foreground = cell is null ? null : new SolidColorBrush(Color.FromUInt32(cell.Brush)),
            }),
        };
        cells.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(CrossGridRowVm.Cells)));
        row.Children.Add(cells);
        return row;
    }

    // Label, work-hours, after-hours, total, ratio (coloured); Bold rows are totals.
    private Control BuildAfterHoursRow()
    {
        var grid = new Grid { ColumnDefinitions = CreateColumns(), Margin = new Thickness(0, 2) };
        string[] paths = [nameof(AfterHoursRowVm.Label), nameof(AfterHoursRowVm.WorkText), nameof(AfterHoursRowVm.AfterText), nameof(AfterHoursRowVm.TotalText), nameof(AfterHoursRowVm.RatioText)];
        for (int i = 0; i < paths.Length; i++)
        {
            var text = new TextBlock { FontSize = 11, HorizontalAlignment = i == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right, TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(text, i);
            text.Bind(TextBlock.TextProperty, new Binding(paths[i]));
            text.Bind(TextBlock.FontWeightProperty, new Binding(nameof(AfterHoursRowVm.Bold)) { Converter = new global::Avalonia.Data.Converters.FuncValueConverter<bool, FontWeight>(b => b ? FontWeight.SemiBold : FontWeight.Normal) });
            if (i == paths.Length - 1)
                text.Bind(TextBlock.ForegroundProperty, new Binding(nameof(AfterHoursRowVm.RatioArgb)) { Converter = RowArgbBrush });
            else
                text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("LanreraSystemLabelBrush"));
            grid.Children.Add(text);
        }
        return grid;
    }
}

/// <summary>A row control of the breakdown markup: its content is built by the view for the item it shows.</summary>
public abstract class BreakdownRow : Border
{
    private Type? _builtFor;

    protected override void OnAttachedToLogicalTree(LogicalTreeAttachmentEventArgs e)
    {
        base.OnAttachedToLogicalTree(e);
        Rebuild();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        Rebuild();
    }

    // Bindings inside the content follow the item, so the content is built again only when the kind of item changes.
    private void Rebuild()
    {
        var view = this.FindLogicalAncestorOfType<AccountColorBreakdownView>();
        if (view is null || DataContext?.GetType() == _builtFor) return;
        _builtFor = DataContext?.GetType();
        Child = view.BuildRowContent(this, DataContext);
    }
}

/// <summary>A category row: share of all mail (<see cref="CategoryShareRowVm"/>) or automated ratio (<see cref="AutoRatioRowVm"/>).</summary>
public sealed class CategoryBarRow : BreakdownRow;

/// <summary>Column labels above an account's automated-ratio rows.</summary>
public sealed class CategoryBarHeaderRow : BreakdownRow;

/// <summary>A weekday × time table (<see cref="CrossGridVm"/>) or one of its rows (<see cref="CrossGridRowVm"/>).</summary>
public sealed class CrossGridRow : BreakdownRow;

/// <summary>One account's automated-mail tables.</summary>
public sealed class AutoMailAccountRow : BreakdownRow;

/// <summary>One after-hours table (all accounts or one account).</summary>
public sealed class AfterHoursTableBody : BreakdownRow;

/// <summary>Legend panel: entries of equal width, wrapping onto more lines when they do not fit.</summary>
public sealed class FlowWrapPanel : WrapPanel;
