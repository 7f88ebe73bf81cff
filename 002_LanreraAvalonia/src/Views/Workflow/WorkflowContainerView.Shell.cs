/*
 * Runs the workflow container's shell. It switches the main area between the canvas, data and
 * documents tabs, and keeps the top bar's overflow arrows and hover scroll hint in step with its
 * scroll extent. It also fills the home dashboard, swaps in a cached agent screen view over the
 * main area when the shared agent-screen state names one, cross-fades sidebar panels, and opens
 * and resizes the right-hand chat panel, whose width is saved to a JSON file. The sidebar fade and
 * the chat animation each bump a sequence counter, so a newer run silences older frame callbacks,
 * and each has a one-shot timer that snaps to the final state if frames stop arriving.
 */
using System;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Lanrera.Avalonia.Views.Workflow.Views;
using Lanrera.Windows.Views.Workflow;
using Lanrera.Windows.Views.Workflow.ViewModels;

namespace Lanrera.Avalonia.Views.Workflow;

public partial class WorkflowContainerView
{
    // MARK: - 메인 영역 탭 (캔버스 · 데이터 · 문서)
    private void OnTabCanvas(object? sender, RoutedEventArgs e) { _mainTab = MainTab.Canvas; UpdateMainContent(); UpdateTopBar(); }
    private void OnTabDatabase(object? sender, RoutedEventArgs e) { _mainTab = MainTab.Database; UpdateMainContent(); UpdateTopBar(); }
    private void OnTabDocuments(object? sender, RoutedEventArgs e) { _mainTab = MainTab.Documents; UpdateMainContent(); UpdateTopBar(); }

    // 탭 소제목은 캔버스(워크플로우 에디터)에서만 — 데이터/문서 화면이 자체 제목·툴바를 쓰므로 중복 방지.
    // 캔버스 탭이어도 작업 중 워크플로우가 없으면 탭 행을 숨겨 홈만 보이게(prototype 정합).
    private void UpdateTopBar()
    {
        // The editor counts as open only while the host has a selected workflow; the title and the
        // run-once button follow that flag.
        var inEditor = Host?.SelectedWorkflow is not null;
        // The bar is hidden only when the canvas tab has no selected workflow. The data and
        // documents tabs always show it.
        TopBar.IsVisible = inEditor || _mainTab != MainTab.Canvas;
        TopBarTitle.Text = Host?.SelectedWorkflow?.Name ?? "";
        TopBarTitle.IsVisible = inEditor;
        RunOnceButton.IsVisible = inEditor;
        UpdateTabChrome();
        // 바 크기가 바뀌면 줄임 여부가 갈리므로 레이아웃 뒤에 오버플로 감지를 다시 돌림.
        Dispatcher.UIThread.Post(UpdateTopBarOverflow, DispatcherPriority.Loaded);
    }

    /// <summary>워크스페이스 세그먼트 — 활성 세그먼트만 밝게(LanreraPillOn 톤, Avalonia에선 on 클래스로 표현).</summary>
    private void UpdateTabChrome()
    {
        // Each segment gets the "on" class by comparing against _mainTab, so the active tab's
        // segment is lit.
        TabCanvasBg.Classes.Set("on", _mainTab == MainTab.Canvas);
        TabDatabaseBg.Classes.Set("on", _mainTab == MainTab.Database);
        TabDocumentsBg.Classes.Set("on", _mainTab == MainTab.Documents);
    }

    // MARK: - TopBar 오버플로 (좁은 폭에서 화살표로 스크롤 — 토큰 기반 커스텀 버튼; 시스템 스크롤바는 숨김)
    // 화살표는 오버플로 때만 자리를 차지하고 나머지 폭은 탭이 씀.
    // 가능 폭 = Extent − Viewport.
    private double TopBarScrollableWidth =>
        Math.Max(0, TopBarScroll.Extent.Width - TopBarScroll.Viewport.Width);

    /// <summary>
    /// A size change can start or end overflow, so it runs the full check. A scroll change only
    /// moves the offset, so refreshing the arrows is enough.
    /// </summary>
    private void OnTopBarSizeChanged(object? sender, SizeChangedEventArgs e) => UpdateTopBarOverflow();
    private void OnTopBarScrollChanged(object? sender, ScrollChangedEventArgs e) => UpdateTopBarArrows();

    // 바의 "두 상태" — 오버플로(펼쳐진 탭이 폭을 넘침)에서만 화살표가 존재·가용하고, 넘칠 때만 호버 힌트가 반응.
    private void UpdateTopBarOverflow()
    {
        // The named scroll viewer may not be assigned yet when early layout or deferred callbacks
        // fire, so nothing is touched until it exists.
        if (TopBarScroll is null) return;
        // A 1px threshold ignores subpixel leftovers. With an extent of 800.4 and a viewport of
        // 800, the 0.4px difference is not treated as overflow.
        var scrollable = TopBarScrollableWidth > 1;
        TopBarLeftArrow.IsVisible = scrollable;
        TopBarRightArrow.IsVisible = scrollable;
        // When overflow ends, any hint that is still showing is closed so it does not linger over
        // a bar that no longer scrolls.
        if (!scrollable) HideScrollHint();
        UpdateTopBarArrows();
    }

    /// <summary>화살표 가용 상태 — 이미 끝에 닿은 방향은 비가용(비활성·반투명). 오버플로 자체는 UpdateTopBarOverflow.</summary>
    private void UpdateTopBarArrows()
    {
        if (TopBarScroll is null) return;
        var offset = TopBarScroll.Offset.X;
        var scrollable = TopBarScrollableWidth;
        // With 300px of scrollable width, an offset of 0 disables the left arrow. An offset of
        // 299.5 disables the right arrow, because 299.5 < 299 is false.
        var canLeft = offset > 1;
        var canRight = offset < scrollable - 1; // 서브픽셀 경계 보정
        TopBarLeftArrow.IsEnabled = canLeft;
        TopBarLeftArrow.Opacity = canLeft ? 0.96 : 0.25;
        TopBarRightArrow.IsEnabled = canRight;
        TopBarRightArrow.Opacity = canRight ? 0.96 : 0.25;
    }

    // MARK: - 호버 힌트 ("좌우 스크롤" — 반투명 배지, 다크·라이트 토큰 자동 대응)
    private void ShowScrollHint(Control target, Point cursor, bool above)
    {
        // The placement target is reassigned only when it actually changes, since the same bar or
        // dashboard raises this on every pointer move.
        if (!ReferenceEquals(ScrollHintPopup.PlacementTarget, target)) ScrollHintPopup.PlacementTarget = target;
        // "above" picks the top-bar brush; the home dashboard uses its own brush.
        ScrollHintBadge.Background = ResourceKeyBrushConverter.Lookup(above ? "LanreraGlassScrollHintBrush" : "LanreraGlassScrollHintHomeBrush");
        // The badge sits 14px right of the cursor. It goes 26px above it for the top bar, or 14px
        // below it for the home dashboard.
        ScrollHintPopup.HorizontalOffset = cursor.X + 14;
        ScrollHintPopup.VerticalOffset = above ? cursor.Y - 26 : cursor.Y + 14;
        ScrollHintPopup.IsOpen = true;
    }

    private void HideScrollHint() => ScrollHintPopup.IsOpen = false;

    private void OnTopBarHoverMove(object? sender, PointerEventArgs e)
    {
        // 좁아서 실제로 넘칠 때만 — 넓은 바 위에서 커서 옆에 뜨지 않음
        if (TopBarScroll is null || TopBarScrollableWidth <= 1) { HideScrollHint(); return; }
        // The position is taken relative to TopBarScroll, which is also the popup's placement
        // target, so the offsets line up with the cursor.
        ShowScrollHint(TopBarScroll, e.GetPosition(TopBarScroll), above: true);
    }

    private void OnTopBarHoverLeave(object? sender, PointerEventArgs e) => HideScrollHint();

    // 홈 — 가로로 좁아진 홈(창 축소) 호버 시 스크롤 안내
    private void OnHomeHoverMove(object? sender, PointerEventArgs e)
    {
        // The hint appears only when the dashboard has shrunk below HomeMinContentWidth and its
        // content must be scrolled.
        if (HomeDashboard.Bounds.Width >= HomeMinContentWidth) { HideScrollHint(); return; }
        ShowScrollHint(HomeDashboard, e.GetPosition(HomeDashboard), above: false);
    }

    private void OnHomeHoverLeave(object? sender, PointerEventArgs e) => HideScrollHint();

    // MARK: - 탭 가로스크롤 화살표
    private void OnTopBarScrollLeft(object? sender, RoutedEventArgs e) => StepTopBar(forward: false);
    private void OnTopBarScrollRight(object? sender, RoutedEventArgs e) => StepTopBar(forward: true);

    // 화살표 한 번 — 160px 한 단계 이동.
    private void StepTopBar(bool forward)
    {
        // With 300px scrollable, a forward step from 200 lands at min(360, 300) = 300. A backward
        // step from 100 lands at max(-60, 0) = 0.
        var current = TopBarScroll.Offset.X;
        var next = forward
            ? Math.Min(current + 160, TopBarScrollableWidth)
            : Math.Max(current - 160, 0);
        // Only the X offset changes; the vertical offset is carried over unchanged.
        TopBarScroll.Offset = new Vector(next, TopBarScroll.Offset.Y);
    }

    // MARK: - 메인 콘텐츠 갱신 (탭/선택에 따라 자식 뷰 교체)
    private void UpdateMainContent()
    {
        var vm = _vm;
        if (vm is null) return;
        // The view model is told which tab is active before the view is swapped, using the
        // identifier McpTabIdentifier maps from _mainTab.
        vm.ReportActiveTab(McpTabIdentifier(_mainTab)); // MCP 창: 활성 탭
        HideScrollHint(); // 전환 중 커서가 자리에 머물러도 힌트 잔상 방지
        switch (_mainTab)
        {
            case MainTab.Canvas:
                TabNotPortedNotice.IsVisible = false;
                var editor = Host?.ActiveEditor;
                if (editor is not null)
                {
                    // A new embedded editor view is built on each switch. Its WorkflowUpdated
                    // event reloads the host's workflow list.
                    var view = new WorkflowEditorEmbeddedView(editor);
                    view.WorkflowUpdated += () => Host?.LoadWorkflows();
                    MainContentHost.Content = view;
                    MainContentHost.IsVisible = true;
                    HomeDashboard.IsVisible = false;
                }
                else
                {
                    // With no active editor, the content host is emptied and hidden, and the home
                    // dashboard is refreshed before it is made visible.
                    MainContentHost.Content = null;
                    MainContentHost.IsVisible = false;
                    UpdateHome(vm);
                    HomeDashboard.IsVisible = true;
                }
                break;
            case MainTab.Database:
                TabNotPortedNotice.IsVisible = false;
                HomeDashboard.IsVisible = false;
                // The data and documents tabs each get a fresh view and view model on every
                // switch, so no state carries over between visits.
                MainContentHost.Content = new WorkflowDatabaseView(vm.BuildDatabaseViewModel());
                MainContentHost.IsVisible = true;
                break;
            case MainTab.Documents:
                TabNotPortedNotice.IsVisible = false;
                HomeDashboard.IsVisible = false;
                MainContentHost.Content = new WorkflowDocumentsView(vm.BuildDocumentsViewModel());
                MainContentHost.IsVisible = true;
                break;
            // Any other tab value falls back to a localized placeholder notice and hides both the
            // content host and the home dashboard.
            default:
                MainContentHost.Content = null;
                MainContentHost.IsVisible = false;
                HomeDashboard.IsVisible = false;
                TabNotPortedTitle.Text = Lanrera.Windows.Insights.InsightLocalizer.L("wf.tab.documents");
                TabNotPortedBody.Text = Lanrera.Windows.Insights.InsightLocalizer.L("app.preparing");
                TabNotPortedNotice.IsVisible = true;
                break;
        }
    }

    private void UpdateHome(WorkflowContainerViewModel vm)
    {
        var stats = vm.Home;
        // The summary shows the workflow count and the total execution count, and uses 0 for both
        // when Host is null.
        HomeSummary.Text = string.Format(Lanrera.Windows.Insights.InsightLocalizer.L("wfc.homeSummaryFormat"), Host?.Workflows.Count ?? 0, Host?.TotalExecutionCount ?? 0);
        HomeStatTotal.Text = stats.Total.ToString();
        HomeStatActive.Text = stats.Active.ToString();
        HomeStatRuns.Text = stats.TotalRuns.ToString();
        HomeStatSuccess.Text = stats.SuccessRate;
        HomeStatFail.Text = stats.Failures.ToString();
        // The "fail" class is set only when there is at least one failure.
        HomeStatFailIcon.Classes.Set("fail", stats.Failures > 0);
        // 최근 데이터/문서 카드 — 제목(name/title)은 번역 대상이 아니라 현지화 건드리지 않음.
        var recentData = vm.RecentDataSheets;
        var recentDocs = vm.RecentDocuments;
        RecentDatabasesList.ItemsSource = recentData;
        RecentDocumentsList.ItemsSource = recentDocs;
        // For each card, the list and its empty placeholder are mutually exclusive, chosen by
        // whether the collection has any items.
        RecentDatabasesList.IsVisible = recentData.Count > 0;
        RecentDocumentsList.IsVisible = recentDocs.Count > 0;
        RecentDatabasesEmpty.IsVisible = recentData.Count == 0;
        RecentDocumentsEmpty.IsVisible = recentDocs.Count == 0;
    }

    private void OnAskAI(object? sender, RoutedEventArgs e)
    {
        // "AI 도우미" 카드 — 범용 대화를 시작하고 채팅 패널을 연다.
        Chat?.StartUniversalConversation();
        // The chat panel opens with animation after the conversation starts; if it was already
        // open, SetChatOpen just snaps to the same state.
        SetChatOpen(true, animate: true);
    }
    private void OnQuickNewWorkflow(object? sender, RoutedEventArgs e)
    {
        Host?.CreateNewWorkflow();
        _sidebarTab = SidebarTab.Workflows;
        // After creating a workflow, the sidebar switches to its workflows tab so the new entry is
        // in view.
        UpdateSidebarTabs();
    }
    /// <summary>
    /// Quick actions go through the tab handlers, so the tab state, the content and the top bar all
    /// update in one place.
    /// </summary>
    private void OnQuickDatabase(object? sender, RoutedEventArgs e) => OnTabDatabase(sender, e);
    private void OnQuickDocuments(object? sender, RoutedEventArgs e) => OnTabDocuments(sender, e);
    private void OnRecentDatabasesViewAll(object? sender, RoutedEventArgs e) => OnTabDatabase(sender, e);
    private void OnRecentDocumentsViewAll(object? sender, RoutedEventArgs e) => OnTabDocuments(sender, e);

    // MARK: - MCP 화면 전환 (홈 화면을 AI 전용 화면으로 대체)
    private void HookAgentScreen()
    {
        // The state is resolved from AppServices only while the field is still null. If no
        // instance is registered, nothing is hooked.
        _agentScreenState ??= Lanrera.Windows.ViewModels.AppServices.Get<Lanrera.Windows.WorkflowEngine.Mcp.McpAgentScreenState>();
        if (_agentScreenState is null) return;
        EnsureAgentScreenCacheHook(_agentScreenState);
        // Removing the handler before adding it keeps repeated hook calls from stacking duplicate
        // subscriptions.
        _agentScreenState.PropertyChanged -= OnAgentScreenStateChanged;
        _agentScreenState.PropertyChanged += OnAgentScreenStateChanged;
        UpdateAgentScreen();
    }

    private void OnAgentScreenStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(Lanrera.Windows.WorkflowEngine.Mcp.McpAgentScreenState.Screen)) return;
        // PropertyChanged may be raised off the UI thread, so the update is posted to the
        // dispatcher in that case.
        if (!Dispatcher.UIThread.CheckAccess()) { Dispatcher.UIThread.Post(UpdateAgentScreen); return; }
        UpdateAgentScreen();
    }

    /// <summary>AI 화면 표시 — 화면 종류별 뷰는 캐시해 재사용.</summary>
    private void UpdateAgentScreen()
    {
        var screen = _agentScreenState?.Screen;
        // A null Screen, or a screen with no matching view, both yield no view and take the
        // restore path below.
        var view = screen is { } current ? ResolveAgentScreenView(current) : null;
        if (view is null)
        {
            // When nothing is rendered and the host is already empty, the method returns without
            // touching visibility.
            if (_renderedAgentScreen is null && AgentScreenHost.Content is null) return;
            _renderedAgentScreen = null;
            AgentScreenHost.Content = null;
            AgentScreenHost.IsVisible = false;
            // Clearing the overlay brings back the normal main area.
            MainAreaDock.IsVisible = true;
            return;
        }
        // 캐시된 뷰는 이전 부모에 남아 있을 수 있음 — 부모가 아직 있으면 대입이 예외
        if (!ReferenceEquals(AgentScreenHost.Content, view))
        {
            DetachFromLogicalParent(view);
            AgentScreenHost.Content = view;
        }
        // The overlay replaces the main area completely while an agent screen is active.
        _renderedAgentScreen = screen;
        AgentScreenHost.IsVisible = true;
        MainAreaDock.IsVisible = false;
    }

    private UserControl? ResolveAgentScreenView(Lanrera.Windows.WorkflowEngine.Mcp.McpAgentScreen screen)
    {
        var state = _agentScreenState;
        if (state is null) return null;
        // The cache is bound to the current state before lookup, so views built for an earlier
        // state instance are never returned.
        EnsureAgentScreenCacheHook(state);
        // A cached view is returned as-is, so its controls and contents survive switching between
        // screens.
        if (AgentScreenViews.TryGetValue(screen, out var cached)) return cached;
        // Only ComposeReview and MailFinder have views; every other screen value yields null,
        // meaning no overlay.
        UserControl? view = screen switch
        {
            Lanrera.Windows.WorkflowEngine.Mcp.McpAgentScreen.ComposeReview => new AgentComposeReviewView(state),
            Lanrera.Windows.WorkflowEngine.Mcp.McpAgentScreen.MailFinder => new AgentMailFinderView(state),
            _ => null,
        };
        // A null result is not cached, so an unmapped screen is resolved again the next time it is
        // asked for.
        if (view is not null) AgentScreenViews[screen] = view;
        return view;
    }

    /// <summary>뷰 캐시 소유자 연결 — Screen이 null이 되면 캐시한 뷰 전부 폐기.</summary>
    private static void EnsureAgentScreenCacheHook(Lanrera.Windows.WorkflowEngine.Mcp.McpAgentScreenState state)
    {
        // The cache belongs to one state instance. Switching owners unsubscribes the old one and
        // drops every cached view before subscribing the new one.
        if (ReferenceEquals(_agentScreenCacheOwner, state)) return;
        if (_agentScreenCacheOwner is not null) _agentScreenCacheOwner.PropertyChanged -= OnAgentScreenCacheInvalidate;
        ClearAgentScreenViewCache();
        _agentScreenCacheOwner = state;
        state.PropertyChanged += OnAgentScreenCacheInvalidate;
    }

    private static void OnAgentScreenCacheInvalidate(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(Lanrera.Windows.WorkflowEngine.Mcp.McpAgentScreenState.Screen)) return;
        // The cache is kept while Screen has a value; it is cleared when Screen becomes null.
        if (sender is Lanrera.Windows.WorkflowEngine.Mcp.McpAgentScreenState { Screen: not null }) return;
        // The views are UI controls, so clearing them is marshalled to the UI thread.
        if (!Dispatcher.UIThread.CheckAccess()) { Dispatcher.UIThread.Post(ClearAgentScreenViewCache); return; }
        ClearAgentScreenViewCache();
    }

    private static void ClearAgentScreenViewCache()
    {
        // Each view is detached from its host before the dictionary is emptied, so a discarded
        // view is not left displayed.
        foreach (var view in AgentScreenViews.Values) DetachFromLogicalParent(view);
        AgentScreenViews.Clear();
    }

    /// <summary>다른 부모로 옮기기 전 현재 부모(ContentControl · 프레젠터 · 데코레이터 · 패널)에서 뷰를 떼어냄.</summary>
    private static void DetachFromLogicalParent(Control view)
    {
        // The view is removed only when its parent actually holds it as content or child. A panel
        // parent removes it from its children; any other parent type is left alone.
        switch (view.Parent)
        {
            case ContentControl c when ReferenceEquals(c.Content, view): c.Content = null; break;
            case ContentPresenter p when ReferenceEquals(p.Content, view): p.Content = null; break;
            case Decorator d when ReferenceEquals(d.Child, view): d.Child = null; break;
            case Panel panel: panel.Children.Remove(view); break;
        }
    }

    // MARK: - 사이드바 스왑 페이드 (mac barColumn cross-fade 아날로그)
    // 들어오는 패널을 아래에 두고 나가는 패널이 페이드아웃(교차 페이드). seq로 연타 시 이전 애니메이션 무효화.
    private void CrossFadeSidebar(Control incoming, Control outgoing)
    {
        // The top level supplies RequestAnimationFrame. Without one, the switch happens instantly.
        var top = TopLevel.GetTopLevel(this);
        // 이미 전환된 상태이거나 측정 불가면 애니메이션 없이 즉시 전환
        if ((incoming.IsVisible && !outgoing.IsVisible) || top is null || Bounds.Width <= 0)
        {
            // Bumping the sequence makes any fade still in flight stop on its next frame or timer
            // tick.
            _sidebarFadeSeq++;
            incoming.IsVisible = true; incoming.Opacity = 1; incoming.IsHitTestVisible = true;
            // The hidden panel's opacity and hit testing are reset so it appears correctly the
            // next time it is shown.
            outgoing.IsVisible = false; outgoing.Opacity = 1; outgoing.IsHitTestVisible = true;
            return;
        }

        var seq = ++_sidebarFadeSeq;
        // The fade starts from the current opacities, so a fade interrupted halfway continues from
        // there. A hidden panel counts as 0.
        var inFrom = incoming.IsVisible ? incoming.Opacity : 0;
        var outFrom = outgoing.IsVisible ? outgoing.Opacity : 0;

        incoming.IsVisible = true;
        incoming.IsHitTestVisible = true;
        incoming.Opacity = inFrom;
        outgoing.IsHitTestVisible = false; // 페이드아웃 중 클릭 무시

        var start = Stopwatch.GetTimestamp();
        var done = false;

        void Finish()
        {
            done = true;
            incoming.Opacity = 1;
            incoming.IsHitTestVisible = true;
            outgoing.IsVisible = false;
            outgoing.Opacity = 1;
            outgoing.IsHitTestVisible = true;
        }

        // 프레임이 멈춰도 정착 시간 뒤 최종 상태로 스냅
        DispatcherTimer.RunOnce(() =>
        {
            // The timer acts only if this fade is still the latest and has not already finished.
            if (seq != _sidebarFadeSeq || done) return;
            Finish();
        }, SidebarSpring.Settling + TimeSpan.FromMilliseconds(50));

        void OnFrame(TimeSpan _)
        {
            if (done || seq != _sidebarFadeSeq) return; // 더 새로운 페이드가 처리
            // Progress is elapsed seconds over the settling duration, capped at 1. With 0.3s
            // settling and 0.15s elapsed, t = 0.5: incoming goes from 0 to 0.5 and outgoing from 1
            // to 0.5.
            var t = Math.Min(1, (Stopwatch.GetTimestamp() - start) / (double)Stopwatch.Frequency / SidebarSpring.Settling.TotalSeconds);
            incoming.Opacity = inFrom + (1 - inFrom) * t;
            outgoing.Opacity = outFrom * (1 - t);
            if (t >= 1) { Finish(); return; }
            // Each frame schedules the next one until t reaches 1 or a newer fade takes over.
            top.RequestAnimationFrame(OnFrame);
        }
        top.RequestAnimationFrame(OnFrame);
    }

    // MARK: - 채팅 패널 (우측 펼침) + 폭 조절

    private void SetChatOpen(bool open, bool animate = true)
    {
        // 닫혀 있다가 열릴 때만 에디터 설정에 알림.
        if (open && !_isChatOpen) Lanrera.Windows.Views.Workflow.ViewModels.WorkflowEditorPrefs.NotifyChatOpened();
        // The change flag is captured before _isChatOpen is overwritten; an unchanged state is
        // never animated.
        var changed = open != _isChatOpen;
        _isChatOpen = open;
        // The opening target is clamped to the currently available room; closing collapses to 0.
        var target = open ? ClampChatWidth(_chatWidth) : 0;

        // 접힘 상태에서도 펼침 컨트롤이 풀폭 그리드 위로 비치지 않도록 0폭 + 구분선 숨김 (NSSplitView subview 닫힘 아날로그)
        ChatDividerColumn.Width = new GridLength(open ? ChatDividerHit : 0);
        ChatResizeDivider.IsVisible = open;

        // The method snaps instead of animating when animation is off, the state did not change,
        // the control has no width yet, or there is no top level.
        if (!animate || !changed || Bounds.Width <= 0 || TopLevel.GetTopLevel(this) is null)
        {
            // Bumping the sequence cancels an in-flight animation, so its frames cannot overwrite
            // the snapped width.
            _chatAnimSeq++;
            _chatAnimating = false;
            ChatColumn.Width = new GridLength(target);
            ChatPanel.Opacity = 1;
            ChatPanel.IsVisible = open;
            return;
        }

        AnimateChatColumn(target, open);
    }

    private void AnimateChatColumn(double target, bool opening)
    {
        var seq = ++_chatAnimSeq;
        _chatAnimating = true;
        // The animation starts from the column's current width, so reversing mid-animation
        // continues from the partial width.
        var from = ChatColumn.Width.Value;
        var start = Stopwatch.GetTimestamp();

        // This is reached only from SetChatOpen after it has checked that a top level exists.
        var top = TopLevel.GetTopLevel(this)!; // 위 가드에서 보장
        ChatPanel.IsVisible = true;  // 닫을 땐 최종 상태 invisible, 그 전엔 보이게
        if (opening) ChatPanel.Opacity = 0; // 여는 쪽만 페이드 인(닫히는 건 폭으로 전환)
        var done = false; // 전이 완주 여부 — 아니면 타이머가 최종 스냅

        void Finish()
        {
            done = true;
            _chatAnimating = false;
            ChatColumn.Width = new GridLength(target);
            ChatPanel.Opacity = 1;
            // When closing, the panel is hidden only here, once the column has reached 0.
            ChatPanel.IsVisible = opening;
        }

        DispatcherTimer.RunOnce(() =>
        {
            if (seq != _chatAnimSeq || done) return;
            Finish();
        }, ChatSpring.Settling + TimeSpan.FromMilliseconds(50));

        void OnFrame(TimeSpan _)
        {
            if (done || seq != _chatAnimSeq) return; // 새로운 애니메이션이 처리
            var t = Math.Min(1, (Stopwatch.GetTimestamp() - start) / (double)Stopwatch.Frequency / ChatSpring.Settling.TotalSeconds);
            // Width is interpolated linearly. Opening from 0 to 360 at t = 0.25 gives 90.
            ChatColumn.Width = new GridLength(from + (target - from) * t);
            if (opening) ChatPanel.Opacity = t;
            if (t >= 1) { Finish(); return; }
            top.RequestAnimationFrame(OnFrame);
        }
        top.RequestAnimationFrame(OnFrame);
    }

    // 가용 폭 상한 — 사이드바(240) + 구분선 + 메인 최소(360)를 뺀 나머지.
    private double ClampChatWidth(double proposed)
    {
        // The proposed width is first bounded to [ChatMinWidth, ChatMaxWidth]. Before layout,
        // there is no window width to measure against.
        var w = Math.Min(Math.Max(proposed, ChatMinWidth), ChatMaxWidth);
        if (Bounds.Width <= 0) return w;
        // With a width of 1000, the room left is 1000 - 240 - 1 - 360 = 399, minus ChatDividerHit.
        // It is floored at ChatMinWidth, so a narrow window still gets the minimum chat width.
        var avail = Math.Max(ChatMinWidth,
            Math.Min(ChatMaxWidth, Bounds.Width - 240 - 1 - ChatDividerHit - 360));
        return Math.Min(w, avail);
    }

    /// <summary>창 크기 변화 — 펼침 중엔 채팅 너비를 가용 범위로 바로 줄맞춤(전환 중엔 건너뜀, 폭 변화만).</summary>
    private void OnRootSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Only width changes affect the chat column's upper bound.
        if (e.WidthChanged) ReclampChatColumn();
    }

    private void ReclampChatColumn()
    {
        // While animating, the frame loop owns the column width, so reclamping would fight it. A
        // closed panel has nothing to fit.
        if (!_isChatOpen || Bounds.Width <= 0 || _chatAnimating) return;

        var clamped = ClampChatWidth(_chatWidth);
        // A difference under half a pixel is ignored, to avoid needless layout passes.
        if (Math.Abs(ChatColumn.Width.Value - clamped) < 0.5) return;
        // Only the column width shrinks; _chatWidth keeps the preferred width, so it comes back
        // when the window widens again.
        ChatColumn.Width = new GridLength(clamped);
    }

    private void OnChatResizeEnter(object? sender, PointerEventArgs e)
    {
        _chatResizeHovering = true;
        UpdateChatResizeChrome();
    }

    private void OnChatResizeLeave(object? sender, PointerEventArgs e)
    {
        _chatResizeHovering = false;
        UpdateChatResizeChrome();
    }

    private void UpdateChatResizeChrome()
    {
        // The divider is emphasized while hovered or while being dragged.
        var emphasized = _chatResizeHovering || _chatResizing;
        var accent = ResourceKeyBrushConverter.Lookup("LanreraAccentColorBrush");
        ChatResizeBar.Width = emphasized ? 3 : 1;
        ChatResizeBar.Background = emphasized
            ? (accent as ISolidColorBrush is { } ac ? new SolidColorBrush(ac.Color, 0.7) : accent)
            : ResourceKeyBrushConverter.Lookup("LanreraWorkspaceSeparatorBrush");
        ChatResizeGrip.Background = emphasized ? accent : ResourceKeyBrushConverter.Lookup("LanreraNavBackgroundBrush");
        // On the accent grip the dots are white; otherwise they use the secondary label color at
        // 55% alpha.
        var dotTint = emphasized ? Brushes.White : TintBrush("LanreraSystemSecondaryLabelBrush", 0.55);
        ChatGripDot1.Fill = dotTint;
        ChatGripDot2.Fill = dotTint;
        ChatGripDot3.Fill = dotTint;
    }

    private void OnChatResizeDown(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a resize.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;

        _chatResizing = true;
        // Grabbing the divider cancels an open or close animation and settles the panel at full
        // opacity.
        if (_chatAnimating)
        {
            _chatAnimSeq++;     // 진행 중 열기/닫기 무효화
            _chatAnimating = false;
            ChatPanel.Opacity = 1;
        }
        _chatResizeStartX = e.GetPosition(this).X;
        // The start pointer X and column width anchor the drag; each move is measured from them.
        _chatResizeStartWidth = ChatColumn.Width.Value;
        // Capturing the pointer keeps move and release events coming while the cursor leaves the
        // thin divider.
        e.Pointer.Capture(ChatResizeDivider);
        UpdateChatResizeChrome();
    }

    private void OnChatResizeMove(object? sender, PointerEventArgs e)
    {
        if (!_chatResizing) return;
        var dx = e.GetPosition(this).X - _chatResizeStartX;
        // The new width is the start width plus dx. Starting at 400 and moving 50px gives 450,
        // clamped to the allowed range.
        _chatWidth = ClampChatWidth(_chatResizeStartWidth + dx);
        ChatColumn.Width = new GridLength(_chatWidth);
    }

    private void OnChatResizeUp(object? sender, PointerReleasedEventArgs e)
    {
        if (!_chatResizing) return;
        _chatResizing = false;
        e.Pointer.Capture(null);
        UpdateChatResizeChrome();
        // The width is saved once, when the drag ends, rather than on every move.
        SaveStoredChatWidth();
    }

    private static double LoadStoredChatWidth()
    {
        try
        {
            if (System.IO.File.Exists(ChatWidthPath))
            {
                using var doc = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(ChatWidthPath));
                // Only a numeric ChatWidth inside [ChatMinWidth, ChatMaxWidth] is accepted;
                // anything else falls through to the default.
                if (doc.RootElement.TryGetProperty("ChatWidth", out var w) && w.TryGetDouble(out var v)
                    && v >= ChatMinWidth && v <= ChatMaxWidth)
                    return v;
            }
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged.
            Serilog.Log.Debug("[워크플로/컨테이너] 채팅 폭 읽기 실패 — 기본값 code={Code}", ex.GetType().Name);
        }  // 깨진 파일은 기본 폭으로, 진단은 코드만
        // 360 is used when the file is missing, out of range, or unreadable.
        return 360;
    }

    private void SaveStoredChatWidth()
    {
        try
        {
            var dir = System.IO.Path.GetDirectoryName(ChatWidthPath);
            // The parent directory is created first so the first save can succeed.
            if (dir is not null) System.IO.Directory.CreateDirectory(dir);
            // The anonymous object serializes to a ChatWidth property, the same name
            // LoadStoredChatWidth reads back.
            var json = System.Text.Json.JsonSerializer.Serialize(new { ChatWidth = _chatWidth });
            System.IO.File.WriteAllText(ChatWidthPath, json);
        }
        catch (Exception ex) { Serilog.Log.Debug("[워크플로/컨테이너] 채팅 폭 저장 실패 code={Code}", ex.GetType().Name); }
    }

    // MARK: - 바로 한번 실행 (실행 중 인라인 스피너 + 라벨 전환)

    // mac runOnceButtonChrome 대응 — 채움 ↔ 스피너 — 색은 토큰.
    private void ApplyRunOnceChrome(bool running)
    {
        // RunOnceChrome.For supplies the color keys, opacities, label key and flags for the idle
        // or running state.
        var chrome = RunOnceChrome.For(running);
        RunOnceBg.Background = TintBrush(chrome.FillKey, chrome.FillOpacity);
        var tint = TintBrush(chrome.TintKey, chrome.TintOpacity);
        RunOnceGlyph.Brush = tint;
        RunOnceLabel.Foreground = tint;
        RunOnceLabel.Text = Lanrera.Windows.Insights.InsightLocalizer.L(chrome.LabelKey);
        // The glyph and the spinner are mutually exclusive; the spinner also stops spinning when
        // it is hidden.
        RunOnceGlyph.IsVisible = !chrome.ShowSpinner;
        RunOnceSpinner.IsVisible = chrome.ShowSpinner;
        RunOnceSpinner.IsSpinning = chrome.ShowSpinner;
        RunOnceButton.IsEnabled = chrome.IsEnabled;
        // A disabled button is shown at half opacity.
        RunOnceButton.Opacity = chrome.IsEnabled ? 1.0 : 0.5;
    }

    /// <summary>의미 채널 토큰을 감쇠 비율 Opacity로 낮춘 틴트 — mac `.opacity()` 대체.</summary>
    private static IBrush TintBrush(string key, double opacity)
    {
        // Gray is the fallback when the resource is missing or is not a solid color brush.
        var color = (ResourceKeyBrushConverter.Lookup(key) as ISolidColorBrush)?.Color ?? Colors.Gray;
        return WithOpacity(color, opacity);
    }

    /// <summary>
    /// The opacity is multiplied into the alpha channel. Alpha 255 at 0.55 gives round(140.25) =
    /// 140, while the brush itself stays at opacity 1.
    /// </summary>
    private static SolidColorBrush WithOpacity(Color c, double opacity) =>
        new(Color.FromArgb((byte)Math.Round(c.A * opacity), c.R, c.G, c.B), 1);

    private async void OnRunOnce(object? sender, RoutedEventArgs e)
    {
        // _isRunning blocks a second run while the first is still being awaited.
        if (_isRunning || _vm is not { HasRunnableSelection: true } vm) return;  // 미선택 상태는 버튼 자체가 숨음 — 가드는 이중화

        _isRunning = true;
        // Any earlier result banner is dismissed before the new run starts.
        DismissRunResultBanner();
        ApplyRunOnceChrome(true);
        try
        {
            var outcome = await vm.RunSelectedOnceAsync();
            ShowRunResultBanner(outcome.Ok, outcome.FailureMessage);
        }
        finally
        {
            // The finally block restores the idle chrome and clears the running flag even if the
            // run throws.
            _isRunning = false;
            ApplyRunOnceChrome(false);
        }
    }
}
