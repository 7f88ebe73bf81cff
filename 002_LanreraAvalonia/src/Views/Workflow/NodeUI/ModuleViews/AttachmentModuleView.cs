/*
 * Builds the Avalonia card for the attachment-saving module. Build passes BuildCard to
 * ModuleHost.Create, which supplies a ModuleEditScope (ctx); the card reads current values from
 * ctx and wires its controls to ctx's Apply, Toggle and Set callbacks. BuildCard stacks a
 * condition section, a location section, an extension filter, a folder rule and a filename rule,
 * followed by an options block, and each section comes from its own small builder. Which controls
 * appear is chosen from ctx flags read once at build time, so a change to a flag shows in the card
 * only when it is built again.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.ViewModels;

namespace Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;

/// <summary>
/// 첨부 저장 모듈 카드 — 저장 조건(토글 행 + 크기 최소/최대 KB 입력 + AI 판단 프롬프트),
/// 저장 위치(추천 칩 행 + customDir 폴더 선택 + 폴더명), 확장자 필터 칩 행, 폴더 분류 규칙
/// (contentClassify 전환 + 폴더 병합 강도 칩 행), 파일명 규칙(모드 칩 행 + 템플릿 입력 또는
/// aiSuggest 힌트), includeInline/cloudDownload 스위치와 클라우드 제공자 힌트.
/// </summary>
internal static class AttachmentModuleView
{
    /// <summary>
    /// This is the public entry point, and it only forwards to ModuleHost.Create with BuildCard as
    /// the builder that produces the card body from the edit scope.
    /// </summary>
    public static Control Build(string nodeId, WorkflowEditorViewModel vm, bool isSelected)
        => ModuleHost.Create(nodeId, vm, isSelected, BuildCard);

    /// <summary>
    /// The children are added in a fixed order: condition, divider, location, extension, folder,
    /// filename, divider, then options. Each section is wrapped by ModuleCardBits.Part with its own
    /// key string, and the result is handed to ModuleCardBits.Shell together with the selection
    /// state.
    /// </summary>
    private static Control BuildCard(ModuleEditScope ctx, bool isSelected)
    {
        var accent = ModuleCardChrome.AccentHex(ctx);
        var body = new StackPanel { Spacing = 8, Margin = new Thickness(12, 8, 12, 8) };

        body.Children.Add(ModuleCardBits.Part(ConditionSection(ctx, accent), "actionAttachment.condition"));
        body.Children.Add(ModuleCardChrome.Divider());
        body.Children.Add(ModuleCardBits.Part(LocationSection(ctx, accent), "actionAttachment.location"));
        body.Children.Add(ModuleCardBits.Part(ExtSection(ctx, accent), "actionAttachment.ext"));
        body.Children.Add(ModuleCardBits.Part(FolderSection(ctx, accent), "actionAttachment.folder"));
        body.Children.Add(ModuleCardBits.Part(FilenameSection(ctx, accent), "actionAttachment.filename"));
        body.Children.Add(ModuleCardChrome.Divider());

        // The options panel is added to the body before its rows exist, which works because the
        // switches are added to the same instance afterwards.
        var options = ModuleCardBits.Part(new StackPanel { Spacing = 8 }, "actionAttachment.options");
        body.Children.Add(options);
        options.Children.Add(SwitchRow("photo.on.rectangle", "wf.module.action.attachment.includeInline",
            accent, ctx.AttachmentIncludeInline, ctx.SetAttachmentIncludeInline));
        options.Children.Add(SwitchRow("link.circle", "wf.module.action.attachment.cloudDownload",
            accent, ctx.AttachmentDownloadLinks, ctx.SetAttachmentDownloadLinks));
        // The provider hint row is included only when link downloading was on at the time the card
        // was built.
        if (ctx.AttachmentDownloadLinks)
            options.Children.Add(ProviderHints(accent));

        return ModuleCardBits.Shell(ctx, isSelected, body);
    }

    private static Control ConditionSection(ModuleEditScope ctx, string accent)
    {
        // Only the accent's RGB is kept here; it is reused with alpha 15 of 255 for the prompt's
        // faint background.
        var color = NodeSettingsBuilder.HexBrush(accent).Color;
        var section = new StackPanel { Spacing = 4 };
        section.Children.Add(ModuleCardBits.FieldLabel(WorkflowLocalizer.L("wf.module.action.attachment.saveCondition")));
        section.Children.Add(ModuleCardBits.ToggleRow(ctx.AttachmentConditions, accent, 10, 10, 6, 4));

        // The minimum and maximum inputs appear only while the size-range condition is active.
        // Each input commits its text through its own setter via SmallField.
        if (ctx.AttachmentIsSizeRange)
        {
            var rangeRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
            rangeRow.Children.Add(Tiny(WorkflowLocalizer.L("wf.module.action.attachment.min")));
            rangeRow.Children.Add(SmallField(ctx.AttachmentMinSize, ctx.SetAttachmentMinSize, accent));
            rangeRow.Children.Add(Tiny("~"));
            rangeRow.Children.Add(Tiny(WorkflowLocalizer.L("wf.module.action.attachment.max")));
            rangeRow.Children.Add(SmallField(ctx.AttachmentMaxSize, ctx.SetAttachmentMaxSize, accent));
            rangeRow.Children.Add(Tiny("KB"));
            section.Children.Add(rangeRow);
        }

        if (ctx.AttachmentIsAiJudge)
        {
            // The AI prompt editor appears only in AI-judge mode, and a multiline commit writes
            // edits back through SetAttachmentAiPrompt.
            var prompt = ModuleCardBits.FillEditor(
                NodeSettingsBuilder.MultilineCommit(
                    ctx.AttachmentAiPrompt, ctx.SetAttachmentAiPrompt, 38,
                    WorkflowLocalizer.L("wf.module.action.attachment.aiJudgePlaceholder")),
                10, 4, 4,
                new SolidColorBrush(Color.FromArgb(15, color.R, color.G, color.B), 1.0), // accent.opacity(0.06)
                (10.0, 8.0, 8.0, 0.4));
            section.Children.Add(prompt);
        }

        return section;
    }

    private static Control LocationSection(ModuleEditScope ctx, string accent)
    {
        var section = new StackPanel { Spacing = 4 };
        section.Children.Add(ModuleCardBits.FieldLabel(WorkflowLocalizer.L("wf.module.action.attachment.saveLocation")));

        // The cast holds because PillRow builds and returns a WrapPanel, which lets the
        // custom-folder pill be appended to the same wrapping row as the suggested folders.
        var pills = (WrapPanel)PillRow(ctx.AttachmentSaveDirs, accent, 9, 6, 4, withIcon: true);
        var custom = ctx.AttachmentCustomDir;
        // An empty action is passed here, so selecting this pill and picking a folder are left to
        // the Tapped handler attached below.
        var customPill = ModuleCardBits.Pill(custom.Label, custom.IsSelected, accent, () => { }, custom.Icon, 9, 6, 4);
        customPill.Margin = new Thickness(0, 0, 3, 3);
        customPill.Tapped += async (_, _) =>
        {
            // Selecting customDir first means the choice sticks even when the picker cannot open
            // or is cancelled. In those cases the stored path stays as it was.
            custom.Apply();                                        // 먼저 customDir 선택
            var top = TopLevel.GetTopLevel(customPill);
            // Without a top-level window there is no StorageProvider, so no picker is shown.
            if (top == null) return;
            var folders = await top.StorageProvider.OpenFolderPickerAsync(
                new FolderPickerOpenOptions { AllowMultiple = false });
            // A cancelled picker yields an empty list, and nothing more is changed.
            if (folders.Count == 0) return;
            // TryGetLocalPath returns null for storage items that have no local file-system path,
            // and such a folder is ignored.
            var path = folders[0].TryGetLocalPath();
            if (!string.IsNullOrEmpty(path)) ctx.SetAttachmentCustomPath(path);
        };
        pills.Children.Add(customPill);
        section.Children.Add(pills);

        // The chosen folder's name is shown in monospace only when the custom location is selected
        // and a name is available.
        if (ctx.AttachmentSaveDirIsCustom && !string.IsNullOrEmpty(ctx.AttachmentCustomFolderName))
            section.Children.Add(new KoreanTextBlock
            {
                Text = ctx.AttachmentCustomFolderName,
                FontSize = 9, FontFamily = NodeSettingsBuilder.Mono, Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush")
            });

        return section;
    }

    private static Control ExtSection(ModuleEditScope ctx, string accent)
    {
        var section = new StackPanel { Spacing = 3 };
        section.Children.Add(ModuleCardBits.FieldLabel(WorkflowLocalizer.L("wf.module.action.attachment.extFilter")));
        var flow = new WrapPanel();
        // Extension chips use IsOn and Toggle rather than IsSelected and Apply, so each chip is
        // switched on its own instead of being chosen like a single option.
        foreach (var chip in ctx.AttachmentExtChips)
        {
            var pill = ModuleCardBits.Pill(chip.Label, chip.IsOn, accent, chip.Toggle, null, 8, 5, 3);
            pill.Margin = new Thickness(0, 0, 3, 3);
            flow.Children.Add(pill);
        }
        section.Children.Add(flow);
        return section;
    }

    private static Control FolderSection(ModuleEditScope ctx, string accent)
    {
        var section = new StackPanel { Spacing = 3 };
        section.Children.Add(ModuleCardBits.FieldLabel(WorkflowLocalizer.L("wf.module.action.attachment.folderRule")));
        section.Children.Add(PillRow(ctx.AttachmentFolderRules, accent, 8, 6, 3));
        section.Children.Add(ModuleCardBits.HintText(ctx.AttachmentFolderRuleExample, 8));

        // When the rule is not by-content, the method returns early and leaves out the classify
        // switch and the merge-strength pills.
        if (!ctx.AttachmentFolderIsByContent) return section;

        section.Children.Add(SwitchRow("sparkles", "wf.attachment.contentClassify",
            accent, ctx.AttachmentContentClassify, ctx.SetAttachmentContentClassify));
        section.Children.Add(ModuleCardBits.FieldLabel(WorkflowLocalizer.L("wf.module.action.attachment.folderMerge")));
        section.Children.Add(PillRow(ctx.AttachmentMergeSensitivities, accent, 8, 7, 3));
        section.Children.Add(new KoreanTextBlock
        {
            Text = WorkflowLocalizer.L("wf.module.action.attachment.folderMergeHint"),
            FontSize = 8, Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), TextWrapping = TextWrapping.Wrap
        });
        return section;
    }

    private static Control FilenameSection(ModuleEditScope ctx, string accent)
    {
        var color = NodeSettingsBuilder.HexBrush(accent).Color;
        var section = new StackPanel { Spacing = 3 };
        section.Children.Add(ModuleCardBits.FieldLabel(WorkflowLocalizer.L("wf.module.action.attachment.filenameRule")));
        section.Children.Add(PillRow(ctx.AttachmentFilenameModes, accent, 8, 6, 3));

        // In AI-suggest mode a hint replaces the template input, and the method returns before the
        // field is built.
        if (ctx.AttachmentFilenameIsAiSuggest)
        {
            section.Children.Add(ModuleCardBits.HintText(
                WorkflowLocalizer.L("wf.attachmentFilenameMode.aiSuggest.hint"), 8));
            return section;
        }

        // This is a single-line template field that commits through SetAttachmentNamePattern. The
        // Korean string is only the placeholder shown while the field is empty.
        var name = ModuleCardBits.PlainField(
            NodeSettingsBuilder.SingleCommit(
                ctx.AttachmentNamePattern, ctx.SetAttachmentNamePattern,
                "{{발신자이름}}_{{제목}}_원본이름"),
            10, 12, 5, 5, 5,
            new SolidColorBrush(Color.FromArgb(15, color.R, color.G, color.B), 1.0), multiline: false);
        section.Children.Add(name);
        return section;
    }

    /// <summary>라벨 + 트레일링 스위치를 가진 토글 행 카드(borderless, 탭=토글).</summary>
    private static Control SwitchRow(string symbol, string labelKey, string accent, bool on, Action<bool> set)
    {
        // LastChildFill is false so the label group keeps its natural width beside the docked
        // switch. The transparent background makes the empty space hit-testable, so a tap anywhere
        // on the row reaches Tapped.
        var panel = new DockPanel { LastChildFill = false, Cursor = NodeSettingsBuilder.Hand, Background = Brushes.Transparent };
        var sw = ModuleCardBits.Switch(on);
        DockPanel.SetDock(sw, Dock.Right);
        panel.Children.Add(sw);
        // The handler captures on as it was when the row was built. For example, with on false
        // every tap calls set(true) until the row is built again.
        panel.Tapped += (_, _) => set(!on);

        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(ModuleCardBits.Icon(symbol, 10, NodeSettingsBuilder.HexBrush(accent)));
        left.Children.Add(new KoreanTextBlock
        {
            Text = WorkflowLocalizer.L(labelKey), FontSize = 10, FontWeight = FontWeight.Medium,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemLabelBrush"),
            VerticalAlignment = VerticalAlignment.Center
        });
        panel.Children.Add(left);
        return panel;
    }

    /// <summary>클라우드 제공자 힌트 — accent 채움 점 + 라벨(로컬라이즈 없음).</summary>
    private static Control ProviderHints(string accent)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // These three labels are fixed text and are not looked up in WorkflowLocalizer.
        foreach (var label in new[] { "Google Drive", "iCloud", "Naver" })
        {
            var item = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            item.Children.Add(new Border
            {
                Width = 4, Height = 4, CornerRadius = new CornerRadius(2),
                Background = ModuleCardBits.Tint(NodeSettingsBuilder.HexBrush(accent), 0.4),
                VerticalAlignment = VerticalAlignment.Center
            });
            item.Children.Add(new TextBlock
            {
                Text = label, FontSize = 8,
                Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"),
                VerticalAlignment = VerticalAlignment.Center
            });
            panel.Children.Add(item);
        }
        return panel;
    }

    /// <summary>WrapPanel 에 Pill 들을 우/하 3pt 여백으로 배치.</summary>
    private static Control PillRow(IReadOnlyList<NodeOption> options, string accent,
        double fontSize, double hPad, double vPad, bool withIcon = false)
    {
        var wrap = new WrapPanel();
        foreach (var option in options)
        {
            // Icons are passed only when withIcon is true, which the location row uses. Each
            // pill's tap target is the option's Apply callback.
            var pill = ModuleCardBits.Pill(option.Label, option.IsSelected, accent, option.Apply,
                withIcon ? option.Icon : null, fontSize, hPad, vPad);
            // The right and bottom margin of 3 spaces the pills both along a row and between
            // wrapped lines.
            pill.Margin = new Thickness(0, 0, 3, 3);
            wrap.Children.Add(pill);
        }
        return wrap;
    }

    /// <summary>작은 숫자 입력(KB) — SingleCommit + accent 옅은 바탕.</summary>
    private static Control SmallField(string text, Action<string> commit, string accent)
    {
        var color = NodeSettingsBuilder.HexBrush(accent).Color;
        var box = ModuleCardBits.PlainField(
            NodeSettingsBuilder.SingleCommit(text, commit, "KB"),
            10, 12, 3, 3, 4,
            new SolidColorBrush(Color.FromArgb(15, color.R, color.G, color.B), 1.0), multiline: false);
        // A fixed width of 46 keeps both KB inputs small and equal inside the horizontal range
        // row.
        box.Width = 46;
        return box;
    }

    /// <summary>
    /// Tiny gives the range row's separators and units a 9-point secondary-colour label, vertically
    /// centred with the inputs.
    /// </summary>
    private static Control Tiny(string text)
        => new TextBlock
        {
            Text = text, FontSize = 9,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"),
            VerticalAlignment = VerticalAlignment.Center
        };
}
