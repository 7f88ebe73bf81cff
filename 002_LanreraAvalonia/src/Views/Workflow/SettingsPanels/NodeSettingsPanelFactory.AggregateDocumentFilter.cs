/*
 * Builds the settings-panel controls for the mail-aggregation, document, filter and retired
 * workflow nodes by appending them to the given StackPanel. Controls that edit config take their
 * starting values from ctx.Node.Config and write each change back through ctx.Commit, using a
 * lambda that sets one config property. Option lists come from NodeSettingsAssist and are rendered
 * by NodeSettingsBuilder helpers. Where a choice changes which controls should exist, such as the
 * AI-generate toggle or adding a filter rule, the handler commits and then calls ctx.Rebuild so
 * the panel is rebuilt from the updated config.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Lanrera.Windows.Views.Workflow.SettingsPanels;

namespace Lanrera.Avalonia.Views.Workflow.SettingsPanels;

/// <summary>
/// 工作流节点设置面板工厂。
/// </summary>
public static partial class NodeSettingsPanelFactory
{
    // ============================================================
    // 邮件统计（节点配置）
    // ============================================================
    private static void BuildMailAggregate(StackPanel body, NodeEditContext ctx)
    {
        // cfg is read only for initial values; edits go through ctx.Commit rather than being
        // written into cfg directly.
        var cfg = ctx.Node.Config;
        body.Children.Add(NodeSettingsBuilder.Caption(WorkflowLocalizer.L("wf.module.action.mailAgg.desc")));

        body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.module.action.mailAgg.bucket")));
        body.Children.Add(NodeSettingsBuilder.OptionCombo(NodeSettingsAssist.MailAggBuckets(ctx)));

        body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.module.action.mailAgg.dimension")));
        body.Children.Add(NodeSettingsBuilder.OptionCombo(NodeSettingsAssist.MailAggDimensions(ctx)));

        body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.module.action.mailAgg.metric")));
        body.Children.Add(NodeSettingsBuilder.OptionCombo(NodeSettingsAssist.MailAggMetrics(ctx)));

        // The Top-N stepper shows 10 when MailAggTopN is unset and allows values from 1 to 50 in
        // steps of 1. A value is stored only once the user changes it, so an untouched node keeps
        // null in its config.
        body.Children.Add(NodeSettingsBuilder.Section(WorkflowLocalizer.L("wf.module.action.mailAgg.topN"),
            "number", NodeSettingsBuilder.Stepper(WorkflowLocalizer.L("wf.module.action.mailAgg.topN"),
                cfg.MailAggTopN ?? 10, 1, 50, 1, v => ctx.Commit(c => c.MailAggTopN = v),
                WorkflowLocalizer.L("wf.countUnit"))));
    }

    // ============================================================
    // 文档（节点配置）
    // ============================================================
    private static void BuildDocument(StackPanel body, NodeEditContext ctx)
    {
        var cfg = ctx.Node.Config;
        body.Children.Add(NodeSettingsBuilder.Section(WorkflowLocalizer.L("wf.settings.h117"), "doc.richtext.fill", NodeSettingsBuilder.OptionIconGrid(NodeSettingsAssist.DocumentTypes(ctx), DocAccent,
            ctx, 4)));
        // The title box stores null instead of an empty string through NullIfEmpty, so a cleared
        // title and an unset title look the same to the config. The AI-title toggle shows off when
        // DocumentAiTitle is unset.
        body.Children.Add(NodeSettingsBuilder.Section(WorkflowLocalizer.L("wf.settings.h118"), "textformat", NodeSettingsBuilder.SingleCommit(cfg.DocumentTitle ?? "",
            text => ctx.Commit(c => c.DocumentTitle = NodeSettingsBuilder.NullIfEmpty(text)), WorkflowLocalizer.L("wf.settings.doc.titlePlaceholder")), NodeSettingsBuilder.Toggle(WorkflowLocalizer.L("wf.settings.doc.aiTitle"),
            WorkflowLocalizer.L("wf.settings.doc.aiTitleDesc"), cfg.DocumentAiTitle ?? false,
            v => ctx.Commit(c => c.DocumentAiTitle = v)), NodeSettingsBuilder.Hint(WorkflowLocalizer.L("wf.settings.document.titleVarHint"))));

        var content = NodeSettingsBuilder.Section(WorkflowLocalizer.L("wf.settings.h121"), "doc.text");
        body.Children.Add(content);
        // The handler calls Rebuild after committing because the branch below picks which editor
        // exists. Without it, the prompt editor or template editor already on screen would stay
        // until something else rebuilt the panel.
        content.Children.Add(NodeSettingsBuilder.Toggle(WorkflowLocalizer.L("wf.settings.h122"), null, cfg.DocumentAiGenerate ?? false,
            v => { ctx.Commit(c => c.DocumentAiGenerate = v); ctx.Rebuild?.Invoke(); }));
        // Only one of the two text editors is built. The hidden field's stored value is left in
        // config and is not cleared.
        if (cfg.DocumentAiGenerate ?? false)
        {
            content.Children.Add(NodeSettingsBuilder.Caption(WorkflowLocalizer.L("wf.aiPrompt")));
            content.Children.Add(NodeSettingsBuilder.MultilineCommit(cfg.DocumentAiPrompt ?? "",
                text => ctx.Commit(c => c.DocumentAiPrompt = NodeSettingsBuilder.NullIfEmpty(text)), 64,
                WorkflowLocalizer.L("wf.settings.document.aiPromptPlaceholder")));
        }
        else
        {
            content.Children.Add(NodeSettingsBuilder.Caption(WorkflowLocalizer.L("wf.settings.h124")));
            content.Children.Add(NodeSettingsBuilder.MultilineCommit(cfg.DocumentContentTemplate ?? "",
                text => ctx.Commit(c => c.DocumentContentTemplate = NodeSettingsBuilder.NullIfEmpty(text)), 100,
                WorkflowLocalizer.L("wf.settings.document.contentPlaceholder")));
        }

        // 数据来源表（可选，首项为"无"）
        var docSheets = ctx.Vm.AvailableDataSheets.ToList();
        // The source selector is added only when at least one data sheet exists. With none, no
        // selector appears and any saved DocumentSourceSheetId stays as it is.
        if (docSheets.Count > 0)
        {
            body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.settings.document.dataSource")));
            // Each label is the sheet name followed by its localized row count. Id is cast to
            // string? so the "none" entry can sit in the same tuple list with a null Id.
            var docSheetOptions = docSheets
                .Select(s => (Label: s.Name + " " + WorkflowLocalizer.L("wf.dataSheet.rowsParenFormat", s.RowCount),
                              Id: (string?)s.Id))
                .ToList();
            // Putting "none" at index 0 makes it the first choice and the fallback index used
            // below.
            docSheetOptions.Insert(0, (WorkflowLocalizer.L("common.none"), null));
            var docCombo = new ComboBox
            {
                FontSize = 13,
                Padding = new global::Avalonia.Thickness(8, 5, 8, 5),
                Foreground = NodeSettingsBuilder.Brush("LanreraTextBrush"),
            };
            foreach (var o in docSheetOptions)
            {
                // Tag carries the sheet Id, and the selection handler reads it back from the
                // chosen item.
                docCombo.Items.Add(new ComboBoxItem { Content = o.Label, Tag = o.Id });
            }

            // FindIndex returns -1 when the saved Id matches no option, for example a sheet that
            // no longer exists. Math.Max turns that -1 into 0, so "none" is shown. A null saved Id
            // matches the "none" entry directly, because null == null.
            docCombo.SelectedIndex = Math.Max(0, docSheetOptions
                .FindIndex(o => o.Id == cfg.DocumentSourceSheetId));
            // The handler is attached after SelectedIndex is set, so the initial selection does
            // not commit anything. Choosing "none" commits null, because its Tag is null and "as
            // string" yields null.
            docCombo.SelectionChanged += (_, _) =>
            {
                if (docCombo.SelectedItem is ComboBoxItem item)
                {
                    ctx.Commit(c => c.DocumentSourceSheetId = item.Tag as string);
                }
            };
            body.Children.Add(docCombo);
        }

        // 生成选项（时间戳 / 置顶）
        body.Children.Add(NodeSettingsBuilder.Section(WorkflowLocalizer.L("wf.settings.h131"), "gearshape",
            NodeSettingsBuilder.Toggle(WorkflowLocalizer.L("wf.settings.h132"), null,
                cfg.DocumentIncludeTimestamp ?? true, v => ctx.Commit(c => c.DocumentIncludeTimestamp = v)),
            NodeSettingsBuilder.Toggle(WorkflowLocalizer.L("wf.settings.h133"), null,
                cfg.DocumentPinned ?? false, v => ctx.Commit(c => c.DocumentPinned = v))));

        body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.settings.document.exportPath")));
        // As with the title, an empty export path is stored as null.
        body.Children.Add(NodeSettingsBuilder.SingleCommit(cfg.DocumentExportPath ?? "",
            text => ctx.Commit(c => c.DocumentExportPath = NodeSettingsBuilder.NullIfEmpty(text)), WorkflowLocalizer.L("wf.settings.file.filePath"), true));

        // ── 导出格式 ────────────────────────────
        body.Children.Add(NodeSettingsBuilder.Section(WorkflowLocalizer.L("wf.documentOutput.exportFormat"),
            "arrow.down.doc", NodeSettingsBuilder.OptionCombo(NodeSettingsAssist.DocumentExportFormats(ctx))));
    }

    // ============================================================
    // 过滤节点
    // ============================================================
    private static void BuildFilter(StackPanel body, NodeEditContext ctx)
    {
        var cfg = ctx.Node.Config;
        // The filter type chosen here decides which of the two optional sections below appear. The
        // checks are independent, so both, either or neither section may be shown.
        body.Children.Add(NodeSettingsBuilder.Section(WorkflowLocalizer.L("wf.settings.filter.filterType"), "line.3.horizontal.decrease.circle",
            NodeSettingsBuilder.SegmentedOptions(NodeSettingsAssist.FilterTypes(ctx))));

        if (NodeSettingsAssist.HasRuleFilter(ctx))
        {
            var logicStack = new StackPanel();
            logicStack.Children.Add(NodeSettingsBuilder.SegmentedOptions(NodeSettingsAssist.FilterLogicOperators(ctx)));
            // Each pass asks for FilterRuleCount again and builds one row per index, from 0 to
            // count minus 1.
            for (var i = 0; i < NodeSettingsAssist.FilterRuleCount(ctx); i++)
            {
                logicStack.Children.Add(FilterRuleRow(ctx, i));
            }

            // Rows are built only once, when the panel is built. Adding a rule therefore needs a
            // Rebuild for the new row to appear.
            logicStack.Children.Add(NodeSettingsBuilder.AddButton(WorkflowLocalizer.L("wf.settings.filter.addRule"),
                () => { NodeSettingsAssist.AddFilterRule(ctx); ctx.Rebuild?.Invoke(); }));
            body.Children.Add(NodeSettingsBuilder.Section(WorkflowLocalizer.L("wf.filterRules"), "checklist",
                logicStack));
        }

        if (NodeSettingsAssist.HasAiFilter(ctx))
        {
            // The AI prompt is stored as null when empty, like the document text fields.
            body.Children.Add(NodeSettingsBuilder.Section(WorkflowLocalizer.L("wf.settings.filter.aiPromptTitle"), "brain",
                NodeSettingsBuilder.MultilineCommit(cfg.FilterAiPrompt ?? "",
                    text => ctx.Commit(c => c.FilterAiPrompt = NodeSettingsBuilder.NullIfEmpty(text)), 64,
                    WorkflowLocalizer.L("wf.module.filter.aiPromptPlaceholder")),
                NodeSettingsBuilder.Caption(WorkflowLocalizer.L("wf.settings.filter.aiPromptHint"))));
        }

        // The pass and fail actions are always shown, whatever filter type is selected.
        body.Children.Add(NodeSettingsBuilder.Section(WorkflowLocalizer.L("wf.settings.filter.onPassActionTitle"), "checkmark.circle",
            NodeSettingsBuilder.OptionCombo(NodeSettingsAssist.FilterPassActions(ctx))));
        body.Children.Add(NodeSettingsBuilder.Section(WorkflowLocalizer.L("wf.settings.filter.onFailActionTitle"), "xmark.circle",
            NodeSettingsBuilder.OptionCombo(NodeSettingsAssist.FilterFailActions(ctx))));
    }

    /// <summary>单条过滤规则行。</summary>
    private static Control FilterRuleRow(NodeEditContext ctx, int index)
    {
        // The row object supplies the field and condition options, the delete action, and the
        // current value with its setter, so this method only lays them out.
        var row = NodeSettingsAssist.FilterRuleAt(ctx, index);
        var card = new Border
        {
            CornerRadius = new global::Avalonia.CornerRadius(8),
            Padding = new global::Avalonia.Thickness(8),
            Margin = new global::Avalonia.Thickness(0, 2, 0, 2),
            Background = NodeSettingsBuilder.Brush("LanreraSurfaceTertiaryBrush", "LanreraCardBrush"),
        };
        var stack = new StackPanel();
        var top = new DockPanel { Margin = new global::Avalonia.Thickness(0, 0, 0, 4) };
        // The delete button is added to the DockPanel before the fields panel so it keeps the
        // right edge. The fields panel, as the last child, takes the remaining space.
        var delButton = NodeSettingsBuilder.DeleteButton(row.Delete);
        DockPanel.SetDock(delButton, Dock.Right);
        top.Children.Add(delButton);
        var fields = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal };
        var fieldCombo = NodeSettingsBuilder.OptionCombo(row.FieldOptions);
        fieldCombo.Width = 120;
        fieldCombo.Margin = new global::Avalonia.Thickness(0, 0, 4, 0);
        var condBox = NodeSettingsBuilder.OptionCombo(row.ConditionOptions);
        condBox.Width = 110;
        fields.Children.Add(fieldCombo);
        fields.Children.Add(condBox);
        top.Children.Add(fields);
        stack.Children.Add(top);
        // A value box is added only for conditions that need a value, and its text is committed
        // through row.SetValue.
        if (row.RequiresValue)
        {
            stack.Children.Add(NodeSettingsBuilder.SingleCommit(row.Value, row.SetValue,
                WorkflowLocalizer.L("wf.settings.filter.valuePlaceholder")));
        }

        card.Child = stack;
        return card;
    }

    // ============================================================
    // 退休节点提示（节点配置）
    // ============================================================
    private static void BuildRetiredNode(StackPanel body, NodeEditContext ctx)
    {
        // A retired node gets no editable settings, only a notice tinted with the colour for its
        // node type.
        body.Children.Add(NodeSettingsBuilder.InfoNote(WorkflowLocalizer.L("wf.nodeRetired.notice"),
            Lanrera.Windows.Views.Workflow.Model.WorkflowNodeTypeUI.ColorHex(ctx.Node.NodeType)));
    }
}
