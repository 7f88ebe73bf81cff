/*
 * Builds the mail classify module card. Build hands BuildCard to ModuleHost.Create. BuildCard lays
 * the scope's action toggles out two per row, then adds a labels area below them. Each toggle cell
 * flips its toggle when pressed, and the labels area opens MailLabelPickerView on a left-button
 * release. Both share one look: a tinted background with coloured icon and text when the toggle is
 * on or labels exist, and the secondary label colour otherwise.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Windows.Views.Workflow.ViewModels;

namespace Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;

/// <summary>
/// mailClassify 模块视图 —— 动作开关两列排布（StackPanel，Spacing=4），
/// 标签区在其下，整块可点开标签选择器。
/// </summary>
internal static class MailClassifyModuleView
{
    public static Control Build(string nodeId, WorkflowEditorViewModel vm, bool isSelected)
        => ModuleHost.Create(nodeId, vm, isSelected, BuildCard);

    private static Control BuildCard(ModuleEditScope ctx, bool isSelected)
    {
        IReadOnlyList<ModuleEditScope.MailEditActionToggle> toggles = ctx.MailEditActionToggles;
        var content = new StackPanel { Spacing = 4, Margin = new Thickness(12, 8, 12, 8) };

        var actions = ModuleCardBits.Part(new StackPanel { Spacing = 4 }, "actionMailClassify.actions");
        content.Children.Add(actions);
        // Steps by two to pair toggles. For example, with 5 toggles the rows hold (0,1), (2,3) and
        // (4); the last toggle has no partner.
        for (int i = 0; i < toggles.Count; i += 2)
        {
            bool paired = i + 1 < toggles.Count;
            // Two equal star columns sit either side of a fixed 4 px gutter, so cells go in
            // columns 0 and 2.
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,4,*") };
            Control left = ActionCell(toggles[i]);
            Grid.SetColumn(left, 0);
            // An unpaired last cell spans all three columns and fills the full row width instead
            // of half of it.
            if (!paired) Grid.SetColumnSpan(left, 3);
            row.Children.Add(left);
            if (paired)
            {
                Control right = ActionCell(toggles[i + 1]);
                Grid.SetColumn(right, 2);
                row.Children.Add(right);
            }
            actions.Children.Add(row);
        }

        content.Children.Add(ModuleCardBits.Part(LabelsRow(ctx.MailClassifyLabels), "actionMailClassify.labels"));
        return ModuleCardBits.Shell(ctx, isSelected, content);
    }

    /// <summary>标签行：状态色标识 + 摘要，整块可点唤起标签选择器。</summary>
    private static Control LabelsRow(MailClassifyLabelsViewModel labels)
    {
        // The brush is looked up by the scope's colour key. Its colour falls back to gray when the
        // lookup gives no solid brush, and that colour feeds the tinted background below.
        ISolidColorBrush? rowBrush = NodeSettingsBuilder.Brush(labels.RowColorKey, null);
        Color rowColor = (rowBrush as ISolidColorBrush)?.Color ?? Colors.Gray;
        bool has = labels.HasAny;
        // With labels, the icon and text use the row colour; with none, they use the secondary
        // label brush.
        ISolidColorBrush textBrush = has ? rowBrush! : NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null);

        var curRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        curRow.Children.Add(new SymbolIcon
        {
            Symbol = labels.RowSymbol,
            PointSize = 9,
            FallbackSize = 11,
            Brush = textBrush,
            FallbackData = ModuleCardChrome.Fallback(labels.RowSymbol),
            VerticalAlignment = VerticalAlignment.Center
        });
        curRow.Children.Add(new TextBlock
        {
            Text = labels.RowLabel,
            FontSize = 9,
            FontWeight = FontWeight.Medium,
            Foreground = textBrush,
            VerticalAlignment = VerticalAlignment.Center
        });
        // When labels exist, the background is the row colour at alpha 38 of 255, about 15%
        // opacity; otherwise the label brush is tinted at 0.04. The hand cursor marks the block as
        // clickable.
        var panel = new Border
        {
            Padding = new Thickness(0, 6, 0, 6),
            CornerRadius = new CornerRadius(6),
            Background = has
                ? new SolidColorBrush(Color.FromArgb(38, rowColor.R, rowColor.G, rowColor.B))
                : ModuleCardBits.Tint(NodeSettingsBuilder.Brush("LanreraSystemLabelBrush", null), 0.04),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = curRow
        };

        // The transparent background makes the whole stack hit-testable, including the gaps
        // between chips, so a click anywhere in it reaches the handlers below.
        var stack = new StackPanel { Spacing = 4, Background = Brushes.Transparent };
        stack.Children.Add(panel);
        // The chips row is added only when labels exist. The WrapPanel flows the chips onto new
        // lines with 4 px spacing.
        if (has)
        {
            var chipsRow = new WrapPanel { ItemSpacing = 4, LineSpacing = 4 };
            foreach (MailLabelChip chip in labels.Chips)
                chipsRow.Children.Add(Chip(chip));
            stack.Children.Add(chipsRow);
        }

        // The press is marked handled so it does not bubble to ancestors. The picker opens on
        // release, and only when the press started with the left button.
        stack.PointerPressed += (_, e) => e.Handled = true;
        stack.PointerReleased += (_, e) =>
        {
            e.Handled = true;
            if (e.InitialPressMouseButton == MouseButton.Left)
                MailLabelPickerView.Present(stack, labels);
        };
        return stack;
    }

    private static Control Chip(MailLabelChip chip)
    {
        var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // The colour dot appears only when the chip carries an ARGB value, which Color.FromUInt32
        // reads as 0xAARRGGBB.
        if (chip.ColorArgb is uint argb)
        {
            inner.Children.Add(new Border
            {
                Width = 6,
                Height = 6,
                CornerRadius = new CornerRadius(3),
                VerticalAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(Color.FromUInt32(argb))
            });
        }
        inner.Children.Add(new TextBlock
        {
            Text = chip.Name,
            FontSize = 9,
            FontWeight = FontWeight.Medium,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemLabelBrush", null),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 140
        });
        return new Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(7, 3, 7, 3),
            Background = ModuleCardBits.Tint(NodeSettingsBuilder.Brush("LanreraSystemLabelBrush", null), 0.06),
            Child = inner
        };
    }

    private static Control ActionCell(ModuleEditScope.MailEditActionToggle a)
    {
        ISolidColorBrush? brush = NodeSettingsBuilder.Brush(a.ColorKey, null);
        Color c = (brush as ISolidColorBrush)?.Color ?? Colors.Gray;
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Uses the same on/off colour rule as the labels row, keyed on the toggle's IsOn.
        ISolidColorBrush text = a.IsOn ? brush! : NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null);
        row.Children.Add(new SymbolIcon
        {
            Symbol = a.Symbol,
            PointSize = 9,
            FallbackSize = 11,
            Brush = text,
            VerticalAlignment = VerticalAlignment.Center
        });
        row.Children.Add(new TextBlock
        {
            Text = a.Label,
            FontSize = 9,
            FontWeight = FontWeight.Medium,
            Foreground = text,
            VerticalAlignment = VerticalAlignment.Center
        });
        var cell = new Border
        {
            Padding = new Thickness(0, 6, 0, 6),
            CornerRadius = new CornerRadius(6),
            Background = a.IsOn
                ? new SolidColorBrush(Color.FromArgb(38, c.R, c.G, c.B))
                : ModuleCardBits.Tint(NodeSettingsBuilder.Brush("LanreraSystemLabelBrush", null), 0.04),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = row
        };
        // The toggle flips on press rather than release. Both events are marked handled, so
        // neither reaches ancestor controls.
        cell.PointerPressed += (_, e) =>
        {
            e.Handled = true;
            a.Toggle();
        };
        cell.PointerReleased += (_, e) => e.Handled = true;
        return cell;
    }
}
