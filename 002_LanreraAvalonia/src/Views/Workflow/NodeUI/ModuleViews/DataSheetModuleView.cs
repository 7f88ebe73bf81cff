/*
 * Builds the node card for a data-sheet workflow step as a vertical stack of Avalonia controls,
 * and reads all of its content from the DataSheetCardViewModel held by the edit scope. Build gives
 * the view model a rebuild callback before it hands a builder to ModuleHost, so the view model can
 * ask for the whole card to be built again. BuildCard chooses which sections appear from the view
 * model's flags and tags each section with a part key. It then evens out text line heights across
 * the finished tree and wraps it in the card shell. None of the pointer handlers here restyles its
 * own control: each one only calls a view-model method or opens a menu or the file picker.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Views.MainUI.EmailList;
using Lanrera.Avalonia.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.ViewModels;
using Serilog;

namespace Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;

/// <summary>통합 시트 카드 — 모드 헤더, 시트 대상, 연결 파일, AI 작성, 열 매핑 섹션을 세로로 쌓는다.
/// 시트 대상은 <c>ShowsTargetSheet</c>일 때만, 열 매핑은 쓰기 모드일 때만 표시한다.</summary>
internal static class DataSheetModuleView
{
    // Pretendard line-height 배수.
    private const double PretendardLineHeight = 1.19287;

    // 카드 미니 토글 크기.
    private const double MiniTrackW = 36;
    /// <summary>
    /// Track height of the mini switch. It is also reused as the height of the sheet-target trigger
    /// and as the left indent of each column's template field.
    /// </summary>
    private const double MiniTrackH = 15;
    private const double MiniKnobW = 21;
    private const double MiniKnobH = 13;
    /// <summary>
    /// Gap between the knob and the track edge. With a 36-wide track and a 21-wide knob, the knob
    /// sits at x=1 when off and at x=14 when on, so it ends 1 short of the right edge.
    /// </summary>
    private const double MiniPadX = 1;

    /// <summary>
    /// The view model is prepared before the host builds anything, so the callback it receives
    /// cannot call ctx.Rebuild directly. Instead it goes through the rebuild variable, which stays
    /// null until the builder lambda first runs.
    /// </summary>
    public static Control Build(string nodeId, WorkflowEditorViewModel? vm, bool isSelected)
    {
        System.Action? rebuild = null;
        // Until the first build assigns rebuild, the null-conditional call makes any rebuild
        // request a no-op rather than a null dereference.
        DataSheetCardViewModel.PrepareCard(vm, nodeId, () => rebuild?.Invoke());
        return ModuleHost.Create(nodeId, vm, isSelected, (ctx, selected) =>
        {
            // The variable is reassigned on every build, so the callback always reaches the latest
            // context's Rebuild.
            rebuild = ctx.Rebuild;
            return BuildCard(ctx, selected);
        });
    }

    // MARK: - 조각들

    private static Control Icon(string symbol, double size, IBrush brush) => ModuleCardBits.NativeIcon(symbol, size, brush);

    // Mac DataSheetModuleView의 작은 헤더 라벨(SF Symbol 9pt + 9.5pt semibold).
    private static Control Head(string symbol, string text, IBrush? brush = null)
    {
        // When no brush is given, the icon and label both use the secondary label colour.
        // AiSection and ColumnsSection pass the accent brush instead.
        var b = brush ?? NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush");
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                Icon(symbol, 9, b),
                new TextBlock
                {
                    Text = text,
                    FontSize = 9.5,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = b,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        };
    }

    /// <summary>
    /// The mode header, linked-file and AI sections are always present. A faint divider follows
    /// each section, including the last one in read mode, where the column section is left out.
    /// </summary>
    private static Control BuildCard(ModuleEditScope ctx, bool isSelected)
    {
        var ds = ctx.DataSheet;
        var accent = ModuleCardChrome.AccentHex(ctx);
        // Mac: `VStack(alignment: .leading, spacing: Spacing.s) { … }` — 섹션 간격·여백 10.
        var stack = new StackPanel
        {
            Spacing = 10,
            Margin = new Thickness(10),
            Children =
            {
                ModuleCardBits.Part(HeadRow(ds, accent), "actionDataSheet.mode"),
                ModuleCardBits.FaintDivider(),
            },
        };
        // The target section and its divider are skipped together, so no two dividers end up next
        // to each other.
        if (ds.ShowsTargetSheet)
        {
            stack.Children.Add(ModuleCardBits.Part(TargetSection(ds), "actionDataSheet.target"));
            stack.Children.Add(ModuleCardBits.FaintDivider());
        }
        stack.Children.Add(ModuleCardBits.Part(LinkedFileSection(ds, accent), "actionDataSheet.file"));
        stack.Children.Add(ModuleCardBits.FaintDivider());
        stack.Children.Add(ModuleCardBits.Part(AiSection(ds, accent), "actionDataSheet.ai"));
        stack.Children.Add(ModuleCardBits.FaintDivider());
        if (ds.IsWriteMode)
        {
            stack.Children.Add(ModuleCardBits.Part(ColumnsSection(ds, accent), "actionDataSheet.columns"));
        }
        // This runs after every section is added so it sees the complete tree. Text added later by
        // Shell is not adjusted.
        ApplySwiftUiLineHeights(stack);
        return ModuleCardBits.Shell(ctx, isSelected, stack);
    }

    // 자연 행높이(글꼴 크기 × Pretendard 배수)를 정수로 올려 반영한다 — KoreanTextBlock·말줄임 라벨은 LineHeight,
    // 그 외 TextBlock은 하단 Padding으로 보정한다. 이미 LineHeight나 Padding이 지정된 TextBlock은 건드리지 않는다.
    private static void ApplySwiftUiLineHeights(Control root)
    {
        // Worked example for FontSize 9.5: natural = 9.5 × 1.19287 ≈ 11.332 and target =
        // ceil(11.331) = 12. A KoreanTextBlock or trimmed label gets LineHeight 12. Any other
        // TextBlock gets bottom padding 12 − 11.332 − 0.02 ≈ 0.648.
        foreach (var tb in ModuleCardBits.Descendants(root).OfType<TextBlock>())
        {
            // An unset LineHeight is NaN, so a number there, or any non-default Padding, means the
            // layout was chosen on purpose. Such a block is left alone, and it is also not padded
            // a second time if this runs again.
            if (!double.IsNaN(tb.LineHeight) || tb.Padding != default)
            {
                continue;
            }
            var natural = tb.FontSize * PretendardLineHeight;
            // Subtracting 0.001 keeps a product that is only a hair above a whole number, from
            // floating-point rounding, from being pushed to the next integer. In that case the
            // slack comes out negative and no padding is added.
            var target = Math.Ceiling(natural - 0.001);
            // Wrapping Korean text and trimmed single-line labels take the line height directly.
            // Plain labels keep their natural leading and only grow at the bottom.
            if (tb is KoreanTextBlock || tb.TextTrimming != TextTrimming.None)
            {
                tb.LineHeight = target;
                continue;
            }
            var slack = target - natural - 0.02;
            // Slack of 0.01 or less is ignored, so no near-zero padding is applied. For FontSize 8
            // the slack is about 0.437, and for 9 it is about 0.244.
            if (slack > 0.01)
            {
                tb.Padding = new Thickness(0, 0, 0, slack);
            }
        }
    }

    // Mac `DataSheetModuleView.headRow` 중앙 모드 헤더.
    private static Control HeadRow(DataSheetCardViewModel ds, string accent)
    {
        // The loop badge takes priority over the binding badge, and either badge replaces the mode
        // pills entirely.
        if (ds.ShowsLoopBadge)
        {
            return Badge("repeat", ds.LoopText, accent);
        }
        if (ds.ShowsBindingBadge)
        {
            return new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    Badge(ds.BindingSymbol, ds.BindingText, accent),
                    new KoreanTextBlock
                    {
                        Text = ds.BindingModeHint,
                        FontSize = 8,
                        Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"),
                        TextWrapping = TextWrapping.Wrap,
                    },
                },
            };
        }

        // 모드 알약을 4 간격으로 나란히 배치.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,4,*,12") };
        var pills = ds.ModePills;
        for (var i = 0; i < pills.Count; i++)
        {
            var pill = ModePill(pills[i], accent);
            Grid.SetColumn(pill, i * 2);
            row.Children.Add(pill);
        }
        return row;
    }

    // Mac Badge: accent 20% 채움 캡슐 + 레이블 색 아이콘·글씨.
    private static Control Badge(string symbol, string text, string accent)
    {
        // The icon and text share the label brush. Only the capsule fill carries the accent
        // colour.
        var tintedLabel = NodeSettingsBuilder.Brush("LanreraSystemLabelBrush");
        var content = new DockPanel { LastChildFill = true };
        var icon = Icon(symbol, 9, tintedLabel);
        icon.Margin = new Thickness(0, 0, 6, 0);
        DockPanel.SetDock(icon, Dock.Left);
        content.Children.Add(icon);
        // The text is added after the left-docked icon, so with LastChildFill it takes the
        // remaining width and wraps there.
        content.Children.Add(new KoreanTextBlock
        {
            Text = text,
            FontSize = 9,
            FontWeight = FontWeight.SemiBold,
            Foreground = tintedLabel,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // Alpha 51 out of 255 is the 20% fill. The accent's RGB is kept and only its opacity
        // changes.
        var ac = NodeSettingsBuilder.HexBrush(accent).Color;
        return new Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(8, 5, 8, 5),
            Background = new SolidColorBrush(Color.FromArgb((byte)51, ac.R, ac.G, ac.B)),
            Child = content,
        };
    }

    // 모드 알약 — 콘텐츠 크기 HStack(아이콘 + 라벨)을 중앙 정렬.
    private static Control ModePill(NodeOption o, string accent)
    {
        // The selected pill draws white on a solid accent fill. Unselected pills use the label
        // colour on the tertiary fill.
        var fg = o.IsSelected ? Brushes.White : NodeSettingsBuilder.Brush("LanreraSystemLabelBrush");
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                Icon(o.Icon, 9, fg),
                new TextBlock
                {
                    Text = o.Label,
                    FontSize = 9,
                    FontWeight = FontWeight.Medium,
                    Foreground = fg,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        };
        var border = new Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(8, 4, 8, 4),
            // 선택: accent 채움 / 비선택: 3차 채움.
            Background = o.IsSelected
                ? (IBrush)NodeSettingsBuilder.HexBrush(accent)
                : ModuleCardChrome.FillTertiary(),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = content,
        };
        // Apply is copied into a local before the handler is attached, so the handler keeps the
        // delegate of the option it was built from.
        var apply = o.Apply;
        // Marking the press handled before calling apply keeps it from bubbling to enclosing card
        // controls. The release is also handled so press and release stay paired.
        border.PointerPressed += (_, e) => { e.Handled = true; apply(); };
        border.PointerReleased += (_, e) => e.Handled = true;
        return border;
    }

    // Mac `LinkTargetSheetStyle` trigger(mini capsule) + `LinkTargetSheetMenu`.
    private static Control TargetSection(DataSheetCardViewModel ds)
    {
        // LastChildFill is false, so the title is not stretched. The right-docked trigger is added
        // first so it takes its place before the title.
        var headRow = new DockPanel { LastChildFill = false };
        var menuTrigger = TargetMenu(ds);
        DockPanel.SetDock(menuTrigger, Dock.Right);
        headRow.Children.Add(menuTrigger);
        headRow.Children.Add(Head("tablecells", ds.TargetTitle));
        var column = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                headRow,
            },
        };
        // A dangling target adds a red warning line under the header. The trigger's label also
        // turns red in that case.
        if (ds.TargetIsDangling)
        {
            var danger = NodeSettingsBuilder.Brush("LanreraSystemRedBrush");
            var warning = new DockPanel { LastChildFill = true };
            // The icon is pinned to the top so it stays beside the first line when the
            // missing-sheet text wraps.
            var warningIcon = Icon("exclamationmark.triangle.fill", 8, danger);
            warningIcon.Margin = new Thickness(0, 0, 4, 0);
            warningIcon.VerticalAlignment = VerticalAlignment.Top;
            DockPanel.SetDock(warningIcon, Dock.Left);
            warning.Children.Add(warningIcon);
            warning.Children.Add(new KoreanTextBlock { Text = ds.TargetMissingText, FontSize = 8, Foreground = danger, TextWrapping = TextWrapping.Wrap });
            column.Children.Add(warning);
        }
        return column;
    }

    // 시트 대상 선택 캡슐 — 탭하면 시트 목록 메뉴를 연다.
    private static Control TargetMenu(DataSheetCardViewModel ds)
    {
        var tint = NodeSettingsBuilder.Brush("LanreraSystemLabelBrush");
        // Dangling has priority: it makes the label red whether or not the target is bound.
        // Otherwise a bound target uses the label colour and an unbound one the secondary colour.
        var numberColor = ds.TargetIsDangling
            ? NodeSettingsBuilder.Brush("LanreraSystemRedBrush")
            : ds.TargetIsBound ? tint : NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush");
        // The transparent background makes the whole padded area hit-testable, not only the
        // glyphs.
        var trigger = new Border
        {
            Height = MiniTrackH,
            Padding = new Thickness(0, 0, 5, 0),
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    ModuleCardBits.Icon("chevron.up.chevron.down", MiniKnobH, tint),
                    new TextBlock
                    {
                        Text = ds.TargetLabel,
                        FontSize = 9.5,
                        FontWeight = ds.TargetIsBound ? FontWeight.SemiBold : FontWeight.Regular,
                        Foreground = numberColor,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(3, 0, 2, 0),
                    },
                    ModuleCardBits.Icon("chevron.down", 7, tint),
                },
            },
        };
        var menu = new ContextMenu();
        var choices = ds.TargetChoices;
        // When there are no sheets, the menu still opens but shows a single disabled item carrying
        // NoSheetsText.
        if (choices.Count == 0)
        {
            menu.Items.Add(new MenuItem { Header = ds.NoSheetsText, IsEnabled = false });
        }
        else
        {
            foreach (var o in choices)
            {
                var item = new MenuItem { Header = o.Label };
                var apply = o.Apply;
                // Each item captures its own option's Apply, so clicking an entry applies exactly
                // that sheet choice.
                item.Click += (_, _) => apply();
                menu.Items.Add(item);
            }
        }
        // The menu is set as the ContextMenu as well as opened on press, so both a primary press
        // and a context request show the same list.
        trigger.ContextMenu = menu;
        trigger.PointerPressed += (_, e) => { e.Handled = true; menu.Open(trigger); };
        trigger.PointerReleased += (_, e) => e.Handled = true;
        return trigger;
    }

    // MARK: - 파일 연결(Mac LinkedFileSection/LinkedFileSurface)

    private static Control LinkedFileSection(DataSheetCardViewModel ds, string accent)
    {
        // The column always has the title, then the clickable surface, then a detail line. The
        // surface and detail line both switch on whether a file is linked.
        var column = new StackPanel { Spacing = 6, Children = { Head("doc.badge.gearshape", ds.LinkedFileTitle) } };
        var linked = ds.HasLinkedFile;
        var content = new DockPanel { LastChildFill = true };
        var leading = Icon(linked ? "doc.text" : "plus.circle", 9, NodeSettingsBuilder.HexBrush(accent));
        leading.Margin = new Thickness(0, 0, 5, 0);
        DockPanel.SetDock(leading, Dock.Left);
        content.Children.Add(leading);
        // The clear control is added before the name text so it docks right, and the name then
        // fills the space between the two icons.
        if (linked)
        {
            var clear = new Border { Background = Brushes.Transparent, Cursor = new Cursor(StandardCursorType.Hand), Child = Icon("xmark.circle.fill", 9, NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush")) };
            // Clear sits inside the picker surface. Handling its press stops the event from
            // reaching the surface's handler, which would otherwise open the file picker as well.
            clear.PointerPressed += (_, e) => { e.Handled = true; ds.ClearLinkedFile(); };
            clear.PointerReleased += (_, e) => e.Handled = true;
            clear.VerticalAlignment = VerticalAlignment.Center;
            clear.Margin = new Thickness(5, 0, 0, 0);
            DockPanel.SetDock(clear, Dock.Right);
            content.Children.Add(clear);
        }
        content.Children.Add(new TextBlock
        {
            Text = linked ? ds.LinkedFileName : ds.LinkFilePrompt,
            FontSize = 9.5,
            FontWeight = linked ? FontWeight.SemiBold : FontWeight.Regular,
            Foreground = NodeSettingsBuilder.Brush(linked ? "LanreraSystemLabelBrush" : "LanreraSystemSecondaryLabelBrush"),
            TextTrimming = MiddleEllipsisTrimming.Instance,
            MaxLines = 1,
            VerticalAlignment = VerticalAlignment.Center,
        });

        var accentC = NodeSettingsBuilder.HexBrush(accent).Color;
        // When linked, the surface gets alpha 31, about 12%, of the accent colour. When unlinked,
        // it uses the card background so it reads as an empty slot.
        var btn = new Border
        {
            Padding = new Thickness(8, 5, 8, 5),
            CornerRadius = new CornerRadius(6),
            Background = linked
                ? (IBrush)new SolidColorBrush(Color.FromArgb((byte)31, accentC.R, accentC.G, accentC.B))
                : (IBrush)CardBackground(),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = content,
        };
        btn.PointerPressed += (_, e) => { e.Handled = true; PickFile(btn, ds); };
        btn.PointerReleased += (_, e) => e.Handled = true;
        column.Children.Add(btn);

        // A linked file shows its path on one trimmed line. Otherwise a wrapping hint explains how
        // to link one.
        column.Children.Add(linked
            ? (Control)new TextBlock { Text = ds.LinkedPath, FontSize = 8, Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), TextTrimming = HeadEllipsisTrimming.Instance, MaxLines = 1 }
            : new KoreanTextBlock { Text = ds.LinkedFileHint, FontSize = 8, Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), TextWrapping = TextWrapping.Wrap });
        return column;
    }

    /// <summary>
    /// This is async void because it is started straight from a pointer handler, so the catch block
    /// is the only place a picker failure is dealt with.
    /// </summary>
    private static async void PickFile(Control anchor, DataSheetCardViewModel ds)
    {
        var top = TopLevel.GetTopLevel(anchor);
        // A control that is not attached to a window has no TopLevel and therefore no
        // StorageProvider, so the press is silently ignored.
        if (top is null)
        {
            return;
        }
        try
        {
            var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                AllowMultiple = false,
                FileTypeFilter = new[] { new FilePickerFileType("CSV/Excel") { Patterns = new[] { "*.csv", "*.xlsx" } } },
            });
            // A cancelled picker returns no files, and a file with no local path yields null. In
            // both cases nothing is linked.
            var path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            ds.LinkFile(path);
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, and the existing link is left as it was.
            Log.Debug("[DataSheetCard] 파일 고르기 창 실패 — 연결 안 함 · error={Error}", ex.GetType().Name);
        }
    }

    // MARK: - AI 작성(Mac agentPromptRow/MultilineEditor)

    private static Control AiSection(DataSheetCardViewModel ds, string accent)
    {
        var column = new StackPanel { Spacing = 4 };
        var head = new DockPanel { LastChildFill = false };
        // The AI-generate switch exists only in write mode. In read mode the header holds just the
        // title.
        if (ds.IsWriteMode)
        {
            // The new value is read from ds when the switch is clicked, not from the isOn value
            // captured at build time.
            var generateSwitch = MiniSwitch(ds.WriteGenerate, () => ds.SetWriteGenerate(!ds.WriteGenerate));
            ToolTip.SetTip(generateSwitch, ds.WriteGenerateHint);
            DockPanel.SetDock(generateSwitch, Dock.Right);
            head.Children.Add(generateSwitch);
        }
        head.Children.Add(Head("sparkles", ds.AiTitle, NodeSettingsBuilder.HexBrush(accent)));
        column.Children.Add(head);
        // The prompt is committed back through SetAiPrompt, and the box is then passed through the
        // data-node input wrapper.
        column.Children.Add(DataNodeEditor(NodeSettingsBuilder.MultilineCommit(ds.AiPrompt, ds.SetAiPrompt, 44, ds.AiPlaceholder)));
        return column;
    }

    private static TextBox DataNodeEditor(TextBox box)
        => Components.DataNodeInput.Attach(ModuleCardBits.DataNodeEditor(box), false);

    // 카드 인라인 소형 토글 — 트랙 36 × 15, 원 21 × 13.
    private static Control MiniSwitch(bool isOn, System.Action toggle)
    {
        // Corner radii of half the height turn both the knob and the track into capsules. The
        // 13-high knob is centred in the 15-high track, leaving 1 above and below.
        var knob = new Border
        {
            Width = MiniKnobW,
            Height = MiniKnobH,
            CornerRadius = new CornerRadius(MiniKnobH / 2),
            Background = ModuleCardBits.SwitchKnobBrush(),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(isOn ? MiniTrackW - MiniKnobW - MiniPadX : MiniPadX, 0, 0, 0),
        };
        // The switch does not redraw itself when clicked. Its colour and knob position change only
        // when the card is built again from the new value.
        var track = new Border
        {
            Width = MiniTrackW,
            Height = MiniTrackH,
            CornerRadius = new CornerRadius(MiniTrackH / 2),
            Background = isOn ? ModuleCardBits.SwitchOnBrush() : ModuleCardBits.SwitchOffBrush(),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = knob,
        };
        track.PointerPressed += (_, e) => { e.Handled = true; toggle(); };
        track.PointerReleased += (_, e) => e.Handled = true;
        return track;
    }

    private static IBrush Fade(IBrush source, double factor) => ModuleCardBits.Fade(source, factor);

    // MARK: - 열 매핑(Mac DataSheetColumnMapper 유도 UI — MappedCount 칩 + AutoAssist)

    private static Control ColumnsSection(DataSheetCardViewModel ds, string accent)
    {
        var column = new StackPanel { Spacing = 6 };
        // EffectiveHeaders decides both the header controls and whether a no-columns note replaces
        // the row list.
        var headers = ds.EffectiveHeaders;
        var head = new DockPanel { LastChildFill = false };
        var trailing = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        if (headers.Count > 0)
        {
            // Renaming columns is offered only when the target is not an internal sheet. The
            // auto-assist capsule is shown whenever headers exist.
            if (!ds.IsInternalSheetMode)
            {
                // While editing, the button shows a green check. Pressing it again calls
                // ToggleColumnNameEdit to end editing.
                var editing = ds.EditingColumnNames;
                var editButton = new Border
                {
                    Background = Brushes.Transparent,
                    Cursor = new Cursor(StandardCursorType.Hand),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = Icon(editing ? "checkmark.circle.fill" : "pencil", 10, editing ? NodeSettingsBuilder.Brush("LanreraSystemGreenBrush") : NodeSettingsBuilder.HexBrush(accent)),
                };
                ToolTip.SetTip(editButton, ds.EditColumnNamesHelp);
                editButton.PointerPressed += (_, e) => { e.Handled = true; ds.ToggleColumnNameEdit(); };
                editButton.PointerReleased += (_, e) => e.Handled = true;
                trailing.Children.Add(editButton);
            }
            // A fill of 0.12 becomes alpha round(30.6) = 31 in TintCapsule.
            var assist = TintCapsule(
                "wand.and.stars",
                ds.AutoAssistText,
                accent,
                fill: 0.12,
                fontSize: 8,
                weight: FontWeight.SemiBold,
                padding: new Thickness(6, 2, 6, 2));
            ToolTip.SetTip(assist, ds.AutoAssistHelp);
            assist.Cursor = new Cursor(StandardCursorType.Hand);
            assist.PointerPressed += (_, e) => { e.Handled = true; ds.AutoAssist(); };
            assist.PointerReleased += (_, e) => e.Handled = true;
            trailing.Children.Add(assist);
        }
        var mapped = ds.MappedCountText;
        // A null MappedCountText omits the count chip. The chip can still appear when there are no
        // headers.
        if (mapped is not null)
        {
            // A fill of 0.15 becomes alpha round(38.25) = 38. No symbol is passed, so the chip
            // shows only text.
            var chip = TintCapsule(null, mapped, accent, fill: 0.15, fontSize: 8, weight: FontWeight.Bold, padding: new Thickness(5, 1, 5, 1));
            ToolTip.SetTip(chip, ds.MappedCountHelp);
            trailing.Children.Add(chip);
        }
        DockPanel.SetDock(trailing, Dock.Right);
        head.Children.Add(trailing);
        head.Children.Add(Head("pencil.line", ds.SaveColumnsTitle, NodeSettingsBuilder.HexBrush(accent)));
        column.Children.Add(head);

        // With no headers, the section ends with an info note and builds no column rows.
        if (headers.Count == 0)
        {
            var noCols = new DockPanel { LastChildFill = true };
            var infoIcon = Icon("info.circle", 8, NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"));
            infoIcon.Margin = new Thickness(0, 0, 4, 0);
            DockPanel.SetDock(infoIcon, Dock.Left);
            noCols.Children.Add(infoIcon);
            noCols.Children.Add(new KoreanTextBlock { Text = ds.NoColumnsText, FontSize = 9, Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
            column.Children.Add(noCols);
            return column;
        }
        var rows = new StackPanel { Spacing = 3 };
        // Rows come from ColumnRows, not from the headers list, so the row count follows the view
        // model's mapping rows.
        foreach (var col in ds.ColumnRows)
        {
            rows.Children.Add(ColumnRow(ds, col, accent));
        }
        column.Children.Add(rows);
        return column;
    }

    // Mac columnRow — 사용 여부 점 + 열 이름(편집 중이면 입력칸) 아래에 값 템플릿 입력칸.
    private static Control ColumnRow(DataSheetCardViewModel ds, DataSheetColumnMapRow row, string accent)
    {
        var accentC = NodeSettingsBuilder.HexBrush(accent).Color;
        var column = new StackPanel { Spacing = 3, Margin = new Thickness(0, 2, 0, 2) };
        var nameLine = new DockPanel { LastChildFill = true };
        // Enabled columns get an accent check. Disabled columns get an outline circle in the
        // secondary colour at 40% opacity.
        var dot = Icon(row.IsEnabled ? "checkmark.circle.fill" : "circle", 10,
            row.IsEnabled ? NodeSettingsBuilder.HexBrush(accent) : Fade(NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), 0.4));
        dot.Margin = new Thickness(0, 0, 5, 0);
        DockPanel.SetDock(dot, Dock.Left);
        nameLine.Children.Add(dot);
        if (ds.EditingColumnNames)
        {
            // The original header is captured as the key, so every keystroke updates the edit for
            // the same column even though the box's text changes.
            var header = row.Header;
            var nameBox = new TextBox { Text = ds.ColumnNameEdit(header), FontSize = 9.5, FontWeight = FontWeight.SemiBold };
            // TextChanged fires on each change, so the edited name is pushed to the view model
            // continuously rather than on commit.
            nameBox.TextChanged += (_, _) => ds.SetColumnNameEdit(header, nameBox.Text ?? string.Empty);
            nameLine.Children.Add(nameBox);
        }
        else
        {
            nameLine.Children.Add(new TextBlock
            {
                Text = row.Header,
                FontSize = 9.5,
                FontWeight = row.IsEnabled ? FontWeight.SemiBold : FontWeight.Regular,
                Foreground = NodeSettingsBuilder.Brush(row.IsEnabled ? "LanreraSystemLabelBrush" : "LanreraSystemSecondaryLabelBrush"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 1,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        column.Children.Add(nameLine);
        // 값 템플릿 1행 입력칸 — 카드 배경 채움 + accent 20% 테두리.
        var field = NodeSettingsBuilder.SingleCommit(row.Template, row.SetTemplate, ds.ColumnTemplatePlaceholder);
        field.FontSize = 9;
        // Clearing MinHeight lets the box shrink to its 3-pixel vertical padding plus one line of
        // 9-point text.
        field.MinHeight = 0;
        field.Padding = new Thickness(6, 3, 6, 3);
        field.CornerRadius = new CornerRadius(4);
        field.Background = CardBackground();
        // Alpha 0x33 (51) gives the 20% accent outline. The corner radius of 4 matches the field's
        // own corners.
        ModuleCardBits.OverlayStroke(field, new SolidColorBrush(Color.FromArgb(0x33, accentC.R, accentC.G, accentC.B), 1), 4);
        field.Foreground = NodeSettingsBuilder.Brush("LanreraSystemLabelBrush");
        field.PlaceholderForeground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush");
        ModuleCardBits.MarkPlainStroke(field);
        // The indent of 15 equals the 10-wide dot icon plus its 5 right margin, which lines the
        // field up under the column name.
        field.Margin = new Thickness(MiniTrackH, 0, 0, 0);
        column.Children.Add(field);
        return column;
    }

    private static IBrush CardBackground() => NodeSettingsBuilder.Brush("LanreraCardBrush", "LanreraSurfaceBrush");

    // 색조 캡슐 — accent 전경 + accent `fill` 불투명도 채움.
    private static Border TintCapsule(string? symbol, string text, string accent, double fill, double fontSize, FontWeight weight, Thickness padding)
    {
        // The accent supplies both the solid foreground brush and the RGB of the translucent fill.
        var accentColor = NodeSettingsBuilder.HexBrush(accent).Color;
        var tint = NodeSettingsBuilder.HexBrush(accent);
        var content = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Spacing = 3 };
        if (symbol is not null)
        {
            content.Children.Add(Icon(symbol, 8, tint));
        }
        content.Children.Add(new TextBlock { Text = text, FontSize = fontSize, FontWeight = weight, Foreground = tint, VerticalAlignment = VerticalAlignment.Center });
        return new Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = padding,
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Color.FromArgb((byte)Math.Round(255 * fill), accentColor.R, accentColor.G, accentColor.B)),
            Child = content,
        };
    }
}
