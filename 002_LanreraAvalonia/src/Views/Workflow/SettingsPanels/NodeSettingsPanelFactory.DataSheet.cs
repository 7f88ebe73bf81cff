/*
 * Builds the type-specific settings controls for one workflow node inside a StackPanel.
 * FillTypeFields looks up the node and wraps it in a NodeEditContext whose Rebuild callback clears
 * the panel and draws it again. BuildTypeFields then picks one builder per panel key. The
 * data-sheet builders share one layout: a role picker or hint section, optional mode cards, the
 * target-database section, then mode details. Edits are written through ctx.Commit, and changes
 * that alter which controls exist also call ctx.Rebuild so the panel matches the new config.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.ViewModels;
using Lanrera.Windows.WorkflowEngine;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Avalonia.Views.Workflow.SettingsPanels;

public static partial class NodeSettingsPanelFactory
{
    /// <summary>
    /// Hex accent colours handed to NodeSettingsBuilder. DsAccent tints the data-sheet info note,
    /// sheet cards, add-column button and create/select toggle built below.
    /// </summary>
    private const string DsAccent = "#06B6D4";
    private const string DocAccent = "#F97316";
    private const string CalAccent = "#AF52DE";
    private const string AttachAccent = "#EC4899";

    /// <summary>
    /// Returns without touching body when the view model has no node for nodeId.
    /// </summary>
    internal static void FillTypeFields(StackPanel body, string nodeId, WorkflowEditorViewModel vm)
    {
        WorkflowNode node = vm.NodeFor(nodeId);
        if (node == null)
            return;

        var ctx = new NodeEditContext(node, vm);
        // Rebuild is assigned before the first build so builders can capture and invoke it. It
        // clears body first; without the Clear, every rebuild would append a second copy of all
        // sections. The closure keeps the same ctx, so later rebuilds read the node's current
        // config.
        ctx.Rebuild = () =>
        {
            body.Children.Clear();
            BuildTypeFields(body, ctx);
        };
        BuildTypeFields(body, ctx);
    }

    private static void BuildTypeFields(StackPanel body, NodeEditContext ctx)
    {
        // A key with no matching case falls out of the switch and adds nothing to body. Only
        // "dataSheet" gets the role picker; the loop and binding variants pass fixed roles
        // instead.
        switch (NodeSettingsAssist.PanelKey(ctx))
        {
            case "triggerEmail":
                BuildTriggerEmail(body, ctx);
                return;
            case "triggerOrganization":
                BuildTriggerOrganization(body, ctx);
                return;
            case "triggerSchedule":
                BuildTriggerSchedule(body, ctx);
                return;
            case "composeMail":
                BuildComposeMail(body, ctx);
                return;
            case "filter":
                BuildFilter(body, ctx);
                return;
            case "recipientSuggestion":
                BuildRecipientSuggestion(body, ctx);
                return;
            case "mailEditBody":
                BuildMailEditBody(body, ctx);
                return;
            case "mailClassify":
                BuildMailClassify(body, ctx);
                return;
            case "mailSummary":
                BuildMailSummary(body, ctx);
                return;
            case "alarm":
                BuildAlarm(body, ctx);
                return;
            case "attachment":
                BuildAttachment(body, ctx);
                return;
            case "calendar":
                BuildCalendar(body, ctx);
                return;
            case "apiRequest":
                BuildRetiredNode(body, ctx);
                return;
            case "file":
                BuildFileSearch(body, ctx);
                return;
            case "dataSheet":
                BuildDataSheet(body, ctx, true);
                return;
            case "loopDataSheet":
                BuildLoopDataSheet(body, ctx);
                return;
            case "bindingDataSheet":
                BuildBindingDataSheet(body, ctx);
                return;
            case "bulkMail":
                BuildBulkMail(body, ctx);
                return;
            case "webCrawl":
                BuildWebCrawl(body, ctx);
                return;
            case "mailQuery":
                BuildMailQuery(body, ctx);
                return;
            case "mailAggregate":
                BuildMailAggregate(body, ctx);
                return;
            case "document":
                BuildDocument(body, ctx);
                return;
            case "humanApproval":
                BuildHumanApproval(body, ctx);
                return;
            case "drafting":
                BuildDrafting(body, ctx);
                return;
        }
    }

    /// <summary>
    /// The effective role decides two things: the caption under the picker and whether mode cards
    /// appear. For example, a non-standard role yields picker, divider, target database, divider,
    /// mode detail, with no mode-selection section.
    /// </summary>
    private static void BuildDataSheet(StackPanel body, NodeEditContext ctx, bool hasRolePicker)
    {
        DataSheetRoleView role = NodeSettingsAssist.EffectiveRole(ctx);
        if (hasRolePicker)
        {
            body.Children.Add(NodeSettingsBuilder.Section(
                WorkflowLocalizer.L("wf.settings.h40"), "square.stack.3d.up",
                NodeSettingsBuilder.SegmentedOptions(NodeSettingsAssist.RoleOptions(ctx)),
                NodeSettingsBuilder.Caption(role.Description)));
            body.Children.Add(NodeSettingsBuilder.Divider());
        }

        if (role.IsStandard)
        {
            BuildDsModeSelection(body, ctx);
            body.Children.Add(NodeSettingsBuilder.Divider());
        }

        BuildDsTargetDatabase(body, ctx);
        body.Children.Add(NodeSettingsBuilder.Divider());
        BuildDsModeDetail(body, ctx, role);
    }

    /// <summary>
    /// Has no mode-selection cards, and the detail section always uses LoopRole rather than the
    /// node's chosen role.
    /// </summary>
    private static void BuildLoopDataSheet(StackPanel body, NodeEditContext ctx)
    {
        body.Children.Add(NodeSettingsBuilder.Section(
            WorkflowLocalizer.L("wf.settings.ds.loopTitle"), "repeat",
            NodeSettingsBuilder.Caption(WorkflowLocalizer.L("wf.settings.ds.loopHint"))));
        body.Children.Add(NodeSettingsBuilder.Divider());

        BuildDsTargetDatabase(body, ctx);
        body.Children.Add(NodeSettingsBuilder.Divider());
        BuildDsModeDetail(body, ctx, NodeSettingsAssist.LoopRole());
    }

    /// <summary>
    /// Unlike the loop variant, this one shows the mode-selection cards, although its detail
    /// section is fixed to BindingRole.
    /// </summary>
    private static void BuildBindingDataSheet(StackPanel body, NodeEditContext ctx)
    {
        body.Children.Add(NodeSettingsBuilder.Section(
            WorkflowLocalizer.L("wf.settings.ds.bindingTitle"), "arrow.up.and.down",
            NodeSettingsBuilder.Caption(WorkflowLocalizer.L("wf.settings.ds.bindingHint"))));
        body.Children.Add(NodeSettingsBuilder.Divider());

        BuildDsModeSelection(body, ctx);
        body.Children.Add(NodeSettingsBuilder.Divider());
        BuildDsTargetDatabase(body, ctx);
        body.Children.Add(NodeSettingsBuilder.Divider());
        BuildDsModeDetail(body, ctx, NodeSettingsAssist.BindingRole());
    }

    /// <summary>「操作」模式卡片排在「操作数据库」与「链接到文件」之上。</summary>
    private static void BuildDsModeSelection(StackPanel body, NodeEditContext ctx)
    {
        // The section is added to body before the option cards are appended to it, so the cards
        // render inside this section in order.
        StackPanel section = NodeSettingsBuilder.Section(
            WorkflowLocalizer.L("wf.settings.h52"), "arrow.left.arrow.right");
        body.Children.Add(section);
        NodeSettingsBuilder.AddOptionCards(section,
            NodeSettingsAssist.DataSheetModes(ctx), ctx);
    }

    /// <summary>操作数据库：按切换按钮显示「选已有表」或「建新表」。</summary>
    private static void BuildDsTargetDatabase(StackPanel body, NodeEditContext ctx)
    {
        var wfCfg = ctx.Node.Config;

        StackPanel section = NodeSettingsBuilder.Section(
            WorkflowLocalizer.L("wf.settings.h46"), "cylinder.split.1x2");
        body.Children.Add(section);

        // "== true" treats a null flag as false, so a node that has never set it shows the
        // existing-sheet list.
        bool createNewSheet = wfCfg.DataSheetCreateNewSheet == true;
        if (createNewSheet)
            BuildDsCreateNewSheet(section, ctx);
        else
            BuildDsExistingSheetList(section, ctx);

        // 创建 ⇄ 选择切换。
        section.Children.Add(DsModeSwitchButton(createNewSheet, () =>
        {
            // "!= true" maps null to true, so the toggle goes null→true, false→true, true→false.
            // Rebuild is needed because this section's contents depend on the flag.
            ctx.Commit(cfg => cfg.DataSheetCreateNewSheet = cfg.DataSheetCreateNewSheet != true);
            ctx.Rebuild?.Invoke();
        }));
    }

    /// <summary>从可用数据表中选择。</summary>
    private static void BuildDsExistingSheetList(StackPanel section, NodeEditContext ctx)
    {
        var wfCfg = ctx.Node.Config;
        // Snapshots the available sheets. With none, only a note and a hint are shown and no
        // selectable cards are built.
        var sheets = ctx.Vm.AvailableDataSheets.ToList();
        if (sheets.Count == 0)
        {
            section.Children.Add(NodeSettingsBuilder.InfoNote(
                WorkflowLocalizer.L("wf.settings.h47"), DsAccent));
            section.Children.Add(NodeSettingsBuilder.Hint(
                WorkflowLocalizer.L("wf.settings.ds.addSheetNodeHint")));
            return;
        }

        foreach (var sheet in sheets)
        {
            // A card is marked selected only when its Id equals the stored DataSheetId.
            bool selected = wfCfg.DataSheetId == sheet.Id;
            // Previews at most three column names. Columns A, B, C, D give "A, B, C" and a meta
            // line of the localized size plus " · A, B, C". With no columns, cols is empty and the
            // separator is left out.
            string cols = sheet.Columns.Count == 0 ? ""
                : string.Join(", ", sheet.Columns.Take(3).Select(col => col.Name));
            string meta = WorkflowLocalizer.L("wf.dataSheet.size", sheet.RowCount, sheet.ColumnCount)
                + (cols.Length > 0 ? " · " + cols : "");
            section.Children.Add(NodeSettingsBuilder.SelectableOptionCard(
                "tablecells", sheet.Name, meta, selected, DsAccent, ctx,
                () => ctx.Commit(cfg =>
                {
                    cfg.DataSheetId = sheet.Id;
                    cfg.DataSheetName = sheet.Name;
                    cfg.DataSheetCreateNewSheet = false;
                })));
        }
    }

    /// <summary>"创建新数据表"名称与列设计。有导入文件时列来自文件，只读。</summary>
    private static void BuildDsCreateNewSheet(StackPanel section, NodeEditContext ctx)
    {
        var wfCfg = ctx.Node.Config;
        // Import mode is on whenever DataSheetImportPath has any non-whitespace text. In that mode
        // the column list is read-only.
        bool importing = !string.IsNullOrWhiteSpace(wfCfg.DataSheetImportPath);

        section.Children.Add(NodeSettingsBuilder.Caption(WorkflowLocalizer.L("wf.settings.h48")));
        // Typed text goes through NullIfEmpty before it is stored as the new sheet name.
        section.Children.Add(NodeSettingsBuilder.SingleCommit(wfCfg.DataSheetNewSheetName ?? "",
            t => ctx.Commit(cfg => cfg.DataSheetNewSheetName = NodeSettingsBuilder.NullIfEmpty(t)),
            WorkflowLocalizer.L("wf.settings.h49")));

        section.Children.Add(NodeSettingsBuilder.Caption(WorkflowLocalizer.L("wf.settings.h50")));
        if (importing)
            section.Children.Add(NodeSettingsBuilder.Hint(WorkflowLocalizer.L("wf.settings.ds.columnsFromFile")));

        foreach (var col in NodeSettingsAssist.NewSheetColumnRows(ctx))
        {
            // Copies the id into a loop-local so each delete lambda captures its own column's id.
            string columnId = col.Id;
            section.Children.Add(DsNewColumnRow(col,
                importing ? null : () =>
                {
                    NodeSettingsAssist.DeleteNewSheetColumn(ctx, columnId);
                    ctx.Rebuild?.Invoke();
                }));
        }

        // Stops before the add-column row, so imported columns cannot be extended here.
        if (importing)
            return;   // 列来自文件，只读

        // 添加新列：名称 · 类型 · 确认。
        var row = new Grid {Margin = new Thickness(0, 4, 0, 0)};
        row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        var nameBox = NodeSettingsBuilder.TextInput("");
        nameBox.FontSize = 11;
        nameBox.Margin = new Thickness(0, 0, 4, 0);
        PlaceholderHelper.Attach(nameBox, WorkflowLocalizer.L("wf.settings.h51"));
        Grid.SetColumn(nameBox, 0);
        row.Children.Add(nameBox);

        // Local state shared by two closures: the combo's callback overwrites it, and the confirm
        // click reads the latest value. Each Rebuild creates a fresh row, so after an add the type
        // returns to DefaultColumnTypeKey.
        string pendingTypeKey = NodeSettingsAssist.DefaultColumnTypeKey;
        var typeCombo = NodeSettingsBuilder.OptionCombo(
            NodeSettingsAssist.ColumnTypeOptions(pendingTypeKey, k => pendingTypeKey = k));
        typeCombo.FontSize = 11;
        typeCombo.Width = 96;
        typeCombo.Margin = new Thickness(0, 0, 4, 0);
        Grid.SetColumn(typeCombo, 1);
        row.Children.Add(typeCombo);

        var confirm = NodeSettingsBuilder.IconButton(26, 26, 6);
        confirm.Content = new Lanrera.Avalonia.Controls.SymbolIcon{
            Symbol = "plus.circle", PointSize = 12, Weight = Lanrera.Avalonia.Platform.SymbolWeight.Semibold,
            FallbackData = ModuleCardChrome.Fallback("plus.circle"), FallbackSize = 14};
        confirm.FontSize = 12;
        confirm.Foreground = NodeSettingsBuilder.HexBrush(DsAccent);
        confirm.VerticalAlignment = VerticalAlignment.Center;
        confirm.Click += (_, _) =>
        {
            // A null Text is passed as an empty string. The following Rebuild redraws the column
            // list and clears the name box.
            NodeSettingsAssist.AddNewSheetColumn(ctx, nameBox.Text ?? string.Empty, pendingTypeKey);
            ctx.Rebuild?.Invoke();
        };
        Grid.SetColumn(confirm, 2);
        row.Children.Add(confirm);

        section.Children.Add(row);
    }

    /// <summary>新列行卡片：类型图标在左，类型标签与可选的删除按钮在右。</summary>
    private static Control DsNewColumnRow(ColumnRow col, Action? onDelete)
    {
        // Dock order matters: children docked Right are placed from the right edge in the order
        // added. The delete button ends up outermost, then the type label, and the name text fills
        // the rest as the last child because LastChildFill is set.
        var dock = new DockPanel{LastChildFill = true};
        if (onDelete != null)
        {
            Button del = NodeSettingsBuilder.DeleteButton(onDelete);
            DockPanel.SetDock(del, Dock.Right);
            dock.Children.Add(del);
        }

        TextBlock type = new TextBlock{
            Text = col.TypeLabel, FontSize = 9,
            Margin = new Thickness(6, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = NodeSettingsBuilder.Brush("LanreraSecondaryTextBrush", "LanreraTextBrush")
        };
        DockPanel.SetDock(type, Dock.Right);
        dock.Children.Add(type);

        // The type badge is tinted with the column's own TypeColorHex, not an accent constant.
        Control badge = NodeSettingsBuilder.GlyphText(col.TypeIcon, 10, NodeSettingsBuilder.HexBrush(col.TypeColorHex), 16);
        DockPanel.SetDock(badge, Dock.Left);
        dock.Children.Add(badge);
        dock.Children.Add(new TextBlock{
            Text = col.Name, FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = NodeSettingsBuilder.Brush("LanreraTextBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        // Wraps the row in a rounded card, with two theme brush keys passed for its background.
        return new Border{
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 4, 8, 4),
            Margin = new Thickness(0, 2, 0, 2),
            Background = NodeSettingsBuilder.Brush("LanreraSurfaceTertiaryBrush", "LanreraCardBrush"),
            Child = dock
        };
    }

    /// <summary>创建 ⇄ 选择切换按钮：圈加/撤销回箭头。</summary>
    private static Button DsModeSwitchButton(bool creating, Action onClick)
    {
        // "creating" reflects the current mode, and the label offers the opposite. While creating,
        // it shows a back arrow with the switch-to-existing text; otherwise it shows a plus with
        // the create-new text.
        Button btn = new Button
        {
            FontSize = 10,
            Padding = new Thickness(0, 6, 0, 2),
            Margin = new Thickness(0, 4, 0, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = NodeSettingsBuilder.HexBrush(DsAccent),
            HorizontalAlignment = HorizontalAlignment.Center,
            Cursor = NodeSettingsBuilder.Hand
        };
        StackPanel label = new StackPanel{Orientation = Orientation.Horizontal};
        label.Children.Add(NodeSettingsBuilder.GlyphText(
            creating ? "arrow.uturn.backward" : "plus.circle", 10, NodeSettingsBuilder.HexBrush(DsAccent), margin: new Thickness(0, 0, 5, 0)));
        label.Children.Add(new TextBlock
        {
            Text = WorkflowLocalizer.L(creating ? "wf.settings.ds.switchToExisting" : "wf.settings.ds.createNew"),
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center
        });
        btn.Content = label;
        // The button only forwards clicks; the caller's action does the commit and rebuild.
        btn.Click += (_, _) => onClick();
        return btn;
    }

    /// <summary>模式详情：链接到文件，然后是读取或写入设置。</summary>
    private static void BuildDsModeDetail(StackPanel body, NodeEditContext ctx, DataSheetRoleView role)
    {
        // The linked-file section always comes first. IsReadMode then picks read or write
        // settings, and the role is passed on only to the read builder.
        BuildDsLinkedFile(body, ctx);
        body.Children.Add(NodeSettingsBuilder.Divider());

        if (NodeSettingsAssist.IsReadMode(ctx, role))
            BuildDsReadSettings(body, ctx, role);
        else
            BuildDsWriteSettings(body, ctx);
    }
}
