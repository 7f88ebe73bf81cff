/*
 * Builds the DataSheet parts of a node's settings panel in Avalonia: the read section, the write
 * section with per-column field mapping rows, and the linked-file section. Each builder appends
 * one section to the given body StackPanel and reads current values from ctx.Node.Config, so the
 * controls show the config as it was when the panel was built. Edits are stored through
 * ctx.Commit, and choices that change which controls should appear also call ctx.Rebuild so the
 * panel is redrawn from the updated config. Picking, reloading and unlinking the sheet file are
 * handed off to NodeSettingsAssist.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.WorkflowEngine;
using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Avalonia.Views.Workflow.SettingsPanels;

/// <summary>DataSheet 配置界面。</summary>
public static partial class NodeSettingsPanelFactory
{
    /// <summary>
    /// Adds the read section: scope option cards, then filter controls only for a filtered scope,
    /// recent-count pills only for the latest scope, and the per-row toggle only when
    /// role.IsStandard. These branches are decided once per build, which is why the pill and toggle
    /// handlers call ctx.Rebuild after committing.
    /// </summary>
    private static void BuildDsReadSettings(StackPanel body, NodeEditContext ctx, DataSheetRoleView role)
    {
        var node = ctx.Node;
        var cfg = node.Config;
        var panel = NodeSettingsBuilder.Section(WorkflowLocalizer.L("wf.settings.h53"), "eye");
        body.Children.Add(panel);
        panel.Children.Add(NodeSettingsBuilder.Caption(WorkflowLocalizer.L("wf.settings.ds.readScopeHint")));
        NodeSettingsBuilder.AddOptionCards(panel, NodeSettingsAssist.ReadScopes(ctx), ctx, DsAccent);
        // 指定数据源列时额外配置筛选。
        if (NodeSettingsAssist.IsReadScopeFiltered(ctx))
        {
            var filterCols = NodeSettingsAssist.FilterColumnOptions(ctx);
            // A filtered scope with no filter columns gets an info note instead of an empty combo
            // and value box.
            if (filterCols.Count > 0)
            {
                panel.Children.Add(NodeSettingsBuilder.Caption(WorkflowLocalizer.L("wf.settings.h58")));
                panel.Children.Add(NodeSettingsBuilder.OptionCombo(filterCols));
                // A null stored filter value shows as an empty box, and the typed text is passed
                // through NullIfEmpty before it is committed.
                panel.Children.Add(NodeSettingsBuilder.SingleCommit(
                    cfg.DataSheetReadFilterValue ?? "",
                    text => ctx.Commit(c => c.DataSheetReadFilterValue = NodeSettingsBuilder.NullIfEmpty(text)),
                    WorkflowLocalizer.L("wf.settings.ds.filterValuePlaceholder")));
            }
            else
            {
                panel.Children.Add(NodeSettingsBuilder.InfoNote(WorkflowLocalizer.L("wf.settings.ds.selectTargetFirst"), DsAccent));
            }
        }
        // 指定「最新数据」时补充最近 N 行选择（1/5/10/50/100）。
        if (NodeSettingsAssist.IsReadScopeLatest(ctx))
        {
            panel.Children.Add(NodeSettingsBuilder.Caption(WorkflowLocalizer.L("wf.data.recentN")));
            var nWrap = new WrapPanel();
            foreach (var n in new[] { 1, 5, 10, 50, 100 })
            {
                // An unset count is treated as 10 for highlighting, so a null config highlights
                // the "10" pill, while a stored 7 highlights none of the five.
                var isCur = (cfg.DataSheetReadLatestCount ?? 10) == n;
                var pill = new Border
                {
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(10, 4, 10, 4),
                    Margin = new Thickness(0, 0, 4, 4),
                    Background = isCur ? NodeSettingsBuilder.HexBrush("#2606B6D4") : NodeSettingsBuilder.Brush("LanreraSurfaceTertiaryBrush", "LanreraCardBrush"),
                    Cursor = NodeSettingsBuilder.Hand,
                    Child = new TextBlock
                    {
                        Text = n.ToString(), FontSize = 11, FontWeight = FontWeight.Medium,
                        Foreground = isCur ? NodeSettingsBuilder.HexBrush(DsAccent) : NodeSettingsBuilder.Brush("LanreraTextBrush", null),
                    },
                };
                var captured = n;
                NodeSettingsBuilder.OnLeftClick(pill, () =>
                {
                    // Pending text edits are flushed before the count is committed and the panel
                    // is rebuilt, so the highlight moves to the clicked pill.
                    NodeEditContext.FlushPendingTextEdits();
                    ctx.Commit(c => c.DataSheetReadLatestCount = captured);
                    ctx.Rebuild?.Invoke();
                });
                nWrap.Children.Add(pill);
            }
            panel.Children.Add(nWrap);
        }
        if (role.IsStandard)
        {
            // The toggle starts off when DataSheetForEachRow is unset, and every change is
            // committed and then followed by a rebuild.
            panel.Children.Add(NodeSettingsBuilder.Toggle(WorkflowLocalizer.L("wf.settings.h55"),
                WorkflowLocalizer.L("wf.settings.h56"),
                cfg.DataSheetForEachRow ?? false,
                v =>
                {
                    ctx.Commit(c => c.DataSheetForEachRow = v);
                    ctx.Rebuild?.Invoke();
                }));
        }
    }

    /// <summary>
    /// Adds the write section: write-mode cards, the AI write toggle with its prompt editor, and a
    /// mapping area whose content depends on whether any effective columns exist.
    /// </summary>
    private static void BuildDsWriteSettings(StackPanel body, NodeEditContext ctx)
    {
        var node = ctx.Node;
        var cfg = node.Config;
        var panel = NodeSettingsBuilder.Section(WorkflowLocalizer.L("wf.settings.h63"), "pencil");
        body.Children.Add(panel);
        panel.Children.Add(NodeSettingsBuilder.Caption(WorkflowLocalizer.L("wf.settings.ds.writeModeHint")));
        NodeSettingsBuilder.AddOptionCards(panel, NodeSettingsAssist.WriteModes(ctx), ctx, DsAccent);
        panel.Children.Add(NodeSettingsBuilder.Divider());
        // AI 写值。
        var aiWriteOn = cfg.DataSheetWriteGenerate ?? false;
        panel.Children.Add(NodeSettingsBuilder.Toggle(WorkflowLocalizer.L("wf.settings.ds.aiWriteTitle"),
            WorkflowLocalizer.L("wf.settings.ds.aiWriteHint"), aiWriteOn,
            on =>
            {
                ctx.Commit(c => c.DataSheetWriteGenerate = on);
                ctx.Rebuild?.Invoke();
            }));
        // aiWriteOn is read when the panel is built, so the prompt editor appears or disappears
        // only through the toggle handler's Rebuild.
        if (aiWriteOn)
        {
            panel.Children.Add(NodeSettingsBuilder.Caption(WorkflowLocalizer.L("wf.settings.ds.aiWritePromptLabel")));
            panel.Children.Add(NodeSettingsBuilder.MultilineCommit(
                cfg.DataSheetAiWritePrompt ?? "",
                text => ctx.Commit(c => c.DataSheetAiWritePrompt = NodeSettingsBuilder.NullIfEmpty(text)),
                minHeight: 64, placeholder: WorkflowLocalizer.L("wf.settings.ds.aiWritePromptPlaceholder")));
        }
        // The same column list decides both whether the auto-assist button is shown and which
        // mapping rows are built below.
        var cols = NodeSettingsAssist.EffectiveColumnRows(ctx);
        panel.Children.Add(NodeSettingsBuilder.Divider());
        var mapHeader = new DockPanel { Margin = new Thickness(0, 0, 0, 2) };
        // The button is docked right and added before the caption because a DockPanel lets its
        // last child fill the remaining space, which leaves the caption on the left.
        if (cols.Count > 0)
        {
            // 自动辅助映射。
            var autoBtn = NodeSettingsBuilder.AddButton(WorkflowLocalizer.L("wf.module.action.dataSheet.autoAssist"),
                () => NodeSettingsAssist.AutoSuggestMappings(ctx));
            autoBtn.Margin = new Thickness(0);
            DockPanel.SetDock(autoBtn, Dock.Right);
            mapHeader.Children.Add(autoBtn);
        }
        // The title key depends on the write mode: one title for adding a row, another for any
        // other mode.
        mapHeader.Children.Add(NodeSettingsBuilder.Caption(WorkflowLocalizer.L(NodeSettingsAssist.IsWriteModeAddRow(ctx) ? "wf.settings.ds.addMappingTitle" : "wf.settings.ds.updateMappingTitle")));
        panel.Children.Add(mapHeader);
        // With no columns, the note shown depends on whether an import path is set: a set path
        // means a file is linked but its columns could not be read, otherwise the user is asked to
        // pick a target or link a file.
        if (cols.Count > 0)
        {
            foreach (var col in cols)
                panel.Children.Add(DsFieldMappingRow(ctx, col));
            panel.Children.Add(NodeSettingsBuilder.Caption(WorkflowLocalizer.L("wf.settings.ds.mappingVarHint")));
            if (aiWriteOn)
                panel.Children.Add(NodeSettingsBuilder.Caption(WorkflowLocalizer.L("wf.settings.ds.aiWriteMappingHint")));
        }
        else if (!string.IsNullOrWhiteSpace(cfg.DataSheetImportPath))
        {
            // 已链接文件，但当前没能读到列。
            panel.Children.Add(NodeSettingsBuilder.InfoNote(WorkflowLocalizer.L("wf.datasheet.link.columnsNotRead"), DsAccent));
        }
        else
            panel.Children.Add(NodeSettingsBuilder.InfoNote(WorkflowLocalizer.L("wf.settings.ds.selectTargetOrLinkFile"), DsAccent));
    }

    /// <summary>DataSheet 配置——关联文件区块（选择、重载或断开关联文件）。</summary>
    private static void BuildDsLinkedFile(StackPanel body, NodeEditContext ctx)
    {
        // Adds the linked-file section: a pick button, plus reload and disconnect buttons when a
        // path is present, followed by the path or a hint.
        var cfg = ctx.Node.Config;
        var panel = NodeSettingsBuilder.Section(WorkflowLocalizer.L("wf.settings.bindingDataSheet.linkedFileLabel"), "doc.badge.gearshape");
        body.Children.Add(panel);

        // The path is trimmed, so a whitespace-only path counts as no link, which matches the
        // IsNullOrWhiteSpace check in the write section.
        var linked = cfg.DataSheetImportPath?.Trim() ?? string.Empty;
        var has = linked.Length > 0;

        var actionRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
        // 选择文件（xlsx/csv）。
        var pickBtn = new Button
        {
            Content = has ? System.IO.Path.GetFileName(linked) : WorkflowLocalizer.L("wf.settings.bindingDataSheet.linkFilePlaceholder"),
            FontSize = 11, Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 6, 0),
            Background = NodeSettingsBuilder.HexBrush(has ? "#2206B6D4" : "#1106B6D4"),
            BorderBrush = NodeSettingsBuilder.HexBrush("#3306B6D4"), BorderThickness = new Thickness(1),
            Foreground = NodeSettingsBuilder.HexBrush(DsAccent), HorizontalAlignment = HorizontalAlignment.Left,
            Cursor = NodeSettingsBuilder.Hand, FontWeight = has ? FontWeight.SemiBold : FontWeight.Normal,
        };
        // Every outcome is reported to LinkSheetFile with the "pick" source: a cancelled picker
        // gives picked false and path null, a chosen file without a local path gives picked true
        // and path null, and a thrown exception is passed along as pickError. If the button has no
        // top-level window, the handler returns without reporting anything.
        pickBtn.Click += async (_, _) =>
        {
            var top = TopLevel.GetTopLevel(pickBtn);
            if (top is null) return;
            string? path = null;
            var picked = false;
            Exception? pickError = null;
            try
            {
                var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = WorkflowLocalizer.L("wf.settings.bindingDataSheet.linkedFileLabel"),
                    AllowMultiple = false,
                    FileTypeFilter = new[] { new FilePickerFileType("CSV/Excel") { Patterns = new[] { "*.csv", "*.xlsx" } } },
                });
                picked = files.Count > 0;
                // TryGetLocalPath returns null for storage items that are not backed by a local
                // file system path.
                path = picked ? files[0].TryGetLocalPath() : null;
            }
            catch (Exception ex)
            {
                pickError = ex;
            }

            NodeSettingsAssist.LinkSheetFile(ctx, path, "pick", picked, pickError);
        };
        actionRow.Children.Add(pickBtn);

        if (has)
        {
            // 手动重读已链接文件。
            var reloadBtn = new Button
            {
                Content = WorkflowLocalizer.L("wf.datasheet.link.reloadHeader"),
                FontSize = 10, Padding = new Thickness(8, 5, 8, 5), Margin = new Thickness(0, 0, 6, 0),
                Background = NodeSettingsBuilder.Brush("LanreraSurfaceTertiaryBrush", "LanreraCardBrush"),
                BorderThickness = new Thickness(0),
                Foreground = NodeSettingsBuilder.Brush("LanreraSecondaryTextBrush", "LanreraTextBrush"),
                Cursor = NodeSettingsBuilder.Hand,
            };
            // Reload passes the path captured when the section was built, with picked set to true
            // and no error.
            reloadBtn.Click += (_, _) => NodeSettingsAssist.LinkSheetFile(ctx, linked, "reload", true, null);
            actionRow.Children.Add(reloadBtn);

            var disconnectBtn = new Button
            {
                Content = WorkflowLocalizer.L("wf.datasheet.link.disconnect"),
                FontSize = 10, Padding = new Thickness(8, 5, 8, 5),
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Foreground = NodeSettingsBuilder.Brush("LanreraSecondaryTextBrush", "LanreraTextBrush"),
                Cursor = NodeSettingsBuilder.Hand,
            };
            disconnectBtn.Click += (_, _) => NodeSettingsAssist.UnlinkSheetFile(ctx);
            actionRow.Children.Add(disconnectBtn);
        }

        panel.Children.Add(actionRow);
        // The button shows only the file name, so the full path is shown here as a caption.
        panel.Children.Add(has
            ? NodeSettingsBuilder.Caption(linked)
            : NodeSettingsBuilder.Hint(WorkflowLocalizer.L("wf.settings.bindingDataSheet.linkedFileHint")));
    }

    /// <summary>
    /// Builds one mapping row with a fixed 70-pixel label column (type glyph plus the column name,
    /// cut off with an ellipsis) and a star-sized template box. The box is filled from
    /// MappingTemplate by column id, and each commit sends both the id and the name to
    /// SetMappingTemplate.
    /// </summary>
    private static Control DsFieldMappingRow(NodeEditContext ctx, ColumnRow col)
    {
        var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70, GridUnitType.Pixel) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var label = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        label.Children.Add(NodeSettingsBuilder.GlyphText(col.TypeIcon, 9, NodeSettingsBuilder.HexBrush(col.TypeColorHex), margin: new Thickness(0, 0, 4, 0)));
        label.Children.Add(new TextBlock { Text = col.Name, FontSize = 10, FontWeight = FontWeight.Medium, Foreground = NodeSettingsBuilder.Brush("LanreraTextBrush", null), TextTrimming = TextTrimming.CharacterEllipsis });
        Grid.SetColumn(label, 0);
        row.Children.Add(label);
        var tb = NodeSettingsBuilder.SingleCommit(
            NodeSettingsAssist.MappingTemplate(ctx, col.Id),
            text => NodeSettingsAssist.SetMappingTemplate(ctx, col.Id, col.Name, text),
            WorkflowLocalizer.L("wf.settings.ds.mappingPlaceholder"));
        tb.FontSize = 10;
        Grid.SetColumn(tb, 1);
        row.Children.Add(tb);
        return row;
    }
}
