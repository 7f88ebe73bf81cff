/*
 * Builds the canvas card for a workflow's end node: a header with an automation-status chip, a
 * tinted info box, a one-line summary of the connected action flow, and an output footer. Build
 * looks up the node and takes one badge from EndModuleSummary.Automation. That badge's icon,
 * label, colour and description fill all three badge spots, and the parts go to
 * ModuleCardChrome.Card. FlowSummary lays out the flow chips in FitRow, a panel that computes each
 * child's width in MeasureOverride, keeps the widths in a field, and reuses them in
 * ArrangeOverride.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Avalonia.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.ViewModels;

namespace Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;

/// <summary>종료 노드 카드 — 이 경로의 자동화 상태와 연결된 흐름, (시작+종료) Output 컨테이너.</summary>
internal static class EndModuleView
{
    public static Control Build(string nodeId, WorkflowEditorViewModel vm, bool isSelected)
    {
        var node = vm.NodeFor(nodeId);
        // An unknown node id yields an empty Border instead of a card, so the canvas gets no card
        // for it.
        if (node is null) return new Border();
        string accent = ModuleCardChrome.AccentHex(WorkflowNodeTypeUI.ColorBrushKey(node.NodeType), WorkflowNodeTypeUI.ColorHex(node.NodeType));
        // This single badge supplies the header chip, the info box and the output label, so all
        // three always show the same state and colour.
        var badge = EndModuleSummary.Automation(vm);

        // 우측 상단 자동화 상태 뱃지
        var badgeRow = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal };
        badgeRow.Children.Add(new SymbolIcon { Symbol = badge.Icon, Weight = SymbolWeight.Regular, FallbackData = ModuleCardChrome.Fallback(badge.Icon), FallbackSize = 11, PointSize = 9, Margin = new Thickness(0, 0, 4, 0), Brush = NodeSettingsBuilder.HexBrush(badge.ColorHex), VerticalAlignment = VerticalAlignment.Center });
        badgeRow.Children.Add(new TextBlock { Text = badge.Label, FontSize = 10, FontWeight = FontWeight.SemiBold, Foreground = NodeSettingsBuilder.HexBrush(badge.ColorHex), VerticalAlignment = VerticalAlignment.Center });
        var badgeChip = new Border { Background = NodeSettingsBuilder.HexBrush(ModuleCardChrome.WithAlpha(badge.ColorHex, 31)), CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 4, 8, 4), VerticalAlignment = VerticalAlignment.Center, Child = badgeRow };
        var headerControl = ModuleCardChrome.HeaderSubtle(accent, "flag.checkered", WorkflowLocalizer.L("wf.module.end.title"), badgeChip);

        var content = new StackPanel { Margin = new Thickness(16) };

        // ① 워크플로우 완료 정보
        var infoInner = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal };
        infoInner.Children.Add(new SymbolIcon { Symbol = badge.Icon, Weight = SymbolWeight.Regular, FallbackData = ModuleCardChrome.Fallback(badge.Icon), FallbackSize = 16, PointSize = 14, Margin = new Thickness(0, 0, 8, 0), Brush = NodeSettingsBuilder.HexBrush(badge.ColorHex), VerticalAlignment = VerticalAlignment.Top });
        infoInner.Children.Add(new KoreanTextBlock { Text = badge.Description, FontSize = 12, Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), TextWrapping = TextWrapping.Wrap, MaxWidth = 240 });
        content.Children.Add(ModuleCardBits.Part(new Border { Background = NodeSettingsBuilder.HexBrush(ModuleCardChrome.WithAlpha(badge.ColorHex, 15)), CornerRadius = new CornerRadius(8), Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 12), Child = infoInner }, "end.info"));

        // ② 연결된 액션 흐름 — 카드 폭에 맞춰 칸을 나눠 채우고, 카드보다 넓을 때만 넘친 부분을 생략
        content.Children.Add(ModuleCardBits.Part(FlowSummary(EndModuleSummary.FlowPath(vm)), "end.path"));

        // Output 컨테이너 — 시작+종료
        var labelRow = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        labelRow.Children.Add(new SymbolIcon { Symbol = badge.Icon, Weight = SymbolWeight.Regular, FallbackData = ModuleCardChrome.Fallback(badge.Icon), FallbackSize = 12, PointSize = 10, Margin = new Thickness(0, 0, 8, 0), Brush = NodeSettingsBuilder.HexBrush(badge.ColorHex), VerticalAlignment = VerticalAlignment.Center });
        labelRow.Children.Add(new TextBlock { Text = badge.Label, FontSize = 10, FontWeight = FontWeight.SemiBold, Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), VerticalAlignment = VerticalAlignment.Center });
        var outBar = new StackPanel();
        outBar.Children.Add(labelRow);
        outBar.Children.Add(new TextBlock { Text = WorkflowLocalizer.L("wf.module.end.workflowEnd"), FontSize = 11, Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), Opacity = 0.8 });
        var output = ModuleCardChrome.OutputContainer(badge.ColorHex, outBar);

        // The size key combines the workflow id and node id, so the same node id in different
        // workflows gets different keys.
        return ModuleCardChrome.Card(accent, isSelected, headerControl, content, output, ModuleCardChrome.SizeKey(vm.Workflow.Id, node.Id));
    }

    // ── 연결된 액션 흐름 (카드 폭에 맞춰 조절하는 한 줄: 좁으면 폭 확보 → 부족하면 생략) ──
    private static Control FlowSummary(IReadOnlyList<FlowChip> actionNodes)
    {
        var panel = new StackPanel();
        // With no actions the panel has no caption and no row, so the path section takes no
        // height.
        if (actionNodes.Count == 0) return panel;

        panel.Children.Add(new TextBlock { Text = WorkflowLocalizer.L("wf.module.end.workflowPath"), FontSize = 10, FontWeight = FontWeight.SemiBold, Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), Margin = new Thickness(0, 0, 0, 6) });

        var row = new FitRow { Spacing = 4 };
        foreach (var n in actionNodes.Take(5))
        {
            string col = n.ColorHex;
            var stack = new DockPanel();
            var icon = new SymbolIcon { Symbol = n.Symbol, PointSize = 9, FallbackSize = 11, Weight = SymbolWeight.Regular, Margin = new Thickness(0, 0, 3, 0), Brush = NodeSettingsBuilder.HexBrush(col), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(icon, global::Avalonia.Controls.Dock.Left);
            stack.Children.Add(icon);
            // The text is the DockPanel's last child, so it fills the width left after the icon,
            // and CharacterEllipsis trims it when FitRow gives the chip less than its natural
            // width.
            stack.Children.Add(new TextBlock { Text = n.Name, FontSize = 9, Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            row.Children.Add(new Border { CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 3, 6, 3), Background = NodeSettingsBuilder.HexBrush(ModuleCardChrome.WithAlpha(col, 20)), Child = stack });
        }
        if (actionNodes.Count > 5)
            row.Children.Add(new TextBlock { Text = $"+{actionNodes.Count - 5}", FontSize = 9, Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), VerticalAlignment = VerticalAlignment.Center });

        panel.Children.Add(row);
        return panel;
    }

    /// <summary>
    /// 가로 한 줄 — 폭이 충분하면 각 칩을 원래 폭대로 두고,
    /// 넘칠 때만 좁은 칩부터 남은 폭을 고르게 나눠 주어 넘치는 글자는 생략(...).
    /// </summary>
    private sealed class FitRow : Panel
    {
        /// <summary>
        /// Holds the widths chosen in the last MeasureOverride; ArrangeOverride reads them, so it
        /// depends on measure having run first.
        /// </summary>
        private double[] _widths = Array.Empty<double>();
        public double Spacing { get; set; }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Hidden children are skipped here and in ArrangeOverride alike, so both methods index
            // the same list.
            var kids = Children.Where(c => c.IsVisible).ToList();
            var ideal = new double[kids.Count];
            for (int i = 0; i < kids.Count; i++)
            {
                // An infinite width gives each child's natural, untrimmed width.
                kids[i].Measure(new Size(double.PositiveInfinity, availableSize.Height));
                ideal[i] = kids[i].DesiredSize.Width;
            }
            double gaps = Spacing * Math.Max(0, kids.Count - 1);
            _widths = (double[])ideal.Clone();
            // 폭이 부족할 때만 줄인다 — 폭이 넉넉하면 원래 폭 그대로 둔다.
            if (!double.IsInfinity(availableSize.Width) && ideal.Sum() + gaps > availableSize.Width)
            {
                // If the gaps alone exceed the width, the budget clamps to zero and every child
                // gets zero width.
                double budget = Math.Max(0, availableSize.Width - gaps);
                int n = kids.Count;
                // Narrowest first, each child gets at most an equal share of the remaining budget,
                // and any unused share passes to the wider ones. For example, with width 200,
                // spacing 4 and natural widths 30, 90 and 120, the gaps take 8, leaving 192. The
                // 30 child keeps 30, leaving 162 for two, 81 each. The 90 child gets 81, and the
                // 120 child gets the last 81, for 200 in all.
                foreach (int i in Enumerable.Range(0, kids.Count).OrderBy(k => ideal[k]))
                {
                    double fair = budget / n;
                    double give = Math.Min(ideal[i], fair);
                    _widths[i] = give;
                    budget -= give;
                    n--;
                }
            }
            double h = 0;
            for (int i = 0; i < kids.Count; i++)
            {
                // Measuring again at the assigned width lets trimmed text report its height, and
                // the tallest child sets the row height.
                kids[i].Measure(new Size(_widths[i], availableSize.Height));
                h = Math.Max(h, kids[i].DesiredSize.Height);
            }
            return new Size(_widths.Sum() + gaps, h);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var kids = Children.Where(c => c.IsVisible).ToList();
            double x = 0;
            // The length check stops the loop if the visible children outnumber the widths stored
            // by the last measure.
            for (int i = 0; i < kids.Count && i < _widths.Length; i++)
            {
                double h = kids[i].DesiredSize.Height;
                // Each child keeps its measured height and is centred vertically in the final row
                // height.
                kids[i].Arrange(new Rect(x, (finalSize.Height - h) / 2, _widths[i], h));
                x += _widths[i] + Spacing;
            }
            return finalSize;
        }
    }
}
