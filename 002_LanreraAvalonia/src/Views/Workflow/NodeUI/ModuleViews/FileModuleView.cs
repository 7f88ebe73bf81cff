/*
 * Builds the editing card for a file-action workflow node. Build passes BuildCard to
 * ModuleHost.Create as the builder, and BuildCard works from a ModuleEditScope. BuildCard reads
 * flags on that scope to choose one of two layouts. One is the organize layout: an action grid
 * plus path fields. The other is the standard layout: scope, selection and AI prompt regions. Text
 * editors write their values back through setter delegates on the scope (SetFilePath,
 * SetFileDestination, SetFileAiPrompt). Option chips and grid cells act through their own options.
 * Browse buttons put the picked path into the visible box and pass it to the same setter, so the
 * box and the stored value stay in step.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.ViewModels;

namespace Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;

/// <summary>FILE 모듈 카드 — 범위(스코프 칩)/선택(선택 칩)/실행(인라인 AI 프롬프트, 반자동). 조작 모드는 mode 칩, 정리하기(ORGANIZE)는 작업 종류 격자+경로 수집으로 분기.</summary>
internal static class FileModuleView
{
    public static Control Build(string nodeId, WorkflowEditorViewModel vm, bool isSelected)
        => ModuleHost.Create(nodeId, vm, isSelected, BuildCard);

    /// <summary>파일 조작 노드 visual 카드.
    /// 경계 — Part.Region: actionFile.scope 범위, actionFile.select 선택, actionFile.prompt AI 제안 한 줄.
    /// 정리하기는 작업 종류 격자와 경로 칸으로 대신한다.</summary>
    private static Control BuildCard(ModuleEditScope ctx, bool isSelected)
    {
        // The accent is worked out once and passed to every section, so chips, grid cells and
        // field tints share one colour.
        string accent = ModuleCardChrome.AccentHex(ctx);
        var body = new StackPanel { Spacing = 8, Margin = new Thickness(12, 8, 12, 8) };

        // The mode chips are added before the branch, so they appear in both the organize and the
        // standard layout.
        body.Children.Add(ModuleCardBits.Segmented(ctx.FileModes, accent, iconSize: 9));

        // The organize layout returns early, so it never shows the scope, selection or prompt
        // regions.
        if (ctx.FileIsOrganize)
        {
            body.Children.Add(OrganizeSection(ctx, accent));
            return ModuleCardBits.Shell(ctx, isSelected, body);
        }

        // Each standard region is wrapped by Part with its region key, and dividers separate the
        // three.
        body.Children.Add(ModuleCardBits.Part(ScopeSection(ctx, accent), "actionFile.scope"));
        body.Children.Add(ModuleCardChrome.Divider());
        body.Children.Add(ModuleCardBits.Part(SelectSection(ctx, accent), "actionFile.select"));
        body.Children.Add(ModuleCardChrome.Divider());
        body.Children.Add(ModuleCardBits.Part(PromptSection(ctx, accent), "actionFile.prompt"));

        return ModuleCardBits.Shell(ctx, isSelected, body);
    }

    // 범위 칩 + (고정된 폴더일 때) 경로 + 폴더 찾아보기.
    private static Control ScopeSection(ModuleEditScope ctx, string accent)
    {
        // Only the RGB channels are kept, so they can be reused with alpha 0x0F (15 of 255, about
        // 6%) as a faint field tint.
        var accentColor = NodeSettingsBuilder.HexBrush(accent).Color;
        var section = new StackPanel { Spacing = 4 };
        section.Children.Add(ModuleCardBits.FieldLabel(WorkflowLocalizer.L("wf.module.action.file.accessScope")));
        section.Children.Add(ModuleCardBits.ToggleRow(ctx.FileSearchScopes, accent));

        // Without a custom folder, the section is just the label and the scope toggles, with no
        // path row.
        if (!ctx.FileHasCustomDir)
            return section;

        // 고른 폴더는 경로 칸과 FilePath에 함께 반영한다.
        var path = ModuleCardBits.PlainField(
            NodeSettingsBuilder.SingleCommit(ctx.FilePath, ctx.SetFilePath, WorkflowLocalizer.L("wf.module.action.file.folderPath"), true),
            10, 12, 5, 5, 5,
            new SolidColorBrush(Color.FromArgb(0x0F, accentColor.R, accentColor.G, accentColor.B)), true);
        // The setter stores the picked folder, and assigning path.Text makes the visible box show
        // that same value.
        var browse = ModuleCardBits.FolderPickButton(accent, picked => { path.Text = picked; ctx.SetFilePath(picked); });
        browse.Margin = new Thickness(4, 0, 0, 0);
        // The browse button is docked right and added first, so with LastChildFill the path field,
        // as the last child, takes the remaining width.
        DockPanel.SetDock(browse, Dock.Right);
        section.Children.Add(new DockPanel { LastChildFill = true, Children = { browse, path } });
        return section;
    }

    // 선택 칩 — 선택 방식 칩 줄 + 다수 선택이면 파일 종류 칩과 안내.
    private static Control SelectSection(ModuleEditScope ctx, string accent)
    {
        var section = new StackPanel { Spacing = 4 };
        section.Children.Add(ModuleCardBits.FieldLabel(WorkflowLocalizer.L("wf.module.action.file.selection")));
        section.Children.Add(ModuleCardBits.Segmented(ctx.FileSelectModes, accent, iconSize: 9));

        // The file-type filters and the hint are added only for multi-select; the other selection
        // modes stop after the chip row.
        if (!ctx.FileSelectIsMulti)
            return section;

        section.Children.Add(ModuleCardBits.ToggleRow(ctx.FileTypeFilters, accent, 8, 9, 4, 4));
        section.Children.Add(new KoreanTextBlock
        {
            Text = WorkflowLocalizer.L("wf.module.action.file.multiSelectHint"), FontSize = 9, Opacity = 0.8,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"),
            TextWrapping = TextWrapping.Wrap
        });
        return section;
    }

    // 정리하기 부속: 작업 종류 격자 + 경로 수집(작업의 소스 칸에 따른 고정 폴더/찾아보기) + 도착 경로/이름.
    private static Control OrganizeSection(ModuleEditScope ctx, string accent)
    {
        var section = new StackPanel { Spacing = 8 };

        var actionColumn = new StackPanel { Spacing = 4 };
        actionColumn.Children.Add(ModuleCardBits.FieldLabel(WorkflowLocalizer.L("wf.settings.file.actionType")));
        // The organize actions are laid out as a three-column grid rather than a chip row.
        actionColumn.Children.Add(ActionGrid(ctx.FileOrganizeActions, accent));
        section.Children.Add(actionColumn);

        section.Children.Add(ModuleCardChrome.Divider());

        // 정리하기는 대상(source)의 "수집 경로" 한 줄.
        section.Children.Add(PathField(ctx.FileSourceLabel, WorkflowLocalizer.L("wf.settings.h27"), ctx.FilePath, ctx.SetFilePath, pickFiles: !ctx.FileSourceIsFolder, accent));

        // The destination row and its folder hint only appear when the chosen action needs a
        // destination.
        if (ctx.FileShowsDestination)
        {
            section.Children.Add(PathField(WorkflowLocalizer.L("wf.settings.file.destinationPath"), WorkflowLocalizer.L("wf.settings.h29"), ctx.FileDestination, ctx.SetFileDestination, pickFiles: false, accent));
            section.Children.Add(Hint(WorkflowLocalizer.L("wf.module.action.file.destinationFolderHint"), 0.8));
        }

        if (ctx.FileShowsNewName)
        {
            // 새 파일 이름은 도착 값(FileDestination) 칸을 함께 쓴다.
            var accentColor = NodeSettingsBuilder.HexBrush(accent).Color;
            var nameField = ModuleCardBits.PlainField(
                NodeSettingsBuilder.SingleCommit(ctx.FileDestination, ctx.SetFileDestination, WorkflowLocalizer.L("wf.settings.h30"), false),
                10, 12, 5, 5, 5,
                new SolidColorBrush(Color.FromArgb(0x0F, accentColor.R, accentColor.G, accentColor.B)), false);
            section.Children.Add(new StackPanel { Spacing = 4, Children = { ModuleCardBits.FieldLabel(WorkflowLocalizer.L("wf.settings.file.newFileName")), nameField } });
        }

        // The trash icon and hint appear only when the scope flags a delete action.
        if (ctx.FileShowsDeleteHint)
        {
            section.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 4,
                Children =
                {
                    ModuleCardBits.Icon("trash", 9, NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush")),
                    new KoreanTextBlock
                    { Text = WorkflowLocalizer.L("wf.module.action.file.deleteToTrashHint"), FontSize = 9,
                      Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), TextWrapping = TextWrapping.Wrap }
                }
            });
        }

        // These two hints always close the organize layout, at opacity 0.6, fainter than the 0.8
        // of the destination hint.
        section.Children.Add(Hint(WorkflowLocalizer.L("wf.settings.h28"), 0.6));
        section.Children.Add(Hint(WorkflowLocalizer.L("wf.module.action.file.sandboxHint"), 0.6));

        return section;
    }

    // 파일 작업 격자 — 열 3개, 칸마다 아이콘 + 작업 이름 가로 한 줄, 선택된 칸은 액센트 글자 + 옅은 액센트 배경.
    private static Control ActionGrid(IReadOnlyList<NodeOption> options, string accent)
    {
        // Columns 0, 2 and 4 hold cells, and columns 1 and 3 are fixed 4-pixel gaps.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,4,*,4,*") };
        // Integer ceiling of Count/3: for example, 7 options give (7+2)/3 = 3 rows, 3 options give
        // 1 row, and an empty list gives 0 rows and an empty grid.
        int rows = (options.Count + 2) / 3;
        for (int rv = 0; rv < rows; rv++)
        {
            // A 4-pixel spacer row goes before every content row except the first, so content rows
            // sit at even indices 0, 2, 4 and so on.
            if (rv > 0) grid.RowDefinitions.Add(new RowDefinition(4, GridUnitType.Pixel));
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        }
        for (int idx = 0; idx < options.Count; idx++)
        {
            var o = options[idx];
            // The selected option uses the accent for its icon and text, and the others use the
            // secondary label brush.
            var brush = o.IsSelected ? NodeSettingsBuilder.HexBrush(accent) : NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush");
            var cell = new Border
            {
                Padding = new Thickness(0, 5),
                CornerRadius = new CornerRadius(6),
                Background = o.IsSelected ? ModuleCardBits.Tint(NodeSettingsBuilder.HexBrush(accent), 0.15) : ModuleCardBits.Tint(NodeSettingsBuilder.Brush("LanreraSystemLabelBrush"), 0.04),
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 3,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Children =
                    {
                        ModuleCardBits.Icon(o.Icon, 8, brush),
                        new TextBlock { Text = o.Label, FontSize = 9, FontWeight = FontWeight.Medium, Foreground = brush, VerticalAlignment = VerticalAlignment.Center }
                    }
                }
            };
            // The lambda captures this iteration's option, so each cell's tap calls Apply on its
            // own option.
            cell.Tapped += (_, _) => o.Apply();
            // This maps the index onto content rows and columns, skipping the gaps: for example,
            // idx 4 gives row (4/3)*2 = 2 and column (4%3)*2 = 2, the middle cell of the second
            // content row.
            Grid.SetRow(cell, (idx / 3) * 2);
            Grid.SetColumn(cell, (idx % 3) * 2);
            grid.Children.Add(cell);
        }
        return grid;
    }

    // 라벨 + 경로 칸 + 찾아보기 — 정리하기의 소스/도착지 둘이 같은 형태라 한 벌로 쓴다.
    // pickFiles: 소스가 파일이면 파일 찾아보기, 도착지/폴더 소스는 폴더 찾아보기.
    private static Control PathField(string label, string placeholder, string value, Action<string> commit, bool pickFiles, string accent)
    {
        var accentColor = NodeSettingsBuilder.HexBrush(accent).Color;
        var section = new StackPanel { Spacing = 4 };
        section.Children.Add(ModuleCardBits.FieldLabel(label));
        var path = ModuleCardBits.PlainField(
            NodeSettingsBuilder.SingleCommit(value, commit, placeholder, true),
            10, 12, 5, 5, 5,
            new SolidColorBrush(Color.FromArgb(0x0F, accentColor.R, accentColor.G, accentColor.B)), true);
        // The same commit delegate handles both typed text and browse picks, and pickFiles is
        // passed through to choose file or folder picking.
        var browse = ModuleCardBits.FolderPickButton(accent, picked => { path.Text = picked; commit(picked); }, pickFiles);
        browse.Margin = new Thickness(4, 0, 0, 0);
        DockPanel.SetDock(browse, Dock.Right);
        section.Children.Add(new DockPanel { LastChildFill = true, Children = { browse, path } });
        return section;
    }

    /// <summary>
    /// Shared small wrapped caption in the secondary label colour, and callers choose how faint it
    /// is through opacity.
    /// </summary>
    private static Control Hint(string text, double opacity) => new KoreanTextBlock
    {
        Text = text, FontSize = 9, Opacity = opacity,
        Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"),
        TextWrapping = TextWrapping.Wrap
    };

    private static Control PromptSection(ModuleEditScope ctx, string accent)
    {
        // The same 0x0F accent tint as the path fields is used here as the editor's focus
        // background.
        var accentColor = NodeSettingsBuilder.HexBrush(accent).Color;
        var section = new StackPanel { Spacing = 3 };
        section.Children.Add(ModuleCardBits.FieldLabel(WorkflowLocalizer.L("wf.module.action.file.aiPromptLabel")));
        // MinHeight 55(≈2.5줄).
        var prompt = ModuleCardBits.FillEditor(NodeSettingsBuilder.MultilineCommit(ctx.FileAiPrompt, ctx.SetFileAiPrompt, 55, WorkflowLocalizer.L("wf.module.action.file.aiPromptPlaceholder"), false),
            fontSize: 11, vPad: 5, hPad: 6,
            focusBackground: new SolidColorBrush(Color.FromArgb(0x0F, accentColor.R, accentColor.G, accentColor.B)),
            inset: (10, 9, 9, 0.4));
        // The prompt is saved through SetFileAiPrompt by the multiline commit editor, so this
        // section returns only the label and the editor.
        section.Children.Add(prompt);
        return section;
    }
}
