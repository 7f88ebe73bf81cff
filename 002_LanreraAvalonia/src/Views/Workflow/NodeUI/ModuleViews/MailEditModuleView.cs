/*
 * Builds the editor card for a mail-edit workflow node. Build passes BuildCard to
 * ModuleHost.Create as the card factory, and BuildCard receives a ModuleEditScope from it.
 * BuildCard stacks a mode selector, one of two forms and a sender-account picker inside the shared
 * shell. Edits never stay in this class: each field commits through a setter on the scope, and the
 * preset and suggest buttons call actions on it. Values that shape the layout, such as which form
 * appears and whether a suggestion is running, are read once each time the card is built.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Windows.Views.Workflow.ViewModels;

using static Lanrera.Avalonia.Views.Workflow.Components.DataNodeInput;
using static Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews.ModuleCardBits;
using static Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews.ModuleCardChrome;
using static Lanrera.Avalonia.Views.Workflow.SettingsPanels.NodeSettingsBuilder;
using static Lanrera.Windows.Views.Workflow.SettingsPanels.WorkflowLocalizer;

namespace Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;

internal static class MailEditModuleView
{
    /// <summary>
    /// A fixed purple for the AI suggestion button and the hint field tint, kept apart from the
    /// node's accent colour.
    /// </summary>
    private const string PurpleHex = "#AF52DE";

    public static Control Build(string nodeId, WorkflowEditorViewModel vm, bool isSelected)
    {
        return ModuleHost.Create(nodeId, vm, isSelected, BuildCard);
    }

    private static Control BuildCard(ModuleEditScope ctx, bool isSelected)
    {
        // The accent colour comes from the scope and tints both segmented selectors and the draft
        // editor, so the card follows the node's colour.
        var accent = AccentHex(ctx);

        var body = new StackPanel { Spacing = 8 };
        body.Margin = new Thickness(12, 8, 12, 8);

        body.Children.Add(Part(
            Segmented(ctx.MailEditBodyModes, accent, 20, 11, 8),
            "actionMailEdit.mode"));

        // ctx.MailEditIsAiRework picks the form only at build time, so switching the mode shows
        // the other form only after the card is built again.
        body.Children.Add(ctx.MailEditIsAiRework
            ? Part(AiReworkForm(ctx), "actionMailEdit.ai")
            : Part<Control>(WatermarkForm(ctx, accent), "actionMailEdit.watermark"));

        // The sender picker is shared with ActionModuleView and stays blue whatever the accent is.
        body.Children.Add(ActionModuleView.SenderAccountPicker(ctx, Brush("LanreraWfBlueBrush")));

        return Shell(ctx, isSelected, body);
    }

    // AI 자연어 재작성 — 경고 + 멀티라인 프롬프트 입력.
    private static Control AiReworkForm(ModuleEditScope ctx)
    {
        // One brush colours both the warning icon and its text so the row reads as a single
        // warning.
        var warn = Brush("LanreraWarningBrush", "LanreraDestructiveBrush");
        var s = new StackPanel { Spacing = 6 };

        var warnRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        warnRow.Children.Add(Icon("exclamationmark.triangle.fill", 9, warn));
        warnRow.Children.Add(new KoreanTextBlock
        {
            Text = L("wf.settings.mailEditBody.aiRework.warn"),
            FontSize = 9, LineHeight = 11, Foreground = warn,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        });
        s.Children.Add(warnRow);

        // The prompt reaches the scope only through SetMailEditAiPrompt. This class keeps no copy
        // of the text.
        s.Children.Add(Attach(DataNodeEditor(MultilineCommit(
            ctx.MailEditAiPrompt, t => ctx.SetMailEditAiPrompt(t),
            60, L("wf.module.action.mailEdit.aiReworkInlinePlaceholder")), 12, false), false));
        return s;
    }

    // 수동 워터마크 — 프리셋·제안 버튼 / 힌트 입력 / 초안 / 위치 / 도움말.
    private static Control WatermarkForm(ModuleEditScope ctx, string accent)
    {
        var s = new StackPanel { Spacing = 8 };
        // A local alias of PurpleHex, used only for the hint field tint below.
        const string purpleHex = PurpleHex;

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        actions.HorizontalAlignment = HorizontalAlignment.Right;
        actions.Children.Add(PresetMenu(ctx));
        actions.Children.Add(SuggestButton(ctx));
        s.Children.Add(actions);

        // AI 의도 힌트.
        var hintField = PlainField(SingleCommit(ctx.MailEditWmHint, t => ctx.SetMailEditWmHint(t),
            L("wf.settings.mailEditBody.aiHintPlaceholder")), 10, 12, 6, 6, 6, Alpha(purpleHex, 0.05));
        s.Children.Add(hintField);

        // 초안 워터마크.
        var draftCol = new StackPanel { Spacing = 3 };
        draftCol.Children.Add(FieldLabel(L("wf.module.action.mailEdit.watermark")));
        var draft = MultilineCommit(ctx.MailEditWatermarkText, t => ctx.SetMailEditWatermarkText(t),
            56, L("wf.module.action.mailEdit.watermarkPlaceholder"));
        // MinHeight is cleared because, in Avalonia, a MinHeight larger than Height wins. Clearing
        // it lets the fixed 68 take effect.
        draft.MinHeight = 0;
        draft.Height = 68;
        // The draft editor is tinted with the accent at 6%, which is 0.06 × 255 = 15.3, rounded to
        // 15.
        FillEditor(draft, 11, 6, 6, Alpha(accent, 0.06), (11, 11, 9, 0.4));
        draftCol.Children.Add(draft);
        s.Children.Add(draftCol);

        var posRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        posRow.HorizontalAlignment = HorizontalAlignment.Right;
        posRow.Children.Add(new TextBlock
        {
            Text = L("wf.module.action.mailEdit.position"),
            FontSize = 13,
            Foreground = Brush("LanreraSystemLabelBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The position selector uses smaller size values (16, 9, 7) than the mode selector (20,
        // 11, 8), so it reads as secondary.
        posRow.Children.Add(Segmented(ctx.WatermarkPositions, accent, 16, 9, 7));
        s.Children.Add(posRow);

        var help = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, Opacity = 0.8 };
        help.Children.Add(Icon("info.circle", 9, Brush("LanreraSystemSecondaryLabelBrush")));
        help.Children.Add(new KoreanTextBlock
        {
            Text = L("wf.module.action.mailEdit.watermarkHint"),
            FontSize = 9,
            LineHeight = 11,
            Foreground = Brush("LanreraSystemSecondaryLabelBrush"),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        });
        s.Children.Add(help);
        return s;
    }

    // 프리셋 메뉴 — 회색 용지 아이콘 버튼, 클릭 시 프리셋 목록.
    private static Control PresetMenu(ModuleEditScope ctx)
    {
        var gray = Brush("LanreraSystemLabelBrush");
        // 버튼 요소(회색) — 용지 아이콘 + "프리셋" 글씨 + 펼침 차브론.
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        head.Children.Add(Icon("rectangle.stack.badge.plus", 13, gray));
        head.Children.Add(new TextBlock
        {
            Text = L("wf.module.action.mailEdit.preset"),
            FontSize = 10, FontWeight = FontWeight.Medium,
            Foreground = gray, VerticalAlignment = VerticalAlignment.Center,
        });
        head.Children.Add(Icon("chevron.down", 7, gray));

        var btn = new Border
        {
            Margin = new Thickness(2, 0, 0, 0),
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = head,
        };

        // Each preset gets one item labelled "label — template". Clicking an item calls that
        // preset's Apply. The list is fixed when the card is built.
        var items = ctx.WatermarkPresets.Select(p =>
        {
            var item = new MenuItem { Header = p.Label + " — " + p.Template };
            item.Click += (_, _) => p.Apply();
            return item;
        }).ToList();

        var menu = new ContextMenu { ItemsSource = items };
        btn.ContextMenu = menu;
        // 클릭을 삼켜 노드 인터랙션(선택/드래그) 방지 — 메뉴만 연다(SuggestButton과 동일).
        btn.PointerPressed += (_, e) => { e.Handled = true; menu.Open(btn); };
        btn.PointerReleased += (_, e) => { e.Handled = true; };
        return btn;
    }

    private static Control SuggestButton(ModuleEditScope ctx)
    {
        // The busy flag is read once. While it is true the spinner and the "suggesting" label
        // show, the button is dimmed to half opacity and no handlers are attached, so clicks do
        // nothing until the card is rebuilt.
        var busy = ctx.MailEditWmSuggesting;
        Control spinOrIcon = !busy
            ? Icon("sparkles", 9, HexBrush(PurpleHex))
            // 제안 중에는 로딩 스피너.
            : new MacSpinner { Width = 10, Height = 10, VerticalAlignment = VerticalAlignment.Center };

        var btn = TintButton(spinOrIcon, L(busy
            ? "wf.settings.mailEditBody.aiSuggesting"
            : "wf.settings.mailEditBody.aiSuggest"), PurpleHex);
        btn.Opacity = busy ? 0.5 : 1;

        if (!busy)
        {
            // Marking the press handled keeps the node from being selected or dragged.
            // SuggestWatermark is the only effect of the click.
            btn.PointerPressed += (_, e) => { e.Handled = true; ctx.SuggestWatermark(); };
            btn.PointerReleased += (_, e) => { e.Handled = true; };
        }

        return btn;
    }

    // 색조 배경의 아이콘 + 레이블 버튼.
    private static Border TintButton(Control head, string label, string hex)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(head);
        row.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 10,
            FontWeight = FontWeight.Medium,
            Foreground = HexBrush(hex),
            VerticalAlignment = VerticalAlignment.Center,
        });

        return new Border
        {
            Padding = new Thickness(8, 4),
            CornerRadius = new CornerRadius(6),
            Background = Alpha(hex, 0.08),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = row,
        };
    }

    /// <summary>
    /// Alpha keeps the RGB of the hex colour and replaces only its alpha with opacity × 255,
    /// rounded. Callers pass values between 0 and 1, so 1 gives 255 and fully opaque.
    /// </summary>
    private static IBrush Alpha(string hex, double opacity)
    {
        var color = HexBrush(hex).Color;
        return new SolidColorBrush(Color.FromArgb((byte)System.Math.Round(opacity * 255), color.R, color.G, color.B));
    }
}
