using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Theme;
using Lanrera.Avalonia.Views;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Services;
using Lanrera.Windows.NetworkCanvas;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Mcp;
using Lanrera.Windows.Views.Workflow;
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.Views.Workflow.ViewModels;
using Serilog;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Avalonia.Views.Workflow;

/// <summary>
/// The redesigned workflow mode container — Avalonia port of the three Windows
/// `WorkflowContainer*` shells (Chat / Canvas / Database · Documents), which the
/// upstream commit merges into this single view mode.
/// </summary>
public partial class WorkflowContainerView : UserControl
{
    /// <summary>
    /// The user-chosen width of the Assistant (chat) column, in device-independent
    /// pixels.
    ///
    /// <para>Dragging the chat column's inner edge sets this; it persists across
    /// launches, so the layout is remembered exactly as the user left it.</para>
    ///
    /// <para>Remembered once and shared by every workflow — the chat is an
    /// engine-wide surface, so there is one pane width, not one per workflow
    /// (see <see cref="LoadStoredChatWidth"/>).</para>
    /// </summary>
    private double _chatWidth;

    /// <summary>
    /// The views the agent's screens show, keyed by screen.
    /// </summary>
    private static readonly Dictionary<McpAgentScreen, UserControl> AgentScreenViews = new();

    private static readonly SwiftUISpring SidebarSpring = new(0.3, 0.85);
    private static readonly SwiftUISpring ChatSpring = new(0.3, 0.85);

    private static readonly string ChatWidthPath = Path.Combine(AppDataFolder.Root, "workflow-chat.json");

    /// <summary>
    /// Set when the tutorial asks for the agent intro; consumed once a view is loaded.
    /// </summary>
    private static bool _agentIntroPending;

    static WorkflowContainerView()
    {
        // The tutorial may request the agent intro before any container exists; latch
        // the request so the next load shows it.
        try
        {
            CanvasTutorialStateManager.Shared.NextTutorialRequested += () => _agentIntroPending = true;
        }
        catch (System.Exception ex)
        {
            Log.Debug("[워크플로/컨테이너] 튜토리얼 다음 단계 구독 실패 — 래치 없이 뜬다 code={Code}", ex.GetType().Name);
        }
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        ApplyRunOnceChrome(_isRunning);
        UpdateChatResizeChrome();

        // The chat pane opens onto a blank "start a conversation" page, so it must come up
        // collapsed — the container's whole point is that a workflow gets the full width.
        // Writing it here needs `animate: false`: an animated collapse would first *open*
        // the column and then close it, a visible flash on every conversation switch.
        _chatWidth = LoadStoredChatWidth();
        SetChatOpen(open: Chat?.CurrentConversationId != null, animate: false);

        // The column width depends on this view's own width, known only once the
        // visual tree is built, i.e. here (see ReclampChatColumn).
        Dispatcher.UIThread.Post(ReclampChatColumn, DispatcherPriority.Loaded);
        RebuildAll();

        // M-T3 (D13 / 단계3): 탭 단계에서 미뤄둔 에이전트 튜토리얼 화면 핸드오프 —
        // agent=... 액션 소비를 hook한다.
        HookAgentScreen();

        // Agent tutorial 핸드오프: 자식 뷰가 존재하는 지금 대기 요청을 소비한다.
        // 본 뷰는 Show 시 항상 새로 생성되므로, 영구 구독을 해제한 뒤 다시 건다
        // — 그렇지 않으면 재진입할 때마다 핸들러가 하나씩 쌓여 핸드오프가 중복 큐잉된다.
        CanvasTutorialStateManager.Shared.NextTutorialRequested -= OnAgentIntroRequested;
        CanvasTutorialStateManager.Shared.NextTutorialRequested += OnAgentIntroRequested;
        ConsumePendingAgentIntro();

        // Detect a first-ever / empty database (workflow 1385 parity).
        WorkflowFirstEntrySync.Check();

        // M-T6 chat command coverage: wire Host's AgentNavigateRequested ->
        // SpotlightSelect/SwitchTab -> container
        if (Host is { } h)
        {
            h.AgentNavigateRequested -= OnAgentNavigateRequested;
            h.AgentNavigateRequested += OnAgentNavigateRequested;
            h.AgentSwitchTabRequested -= OnAgentSwitchTabRequested;
            h.AgentSwitchTabRequested += OnAgentSwitchTabRequested;
        }

        AddDebugPanelButton();

        // 언어 변경 구독 — 정적 라벨을 다시 칠하고, 재빌드로 아바타/레이블을 바꾼다.
        var lm = InsightLocalizer.Manager;
        if (lm != null)
        {
            lm.LanguageDidChange -= OnLanguageDidChange;
            lm.LanguageDidChange += OnLanguageDidChange;
        }
    }

    /// <summary>
    /// Reconciles every localized label with the now-active language's strings and
    /// rebuilds the code-built rows.
    /// </summary>
    private void OnLanguageDidChange(object? sender, System.EventArgs e) =>
        Dispatcher.UIThread.Post(() =>
        {
            LocalizeStaticStrings();
            RebuildAll();
        });

    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        CanvasTutorialStateManager.Shared.NextTutorialRequested -= OnAgentIntroRequested;
        var lm = InsightLocalizer.Manager;
        if (lm != null) lm.LanguageDidChange -= OnLanguageDidChange;
        if (_vm != null)
        {
            _vm.Host.PropertyChanged -= OnHostPropertyChanged;
            _vm.Host.Workflows.CollectionChanged -= OnWorkflowsChanged;
            _vm.Chat.PropertyChanged -= OnChatPropertyChanged;
            _vm.Conversations.Conversations.CollectionChanged -= OnConversationsChanged;
            _vm.Host.AgentNavigateRequested -= OnAgentNavigateRequested;
            _vm.Host.AgentSwitchTabRequested -= OnAgentSwitchTabRequested;
        }
        if (_agentScreenState != null)
            _agentScreenState.PropertyChanged -= OnAgentScreenStateChanged;

        _renderedAgentScreen = null;

        _bannerTimer?.Stop();
        _bannerTimer = null;
    }

    private void RebuildAll()
    {
        UpdateSidebarTabs();
        RebuildConversations();
        RebuildWorkflows();
        UpdateMainContent();
        UpdateTopBar();
    }

    // ----- agent tutorial intro ----------------------------------------------

    private void OnAgentIntroRequested()
    {
        _agentIntroPending = true;
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(OnAgentIntroRequested);
            return;
        }
        ConsumePendingAgentIntro();
    }

    private void ConsumePendingAgentIntro()
    {
        if (!_agentIntroPending) return;
        _agentIntroPending = false;
        ShowAgentIntroOverlay();
    }

    /// <summary>
    /// Fades and scales the agent intro overlay in (0.95 → 1 over 0.3 s, ease-out).
    /// </summary>
    private void ShowAgentIntroOverlay()
    {
        var host = AgentIntroOverlayHost;
        host.Transitions = null;
        host.Opacity = 0;
        host.RenderTransform = TransformOperations.Parse("scale(0.95)");
        host.IsVisible = true;

        var easing = new SplineEasing(new KeySpline(0, 0, 0.58, 1));
        host.Transitions = new Transitions
        {
            new DoubleTransition
            {
                Property = Visual.OpacityProperty,
                Duration = System.TimeSpan.FromSeconds(0.3),
                Easing = easing,
            },
            new TransformOperationsTransition
            {
                Property = Visual.RenderTransformProperty,
                Duration = System.TimeSpan.FromSeconds(0.3),
                Easing = easing,
            },
        };

        Dispatcher.UIThread.Post(() =>
        {
            host.Opacity = 1;
            host.RenderTransform = TransformOperations.Parse("scale(1)");
        }, DispatcherPriority.Render);
    }

    private void OnAgentIntroDismiss(object? sender, RoutedEventArgs e) => DismissAgentIntroOverlay();

    private void DismissAgentIntroOverlay()
    {
        var host = AgentIntroOverlayHost;
        host.Transitions = null;
        host.IsVisible = false;
        host.Opacity = 0;
        host.RenderTransform = TransformOperations.Parse("scale(0.95)");
    }

    private void AddDebugPanelButton()
    {
        // The top bar gets one button that opens the workflow debug log window; a reload finds it
        // already there.
        if (TopBar.Child is not DockPanel bar || bar.Children.OfType<Button>().Any(b => Equals(b.Tag, "debugPanel"))) return;
        var button = new Button
        {
            Tag = "debugPanel",
            Classes = { "plainBtn" },
            Margin = new Thickness(8, 0, 0, 0),
            Content = new SymbolIcon
            {
                Symbol = "ladybug",
                PointSize = 11,
                FallbackSize = 13,
                Brush = ResourceKeyBrushConverter.Lookup("LanreraNavSecondaryTextBrush"),
            },
        };
        ToolTip.SetTip(button, InsightLocalizer.L("wf.debug.title"));
        button.Click += (_, _) =>
        {
            var panel = new Editor.WorkflowDebugPanel();
            if (TopLevel.GetTopLevel(this) is Window owner) panel.Show(owner);
            else panel.Show();
        };
        DockPanel.SetDock(button, Dock.Right);
        bar.Children.Insert(0, button);
    }

    // ----- view model --------------------------------------------------------

    private void OnHostPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        _ = sender;
        // The Host mutates the workflow from a background coroutine; marshal the rebuild.
        Dispatcher.UIThread.Post(() =>
        {
            _rename.FollowSelection(Host?.SelectedWorkflow?.Id);
            switch (e.PropertyName)
            {
                case nameof(WorkflowViewModel.Workflows):
                case nameof(WorkflowViewModel.SelectedWorkflow):
                case nameof(WorkflowViewModel.IsRunning):
                    UpdateSidebarTabs();
                    RebuildWorkflows();
                    UpdateMainContent();
                    UpdateTopBar();
                    break;
            }
        });
    }

    private void OnChatPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        _ = sender;
        _ = e;
        Dispatcher.UIThread.Post(RebuildConversations);
    }

    /// <summary>
    /// Workflow-level mutations arrive through the collection, not the property graph.
    /// Count and Database eligibility must follow immediately, including the no-workflow
    /// Home dashboard.
    /// </summary>
    private void OnWorkflowsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        _ = sender;
        _ = e;
        Dispatcher.UIThread.Post(() =>
        {
            RebuildWorkflows();
            UpdateSidebarTabs();
            RefreshHomeIfShown();
        });
    }

    private bool _homeRefreshQueued;

    private void RefreshHomeIfShown()
    {
        // A burst of collection notifications (e.g. a database import fires one per
        // imported workflow) is coalesced into a single Home rebuild.
        //
        // Background priority, on purpose: this queue sits behind Normal-priority
        // work, so when imports are still arriving it keeps deferring and the
        // rebuild becomes the idle settle after activity stops.
        if (_homeRefreshQueued || !HomeDashboard.IsVisible)
            return;
        _homeRefreshQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            _homeRefreshQueued = false;
            // The user may have opened a workflow meanwhile — Home renders
            // only while nothing is selected.
            if (HomeDashboard.IsVisible && _vm != null)
                UpdateHome(_vm);
        }, DispatcherPriority.Background);
    }

    private void OnConversationsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        _ = sender;
        _ = e;
        Dispatcher.UIThread.Post(() =>
        {
            RebuildConversations();
            UpdateSidebarTabs();
        });
    }

    /// <summary>
    /// Resolves every localized static label against the active language's string table.
    /// </summary>
    private void LocalizeStaticStrings()
    {
        ToolTip.SetTip(RunResultClose, InsightLocalizer.L("common.close"));
        ConversationsTabLabel.Text = InsightLocalizer.L("wfc.sidebar.chat");             // <- 채팅
        WorkflowsTabLabel.Text = InsightLocalizer.L("wfc.sidebar.workflows");            // <- 워크플로우
        NewConversationLabel.Text = InsightLocalizer.L("wfc.newConversation");           // <- 새 대화
        NewWorkflowLabel.Text = InsightLocalizer.L("wfc.newWorkflow");                   // <- 새 워크플로우 추가
        IndependentSectionLabel.Text = InsightLocalizer.L("wfc.generalConv");            // <- 일반 대화
        WorkflowConvSectionLabel.Text = InsightLocalizer.L("wfc.workflowConv");          // <- 워크플로우 대화
        ConversationsEmptyTitle.Text = InsightLocalizer.L("wfc.noConversations");        // <- No conversations yet
        ConversationsEmptyHint.Text = InsightLocalizer.L("wfc.startConversation");       // <- Tap the chat button on any workflow to start
        RunOnceLabel.Text = InsightLocalizer.L("wfc.runOnce");
        ToolTip.SetTip(RunOnceButton, InsightLocalizer.L(""));                           // <- "워크플로우를 한 번 실행합니다"
        TabCanvasLabel.Text = InsightLocalizer.L("wf.tab.canvas");                       // <- 캔버스
        TabDatabaseLabel.Text = InsightLocalizer.L("wf.tab.database");                   // <- 데이터베이스
        TabDocumentsLabel.Text = InsightLocalizer.L("wf.tab.documents");                 // <- 문서
        ScrollHintText.Text = InsightLocalizer.L("wf.container.scrollHint");             // <- 드래그해서 둘러보기
        AskAiLabel.Text = InsightLocalizer.L("wfc.askAI");                               // <- AI에게 문의
        HomeTitle.Text = InsightLocalizer.L("");                     // <- 홈
        HomeStatTotalLabel.Text = InsightLocalizer.L("wfc.home.totalWorkflows");         // <- 전체 워크플로우
        HomeStatActiveLabel.Text = InsightLocalizer.L("wfc.home.active");                // <- 활성
        HomeStatRunsLabel.Text = InsightLocalizer.L("wfc.home.totalRuns");               // <- 총 실행
        HomeStatSuccessLabel.Text = InsightLocalizer.L("wfc.home.successRate");          // <- 성공률
        HomeStatFailLabel.Text = InsightLocalizer.L("wfc.home.failure");                 // <- 실패
        QuickNewWorkflowLabel.Text = InsightLocalizer.L("wfc.home.newWorkflow");         // <- 새 워크플로우 추가
        QuickDatabaseLabel.Text = InsightLocalizer.L("wf.tab.database");                 // <- 데이터베이스
        QuickDocumentsLabel.Text = InsightLocalizer.L("wfc.home.viewDocuments");         // <- 문서 보기
        RecentDatabasesTitle.Text = InsightLocalizer.L("");             // <- 최근 데이터베이스
        RecentDocumentsTitle.Text = InsightLocalizer.L("");             // <- 최근 문서
        RecentDatabasesEmpty.Text = InsightLocalizer.L("wf.settings.h47");               // "데이터베이스가 비어 있습니다."
        RecentDocumentsEmpty.Text = InsightLocalizer.L("agent.noDocuments");             // "문서가 없습니다."
        TabNotPortedTitle.Text = InsightLocalizer.L("wf.tab.database");                  // <- 데이터베이스
        TabNotPortedBody.Text = InsightLocalizer.L("app.preparing");                     // <- "준비 중입니다…"

        // 에이전트 튜토리얼 인트로 오버레이 — 기존 튜토리얼 로컬라이즈 키 재사용.
        AgentIntroTitle.Text = InsightLocalizer.L("network.tutorialAgentTitle");     // <- AI Company & MCP
        AgentIntroBody.Text = InsightLocalizer.L("network.tutorialAgentMessage");    // <- (2타입 안내)
        AgentIntroDismissLabel.Text = InsightLocalizer.L("network.tutorialBrowse");  // <- 둘러보기
    }

    private void OnSelectConversationsTab(object? sender, RoutedEventArgs e)
    {
        _sidebarTab = SidebarTab.Conversations;
        UpdateSidebarTabs();
    }

    /// <summary>
    /// M-T7 (T-4): Agent 커맨드 사이드바 레이블 핸들러
    /// selectWorkflowsTab 행위 미러
    /// </summary>
    private void OnSelectWorkflowsTab(object? sender, RoutedEventArgs e)
    {
        if (_sidebarTab == SidebarTab.Workflows)
        {
            // Tapping the already-active sidebar label opens the Home dashboard.
            Host?.DeselectWorkflow();
            _mainTab = MainTab.Canvas;
            UpdateMainContent();
            UpdateTopBar();
        }
        _sidebarTab = SidebarTab.Workflows;
        UpdateSidebarTabs();
    }

    private void UpdateSidebarTabs()
    {
        // The two sidebar labels share the selected-surface style via the "on" class.
        bool conversations = _sidebarTab == SidebarTab.Conversations;
        ConversationsTabBg.Classes.Set("on", conversations);
        WorkflowsTabBg.Classes.Set("on", !conversations);

        // The sidebar panel content switches with the tab selection: the incoming
        // panel crossfades in while the outgoing one is hidden. The tab label
        // highlight above never waits (it answers the click immediately).
        CrossFadeSidebar(conversations ? ConversationsTabContent : WorkflowsTabContent,
                         conversations ? WorkflowsTabContent : ConversationsTabContent);

        ConversationsCountText.Text = ((_vm?.ActiveConversationCount) ?? 0).ToString();
        WorkflowsCountText.Text = (Host?.Workflows.Count ?? 0).ToString();

        // Workflow-sidebar summary line: maintained totals, never a per-row
        // enumeration — see WorkflowViewModel.TotalExecutionCount.
        WfStatCount.Text = string.Format(InsightLocalizer.L("wfc.workflowCountFormat"), (Host?.Workflows.Count ?? 0));
        WfStatRuns.Text = string.Format(InsightLocalizer.L("wfc.executionCountFormat"), (Host?.TotalExecutionCount ?? 0));
    }

    private void OnToggleArchived(object? sender, RoutedEventArgs e)
    {
        var open = !ArchivedList.IsVisible;
        ArchivedList.IsVisible = open;
        // swap glyph AND fallback path together
        ArchivedChevron.Symbol = open ? "chevron.down" : "chevron.right";
        ArchivedChevron.FallbackData =
            this.TryFindResource(open ? "LanreraIcon.ChevronDown" : "LanreraIcon.ChevronRight", out var geo) && geo is Geometry g
                ? g : ArchivedChevron.FallbackData;
    }

    // ----- conversation sidebar rows -----------------------------------------

    private void RebuildConversations()
    {
        if (_vm == null) return;

        // Read once per change notification — the list bindings are one-way over
        // these snapshots, so no per-row recomputation.
        var independent = _vm.IndependentConversations;
        var workflow = _vm.WorkflowConversations;
        var archived = _vm.ArchivedConversations;

        IndependentList.ItemsSource = independent;
        WorkflowConvList.ItemsSource = workflow;
        ArchivedList.ItemsSource = archived;

        // The section label and its whole list rise and fall together, so an
        // emptied section never shows a bare header.
        IndependentSection.IsVisible = independent.Count > 0;
        WorkflowConvSection.IsVisible = workflow.Count > 0;
        ArchivedGroup.IsVisible = archived.Count > 0;

        // Archived row label keeps its count ("보관됨 (n)"); localized via wfc.archiveCountFormat.
        ArchivedHeaderLabel.Text = string.Format(InsightLocalizer.L("wfc.archiveCountFormat"), archived.Count);
        ConversationsEmpty.IsVisible = independent.Count == 0 && workflow.Count == 0 && archived.Count == 0;
    }

    // ----- workflow sidebar rows ---------------------------------------------

    private void RebuildWorkflows()
    {
        if (_vm == null) return;
        // Null-then-reassign forces the list to re-read the rows.
        WorkflowsListPanel.ItemsSource = null;
        WorkflowsListPanel.ItemsSource = _vm.SidebarRows;
        UpdateSidebarTabs();
        _rename.FollowSelection(Host?.SelectedWorkflow?.Id);
        if (_rename.EditingId != null) Dispatcher.UIThread.Post(RestoreRenameEditor, DispatcherPriority.Loaded);
    }

    private void OnConversationClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control c || c.Tag is not string id) return;
        _vm?.OpenConversation(id);
        SetChatOpen(true);
    }

    /// <summary>
    /// Right-click → archive / reopen the conversation.
    /// </summary>
    private void OnConversationArchiveMenu(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control c || c.Tag is not string id) return;
        _vm?.ToggleConversationArchived(id);
        RebuildConversations();
    }

    /// <summary>
    /// Right-click → Delete conversation.
    /// </summary>
    private void OnConversationDeleteMenu(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control c || c.Tag is not string id) return;
        _vm?.DeleteConversation(id);
        RebuildConversations();
    }

    private void OnNewConversation(object? sender, RoutedEventArgs e)
    {
        Chat?.StartUniversalConversation();
        SetChatOpen(true);
    }

    private void OnNewWorkflow(object? sender, RoutedEventArgs e) => Host?.CreateNewWorkflow();

    private void OnWorkflowRowClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control c || c.Tag is not string id) return;
        // Open the Assistant only when the selection says so, so the container
        // returns to its no-AI shape when AI is disabled.
        SetChatOpen(_vm?.SelectWorkflow(id) == true);
        _rename.FollowSelection(Host?.SelectedWorkflow?.Id);
    }

    /// <summary>
    /// Double-clicking the selected row's name starts an inline rename.
    /// </summary>
    private void OnWorkflowNamePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control c || c.Tag is not string id) return;
        // Only the primary button drives the rename flow.
        if (!e.GetCurrentPoint(c).Properties.IsLeftButtonPressed) return;

        var name = (c.DataContext as WorkflowContainerViewModel.WorkflowSidebarRow)?.Name;
        if (!_rename.OnNamePress(id, Host?.SelectedWorkflow?.Id, e.ClickCount, name)) return;

        e.Handled = true;
        RestoreRenameEditor();
    }

    /// <summary>
    /// Shows the inline editor for the row being renamed, over the static name.
    /// </summary>
    private void RestoreRenameEditor()
    {
        var editId = _rename.EditingId;
        if (editId == null) return;

        foreach (var box in WorkflowsListPanel.GetVisualDescendants().OfType<TextBox>()
                     .Where(b => ((StyledElement)b).Classes.Contains("wfNameEdit")))
        {
            var isEditing = Equals(box.Tag, editId);
            SetNameLabelHidden(box, isEditing);

            // Only the editing row's own editor opens, and only once — a fresh open
            // never re-shows over an editor that is already up.
            if (isEditing && !box.IsVisible)
            {
                box.Text = _rename.Draft;
                box.IsVisible = true;
                box.CaretIndex = box.Text?.Length ?? 0;
                box.Focus();
            }
        }
    }

    /// <summary>
    /// Hides (or restores) the static name on the same row as <paramref name="box"/>,
    /// via the host <see cref="Panel"/>. <see cref="Visual.Opacity"/>, not
    /// IsVisible - an edited row must keep its size.
    /// </summary>
    private static void SetNameLabelHidden(TextBox box, bool hidden)
    {
        if (box.Parent is not Panel host) return;
        foreach (var label in host.GetVisualDescendants().OfType<TextBlock>()
                     .Where(t => ((StyledElement)t).Classes.Contains("wfName")))
            label.Opacity = hidden ? 0 : 1;
    }

    private void OnWorkflowNameEditChanged(object? sender, TextChangedEventArgs e)
    {
        // Only the editing row's visible editor updates the draft.
        if (sender is TextBox box && box.IsVisible && box.Tag is string id && _rename.IsEditing(id))
            _rename.Draft = box.Text ?? string.Empty;
    }

    private void OnWorkflowNameEditKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is not TextBox box) return;
        if (e.Key == Key.Enter)
        {
            _rename.Draft = box.Text ?? string.Empty;
            var outcome = _rename.Commit(name => Host?.RenameSelectedWorkflow(name) == true);
            CloseNameEditor(box);
            if (outcome == RenameOutcome.Saved)
            {
                RebuildWorkflows();
                UpdateTopBar();
            }
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            _rename.Cancel();
            CloseNameEditor(box);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Dismisses a row's inline editor and puts the static name back.
    /// </summary>
    private static void CloseNameEditor(TextBox box)
    {
        box.IsVisible = false;
        SetNameLabelHidden(box, false);
    }

    /// <summary>
    /// The hover toggle: enables or disables the workflow.
    /// </summary>
    private void OnWorkflowToggle(object? sender, RoutedEventArgs e)
    {
        var id = (sender as Control)?.Tag as string;
        if (id != null) _vm?.ToggleEnabled(id);
    }

    /// <summary>
    /// The hover delete affordance.
    /// </summary>
    private void OnWorkflowDelete(object? sender, RoutedEventArgs e)
    {
        var id = (sender as Control)?.Tag as string;
        if (id != null) _vm?.DeleteWorkflow(id);
    }

    /// <summary>
    /// Right-click over a workflow row offers the two actions the hover buttons carry.
    /// </summary>
    private void OnWorkflowToggleMenu(object? sender, RoutedEventArgs e) => OnWorkflowToggle(sender, e);
    private void OnWorkflowDeleteMenu(object? sender, RoutedEventArgs e) => OnWorkflowDelete(sender, e);

    // ----- agent MCP → UI navigation (AI M-T7) ----------------------------------

    /// <summary>
    /// When the agent navigates into a workflow, both the main content and the sidebar list
    /// move to reflect the target.
    /// </summary>
    private void OnAgentNavigateRequested(string workflowId, string tab)
    {
        if (_vm is null || !_vm.NavigateFromAgent(workflowId)) return;

        // Follow the selection into the list, exactly as a click on the row would.
        _sidebarTab = SidebarTab.Workflows;
        _mainTab = tab switch
        {
            "database" => MainTab.Database,
            "documents" => MainTab.Documents,
            _ => MainTab.Canvas,
        };
        UpdateSidebarTabs();
        UpdateMainContent();
        UpdateTopBar();
    }

    /// <summary>
    /// Switches the main tab at the agent's request. An unknown tab name leaves the
    /// current tab as it is; when a selection had to be made, the sidebar goes back to
    /// Workflows.
    /// </summary>
    private void OnAgentSwitchTabRequested(string tab)
    {
        if (_vm is null) return;
        if (_vm.EnsureSelectionForAgentTab())
        {
            _sidebarTab = SidebarTab.Workflows;
            UpdateSidebarTabs();
        }
        if (tab switch
            {
                "canvas" => MainTab.Canvas,
                "database" => MainTab.Database,
                "documents" => MainTab.Documents,
                _ => (MainTab?)null,
            } is { } main)
            _mainTab = main;

        UpdateMainContent();
        UpdateTopBar();
    }

    /// <summary>The McpAgent tab-identifier naming for a main tab.</summary>
    private static string McpTabIdentifier(MainTab tab) => tab switch
    {
        MainTab.Database => "database",
        MainTab.Documents => "documents",
        _ => "canvas",
    };
}
