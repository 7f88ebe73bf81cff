/*
 * Builds the Avalonia detail card for a filter node in the workflow editor. Build passes BuildCard
 * to ModuleHost.Create, which supplies the ModuleEditScope that every section builder reads from
 * and writes through. BuildCard reads the AI and rule flags once and hands them to the section
 * builders, so the sections drawn in one pass agree on the same state. In repeat-count mode the
 * body holds only the count input; otherwise it stacks AI, rules and summary sections, with the
 * mode selector passed as the sticky part and two branch rows as the output. Tap handlers capture
 * values read at build time, such as the current flags, so the card depends on being rebuilt after
 * a change to show it and to toggle correctly again.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Avalonia.Views.Workflow.Components;
using Lanrera.Avalonia.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;

/// <summary>
/// Filter 模块详情视图：顶部模式选择器，AI 条件、规则条件与总结（或计数模式下的次数输入），以及通过/不通过两个输出分支。
/// </summary>
internal static class FilterModuleView
{
    /// <summary>
    /// Entry point for the view: it builds nothing itself and passes the node id, view model,
    /// selection flag and BuildCard as the card factory to ModuleHost.Create.
    /// </summary>
    public static Control Build(string nodeId, Lanrera.Windows.Views.Workflow.ViewModels.WorkflowEditorViewModel vm, bool isSelected)
        => ModuleHost.Create(nodeId, vm, isSelected, BuildCard);

    /// <summary>
    /// Assembles header, body, branch output and sticky mode selector into one card through
    /// ModuleCardChrome.Card.
    /// </summary>
    private static Control BuildCard(ModuleEditScope ctx, bool isSelected)
    {
        var node = ctx.Node;
        string accent = ModuleCardChrome.AccentHex(ctx);
        // Both flags are read once here and passed down, so the AI section, rules section and
        // summary see the same values during this build.
        bool aiEnabled = NodeSettingsAssist.HasAiFilter(ctx.Inner);
        bool rulesEnabled = NodeSettingsAssist.HasRuleFilter(ctx.Inner);
        // The delete callback captures the node and removes it by id through the view model.
        var header = ModuleCardChrome.HeaderStrong(ctx.TypeSymbol, ctx.TypeName, accent, ctx.FilterSubtitle, () => ctx.Vm.DeleteNode(node.Id));

        var section = new StackPanel();
        // In repeat-count mode the AI, rules and summary sections are not built at all, so their
        // settings stay as stored but are hidden.
        if (ctx.FilterIsRepeatCount)
            section.Children.Add(CountInputSection(ctx, accent));
        else
        {
            // AI → 分割线 → 规则 → 分割线 → 总结
            section.Children.Add(ModuleCardBits.Part(AiToggleSection(ctx, accent, aiEnabled), "actionFilter.ai"));
            section.Children.Add(ModuleCardChrome.Divider());
            section.Children.Add(ModuleCardBits.Part(RulesToggleSection(ctx, accent, rulesEnabled), "actionFilter.rules"));
            section.Children.Add(ModuleCardChrome.Divider());
            section.Children.Add(ModuleCardBits.Part(SummarySection(ctx, accent, aiEnabled, rulesEnabled), "actionFilter.summary"));
        }
        // The pass/fail branch rows are built in both modes.
        var outputSection = BranchOutputSection(ctx);

        // The size key combines workflow id and node id, so each node in each workflow gets its
        // own key.
        return ModuleCardChrome.Card(accent, isSelected, header, section, outputSection,
            ModuleCardChrome.SizeKey(ctx.Vm.Workflow.Id, node.Id),
            frameMaxWidth: true,
            sticky: ModuleCardBits.Part(ModeSelectorSection(ctx, accent), "actionFilter.mode"));
    }

    /// <summary>
    /// Lays the mode buttons into a five-column grid: three equal star columns for buttons with
    /// 6-pixel gap columns between them.
    /// </summary>
    private static Control ModeSelectorSection(ModuleEditScope ctx, string accent)
    {
        var modes = ctx.FilterModes;
        var grid = new Grid
        {
            Margin = new Thickness(12, 8, 12, 8),
            ColumnDefinitions = new ColumnDefinitions("*,6,*,6,*")
        };
        for (int i = 0; i < modes.Count; i++)
        {
            // Button i goes to column i * 2, skipping the gap columns; for example the second mode
            // (i = 1) lands in column 2.
            var btn = ModeButton(modes[i], accent);
            Grid.SetColumn(btn, i * 2);
            grid.Children.Add(btn);
        }

        return grid;
    }

    /// <summary>
    /// Draws one mode option as an icon, optional description and label, with a separate highlight
    /// ring when the option is selected.
    /// </summary>
    private static Control ModeButton(NodeOption o, string accent)
    {
        // One stroke brush, accent when selected and secondary label colour otherwise, is shared
        // by the icon, description and label so all three change together.
        var stroke = o.IsSelected ? NodeSettingsBuilder.HexBrush(accent) : NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush");
        var text = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 1, HorizontalAlignment = HorizontalAlignment.Center };
        text.Children.Add(new SymbolIcon { Symbol = o.Icon, PointSize = 13, Weight = SymbolWeight.Semibold, FallbackData = ModuleCardChrome.Fallback(o.Icon), FallbackSize = 15, Brush = stroke, VerticalAlignment = VerticalAlignment.Center });
        // The description text block is only added when the option has a non-empty description;
        // otherwise the top row holds the icon alone.
        if (!string.IsNullOrEmpty(o.Description))
            text.Children.Add(new TextBlock { Text = o.Description, FontSize = 10, FontWeight = FontWeight.Black, Foreground = stroke, VerticalAlignment = VerticalAlignment.Center });
        // 图标 + 描述在上，标题在下
        var content = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        content.Children.Add(text);
        content.Children.Add(new TextBlock { Text = o.Label, FontSize = 9, FontWeight = o.IsSelected ? FontWeight.SemiBold : FontWeight.Regular, Foreground = stroke, HorizontalAlignment = HorizontalAlignment.Center });

        // Selected options get an accent-tinted background from WithAlpha; unselected ones use the
        // shared tertiary fill.
        var button = new Border
        {
            Height = 42, CornerRadius = new CornerRadius(8),
            Background = o.IsSelected ? NodeSettingsBuilder.HexBrush(ModuleCardChrome.WithAlpha(accent, 31)) : ModuleCardChrome.FillTertiary(),
            Cursor = NodeSettingsBuilder.Hand,
            Child = content
        };
        // 选中时叠加强调色描边(1.5)
        var container = new Grid { Children = { button } };
        // The ring is a second border laid over the button in the same grid cell. A margin of
        // -0.75 (half the 1.5 stroke) pushes it outward so the stroke straddles the button edge,
        // and the radius 8.75 keeps its curve concentric with the button's radius of 8. It ignores
        // hit testing so taps still reach the button underneath.
        if (o.IsSelected)
            container.Children.Add(new Border
            {
                Margin = new Thickness(-0.75),
                CornerRadius = new CornerRadius(8.75),
                BorderThickness = new Thickness(1.5),
                BorderBrush = NodeSettingsBuilder.HexBrush(ModuleCardChrome.WithAlpha(accent, 140)),
                IsHitTestVisible = false
            });
        // The tap handler sits on the inner button, not the container; applying the option is left
        // entirely to NodeOption.Apply.
        button.Tapped += (_, _) => o.Apply();
        return container;
    }

    /// <summary>
    /// Builds the repeat-count editor: a title row, an editable count with a stepper and unit
    /// label, and a help line.
    /// </summary>
    private static Control CountInputSection(ModuleEditScope ctx, string accent)
    {
        // 行 1：标题行（编号图标 + 循环次数标签）
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        titleRow.Children.Add(ModuleCardBits.Icon("number", 11, NodeSettingsBuilder.HexBrush(accent)));
        titleRow.Children.Add(new TextBlock { Text = WorkflowLocalizer.L("wf.module.filter.loopCount"), FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = NodeSettingsBuilder.Brush("LanreraSystemLabelBrush"), VerticalAlignment = VerticalAlignment.Center });
        var section = new StackPanel { Spacing = 10, Margin = new Thickness(12) };
        section.Children.Add(titleRow);

        // 行 2：可编辑次数 + 数字 Stepper + "次"
        var countRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The field starts from the stored loop count formatted with the invariant culture,
        // matching the invariant parse used when it is committed.
        var field = new TextBox
        {
            Text = ctx.FilterLoopCount.ToString(CultureInfo.InvariantCulture),
            Width = 72, VerticalContentAlignment = VerticalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        // Commits whatever text is in the field. Text that does not parse as an integer (empty,
        // letters, or a value outside int range) falls back to 1. No range check happens here:
        // "-3" parses and is passed on as -3, leaving any limits to SetFilterLoopCount.
        void CommitCount()
        {
            int n = int.TryParse(field.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 1;
            ctx.SetFilterLoopCount(n);
        }
        // The count commits on focus loss and on Enter; pressing Enter and then leaving the field
        // calls SetFilterLoopCount twice with the same value.
        field.LostFocus += (_, _) => CommitCount();
        field.KeyDown += (_, e) => { if (e.Key == Key.Enter) CommitCount(); };
        countRow.Children.Add(field);
        // The stepper works from ctx.FilterLoopCount, not the field's text, so an uncommitted
        // typed value is ignored: with 3 stored and 7 typed but not committed, plus sets 4.
        countRow.Children.Add(ModuleCardBits.Stepper(
            () => ctx.SetFilterLoopCount(ctx.FilterLoopCount + 1),
            () => ctx.SetFilterLoopCount(ctx.FilterLoopCount - 1)));
        countRow.Children.Add(new TextBlock { Text = WorkflowLocalizer.L("wf.module.filter.times"), FontSize = 11, Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), VerticalAlignment = VerticalAlignment.Center });
        section.Children.Add(countRow);

        // 说明行：info.circle + 帮助文字，整体 opacity 0.8
        var help = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, Opacity = 0.8 };
        help.Children.Add(ModuleCardBits.Icon("info.circle", 9, NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush")));
        help.Children.Add(new KoreanTextBlock { Text = WorkflowLocalizer.L("wf.module.filter.repeatCountHelp"), FontSize = 9, LineHeight = 11, Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        section.Children.Add(help);
        return section;
    }

    /// <summary>
    /// Writes both filter flags in one call; each caller passes the current value of the other flag
    /// so that only one of them changes.
    /// </summary>
    private static void SetFilterType(ModuleEditScope ctx, bool ai, bool rules) => NodeSettingsAssist.SetFilterMode(ctx.Inner, ai, rules);

    /// <summary>
    /// Builds the AI condition block: a tappable header with a switch and, only while enabled, the
    /// prompt editor and suggestion chips.
    /// </summary>
    private static Control AiToggleSection(ModuleEditScope ctx, string accent, bool enabled)
    {
        var config = ctx.Node.Config;
        // The rule flag is read here so that tapping the AI header keeps the rule setting as it
        // is.
        bool rulesEnabled = NodeSettingsAssist.HasRuleFilter(ctx.Inner);
        var stack = new StackPanel();
        var header = new DockPanel();
        // The switch reflects the current state only; toggling is handled by the Tapped handler on
        // the whole header container.
        var aiSwitch = MakeSwitch(enabled, accent); DockPanel.SetDock(aiSwitch, Dock.Right);
        header.Children.Add(aiSwitch);
        var g = new StackPanel { Orientation = Orientation.Horizontal };
        g.Children.Add(new SymbolIcon { Symbol = "brain", Weight = SymbolWeight.Semibold, FallbackData = ModuleCardChrome.Fallback("brain"), FallbackSize = 14, PointSize = 12, Margin = new Thickness(0, 0, 8, 0), Brush = enabled ? NodeSettingsBuilder.HexBrush(accent) : NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), VerticalAlignment = VerticalAlignment.Center });
        g.Children.Add(new TextBlock { Text = WorkflowLocalizer.L("wf.module.filter.aiPrompt"), FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = enabled ? NodeSettingsBuilder.Brush("LanreraSystemLabelBrush") : NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), VerticalAlignment = VerticalAlignment.Center });
        header.Children.Add(g);
        // The header gets a faint accent tint when enabled and a transparent background otherwise;
        // the transparent brush still keeps the whole padded area tappable.
        var container = new Border { Padding = new Thickness(12, 8), Cursor = NodeSettingsBuilder.Hand, Background = enabled ? NodeSettingsBuilder.HexBrush(ModuleCardChrome.WithAlpha(accent, 10)) : Brushes.Transparent, Child = header };
        // Flips the AI flag from the value captured at build time. Turning off both AI and rules
        // is allowed, and the summary then shows the disabled notice.
        container.Tapped += (_, _) => SetFilterType(ctx, !enabled, rulesEnabled);
        stack.Children.Add(container);
        if (enabled)
        {
            var aiSection = new StackPanel { Margin = new Thickness(12, 0, 12, 10) };
            // The prompt editor commits through ctx.Commit; an empty text is stored as null via
            // NullIfEmpty, and a null stored prompt is shown as an empty string.
            aiSection.Children.Add(DataNodeInput.Attach(
                ModuleCardBits.DataNodeEditor(
                    NodeSettingsBuilder.MultilineCommit(config.FilterAiPrompt ?? "", text => ctx.Commit(cfg => cfg.FilterAiPrompt = NodeSettingsBuilder.NullIfEmpty(text)), 50, placeholder: WorkflowLocalizer.L("wf.module.filter.aiPromptPlaceholder")),
                    lineHeight: 12)));
            // 提示词建议：可横向滚动的建议按钮行
            var chipRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            // A chip replaces the whole stored prompt with its localized prompt text rather than
            // appending to it.
            void AddSuggestionChip(string label, string prompt) =>
                chipRow.Children.Add(PromptChip(label, () => ctx.Commit(cfg => cfg.FilterAiPrompt = prompt)));
            AddSuggestionChip(WorkflowLocalizer.L("wf.module.filter.suggestReplyNeeded"), WorkflowLocalizer.L("wf.module.filter.suggestReplyNeededPrompt"));
            AddSuggestionChip(WorkflowLocalizer.L("wf.module.filter.suggestUrgent"), WorkflowLocalizer.L("wf.module.filter.suggestUrgentPrompt"));
            AddSuggestionChip(WorkflowLocalizer.L("wf.module.filter.suggestMeeting"), WorkflowLocalizer.L("wf.module.filter.suggestMeetingPrompt"));
            // The chips sit in a scroller that only moves sideways: the horizontal bar is hidden
            // and vertical scrolling is disabled.
            aiSection.Children.Add(new ScrollViewer { Margin = new Thickness(0, 10, 0, 0), HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Content = chipRow });
            stack.Children.Add(aiSection);
        }
        return stack;
    }

    /// <summary>
    /// Builds the rules block: a header with a switch and a rule-count badge and, while enabled,
    /// the logic selector, the rule rows or an empty state, and an add button.
    /// </summary>
    private static Control RulesToggleSection(ModuleEditScope ctx, string accent, bool enabled)
    {
        // The AI flag is read here so that tapping the rules header keeps the AI setting as it is.
        bool aiEnabled = NodeSettingsAssist.HasAiFilter(ctx.Inner);
        // This count drives the badge, the choice between the empty state and rule rows, and how
        // many rows are built.
        int ruleCount = NodeSettingsAssist.FilterRuleCount(ctx.Inner);
        var stack = new StackPanel();
        var header = new DockPanel();
        var rulesSwitch = MakeSwitch(enabled, accent); DockPanel.SetDock(rulesSwitch, Dock.Right);
        header.Children.Add(rulesSwitch);
        var g = new StackPanel { Orientation = Orientation.Horizontal };
        g.Children.Add(new SymbolIcon { Symbol = "list.bullet.rectangle", Weight = SymbolWeight.Semibold, FallbackData = ModuleCardChrome.Fallback("list.bullet.rectangle"), FallbackSize = 14, PointSize = 12, Margin = new Thickness(0, 0, 8, 0), Brush = enabled ? NodeSettingsBuilder.HexBrush(accent) : NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), VerticalAlignment = VerticalAlignment.Center });
        string rulesLabel = WorkflowLocalizer.L("wf.filterRules");
        g.Children.Add(new TextBlock { Text = rulesLabel, FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = enabled ? NodeSettingsBuilder.Brush("LanreraSystemLabelBrush") : NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), VerticalAlignment = VerticalAlignment.Center });
        // The badge only appears when rules are enabled and at least one rule exists; zero rules
        // show no badge.
        if (enabled && ruleCount > 0)
        {
            var badge = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 2), Margin = new Thickness(6, 0, 0, 0), Background = NodeSettingsBuilder.HexBrush(ModuleCardChrome.WithAlpha(accent, 38)), VerticalAlignment = VerticalAlignment.Center, Child = new TextBlock { Text = WorkflowLocalizer.L("wf.countUnit", ruleCount), FontSize = 9, Foreground = NodeSettingsBuilder.HexBrush(accent) } };
            g.Children.Add(badge);
        }
        header.Children.Add(g);
        var container = new Border { Padding = new Thickness(12, 8), Cursor = NodeSettingsBuilder.Hand, Background = enabled ? NodeSettingsBuilder.HexBrush(ModuleCardChrome.WithAlpha(accent, 10)) : Brushes.Transparent, Child = header };
        // Flips the rule flag from the captured value while passing the AI flag unchanged.
        container.Tapped += (_, _) => SetFilterType(ctx, aiEnabled, !enabled);
        stack.Children.Add(container);
        // 启用时：逻辑选择 → 空状态或规则行 → 添加规则按钮
        if (enabled)
        {
            var rulesSection = new StackPanel { Margin = new Thickness(12, 0, 12, 10), Spacing = 8 };
            var seg = new DockPanel();
            // The segmented control for the logic operator is docked right, so the apply-condition
            // label fills the space to its left.
            var filterLogicControl = ModuleCardBits.Segmented(ctx.FilterLogicOperatorsShort, accent, 24, 13, 6, 100); DockPanel.SetDock(filterLogicControl, Dock.Right);
            seg.Children.Add(filterLogicControl);
            var applyLabel = new TextBlock { Text = WorkflowLocalizer.L("wf.module.filter.applyCondition"), FontSize = 10, FontWeight = FontWeight.Medium, Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), VerticalAlignment = VerticalAlignment.Center };
            seg.Children.Add(applyLabel);
            rulesSection.Children.Add(seg);
            // With no rules, a centred placeholder icon and hint replace the rule rows.
            if (ruleCount == 0)
            {
                var empty = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 12), Spacing = 4 };
                empty.Children.Add(new SymbolIcon { Symbol = "line.3.horizontal.decrease", Weight = SymbolWeight.Regular, FallbackData = ModuleCardChrome.Fallback("line.3.horizontal.decrease"), FallbackSize = 20, PointSize = 18, Opacity = 0.3, HorizontalAlignment = HorizontalAlignment.Center, Brush = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush") });
                empty.Children.Add(new TextBlock { Text = WorkflowLocalizer.L("wf.module.filter.addRulePrompt"), FontSize = 10, Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), HorizontalAlignment = HorizontalAlignment.Center });
                rulesSection.Children.Add(empty);
            }
            else
            {
                // Rows are built by index; showLogic is false only for the first row, so with
                // three rules the logic separator appears above the second and third.
                for (int i = 0; i < ruleCount; i++)
                    rulesSection.Children.Add(RuleRow(ctx, i, accent, showLogic: i > 0));
            }
            // The add button is present whenever rules are enabled, even with zero rules, and adds
            // an empty rule through NodeSettingsAssist.
            rulesSection.Children.Add(AddRuleButton(accent, onClick: () => NodeSettingsAssist.AddEmptyFilterRule(ctx.Inner)));
            stack.Children.Add(rulesSection);
        }
        return stack;
    }

    /// <summary>
    /// Draws one rule as an enable toggle, field menu, condition menu, delete button and, when the
    /// rule needs one, a value field, with an optional logic separator above.
    /// </summary>
    private static Control RuleRow(ModuleEditScope ctx, int index, string accent, bool showLogic)
    {
        // The rule is looked up by its index into the node's rule list; all handlers below act on
        // this rule object.
        var rule = NodeSettingsAssist.FilterRuleAt(ctx.Inner, index);
        var blue = NodeSettingsBuilder.Brush("LanreraWfSkyBrush");
        var stack = new StackPanel { Spacing = 4 };
        // The separator shows the node-wide logic short name, so every separator in the list shows
        // the same operator.
        if (showLogic)
        {
            var separator = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Spacing = 8 };
            separator.Children.Add(new Border { Width = 30, Height = 1, Background = NodeSettingsBuilder.Brush("LanreraBorderMediumBrush"), VerticalAlignment = VerticalAlignment.Center });
            separator.Children.Add(ModuleCardBits.SwiftUiBox(
                new TextBlock { Text = NodeSettingsAssist.FilterLogicShortName(ctx.Inner), FontSize = 9, FontWeight = FontWeight.Bold, Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), VerticalAlignment = VerticalAlignment.Center },
                minWidth: 11));
            separator.Children.Add(new Border { Width = 30, Height = 1, Background = NodeSettingsBuilder.Brush("LanreraBorderMediumBrush"), VerticalAlignment = VerticalAlignment.Center });
            stack.Children.Add(separator);
        }
        // LastChildFill is on only when a value field is added last, so that field takes the
        // remaining width. Disabled rules are drawn at half opacity but stay editable.
        var row = new DockPanel { LastChildFill = rule.RequiresValue, Opacity = rule.IsEnabled ? 1 : 0.5 };
        // toggle 按钮：PointerPressed 并 Handled
        var togglePath = rule.IsEnabled ? "checkmark.square.fill" : "square";
        var enableBtn = new SymbolIcon { Symbol = togglePath, Weight = SymbolWeight.Regular, FallbackData = ModuleCardChrome.Fallback(togglePath), FallbackSize = 13, PointSize = 11, Width = 13, Height = 12, Margin = new Thickness(0, 0, 6, 0), Brush = rule.IsEnabled ? blue : NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), VerticalAlignment = VerticalAlignment.Center, Cursor = NodeSettingsBuilder.Hand };
        // Only a left-button press toggles the rule; the event is marked handled so ancestors do
        // not also process the press.
        enableBtn.PointerPressed += (_, e) => { if (!e.GetCurrentPoint(enableBtn).Properties.IsLeftButtonPressed) return; e.Handled = true; rule.ToggleEnabled(); };
        DockPanel.SetDock(enableBtn, Dock.Left);
        row.Children.Add(enableBtn);
        // field menu
        var fieldOption = rule.FieldOptions.FirstOrDefault(o => o.IsSelected) ?? rule.FieldOptions.FirstOrDefault();
        var fieldContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
        // The field icon is only added when the option has a non-empty icon string.
        if (fieldOption?.Icon is { Length: > 0 } icon) fieldContent.Children.Add(ModuleCardBits.NativeIcon(icon, 8, NodeSettingsBuilder.Brush("LanreraSystemLabelBrush")));
        fieldContent.Children.Add(ModuleCardBits.SwiftUiBox(
            new TextBlock { Text = fieldOption?.Label ?? string.Empty, FontSize = 9, FontWeight = FontWeight.Medium, Foreground = NodeSettingsBuilder.Brush("LanreraSystemLabelBrush"), VerticalAlignment = VerticalAlignment.Center },
            minWidth: 11));
        fieldContent.Children.Add(ModuleCardBits.Icon("chevron.down", 6, NodeSettingsBuilder.Brush("LanreraSystemLabelBrush")));
        var fieldTag = new Border { Padding = new Thickness(6, 4), CornerRadius = new CornerRadius(4), Background = ModuleCardChrome.FillTertiary(), Child = fieldContent };
        // MenuTag turns the tag into a menu over the rule's field options; picking an option is
        // handled by that helper and the options.
        var fieldButton = ModuleCardBits.MenuTag(fieldTag, rule.FieldOptions, 80);
        fieldButton.Margin = new Thickness(0, 0, 6, 0);
        DockPanel.SetDock(fieldButton, Dock.Left);
        row.Children.Add(fieldButton);
        // condition menu
        var condOption = rule.ConditionOptions.FirstOrDefault(o => o.IsSelected) ?? rule.ConditionOptions.FirstOrDefault();
        var condTag = new Border { Padding = new Thickness(6, 4), CornerRadius = new CornerRadius(4), Background = ModuleCardBits.Tint(blue, 0.10), Child = ModuleCardBits.SwiftUiBox(new TextBlock { Text = condOption?.Label ?? string.Empty, FontSize = 9, Foreground = NodeSettingsBuilder.Brush("LanreraSystemLabelBrush"), TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis }, minWidth: 11) };
        var condButton = ModuleCardBits.MenuTag(condTag, rule.ConditionOptions, 60);
        condButton.Margin = new Thickness(0, 0, 6, 0);
        DockPanel.SetDock(condButton, Dock.Left);
        row.Children.Add(condButton);
        // delete button
        var deleteBtn = new SymbolIcon { Symbol = "minus.circle.fill", Weight = SymbolWeight.Regular, FallbackData = ModuleCardChrome.Fallback("minus.circle.fill"), FallbackSize = 13, PointSize = 11, Width = 13, Height = 13, Brush = ModuleCardBits.Fade(NodeSettingsBuilder.Brush("LanreraDestructiveBrush"), 0.7), VerticalAlignment = VerticalAlignment.Center, Cursor = NodeSettingsBuilder.Hand };
        // Same left-button-only and handled rule as the enable toggle; deletion is left to the
        // rule object.
        deleteBtn.PointerPressed += (_, e) => { if (!e.GetCurrentPoint(deleteBtn).Properties.IsLeftButtonPressed) return; e.Handled = true; rule.Delete(); };
        // With a value field the delete button docks right, ending the row after the field;
        // without one it docks left, right after the condition menu.
        DockPanel.SetDock(deleteBtn, rule.RequiresValue ? Dock.Right : Dock.Left);
        row.Children.Add(deleteBtn);
        // value 编辑器
        if (rule.RequiresValue)
        {
            // The value field starts from the rule's stored value and commits through
            // rule.SetValue.
            var valueField = ModuleCardBits.PlainField(NodeSettingsBuilder.SingleCommit(rule.Value, rule.SetValue, WorkflowLocalizer.L("wf.module.filter.valuePlaceholder"), false));
            valueField.Margin = new Thickness(0, 0, 6, 0);
            row.Children.Add(valueField);
        }
        stack.Children.Add(row);
        // The row host stretches across the section only when it contains a value field; otherwise
        // it shrinks to its content on the left.
        var rowHost = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(6), Background = ModuleCardChrome.FillQuaternary(), HorizontalAlignment = rule.RequiresValue ? HorizontalAlignment.Stretch : HorizontalAlignment.Left, Child = stack };
        return rowHost;
    }

    /// <summary>
    /// Builds the read-only summary from the flags passed in plus the prompt and rule count read
    /// now; the four flag combinations give AI only, rules only, both with a hybrid line between,
    /// or the disabled notice.
    /// </summary>
    private static Control SummarySection(ModuleEditScope ctx, string accent, bool aiEnabled, bool rulesEnabled)
    {
        var config = ctx.Node.Config;
        int ruleCount = NodeSettingsAssist.FilterRuleCount(ctx.Inner);
        var stack = new StackPanel();
        stack.Margin = new Thickness(12);
        var label = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        label.Children.Add(new SymbolIcon { Symbol = "info.circle", Weight = SymbolWeight.Semibold, FallbackData = ModuleCardChrome.Fallback("info.circle"), FallbackSize = 12, PointSize = 10, Margin = new Thickness(0, 0, 6, 0), Brush = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), VerticalAlignment = VerticalAlignment.Center });
        label.Children.Add(new TextBlock { Text = WorkflowLocalizer.L("wf.filterLogic"), FontSize = 10, FontWeight = FontWeight.SemiBold, Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), VerticalAlignment = VerticalAlignment.Center });
        stack.Children.Add(label);
        var sm = new StackPanel();
        if (aiEnabled)
        {
            var ai = new StackPanel { Orientation = Orientation.Horizontal };
            ai.Children.Add(new SymbolIcon { Symbol = "brain", Weight = SymbolWeight.Semibold, FallbackData = ModuleCardChrome.Fallback("brain"), FallbackSize = 11, PointSize = 9, Margin = new Thickness(0, 0, 4, 0), Brush = NodeSettingsBuilder.HexBrush(accent), VerticalAlignment = VerticalAlignment.Center });
            // A null prompt is treated as empty, so both show the unset text.
            string prompt = config.FilterAiPrompt ?? "";
            // A set prompt is cut to a prefix by TextClip.Prefix with 50 and then also trimmed
            // with an ellipsis if it exceeds the 240-pixel width.
            ai.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(prompt) ? WorkflowLocalizer.L("wf.filter.aiConditionUnset") : TextClip.Prefix(prompt, 50), FontSize = 9, Foreground = string.IsNullOrEmpty(prompt) ? NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush") : NodeSettingsBuilder.Brush("LanreraSystemLabelBrush"), TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis, MaxWidth = 240 });
            sm.Children.Add(ai);
        }
        // The hybrid line is placed between the AI and rule lines and only when both are enabled.
        if (aiEnabled && rulesEnabled)
            sm.Children.Add(new TextBlock { Text = WorkflowLocalizer.L("wf.module.filter.hybridCondition"), FontSize = 8, FontWeight = FontWeight.Medium, Foreground = NodeSettingsBuilder.HexBrush(accent), Margin = new Thickness(13, 0, 0, 0) });
        if (rulesEnabled)
        {
            var rs = new StackPanel { Orientation = Orientation.Horizontal };
            rs.Children.Add(new SymbolIcon { Symbol = "list.bullet", Weight = SymbolWeight.Semibold, FallbackData = ModuleCardChrome.Fallback("list.bullet"), FallbackSize = 11, PointSize = 9, Margin = new Thickness(0, 0, 4, 0), Brush = NodeSettingsBuilder.HexBrush(accent), VerticalAlignment = VerticalAlignment.Center });
            // Zero rules show the unset text; otherwise the localized format gets the rule count
            // and the current logic short name.
            string text = ruleCount == 0
                ? WorkflowLocalizer.L("wf.module.filter.rulesUnset")
                : WorkflowLocalizer.L("wf.rulesCountFormat", ruleCount, NodeSettingsAssist.FilterLogicShortName(ctx.Inner));
            rs.Children.Add(new TextBlock { Text = text, FontSize = 9, Foreground = ruleCount == 0 ? NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush") : NodeSettingsBuilder.Brush("LanreraSystemLabelBrush") });
            sm.Children.Add(rs);
        }
        // With both conditions off, the notice is drawn in the destructive colour.
        if (!aiEnabled && !rulesEnabled)
            sm.Children.Add(new KoreanTextBlock { Text = WorkflowLocalizer.L("wf.filterDisabled"), FontSize = 9, Foreground = NodeSettingsBuilder.Brush("LanreraDestructiveBrush"), Opacity = 0.8, TextWrapping = TextWrapping.Wrap });
        var bg = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(8), Background = ModuleCardChrome.FillTertiary(), Child = sm };
        stack.Children.Add(bg);
        return stack;
    }

    /// <summary>
    /// Builds the two output branch rows, index 0 in green and index 1 in red, with labels taken
    /// from the scope.
    /// </summary>
    private static Control BranchOutputSection(ModuleEditScope ctx)
    {
        var list = new StackPanel();
        list.Children.Add(BranchRow(ctx.FilterBranchLabel(0), "#34C759"));
        list.Children.Add(ModuleCardChrome.Divider());
        list.Children.Add(BranchRow(ctx.FilterBranchLabel(1), "#FF3B30"));
        return list;
    }

    private static Control BranchRow(string label, string colorHex)
    {
        var row = new DockPanel();
        row.Children.Add(new Ellipse { Width = 6, Height = 6, Fill = NodeSettingsBuilder.HexBrush(colorHex), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        // The dot docked right is an accent ring built from two alpha variants of the branch
        // colour, while the small solid dot on the left uses the full colour.
        var dot = new Ellipse { Width = 10, Height = 10, Fill = NodeSettingsBuilder.HexBrush(ModuleCardChrome.WithAlpha(colorHex, 77)), Stroke = NodeSettingsBuilder.HexBrush(ModuleCardChrome.WithAlpha(colorHex, 128)), StrokeThickness = 1, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(dot, Dock.Right);
        row.Children.Add(dot);
        row.Children.Add(new TextBlock { Text = label, FontSize = 10, FontWeight = FontWeight.Medium, Foreground = NodeSettingsBuilder.Brush("LanreraSystemLabelBrush"), VerticalAlignment = VerticalAlignment.Center });
        // Each row's background is a faint tint of its branch colour, which sets the two branches
        // apart.
        return new Border { Padding = new Thickness(12, 6), Background = NodeSettingsBuilder.HexBrush(ModuleCardChrome.WithAlpha(colorHex, 13)), Child = row };
    }

    /// <summary>开关控件，托管于 ModuleCardBits.Switch。</summary>
    private static Control MakeSwitch(bool isOn, string accent = "#47C7FA") => ModuleCardBits.Switch(isOn);

    /// <summary>提示词建议按钮。</summary>
    private static Control PromptChip(string text, Action onClick)
    {
        // The chip uses the sky brush for its text and a tint of the same brush for its
        // background.
        var blue = NodeSettingsBuilder.Brush("LanreraWfSkyBrush");
        // A corner radius of 999 is far larger than the chip's height, which makes the chip a pill
        // shape.
        var chip = new Border { CornerRadius = new CornerRadius(999), Padding = new Thickness(8, 4), Background = ModuleCardBits.Tint(blue, 0.10), Cursor = NodeSettingsBuilder.Hand, Child = ModuleCardBits.SwiftUiBox(new TextBlock { Text = text, FontSize = 9, FontWeight = FontWeight.Medium, Foreground = blue }, minWidth: 11) };
        // Only a left-button press triggers the chip; marking the event handled keeps ancestors
        // from also acting on it.
        chip.PointerPressed += (_, e) => { if (!e.GetCurrentPoint(chip).Properties.IsLeftButtonPressed) return; e.Handled = true; onClick(); };
        return chip;
    }

    /// <summary>添加规则按钮（plus.circle.fill + 标签，强调色）。</summary>
    private static Control AddRuleButton(string accent, Action onClick)
    {
        // The icon and label both use the accent colour, so the button matches the node's accent.
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        content.Children.Add(new SymbolIcon { Symbol = "plus.circle.fill", Weight = SymbolWeight.Regular, FallbackData = ModuleCardChrome.Fallback("plus.circle.fill"), FallbackSize = 14, PointSize = 12, VerticalAlignment = VerticalAlignment.Center, Brush = NodeSettingsBuilder.HexBrush(accent) });
        var label = new TextBlock { Text = WorkflowLocalizer.L("wf.module.filter.addRule"), FontSize = 10, FontWeight = FontWeight.Medium, VerticalAlignment = VerticalAlignment.Center };
        label.Foreground = NodeSettingsBuilder.HexBrush(accent);
        content.Children.Add(ModuleCardBits.SwiftUiBox(label, minWidth: 13));
        // The transparent background makes the whole button area hit-testable, not just the icon
        // and text; left alignment keeps it from stretching across the section.
        var b = new Border { Background = Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Left, Cursor = NodeSettingsBuilder.Hand, Child = content };
        // Acts only on a left-button press and marks the event handled before calling onClick.
        b.PointerPressed += (_, e) => { if (!e.GetCurrentPoint(b).Properties.IsLeftButtonPressed) return; e.Handled = true; onClick(); };
        return b;
    }
}
