/*
 * Builds the editable canvas card for an action node that composes mail. Build passes BuildCard to
 * ModuleHost.Create, and BuildCard then assembles the card from a ModuleEditScope. The card has a
 * header that carries the node's validation issues and a delete action, a toggle for AI composing,
 * an AI prompt editor, the compose fields, a sender account picker and a fixed preview of the
 * output fields. Every edit goes back through ctx.Commit as a lambda that writes one config field,
 * and blank text is generally stored as null. The toggle animates its own visuals and stores the
 * mode through NodeSettingsAssist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Avalonia.Views.Workflow.Components;
using Lanrera.Avalonia.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;

/// <summary>
/// Action 모듈.
/// 본문/제목의 슬래시(/) 입력은 에디터 자체가 담는다(0.6 투명도 안내 + <c>DataNodeEditor</c>/<c>DataNodeInput</c>).
/// </summary>
internal static class ActionModuleView
{
    /// <summary>
    /// The caller supplies the node id, the editor view model and the selection state, and gets
    /// back whatever control ModuleHost.Create produces around the card.
    /// </summary>
    public static Control Build(string nodeId, Lanrera.Windows.Views.Workflow.ViewModels.WorkflowEditorViewModel vm, bool isSelected)
        => ModuleHost.Create(nodeId, vm, isSelected, BuildCard);

    /// <summary>
    /// Builds the header, the inner stack and the output container, then hands all three to
    /// ModuleCardChrome.Card with a size key made from the workflow id and the node id.
    /// </summary>
    private static Control BuildCard(ModuleEditScope ctx, bool isSelected)
    {
        var node = ctx.Node;
        var vm = ctx.Vm;

        var accent = ModuleCardChrome.AccentHex(ctx);
        var c = node.Config;
        // The mode is read once, when the card is built. It decides whether the prompt editor
        // appears, whether the subject and body fields are created, and which description text is
        // shown.
        var isAi = NodeSettingsAssist.IsComposeAiMode(ctx.Inner);
        var hasRecipientSuggestion = ctx.HasRecipientSuggestionInput;

        // The issues are reduced to their localized messages for display. The header's error state
        // is queried separately through HasErrors rather than derived from this list.
        var issueMessages = vm.IssuesForNode(node.Id).Select(i => i.LocalizedMessage).ToList();
        var header = ModuleCardChrome.HeaderStrong(ctx.TypeSymbol, ctx.TypeName, accent,
            WorkflowLocalizer.L("wf.module.action.subtitle.composeMail"),
            () => vm.DeleteNode(node.Id),
            validationIssues: issueMessages,
            hasError: vm.HasErrors(node.Id));

        var inner = new StackPanel();
        // The toggle is always the first child of the inner stack. Each Part call tags its control
        // with an "actionComposeMail.*" key.
        inner.Children.Add(ModuleCardBits.Part(AiComposeToggle(ctx, accent, isAi), "actionComposeMail.ai"));

        if (isAi)
        {
            // The prompt editor exists only in AI mode. A null AiPrompt starts the editor empty,
            // and committing empty text stores null through NullIfEmpty.
            inner.Children.Add(ModuleCardBits.Part(new StackPanel { Margin = new Thickness(10) }.With(p =>
            {
                p.Children.Add(ModuleCardBits.DataNodeEditor(NodeSettingsBuilder.MultilineCommit(c.AiPrompt ?? "", v =>
                                ctx.Commit(cfg => cfg.AiPrompt = NodeSettingsBuilder.NullIfEmpty(v)),
                            minHeight: 60,
                            WorkflowLocalizer.L("wf.module.action.aiPromptPlaceholder")),
                        fontSize: 12).Attach());
            }), "actionComposeMail.aiPrompt"));
        }

        // The compose section follows the toggle and prompt. It receives the same mode and
        // suggestion flags so that its layout matches this card.
        inner.Children.Add(ComposeSection(ctx, accent, isAi, hasRecipientSuggestion));

        // The output preview depends only on the accent colour, not on any config value, so it
        // looks the same in both modes.
        var output = ModuleCardChrome.OutputContainer(accent, OutputSection(accent));

        return ModuleCardChrome.Card(accent, isSelected, header, inner, output,
            sizeKey: ModuleCardChrome.SizeKey(vm.Workflow.Id, node.Id));
    }

    // AI 사용 토글 — PillSwitch + brain 아이콘.
    private static Control AiComposeToggle(ModuleEditScope ctx, string accent, bool isAi)
    {
        // Only the RGB channels of the accent are reused. The colour is then rebuilt with its own
        // alpha for the tint.
        var accentColor = NodeSettingsBuilder.HexBrush(accent).Color;
        // An alpha of 10 out of 255 gives roughly a 4% accent tint. This becomes the row
        // background while AI mode is on.
        var onBg = Color.FromArgb(10, accentColor.R, accentColor.G, accentColor.B);
        var offTrack = Color.FromArgb(64, 136, 136, 136);

        // The background transition uses ToggleDuration and a quadratic curve, like the knob and
        // the track. The row tint, track colour and knob slide therefore animate together.
        var border = new Border
        {
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 6, 0, 0),
            Cursor = NodeSettingsBuilder.Hand,
            Background = new SolidColorBrush(isAi ? onBg : Colors.Transparent),
            Transitions = new Transitions
            {
                new BrushTransition
                {
                    Property = Border.BackgroundProperty,
                    Duration = ToggleDuration,
                    Easing = new QuadraticEaseInOut()
                }
            }
        };

        var row = new DockPanel();
        // The track and thumb are also returned through out parameters, so the tap handler can
        // restyle them directly.
        var toggle = PillSwitch(isAi, accentColor, offTrack, out var thumb, out var track);
        // The switch is docked right and added before the icon-and-label stack. Because it is
        // added last, that stack fills the remaining width.
        DockPanel.SetDock(toggle, Dock.Right);
        row.Children.Add(toggle);
        row.Children.Add(new StackPanel { Orientation = Orientation.Horizontal }.With(left =>
        {
            left.Children.Add(new SymbolIcon
            {
                Symbol = "brain",
                Weight = SymbolWeight.Semibold,
                FallbackData = ModuleCardChrome.Fallback("brain"),
                FallbackSize = 14,
                PointSize = 12,
                Margin = new Thickness(0, 0, 8, 0),
                Brush = isAi ? NodeSettingsBuilder.HexBrush(accent) : NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"),
                VerticalAlignment = VerticalAlignment.Center
            });
            left.Children.Add(new TextBlock
            {
                Text = WorkflowLocalizer.L("wf.module.action.aiCompose"),
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                Foreground = isAi ? NodeSettingsBuilder.Brush("LanreraSystemLabelBrush") : NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"),
                VerticalAlignment = VerticalAlignment.Center
            });
        }));
        border.Child = row;

        // Taps are handled on the whole row border. The switch track itself ignores hit testing,
        // so a tap anywhere on the row flips the mode.
        border.Tapped += (_, _) =>
        {
            // next is the opposite of the mode captured when the card was built. All three visual
            // updates below use it, so the row, the track and the knob stay consistent with each
            // other.
            var next = !isAi;
            // 배경/스위치는 직접 반영하고, 모드는 SetComposeAiMode 로 저장한다.
            border.Background = new SolidColorBrush(next ? onBg : Colors.Transparent);
            // Assigning new brushes and margins is enough to animate, because the transitions
            // attached earlier pick up these property changes.
            track.Background = next ? ModuleCardBits.SwitchOnBrush() : ModuleCardBits.SwitchOffBrush();
            thumb.Margin = ModuleCardBits.SwitchKnobMargin(next);
            // The new mode is stored on ctx.Inner only after the visuals have been updated.
            NodeSettingsAssist.SetComposeAiMode(ctx.Inner, next);
        };
        return border;
    }

    // 노브만 슬라이드. 한 타이밍 곡선으로 캡슐색·노브 이동.
    private static readonly TimeSpan ToggleDuration = TimeSpan.FromSeconds(0.2);

    /// <summary>
    /// The knob and the track come from ModuleCardBits in the state given by on. Each gets a
    /// transition lasting ToggleDuration: a margin slide for the knob and a brush fade for the
    /// track. The track is returned as the switch control, with the knob as its child.
    /// </summary>
    private static Control PillSwitch(bool on, Color accentColor, Color offTrack, out Border thumb, out Border track)
    {
        thumb = ModuleCardBits.SwitchKnob(on);
        thumb.Transitions = new Transitions
        {
            new ThicknessTransition { Property = Layoutable.MarginProperty, Duration = ToggleDuration, Easing = new QuadraticEaseInOut() }
        };

        track = ModuleCardBits.Switch(on);
        track.Child = thumb;
        track.IsHitTestVisible = false;   // 클릭은 배경 행이 받는다
        track.Transitions = new Transitions
        {
            new BrushTransition { Property = Border.BackgroundProperty, Duration = ToggleDuration, Easing = new QuadraticEaseInOut() }
        };
        return track;
    }

    // 발송 UI — 수신자·제목·본문·발신 계정.
    private static Control ComposeSection(ModuleEditScope ctx, string accent, bool isAi, bool hasRecipientSuggestion)
    {
        // Children are added in a fixed order: divider, recipients, subject and body in manual
        // mode only, sender picker, faint divider, then the description text.
        var c = ctx.Node.Config;
        var box = new StackPanel { Margin = new Thickness(10, 0, 10, 10) };
        box.Children.Add(ModuleCardChrome.Divider());

        // 수신자 헤더 — 오른쪽에 안내 문구(추천 입력이 있으면 강조, 아니면 0.6).
        var recipientHeader = new DockPanel { Margin = new Thickness(0, 8, 0, 4) };
        // When a recipient suggestion input exists, the hint uses the semantic accent at full
        // opacity. Otherwise it shows the slash-insert hint in secondary grey at 0.6.
        var recipientHint = new TextBlock
        {
            Text = hasRecipientSuggestion
                ? WorkflowLocalizer.L("wf.module.action.useRecipientSuggestion")
                : WorkflowLocalizer.L("wf.module.action.slashInsertData"),
            FontSize = 8,
            Foreground = hasRecipientSuggestion ? NodeSettingsBuilder.Brush("LanreraSemanticAccentBrush") : NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"),
            Opacity = hasRecipientSuggestion ? 1 : 0.6,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The hint is docked right and added first, so the recipient label added after it takes
        // the remaining width.
        DockPanel.SetDock(recipientHint, Dock.Right);
        recipientHeader.Children.Add(recipientHint);
        recipientHeader.Children.Add(new TextBlock
        {
            Text = WorkflowLocalizer.L("wf.module.action.recipient"),
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"),
            VerticalAlignment = VerticalAlignment.Center
        });
        var recipientField = ModuleCardBits.Part(new StackPanel(), "actionComposeMail.recipient");
        box.Children.Add(recipientField);
        recipientField.Children.Add(recipientHeader);

        Control recipientInput;
        // With a suggestion input, the recipient area is a read-only tinted box with a lock badge.
        // There is no text field, and nothing in this branch commits RecipientEmails.
        if (hasRecipientSuggestion)
        {
            // semanticAccent 10%/30% 틴트 + 자물쇠 표시.
            var semantic = NodeSettingsBuilder.Brush("LanreraSemanticAccentBrush").Color;
            // The lock badge is docked right, and the icon and result label share the remaining
            // space on the left.
            var lockedRow = new DockPanel();
            var lockBadge = new SymbolIcon
            {
                Symbol = "lock.fill",
                Weight = SymbolWeight.Regular,
                FallbackData = ModuleCardChrome.Fallback("lock.fill"),
                FallbackSize = 12,
                PointSize = 10,
                Brush = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"),
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(lockBadge, Dock.Right);
            lockedRow.Children.Add(lockBadge);
            lockedRow.Children.Add(new StackPanel { Orientation = Orientation.Horizontal }.With(left =>
            {
                left.Children.Add(new SymbolIcon
                {
                    Symbol = "person.crop.circle.badge.checkmark",
                    Weight = SymbolWeight.Regular,
                    FallbackData = ModuleCardChrome.Fallback("person.crop.circle.badge.checkmark"),
                    FallbackSize = 14,
                    PointSize = 12,
                    Margin = new Thickness(0, 0, 6, 0),
                    Brush = NodeSettingsBuilder.Brush("LanreraSemanticAccentBrush"),
                    VerticalAlignment = VerticalAlignment.Center
                });
                left.Children.Add(new TextBlock
                {
                    Text = WorkflowLocalizer.L("wf.module.action.recipientSuggestionResult"),
                    FontSize = 11,
                    FontWeight = FontWeight.Medium,
                    Foreground = NodeSettingsBuilder.Brush("LanreraSemanticAccentBrush"),
                    VerticalAlignment = VerticalAlignment.Center
                });
            }));
            var lockedBox = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(8) };
            lockedBox.Background = new SolidColorBrush(Color.FromArgb(26, semantic.R, semantic.G, semantic.B));
            lockedBox.BorderBrush = new SolidColorBrush(Color.FromArgb(77, semantic.R, semantic.G, semantic.B));
            lockedBox.Child = lockedRow;
            recipientField.Children.Add(ModuleCardBits.EdgeStroke(lockedBox));
        }
        else
        {
            recipientInput = ModuleCardBits.CardField(
                NodeSettingsBuilder.SingleCommit(string.Join(", ", c.RecipientEmails ?? new List<string>()),
                            v => ctx.Commit(cfg => cfg.RecipientEmails = NodeSettingsBuilder.SplitList(v).Count == 0 ? null : NodeSettingsBuilder.SplitList(v)),
                            WorkflowLocalizer.L("wf.module.action.recipientEmailPlaceholder")),
                fontSize: 11).Attach(true);
            recipientField.Children.Add(recipientInput);
        }

        // The subject and body fields exist only in manual mode. In AI mode they are not built,
        // and any stored templates are left as they are.
        if (!isAi)
        {
            // The subject uses a single-line field. A null template starts the field empty, and
            // committing empty text stores null.
            var subjectSection = ModuleCardBits.Part(new StackPanel(), "actionComposeMail.subject");
            box.Children.Add(subjectSection);
            subjectSection.Children.Add(SubLabelWithSlashHint(WorkflowLocalizer.L("wf.module.action.subject")));
            subjectSection.Children.Add(ModuleCardBits.CardField(
                NodeSettingsBuilder.SingleCommit(c.EmailSubjectTemplate ?? "",
                            v => ctx.Commit(cfg => cfg.EmailSubjectTemplate = NodeSettingsBuilder.NullIfEmpty(v)),
                            WorkflowLocalizer.L("wf.module.action.subjectPlaceholder")),
                fontSize: 11).Attach(true));

            var bodySection = ModuleCardBits.Part(new StackPanel(), "actionComposeMail.body");
            box.Children.Add(bodySection);
            bodySection.Children.Add(SubLabelWithSlashHint(WorkflowLocalizer.L("wf.module.action.body")));
            // The body uses a multiline data-node editor with a minimum height of 80. A null
            // template starts the editor empty, and committing empty text stores null.
            var body = ModuleCardBits.DataNodeEditor(
                NodeSettingsBuilder.MultilineCommit(c.EmailBodyTemplate ?? "",
                            v => ctx.Commit(cfg => cfg.EmailBodyTemplate = NodeSettingsBuilder.NullIfEmpty(v)),
                            minHeight: 80,
                            WorkflowLocalizer.L("wf.module.action.bodyPlaceholder")),
                fontSize: 12);
            bodySection.Children.Add(body.Attach());
        }

        // The picker is given the semantic accent brush, not the module's accent colour. Its
        // selection tint therefore does not depend on the module type.
        var senderPicker = SenderAccountPicker(ctx, NodeSettingsBuilder.Brush("LanreraSemanticAccentBrush"));
        senderPicker.Margin = new Thickness(0, 8, 0, 0);
        box.Children.Add(ModuleCardBits.Part(senderPicker, "actionComposeMail.sender"));

        // 발신 계정 아래 얇은 구분선.
        var senderDivider = ModuleCardBits.FaintDivider();
        senderDivider.Margin = new Thickness(0, 8, 0, 0);
        box.Children.Add(senderDivider);

        // The description text swaps between the AI and manual explanations according to the
        // build-time mode. The text wraps, with a width cap of 280.
        var hint = new Border { Margin = new Thickness(0, 8, 0, 0) };
        hint.Child = new KoreanTextBlock
        {
            Text = isAi
                ? WorkflowLocalizer.L("wf.module.action.composeAiDesc")
                : WorkflowLocalizer.L("wf.module.action.composeManualDesc"),
            FontSize = 9,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"),
            Opacity = 0.6,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 280
        };
        box.Children.Add(hint);
        return box;
    }
    // 발신 계정 선택 — 계정 2개 이상: 선택 가능한 카드 행 목록.
    // 1개 이하: 읽기 전용 행(저장된 계정, 유일한 계정 또는 "연결된 이메일 없음").
    internal static Control SenderAccountPicker(ModuleEditScope ctx, ISolidColorBrush accent)
    {
        // The available addresses come from the view model, while the current choice is read from
        // DraftAccountEmail in the node config.
        var emails = ctx.Vm.AvailableEmails;
        var box = new StackPanel { Spacing = 6 };
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        header.Children.Add(new SymbolIcon
        {
            Symbol = "paperplane",
            Weight = SymbolWeight.Regular,
            FallbackData = ModuleCardChrome.Fallback("paperplane"),
            FallbackSize = 13,
            PointSize = 11,
            Width = 14, Height = 13.5,
            Brush = accent, VerticalAlignment = VerticalAlignment.Center
        });
        header.Children.Add(ModuleCardBits.SwiftUiBox(new TextBlock
        {
            Text = WorkflowLocalizer.L("wf.senderAccount"),
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"),
            VerticalAlignment = VerticalAlignment.Center
        }, 13));
        box.Children.Add(header);

        // With more than one address, each address becomes a tappable row. With one address or
        // none, a single read-only row is shown instead.
        if (emails.Count > 1)
        {
            // 선택 행 배경은 accent 8%.
            var accentColor = accent.Color;
            var list = new StackPanel { Spacing = 2 };
            foreach (var email in emails)
            {
                // Selection is decided by exact string equality with DraftAccountEmail. If nothing
                // matches, every row is drawn unselected.
                var selected = ctx.Node.Config.DraftAccountEmail == email;
                // Each tap handler closes over its own row's address.
                var captured = email;
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                row.Children.Add(new SymbolIcon
                {
                    Symbol = selected ? "checkmark.circle.fill" : "circle",
                    Weight = SymbolWeight.Regular,
                    FallbackData = ModuleCardChrome.Fallback(selected ? "checkmark.circle.fill" : "circle"),
                    FallbackSize = 15,
                    PointSize = 13,
                    Width = 15, Height = 15,
                    Brush = selected ? accent : ModuleCardBits.Fade(NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), 0.3),
                    VerticalAlignment = VerticalAlignment.Center
                });
                row.Children.Add(ModuleCardBits.SwiftUiBox(new TextBlock
                {
                    Text = captured,
                    FontSize = 11,
                    Foreground = selected ? NodeSettingsBuilder.Brush("LanreraSystemLabelBrush")
                        : NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"),
                    VerticalAlignment = VerticalAlignment.Center
                }, 14));
                var choice = new Border { CornerRadius = new CornerRadius(7), Padding = new Thickness(10, 7, 10, 7), Cursor = NodeSettingsBuilder.Hand };
                choice.Background = selected
                    ? new SolidColorBrush(Color.FromArgb(20, accentColor.R, accentColor.G, accentColor.B))
                    : Brushes.Transparent;
                choice.Child = row;
                // A tap commits only that address as DraftAccountEmail. The rows' selected styling
                // is not changed here.
                choice.Tapped += (_, _) => ctx.Commit(cfg => cfg.DraftAccountEmail = captured);
                list.Children.Add(choice);
            }
            // 저장되어 있던 계정이 목록에서 사라진 경우 — 경고 행으로 표시.
            var pinned = ctx.Node.Config.DraftAccountEmail;
            if (!string.IsNullOrWhiteSpace(pinned) && !emails.Contains(pinned))
            {
                list.Children.Add(LockedAccountRow(
                    WorkflowLocalizer.L("wf.senderAccountMissing", pinned),
                    "exclamationmark.triangle.fill"));
            }
            box.Children.Add(list);
        }
        else
        {
            // The read-only row shows text in this order of precedence: the saved address, even if
            // it is not in the list; otherwise the single available address; otherwise the "no
            // linked email" text. For example, with no saved address and an empty list, the row
            // shows the no-linked-email message.
            var pinned = ctx.Node.Config.DraftAccountEmail;
            box.Children.Add(LockedAccountRow(!string.IsNullOrWhiteSpace(pinned)
                ? pinned
                : (emails.Count == 1 ? emails[0] : WorkflowLocalizer.L("wf.noLinkedEmail"))));
        }

        // The explanatory text is appended in both branches, below either the choice list or the
        // read-only row.
        box.Children.Add(new KoreanTextBlock
        {
            Text = WorkflowLocalizer.L("wf.senderAccountDesc"),
            FontSize = 9,
            Foreground = ModuleCardBits.Fade(NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), 0.6),
            TextWrapping = TextWrapping.Wrap
        });
        return box;
    }

    // 잠긴 발신 계정 행 — 계정 1개 이하 또는 저장된 계정이 목록에서 사라진 경우.
    private static Control LockedAccountRow(string text, string glyph = "lock.fill")
    {
        // The glyph is docked left and the wrapping text fills the rest of the row. The caller
        // chooses the glyph, and the lock is the default.
        var row = new DockPanel();
        var lock_ = new SymbolIcon
        {
            Symbol = glyph,
            Weight = SymbolWeight.Regular,
            FallbackData = ModuleCardChrome.Fallback(glyph),
            FallbackSize = 13,
            PointSize = 11,
            Margin = new Thickness(0, 0, 8, 0),
            Brush = ModuleCardBits.Fade(NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), 0.45),
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(lock_, Dock.Left);
        row.Children.Add(lock_);
        row.Children.Add(ModuleCardBits.SwiftUiBox(new KoreanTextBlock
        {
            Text = text,
            FontSize = 11,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        }, 14));
        // The row sits on the secondary label colour faded to 6%, with the same corner radius and
        // padding as the selectable rows, so the locked row and the choice rows line up.
        return new Border
        {
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(10, 7, 10, 7),
            Background = ModuleCardBits.Fade(NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), 0.06),
            Child = row
        };
    }
    // 출력 미리보기 — [envelope 메일][text.justify.left 제목][person 수신자][doc.text 본문]
    private static Control OutputSection(string accent)
    {
        // The preview shows four tags in a fixed order: mail, subject, recipient and body. Each
        // tag is a symbol name paired with a localization key, and the header reuses the mail
        // label.
        var box = new StackPanel();
        box.Children.Add(ModuleCardChrome.OutputHeaderRow(
            accent, WorkflowLocalizer.L("wf.actionOutputField.mail"), fontSize: 11));
        var tags = ModuleCardChrome.TagWrap();
        // Each tuple pairs a symbol name with a localization key. The key is resolved when the tag
        // is created.
        foreach (var (symbol, key) in new[]
        {
            ("envelope", "wf.actionOutputField.mail"),
            ("text.justify.left", "wf.actionOutputField.subject"),
            ("person", "wf.actionOutputField.recipient"),
            ("doc.text", "wf.actionOutputField.body")
        })
            tags.Children.Add(ModuleCardChrome.OutputFieldTag(symbol, WorkflowLocalizer.L(key), accent));
        box.Children.Add(tags);
        return box;
    }

    private static Control SubLabel(string text) => new TextBlock
    {
        Text = text,
        FontSize = 10,
        FontWeight = FontWeight.SemiBold,
        Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"),
        Margin = new Thickness(0, 8, 0, 4)
    };

    // 라벨(보조) + "슬래시(/)로 데이터 인입" 0.6 hint.
    private static Control SubLabelWithSlashHint(string label)
    {
        // Builds a label row with the slash-insert hint on the right at 0.6 opacity, using the
        // same layout as the recipient header.
        var row = new DockPanel { Margin = new Thickness(0, 8, 0, 4) };
        var hint = new TextBlock
        {
            Text = WorkflowLocalizer.L("wf.module.action.slashInsertData"),
            FontSize = 8,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"),
            Opacity = 0.6,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The hint is docked right and added first, so the label added after it fills the
        // remaining width.
        DockPanel.SetDock(hint, Dock.Right);
        row.Children.Add(hint);
        row.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"),
            VerticalAlignment = VerticalAlignment.Center
        });
        return row;
    }
}
