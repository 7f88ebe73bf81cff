/*
 * Builds the editable card for a document module node. Build hands BuildCard to ModuleHost.Create
 * together with the node id, view model and selection flag. BuildCard stacks five tagged parts
 * (source, type, prompt, sections, export) inside the shared shell, with faint dividers around the
 * prompt. Each part reads its current values from the ModuleEditScope and writes edits back
 * through the scope's setters or through the Apply, Add and Remove callbacks. The type, section
 * and export lists are walked once while building, and the export path field is added only when
 * the chosen format is not markdown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Avalonia.Platform;
using Lanrera.Avalonia.Views.Workflow.Components;
using Lanrera.Avalonia.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.ViewModels;

namespace Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;

/// <summary>문서 모듈 카드 — 드로어 `documentSettings` 의 카드형 재현(원본 AccentDocument=그라파이트 모드 액센트).
/// 웹 DocModule: 원본 출처 블록 · 타입 칩(5) · 구분선 · AI 생성 기준(PromptCard) · 구분선 · 제목 블록(라벨+목록행+시스템블루 '추가')</summary>
internal static class DocumentModuleView
{
    public static Control Build(string nodeId, WorkflowEditorViewModel vm, bool isSelected)
        => ModuleHost.Create(nodeId, vm, isSelected, BuildCard);

    private static Control BuildCard(ModuleEditScope ctx, bool isSelected)
    {
        // The accent hex is resolved once and passed to the type, sections and export parts, so
        // their pills, add icon and field tints share one color.
        var accent = ModuleCardChrome.AccentHex(ctx);
        var body = new StackPanel { Spacing = 10, Margin = new Thickness(10) };
        // Each part is wrapped by ModuleCardBits.Part with its own "actionDocument.*" key string,
        // taken as it stands.
        body.Children.Add(ModuleCardBits.Part(SourceRow(ctx), "actionDocument.source"));
        body.Children.Add(ModuleCardBits.Part(TypePills(ctx, accent), "actionDocument.type"));
        body.Children.Add(ModuleCardBits.FaintDivider());
        body.Children.Add(ModuleCardBits.Part(PromptSection(ctx), "actionDocument.prompt"));
        body.Children.Add(ModuleCardBits.FaintDivider());
        body.Children.Add(ModuleCardBits.Part(SectionsBlock(ctx, accent), "actionDocument.sections"));
        body.Children.Add(ModuleCardBits.Part(ExportSection(ctx, accent), "actionDocument.export"));
        // The finished body goes into ModuleCardBits.Shell together with the selection flag, so
        // selected and unselected cards share the same inner content.
        return ModuleCardBits.Shell(ctx, isSelected, body);
    }

    /// <summary>웹 sourceRow: 원본 미연결 경고 또는 글자색 명판(칩 튀는 amber 대신).</summary>
    private static Control SourceRow(ModuleEditScope ctx)
    {
        var src = ctx.DocumentSource;
        // With no connected source, the part shows a tinted warning strip with the connectPrevNode
        // text instead of the source plate, and returns early.
        if (src is null)
        {
            var warn = NodeSettingsBuilder.Brush("LanreraWarningBrush", "LanreraDestructiveBrush");
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
            row.Children.Add(ModuleCardBits.Icon("exclamationmark.triangle.fill", 9, warn));
            row.Children.Add(new KoreanTextBlock
            {
                Text = WorkflowLocalizer.L("wf.module.action.connectPrevNode"),
                FontSize = 9.5, FontWeight = FontWeight.Medium, Foreground = warn,
                TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
            });
            return new Border
            {
                Padding = new Thickness(8, 5, 8, 5), CornerRadius = new CornerRadius(6),
                Background = ModuleCardBits.Tint(warn, 0.08), Child = row,
            };
        }
        // The source color is turned into a Color so its RGB can be reused at fixed alphas: 18 of
        // 255 (about 7%) for the background and 38 of 255 (about 15%) for the hairline border.
        var src1 = NodeSettingsBuilder.HexBrush(src.ColorHex).Color;
        var wrap = new StackPanel { Spacing = 4 };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        // The head row shows an arrow glyph, the source's own symbol and its name, all in the
        // source color. The name is trimmed with an ellipsis rather than wrapped, so it stays on
        // one line.
        head.Children.Add(new SymbolIcon
        {
            Symbol = "arrow.turn.right.down", PointSize = 8, FallbackSize = 10,
            Weight = SymbolWeight.Bold, Brush = NodeSettingsBuilder.HexBrush(src.ColorHex),
            VerticalAlignment = VerticalAlignment.Center,
        });
        head.Children.Add(ModuleCardBits.Icon(src.Symbol, 9, NodeSettingsBuilder.HexBrush(src.ColorHex)));
        head.Children.Add(new TextBlock
        {
            Text = src.Name, FontSize = 9.5, FontWeight = FontWeight.SemiBold,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemLabelBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
        });
        wrap.Children.Add(head);
        // The sub row uses softer tints of the same color, 0.7 for the icon and 0.85 for the
        // description text. The description wraps instead of trimming.
        var sub = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        sub.Children.Add(ModuleCardBits.Icon(src.DescSymbol, 8,
            ModuleCardBits.Tint(NodeSettingsBuilder.HexBrush(src.ColorHex), 0.7)));
        sub.Children.Add(new KoreanTextBlock
        {
            Text = src.DescText, FontSize = 9, FontWeight = FontWeight.Medium,
            Foreground = ModuleCardBits.Tint(NodeSettingsBuilder.HexBrush(src.ColorHex), 0.85),
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
        });
        wrap.Children.Add(sub);
        return new Border
        {
            Padding = new Thickness(8, 6, 8, 6), CornerRadius = new CornerRadius(6),
            Background = new SolidColorBrush(Color.FromArgb(18, src1.R, src1.G, src1.B)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(38, src1.R, src1.G, src1.B)), BorderThickness = new Thickness(0.5), Child = wrap,
        };
    }

    /// <summary>문서 유형 단일선택 칩(5종).</summary>
    private static Control TypePills(ModuleEditScope ctx, string accent)
    {
        var pills = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // One pill is added per entry in DocumentTypes. The entry's IsSelected sets the highlight
        // and its Apply runs on click, so the single choice is kept by the scope's entries, not by
        // this view.
        foreach (var t in ctx.DocumentTypes)
            pills.Children.Add(ModuleCardBits.Pill(t.Label, t.IsSelected, accent, t.Apply, t.Icon, 9, 8, 4));
        return pills;
    }

    private static Control PromptSection(ModuleEditScope ctx)
    {
        var wrap = new StackPanel { Spacing = 5 };
        // LastChildFill is false and the hint is docked right and added first. The section head,
        // added last with no dock, therefore sits on the left at its natural width.
        var head = new DockPanel { LastChildFill = false };
        var hintText = ModuleCardBits.HintText(WorkflowLocalizer.L("wf.module.action.slashInsertData"));
        DockPanel.SetDock(hintText, Dock.Right);
        head.Children.Add(hintText);
        head.Children.Add(ModuleCardBits.SectionHead("text.alignleft", WorkflowLocalizer.L("wf.module.action.documentPrompt")));
        wrap.Children.Add(head);
        // The prompt editor commits through SetDocumentPrompt. It is wrapped by
        // DataNodeInput.Attach, which matches the slash hint shown in the head.
        var editor = DataNodeInput.Attach(ModuleCardBits.DataNodeEditor(
            NodeSettingsBuilder.MultilineCommit(ctx.DocumentPrompt, ctx.SetDocumentPrompt, 48,
                WorkflowLocalizer.L("wf.module.action.documentPromptPlaceholder")), fillWidth: false));
        wrap.Children.Add(editor);
        return wrap;
    }

    /// <summary>제목 블록: 라벨 + 목록형 행(순서번호 제거) + 시스템블루 '추가' — 드로어 sectionsBlock.</summary>
    private static Control SectionsBlock(ModuleEditScope ctx, string accent)
    {
        // The accent color's RGB is reused at alpha 15 as the background of every title field.
        var c1 = NodeSettingsBuilder.HexBrush(accent).Color;
        var wrap = new StackPanel { Spacing = 5 };
        var head = new DockPanel { LastChildFill = false };
        var add = new Border
        {
            Background = global::Avalonia.Media.Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center,
            Child = ModuleCardBits.Icon("plus.circle.fill", 11, NodeSettingsBuilder.HexBrush(accent)),
        };
        ToolTip.SetTip(add, WorkflowLocalizer.L("wf.documentTemplate.addSection"));
        // Adding a section happens on press. Both press and release are marked handled so the tap
        // does not also reach the card behind it.
        add.PointerPressed += (_, e) => { e.Handled = true; ctx.AddDocumentSection(); };
        add.PointerReleased += (_, e) => e.Handled = true; // RequireBodyTap 선택 레이어 무시
        DockPanel.SetDock(add, Dock.Right);
        head.Children.Add(add);
        head.Children.Add(ModuleCardBits.SectionHead("list.bullet.rectangle", WorkflowLocalizer.L("wf.documentTemplate.sectionsTitle")));
        wrap.Children.Add(head);
        // One row is built per current title. An empty list leaves only the head with its add
        // button.
        var titles = ctx.DocumentSectionTitles;
        for (var i = 0; i < titles.Count; i++)
        {
            var index = i; // 클로저 캡처
            var row = new DockPanel { LastChildFill = true };
            var minus = new Border
            {
                Background = global::Avalonia.Media.Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 0, 0),
                Child = ModuleCardBits.Icon("minus.circle", 10, NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush")),
            };
            // Each minus button removes by the index captured for its row. With three titles, the
            // second row's button calls RemoveDocumentSection(1).
            minus.PointerPressed += (_, e) => { e.Handled = true; ctx.RemoveDocumentSection(index); };
            minus.PointerReleased += (_, e) => e.Handled = true;
            DockPanel.SetDock(minus, Dock.Right);
            row.Children.Add(minus);
            // Each title field commits through SetDocumentSectionTitle with the same captured
            // index, so edits go to the row's own position.
            var field = ModuleCardBits.PlainField(
                NodeSettingsBuilder.SingleCommit(titles[i], t => ctx.SetDocumentSectionTitle(index, t),
                    WorkflowLocalizer.L("wf.documentTemplate.sectionPlaceholder")),
                9.5, 11, 6, 4, 5, new SolidColorBrush(Color.FromArgb(15, c1.R, c1.G, c1.B)), fillWidth: false);
            row.Children.Add(field);
            wrap.Children.Add(row);
        }
        return wrap;
    }

    /// <summary>저장 형식(URL 없음) + 선택 형식별 경로 입력(드로어 exportSection).</summary>
    private static Control ExportSection(ModuleEditScope ctx, string accent)
    {
        var c1 = NodeSettingsBuilder.HexBrush(accent).Color;
        var wrap = new StackPanel { Spacing = 5 };
        wrap.Children.Add(ModuleCardBits.SectionHead("square.and.arrow.down", WorkflowLocalizer.L("wf.documentOutput.exportFormat")));
        var pills = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // Export format pills work like the type pills but are smaller and have no icon.
        foreach (var f in ctx.DocumentExportFormats)
            pills.Children.Add(ModuleCardBits.Pill(f.Label, f.IsSelected, accent, f.Apply, null, 8.5, 7, 3));
        wrap.Children.Add(pills);
        // For markdown the part ends after the pills, so no path field is shown.
        if (ctx.DocumentExportIsMarkdown) return wrap;
        // The path field commits through SetDocumentExportPath and uses the same size and accent
        // tint as the section title fields.
        var field = ModuleCardBits.PlainField(
            NodeSettingsBuilder.SingleCommit(ctx.DocumentExportPath, ctx.SetDocumentExportPath,
                WorkflowLocalizer.L("wf.documentOutput.exportPathPlaceholder")),
            9.5, 11, 6, 4, 5, new SolidColorBrush(Color.FromArgb(15, c1.R, c1.G, c1.B)), fillWidth: false);
        wrap.Children.Add(field);
        return wrap;
    }
}
