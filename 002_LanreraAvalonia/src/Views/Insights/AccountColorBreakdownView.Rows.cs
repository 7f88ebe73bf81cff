using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Windows.Views.Insights;

namespace Lanrera.Avalonia.Views.Insights;

/// <summary>Row views of the breakdown tables that have no builder in the other parts of the view.</summary>
public partial class AccountColorBreakdownView : UserControl
{
    private static readonly Converters.ArgbBrushConverter RowArgbBrush = new();

    // Label, then one cell per column, each in its own colour and weight.
    private Control BuildCrossGridRow()
    {
        var row = new DockPanel { Margin = new Thickness(0, 2) };
        var label = new TextBlock { Width = 120, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };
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
