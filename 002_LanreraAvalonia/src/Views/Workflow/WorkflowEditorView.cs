/*
 * Hosts the editor canvas for a workflow graph and keeps its viewport, pointer-gesture,
 * expanded-card and tutorial state in fields shared by every handler. The constructor wires the
 * popups, the palette and the load and unload events. Loading subscribes to theme, accent, chat
 * and tutorial events and hooks the view model, and unloading removes those subscriptions and
 * saves canvas state. HookVm moves the graph and property subscriptions whenever the data context
 * changes, then re-renders. Each tutorial step drives palette visibility, node expansion, viewport
 * placement and tour targets that map connection bounds to screen rectangles.
 */
using Lanrera.Avalonia.Theme;
using Lanrera.Avalonia.Views.Tour;
using Lanrera.Avalonia.Views.Workflow.Components;
using Lanrera.Avalonia.Views.Workflow.NodeUI;
using Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Windows.Theme.Customization;
using Lanrera.Windows.Views.Tour;
using Lanrera.Windows.Views.Workflow.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Styling;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Threading;

using Point = Avalonia.Point;
using Border = Avalonia.Controls.Border;

// Avalonia 워크플로우 에디터 뷰
// 좌표계: 캔버스 화면좌표 = 모델좌표 * _scale + _offset.

namespace Lanrera.Avalonia.Views.Workflow;

public partial class WorkflowEditorView : UserControl
{
    /// <summary>
    /// Null whenever DataContext is not a WorkflowEditorViewModel, so each reader below checks it
    /// first.
    /// </summary>
    private WorkflowEditorViewModel? Vm => DataContext as WorkflowEditorViewModel;

    // =====================================================================
    // VM 상태
    // =====================================================================

    // 캔버스 뷰포트 상태
    private double _scale = 1.0;
    /// <summary>
    /// In canvas pixels. Example: with scale 2 and offset (100,50), model point (10,20) lands on
    /// screen at (120,90).
    /// </summary>
    private Vector _offset;
    /// <summary>
    /// Reset to false whenever a view model is hooked, and set true after a tutorial step has
    /// placed the viewport itself.
    /// </summary>
    private bool _viewportInitialized;

    // 캔버스 포인터 상태
    private Point? _dragStart;
    private string? _pressedNodeId;
    private bool _portDragging;
    private Point _portDragLastPoint;
    private bool _releasing;
    private bool _didDrag;
    private bool _panning;
    private Point _lastPanPoint;
    private Vector _nodeDragModelStart;
    // 캔버스 로컬 좌표의 커서-노드 차이
    private Vector _nodeDragAnchor;
    private bool _pressedIsSliver;
    private bool _draggingNode;
    private Rect? _selectionBox;
    private bool _shiftAtPress;
    private Point? _rightPressPoint;
    private bool _rightGestureActive;
    private HashSet<string> _shiftBaseNodeIds = new();
    private HashSet<string> _shiftBaseEdgeIds = new();

    // 검증 패널
    private bool _validationCollapsed;

    // 펼친 노드 카드
    private string? _expandedNodeId;
    private WorkflowModuleView? _expandedView;
    private Border? _mergeBadge;
    private (ExpandedPortDotView Dot, Point Overlay)? _portDotPress; // 포트 드래그 시작 기록
    private Point? _mergeBadgePress;
    private bool _pressInExpandedCard;
    private Point? _cardDragStart;
    private bool _cardDragging;
    private Vector _cardDragModelStart;
    private readonly List<ExpandedPortDotView> _portDots = new();

    /// <summary>
    /// Kept apart from Vm because by the time DataContextChanged runs, Vm already returns the new
    /// context, so the old one can only be unsubscribed through this field.
    /// </summary>
    private WorkflowEditorViewModel? _hookedVm; // GraphChanged 구독 중인 VM
    private bool _tutorialExpanded; // 튜토리얼이 펼쳐 띄운 노드
    private bool _paletteHiddenForTutorial; // 튜토리얼 스텝이 팔레트를 숨김
    /// <summary>
    /// TutorialNodeLeft clamps CanvasW - 320 - 476 into [8, 64]. A width of 1000 gives 204, clamped
    /// to 64; 820 gives 24; 700 gives -96, clamped to 8.
    /// </summary>
    private const double TutorialCardLeft = 64; // 튜토리얼 카드 화면 위치(캔버스 안 고정 칸)
    private const double TutorialCardTop = 16;
    private const double TutorialTourCardRoom = 476; // 투어 카드 너비 + 여유
    private string? _tutorialFocusNodeId;
    /// <summary>
    /// Counterpart of _paletteHiddenForTutorial. Either flag makes the step-end path restore the
    /// palette from WorkflowEditorPrefs.PaletteCollapsed.
    /// </summary>
    private bool _paletteShownForTutorial; // 튜토리얼 동안 잠깐 펼침(스텝 끝/종료 시 복구)
    // key = "wfLink.<fromKind>><toKind>". resolver는 엔드포인트 타입으로 화면 위치를 풀이
    private string? _tutorialLinkKey;
    /// <summary>
    /// Kept so UnregisterVirtual receives the same delegate instance that was registered.
    /// </summary>
    private Func<Rect?>? _tutorialLinkResolver;
    private ThemeVariant _expandedThemeVariant;
    private string? _badgeTipNodeId;
    private DispatcherTimer? _badgeTipTimer;
    private string? _hoveredNodeId;
    private string? _hoveredPortKey;
    // 튜토리얼로 만든 연습 노드
    private string? _tutorialTempNodeId;
    // 팔레트 드래그-드롭 상태
    private bool _paletteDragging;
    private string? _paletteDragKey;
    private Point _paletteDragOrigin;

    /// <summary>
    /// A single menu instance for the view's lifetime, placed in the popup host by the constructor
    /// and given each newly hooked view model.
    /// </summary>
    private readonly WinDataNodeMenu _dataNodeMenu = new();
    private readonly HashSet<string> _expandedPaletteKeys = new();

    public WorkflowEditorView()
    {
        // Must run first so the named controls used below exist.
        InitializeComponent();
        ConnectionMenuPopup.Closed += OnConnectionMenuClosed;
        LocalizeStaticStrings();
        BuildPalette();
        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // A resize refits the viewport and redraws, because screen positions depend on the canvas
        // size.
        CanvasHost.SizeChanged += (_, _) =>
        {
            FitIfNeeded();
            RenderFrame();
            UpdateValidationPanel();
        };
        DataNodePopupHost.Content = _dataNodeMenu;
        // Picking a menu item closes its popup.
        _dataNodeMenu.ItemSelected += () => DataNodePopup.IsOpen = false;
    }

    private void OnDataContextChanged(object? sender, EventArgs e) => HookVm();

    // 이전 VM 구독 해제(다른 VM으로 바뀌면 캔버스 상태 저장) 후 새 VM 구독
    private void HookVm()
    {
        // The old VM is unsubscribed even when it is the same object, as happens on a repeated
        // Loaded, so handlers are never attached twice. Canvas state is saved only when the VM
        // actually changes.
        if (_hookedVm is { } old)
        {
            if (!ReferenceEquals(old, Vm)) SaveCanvasState(old);
            old.GraphChanged -= OnGraphChanged;
            old.PropertyChanged -= OnVmPropertyChanged;
            // Paired with the StartWatchingRun call made when a VM is hooked.
            old.StopWatchingRun();
        }
        _hookedVm = Vm;
        if (_hookedVm is { } vm)
        {
            vm.GraphChanged += OnGraphChanged;
            vm.PropertyChanged += OnVmPropertyChanged;
            vm.StartWatchingRun();
            // The viewport is marked uninitialized for every hooked VM, including the same one
            // re-hooked on load.
            _viewportInitialized = false;
        }
        // Any open card belongs to the previous graph, so it is closed before re-rendering.
        CollapseExpandedNode();
        _dataNodeMenu.Vm = _hookedVm;
        DataNodePopup.IsOpen = false;
        UpdateValidationPanel();
        FitIfNeeded();
        RenderFrame();
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Each handler below is removed before it is added, so repeated Loaded events leave
        // exactly one subscription.
        ApplyThemeColors();
        if (global::Avalonia.Application.Current is { } app)
        {
            app.ActualThemeVariantChanged -= OnThemeChanged;
            app.ActualThemeVariantChanged += OnThemeChanged;
        }
        LanreraThemeManager.Shared.ThemeChanged -= OnThemeChanged;
        LanreraThemeManager.Shared.ThemeChanged += OnThemeChanged;
        SystemAccentPalette.Applied -= OnAccentApplied;
        SystemAccentPalette.Applied += OnAccentApplied;
        WorkflowEditorPrefs.ChatOpened -= OnChatOpened;
        WorkflowEditorPrefs.ChatOpened += OnChatOpened;
        // Hooked again because OnUnloaded unhooks the VM.
        HookVm();
        TourManager.Shared.WorkflowTutorialStepChanged -= OnTutorialStepChanged;
        TourManager.Shared.WorkflowTutorialStepChanged += OnTutorialStepChanged;
        // If a tutorial is already showing, its current step is replayed at Background priority,
        // after layout has run.
        if (TourManager.Shared.WorkflowTutorial is { IsVisible: true } tour)
        {
            Dispatcher.UIThread.Post(() => OnTutorialStepChanged(tour.CurrentStep), DispatcherPriority.Background);
        }
        LocalizeStaticStrings();
        FitIfNeeded();
        RenderFrame();
    }

    // 튜토리얼 카드 x는 화면 왼쪽 고정. 카드(폭 320)와 투어 카드가 오른쪽 공간에 들어가게 제한
    private double TutorialNodeLeft()
        => Math.Clamp(CanvasW - 320 - TutorialTourCardRoom, 8, TutorialCardLeft);

    // 스텝 대상이 wfLink.* 이면 해당 연결의 화면 영역을 가상 대상으로 등록
    private void UpdateTutorialLinkTarget(string? key)
    {
        // Same key, including null to null: the existing registration stays.
        if (_tutorialLinkKey == key) return;
        // 이전 링크 등록부터 UnregisterVirtual
        if (_tutorialLinkKey is { } oldKey && _tutorialLinkResolver is { } oldResolver)
            TourFrameRegistry.UnregisterVirtual(oldKey, oldResolver);
        _tutorialLinkKey = null;
        _tutorialLinkResolver = null;
        // Keys that are not links leave no virtual target registered.
        if (key is null || !key.StartsWith("wfLink.", StringComparison.Ordinal)) return;
        // "wfLink.A>B" splits to ["A","B"]. A key such as "wfLink.A>B>C" yields three parts and is
        // ignored.
        var pair = key["wfLink.".Length..].Split('>');
        if (pair.Length != 2) return;
        // Recomputed on each call, so the target follows later panning and zooming.
        Func<Rect?> resolver = () => LinkRectOnScreen(pair[0], pair[1]);
        TourFrameRegistry.RegisterVirtual(key, resolver);
        _tutorialLinkKey = key;
        _tutorialLinkResolver = resolver;
    }

    // wfLink.<from>><to> 가 가리키는 캔버스 연결들의 전체 화면 사각형
    // null = 아직 없음
    private Rect? LinkRectOnScreen(string fromKind, string toKind)
    {
        var vm = Vm;
        // Null means the target is not available yet.
        if (vm is null || !IsLoaded) return null;
        if (!vm.TryGetPairBoundsOfKind(fromKind, toKind,
                out var minX, out var minY, out var maxX, out var maxY)) return null;
        // 32 model units of padding, scaled. Example: scale 0.5, minX 100 and offset X 20 give pad
        // 16 and a left edge of 50 + 20 - 16 = 54.
        var pad = 32 * _scale;
        var tl = new Point(minX * _scale + _offset.X - pad,
                           minY * _scale + _offset.Y - pad);
        var br = new Point(maxX * _scale + _offset.X + pad,
                           maxY * _scale + _offset.Y + pad);
        // Converted to screen coordinates, the space the resulting Rect is expressed in.
        var a = CanvasHost.PointToScreen(tl);
        var b = CanvasHost.PointToScreen(br);
        return new Rect(a.X, a.Y, b.X - a.X, b.Y - a.Y);
    }

    // 튜토리얼 스텝 변경: 팔레트 항목이면 팔레트를 펼치고, 노드면 그 노드를 펼쳐 화면에 맞춤
    private void OnTutorialStepChanged(TourStep? step)
    {
        var vm = Vm;
        // FocusNodeId wins; otherwise the first node of FocusNodeKind is used.
        var focusId = step?.FocusNodeId
            ?? (step?.FocusNodeKind is { } kind ? vm?.FirstNodeIdOfKind(kind) : null);
        // When focus moves to another node or to none, the previous node's page is restored.
        if (_tutorialFocusNodeId is { } prevFocus && prevFocus != focusId)
        {
            vm?.RestoreTutorialPage(prevFocus);
            _tutorialFocusNodeId = null;
        }
        UpdateTutorialLinkTarget(step?.TargetKey);

        // A null step means the tutorial ended: undo the card, the palette changes and the
        // practice node.
        if (step is null)
        {
            if (_tutorialExpanded)
            {
                CollapseExpandedNode();
                _tutorialExpanded = false;
            }
            if (_paletteShownForTutorial)
            {
                _paletteShownForTutorial = false;
                ApplyPaletteCollapsed(WorkflowEditorPrefs.PaletteCollapsed);
            }
            if (_tutorialTempNodeId is not null)
            {
                vm?.RemoveTutorialNode();
                _tutorialTempNodeId = null;
            }
            if (_paletteHiddenForTutorial)
            {
                _paletteHiddenForTutorial = false;
                ApplyPaletteCollapsed(WorkflowEditorPrefs.PaletteCollapsed);
            }
            RenderFrame();
            return;
        }

        var paletteKey = step.TargetKey;
        // Palette-item steps collapse any tutorial card and make sure the palette is open.
        if (paletteKey is not null && paletteKey.StartsWith("wfPaletteItem.", StringComparison.Ordinal))
        {
            if (_tutorialExpanded)
            {
                CollapseExpandedNode();
                _tutorialExpanded = false;
            }
            if (_paletteHiddenForTutorial || WorkflowEditorPrefs.PaletteCollapsed)
            {
                _paletteHiddenForTutorial = false;
                // Set only when the user's preference is collapsed. Otherwise the step-end restore
                // already leaves the palette open.
                _paletteShownForTutorial = WorkflowEditorPrefs.PaletteCollapsed;
                ApplyPaletteCollapsed(false);
            }
            // Posted so the palette has laid out after expanding before the item scrolls into
            // view.
            Dispatcher.UIThread.Post(() => TourFrameRegistry.Find(paletteKey)?.BringIntoView(),
                DispatcherPriority.Background);
            RenderFrame();
            return;
        }

        // No resolvable node: close a tutorial card and stop.
        if (focusId is null || vm is null || !vm.HasNode(focusId))
        {
            if (_tutorialExpanded)
            {
                CollapseExpandedNode();
                _tutorialExpanded = false;
            }
            RenderFrame();
            return;
        }

        // Node steps hide an open palette and remember doing so.
        if (!WorkflowEditorPrefs.PaletteCollapsed && !_paletteHiddenForTutorial)
        {
            _paletteHiddenForTutorial = true;
            ApplyPaletteCollapsed(true);
        }
        // If the page changed while the card was already open on this node, the card is collapsed
        // so the following ExpandNode starts from a closed card.
        if (step.FocusPage is { } page && vm.ShowTutorialPage(focusId, page) && _expandedNodeId == focusId)
            CollapseExpandedNode();
        _tutorialFocusNodeId = focusId;
        var node = vm.NodeFor(focusId);
        // Returns before _tutorialExpanded is set.
        if (node is null) return;
        _scale = 1.0;
        // At scale 1 the node's X lands at the card left plus 160, half the 320-wide card.
        // Example: left 64 and Position.X 500 give offset X -276. Y is first centered, then
        // refined by FitTutorialCardVertically.
        _offset = new Vector(TutorialNodeLeft() + 160 - node.Position.X * _scale,
                             CanvasH * 0.5 - node.Position.Y * _scale);
        _viewportInitialized = true;
        ExpandNode(focusId);
        _tutorialExpanded = true;
        FitTutorialCardVertically();
        RenderFrame();
        // Runs after rendering so the card's parts exist before they are looked up.
        RevealTutorialPart(step.TargetKey);
    }

    // wfPart.* 대상은 카드 안에서 스크롤해 보이게 하고, 캔버스를 세로로 밀어 화면 안에 둠
    private void RevealTutorialPart(string? key)
    {
        if (string.IsNullOrEmpty(key) || !key.StartsWith("wfPart.", StringComparison.Ordinal)) return;
        Dispatcher.UIThread.Post(() =>
        {
            // The tutorial may have ended before this posted callback runs.
            if (!_tutorialExpanded) return;
            var part = TourFrameRegistry.Find(key);
            if (part is null)
            {
                // A step whose part cannot be found is skipped.
                TourManager.Shared.SkipMissingTutorialStep();
                return;
            }
            part.BringIntoView();
            // A second post lets the BringIntoView scroll settle before the part is measured.
            Dispatcher.UIThread.Post(() =>
            {
                if (!_tutorialExpanded || _expandedView is not { } view
                    || _expandedNodeId is not { } id || Vm?.NodeFor(id) is not { } node) return;
                if (part.TranslatePoint(default, view) is not { } partPos) return;
                // The card is centered on the node's Y, so its top is the node's screen Y minus
                // half the card height. Example: CanvasH 600, top 550, part height 80 gives bottom
                // 630 > 584, so shift is -46. The top check overrides when both edges cannot fit.
                var top = node.Position.Y * _scale + _offset.Y - view.Bounds.Height / 2 + partPos.Y;
                var bottom = top + part.Bounds.Height;
                var shift = 0.0;
                if (bottom > CanvasH - TutorialCardTop) shift = CanvasH - TutorialCardTop - bottom;
                if (top + shift < TutorialCardTop) shift = TutorialCardTop - top;
                // Shifts under half a pixel are not worth a redraw.
                if (Math.Abs(shift) > 0.5)
                {
                    _offset = new Vector(_offset.X, _offset.Y + shift);
                    RenderFrame();
                }
                // Called even without a shift, so tour frames re-resolve their targets.
                TourFrameRegistry.NotifyVirtualChanged();
            }, DispatcherPriority.Background);
        }, DispatcherPriority.Background);
    }

    // 카드가 캔버스에 들어가면 세로 중앙, 아니면 위쪽 여백에 맞춤
    private void FitTutorialCardVertically()
    {
        if (!_tutorialExpanded || _expandedView is not { } view
            || _expandedNodeId is not { } id || Vm?.NodeFor(id) is not { } node) return;
        var height = view.Bounds.Height;
        // Before layout the height is 0, and the offset is left unchanged.
        if (height <= 0) return;
        // Example: with CanvasH 600, a 500-tall card fits within 568 and is centered at 300; a
        // 700-tall card gets center 16 + 350 = 366, putting its top at 16.
        var centerY = height <= CanvasH - 32 ? CanvasH / 2 : TutorialCardTop + height / 2;
        _offset = new Vector(_offset.X, centerY - node.Position.Y * _scale);
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        // Mirrors every subscription made in OnLoaded.
        if (global::Avalonia.Application.Current is { } app)
            app.ActualThemeVariantChanged -= OnThemeChanged;
        LanreraThemeManager.Shared.ThemeChanged -= OnThemeChanged;
        SystemAccentPalette.Applied -= OnAccentApplied;
        WorkflowEditorPrefs.ChatOpened -= OnChatOpened;
        TourManager.Shared.WorkflowTutorialStepChanged -= OnTutorialStepChanged;
        // Saved before unhooking, while _hookedVm still refers to the VM.
        SaveCanvasState(_hookedVm);
        if (_hookedVm is { } vm)
        {
            vm.GraphChanged -= OnGraphChanged;
            vm.PropertyChanged -= OnVmPropertyChanged;
            vm.StopWatchingRun();
            // The pending token is cancelled, disposed and cleared, so later ?. calls on it do
            // nothing.
            _connectRejectHideCts?.Cancel();
            _connectRejectHideCts?.Dispose();
            _connectRejectHideCts = null;
            _hookedVm = null;
        }
    }
}
