/*
 * Builds the card for one workflow proposal in the email detail view. The card has a header, step
 * chips parsed from the process summary, and then either per-node outcomes or a preview for the
 * proposal's kind (schedule or mail draft). It ends with either reject/accept buttons or a
 * reject-reason strip. ResolveKind picks the kind from ActionType and falls back to which schedule
 * or draft fields are filled. The `_rejectStrips` map, keyed by run id, decides whether the
 * buttons or the reason strip appear; the reject button opens that flow, and the strip's chips and
 * close button finish it through FinishRejectAsync.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Avalonia.Views.MainUI.EmailList;
using Lanrera.Avalonia.Views.Workflow.Views;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Views.MainUI.EmailDetail;
using Lanrera.Windows.Views.Workflow.Views;

namespace Lanrera.Avalonia.Views.MainUI.EmailDetail;

public partial class EmailDetailView : UserControl
{
    // --- 워크플로우 제안 배너 ---------------------------------------------------------

    /// <summary>제안 하나(<paramref name="b"/>)를 카드로 만든다 — 헤더 / 단계 chip / 결과 또는 미리보기 / 버튼.</summary>
    private Control BuildBannerCard(ProposalBannerData b)
    {
        // The accent brush drives the header icon, the accept button and the card and box tints,
        // so one proposal reads in one color throughout.
        var accent = AccentBrush(b.ButtonColorHex);                       // 이 제안의 노드 색 — 톤·아이콘·버튼의 단일 기준
        // Tint math needs a plain Color, so any brush that is not a solid color brush falls back
        // to DodgerBlue here.
        var accentColor = (accent as ISolidColorBrush)?.Color ?? Colors.DodgerBlue;
        // The kind is one of "schedule", "mail" or "generic" and picks both the header icon and
        // which preview box is built below.
        var kind = ResolveKind(b);
        var outer = new StackPanel();

        // 헤더(아이콘 + '제안 보기' + (선택) 제안 요약) — 세 종류 공통.
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // Schedule proposals get a calendar icon, mail proposals a send icon, and generic ones a
        // lightbulb.
        head.Children.Add(new LanreraIcon
        {
            Data = Res.Icon(kind == "schedule" ? "LanreraIcon.Calendar" : kind == "mail" ? "LanreraIcon.Send" : "LanreraIcon.Lightbulb"),
            Size = 13, Brush = accent, VerticalAlignment = VerticalAlignment.Center,
        });
        head.Children.Add(new TextBlock
        {
            Text = InsightLocalizer.L("wf.proposal.title"),                // i18n
            FontSize = 12.5, FontWeight = FontWeight.SemiBold,
            Foreground = Res.Brush("LanreraTextBrush"), VerticalAlignment = VerticalAlignment.Center,
        });
        // The question is optional; when present it is prefixed with a middle dot and cut with an
        // ellipsis instead of pushing the header wider.
        if (!string.IsNullOrEmpty(b.Question))
        {
            head.Children.Add(new TextBlock
            {
                Text = "· " + b.Question, FontSize = 11,
                Foreground = Res.Brush("LanreraTextSecondaryBrush"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        outer.Children.Add(head);

        // 단계 chip — `ProcessSummary`(" → " 구분자) 분해 → 헤더 아래 가로로 흘려 넣는다.
        var steps = (b.ProcessSummary ?? string.Empty).Replace(" → ", "\n").Split('\n')
            .Where(s => !string.IsNullOrEmpty(s)).ToList();
        // For example, "Read → Draft → ⏸ Send" is split into three chips. Only the exact " → "
        // with spaces separates steps, and empty pieces are dropped, so a null or empty summary
        // adds no chip row at all.
        if (steps.Count > 0)
        {
            var chips = new WrapPanel { Margin = new Thickness(0, 9, 0, 0) };
            foreach (var step in steps) chips.Children.Add(StepChip(step));
            outer.Children.Add(chips);
        }

        // 노드별 결과가 있으면 결과 섹션을, 없으면 종류별 미리보기를 보인다.
        if (b.NodeOutcomes is { Count: > 0 })
        {
            // Outcomes and previews exclude each other: both preview blocks below test the same
            // NodeOutcomes condition in negated form.
            var outRows = WorkflowProposalPopupView.BuildOutcomesSection(b.NodeOutcomes);
            outRows.Margin = new Thickness(0, 12, 0, 0);
            outer.Children.Add(outRows);
        }

        // The schedule box is added even when title, date and calendar are all empty; in that case
        // it holds only its label.
        if (b.NodeOutcomes is not { Count: > 0 } && kind == "schedule")
        {
            var box = new StackPanel();
            box.Children.Add(BoxHead(InsightLocalizer.L("wf.proposal.scheduleLabel")));   // i18n
            if (!string.IsNullOrEmpty(b.ScheduleTitle))
                box.Children.Add(new KoreanTextBlock
                {
                    Text = b.ScheduleTitle, Margin = new Thickness(0, 5, 0, 0), FontSize = 12.5,
                    FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap,
                    Foreground = Res.Brush("LanreraTextBrush"),
                });
            if (!string.IsNullOrEmpty(b.ScheduleDate))
                box.Children.Add(IconLine("LanreraIcon.Clock", b.ScheduleDate, 11.5, Res.Brush("LanreraTextBrush"), FontWeight.Medium));
            if (!string.IsNullOrEmpty(b.ScheduleCalendar))
                box.Children.Add(IconLine("LanreraIcon.Calendar", b.ScheduleCalendar, 11, Res.Brush("LanreraTextSecondaryBrush"), FontWeight.Normal));
            outer.Children.Add(ModuleBox(box, accentColor));
        }
        // A mail-kind proposal with an empty DraftBody gets no preview box at all, even if
        // recipients or subject are set.
        if (b.NodeOutcomes is not { Count: > 0 } && kind == "mail" && !string.IsNullOrEmpty(b.DraftBody))
        {
            var box = new StackPanel();
            box.Children.Add(BoxHead(InsightLocalizer.L("wf.proposal.aiDraftReply")));    // i18n
            // When RecipientsDisplay reports missing recipients, the line switches to a warning
            // triangle and the warning brush so the gap stands out before approval.
            var (recipNames, missing) = RecipientsDisplay(b.DraftRecipients);
            box.Children.Add(IconLine(missing ? "LanreraIcon.ExclamationTriangle" : "LanreraIcon.Person",
                InsightLocalizer.L("wf.proposal.recipientPrefix", recipNames),                 // i18n
                11.5, missing ? Res.Brush("LanreraWarningBrush") : Res.Brush("LanreraTextBrush"), FontWeight.Medium));
            if (!string.IsNullOrEmpty(b.DraftSubject))
                box.Children.Add(new TextBlock
                {
                    Text = InsightLocalizer.L("wf.proposal.subjectPrefix", b.DraftSubject), Margin = new Thickness(0, 4, 0, 0),   // i18n
                    FontSize = 11.5, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis,
                    Foreground = Res.Brush("LanreraTextBrush"),
                });
            // The body is capped at 160 px and scrolls vertically; disabling the horizontal bar
            // forces the text to wrap instead of scrolling sideways.
            box.Children.Add(new ScrollViewer
            {
                MaxHeight = 160, Margin = new Thickness(0, 6, 0, 0),
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = new KoreanTextBlock
                {
                    Text = StripHtmlLite(b.DraftBody), FontSize = 11.5, LineHeight = 16,
                    TextWrapping = TextWrapping.Wrap, Foreground = Res.Brush("LanreraTextBrush"),
                },
            });
            outer.Children.Add(ModuleBox(box, accentColor));
        }

        // 거절 사유 UI 가 열려 있는 run 이면 버튼 대신 사유 선택 스트립을 보인다.
        if (_rejectStrips.ContainsKey(b.RunId))
        {
            // The early return drops the action buttons while a reason strip is open for this run,
            // so a second reject or an accept cannot start mid-flow.
            outer.Children.Add(BuildRejectStrip(b.RunId));
            return CardBorder(outer, accentColor);
        }

        // Buttons are right-aligned with reject first, leaving accept at the far right.
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        // 거절 버튼은 destructive 팔레트(바탕·글씨·틴트 테두리)를 쓴다.
        actions.Children.Add(PillButton(InsightLocalizer.L("wf.proposal.reject"), null,
            Res.Brush("LanreraDestructiveBgBrush"), Res.Brush("LanreraDestructiveBrush"),
            Tint(Res.Brush("LanreraDestructiveBrush"), 0.25), () => BeginRejectReason(b, false)));
        // The custom button name is used when NonEmpty yields a value, otherwise the localized
        // accept label. Accept decides right away with true, whereas reject only opens the reason
        // flow.
        actions.Children.Add(PillButton(NonEmpty(b.ButtonName) ?? InsightLocalizer.L("wf.proposal.accept"), "LanreraIcon.Check",
            accent, Brushes.White, null, () => OnApprovalDecision(b.RunId, true)));
        outer.Children.Add(actions);

        return CardBorder(outer, accentColor);
    }

    /// <summary>제안 카드 바탕 — 강조색 틴트 패널.</summary>
    private static Border CardBorder(Control child, Color accentColor) => new()
    {
        Padding = new Thickness(12),
        CornerRadius = new CornerRadius(10),
        Margin = new Thickness(0, 0, 0, 8),
        Background = new SolidColorBrush(WithAlpha(accentColor, 0.07)),
        BorderBrush = new SolidColorBrush(WithAlpha(accentColor, 0.30)),
        BorderThickness = new Thickness(1),
        Child = child,
    };

    /// <summary>거절 사유 선택 스트립 — 닫기 X + 소제목/생략 라벨 + 사유 칩들.
    /// 칩 목록은 열린 스트립의 것을 쓰고, 없으면 <see cref="NodeOutcomeRows.ReasonChips"/> 기본값.
    /// </summary>
    private Control BuildRejectStrip(string runId)
    {
        // The chip list comes from the open strip entry for this run; without an entry it falls
        // back to the default reason chips.
        var chips = _rejectStrips.TryGetValue(runId, out var strip)
            ? strip.Chips
            : NodeOutcomeRows.ReasonChips(null);
        var root = new StackPanel { Spacing = 7, Margin = new Thickness(0, 9, 0, 0) };

        // 닫기(X)는 취소가 아니다 — 사유 없이 곧장 거절한다.
        var close = new Button { Content = new LanreraIcon { Data = Res.Icon("LanreraIcon.Close"), Size = 11, Brush = Res.Brush("LanreraTextTertiaryBrush"), VerticalAlignment = VerticalAlignment.Center } };
        close.Classes.Add("bare");
        // The returned task is discarded, so the click handler does not wait for the rejection to
        // complete.
        close.Click += (_, _) => _ = FinishRejectAsync(runId, null);
        var headRow = new DockPanel();
        // The close button is docked right and added first. The DockPanel's last child, the prompt
        // row, then takes the remaining width.
        DockPanel.SetDock(close, Dock.Right);
        headRow.Children.Add(close);
        var leftHead = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        leftHead.Children.Add(new TextBlock { Text = InsightLocalizer.L("wf.proposal.reject.reasonPrompt"), FontSize = 11.5, Foreground = Res.Brush("LanreraTextSecondaryBrush"), VerticalAlignment = VerticalAlignment.Center });
        leftHead.Children.Add(new TextBlock { Text = InsightLocalizer.L("wf.proposal.reject.optional"), FontSize = 11, Foreground = Res.Brush("LanreraTextTertiaryBrush"), VerticalAlignment = VerticalAlignment.Center });
        headRow.Children.Add(leftHead);
        root.Children.Add(headRow);

        var chipWrap = new WrapPanel();
        foreach (var c in chips)
        {
            // Suppress-intent chips use the destructive color for both icon and label, matching
            // their destructive background below.
            var fg = c.IsSuppress ? Res.Brush("LanreraDestructiveBrush") : Res.Brush("LanreraTextBrush");
            var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            inner.Children.Add(new SymbolIcon { Symbol = c.Symbol, PointSize = 10, FallbackSize = 10, Weight = SymbolWeight.Semibold, Brush = fg, VerticalAlignment = VerticalAlignment.Center });
            inner.Children.Add(new TextBlock { Text = c.Label, FontSize = 11, FontWeight = FontWeight.Medium, Foreground = fg, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            var btn = new Button
            {
                // 단일 줄 + 줄임
                Margin = new Thickness(0, 0, 6, 6),
                Content = new Border
                {
                    Padding = new Thickness(9, 5), CornerRadius = new CornerRadius(999),
                    // 억제 의도 칩만 destructive 바탕, 나머지는 옅은 텍스트 틴트
                    Background = c.IsSuppress ? Res.Brush("LanreraDestructiveBgBrush") : Tint(Res.Brush("LanreraTextBrush"), 0.05),
                    Child = inner,
                },
            };
            btn.Classes.Add("bare");
            // Each chip's handler passes that chip's own key as the rejection reason, unlike the
            // close button, which passes null.
            var key = c.Key;
            btn.Click += (_, _) => _ = FinishRejectAsync(runId, key);
            chipWrap.Children.Add(btn);
        }
        root.Children.Add(chipWrap);

        return root;
    }

    /// <summary>워크플로우 단계 한 줄 chip — 승인 대기(⏸) 단계는 시계 아이콘 + 경고색,
    /// 나머지는 체크 아이콘 + 본문 글씨색.</summary>
    private static Control StepChip(string step)
    {
        // "⏸ …" = 사람 승인 대기 → 경고색으로 드러낸다.
        bool wait = step.Contains('⏸');
        // The wait flag is taken before the marker is removed. Removing "⏸ " first and then any
        // bare "⏸" turns "⏸ Send" into "Send" without a leading space.
        var st = step.Replace("⏸ ", string.Empty).Replace("⏸", string.Empty);
        var fg = wait ? Res.Brush("LanreraWarningBrush") : Res.Brush("LanreraTextBrush");
        var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
        inner.Children.Add(new LanreraIcon
        {
            Data = Res.Icon(wait ? "LanreraIcon.Clock" : "LanreraIcon.Check"), // 대기 = 시계, 그 밖 = 체크
            Size = 9, Brush = fg, VerticalAlignment = VerticalAlignment.Center,
        });
        inner.Children.Add(new TextBlock { Text = st, FontSize = 10.5, FontWeight = FontWeight.Medium, Foreground = fg, VerticalAlignment = VerticalAlignment.Center });
        // A corner radius of 999 exceeds half the chip height, which rounds the ends fully into a
        // pill.
        return new Border
        {
            Padding = new Thickness(7, 3),
            CornerRadius = new CornerRadius(999), Margin = new Thickness(0, 0, 6, 6),
            Background = Res.Brush("LanreraPrimaryTonalBrush"),
            Child = inner,
        };
    }

    /// <summary>한 상세 섹션(헤더 + 미리보기)을 담는 카드 상자.</summary>
    private static Control ModuleBox(Control child, Color accent) => new Border
    {
        Margin = new Thickness(0, 9, 0, 0), Padding = new Thickness(10), CornerRadius = new CornerRadius(7),
        Background = Res.Brush("LanreraCardBrush"),
        BorderBrush = new SolidColorBrush(WithAlpha(accent, 0.18)), BorderThickness = new Thickness(1),
        Child = child,
    };

    /// <summary>
    /// A small secondary-colored label that heads each module box, above its preview lines.
    /// </summary>
    private static Control BoxHead(string text) => new TextBlock
    {
        Text = text, FontSize = 10.5, FontWeight = FontWeight.SemiBold,
        Foreground = Res.Brush("LanreraTextSecondaryBrush"),
    };

    /// <summary>
    /// The icon is drawn 1.5 smaller than the text, so a size of 11.5 gives a 10 icon. Icon and
    /// text share one brush, which keeps warning lines fully warning-colored.
    /// </summary>
    private static Control IconLine(string iconKey, string text, double size, IBrush brush, FontWeight weight)
    {
        // The 4 px top margin spaces stacked lines inside a module box.
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, Margin = new Thickness(0, 4, 0, 0) };
        line.Children.Add(new LanreraIcon { Data = Res.Icon(iconKey), Size = size - 1.5, Brush = brush, VerticalAlignment = VerticalAlignment.Center });
        line.Children.Add(new TextBlock { Text = text, FontSize = size, FontWeight = weight, Foreground = brush, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
        return line;
    }

    /// <summary>필 모양 버튼(아이콘 + 라벨) — background/borderBrush 로 거절·승인을 구분.
    /// borderBrush 가 null 이면 테두리 0 두께.</summary>
    private static Button PillButton(string text, string? iconKey, IBrush background, IBrush foreground, IBrush? borderBrush, Action onClick)
    {
        var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // A null icon key gives a text-only pill, as the reject button uses.
        if (iconKey is not null)
            inner.Children.Add(new LanreraIcon { Data = Res.Icon(iconKey), Size = 10, Brush = foreground, VerticalAlignment = VerticalAlignment.Center });
        // The label and any icon share the foreground brush, for example white on the accent
        // background for accept.
        inner.Children.Add(new TextBlock { Text = text, FontSize = 11.5, FontWeight = FontWeight.SemiBold, Foreground = foreground, VerticalAlignment = VerticalAlignment.Center });

        // The border is 1 px only when a border brush is given; otherwise it is 0, so the pill
        // shows just its background.
        var button = new Button
        {
            Content = new Border
            {
                Padding = new Thickness(12, 5), CornerRadius = new CornerRadius(999),
                Background = background,
                BorderBrush = borderBrush, BorderThickness = new Thickness(borderBrush is not null ? 1 : 0),
                Child = inner,
            },
        };
        button.Classes.Add("bare");
        // The click ignores sender and arguments and only runs the given callback.
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// 제안 종류 분기 — `ActionType` 을 우선하고, 알 수 없는 종류는 일정/초안 필드 유무로 판단한다.
    /// </summary>
    private static string ResolveKind(ProposalBannerData b) => b.ActionType switch
    {
        "action_calendar" => "schedule",
        "action_compose_mail" or "action_bulk_mail" or "action_mail_edit"
            or "action_recipient_suggestion" or "action_attachment" or "draft_review" => "mail",
        _ => !string.IsNullOrEmpty(b.ScheduleTitle) || !string.IsNullOrEmpty(b.ScheduleDate) ? "schedule"
           : !string.IsNullOrEmpty(b.DraftBody) ? "mail"
           : "generic",
    };
}
