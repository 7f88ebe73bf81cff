/*
 * Builds the editing card for a mail-receive workflow step. Build hands BuildCard to
 * ModuleHost.Create, which supplies the ModuleEditScope; every field reads its current value from
 * that scope and writes back through its Set… callback. The card stacks a description box, the
 * collection-range segment with inputs for the chosen mode, a limit field, the collect-mode
 * segment with hints, and the sender and subject filters, then wraps them in the shared card
 * shell. For a date range it uses DateBox, a segmented year/month/day editor. DateBox keeps its
 * state in locals captured by its event handlers and commits a DateTime only when the value
 * actually changed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.ViewModels;

namespace Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;

/// <summary>메일 수신 카드 — 수집 범위·한도·수집 방식·보낸사람/제목 필터.</summary>
internal static class MailQueryModuleView
{
    /// <summary>
    /// The node id, view model and selection flag pass through to the host, which calls BuildCard
    /// with an edit scope for that node.
    /// </summary>
    public static Control Build(string nodeId, WorkflowEditorViewModel vm, bool isSelected)
        => ModuleHost.Create(nodeId, vm, isSelected, BuildCard);

    /// <summary>
    /// Builds the body top to bottom; each ModuleCardBits.Part wrapper tags its section with a key
    /// such as "actionMailQuery.range", and the finished stack goes into ModuleCardBits.Shell along
    /// with the selection flag.
    /// </summary>
    private static Control BuildCard(ModuleEditScope ctx, bool isSelected)
    {
        var accent = ModuleCardChrome.AccentHex(ctx);
        var body = new StackPanel { Spacing = 10, Margin = new Thickness(12) };
        // 이 액션이 뭘 하는지: 여러 메일을 목록으로, 채워진 항목은 이후 단계에서 참조한다.
        body.Children.Add(ModuleCardBits.InfoBox("tray.and.arrow.down.fill",
            WorkflowLocalizer.L("wf.module.action.mailQuery.desc"), accent, 11, 10, 0.06));

        // 수집 범위 — 세그먼트로 3모드를 즉시 전환하고, 그 아래에 선택 모드의 입력만 보인다.
        var range = ModuleCardBits.Part(new StackPanel { Spacing = 10 }, "actionMailQuery.range");
        body.Children.Add(range);
        // The range segment sits directly above RangeInputs, which reads the scope's range flags
        // once, while the card is built, to pick which inputs to create.
        range.Children.Add(ModuleCardBits.Segmented(ctx.MailQueryRangeModes, accent));
        range.Children.Add(RangeInputs(ctx, accent));

        // The limit field shows "100" as placeholder text and hands the entered string to
        // SetMailQueryLimit as is; any parsing is left to the scope.
        body.Children.Add(ModuleCardBits.Part(Labeled("wf.module.action.mailQuery.limit",
            NumberBox(ctx.MailQueryLimit, ctx.SetMailQueryLimit, "100")), "actionMailQuery.limit"));

        // 수집 방식 — 다건일 때만 의미가 있어 '단일 수신'에 묻히지 않게 별도로 둔다.
        var collect = ModuleCardBits.Part(new StackPanel { Spacing = 4 }, "actionMailQuery.collect");
        body.Children.Add(collect);
        collect.Children.Add(ModuleCardBits.FieldLabel(WorkflowLocalizer.L("wf.module.action.mailQuery.collectMode")));
        collect.Children.Add(ModuleCardBits.Segmented(ctx.MailQueryCollectModes, accent));
        collect.Children.Add(new KoreanTextBlock
        {
            Text = WorkflowLocalizer.L("wf.module.action.mailQuery.collectMode.hint"),
            FontSize = 9, LineHeight = 11,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"),
            TextWrapping = TextWrapping.Wrap,
        });

        // A muted row at 85% opacity, with an icon and the default-behaviour hint, placed between
        // the collect mode and the filters.
        var hint = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, Opacity = 0.85 };
        hint.Children.Add(ModuleCardBits.Icon("info.circle", 9,
            NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush")));
        hint.Children.Add(new KoreanTextBlock
        {
            Text = WorkflowLocalizer.L("wf.module.action.mailQuery.defaultHint"),
            FontSize = 9, LineHeight = 11,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"),
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
        });
        body.Children.Add(hint);

        var filters = ModuleCardBits.Part(new StackPanel { Spacing = 10 }, "actionMailQuery.filters");
        body.Children.Add(filters);
        // Sender and subject keyword reuse NumberBox, which takes and commits plain strings, so
        // these free-text fields get the same single-commit field as the numeric ones.
        filters.Children.Add(Labeled("wf.module.action.mailQuery.sender",
            NumberBox(ctx.MailQuerySender, ctx.SetMailQuerySender,
                WorkflowLocalizer.L("wf.module.action.mailQuery.senderPlaceholder"))));
        filters.Children.Add(Labeled("wf.module.action.mailQuery.keyword",
            NumberBox(ctx.MailQueryKeyword, ctx.SetMailQueryKeyword,
                WorkflowLocalizer.L("wf.module.action.mailQuery.keywordPlaceholder"))));

        return ModuleCardBits.Shell(ctx, isSelected, body);
    }

    /// <summary>선택된 범위 모드가 요구하는 입력만 보여 준다.</summary>
    private static Control RangeInputs(ModuleEditScope ctx, string accent)
    {
        // The date-range check is tested before year-month; if neither flag is set, only the
        // day-count input is shown.
        if (ctx.MailQueryIsDateRange)
        {
            // 날짜 박스는 고유 폭을 쓰고, 시작·종료 사이에 좁은 간격 열을 둔다.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,6.5,Auto"),
            };
            var startBox = Labeled("wf.module.action.mailQuery.rangeStart",
                DateBox(ctx.MailQueryStartDate, ctx.SetMailQueryStartDate));
            var endBox = Labeled("wf.module.action.mailQuery.rangeEnd",
                DateBox(ctx.MailQueryEndDate, ctx.SetMailQueryEndDate));
            // The start box stays in the default column 0 and the end box goes to column 2,
            // leaving the 6.5-wide middle column as the gap.
            Grid.SetColumn(endBox, 2);
            row.Children.Add(startBox);
            row.Children.Add(endBox);
            return row;
        }

        // 연·월은 한 행에 둔다.
        if (ctx.MailQueryIsYearMonth)
        {
            // The year field stretches in the star column, while the month combo keeps its fixed
            // 70 width in the Auto column after an 8-wide gap.
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,Auto") };
            // The year placeholder is the current calendar year from the local clock, written as
            // text.
            var year = Labeled("wf.module.action.mailQuery.year",
                NumberBox(ctx.MailQueryYear, ctx.SetMailQueryYear, System.DateTime.Now.Year.ToString()));
            // The combo is seeded from the scope's month options and stored index; changes go back
            // through SetMailQueryMonthIndex in the handler below.
            var month = new ComboBox
            {
                ItemsSource = ctx.MailQueryMonthOptions,
                SelectedIndex = ctx.MailQueryMonthIndex,
                FontSize = 12, Width = 70, MinWidth = 0,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            month.SelectionChanged += (_, _) =>
            {
                // ItemsSource 재생성 시 일시적으로 SelectedIndex가 -1이 될 수 있으므로 유효한 값만 반영한다.
                if (month.SelectedIndex >= 0 && month.SelectedIndex != ctx.MailQueryMonthIndex)
                {
                    ctx.SetMailQueryMonthIndex(month.SelectedIndex);
                }
            };
            var monthColumn = Labeled("wf.module.action.mailQuery.month", month);
            Grid.SetColumn(monthColumn, 2);
            row.Children.Add(year);
            row.Children.Add(monthColumn);
            return row;
        }

        // Fallback mode: a number of days, with "30" as placeholder.
        return Labeled("wf.module.action.mailQuery.days",
            NumberBox(ctx.MailQueryDays, ctx.SetMailQueryDays, "30"));
    }

    /// <summary>
    /// 날짜 세그먼트 입력 — 연·월·일을 칸별로 고친다.
    /// <para/>
    /// 숫자는 직접 적고, 위/아래 화살표로 값을 올리고 내리며, 좌우 화살표·Tab으로 칸 사이를 옮긴다.
    /// Enter나 포커스 이탈 시 값이 바뀌었을 때만 커밋하고, Esc는 마지막 커밋 값으로 되돌린다.
    /// </summary>
    private static Control DateBox(System.DateTime value, System.Action<System.DateTime> commit)
    {
        // Working copy of the date as year, month and day. It can briefly hold out-of-range values
        // while digits are typed, and clampAll brings them back into range before any commit.
        int[] parts = { value.Year, value.Month, value.Day };
        // 되돌리기 기준이자 값이 실제로 바뀔 때만 커밋하는 기준.
        var original = value.Date;
        int sel = -1;                       // -1=미선택, 0=연도, 1=월, 2=일
        // Digits typed into the current segment so far. It is cleared whenever the selection moves
        // or a value is bumped, reset or committed, so each segment starts a fresh entry.
        var typed = string.Empty;
        var accent = ModuleCardBits.SwitchOnBrush();
        var label = NodeSettingsBuilder.Brush("LanreraSystemLabelBrush");

        // Each segment's text block; the '.' separator is part of its text, so the pill highlight
        // covers it too.
        TextBlock Seg() => new TextBlock
        {
            FontSize = 13,
            Foreground = label,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // 날짜 구분자 '.'은 알약 안 글자에 붙여 그린다.
        var year = Seg();
        var month = Seg();
        var day = Seg();
        var yearPill = Pill(year);
        var monthPill = Pill(month);
        var dayPill = Pill(day);
        var pills = new[] { yearPill, monthPill, dayPill };
        var texts = new[] { year, month, day };

        // 연도는 왼쪽에, 월·일은 각자의 고정 폭 칸 오른쪽 끝에 붙인다.
        yearPill.HorizontalAlignment = HorizontalAlignment.Left;
        yearPill.Margin = new Thickness(3, 0, 0, 0);
        // The three pills overlap in one Panel. Year hugs the left edge, while month and day are
        // right-aligned inside left-anchored slots 62.5 and 85.5 wide, so their right edges land
        // at those x positions inside the 90-wide box.
        var monthSlot = new Border
        {
            Width = 62.5,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = monthPill,
        };
        monthPill.HorizontalAlignment = HorizontalAlignment.Right;
        var daySlot = new Border
        {
            Width = 85.5,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = dayPill,
        };
        dayPill.HorizontalAlignment = HorizontalAlignment.Right;
        // Keeps each pill's left margin (3 for year, 0 for the others) and adds a 1-pixel bottom
        // margin.
        foreach (var pill in new[] { yearPill, monthPill, dayPill })
        {
            pill.Margin = new Thickness(pill.Margin.Left, 0, 0, 1);
        }

        var panel = new Panel { Children = { yearPill, monthSlot, daySlot } };

        // The focusable 90×23 border is the element that takes keyboard and pointer input; the
        // pills only display.
        var root = new Border
        {
            Width = 90, Height = 23,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            BorderBrush = NodeSettingsBuilder.HexBrush("#F3F3F3"),
            // 테마 기반 바탕 — 다크 테마에서도 카드 배경과 어울린다.
            Background = NodeSettingsBuilder.Brush("LanreraCardBrush", "LanreraSurfaceBrush"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Focusable = true,
            Cursor = new Cursor(StandardCursorType.Ibeam),
            Child = panel,
        };

        // Rewrites all three texts and highlights the selected segment only while the box holds
        // focus. Month is unpadded and day is padded to two digits, so month 3, day 5 shows "3."
        // and "05.".
        void redraw()
        {
            year.Text = $"{parts[0]}.";
            month.Text = $"{parts[1]}.";
            day.Text = $"{parts[2]:00}.";
            for (var i = 0; i < 3; i++)
            {
                var focused = root.IsFocused && sel == i;
                pills[i].Background = focused ? accent : Brushes.Transparent;
                texts[i].Foreground = focused ? Brushes.White : label;
            }
        }

        // Order matters: the day limit uses the already-clamped year and month, so day 31 becomes
        // 29 in February of a leap year.
        void clampAll()
        {
            parts[0] = System.Math.Clamp(parts[0], 1, 9999);
            parts[1] = System.Math.Clamp(parts[1], 1, 12);
            parts[2] = System.Math.Clamp(parts[2], 1, DaysIn(parts[0], parts[1]));
        }

        // Clamps, then commits only when the date differs from the last committed one, and makes
        // it the new baseline. Pressing Enter again or leaving focus without edits therefore calls
        // commit no further.
        void def()
        {
            clampAll();
            var date = new System.DateTime(parts[0], parts[1], parts[2]);
            if (date != original)
            {
                original = date;
                commit(date);
            }
        }

        // Restores the last committed date and discards partial input; nothing is committed.
        void reset()
        {
            parts[0] = original.Year;
            parts[1] = original.Month;
            parts[2] = original.Day;
            typed = string.Empty;
            redraw();
        }

        // Arrow keys with no segment selected act on the day. Year is clamped to 1–9999, while
        // month and day wrap around.
        void bump(int delta)
        {
            if (sel < 0) sel = 2;
            // Month wraps: 12 with Up gives (12 - 1 + 1 + 12) % 12 + 1 = 1, and 1 with Down gives
            // 12; adding 12 keeps the dividend non-negative for a step of -1.
            if (sel == 0) parts[0] = System.Math.Clamp(parts[0] + delta, 1, 9999);
            else if (sel == 1) parts[1] = (parts[1] - 1 + delta + 12) % 12 + 1;
            else
            {
                // Day wraps within the month's length: day 1 of a 28-day February with Down gives
                // (0 - 1 + 28) % 28 + 1 = 28.
                var max = DaysIn(parts[0], parts[1]);
                parts[2] = (parts[2] - 1 + delta + max) % max + 1;
            }

            typed = string.Empty;
            // After a month or year change this pulls the day into the new month, e.g. January 31
            // bumped to February becomes 28 or 29.
            clampAll();
            redraw();
        }

        // Typing with no segment selected starts at the year. The running digit string is parsed
        // straight into the segment, so the display follows each keystroke even when the partial
        // value, such as month 0, is out of range.
        void typeDigit(int digit)
        {
            if (sel < 0) sel = 0;
            typed += digit.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var width = sel == 0 ? 4 : 2;
            parts[sel] = int.Parse(typed, System.Globalization.CultureInfo.InvariantCulture);
            // 칸이 다 찼거나, 다음 숫자를 붙이면 범위를 넘는 값(월 2 이상, 일 4 이상)이면 다음 칸으로 넘어간다.
            var advance = typed.Length >= width || (sel == 1 && parts[1] > 1)
                || (sel == 2 && parts[2] > 3);
            // In the month, "1" waits because 10–12 are still possible, while "2" moves on at
            // once. In the day, "4" moves on, but "1" then "3" gives 13 on the second digit. Month
            // "13" fills two digits and clampAll turns it into 12. On the day segment the
            // selection stays put, and the next digit starts a new value.
            if (advance)
            {
                clampAll();
                typed = string.Empty;
                if (sel < 2) sel++;
            }

            redraw();
        }

        // Maps the click's x to a segment using fixed boundaries matching the slot layout, then
        // takes focus; marking it handled stops the press from bubbling to parent controls.
        root.PointerPressed += (_, e) =>
        {
            // 연도는 0~43, 월 44~64, 일 65 이후.
            var x = e.GetPosition(root).X;
            sel = x < 44 ? 0 : x < 65 ? 1 : 2;
            typed = string.Empty;
            root.Focus();
            redraw();
            e.Handled = true;
        };

        root.GotFocus += (_, _) =>
        {
            // 클릭이 아닌 Tab 등으로 들어와도 셋 중 하나는 항상 표시된다.
            if (sel < 0) sel = 0;
            redraw();
        };

        // Leaving the box commits any change, then clears the selection so redraw drops the
        // highlight.
        root.LostFocus += (_, _) =>
        {
            typed = string.Empty;
            def();
            sel = -1;
            redraw();
        };

        root.KeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                // Digit keys are turned into numbers by their offset from D0 or NumPad0, which
                // relies on each run of enum values being consecutive.
                case Key.D0 or Key.D1 or Key.D2 or Key.D3 or Key.D4
                    or Key.D5 or Key.D6 or Key.D7 or Key.D8 or Key.D9:
                    typeDigit((e.Key - Key.D0));
                    break;
                case Key.NumPad0 or Key.NumPad1 or Key.NumPad2 or Key.NumPad3 or Key.NumPad4
                    or Key.NumPad5 or Key.NumPad6 or Key.NumPad7 or Key.NumPad8 or Key.NumPad9:
                    typeDigit((e.Key - Key.NumPad0));
                    break;
                case Key.Up:
                    bump(1);
                    break;
                case Key.Down:
                    bump(-1);
                    break;
                // Left and Right stop at the first and last segment; with no selection, both land
                // on the year.
                case Key.Left:
                    typed = string.Empty;
                    sel = System.Math.Max(0, sel - 1);
                    redraw();
                    break;
                case Key.Right:
                    typed = string.Empty;
                    sel = System.Math.Min(2, sel + 1);
                    redraw();
                    break;
                // Tab은 칸 안에서 순서대로 돌고, 끝 칸에서는 다음 컨트롤로 넘긴다.
                case Key.Tab when sel < 2 && !e.KeyModifiers.HasFlag(KeyModifiers.Shift):
                    typed = string.Empty;
                    sel++;
                    redraw();
                    break;
                case Key.Tab when sel > 0 && e.KeyModifiers.HasFlag(KeyModifiers.Shift):
                    typed = string.Empty;
                    sel--;
                    redraw();
                    break;
                // Enter commits without leaving the box and keeps the current selection.
                case Key.Enter:
                    typed = string.Empty;
                    def();
                    redraw();
                    break;
                case Key.Escape:
                    // 마지막으로 커밋된 값으로 되돌린다.
                    reset();
                    break;
                // Backspace and Delete only drop the partial digits; the shown value stays, and
                // the next digit starts a new entry for the segment.
                case Key.Back or Key.Delete:
                    typed = string.Empty;
                    break;
                // Other keys, including Tab past the day or Shift+Tab before the year, stay
                // unhandled, so normal focus navigation and other handlers apply.
                default:
                    return;
            }

            e.Handled = true;
        };

        // Initial paint, so the texts appear before any focus or input.
        redraw();
        return root;
    }

    /// <summary>연·월·일 각 칸 — 선택 시 배경이 채워지는 알약 안에 글자를 그린다.</summary>
    private static Border Pill(TextBlock t) =>
        new Border { CornerRadius = new CornerRadius(3), Padding = new Thickness(0.5, 0), Child = t };

    /// <summary>
    /// Clamps its arguments so DateTime.DaysInMonth never throws on partial values; a month typed
    /// as 0, for example, counts as January with 31 days.
    /// </summary>
    private static int DaysIn(int y, int m) => System.DateTime.DaysInMonth(System.Math.Clamp(y, 1, 9999), System.Math.Clamp(m, 1, 12));

    /// <summary>
    /// Stacks a localized field label above the widget with 4 spacing.
    /// </summary>
    private static Control Labeled(string labelKey, Control widget)
    {
        var p = new StackPanel { Spacing = 4 };
        p.Children.Add(ModuleCardBits.FieldLabel(WorkflowLocalizer.L(labelKey)));
        p.Children.Add(widget);
        return p;
    }

    /// <summary>한 줄 확정형 입력 칸.</summary>
    private static Control NumberBox(string text, System.Action<string> commit, string placeholder) =>
        ModuleCardBits.PlainField(NodeSettingsBuilder.SingleCommit(text, commit, placeholder, false),
            12, 15, 8, 8, 6, null, false);
}
