/*
 * Builds the control for one workflow node card from the editor view model. It looks up the node,
 * picks an accent colour for its type, and builds a header with the node's issues and a delete
 * action. It then fills a body with the module's settings, adds a calendar note for
 * calendar-propose nodes, and adds an output block at the foot. The output block subscribes to
 * GraphChanged while it is on screen and rebuilds its contents from a fresh node lookup each time.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Avalonia.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.Views.Workflow.NodeUI;
using Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.ViewModels;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;

/// <summary>
/// 기본 모듈 카드.
/// 헤더(아이콘·이름)는 <see cref="ModuleCardChrome.HeaderStrong"/>가 만들고, 가운데 영역은
/// <see cref="WorkflowModuleContent"/>가 모듈별로 채운다.
///
/// 본문 아래에는 <b>출력란</b>을 붙인다. 출력란은 스택 하나로 담아,
/// 그래프가 바뀌면 그 자리에서 다시 그린다.
/// </summary>
internal static class GenericModuleCard
{
    public static Control Build(string nodeId, WorkflowEditorViewModel vm, bool isSelected)
    {
        var node = vm.NodeFor(nodeId);
        // An unknown id yields an empty Border, so callers always get a control back.
        if (node is null) return new Border();

        string accent = ModuleCardChrome.AccentHex(
            WorkflowNodeTypeUI.ColorBrushKey(node.NodeType),
            WorkflowNodeTypeUI.ColorHex(node.NodeType));

        // Only the localized messages reach the header; the separate HasErrors flag tells the
        // header whether any of them are errors.
        var issues = vm.IssuesForNode(node.Id).Select(i => i.LocalizedMessage).ToList();

        var header = ModuleCardChrome.HeaderStrong(
            NodeIconGlyph.SymbolFor(node.NodeType),
            WorkflowNodeTypeUI.DisplayName(node.NodeType),
            accent,
            ModuleCardText.HeaderSubtitle(
                node, ModuleCardText.SourceNode(vm.Connections, vm.NodeFor, node.Id)),
            () => vm.DeleteNode(node.Id),
            issues,
            vm.HasErrors(node.Id));

        var body = new StackPanel { Margin = new Thickness(14, 8, 14, 8) };
        WorkflowModuleContent.FillGenericBody(body, nodeId, vm);
        // The note is appended after the generic body fills the panel, so it always sits at the
        // bottom of the body.
        if (ModuleCardText.IsCalendarPropose(node)) body.Children.Add(CalendarProposeNote(accent));

        var output = OutputBlock(vm, nodeId, node, accent);

        return ModuleCardChrome.Card(
            accent, isSelected, header, body, output,
            sizeKey: ModuleCardChrome.SizeKey(vm.Workflow.Id, node.Id));
    }

    /// <summary>The output block at the foot of a node card, redrawn in place when the graph changes.</summary>
    internal static Control OutputBlock(WorkflowEditorViewModel vm, string nodeId, WorkflowNode node, string accent)
    {
        // 출력란 — 모든 노드 카드의 말단에 둔다.
        var outStack = new StackPanel();
        // The first fill uses the node passed in; later redraws look the node up again by id so
        // they see the current graph.
        ModuleOutputSection.FillContent(outStack, ModuleOutputSpec.Describe(node), accent);

        // 그래프가 바뀌면 출력란을 다시 그린다.
        void Redraw()
        {
            var refreshed = vm.NodeFor(nodeId);
            // If the node has been removed, the previous output stays as it is rather than being
            // cleared.
            if (refreshed is null) return;
            outStack.Children.Clear();
            ModuleOutputSection.FillContent(outStack, ModuleOutputSpec.Describe(refreshed), accent);
        }

        // 다시 그림은 출력란이 화면 트리에 붙어 있는 동안에만 구독한다.
        outStack.AttachedToVisualTree += (_, _) =>
        {
            // Removing before adding keeps one subscription even if the block is attached several
            // times. This works because both lines build equal delegates from the same local
            // function and closure.
            vm.GraphChanged -= Redraw;
            vm.GraphChanged += Redraw;
        };
        // Unsubscribing on detach stops the view model's event from holding on to, and redrawing,
        // an off-screen panel.
        outStack.DetachedFromVisualTree += (_, _) => vm.GraphChanged -= Redraw;
        var output = ModuleCardChrome.OutputContainer(accent, outStack, new Thickness(14, 10, 14, 12));
        return output;
    }

    private static Control CalendarProposeNote(string accent)
    {
        var box = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8),
            Margin = new Thickness(0, 4, 0, 0),
            Background = NodeSettingsBuilder.HexBrush(ModuleCardChrome.WithAlpha(accent, 13))
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new SymbolIcon
        {
            Symbol = "calendar.badge.plus",
            Weight = SymbolWeight.Semibold,
            FallbackData = ModuleCardChrome.Fallback("calendar.badge.plus"),
            FallbackSize = 13,
            PointSize = 11,
            Margin = new Thickness(0, 0, 6, 0),
            Brush = NodeSettingsBuilder.HexBrush(accent),
            VerticalAlignment = VerticalAlignment.Center
        });
        row.Children.Add(new KoreanTextBlock
        {
            Text = WorkflowLocalizer.L("wf.module.calendarPropose.commitNote"),
            FontSize = 10,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 250
        });
        box.Child = row;
        return box;
    }
}
