/*
 * A UserControl that mirrors a WorkflowAIChatViewModel. It hooks the view-model's events when its
 * data context changes or when it loads again, and its view-model and language handlers post their
 * work to the UI thread. Message changes go through RebuildMessages. That method hides greeting
 * rows in universal mode, diffs the rows against the shown list and then either scrolls down or
 * offers a scroll-down button. Mode, send-button and placeholder chrome are recomputed from
 * view-model properties and brushes looked up by resource key. Fields here hold the state of the
 * slash palette, the ask-user card and the preset grid.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Lanrera.Avalonia.Controls;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.Views.Workflow.Components.ViewModels;
using Lanrera.Windows.Views.Workflow.ViewModels;

namespace Lanrera.Avalonia.Views.Workflow.ChatUI;

/// <summary>
/// 유니버설/워크플로우 AI 채팅 패널.
/// </summary>
public partial class WorkflowChatPanel : UserControl
{
    public event Action? CloseRequested;

    // -------------------------------------------------------- 바인딩 상태

    private WorkflowAIChatViewModel? _vm;
    /// <summary>
    /// True when SetHeaderTitle received a null or empty name. In that mode greeting rows are
    /// hidden, and the header keeps the localized assistant title across language changes.
    /// </summary>
    private bool _isUniversalChat = true;
    /// <summary>
    /// RebuildMessages reads this flag: when true it scrolls to the bottom, otherwise it shows the
    /// scroll-down button.
    /// </summary>
    private bool _stickToBottom = true;

    /// <summary>슬래시 팔레트 popup.</summary>
    private readonly WinSlashMenuView _slash = new();
    /// <summary>슬래시 토큰 시작 위치(-1: 비활성).</summary>
    private int _slashStart = -1;
    /// <summary>슬래시 삽입이 InputText 변경을 일으키는 동안 재스캔 억제.</summary>
    private bool _suppressSlashDetect;

    /// <summary>MCP 질문 카드 구조 시그니처(요청 식별자) — 바뀔 때만 재구축, 같으면 추가 입력 유지(멈칫 없음).</summary>
    private string? _askStateRequestId;
    private string? _askSelectedId;
    private readonly HashSet<string> _askSelectedIds = new();
    private string _askCustomText = "";
    private string _askKind = "";
    private string? _askAutoFocusedToken;
    /// <summary>질문 카드 확장 텍스트블록 열림 상태.</summary>
    private bool _askCardFullOpen;
    /// <summary>화면에 올린 행(MessageList.ItemsSource).</summary>
    private readonly ChatRowList _shownRows = new();
    /// <summary>
    /// Holds the brush last applied by UpdateModeChrome, and stays orange until that first runs.
    /// </summary>
    private IBrush _modeBrush = Brushes.Orange;
    /// <summary>화면에 보이는 행 수 = 인사말 제외(유니버설)/전체(워크플로우).</summary>
    private int _visibleRowCount;

    private const double PresetMinColumn = 128;
    private const double PresetSpacing = 8;
    private bool _scrollButtonShown;
    private int _scrollButtonSeq;

    public WorkflowChatPanel()
    {
        // The converters and the tool-card template the markup uses are registered first.
        AddChatResources();
        InitializeComponent(loadXaml: true);

        // The list is assigned once and then mutated in place by ApplyRows, so unchanged rows keep
        // their containers.
        MessageList.ItemsSource = _shownRows;
        HeaderIcon.Symbol = "sparkles";
        ResetGlyph.Symbol = "arrow.counterclockwise";
        CloseGlyph.Symbol = "xmark";
        ScrollDownGlyph.Symbol = "arrow.down";

        SendHint.Text = L("telemetry.oneTime.send");
        HeaderTitle.Text = L("wfc.aiAssistant");
        AskTitle.Text = L("wfc.userConfirmNeeded");
        AskYesLabel.Text = L("wf.container.confirm.yes");
        AskNoLabel.Text = L("wf.container.confirm.no");
        AskConfirmLabel.Text = L("common.ok");

        PresetHost.ItemsSource = BuildPresetSuggestions();

        // 슬래시 팔레트
        SlashPopup.Child = _slash;
        _slash.OnSelect = InsertSlashSelection;
        _slash.OnDismiss = CloseSlashMenu;
        // Closing the popup by any route marks the slash token inactive again.
        SlashPopup.Closed += (_, _) => _slashStart = -1;

        // 입력창
        InputBox.TextChanged += OnInputTextChanged;
        AskTextInput.TextChanged += (_, _) => SyncAskText();
        // Tunnel routing lets this handler see key presses before the TextBox itself handles them.
        InputBox.AddHandler(KeyDownEvent, OnInputKeyDownTunnel, RoutingStrategies.Tunnel);
        // Registered on the whole panel in the tunnel phase, so it sees key presses from any child
        // before that child does.
        AddHandler(KeyDownEvent, OnCopyTunnel, RoutingStrategies.Tunnel);
        DataContextChanged += OnDataContextChanged;
        // Brushes are looked up from resources when chrome is built, so a theme switch rebuilds
        // the mode menu, the chrome and the send button. It also re-evaluates whether a pending
        // ask card can be confirmed.
        ActualThemeVariantChanged += (_, _) =>
        {
            BuildModeMenu();
            UpdateModeChrome();
            UpdateSendButton();
            if (_vm?.PendingAskUserRow is { } ask)
                SetAskConfirmEnabled(CanConfirmAsk(ask));
        };
        PresetHost.SizeChanged += (_, _) => LayoutPresetGrid();
        Loaded += OnPanelLoaded;
        Unloaded += OnPanelUnloaded;
    }

    private void OnDataContextChanged(object? sender, EventArgs e) => HookVm();

    private void OnPanelLoaded(object? sender, RoutedEventArgs e)
    {
        // Unloaded drops the view-model hooks, and a panel loaded again under the same data
        // context gets no DataContextChanged, so they are re-attached here.
        if (_vm is null && DataContext is WorkflowAIChatViewModel) HookVm();
        UpdateModeChrome();
        UpdateSendButton();
        var loc = InsightLocalizer.Manager;
        if (loc is null) return;
        // Removing before adding keeps a single subscription even when Loaded fires more than
        // once.
        loc.LanguageDidChange -= OnLanguageDidChange;
        loc.LanguageDidChange += OnLanguageDidChange;
    }

    private void OnPanelUnloaded(object? sender, RoutedEventArgs e)
    {
        var loc = InsightLocalizer.Manager;
        if (loc is not null) loc.LanguageDidChange -= OnLanguageDidChange;
        Unhook();
    }

    /// <summary>
    /// Clearing _shownRows first makes the diff append every row afresh, so each row is presented
    /// again after the language change instead of being kept as an unchanged row.
    /// </summary>
    private void OnLanguageDidChange(object? sender, EventArgs e) => Dispatcher.UIThread.Post(() =>
    {
        SendHint.Text = L("telemetry.oneTime.send");
        // A workflow title is the workflow's own name and is left untranslated.
        if (_isUniversalChat) HeaderTitle.Text = L("wfc.aiAssistant");
        AskTitle.Text = L("wfc.userConfirmNeeded");
        AskYesLabel.Text = L("wf.container.confirm.yes");
        AskNoLabel.Text = L("wf.container.confirm.no");
        AskConfirmLabel.Text = L("common.ok");
        PresetHost.ItemsSource = BuildPresetSuggestions();
        BuildModeMenu();
        UpdateModeChrome();
        _shownRows.Clear();
        RebuildMessages();
    });

    private void HookVm()
    {
        // Detaching first means a previous view-model never keeps handlers on this panel.
        Unhook();
        // If the new data context is not the chat view-model, _vm becomes null, and the shown
        // builders below return early.
        _vm = DataContext as WorkflowAIChatViewModel;
        if (_vm is not null)
        {
            _vm.PropertyChanged += OnVmPropertyChanged;
            _vm.MessagesChanged += OnMessagesChanged;
            _vm.Progress.PropertyChanged += OnProgressChanged;
        }
        BuildModeMenu();
        UpdateModeChrome();
        UpdateSendButton();
        RebuildMessages();
        UpdateAskUser();
    }

    private void Unhook()
    {
        if (_vm is null) return;
        _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm.MessagesChanged -= OnMessagesChanged;
        _vm.Progress.PropertyChanged -= OnProgressChanged;
        _vm = null;
    }

    public void SetHeaderTitle(string workflowName)
    {
        var wasUniversal = _isUniversalChat;
        // Example: "" or null switches to universal mode, while "Sales" shows that name as the
        // title.
        _isUniversalChat = string.IsNullOrEmpty(workflowName);
        HeaderTitle.Text = _isUniversalChat ? L("wfc.aiAssistant") : workflowName;
        // Rows and presets are rebuilt only when the mode flips, because the greeting filter
        // depends on it.
        if (wasUniversal != _isUniversalChat)
        {
            RebuildMessages();
            UpdatePresets();
        }
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e) => Dispatcher.UIThread.Post(() =>
    {
        // Property names not listed here are ignored.
        switch (e.PropertyName)
        {
            case nameof(WorkflowAIChatViewModel.ChatMode):
                BuildModeMenu();
                UpdateModeChrome();
                break;
            case nameof(WorkflowAIChatViewModel.IsLoading):
                UpdateSendButton();
                UpdatePhaseLabel();
                UpdatePresets();
                break;
            case nameof(WorkflowAIChatViewModel.InputText):
                UpdateSendButton();
                break;
            case nameof(WorkflowAIChatViewModel.McpPendingAskUser):
                UpdateAskUser();
                UpdateSendButton();
                UpdatePresets();
                break;
            case nameof(WorkflowAIChatViewModel.StreamingMessageId):
                RebuildMessages();
                break;
        }
    });

    private void OnProgressChanged(object? sender, PropertyChangedEventArgs e)
        => Dispatcher.UIThread.Post(UpdatePhaseLabel);

    private void OnMessagesChanged() => Dispatcher.UIThread.Post(() =>
    {
        RebuildMessages();
        UpdateAskUser();
    });

    // ----------------------------------------------------- 메시지 목록 재구축

    private void RebuildMessages()
    {
        var vm = _vm;
        if (vm is null) return;

        // Universal mode copies the rows without greetings into a new list, while workflow mode
        // uses MessageRows directly.
        IReadOnlyList<ChatMessageRow> visible = _isUniversalChat
            ? vm.MessageRows.Where(r => !r.IsGreeting).ToList()
            : (IReadOnlyList<ChatMessageRow>)vm.MessageRows;
        // UpdatePhaseLabel uses this count to choose the loading row's top margin.
        _visibleRowCount = visible.Count;
        ApplyRows(visible);

        // A message the user just sent always scrolls into view. Otherwise the view follows only
        // when stuck to the bottom, and a scroll-down button appears instead.
        if (vm.LastMessageIsFromUser || _stickToBottom) ScrollToBottom();
        else SetScrollToBottomVisible(true);

        UpdatePhaseLabel();
        UpdatePresets();
    }

    private void ApplyRows(IReadOnlyList<ChatMessageRow> rows)
    {
        // 행 동일성 diff: 바뀐 행만 갱신하고, 남는 행은 지우고, 새 행은 뒤에 붙인다.
        var plan = ChatRowDiff.Of(_shownRows, rows);

        foreach (var (index, row) in plan.Updates)
        {
            // 컨테이너가 이미 있으면 목록 알림 없이 교체하고 그 컨테이너의 내용을 직접 갱신.
            if (MessageList.ContainerFromIndex(index) is ContentPresenter cp)
            {
                // SetQuietly replaces the row without a list notification, so the existing
                // container is kept and only its content is swapped.
                _shownRows.SetQuietly(index, row);
                cp.Content = row;
            }
            else
            {
                // With no realized container, the indexer's normal notification is enough.
                _shownRows[index] = row;
            }
        }

        // Rows past KeepCount are removed from the end backward so lower indices stay valid.
        // Example: with 5 rows shown and KeepCount 3, index 4 is removed and then index 3.
        for (int i = _shownRows.Count - 1; i >= plan.KeepCount; i--)
            _shownRows.RemoveAt(i);
        foreach (var row in plan.Appends)
            _shownRows.Add(row);
    }

    // ------------------------------------------------------- 인라인 프로그레스

    /// <summary>로딩 중일 때만 진행 라벨과 연결 상태를 표시.</summary>
    private void UpdatePhaseLabel()
    {
        var show = _vm?.IsLoading == true;
        LoadingRow.IsVisible = show;
        // The top margin is 20 when rows are visible and 4 when the list is empty.
        LoadingRow.Margin = new Thickness(16, _visibleRowCount > 0 ? 20 : 4, 16, 4);
        if (!show || _vm is not { } vm) return;

        // The label falls back in this order: the agent phase message; the queued text when the
        // current conversation is in QueuedConversationIds; the running-tool text with the tool
        // name; and finally the thinking text.
        PhaseLabel.Text = vm.AgentPhaseMessage
            ?? (vm.CurrentConversationId is { } cid && vm.QueuedConversationIds.Contains(cid)
                ? L("")
                : vm.McpCurrentTool is { } tool ? L("wfc.toolRunningFormat", tool) : L("wfc.thinking"));

        var connection = vm.Progress.Connection;
        // Connected maps to green and Reconnecting to yellow; any other state maps to red.
        ConnDot.Background = ResourceKeyBrushConverter.Lookup(connection switch
        {
            AgentProgressViewModel.ConnectionState.Connected => "LanreraSystemGreenBrush",
            AgentProgressViewModel.ConnectionState.Reconnecting => "LanreraSystemYellowBrush",
            _ => "LanreraSystemRedBrush"
        });
        // The text label appears only while the connection is not Connected.
        ConnLabel.IsVisible = connection != AgentProgressViewModel.ConnectionState.Connected;
        ConnLabel.Text = connection == AgentProgressViewModel.ConnectionState.Reconnecting
            ? L("wf.container.connState.reconnecting")
            : L("wf.container.connState.offline");
    }

    // ------------------------------------------------------------- 모드 / 전송

    private void BuildModeMenu()
    {
        if (_vm is not { } vm) return;
        // Nothing is built unless the button's flyout is a MenuFlyout.
        if (ModeButton.Flyout is not MenuFlyout flyout) return;

        var items = new List<MenuItem>();
        foreach (var choice in vm.ChatModeChoices)
        {
            // Copying the delegate into a local makes each item's Click run its own choice's
            // action.
            var apply = choice.Apply;
            var header = new StackPanel();
            header.Children.Add(new TextBlock { Text = choice.Label, FontSize = 13 });
            header.Children.Add(new KoreanTextBlock
            {
                Text = choice.Description,
                FontSize = 10,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 280,
                Foreground = ResourceKeyBrushConverter.Lookup("LanreraSystemSecondaryLabelBrush")
            });
            var item = new MenuItem
            {
                Header = header,
                Icon = new SymbolIcon { Symbol = choice.Icon, PointSize = 13, FallbackSize = 14 }
            };
            item.Click += (_, _) => apply();
            items.Add(item);
        }
        // The whole item list is replaced on every call rather than edited.
        flyout.ItemsSource = items;
    }

    private void UpdateModeChrome()
    {
        if (_vm is not { } vm) return;

        ModeIcon.Symbol = vm.ModeGlyph;
        ModeLabel.Text = vm.ModeLabelText;
        ToolTip.SetTip(ModeButton, vm.ModeHelpText);

        // Orange is the fallback when the mode's color key resolves to no brush.
        var brush = ResourceKeyBrushConverter.Lookup(vm.ModeColorKey) ?? Brushes.Orange;
        ModeIcon.Brush = brush;
        ModeLabel.Foreground = brush;
        ModeChevron.Brush = brush;
        // Example: an opaque mode color with alpha 255 becomes alpha round(20.4) = 20 for the fill
        // and round(63.75) = 64 for the border.
        ModeCapsule.Background = WithAlpha(brush, 0.08);
        ModeCapsule.BorderBrush = WithAlpha(brush, 0.25);
        _modeBrush = brush;

        // This runs after the mode brush is recomputed, passing the current focus state.
        UpdateInputFocusRing(InputBox.IsFocused);
        UpdateSendButton();
        UpdatePlaceholder();
    }

    private static IBrush WithAlpha(IBrush source, double opacity)
    {
        // A brush that is not a solid color falls back to orange before the alpha is applied.
        var color = source is ISolidColorBrush solid ? solid.Color : Colors.Orange;
        return new SolidColorBrush(Color.FromArgb((byte)Math.Round(color.A * opacity), color.R, color.G, color.B));
    }

    private void UpdatePlaceholder()
    {
        InputBox.PlaceholderText = _vm?.IsAskMode == true
            ? L("wfc.chatMode.ask.placeholder")
            : L("wfc.chatMode.agent.placeholder");
    }

    private void UpdateSendButton()
    {
        if (_vm is not { } vm) return;

        // A pending ask-user card counts as busy just like loading does, and switches the glyph to
        // the stop symbol.
        var busy = vm.IsLoading || vm.PendingAskUserRow is not null;
        var hasText = !string.IsNullOrWhiteSpace(vm.InputText);
        SendGlyph.Symbol = busy ? "stop.fill" : "arrow.up";
        // While busy the button stays enabled even with an empty input, so the stop action remains
        // reachable.
        SendButton.IsEnabled = hasText || busy;
        // An active button uses the mode color; an idle one uses the secondary label color at 20%
        // alpha, or gray when that key is missing.
        SendBg.Background = hasText || busy
            ? ResourceKeyBrushConverter.Lookup(vm.ModeColorKey) ?? Brushes.Orange
            : WithAlpha(ResourceKeyBrushConverter.Lookup("LanreraSystemSecondaryLabelBrush") ?? Brushes.Gray, 0.2);
    }

    private void OnInputFocused(object? sender, FocusChangedEventArgs e) => UpdateInputFocusRing(true);
}
