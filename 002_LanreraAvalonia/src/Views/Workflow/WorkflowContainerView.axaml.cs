/*
 * Hosts a workflow screen driven by a container view model taken from DataContext. The constructor
 * sets row templates for the four sidebar lists, localizes text and subscribes to lifecycle, size
 * and chat-close events. Each DataContext change runs HookVm, which moves the host, chat and
 * conversation subscriptions from the previous view model to the new one, binds the chat panel to
 * the chat view model and rebuilds the view.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Theme;
using Lanrera.Avalonia.Views.Workflow.ChatUI;
using Lanrera.Windows.Views.Workflow;
using Lanrera.Windows.Views.Workflow.ViewModels;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Mcp;
using Avalonia;
using Avalonia.Threading;

namespace Lanrera.Avalonia.Views.Workflow;

/// <summary>
/// 워크플로우 컨테이너 뷰. 좌측 사이드바(대화 / 워크플로우 탭), 탑바(캔버스·데이터베이스·문서 뷰 탭 +
/// 실행 버튼), 콘텐츠 영역, 그리고 크기 조절이 가능한 우측 채팅 사이드바로 구성된 단일 화면입니다.
/// </summary>
public partial class WorkflowContainerView : UserControl
{
    /// <summary>채팅 사이드바 폭 기본값.</summary>
    private const double DefaultChatWidth = 360;

    /// <summary>채팅 사이드바 최소 폭.</summary>
    private const double ChatMinWidth = 280;

    /// <summary>채팅 사이드바 기본 최대 폭.</summary>
    private const double ChatMaxWidth = 720;

    /// <summary>채팅 분할선 히트 영역 폭.</summary>
    private const double ChatDividerHit = 12;

    /// <summary>캔버스 최소 폭.</summary>
    private const double CanvasMinWidth = 360;

    private enum SidebarTab
    {
        Conversations,
        Workflows,
    }

    private enum MainTab
    {
        Canvas,
        Database,
        Documents,
    }

    private SidebarTab _sidebarTab = SidebarTab.Conversations;
    private MainTab _mainTab = MainTab.Canvas;
    private bool _isChatOpen;
    private bool _isRunning;

    private bool _chatResizing;
    private double _chatResizeStartX;
    private double _chatResizeStartWidth;
    private bool _chatResizeHovering;

    private Lanrera.Windows.Views.Workflow.WorkflowContainerViewModel? _vm;

    private DispatcherTimer? _bannerTimer;

    /// <summary>홈 대시보드 콘텐츠 최소 폭.</summary>
    private const double HomeMinContentWidth = 660;

    private McpAgentScreenState? _agentScreenState;
    private McpAgentScreen? _renderedAgentScreen;
    /// <summary>
    /// Static, so one value is shared by every instance of this view rather than held per control.
    /// </summary>
    private static McpAgentScreenState? _agentScreenCacheOwner;

    private int _sidebarFadeSeq;

    private int _chatAnimSeq;
    private bool _chatAnimating;

    private readonly WorkflowRenameSession _rename = new WorkflowRenameSession();

    /// <summary>
    /// Column 2 of RootGrid is taken to be the chat column and column 3 its divider, so reordering
    /// the grid's columns in markup would make these properties return the wrong columns.
    /// </summary>
    private ColumnDefinition ChatColumn => RootGrid.ColumnDefinitions[2];

    private ColumnDefinition ChatDividerColumn => RootGrid.ColumnDefinitions[3];

    private WorkflowViewModel? Host => _vm?.Host;

    private WorkflowAIChatViewModel? Chat => _vm?.Chat;

    public WorkflowContainerView()
    {
        InitializeComponent();
        // The sidebar lists draw their rows with the row builders.
        WorkflowsListPanel.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildWorkflowRow());
        // The two conversation lists each get their own template instance, while the workflow and
        // archived templates ignore the bound item and build a fresh row each time.
        WorkflowConvList.ItemTemplate = CreateConversationEntryTemplate();
        IndependentList.ItemTemplate = CreateConversationEntryTemplate();
        ArchivedList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildArchivedConversationRow());
        LocalizeStaticStrings();
        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        SizeChanged += OnRootSizeChanged;
        // The close request from the chat panel goes through SetChatOpen with false.
        ChatPanel.CloseRequested += () => SetChatOpen(false, true);
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        HookVm();
    }

    private void HookVm()
    {
        // The previous model's events hold references to this view's handlers, so leaving them
        // attached would keep the view reachable and let the old model's updates still reach it.
        if (_vm is not null)
        {
            _vm.Host.PropertyChanged -= OnHostPropertyChanged;
            _vm.Host.Workflows.CollectionChanged -= OnWorkflowsChanged;
            _vm.Chat.PropertyChanged -= OnChatPropertyChanged;
            _vm.Conversations.Conversations.CollectionChanged -= OnConversationsChanged;
        }

        // The "as" cast gives null when DataContext is null or another type, and then no handlers
        // are attached.
        _vm = DataContext as Lanrera.Windows.Views.Workflow.WorkflowContainerViewModel;

        if (_vm is not null)
        {
            _vm.Host.PropertyChanged += OnHostPropertyChanged;
            _vm.Host.Workflows.CollectionChanged += OnWorkflowsChanged;
            _vm.Chat.PropertyChanged += OnChatPropertyChanged;
            _vm.Conversations.Conversations.CollectionChanged += OnConversationsChanged;
            // 채팅 패널은 VM 의 채팅 ViewModel 을 데이터 컨텍스트로 사용.
            ChatPanel.DataContext = _vm.Chat;
            // SelectedWorkflow may be null, in which case a null name is passed to the header.
            ChatPanel.SetHeaderTitle(_vm.Host.SelectedWorkflow?.Name);
        }

        // Runs whether or not a view model was found, so the view is rebuilt on every DataContext
        // change.
        RebuildAll();
    }
}
