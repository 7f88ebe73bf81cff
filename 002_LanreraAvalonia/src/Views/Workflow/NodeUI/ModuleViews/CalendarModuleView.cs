/*
 * Builds the Avalonia card for a calendar workflow node, choosing one of three layouts from the
 * edit scope: a start-trigger card when the node is a parasitic start host, an availability-check
 * card, or an event-creation card. Build hands BuildCard to Create, and BuildCard builds a header,
 * a body and an output area and passes them to Card. Everything shown is read from the
 * ModuleEditScope and the node config while the controls are built. User input goes back through
 * the options' Apply and Toggle delegates and through ctx.Commit lambdas that edit the config. The
 * private helpers are small control factories shared by the layouts, such as the calendar picker
 * body used by the trigger, the selector and the reference sections.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Avalonia.Views.Workflow.Components;
using Lanrera.Avalonia.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.ViewModels;
using Lanrera.Windows.WorkflowEngine.Core;
using static Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews.ModuleCardBits;
using static Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews.ModuleCardChrome;
using static Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews.ModuleHost;

namespace Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;

/// <summary>캘린더 연동 — 일정 확인 · 일정 생성.</summary>
internal static class CalendarModuleView
{
    /// <summary>
    /// Entry point for the module view; BuildCard is passed to Create as the factory that produces
    /// the card for this node.
    /// </summary>
    public static Control Build(string nodeId, WorkflowEditorViewModel vm, bool isSelected) =>
        Create(nodeId, vm, isSelected, BuildCard);

    /// <summary>
    /// Picks the layout. The trigger layout is checked first and returns early, so the action
    /// selector and the check/create content are never built for a parasitic start host.
    /// </summary>
    private static Control BuildCard(ModuleEditScope ctx, bool isSelected)
    {
        var node = ctx.Node;
        var accent = AccentHex(ctx);
        var isCheck = ctx.IsCalendarCheckAvailability;
        // Issue messages are localized up front and passed to the header together with the
        // HasErrors flag for the same node id.
        var issues = ctx.Vm.IssuesForNode(node.Id).Select(i => i.LocalizedMessage).ToList();

        if (ctx.IsParasiticStartHost)
        {
            // The trigger header uses a fixed checkmark symbol and a subtitle that combines the
            // localized schedule-check label with the provider name, where the action header uses
            // the type symbol and the provider name alone.
            Control header = HeaderStrong("calendar.badge.checkmark", ctx.TypeName, accent, $"{WorkflowLocalizer.L("wf.module.calendar.scheduleCheck")} · {ctx.CalendarProviderName}", () => ctx.Vm.DeleteNode(node.Id), issues, ctx.Vm.HasErrors(node.Id), deletable: false);
            Border output = OutputContainer(accent, OutputSection(ctx, accent), new Thickness(10));
            // The size key is built from the workflow id and the node id, so each node in each
            // workflow gets its own key.
            return Card(accent, isSelected, header, ParasiticStartBody(ctx, accent), output, SizeKey(ctx.Vm.Workflow.Id, node.Id), resizable: true, extraHeader: null, moduleHeaderStyle: false);
        }

        var headerCtrl = HeaderStrong(ctx.TypeSymbol, ctx.TypeName, accent, ctx.CalendarProviderName, () => ctx.Vm.DeleteNode(node.Id), issues, ctx.Vm.HasErrors(node.Id), deletable: false);

        var body2 = new StackPanel();
        // Availability check lists the selectable calendars with a selected count in the header,
        // while event creation lists target calendars and passes null, which hides the count.
        body2.Children.Add(Part(isCheck
            ? CalendarSelectorTop(WorkflowLocalizer.L("wf.module.calendar.selectCalendar"), ctx.CalendarSelectGroups, accent, ctx.CalendarSelectedCount)
            : CalendarSelectorTop(WorkflowLocalizer.L("wf.selectCreateTargetCalendar"), ctx.CalendarCreateTargetGroups, accent, null), "actionCalendar.calendar"));
        // The divider separates the selector from the availability content; in create mode the
        // selector is followed directly by the event settings.
        if (isCheck) body2.Children.Add(ModuleCardChrome.Divider());

        // The top margin is 12 in check mode, where a divider comes before the content, and 2 in
        // create mode.
        var contentHost = new StackPanel { Margin = new Thickness(12, isCheck ? 12 : 2, 12, 12) };
        if (isCheck) CheckAvailabilityContent(contentHost, ctx, accent);
        else CreateEventContent(contentHost, ctx, accent);
        // Only the availability content is wrapped with Part; the create content is added as is,
        // because CreateEventContent already wraps its own sub-sections.
        body2.Children.Add(isCheck ? Part(contentHost, "actionCalendar.availability") : (Control)contentHost);

        Border out2 = OutputContainer(accent, OutputSection(ctx, accent), new Thickness(10));
        // The check/create tab row is passed as extraHeader, so switching the action is done from
        // the card's header area.
        return Card(accent, isSelected, headerCtrl, body2, out2, SizeKey(ctx.Vm.Workflow.Id, node.Id), resizable: true, extraHeader: Part(ActionTypeSelector(ctx, accent), "actionCalendar.action"), moduleHeaderStyle: false);
    }

    // ==== 트리거 본문 ====
    private static Control ParasiticStartBody(ModuleEditScope ctx, string accent)
    {
        // Trigger body: a lead-time section with one chip per choice, a divider, then the
        // calendars to watch, which reuse the selection groups and count of the check mode.
        var stack = new StackPanel();

        var leadSection = new StackPanel { Spacing = 6, Margin = new Thickness(12) };
        leadSection.Children.Add(SectionTitle("alarm", WorkflowLocalizer.L("wf.module.calendar.startTriggerTitle"), accent));
        leadSection.Children.Add(SectionDesc(WorkflowLocalizer.L("wf.module.calendar.startTriggerDesc")));
        var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // CalendarLeadTimeChoices is a method, so the choice list is fetched once for each body
        // build.
        foreach (var option in ctx.CalendarLeadTimeChoices())
            chips.Children.Add(LeadTimeChip(option, accent));
        leadSection.Children.Add(chips);
        stack.Children.Add(leadSection);

        stack.Children.Add(ModuleCardChrome.Divider());

        var calSection = new StackPanel { Spacing = 6, Margin = new Thickness(12) };
        calSection.Children.Add(SectionTitle("calendar", WorkflowLocalizer.L("wf.module.calendar.watchCalendarsTitle"), accent));
        calSection.Children.Add(SectionDesc(WorkflowLocalizer.L("wf.module.calendar.watchCalendarsDesc")));
        calSection.Children.Add(CalendarSelectorTop(WorkflowLocalizer.L("wf.module.calendar.selectCalendar"), ctx.CalendarSelectGroups, accent, ctx.CalendarSelectedCount));
        stack.Children.Add(calSection);
        return stack;
    }

    /// <summary>
    /// Section heading row: an accent-colored symbol at size 11 next to a semibold title in the
    /// label brush.
    /// </summary>
    private static Control SectionTitle(string symbol, string title, string accent) => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 5,
        Children =
        {
            Icon(symbol, 11, NodeSettingsBuilder.HexBrush(accent)),
            new TextBlock { Text = title, FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = NodeSettingsBuilder.Brush("LanreraSystemLabelBrush"), VerticalAlignment = VerticalAlignment.Center },
        },
    };

    /// <summary>
    /// Wrapped secondary-label text placed under a SectionTitle.
    /// </summary>
    private static Control SectionDesc(string text) => new KoreanTextBlock
    {
        Text = text,
        FontSize = 10,
        Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"),
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// One lead-time option as a tappable chip. Its selected state comes from the option and sets
    /// the icon and text brush and the tinted background.
    /// </summary>
    private static Control LeadTimeChip(NodeOption option, string accent)
    {
        var selected = option.IsSelected;
        // The selected chip uses the accent for both icon and label; an unselected chip uses the
        // secondary label brush.
        var accentBrush = selected ? NodeSettingsBuilder.HexBrush(accent) : NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush");

        var inner = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Children = { Icon(option.Icon, 11, accentBrush), new TextBlock { Text = option.Label, FontSize = 11, Foreground = accentBrush, VerticalAlignment = VerticalAlignment.Center } },
        };

        var border = new Border
        {
            Padding = new Thickness(8, 5, 8, 5),
            CornerRadius = new CornerRadius(6),
            Background = selected ? NodeSettingsBuilder.HexBrush(ModuleCardChrome.WithAlpha(accent, 36)) : NodeSettingsBuilder.HexBrush(ModuleCardChrome.WithAlpha("#8E8E93", 20)),
            Cursor = NodeSettingsBuilder.Hand,
            Child = inner,
        };

        // The Apply delegate is read once while the chip is built, and every tap invokes that same
        // delegate.
        var apply = option.Apply;
        border.Tapped += (_, _) => apply();
        return border;
    }

    // ==== 액션 선택 ====
    private static Control ActionTypeSelector(ModuleEditScope ctx, string accent)
    {
        // A single row of two equal columns holds the check and create tabs side by side.
        var tabs = new UniformGrid { Rows = 1, Columns = 2, Margin = new Thickness(8) };
        // CalendarActions is given ctx.Inner, and one tab is added for each option it returns, in
        // the order returned.
        foreach (var option in NodeSettingsAssist.CalendarActions(ctx.Inner))
            tabs.Children.Add(ActionTab(option, accent));
        return tabs;
    }

    /// <summary>
    /// One action tab. The selected state colors the symbol, label and background with the accent;
    /// otherwise the secondary label brush and a faint gray fill are used.
    /// </summary>
    private static Control ActionTab(NodeOption option, string accent)
    {
        var selected = option.IsSelected;
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                new SymbolIcon { Symbol = option.Icon, Weight = SymbolWeight.Semibold, FallbackData = ModuleCardChrome.Fallback(option.Icon), FallbackSize = 12, PointSize = 10, Margin = new Thickness(0, 0, 4, 0), Brush = selected ? NodeSettingsBuilder.HexBrush(accent) : NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = option.Label, FontSize = 10, FontWeight = FontWeight.Medium, Foreground = selected ? NodeSettingsBuilder.HexBrush(accent) : NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), VerticalAlignment = VerticalAlignment.Center },
            },
        };

        var border = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(0, 6, 0, 6),
            Margin = new Thickness(2, 0, 2, 0),
            Background = selected ? NodeSettingsBuilder.HexBrush(ModuleCardChrome.WithAlpha(accent, 38)) : NodeSettingsBuilder.HexBrush(ModuleCardChrome.WithAlpha("#8E8E93", 10)),
            Cursor = NodeSettingsBuilder.Hand,
            Child = content,
        };
        // Tapping a tab runs the option's Apply; the tab row itself keeps no state.
        border.Tapped += (_, _) => option.Apply();
        return border;
    }

    // ==== 일정 세부설정 ====
    private static void CreateEventContent(StackPanel host, ModuleEditScope ctx, string accent)
    {
        // Event-creation settings. A null stored flag counts as false, so a new node starts with
        // both toggles off and the conflict policy section visible.
        var cfg = ctx.Node.Config;
        var busy = cfg.CalendarBusyBasedSchedule ?? false;
        var allowModify = cfg.CalendarAllowModifyExisting ?? false;

        // The create prompt edits CalendarAiPrompt, the same config field as the availability
        // condition prompt, so switching actions keeps the text. NullIfEmpty is applied to the
        // edited value, so clearing the box does not store the empty string directly.
        host.Children.Add(Part(LabeledPrompt(
            WorkflowLocalizer.L("wf.module.calendar.createPromptTitle"),
            cfg.CalendarAiPrompt,
            WorkflowLocalizer.L("wf.module.calendar.createPromptPlaceholder"),
            v => ctx.Commit(c => c.CalendarAiPrompt = NodeSettingsBuilder.NullIfEmpty(v))), "actionCalendar.prompt"));

        var settingsBox = Part(new StackPanel { Margin = new Thickness(0, 8, 0, 0) }, "actionCalendar.settings");
        settingsBox.Children.Add(new TextBlock { Text = WorkflowLocalizer.L("wf.module.calendar.settings"), FontSize = 10, FontWeight = FontWeight.SemiBold, Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), Margin = new Thickness(0, 0, 0, 8) });
        // This toggle is built with forcedOff: true, so it always shows unchecked and disabled,
        // whatever the stored CalendarAllowModifyExisting value. The allow-modify reference
        // section below still follows the stored value.
        settingsBox.Children.Add(ExclusiveToggle("calendar.badge.plus", WorkflowLocalizer.L("wf.module.calendar.allowModifyToggle"), allowModify, busy, accent, on => ctx.Commit(c => c.CalendarAllowModifyExisting = on), forcedOff: true));
        settingsBox.Children.Add(IndentDesc(WorkflowLocalizer.L("wf.calendar.allowModify.desc")));
        // The busy toggle is locked while allowModify is stored as true. Turning it on also clears
        // allowModify inside the same Commit, so the two flags do not end up both true through
        // this toggle.
        settingsBox.Children.Add(ExclusiveToggle("chart.bar.fill", WorkflowLocalizer.L("wf.calendar.busyBasedToggle"), busy, allowModify, accent, on => ctx.Commit(c =>
        {
            c.CalendarBusyBasedSchedule = on;
            if (on && c.CalendarAllowModifyExisting == true) c.CalendarAllowModifyExisting = false;
        })));
        settingsBox.Children.Add(IndentDesc(WorkflowLocalizer.L("wf.calendar.busyBasedToggle.desc")));
        host.Children.Add(settingsBox);

        // The conflict policy only applies when neither mode is active. Example: busy = true,
        // allowModify = false gives no conflict section but a busyness reference picker.
        if (!allowModify && !busy)
            host.Children.Add(Part(ConflictPolicySection(ctx, accent), "actionCalendar.conflict"));

        if (busy)
        {
            // A missing reference list is treated as empty. Example: busy on with no references
            // gives isMissing = true, so the picker gets the highlight border and a required hint
            // is added below it.
            var refs = cfg.CalendarBusynessReferenceCalendars ?? new List<string>();
            host.Children.Add(CalendarPickerSection(WorkflowLocalizer.L("wf.calendar.busynessReference"), refs.Count == 0, ctx.CalendarBusynessGroups, accent));
            if (refs.Count == 0) host.Children.Add(RequiredHint(WorkflowLocalizer.L("wf.module.calendar.requireBusynessCalendar")));
        }
        if (allowModify)
        {
            // Same rule for the modify reference list. It is built with the busyness groups as its
            // chip source and its own required-hint text.
            var refs = cfg.CalendarModifyReferenceCalendars ?? new List<string>();
            host.Children.Add(CalendarPickerSection(WorkflowLocalizer.L("wf.calendar.modifyReference"), refs.Count == 0, ctx.CalendarBusynessGroups, accent));
            if (refs.Count == 0) host.Children.Add(RequiredHint(WorkflowLocalizer.L("wf.module.calendar.requireModifyCalendar")));
        }
    }

    /// <summary>
    /// Conflict policy block: a heading row, one card per policy in a grid, and a description line
    /// under it.
    /// </summary>
    private static Control ConflictPolicySection(ModuleEditScope ctx, string accent)
    {
        var box = new StackPanel { Spacing = 6, Margin = new Thickness(0, 8, 0, 0) };
        box.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children =
            {
                Icon("calendar.badge.exclamationmark", 10, NodeSettingsBuilder.HexBrush(accent)),
                new TextBlock { Text = WorkflowLocalizer.L("wf.module.calendar.onConflict"), FontSize = 10, FontWeight = FontWeight.SemiBold, Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), VerticalAlignment = VerticalAlignment.Center },
            },
        });

        var policies = ctx.CalendarConflictPolicies;
        // Star columns separated by a 4-pixel spacer column. Policy i goes in column i * 2, so the
        // first two policies land in columns 0 and 2 with the gap between them.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,4,*") };
        for (var i = 0; i < policies.Count; i++)
        {
            var option = policies[i];
            // Selection sets the brush, the label weight, a tinted background and a 1-pixel accent
            // border; unselected cards get a tertiary fill and no border.
            var isSelected = option.IsSelected;
            var accentBrush = isSelected ? NodeSettingsBuilder.HexBrush(accent) : NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush");

            var inner = new StackPanel
            {
                Spacing = 2,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new SymbolIcon { Symbol = option.Icon, PointSize = 11, Weight = SymbolWeight.Semibold, FallbackData = ModuleCardChrome.Fallback(option.Icon), FallbackSize = 13, Brush = accentBrush, HorizontalAlignment = HorizontalAlignment.Center },
                    new KoreanTextBlock
                    {
                        Text = option.Label,
                        FontSize = 9,
                        FontWeight = isSelected ? FontWeight.SemiBold : FontWeight.Normal,
                        Foreground = accentBrush,
                        TextAlignment = TextAlignment.Center,
                        TextWrapping = TextWrapping.Wrap,
                        HorizontalAlignment = HorizontalAlignment.Center,
                    },
                },
            };

            var card = new Border
            {
                Padding = new Thickness(0, 6, 0, 6),
                CornerRadius = new CornerRadius(6),
                Background = isSelected ? NodeSettingsBuilder.HexBrush(ModuleCardChrome.WithAlpha(accent, 38)) : ModuleCardChrome.FillTertiary(),
                BorderThickness = new Thickness(isSelected ? 1 : 0),
                BorderBrush = isSelected ? NodeSettingsBuilder.HexBrush(ModuleCardChrome.WithAlpha(accent, 128)) : null,
                Cursor = NodeSettingsBuilder.Hand,
                Child = inner,
            };
            // The Apply delegate is captured per card, so each card's tap picks its own policy and
            // not the last one in the loop.
            var pick = option.Apply;
            card.Tapped += (_, _) => pick();
            Grid.SetColumn(card, i * 2);
            grid.Children.Add(card);
        }
        box.Children.Add(grid);

        // The description line shows CalendarConflictDescription from the scope at reduced
        // opacity, with a small info icon.
        var desc = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, Opacity = 0.8 };
        desc.Children.Add(Icon("info.circle", 9, NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush")));
        desc.Children.Add(new KoreanTextBlock { Text = ctx.CalendarConflictDescription, FontSize = 9, LineHeight = 11, Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Top });
        box.Children.Add(desc);
        return box;
    }

    /// <summary>
    /// Availability-check body: a title, a short description, the condition prompt bound to
    /// CalendarAiPrompt, and a hint with no left indent.
    /// </summary>
    private static void CheckAvailabilityContent(StackPanel host, ModuleEditScope ctx, string accent)
    {
        var cfg = ctx.Node.Config;

        host.Children.Add(new TextBlock { Text = WorkflowLocalizer.L("wf.module.calendar.availabilityTitle"), FontSize = 10, FontWeight = FontWeight.SemiBold, Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush") });
        host.Children.Add(new KoreanTextBlock { Text = WorkflowLocalizer.L("wf.module.calendar.availabilityDesc"), FontSize = 9, LineHeight = 11, Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), Opacity = 0.7, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
        host.Children.Add(LabeledPrompt(
            WorkflowLocalizer.L("wf.module.calendar.availabilityConditionTitle"),
            cfg.CalendarAiPrompt,
            WorkflowLocalizer.L("wf.module.calendar.availabilityConditionPlaceholder"),
            v => ctx.Commit(c => c.CalendarAiPrompt = NodeSettingsBuilder.NullIfEmpty(v))));
        // indent: 0 aligns the hint with the prompt, instead of the 20-pixel default used under
        // the event-setting checkboxes.
        host.Children.Add(IndentDesc(WorkflowLocalizer.L("wf.module.calendar.availabilityConditionHint"), indent: 0));
    }

    // ==== 출력 ====
    private static Control OutputSection(ModuleEditScope ctx, string accent)
    {
        // Output preview: a header row followed by tags for the fields this node produces, which
        // depend on the mode and the flags in the scope.
        var box = new StackPanel();
        box.Children.Add(OutputHeaderRow(accent));

        var wrap = ModuleCardChrome.TagWrap();
        // Check mode produces one tag. Create mode always produces two, adds one when busy-based
        // and two more when modification is allowed. Example: busy on and modify off gives three
        // tags.
        if (ctx.IsCalendarCheckAvailability)
        {
            wrap.Children.Add(OutputFieldTag("clock.badge.checkmark", WorkflowLocalizer.L("wf.calendarOutput.availableTime"), accent));
        }
        else
        {
            wrap.Children.Add(OutputFieldTag("calendar", WorkflowLocalizer.L("wf.calendarOutput.createdSchedule"), accent));
            wrap.Children.Add(OutputFieldTag("clock", WorkflowLocalizer.L("wf.calendarOutput.scheduleTime"), accent));
            if (ctx.CalendarBusyBased)
                wrap.Children.Add(OutputFieldTag("chart.bar", WorkflowLocalizer.L("wf.calendarOutput.busyAnalysis"), accent));
            if (ctx.CalendarAllowModifyExisting)
            {
                wrap.Children.Add(OutputFieldTag("arrow.left.arrow.right", WorkflowLocalizer.L("wf.calendarOutput.modifiedBeforeAfter"), accent));
                wrap.Children.Add(OutputFieldTag("text.bubble", WorkflowLocalizer.L("wf.calendarOutput.modifiedReason"), accent));
            }
        }
        box.Children.Add(wrap);
        return box;
    }

    // ==== 공통 피커 ====
    private static Control CalendarSelectorTop(string title, IReadOnlyList<NodeSettingsAssist.CalendarAccountGroup> groups, string accent, int? selectedCount)
    {
        // Plain selector wrapper: padding around the picker body, with no border or corner radius.
        var container = new Border
        {
            Padding = new Thickness(10),
            Child = CalendarPickerBody(title, groups, accent, selectedCount, accountSpacing: 8, chipSpacing: 6, emptyHeight: 50),
        };
        return container;
    }

    private static Control CalendarPickerSection(string title, bool isMissing, IReadOnlyList<NodeSettingsAssist.CalendarAccountGroup> groups, string accent, int? selectedCount = null)
    {
        // The bordered variant used for reference calendars. It always has a 1-pixel border, which
        // is transparent unless isMissing asks for the highlight brush.
        var container = new Border
        {
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            BorderBrush = isMissing ? NodeSettingsBuilder.HexBrush("#B3FF3B30") : Brushes.Transparent,
            Child = CalendarPickerBody(title, groups, accent, selectedCount, accountSpacing: 8, chipSpacing: 6, emptyHeight: 50),
        };
        return container;
    }

    /// <summary>
    /// Shared picker body: a header row with the title and an optional count, then one block per
    /// account with its calendars as wrapping chips.
    /// </summary>
    private static Control CalendarPickerBody(string title, IReadOnlyList<NodeSettingsAssist.CalendarAccountGroup> groups, string accent, int? selectedCount, double accountSpacing, double chipSpacing, double emptyHeight)
    {
        var content = new StackPanel { Spacing = 6 };
        var header = new DockPanel();
        // The count text is only built when selectedCount has a value. It is added before the
        // title because a DockPanel's last child fills the remaining space, so the docked-right
        // count must come first.
        if (selectedCount is { } count)
        {
            var countText = new TextBlock
            {
                Text = WorkflowLocalizer.L("wf.module.calendar.selectedCount", count),
                FontSize = 9,
                Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            DockPanel.SetDock(countText, Dock.Right);
            header.Children.Add(countText);
        }
        header.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        content.Children.Add(header);

        // With no account groups, a fixed-height placeholder row is shown and the method returns
        // early, so no account stack is added.
        if (groups.Count == 0)
        {
            content.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Height = emptyHeight,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    Icon("calendar.badge.exclamationmark", 10, NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush")),
                    new TextBlock { Text = WorkflowLocalizer.L("wf.module.calendar.noLinkedAccount"), FontSize = 10, Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), VerticalAlignment = VerticalAlignment.Center },
                },
            });
            return content;
        }

        var stack = new StackPanel { Spacing = accountSpacing };
        // Each group gives an account header (envelope icon and trimmed account text) followed by
        // a WrapPanel holding that account's calendar chips.
        foreach (var group in groups)
        {
            var groupStack = new StackPanel { Spacing = 4 };
            groupStack.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Margin = new Thickness(2, 0, 0, 0),
                Children =
                {
                    Icon("envelope.fill", 10, NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush")),
                    new TextBlock { Text = group.Account, FontSize = 9, FontWeight = FontWeight.SemiBold, Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center },
                },
            });

            var wrap = new WrapPanel();
            foreach (var cal in group.Calendars)
                wrap.Children.Add(CalendarChip(cal, accent, chipSpacing));
            groupStack.Children.Add(wrap);
            stack.Children.Add(groupStack);
        }
        content.Children.Add(stack);
        return content;
    }

    /// <summary>
    /// A calendar chip: a color dot from ColorHex, the name, and a checkmark when selected. Tapping
    /// runs the chip's Toggle.
    /// </summary>
    private static Control CalendarChip(NodeSettingsAssist.CalendarChip cal, string accent, double gap)
    {
        var chipPadding = new Thickness(8, 5, 8, 5);

        var chipInner = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new global::Avalonia.Controls.Shapes.Ellipse { Width = 8, Height = 8, Fill = NodeSettingsBuilder.HexBrush(cal.ColorHex), VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = cal.Name, FontSize = 10, FontWeight = FontWeight.Medium, Foreground = cal.IsSelected ? NodeSettingsBuilder.HexBrush(accent) : NodeSettingsBuilder.Brush("LanreraSystemLabelBrush"), VerticalAlignment = VerticalAlignment.Center },
            },
        };
        // The checkmark is appended after the name, so selected chips are slightly wider than
        // unselected ones.
        if (cal.IsSelected)
            chipInner.Children.Add(Icon("checkmark", 8, NodeSettingsBuilder.HexBrush(accent)));

        // The right and bottom margins both use gap, so chips that wrap to a new line are spaced
        // vertically as well as horizontally.
        var border = new Border
        {
            Padding = chipPadding,
            Margin = new Thickness(0, 0, gap, gap),
            CornerRadius = new CornerRadius(6),
            Background = cal.IsSelected ? NodeSettingsBuilder.HexBrush(ModuleCardChrome.WithAlpha(accent, 38)) : ModuleCardChrome.FillTertiary(),
            BorderThickness = new Thickness(cal.IsSelected ? 1 : 0),
            BorderBrush = cal.IsSelected ? NodeSettingsBuilder.HexBrush(accent) : null,
            Cursor = NodeSettingsBuilder.Hand,
            Child = chipInner,
        };
        // Toggle is read once here, so the handler keeps the delegate of the chip it was built
        // for.
        var toggle = cal.Toggle;
        border.Tapped += (_, _) => toggle();
        return border;
    }

    // ==== 공통 소형 헬퍼 ====
    private static Control LabeledPrompt(string label, string? value, string placeholder, Action<string?> commit)
    {
        // Label above a multiline editor. A null value is shown as an empty string, and each edit
        // is passed to commit.
        var stack = new StackPanel { Margin = new Thickness(0, 7, 0, 0) };
        stack.Children.Add(new TextBlock { Text = label, FontSize = 10, FontWeight = FontWeight.SemiBold, Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), Margin = new Thickness(0, 0, 0, 6) });
        stack.Children.Add(DataNodeInput.Attach(DataNodeEditor(NodeSettingsBuilder.MultilineCommit(value ?? "", commit, 50, placeholder), 12), false));
        return stack;
    }

    /// <summary>
    /// Checkbox row that can be locked. It is locked when the other flag is on or forcedOff is set.
    /// A locked row is disabled and drawn at 0.4 opacity, and forcedOff also shows the box
    /// unchecked.
    /// </summary>
    private static Control ExclusiveToggle(string icon, string label, bool isOn, bool otherOn, string accent, Action<bool> commit, bool forcedOff = false)
    {
        var locked = otherOn || forcedOff;
        var dock = new DockPanel
        {
            Margin = new Thickness(0, 2, 0, 2),
            Opacity = locked ? 0.4 : 1.0,
            IsEnabled = !locked,
        };

        // IsChecked is set in the initializer before the handler is attached, so building the row
        // does not fire a commit; only user changes do.
        var cb = new CheckBox { IsChecked = isOn && !forcedOff, VerticalAlignment = VerticalAlignment.Center, MinHeight = 0, Margin = new Thickness(0, 0, 6, 0) };
        // A null IsChecked counts as false when committing.
        cb.IsCheckedChanged += (_, _) => commit(cb.IsChecked == true);
        DockPanel.SetDock(cb, Dock.Left);
        dock.Children.Add(cb);

        var labelRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                new SymbolIcon { Symbol = icon, Weight = SymbolWeight.Semibold, FallbackData = ModuleCardChrome.Fallback(icon), FallbackSize = 12, PointSize = 10, Margin = new Thickness(0, 0, 6, 0), Brush = NodeSettingsBuilder.HexBrush(accent), VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = label, FontSize = 10, Foreground = NodeSettingsBuilder.Brush("LanreraSystemLabelBrush"), VerticalAlignment = VerticalAlignment.Center },
            },
        };
        dock.Children.Add(labelRow);
        return dock;
    }

    /// <summary>
    /// Small wrapped hint under a setting, 20 pixels in from the left by default and 5.5 down from
    /// the control above.
    /// </summary>
    private static Control IndentDesc(string text, double indent = 20) => new KoreanTextBlock
    {
        Text = text,
        FontSize = 9,
        LineHeight = 11,
        Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"),
        Opacity = 0.7,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(indent, 5.5, 0, 0),
    };

    /// <summary>
    /// Required-field hint placed directly under a reference picker whose list is empty.
    /// </summary>
    private static Control RequiredHint(string text) => new KoreanTextBlock
    {
        Text = text,
        FontSize = 9,
        Foreground = NodeSettingsBuilder.HexBrush("#D9FF3B30"),
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 6),
    };
}
