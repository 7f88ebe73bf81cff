/*
 * Builds the editor card for a web-crawl action node as an Avalonia control tree. Build hands
 * BuildCard to ModuleHost.Create, which supplies the ModuleEditScope. BuildCard stacks four
 * sections separated by faint dividers and wraps them in the card shell: the next-node status, the
 * data source, the URL list and the AI instruction. Each section reads its current values from the
 * scope once, when the card is built, and writes changes back through scope setters such as
 * WebCrawlUseSearch, AddWebCrawlUrl and SetWebCrawlAiPrompt. The icon buttons come from
 * PlainIconButton, a transparent Border that marks left presses and releases as handled before it
 * runs its action.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Views.Workflow.Components;
using Lanrera.Avalonia.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.ViewModels;

namespace Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;

/// <summary>웹 크롤링 액션 — 다음 노드 결과 / 데이터 소스 / 주소·검색 / AI 판단 기준.</summary>
internal static class WebCrawlModuleView
{
    public static Control Build(string nodeId, WorkflowEditorViewModel vm, bool isSelected)
        => ModuleHost.Create(nodeId, vm, isSelected, BuildCard);

    /// <summary>
    /// Each section is wrapped by ModuleCardBits.Part with its own "actionWebCrawl.*" key. The
    /// isSelected flag goes only to Shell, so the body is built the same way whether or not the
    /// card is selected.
    /// </summary>
    private static Control BuildCard(ModuleEditScope ctx, bool isSelected)
    {
        var accent = ModuleCardChrome.AccentHex(ctx);
        var body = new StackPanel { Spacing = 10, Margin = new global::Avalonia.Thickness(10) };
        body.Children.Add(ModuleCardBits.Part(NextNodeRow(ctx), "actionWebCrawl.next"));
        body.Children.Add(ModuleCardBits.FaintDivider());
        body.Children.Add(ModuleCardBits.Part(DataSourceSection(ctx, accent), "actionWebCrawl.source"));
        body.Children.Add(ModuleCardBits.FaintDivider());
        body.Children.Add(ModuleCardBits.Part(UrlSection(ctx), "actionWebCrawl.urls"));
        body.Children.Add(ModuleCardBits.FaintDivider());
        body.Children.Add(ModuleCardBits.Part(AiPromptSection(ctx), "actionWebCrawl.prompt"));
        return ModuleCardBits.Shell(ctx, isSelected, body);
    }

    // MARK: 사용하는 모듈 안내

    private static Control NextNodeRow(ModuleEditScope ctx)
    {
        // When the scope reports a following node kind, a plain arrow row shows its title through
        // the resultArrow string. When it is null, the method falls through to the warning banner
        // below.
        if (ctx.WebCrawlNextKind is { } title)
        {
            var row = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal, Spacing = 4 };
            row.Children.Add(ModuleCardBits.Icon(
                "arrow.right.circle.fill", 9, NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null)));
            row.Children.Add(new TextBlock
            {
                Text = WorkflowLocalizer.L("wf.module.action.webCrawl.resultArrow", title),
                FontSize = 9.5,
                FontWeight = global::Avalonia.Media.FontWeight.SemiBold,
                Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null),
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
            });
            return row;
        }

        // The same warning brush colors the icon and the text, and an 8% tint of it fills the
        // banner background.
        var warn = NodeSettingsBuilder.Brush("LanreraWarningBrush", "LanreraDestructiveBrush");
        var line = new StackPanel
        {
            Orientation = global::Avalonia.Layout.Orientation.Horizontal, Spacing = 5
        };
        line.Children.Add(ModuleCardBits.Icon("exclamationmark.triangle.fill", 10, warn));
        line.Children.Add(new KoreanTextBlock
        {
            Text = WorkflowLocalizer.L("wf.module.action.webCrawl.connectNextWarning"),
            FontSize = 9.5,
            FontWeight = global::Avalonia.Media.FontWeight.Medium,
            Foreground = warn,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
        });

        return new Border
        {
            Padding = new global::Avalonia.Thickness(8),
            CornerRadius = new global::Avalonia.CornerRadius(6),
            Background = ModuleCardBits.Tint(warn, 0.08),
            Child = line
        };
    }

    // MARK: 데이터 소스

    private static Control DataSourceSection(ModuleEditScope ctx, string accent)
    {
        var body = new StackPanel { Spacing = 6 };
        body.Children.Add(ModuleCardBits.SectionHead("arrow.triangle.branch", WorkflowLocalizer.L("wf.module.action.webCrawl.dataSource")));
        // The mode is read once here. It decides which pill is highlighted and whether the
        // search-only controls below are built at all.
        var isSearch = ctx.WebCrawlIsSearch;

        var pills = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
        // The first pill is active when isSearch is false and calls WebCrawlUseSearch(false); the
        // second is the reverse.
        pills.Children.Add(ModuleCardBits.Pill(WorkflowLocalizer.L("wf.module.action.webCrawl.urlDirect"), !isSearch, accent,
            () => ctx.WebCrawlUseSearch(false), null, 9, 8, 4));
        pills.Children.Add(ModuleCardBits.Pill(WorkflowLocalizer.L("wf.module.action.webCrawl.googleSearch"), isSearch, accent,
            () => ctx.WebCrawlUseSearch(true), null, 9, 8, 4));
        body.Children.Add(pills);

        // In direct-URL mode the section ends after the heading and the pills, so the query field
        // and the latest-only toggle exist only in search mode.
        if (!isSearch)
        {
            return body;
        }

        body.Children.Add(ModuleCardBits.HintText(WorkflowLocalizer.L("wf.module.action.webCrawl.searchHint"), 8.5));
        // The query box commits through SingleCommit to SetWebCrawlSearchQuery.
        // DataNodeInput.Attach is applied to it, which matches the slash-insert hint added right
        // after.
        var query = DataNodeInput.Attach(ModuleCardBits.Field(NodeSettingsBuilder.SingleCommit(
            ctx.WebCrawlSearchQuery, ctx.SetWebCrawlSearchQuery,
            WorkflowLocalizer.L("wf.module.action.webCrawl.searchQueryPlaceholder"))));
        body.Children.Add(query);
        body.Children.Add(ModuleCardBits.HintText(WorkflowLocalizer.L("wf.module.action.slashInsertData"), 8));

        // A transparent background, rather than none, makes the whole row hit-testable, gaps
        // included, so a tap anywhere on it toggles. LastChildFill is false so the labels keep
        // their natural width while the switch docks right.
        var toggle = new DockPanel { LastChildFill = false, Cursor = NodeSettingsBuilder.Hand, Background = Brushes.Transparent };
        var sw = ModuleCardBits.Switch(ctx.WebCrawlLatestOnly);
        DockPanel.SetDock(sw, global::Avalonia.Controls.Dock.Right);
        toggle.Children.Add(sw);
        // The tap handler writes the negation of this build-time value and does not re-read the
        // scope. For example, with false captured, every tap on this card instance calls
        // SetWebCrawlLatestOnly(true).
        var was = ctx.WebCrawlLatestOnly;
        toggle.Tapped += (_, _) => ctx.SetWebCrawlLatestOnly(!was);

        var labels = new StackPanel
        {
            Orientation = global::Avalonia.Layout.Orientation.Horizontal, Spacing = 5,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
        };
        labels.Children.Add(ModuleCardBits.Icon(
            "clock.badge.checkmark", 9, NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null)));
        labels.Children.Add(new TextBlock
        {
            Text = WorkflowLocalizer.L("wf.module.action.webCrawl.latestOnly"),
            FontSize = 10,
            FontWeight = global::Avalonia.Media.FontWeight.SemiBold,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null),
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
        });
        toggle.Children.Add(labels);
        body.Children.Add(toggle);
        body.Children.Add(ModuleCardBits.HintText(WorkflowLocalizer.L("wf.module.action.webCrawl.latestOnlyHint"), 8));

        return body;
    }

    // MARK: 크롤용 주소

    private static Control UrlSection(ModuleEditScope ctx)
    {
        // The URL list is read once, and the count badge, the heading and one row per entry all
        // come from this snapshot.
        var urls = ctx.WebCrawlUrls;
        var body = new StackPanel { Spacing = 6 };

        var head = new DockPanel { LastChildFill = false };
        // The count badge is docked right and added only when the list is non-empty, so an empty
        // list shows the heading alone.
        if (urls.Count > 0)
        {
            var count = new TextBlock
            {
                Text = WorkflowLocalizer.L("common.countFormat", urls.Count),
                FontSize = 9,
                FontWeight = global::Avalonia.Media.FontWeight.Bold,
                Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null),
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
            };
            DockPanel.SetDock(count, global::Avalonia.Controls.Dock.Right);
            head.Children.Add(count);
        }
        // The heading depends on the mode: in search mode the URLs are labeled as additional,
        // otherwise as the addresses to crawl.
        head.Children.Add(ModuleCardBits.SectionHead("globe", WorkflowLocalizer.L(ctx.WebCrawlIsSearch
            ? "wf.module.action.webCrawl.additionalUrl"
            : "wf.module.action.webCrawl.crawlUrl")));
        body.Children.Add(head);

        // 입력줄 — 우측 + 버튼
        var inputRow = new DockPanel { LastChildFill = true };
        // The box is not bound to scope state. Its text lives only in this control, and commit
        // reads it from there.
        var box = DataNodeInput.Attach(ModuleCardBits.Field(new TextBox()));
        box.Watermark = "https://";
        var addIcon = new SymbolIcon
        {
            Symbol = "plus.circle.fill", PointSize = 14, FallbackSize = 16,
            Weight = Lanrera.Avalonia.Platform.SymbolWeight.Regular,
            Brush = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null)
        };
        // commit ignores empty or whitespace-only text. Otherwise it passes box.Text as typed,
        // untrimmed, to AddWebCrawlUrl and does not clear the box itself.
        void commit()
        {
            if (!string.IsNullOrWhiteSpace(box.Text))
            {
                ctx.AddWebCrawlUrl(box.Text);
            }
        }
        // syncAdd repeats commit's blank check to dim the plus icon: "   " gives opacity 0.3 and
        // "x" gives 1.
        void syncAdd()
        {
            addIcon.Opacity = string.IsNullOrWhiteSpace(box.Text) ? 0.3 : 1;
        }
        var addButton = PlainIconButton(addIcon, commit);
        addButton.Margin = new global::Avalonia.Thickness(4, 0, 0, 0);
        box.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.TextProperty)
            {
                syncAdd();
            }
        };
        // Enter goes to the same commit as the plus button, so both paths skip blank text in the
        // same way.
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                commit();
            }
        };
        // This call runs once before any typing so the icon starts at the right opacity; the
        // PropertyChanged hook only covers later text changes.
        syncAdd();
        DockPanel.SetDock(addButton, global::Avalonia.Controls.Dock.Right);
        // The docked button must be added before the box. With LastChildFill true the last child
        // takes the remaining width, so reversing the order would stretch the button instead of
        // the box.
        inputRow.Children.Add(addButton);
        inputRow.Children.Add(box);
        body.Children.Add(inputRow);

        // Rows follow list order, and each gets its index, which UrlRow uses both for the 1-based
        // label and for removal.
        for (var index = 0; index < urls.Count; index++)
        {
            body.Children.Add(UrlRow(ctx, index, urls[index]));
        }

        return body;
    }

    private static Control UrlRow(ModuleEditScope ctx, int index, string url)
    {
        // The remove action uses the index as of this build, so RemoveWebCrawlUrlAt targets the
        // position this row showed when the card was made.
        var captured = index;
        var row = new DockPanel { LastChildFill = true, Margin = new global::Avalonia.Thickness(6, 3, 6, 3) };
        var remove = PlainIconButton(new SymbolIcon
        {
            Symbol = "xmark", PointSize = 7, FallbackSize = 9, Weight = Lanrera.Avalonia.Platform.SymbolWeight.Bold,
            Brush = ModuleCardBits.Fade(NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null), 0.4)
        }, () => ctx.RemoveWebCrawlUrlAt(captured));
        // Children are added in this order: the remove button docked right, the number docked
        // left, then the URL last. Being last, the URL fills the middle and trims with an ellipsis
        // when too long.
        DockPanel.SetDock(remove, global::Avalonia.Controls.Dock.Right);
        row.Children.Add(remove);

        // 순번(1·2·3) → URL
        var number = new TextBlock
        {
            Text = (index + 1).ToString(),
            FontSize = 8,
            FontWeight = global::Avalonia.Media.FontWeight.Bold,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush", null),
            Margin = new global::Avalonia.Thickness(0, 0, 5, 0),
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
        };
        // The label shows index + 1, so the entry at index 0 reads "1".
        DockPanel.SetDock(number, global::Avalonia.Controls.Dock.Left);
        row.Children.Add(number);

        row.Children.Add(new TextBlock
        {
            Text = url,
            FontSize = 9,
            FontFamily = NodeSettingsBuilder.Mono,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemLabelBrush", null),
            TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
        });

        return row;
    }

    // MARK: AI 판단 기준

    private static Control AiPromptSection(ModuleEditScope ctx)
    {
        var body = new StackPanel { Spacing = 5 };
        body.Children.Add(ModuleCardBits.SectionHead("sparkles", WorkflowLocalizer.L("wf.module.action.webCrawl.aiSearchInstruction")));
        // The instruction box starts from the current prompt and commits through MultilineCommit
        // to SetWebCrawlAiPrompt.
        var box = ModuleCardBits.Field(
            NodeSettingsBuilder.MultilineCommit(
                ctx.WebCrawlAiPrompt, ctx.SetWebCrawlAiPrompt, 50,
                WorkflowLocalizer.L("wf.module.action.webCrawl.aiSearchPlaceholder")),
            10, 0.12, (10, 8, 7, 0.3));
        body.Children.Add(box);
        return body;
    }

    /// <summary>카드 안에서 제스처를 삼키는 배경 없는 아이콘 버튼(입력줄·삭제).</summary>
    private static Control PlainIconButton(Control icon, Action onClick)
    {
        // The transparent background makes the area around the glyph hit-testable; with a null
        // background, presses in the gaps would pass through.
        var button = new Border
        {
            Background = Brushes.Transparent,
            Cursor = NodeSettingsBuilder.Hand,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            Child = icon
        };
        // Only left-button presses are acted on. Other buttons return unhandled and keep bubbling.
        // A left press is marked handled before onClick runs, so outer handlers that skip handled
        // events do not see it.
        button.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(button).Properties.IsLeftButtonPressed)
            {
                return;
            }
            e.Handled = true;
            onClick();
        };
        // Releases from any button are marked handled, so the paired release does not reach outer
        // handlers either.
        button.PointerReleased += static (_, e) => e.Handled = true;
        return button;
    }
}
