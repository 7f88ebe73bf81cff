/*
 * Builds the editor card for a workflow trigger node: a header with four trigger-kind tabs and an
 * attach-to-node toggle, a body that changes with the chosen kind, and a fixed list of output
 * mail-field tags. Build hands BuildCard to ModuleHost.Create, which supplies a ModuleEditScope
 * holding the node, the editor view model and an inner edit context. Every user choice goes back
 * through the scope or context: tabs call a choice's Apply and then scope.Rebuild; list toggles
 * call ctx.Commit; schedule controls go through NodeSettingsAssist.CommitSchedule. The email and
 * organization lists redraw themselves through local Rebuild closures after each commit, reading
 * the node config fresh each time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Avalonia.Platform;
using Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.ViewModels;
using Lanrera.Avalonia.Views.Workflow.SettingsPanels;

namespace Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;

/// <summary>Avalonia 트리거 노드. 디자인(def-trigger-card) 기준 하나의 카드 UI.
/// 헤더 탭(이메일 / 조직 / 시간 / 수동) + 노드 결합 버튼 + 각 모드별 본문(즐겨찾기 이메일 목록 / 조직 목록 / 실행 주기 / 수동 안내)
/// + 트리거 출력(메일 필드 태그). 트리거 종류 전환도 이 카드 안에서 처리한다.</summary>
internal static class TriggerModuleView
{
    /// <summary>요일 라벨. 공통 모듈 localizedShort(일~토) 키.</summary>
    private static string[] DayLabels =>
    [
        WorkflowLocalizer.L("wf.module.trigger.dayShort.sun"),
        WorkflowLocalizer.L("wf.module.trigger.dayShort.mon"),
        WorkflowLocalizer.L("wf.module.trigger.dayShort.tue"),
        WorkflowLocalizer.L("wf.module.trigger.dayShort.wed"),
        WorkflowLocalizer.L("wf.module.trigger.dayShort.thu"),
        WorkflowLocalizer.L("wf.module.trigger.dayShort.fri"),
        WorkflowLocalizer.L("wf.module.trigger.dayShort.sat"),
    ];

    /// <summary>
    /// Entry point for the node canvas. ModuleHost.Create receives BuildCard as a callback, so
    /// BuildCard runs with a scope already built for this node id and view model.
    /// </summary>
    public static Control Build(string nodeId, WorkflowEditorViewModel vm, bool isSelected) =>
        ModuleHost.Create(nodeId, vm, isSelected, BuildCard);

    /// <summary>즐겨찾기 이메일 카드(def-trigger-card).</summary>
    private static Control BuildCard(ModuleEditScope scope, bool isSelected)
    {
        // Composes the card from top to bottom: header (tabs plus attach button), a body chosen by
        // attach mode or trigger kind, and the output block. Each body helper fills the same
        // StackPanel and may change its spacing or margin.
        var node = scope.Node;
        var vm = scope.Vm;
        var accent = ModuleCardChrome.AccentHex(scope);
        // TriggerAttachMode is nullable here, so comparing to true treats null the same as false.
        // An unset config therefore shows the normal per-kind body.
        var attachMode = node.Config.TriggerAttachMode == true;

        // One row of four equal cells. The -4 side margin offsets the 4-pixel side margin each
        // TypeButton sets, so the outer buttons line up with the card edges.
        var tabs = new UniformGrid { Rows = 1, Columns = 4 };
        tabs.Margin = new Thickness(-4, 0, -4, 0);
        // Each tab click first applies its choice and then asks the scope to rebuild the whole
        // card. The header, body and selected tab are then all drawn again from the new config.
        foreach (var choice in scope.TriggerTypeChoices())
            tabs.Children.Add(TypeButton(choice.Label, choice.Icon, choice.IsSelected, accent, () => { choice.Apply(); scope.Rebuild(); }));

        var headerContent = new StackPanel();
        headerContent.Children.Add(ModuleCardBits.Part(tabs, "trigger.tabs"));
        headerContent.Children.Add(ModuleCardBits.Part(AttachModeButton(scope, attachMode), "trigger.attach"));

        var header = ModuleCardChrome.HeaderSubtle(accent, "bolt.fill",
            WorkflowLocalizer.L("wf.module.trigger.headerTitle"), null, headerContent);

        // Shared body container. The content helpers below set their own Spacing, and
        // ManualContent also replaces this 16-pixel margin.
        var body = new StackPanel { Margin = new Thickness(16) };
        if (attachMode)
        {
            AttachModeContent(body, scope);
        }
        else
        {
            // Chooses the body by the trigger kind string. Only "organization", "schedule" and
            // "manual" are matched. Any other value, including null, falls to the default
            // email-address list.
            switch (scope.TriggerKind)
            {
                case "organization":
                    OrganizationContent(body, scope.Inner, vm);
                    ModuleCardBits.Part(body, "trigger.orgList");
                    break;
                // The schedule branch passes the whole scope rather than scope.Inner, because
                // ScheduleContent needs both ctx.Node and ctx.Inner. It adds its own part keys
                // inside, so none is added here.
                case "schedule":
                    ScheduleContent(body, scope);
                    break;
                case "manual":
                    ManualContent(body, accent);
                    ModuleCardBits.Part(body, "trigger.manualInfo");
                    break;
                // The email list is the fallback body. It is shown both for an explicit email kind
                // and for any kind string the switch does not name.
                default:
                    EmailAddressContent(body, scope.Inner, vm);
                    ModuleCardBits.Part(body, "trigger.emailList");
                    break;
            }
        }

        // 트리거 노드의 출력 표시.
        var output = ModuleCardChrome.OutputContainer(ModuleCardChrome.AccentHex("LanreraSystemTealBrush", "#00C3D0"),
            TriggerOutput(accent));

        // The size key combines the workflow id and the node id. Each trigger node in each
        // workflow therefore has its own size entry, and the card is resizable.
        return ModuleCardChrome.Card(accent, isSelected, header, body, output,
            ModuleCardChrome.SizeKey(vm.Workflow.Id, node.Id), enableResize: true);
    }

    /// <summary>
    /// Evaluated on every access, so each use resolves the teal brush again instead of holding one
    /// cached instance.
    /// </summary>
    private static ISolidColorBrush Teal => NodeSettingsBuilder.Brush("LanreraSystemTealBrush", null);
    /// <summary>
    /// Teal with the given opacity. Used at 0.06 for detail boxes, 0.15 for selected backgrounds
    /// and 0.6 for the attached-mode border.
    /// </summary>
    private static IBrush TealTint(double opacity) => ModuleCardBits.Tint(Teal, opacity);

    /// <summary>"노드 선택" 버튼. attachMode true 면 트리거가 호스트 노드에 부착되고 모드별 본문 대신 결합 안내가 보인다.</summary>
    private static Control AttachModeButton(ModuleEditScope scope, bool isAttachMode)
    {
        // Teal text and icons mark attach mode as on; the normal label brush marks it as off. The
        // same fg brush colours the link icon, the label and the trailing icon.
        var fg = isAttachMode ? Teal : NodeSettingsBuilder.Brush("LanreraSystemLabelBrush", null);

        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(new SymbolIcon
        {
            Symbol = "link",
            Weight = SymbolWeight.Semibold, FallbackData = ModuleCardChrome.Fallback("link"), FallbackSize = 14, PointSize = 12,
            Margin = new Thickness(0, 0, 6, 0),
            Brush = fg,
            VerticalAlignment = VerticalAlignment.Center,
        });
        content.Children.Add(new TextBlock
        {
            Text = WorkflowLocalizer.L("wf.module.trigger.attachToNode"),
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = fg,
            VerticalAlignment = VerticalAlignment.Center,
        });

        // The trailing icon is docked right and added first. The label panel is added last, so
        // with DockPanel's default last-child fill it takes the remaining width and the icon stays
        // at the right edge.
        var check = new DockPanel();
        var checkIcon = new SymbolIcon
        {
            Symbol = isAttachMode ? "checkmark.circle.fill" : "chevron.right",
            Weight = SymbolWeight.Regular, FallbackData = ModuleCardChrome.Fallback(isAttachMode ? "checkmark.circle.fill" : "chevron.right"), FallbackSize = 13, PointSize = 11,
            Brush = fg,
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(checkIcon, Dock.Right);
        check.Children.Add(checkIcon);
        check.Children.Add(content);

        // When attach mode is on, the button shows a 15% teal fill and a 60% teal border. When
        // off, it shows the tertiary fill with a transparent border, so the outline only appears
        // in the on state.
        var border = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 12, 0, 0),
            Background = isAttachMode ? TealTint(0.15) : ModuleCardChrome.FillTertiary(),
            BorderBrush = isAttachMode ? TealTint(0.6) : Brushes.Transparent,
            Cursor = NodeSettingsBuilder.Hand,
            Child = check,
        };
        border = ModuleCardBits.EdgeStroke(border);
        ToolTip.SetTip(border, WorkflowLocalizer.L("wf.module.trigger.attachToNodeHelp"));
        // Sends the opposite of the state the button was built with. For example, a button built
        // with isAttachMode false commits true when tapped.
        border.Tapped += (_, _) => SetAttachMode(scope, !isAttachMode);
        return border;
    }

    /// <summary>
    /// Thin wrapper so the tap handler reads as a single intent. The actual config change is done
    /// by the scope.
    /// </summary>
    private static void SetAttachMode(ModuleEditScope scope, bool on) => scope.SetTriggerAttachMode(on);

    /// <summary>안내문·결합 상태 배너·경고·결합 가능 노드 안내 묶음. 폭은 230으로 맞춘다.</summary>
    private static void AttachModeContent(StackPanel body, ModuleEditScope scope)
    {
        // Renders the attach-mode body from scope state. When the scope gives no host name, a
        // localized fallback name is used, and only the attached banner text uses it.
        bool attached = scope.IsAttachedTrigger;
        string hostName = scope.AttachedHostName ?? WorkflowLocalizer.L("wf.module.trigger.attachedNodeFallback");

        body.Children.Add(new TextBlock
        {
            Text = WorkflowLocalizer.L("wf.module.trigger.attachToNode"),
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null),
            Margin = new Thickness(0, 0, 0, 12),
        });

        // Green when a host is attached and orange when not. The same hex drives the banner icon
        // and, through WithAlpha, the banner background.
        var accent = attached ? "#34C759" : "#FF9F0A";
        var attachedPanel = new StackPanel { Orientation = Orientation.Horizontal };
        attachedPanel.Children.Add(new SymbolIcon
        {
            Symbol = attached ? "checkmark.circle.fill" : "exclamationmark.triangle.fill",
            Weight = SymbolWeight.Regular, FallbackData = ModuleCardChrome.Fallback(attached ? "checkmark.circle.fill" : "exclamationmark.triangle.fill"), FallbackSize = 15, PointSize = 13,
            Margin = new Thickness(0, 0, 8, 0),
            Brush = NodeSettingsBuilder.HexBrush(accent),
            VerticalAlignment = VerticalAlignment.Top,
        });
        attachedPanel.Children.Add(new KoreanTextBlock
        {
            Text = attached
                ? WorkflowLocalizer.L("wf.module.trigger.attachedBanner", hostName)
                : WorkflowLocalizer.L("wf.module.trigger.notAttachedBanner"),
            FontSize = 12,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 230,
        });
        // The banner background is the status colour with alpha 26 (about 10% of 255), so the text
        // stays readable on the tint.
        var attachedBanner = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Background = NodeSettingsBuilder.HexBrush(ModuleCardChrome.WithAlpha(accent, 26))
        };
        attachedBanner.Child = attachedPanel;
        body.Children.Add(attachedBanner);

        // The extra warning row appears only when both conditions hold: a host is attached and
        // that host is a compose-mail node. A detached trigger never shows it.
        if (attached && scope.AttachedHostIsComposeMail)
        {
            var warnRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            warnRow.Children.Add(new SymbolIcon
            {
                Symbol = "exclamationmark.triangle.fill",
                Weight = SymbolWeight.Regular, FallbackData = ModuleCardChrome.Fallback("exclamationmark.triangle.fill"), FallbackSize = 11, PointSize = 9,
                Margin = new Thickness(0, 0, 6, 0),
                Brush = NodeSettingsBuilder.HexBrush("#FF9F0A"),
                VerticalAlignment = VerticalAlignment.Top,
            });
            warnRow.Children.Add(new KoreanTextBlock
            {
                Text = WorkflowLocalizer.L("wf.module.trigger.composeMailWip"),
                FontSize = 10,
                Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 230,
            });
            body.Children.Add(warnRow);
        }

        // Closing note about which nodes can host the trigger, dimmed to 0.7 opacity. Like the
        // other wrapped texts in this body, its width is capped at 230.
        var note = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        note.Children.Add(new SymbolIcon
        {
            Symbol = "info.circle",
            Weight = SymbolWeight.Regular, FallbackData = ModuleCardChrome.Fallback("info.circle"), FallbackSize = 11, PointSize = 9,
            Margin = new Thickness(0, 0, 6, 0),
            Brush = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null),
            Opacity = 0.7,
            VerticalAlignment = VerticalAlignment.Top,
        });
        note.Children.Add(new KoreanTextBlock
        {
            Text = WorkflowLocalizer.L("wf.module.trigger.attachableHosts"),
            FontSize = 10,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null),
            Opacity = 0.7,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 230,
        });
        body.Children.Add(note);
    }

    /// <summary>
    /// One trigger-kind tab. The selection state is passed in, and the tap only runs onClick; the
    /// selected look changes when the card is rebuilt, not inside this control.
    /// </summary>
    private static Control TypeButton(string title, string sfSymbol, bool selected, string accent, Action onClick)
    {
        var fg = selected ? Teal : NodeSettingsBuilder.Brush("LanreraSystemLabelBrush", null);
        var content = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        content.Children.Add(new SymbolIcon { Symbol = sfSymbol, Weight = SymbolWeight.Regular, FallbackData = ModuleCardChrome.Fallback(sfSymbol), FallbackSize = 16, PointSize = 14, HorizontalAlignment = HorizontalAlignment.Center, Brush = fg });
        content.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 10,
            FontWeight = FontWeight.Medium,
            Margin = new Thickness(0, 4, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Foreground = fg,
        });
        // The 4-pixel side margin is what the tabs grid's -4 margin compensates for. The zero
        // border thickness keeps all four tabs the same size whether selected or not.
        var border = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(0, 8, 0, 8),
            Margin = new Thickness(4, 0, 4, 0),
            Background = selected ? TealTint(0.15) : ModuleCardChrome.FillTertiary(),
            BorderThickness = new Thickness(0),
            Cursor = NodeSettingsBuilder.Hand,
            Child = content,
        };
        border.Tapped += (_, _) => onClick();
        return border;
    }

    /// <summary>
    /// Builds the searchable, checkable list of email addresses. The merged list and the search box
    /// are made once, while the rows under listHost are rebuilt on every search edit and every
    /// toggle.
    /// </summary>
    private static void EmailAddressContent(StackPanel body, NodeEditContext ctx, WorkflowEditorViewModel vm)
    {
        var config = ctx.Node.Config;
        body.Spacing = 12;

        // 목록 소스 = vm.AvailableEmails.
        body.Children.Add(new TextBlock
        {
            Text = WorkflowLocalizer.L("wf.module.trigger.emailSelectTitle"),
            FontSize = 12,
            FontWeight = FontWeight.SemiBold, // smallMedium SemiBold
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null),
        });

        // AvailableEmails + 선택중(TargetEmails) 합침.
        var merged = vm.AvailableEmails.ToList();
        // Appends each selected address that is missing from AvailableEmails. An address chosen
        // earlier but no longer offered still appears and can be unchecked. A null TargetEmails
        // adds nothing.
        foreach (var e in config.TargetEmails ?? new System.Collections.Generic.List<string>())
            if (!merged.Contains(e)) merged.Add(e);

        // 검색창 — 돋보기 아이콘 · 입력칸 · 지우기 버튼을 Auto/*/Auto 그리드로 배치한다. 입력칸은 배경·테두리 없이 둔다.
        var searchBox = new TextBox
        {
            FontSize = 13,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemLabelBrush", null),
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            MinHeight = 0,
            Padding = new Thickness(0),
            PlaceholderText = WorkflowLocalizer.L("wf.module.trigger.emailSearchPlaceholder"),
        };
        // Three columns: auto for the magnifier, star for the text box, auto for the clear button.
        // The input gets all the width the two icons leave.
        var searchRow = new Grid();
        searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // 돋보기
        searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // 지우기 X
        var glyph = new SymbolIcon
        {
            Symbol = "magnifyingglass",
            Weight = SymbolWeight.Regular, FallbackData = ModuleCardChrome.Fallback("magnifyingglass"), FallbackSize = 15, PointSize = 13,
            Brush = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        };
        Grid.SetColumn(glyph, 0);
        searchRow.Children.Add(glyph);
        Grid.SetColumn(searchBox, 1);
        searchRow.Children.Add(searchBox);
        // 지우기(X) 버튼 — 텍스트가 있을 때만 보이며, 누르면 검색어를 비운다.
        var clearBtn = new Button
        {
            Content = new SymbolIcon
            {
                Symbol = "xmark.circle.fill",
 PointSize = 13, 
                Weight = SymbolWeight.Regular, FallbackData = ModuleCardChrome.Fallback("xmark.circle.fill"), FallbackSize = 15,
                Brush = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null),
            },
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null),
            Cursor = NodeSettingsBuilder.Hand,
            MinWidth = 0, MinHeight = 0,
            Padding = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false,
        };
        // Clearing the text raises TextChanged. That handler then hides this button and rebuilds
        // the list, so nothing else has to be done here.
        clearBtn.Click += (_, _) => { searchBox.Text = ""; };
        Grid.SetColumn(clearBtn, 2);
        searchRow.Children.Add(clearBtn);
        body.Children.Add(
            new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10),
                Background = ModuleCardChrome.FillTertiary(),
                Child = searchRow,
            });

        // Holds the select-all row and the email rows. Rebuild only clears and refills this panel,
        // so the title and search box keep their state and focus.
        var listHost = new StackPanel { Spacing = 12 };
        body.Children.Add(listHost);

        // Redraws the list from the current search text and the config as read now. Each toggle
        // commits first and then calls this again, so the checkmarks match the saved config.
        void Rebuild()
        {
            listHost.Children.Clear();
            var q = searchBox.Text?.Trim() ?? "";
            List<string> filteredOrAll = string.IsNullOrEmpty(q)
                ? merged
                : merged.Where(e => e.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();

            // 위: 전체 선택 (검색 중엔 숨김).
            if (string.IsNullOrEmpty(q))
            {
                // Counts as all selected only when the list is non-empty and the selected count
                // equals the merged count. Because merged contains every selected address, 3 of 3
                // shows checked and 2 of 3 does not.
                bool allSelected = merged.Count > 0 && (ctx.Node.Config.TargetEmails?.Count ?? 0) == merged.Count;
                listHost.Children.Add(SelectAllRow(allSelected, () =>
                {
                    // Re-reads the config when tapped instead of using allSelected. If everything
                    // is selected now, it commits an empty list; otherwise it commits a copy of
                    // every merged address. With an empty merged list, 0 == 0, so it commits an
                    // empty list.
                    bool nowAll = (ctx.Node.Config.TargetEmails?.Count ?? 0) == merged.Count;
                    ctx.Commit(cfg => cfg.TargetEmails = nowAll
                        ? new System.Collections.Generic.List<string>()
                        : merged.ToList());
                    Rebuild();
                }));
            }

            var rows = new StackPanel { Spacing = 4 };
            listHost.Children.Add(rows);

            // When no rows would be drawn, one centred message is shown and the method returns
            // before the row loop. The select-all row above is still drawn when there is no query.
            if (filteredOrAll.Count == 0)
            {
                var emptyRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 20, 0, 20), HorizontalAlignment = HorizontalAlignment.Center };
                // Tells apart the two empty cases. With no addresses at all, it shows the
                // linked-emails message. With addresses but no match, it shows the
                // search-no-results message with the query inserted.
                string emptyIcon = merged.Count == 0 ? "envelope.badge.shield.half.filled" : "magnifyingglass";
                string emptyText = merged.Count == 0
                    ? WorkflowLocalizer.L("wf.module.trigger.noLinkedEmails")
                    : WorkflowLocalizer.L("wf.module.trigger.searchNoResults", q);
                emptyRow.Children.Add(new SymbolIcon
                {
                    Symbol = emptyIcon,
                    Weight = SymbolWeight.Regular, FallbackData = ModuleCardChrome.Fallback(emptyIcon), FallbackSize = 15, PointSize = 13,
                    Margin = new Thickness(0, 0, 8, 0),
                    Brush = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null),
                    VerticalAlignment = VerticalAlignment.Center,
                });
                emptyRow.Children.Add(new TextBlock
                {
                    Text = emptyText,
                    FontSize = 12,
                    Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null),
                    VerticalAlignment = VerticalAlignment.Center,
                });
                rows.Children.Add(emptyRow);
                return;
            }

            foreach (var emailAddr in filteredOrAll)
            {
                // Each row's toggle closes over its own address. The row's checked state is read
                // from the config at build time.
                var captured = emailAddr;
                bool selected = ctx.Node.Config.TargetEmails?.Contains(captured) ?? false;
                rows.Children.Add(CheckableRow(captured, null, null, selected, () =>
                {
                    // Works on a copy of the current list and adds or removes this one address.
                    // Commit then replaces the stored list, so the config list is never changed in
                    // place.
                    var list = ctx.Node.Config.TargetEmails?.ToList() ?? new System.Collections.Generic.List<string>();
                    if (list.Contains(captured)) list.Remove(captured);
                    else list.Add(captured);
                    ctx.Commit(cfg => cfg.TargetEmails = list);
                    Rebuild();
                }));
            }
        }

        // Every edit updates the clear button's visibility and redraws the rows, so filtering
        // happens as the user types.
        searchBox.TextChanged += (_, _) => { clearBtn.IsVisible = !string.IsNullOrEmpty(searchBox.Text); Rebuild(); };
        // First draw, done after the handlers are attached so the list appears right away with the
        // unfiltered contents.
        Rebuild();
    }

    /// <summary>
    /// Checkable organization list with select-all. Its rebuild pattern matches the email list, but
    /// it has no search box, and it stores organization ids while showing names, member counts and
    /// colour dots.
    /// </summary>
    private static void OrganizationContent(StackPanel body, NodeEditContext ctx, WorkflowEditorViewModel vm)
    {
        body.Spacing = 12;

        body.Children.Add(new TextBlock
        {
            Text = WorkflowLocalizer.L("wf.module.trigger.orgSelectTitle"),
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null),
        });

        // Snapshot of the available organizations taken once per card build. Later rebuilds reuse
        // it and only re-read which ids are selected.
        var orgs = vm.AvailableOrganizations.ToList();
        var listHost = new StackPanel { Spacing = 12 };
        body.Children.Add(listHost);

        void Rebuild()
        {
            listHost.Children.Clear();
            // The selected ids as a set for quick per-row lookup. A null id list is treated as
            // empty, so every row starts unchecked.
            var selected = new System.Collections.Generic.HashSet<string>(ctx.Node.Config.TargetOrganizationIds ?? new System.Collections.Generic.List<string>());

            bool allSelected = orgs.Count > 0 && selected.Count == orgs.Count;
            listHost.Children.Add(SelectAllRow(allSelected, () =>
            {
                // Same count rule as the email list. If every organization is selected it commits
                // an empty list, otherwise it commits every organization's Id. With no
                // organizations, 0 == 0 and it commits an empty list.
                bool nowAll = (ctx.Node.Config.TargetOrganizationIds?.Count ?? 0) == orgs.Count;
                ctx.Commit(cfg => cfg.TargetOrganizationIds = nowAll
                    ? new System.Collections.Generic.List<string>()
                    : orgs.Select(o => o.Id).ToList());
                Rebuild();
            }));

            var rows = new StackPanel { Spacing = 4 };
            listHost.Children.Add(rows);
            foreach (var org in orgs)
            {
                var captured = org;
                // The subtitle is the localized member-count text, and ColorHex becomes the colour
                // dot. The toggle adds or removes this organization's Id on a copied list, then
                // commits and redraws.
                rows.Children.Add(CheckableRow(captured.Name, WorkflowLocalizer.L("wf.module.trigger.memberCount", captured.MemberCount), captured.ColorHex, selected.Contains(captured.Id), () =>
                {
                    var list = ctx.Node.Config.TargetOrganizationIds?.ToList() ?? new System.Collections.Generic.List<string>();
                    if (list.Contains(captured.Id)) list.Remove(captured.Id);
                    else list.Add(captured.Id);
                    ctx.Commit(cfg => cfg.TargetOrganizationIds = list);
                    Rebuild();
                }));
            }
            // Placeholder shown when no organization is available. The loop above adds no rows in
            // that case, and the select-all row still appears but stays unchecked.
            if (orgs.Count == 0)
                rows.Children.Add(new TextBlock
                {
                    Text = WorkflowLocalizer.L("wf.module.trigger.noLinkedOrganizations"),
                    FontSize = 12,
                    Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null),
                    Margin = new Thickness(0, 16, 0, 16),
                    HorizontalAlignment = HorizontalAlignment.Center,
                });
        }
        Rebuild();
    }

    /// <summary>
    /// Static explanation for the manual trigger: a tinted note banner plus a smaller source hint.
    /// It commits nothing.
    /// </summary>
    private static void ManualContent(StackPanel body, string accent)
    {
        // Replaces the body's 16-pixel margin with a tighter 12/8 one for this mode only.
        body.Margin = new Thickness(12, 8, 12, 8);

        // def-trigger-manual-card: info 배너(tint 15) + 출처 힌트.
        var info = new StackPanel { Orientation = Orientation.Horizontal };
        info.Children.Add(new SymbolIcon
        {
            Symbol = "hand.tap.fill",
            Weight = SymbolWeight.Regular, FallbackData = ModuleCardChrome.Fallback("hand.tap.fill"), FallbackSize = 13, PointSize = 11,
            Margin = new Thickness(0, 0, 6, 0),
            Brush = NodeSettingsBuilder.HexBrush(accent),
            VerticalAlignment = VerticalAlignment.Top,
        });
        info.Children.Add(new KoreanTextBlock
        {
            Text = WorkflowLocalizer.L("wf.module.trigger.manual.note"),
            FontSize = 11,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 240,
        });
        // The banner uses the card accent at alpha 15, a lighter tint than the alpha-26 status
        // banner in attach mode.
        body.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10),
            Background = NodeSettingsBuilder.HexBrush(ModuleCardChrome.WithAlpha(accent, 15)),
            Child = info,
        });

        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        row.Children.Add(new SymbolIcon
        {
            Symbol = "arrow.turn.down.right",
            Weight = SymbolWeight.Regular, FallbackData = ModuleCardChrome.Fallback("arrow.turn.down.right"), FallbackSize = 11, PointSize = 9,
            Margin = new Thickness(0, 0, 5, 0),
            Brush = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null),
            Opacity = 0.85,
            VerticalAlignment = VerticalAlignment.Top,
        });
        row.Children.Add(new KoreanTextBlock
        {
            Text = WorkflowLocalizer.L("wf.module.trigger.manual.sourceHint"),
            FontSize = 10,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null),
            Opacity = 0.85,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 240,
        });
        body.Children.Add(row);
    }

    /// <summary>"실행 주기" 제목 + 설명 + 4칸 주기 선택(구분선 포함) + 선택 값에 따른 상세
    /// (everyMinutes→분 간격 선택, hourly→정각 안내, daily→시:분 선택, weekly→요일 선택) + 하단 안내.</summary>
    private static void ScheduleContent(StackPanel body, ModuleEditScope ctx)
    {
        // Builds the frequency picker and the detail for the current frequency. A tap on a
        // frequency cell commits through NodeSettingsAssist, keeping the other schedule values
        // taken from ScheduleNow.
        var config = ctx.Node.Config;
        // A null frequency is treated as "daily". That value picks both the highlighted cell and
        // the detail panel.
        var freq = config.TriggerScheduleFrequency ?? "daily";
        body.Spacing = 14;

        var head = new StackPanel { Orientation = Orientation.Horizontal };
        head.Children.Add(new SymbolIcon
        {
            Symbol = "clock.arrow.2.circlepath",
            Weight = SymbolWeight.Regular, FallbackData = ModuleCardChrome.Fallback("clock.arrow.2.circlepath"), FallbackSize = 13, PointSize = 11,
            Margin = new Thickness(0, 0, 6, 0),
            Brush = Teal,
            VerticalAlignment = VerticalAlignment.Center,
        });
        head.Children.Add(new TextBlock
        {
            Text = WorkflowLocalizer.L("actions.runningLabel"),
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemLabelBrush", null),
            VerticalAlignment = VerticalAlignment.Center,
        });

        body.Children.Add(head);
        // caption secondary 설명
        body.Children.Add(new KoreanTextBlock
        {
            Text = WorkflowLocalizer.L("wf.auto.h17"), FontSize = 11,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null), TextWrapping = TextWrapping.Wrap,
        });

        // 주기 셀 사이에 1pt 세로 구분선을 둔다.
        var freqGrid = new Grid();
        // Allowed minute intervals. Switching to every-N-minutes checks the stored interval
        // against this list, and the same values fill the interval dropdown in ScheduleDetail.
        var minuteOpts = new[] { 1, 2, 3, 5, 10, 15, 30 };
        int col = 0;
        // Adds one frequency cell to the grid. Before every cell except the first, it also adds an
        // auto-width column holding a 1-pixel separator.
        void Btn(string key, string title, string icon)
        {
            // Worked layout for the four calls below: columns 0, 2, 4 and 6 hold the cells, and
            // columns 1, 3 and 5 hold separators, for seven columns in total.
            if (col > 0)
            {
                freqGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var sep = new Border { Width = 1, Height = 24, VerticalAlignment = VerticalAlignment.Center, Background = NodeSettingsBuilder.Brush("LanreraWorkspaceSeparatorBrush", "LanreraBorderBrush") };
                Grid.SetColumn(sep, freqGrid.ColumnDefinitions.Count - 1);
                freqGrid.Children.Add(sep);
            }
            freqGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var btn = FreqButton(title, icon, freq == key, () =>
            {
                // Reads the current schedule so only the frequency changes. Hour, minute and days
                // are committed back unchanged along with the new key.
                var (_, hr, min, days, im) = NodeSettingsAssist.ScheduleNow(ctx.Inner);
                int interval = im;
                // Only when switching to every-N-minutes, an interval outside minuteOpts falls
                // back to 5. For example, 7 becomes 5 and 10 stays 10. Other frequencies keep the
                // stored interval.
                if (key == "everyMinutes" && System.Array.IndexOf(minuteOpts, interval) < 0) interval = 5;
                NodeSettingsAssist.CommitSchedule(ctx.Inner, key, hr, min, days, interval);
            });
            Grid.SetColumn(btn, freqGrid.ColumnDefinitions.Count - 1);
            freqGrid.Children.Add(btn);
            col++;
        }
        // Call order sets the column order: every-minutes, hourly, daily, weekly. The key strings
        // must match the cases in ScheduleDetail.
        Btn("everyMinutes", WorkflowLocalizer.L("wf.auto.schedule.freq.everyMinutes"), "timer");
        Btn("hourly", WorkflowLocalizer.L("wf.auto.schedule.freq.hourly"), "clock");
        Btn("daily", WorkflowLocalizer.L("wf.auto.schedule.freq.daily"), "sun.max");
        Btn("weekly", WorkflowLocalizer.L("wf.auto.schedule.freq.weekly"), "calendar.badge.clock");

        var cellsBox = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderBrush = ModuleCardBits.Fade(NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null), 0.15),
            Background = WindowBackground(),
            Child = freqGrid,
        };
        // The bordered cell strip is wrapped with EdgeStroke and then registered under its part
        // key.
        body.Children.Add(ModuleCardBits.Part(ModuleCardBits.EdgeStroke(cellsBox), "trigger.scheduleFreq"));

        // The detail panel is picked from the same freq value that picked the highlighted cell, so
        // the two always agree.
        body.Children.Add(ModuleCardBits.Part(ScheduleDetail(ctx, freq), "trigger.scheduleDetail"));

        var bgInfo = new StackPanel { Orientation = Orientation.Horizontal };
        bgInfo.Children.Add(new SymbolIcon
        {
            Symbol = "info.circle",
            Weight = SymbolWeight.Regular, FallbackData = ModuleCardChrome.Fallback("info.circle"), FallbackSize = 11, PointSize = 9,
            Margin = new Thickness(0, 0, 5, 0),
            Brush = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null),
            Opacity = 0.7,
            VerticalAlignment = VerticalAlignment.Top,
        });
        bgInfo.Children.Add(new KoreanTextBlock
        {
            Text = WorkflowLocalizer.L("wf.auto.info.runWhileAppOpen"),
            FontSize = 10, Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null), Opacity = 0.7, TextWrapping = TextWrapping.Wrap,
            MaxWidth = 240,
        });
        body.Children.Add(bgInfo);
    }

    private static IBrush WindowBackground() =>
        NodeSettingsBuilder.Brush("LanreraWindowBackgroundBrush", "LanreraSurfaceBrush");

    /// <summary>실행 주기 선택값에 따른 상세 — def-trigger-manual-card 대응.</summary>
    private static Control ScheduleDetail(ModuleEditScope ctx, string freq)
    {
        var config = ctx.Node.Config;
        // Four layouts: interval dropdown, hourly note, weekday picker, and an hour:minute picker
        // for "daily" or any other value.
        switch (freq)
        {
            case "everyMinutes":
            {
                // "N분마다" 라벨 + 간격 드롭다운 + 단위 라벨.
                var inner = new StackPanel();
                inner.Children.Add(new TextBlock
                {
                    Text = WorkflowLocalizer.L("wf.module.trigger.everyMinutesLabel"), FontSize = 11, FontWeight = FontWeight.Medium,
                    Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null),
                    Margin = new Thickness(0, 0, 0, 8),
                });
                var intervalRow = new StackPanel { Orientation = Orientation.Horizontal };
                // Unpadded labels (1, 2, … 30) with 5 shown when no interval is stored. Picking a
                // value commits the every-minutes schedule with the current hour and minute and
                // null days.
                intervalRow.Children.Add(HourMinuteCombo([1, 2, 3, 5, 10, 15, 30], config.ScheduleIntervalMinutes ?? 5,
                    v => { var s = NodeSettingsAssist.ScheduleNow(ctx.Inner); NodeSettingsAssist.CommitSchedule(ctx.Inner, "everyMinutes", s.Hour, s.Minute, null, v); }, pad: false));
                intervalRow.Children.Add(new TextBlock
                {
                    Text = WorkflowLocalizer.L("wf.module.trigger.everyMinutesUnit"), FontSize = 11,
                    Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null),
                    Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                });
                inner.Children.Add(intervalRow);
                return new Border
                {
                    CornerRadius = new CornerRadius(8), Padding = new Thickness(10),
                    Background = TealTint(0.06), Child = inner,
                };
            }
            // Hourly needs no input; it only shows a tinted note.
            case "hourly":
            {
                // 정각마다 실행 안내, 틸.
                return InfoBox("arrow.clockwise", WorkflowLocalizer.L("wf.module.trigger.hourlyDesc"));
            }
            case "weekly":
            {
                // "요일 선택" 라벨(회색) → 배경 컨테이너(radius 8, pad 10) 안에 7요일 격자.
                var inner = new StackPanel();
                inner.Children.Add(new TextBlock
                {
                    Text = WorkflowLocalizer.L("wf.module.trigger.runDays"), FontSize = 11, FontWeight = FontWeight.Medium,
                    Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null),
                    Margin = new Thickness(0, 0, 0, 8),
                });
                // The weekday grid commits on each tap. This branch only adds the label and the
                // boxed container.
                inner.Children.Add(DayOfWeekPicker(ctx));
                return Boxed(inner);
            }
            default:
            {
                // "예약 시각" 라벨(SecondaryLabel 회색) + 시:분 선택(컨테이너 radius 8, pad 10).
                var inner = new StackPanel();
                inner.Children.Add(new TextBlock
                {
                    Text = WorkflowLocalizer.L("wf.auto.h8"), FontSize = 11, FontWeight = FontWeight.Medium,
                    Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null),
                    Margin = new Thickness(0, 0, 0, 8),
                });
                var timeRow = new StackPanel { Orientation = Orientation.Horizontal };
                // Hours 0 to 23, shown zero-padded, defaulting to 9. Choosing one commits "daily"
                // with the current minute, null days and interval 5.
                timeRow.Children.Add(HourMinuteCombo(Enumerable.Range(0, 24).ToArray(), config.TriggerScheduleHour ?? 9,
                    h => { var s = NodeSettingsAssist.ScheduleNow(ctx.Inner); NodeSettingsAssist.CommitSchedule(ctx.Inner, "daily", h, s.Minute, null, 5); }));
                timeRow.Children.Add(new TextBlock
                {
                    Text = ":", FontSize = 12, FontWeight = FontWeight.Medium,
                    Margin = new Thickness(6, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null),
                });
                // Minutes are limited to quarter hours. A stored minute such as 20 is not in the
                // list, so the combo shows its first entry, "00", until the user picks.
                timeRow.Children.Add(HourMinuteCombo([0, 15, 30, 45], config.TriggerScheduleMinute ?? 0,
                    m => { var s = NodeSettingsAssist.ScheduleNow(ctx.Inner); NodeSettingsAssist.CommitSchedule(ctx.Inner, "daily", s.Hour, m, null, 5); }));
                inner.Children.Add(timeRow);

                return Boxed(inner);
            }
        }
    }

    /// <summary>시/분 드롭다운(폭 72, 12pt).</summary>
    private static ComboBox HourMinuteCombo(int[] values, int current, Action<int> commit, bool pad = true)
    {
        // Fixed 72-pixel width so hour, minute and interval combos line up. The compact padding
        // and zero MinHeight keep it small inside the card.
        var combo = new ComboBox
        {
            Width = 72, FontSize = 12, MinHeight = 0, Padding = new Thickness(8, 4, 8, 4),
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemLabelBrush", null),
        };
        // Each item's Tag keeps the int, so the handler needs no parsing. With pad on, "D2" shows
        // 9 as "09"; with pad off, it shows "9".
        foreach (var v in values) combo.Items.Add(new ComboBoxItem { Content = pad ? v.ToString("D2") : v.ToString(), Tag = v });
        // Selects the current value, or the first item when it is not in the list, because IndexOf
        // gives -1 and Math.Max lifts that to 0.
        combo.SelectedIndex = Math.Max(0, Array.IndexOf(values, current));
        // Subscribed after the initial selection is set, so building the combo does not commit.
        // Only user changes reach commit.
        combo.SelectionChanged += (_, _) =>
        {
            if (combo.SelectedItem is ComboBoxItem item && item.Tag is int v) commit(v);
        };
        return combo;
    }

    /// <summary>
    /// Seven equal cells indexed 0 to 6 in DayLabels order, starting with Sunday. A null day list
    /// is shown as just index 1 selected.
    /// </summary>
    private static Control DayOfWeekPicker(ModuleEditScope ctx)
    {
        // The {1} default only affects how the cells look. Nothing is committed until a cell is
        // tapped.
        var days = ctx.Node.Config.ScheduleDaysOfWeek ?? new System.Collections.Generic.List<int> { 1 };
        var selected = new System.Collections.Generic.HashSet<int>(days);
        var grid = new UniformGrid { Rows = 1, Columns = 7 };
        grid.Margin = new Thickness(-2, 0, -2, 0);
        var labels = DayLabels;
        for (int i = 0; i < 7; i++)
        {
            // Copies the loop index so each tap handler keeps its own day. Without the copy, every
            // handler would share the final loop value.
            int d = i;
            bool sel = selected.Contains(d);
            var cell = new Border
            {
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(2, 0, 2, 0),
                Height = 28,
                Background = sel ? NodeSettingsBuilder.Brush("LanreraAccentColorBrush", null) : NodeSettingsBuilder.Brush("LanreraControlBackgroundBrush", "LanreraCardBrush"),
                Cursor = NodeSettingsBuilder.Hand,
                // bold when selected / white on accent.
                Child = new TextBlock
                {
                    Text = labels[d],
                    FontSize = 10,
                    FontWeight = sel ? FontWeight.Bold : FontWeight.Normal,
                    Foreground = sel
                        ? Brushes.White
                        : NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            // Reads the config again when tapped, using the same {1} default, flips this day and
            // commits the weekly schedule with the current hour and minute and interval 5.
            cell.Tapped += (_, _) =>
            {
                var current = ctx.Node.Config.ScheduleDaysOfWeek?.ToHashSet() ?? new System.Collections.Generic.HashSet<int> { 1 };
                // A selected day is removed only when other days remain, so at least one day
                // always stays. For example, {1, 3} tapped on 3 gives {1}, and {1} tapped on 1
                // stays {1}.
                if (current.Contains(d)) { if (current.Count > 1) current.Remove(d); }
                else current.Add(d);
                var s = NodeSettingsAssist.ScheduleNow(ctx.Inner);
                // Days are committed in ascending order whatever the tap order. Adding 0 to {3, 5}
                // commits [0, 3, 5].
                NodeSettingsAssist.CommitSchedule(ctx.Inner, "weekly", s.Hour, s.Minute, current.OrderBy(x => x).ToList(), 5);
            };
            grid.Children.Add(cell);
        }
        return grid;
    }

    /// <summary>
    /// Select-all toggle used by both lists. The checkmark state is passed in; tapping only runs
    /// onToggle, and the caller redraws.
    /// </summary>
    private static Control SelectAllRow(bool allSelected, Action onToggle)
    {
        // A transparent background rather than none makes the whole row, including the gaps
        // between icon and text, respond to taps.
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Cursor = NodeSettingsBuilder.Hand,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = Brushes.Transparent,
        };
        row.Children.Add(new SymbolIcon
        {
            Symbol = allSelected ? "checkmark.square.fill" : "square",
            Weight = SymbolWeight.Regular, FallbackData = ModuleCardChrome.Fallback(allSelected ? "checkmark.square.fill" : "square"), FallbackSize = 15, PointSize = 13,
            Margin = new Thickness(0, 0, 8, 0),
            Brush = allSelected ? NodeSettingsBuilder.Brush("LanreraSystemBlueBrush", null) : NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null),
            VerticalAlignment = VerticalAlignment.Center,
        });
        row.Children.Add(new TextBlock
        {
            Text = WorkflowLocalizer.L("wf.selectAll"), FontSize = 12, FontWeight = FontWeight.Medium,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemLabelBrush", null),
            VerticalAlignment = VerticalAlignment.Center,
        });
        row.Tapped += (_, _) => onToggle();
        return row;
    }

    /// <summary>
    /// List row with a checkbox icon, an optional colour dot, a title and an optional subtitle. The
    /// caller decides the checked state and what a tap does.
    /// </summary>
    private static Control CheckableRow(string title, string? subtitle, string? colorHex, bool isChecked, Action onToggle)
    {
        // 체크 아이콘 · (색 점) · 제목/부제 를 왼쪽부터 도킹한다. 선택 시 파란 틴트(8%) 배경.
        var header = new DockPanel();
        var checkIcon = new SymbolIcon
        {
            Symbol = isChecked ? "checkmark.square.fill" : "square",
            Weight = SymbolWeight.Regular, FallbackData = ModuleCardChrome.Fallback(isChecked ? "checkmark.square.fill" : "square"), FallbackSize = 15, PointSize = 13,
            Width = 15, Height = 14,
            Margin = new Thickness(0, 0, 10, 0),
            Brush = isChecked ? NodeSettingsBuilder.Brush("LanreraBrandBlueBrush", null) : NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null),
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(checkIcon, Dock.Left);
        header.Children.Add(checkIcon);

        // The dot is added only for a non-empty colour. Email rows pass null and get no dot;
        // organization rows get one when ColorHex is set.
        if (!string.IsNullOrEmpty(colorHex))
        {
            var dot = new Ellipse { Width = 10, Height = 10, Fill = NodeSettingsBuilder.HexBrush(colorHex!), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(dot, Dock.Left);
            header.Children.Add(dot);
        }

        var texts = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(ModuleCardBits.SwiftUiBox(new TextBlock { Text = title, FontSize = 13, Foreground = NodeSettingsBuilder.Brush("LanreraSystemLabelBrush", null), TextTrimming = TextTrimming.CharacterEllipsis }, 16));
        if (subtitle != null)
            texts.Children.Add(ModuleCardBits.SwiftUiBox(new TextBlock { Text = subtitle, FontSize = 10, Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null) }, 13));
        header.Children.Add(texts);

        // Checked rows get an 8% blue tint. Unchecked rows are transparent, which still keeps the
        // full row width tappable.
        var row = new Border
        {
            Padding = new Thickness(10, 8, 10, 8),
            CornerRadius = new CornerRadius(8),
            Cursor = NodeSettingsBuilder.Hand,
            Background = isChecked ? ModuleCardBits.Tint(NodeSettingsBuilder.Brush("LanreraSystemBlueBrush", null), 0.08) : Brushes.Transparent,
            Child = header,
        };
        row.Tapped += (_, _) => onToggle();
        return row;
    }

    /// <summary>실행 주기 셀 — 아이콘 + 제목, 선택 시 강조색(틴트 배경).</summary>
    private static Control FreqButton(string title, string icon, bool selected, Action onClick)
    {
        // The accent colour is read once so its RGB can be reused for the translucent selected
        // background below.
        var accentColor = NodeSettingsBuilder.Brush("LanreraAccentColorBrush", null).Color;
        var content = new StackPanel
        {
            Spacing = 3,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        content.Children.Add(new SymbolIcon
        {
            Symbol = icon,
            Weight = SymbolWeight.Regular, FallbackData = ModuleCardChrome.Fallback(icon), FallbackSize = 14, PointSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            Brush = selected ? NodeSettingsBuilder.Brush("LanreraAccentColorBrush", null) : NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null),
        });
        content.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 10,
            FontWeight = selected ? FontWeight.SemiBold : FontWeight.Normal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = selected ? NodeSettingsBuilder.Brush("LanreraAccentColorBrush", null) : NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null),
        });
        // The selected cell uses the accent RGB at alpha 26, about 10% opacity. Unselected cells
        // are transparent and show the strip's window background.
        var border = new Border
        {
            Background = selected
                ? new SolidColorBrush(Color.FromArgb(26, accentColor.R, accentColor.G, accentColor.B))
                : Brushes.Transparent,
            Cursor = NodeSettingsBuilder.Hand,
            Height = 44,
            Child = content,
        };
        border.Tapped += (_, _) => onClick();
        return border;
    }

    /// <summary>틸 틴트 배경의 아이콘 + 안내 한 줄.</summary>
    private static Control InfoBox(string icon, string text)
    {
        // One line with a teal icon and secondary-colour text on a 6% teal tint. The hourly detail
        // uses it.
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new SymbolIcon
        {
            Symbol = icon,
            Weight = SymbolWeight.Regular, FallbackData = ModuleCardChrome.Fallback(icon), FallbackSize = 12, PointSize = 10,
            Margin = new Thickness(0, 0, 6, 0),
            Brush = Teal,
            VerticalAlignment = VerticalAlignment.Center,
        });
        row.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 11,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null),
            VerticalAlignment = VerticalAlignment.Center,
        });
        return new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10),
            Background = TealTint(0.06),
            Child = row,
        };
    }

    /// <summary>창 배경색 컨테이너(radius 8, pad 10).</summary>
    private static Control Boxed(Control content) =>
        new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10),
            Background = WindowBackground(),
            Child = content,
        };

    /// <summary>트리거 출력 — 메일 태그 헤더 + 전달되는 메일 필드 태그들.</summary>
    private static Control TriggerOutput(string accent)
    {
        // Output tags use the teal resource, with the given hex as fallback, rather than the card
        // accent passed in.
        var teal = ModuleCardChrome.AccentHex("LanreraSystemTealBrush", "#00C3D0");
        var panel = new StackPanel();
        var headerRow = ModuleCardChrome.OutputHeaderRow(teal, WorkflowLocalizer.L("wf.outputData.mailTag"), 11);
        headerRow.Margin = new Thickness(0, 0, 0, 8);
        panel.Children.Add(headerRow);

        // Always the same eight mail fields in a fixed order. They do not change with trigger kind
        // or attach mode.
        var wrap = ModuleCardChrome.TagWrap();
        (string Icon, string Label)[] fields =
        [
            ("text.justify.left", WorkflowLocalizer.L("wf.actionOutputField.subject")),
            ("doc.text", WorkflowLocalizer.L("wf.actionOutputField.body")),
            ("person", WorkflowLocalizer.L("wf.actionOutputField.sender")),
            ("person.2", WorkflowLocalizer.L("wf.actionOutputField.recipient")),
            ("calendar", WorkflowLocalizer.L("wf.actionOutputField.date")),
            ("paperclip", WorkflowLocalizer.L("wf.module.action.signal.attachments.name")),
            ("bubble.left.and.bubble.right", WorkflowLocalizer.L("wf.actionOutputField.thread")),
            ("building.2", WorkflowLocalizer.L("wf.actionOutputField.organization")),
        ];
        foreach (var (icon, label) in fields)
            wrap.Children.Add(ModuleCardChrome.OutputFieldTag(icon, label, teal));
        panel.Children.Add(wrap);
        return panel;
    }
}
