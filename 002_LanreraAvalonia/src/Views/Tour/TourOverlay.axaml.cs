/*
 * Shows a step-by-step tutorial overlay. It dims everything except a rounded cutout around the
 * current step's target and shows an explanation card in a popup beside it. A bound TourState
 * drives it: property changes call ShowOverlay, HideOverlay, RenderStep and ApplyWaiting, while
 * LayoutUpdated and registry changes re-run ResolveAndPlace to recompute the cutout and card
 * position. Dimming is done by a separate TourDimWindow kept in sync with this control's geometry,
 * bounds and opacity, or by the in-overlay path when that window is absent. Step changes snapshot
 * the old card text and footer buttons into bitmaps and animate height, opacity, offsets and
 * widths. Generation counters make stale posted callbacks and timers return early.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Reactive;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lanrera.Avalonia.Theme;
using Lanrera.Windows.Views.Tour;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Lanrera.Avalonia.Controls;
using Serilog;

namespace Lanrera.Avalonia.Views.Tour;

/// <summary>
/// 기본 튜토리얼 오버레이(뷰). 강조 틀 밖을 어둡게 덮고, 해설 카드를 강조 틀 옆에 띄운다.
/// </summary>
public partial class TourOverlay : UserControl
{
    /// <summary>
    /// Card width in DIPs. It is used for measuring the card, for centering (half width 210) and
    /// for every placement check.
    /// </summary>
    private const double CardWidth = 420;
    // 카드가 아직 측정되지 않았을 때 배치에 쓰는 높이다.
    private const double CardEstimatedHeight = 300;
    /// <summary>
    /// Distance between the cutout edge and the card on whichever side the card is placed.
    /// </summary>
    private const double CardGap = 24;
    /// <summary>
    /// Minimum distance kept between the card and the overlay edges when the card centre is
    /// clamped.
    /// </summary>
    private const double EdgePad = 32;
    /// <summary>
    /// Inflates the target rect on every side, so a 100x40 target becomes a 112x52 cutout.
    /// </summary>
    private const double CutoutPad = 6;
    private const double CutoutRadius = 14;
    /// <summary>
    /// Subtracted from the card's top-left when setting popup offsets, so the shadow padding lies
    /// outside the computed card position.
    /// </summary>
    private const double CardShadowPadLeft = 32;   // 카드 그림자를 위해 팝업 안쪽에 둔 여백
    private const double CardShadowPadTop = 32;    // 카드 그림자를 위해 팝업 안쪽에 둔 여백

    /// <summary>
    /// Cubic-bezier control points 0.42,0,0.58,1, the usual ease-in-out curve.
    /// </summary>
    private static readonly Easing StepEaseInOut = new SplineEasing(new KeySpline(0.42, 0, 0.58, 1));
    // 단계를 넘길 때 EaseInOut 곡선으로 움직이는 길이다.
    private static readonly TimeSpan StepEaseInOutDuration = TimeSpan.FromMilliseconds(220);
    /// <summary>
    /// Has the same parameters as CardSpring but with ClampOvershoot set. It is used only as the
    /// fade easing, while CardSpring drives height, width, offset and translate motion.
    /// </summary>
    private static readonly SwiftUISpring CardSpringOpacity = new SwiftUISpring(0.42, 0.86)
    {
        ClampOvershoot = true
    };
    private static readonly SwiftUISpring CardSpring = new SwiftUISpring(0.42, 0.86);
    /// <summary>
    /// Its Data holds the current dim geometry even while the path is hidden, and it is the source
    /// copied into the dim window.
    /// </summary>
    private readonly Path _dimPath;
    private readonly Popup _cardPopup;
    private readonly Panel _cardHost;
    private readonly Border _card;
    private readonly SymbolIcon _stepIcon;
    private readonly TextBlock _titleText;
    private readonly TextBlock _bodyText;
    private readonly Border _progressFill;
    private readonly TextBlock _prevButtonText;
    private readonly TextBlock _skipButtonText;
    private readonly TextBlock _nextButtonText;
    // 단계 전환 때 바뀌기 전 글을 잠시 올려 두는 글자 칸이다.
    private readonly TextBlock _nextButtonGhost;
    private readonly Button _nextButton;
    private readonly Grid _rootGrid;
    private readonly Button _actionButton;
    private readonly TextBlock _actionButtonText;
    private readonly StackPanel _cardText;
    // 단계 전환 사진 — 바뀌기 전 글을 붙잡아 둔 그림이다.
    private readonly Image _cardGhost;
    private readonly Button _prevButton;
    private readonly Button _skipButton;
    private readonly DockPanel _footerRow;
    private readonly Panel _cardBody;

    /// <summary>
    /// Null until Bind is called; every handler checks it before acting.
    /// </summary>
    private TourState? _state;
    /// <summary>
    /// The last cutout and card top-left actually applied; null makes the next placement count as
    /// changed. Both are reset on every show.
    /// </summary>
    private Rect? _lastCutout;
    private Point? _lastCardTopLeft;
    /// <summary>
    /// Re-entry guard: placing changes popup offsets and geometry, which can raise LayoutUpdated
    /// and call ResolveAndPlace again while it is still running.
    /// </summary>
    private bool _placing;
    private Window? _hostWindow;
    /// <summary>
    /// Subscriptions to the host's WindowState and IsVisible; disposed and nulled in
    /// DetachHostWindow.
    /// </summary>
    private IDisposable? _hostStateSub;
    private IDisposable? _hostVisibleSub;
    /// <summary>
    /// Null while dimming is not wanted or when creating the window threw. _dimOpacityLink is the
    /// opacity binding created and disposed together with it.
    /// </summary>
    private TourDimWindow? _dimWindow;
    private IDisposable? _dimOpacityLink;
    /// <summary>
    /// Shared by both fade transitions and the hide timer, so the control is made invisible only
    /// after its fade has had time to finish.
    /// </summary>
    private const int FadeMs = 150;
    // 늦게 도착한 옛 숨기기 예약을 무시하려고 매번 올리는 순번이다.
    private int _showGeneration;
    /// <summary>
    /// Stays true until the popup is open, so the first placement jumps into place instead of
    /// sliding from a stale offset.
    /// </summary>
    private bool _snapNextPlacement = true;
    /// <summary>
    /// Incremented by AnimateStepChange and ResetStepAnimation; posted callbacks and timers from an
    /// older step change compare their token and return.
    /// </summary>
    private int _stepAnimGeneration;
    // 이번 단계의 카드 박스가 가져야 할 높이다(글과 단추 높이로 정해진다).
    private double? _cardHeightTarget;
    /// <summary>
    /// The kind the current popup transitions were built for, so ApplyCardPosition rebuilds them
    /// only when the kind changes.
    /// </summary>
    private TourStepMotion _cardMoveKind = TourStepMotion.Spring;
    /// <summary>
    /// The Next button text before the step change, captured in CaptureFooter and compared in
    /// AnimateFooter to decide on a cross-fade.
    /// </summary>
    private string? _nextTextBefore;
    /// <summary>
    /// Same role as _stepAnimGeneration, but for footer motion.
    /// </summary>
    private int _footerGeneration;

    /// <summary>
    /// Bitmap images of footer buttons that disappear at a step change. They are added to
    /// _cardBody, then removed and disposed in ResetFooterMotion.
    /// </summary>
    private readonly List<Image> _footerGhosts = [];

    public TourOverlay()
    {
        // Each lookup below uses the null-forgiving operator. A name missing from the markup
        // leaves the field null, and its first use throws.
        InitializeComponent();

        _dimPath = this.FindControl<Path>("DimPath")!;
        _cardPopup = this.FindControl<Popup>("CardPopup")!;
        _cardHost = this.FindControl<Panel>("CardHost")!;
        // ProgressText is the only control looked up conditionally and is not stored.
        if (this.FindControl<TextBlock>("ProgressText") is { } progressText)
        {
            // The OpenType tnum feature gives digits equal widths, so the progress count keeps its
            // width as it changes.
            progressText.FontFeatures = [new FontFeature { Tag = "tnum", Value = 1 }];
        }
        _card = this.FindControl<Border>("Card")!;
        _stepIcon = this.FindControl<SymbolIcon>("StepIcon")!;
        _titleText = this.FindControl<TextBlock>("TitleText")!;
        _bodyText = this.FindControl<TextBlock>("BodyText")!;
        _progressFill = this.FindControl<Border>("ProgressFill")!;
        _prevButtonText = this.FindControl<TextBlock>("PrevButtonText")!;
        _skipButtonText = this.FindControl<TextBlock>("SkipButtonText")!;
        _nextButtonText = this.FindControl<TextBlock>("NextButtonText")!;
        _nextButtonGhost = this.FindControl<TextBlock>("NextButtonGhost")!;
        _nextButton = this.FindControl<Button>("NextButton")!;
        _rootGrid = this.FindControl<Grid>("RootGrid")!;
        _actionButton = this.FindControl<Button>("ActionButton")!;
        _actionButtonText = this.FindControl<TextBlock>("ActionButtonText")!;
        _cardText = this.FindControl<StackPanel>("CardText")!;
        _cardGhost = this.FindControl<Image>("CardGhost")!;
        _prevButton = this.FindControl<Button>("PrevButton")!;
        _skipButton = this.FindControl<Button>("SkipButton")!;
        _footerRow = this.FindControl<DockPanel>("FooterRow")!;
        _cardBody = this.FindControl<Panel>("CardBody")!;

        // Anchors the popup to this overlay; the offsets set in ApplyCardPosition are computed
        // from this control's Bounds.
        _cardPopup.PlacementTarget = this;
        // Both the overlay and the card host get their own linear 150 ms opacity transition,
        // because show and hide set both opacities.
        Transitions = [FadeTransition()];
        _cardHost.Transitions = [FadeTransition()];

        // Tunnel routing lets this overlay see Escape and Enter before the focused child does.
        AddHandler(InputElement.KeyDownEvent, OnTunnelKeyDown, RoutingStrategies.Tunnel);
        Loaded += OnOverlayLoaded;
        Unloaded += OnOverlayUnloaded;
        // On a language change, a posted redraw runs RenderStep without animation, so only the
        // text, icon and layout update.
        TourCopy.SubscribeLanguageChange((_, _) =>
        {
            // 안내가 열려 있으면 글자만 새 언어로 다시 그린다.
            if (_state is { IsVisible: true })
            {
                Dispatcher.UIThread.Post(() => RenderStep(false));
            }
        });
    }

    /// <summary>
    /// Built fresh per use, because the overlay and the card host each need their own transition
    /// instance.
    /// </summary>
    private static DoubleTransition FadeTransition() =>
        new()
        {
            Property = OpacityProperty,
            Duration = TimeSpan.FromMilliseconds(FadeMs),
            Easing = new LinearEasing()
        };

    /// <summary>진행 뷰모델을 붙인다 — 단계가 바뀔 때마다 화면이 맞춰서 따라간다.</summary>
    public void Bind(TourState state)
    {
        // Rebinding the same state does nothing. Rebinding another state first unsubscribes the
        // old one, which would otherwise keep driving this view.
        if (ReferenceEquals(_state, state)) return;
        if (_state is not null) _state.PropertyChanged -= OnStatePropertyChanged;
        _state = state;
        DataContext = state;
        state.PropertyChanged += OnStatePropertyChanged;

        // Brings the view in line with the new state at once; a hidden state hides instantly
        // without a fade.
        if (state.IsVisible)
            ShowOverlay();
        else
            HideOverlay(instant: true);
    }

    /// <summary>
    /// Reacts to only three properties. Step changes animate; waiting changes only touch the
    /// background and the Next button.
    /// </summary>
    private void OnStatePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(TourState.IsVisible):
                if (_state!.IsVisible)
                    ShowOverlay();
                else
                    HideOverlay();
                break;
            case nameof(TourState.CurrentIndex):
                if (_state!.IsVisible)
                    RenderStep(animate: true);
                break;
            case nameof(TourState.IsWaiting):
                if (_state!.IsVisible)
                    ApplyWaiting(_state);
                break;
        }
    }

    /// <summary>
    /// Clears transitions, sets the opacity, then restores them, so both opacities jump instead of
    /// fading. This applies to the overlay and the card host.
    /// </summary>
    private void SetOpacityInstant(double v)
    {
        var t = Transitions;
        Transitions = null;
        Opacity = v;
        Transitions = t;
        var ht = _cardHost.Transitions;
        _cardHost.Transitions = null;
        _cardHost.Opacity = v;
        _cardHost.Transitions = ht;
    }

    /// <summary>
    /// Order matters here. Bumping the generation cancels a pending hide timer, opacity starts at 0
    /// and is posted to 1 so the fade runs, and handlers are removed before being added so repeated
    /// shows never subscribe twice.
    /// </summary>
    private void ShowOverlay()
    {
        _showGeneration++;
        SetOpacityInstant(0);
        IsVisible = true;
        _lastCutout = null;
        _lastCardTopLeft = null;
        _snapNextPlacement = true;
        // LayoutUpdated drives continuous re-placement while the tour is shown; HideOverlay
        // removes it.
        LayoutUpdated -= OnLayoutUpdated;
        LayoutUpdated += OnLayoutUpdated;
        TourFrameRegistry.Changed -= OnRegistryChanged;
        TourFrameRegistry.Changed += OnRegistryChanged;
        UpdateCardPopupState();
        UpdateDimWindowState();
        // Drops any half-finished step animation and its ghost bitmap before the first render
        // snaps into place.
        ResetStepAnimation();
        RenderStep(false);
        // Posted at Render priority so the zero opacity is rendered first and the transition then
        // fades both layers in.
        Dispatcher.UIThread.Post(() =>
        {
            Opacity = 1;
            _cardHost.Opacity = 1;
        }, DispatcherPriority.Render);
        // Focus is taken only if the tour is still shown when the input-priority callback runs, so
        // Escape and Enter reach this control.
        Dispatcher.UIThread.Post(() => { if (_state is { IsVisible: true } && IsVisible) Focus(); },
            DispatcherPriority.Input);
    }

    /// <summary>
    /// Unsubscribes placement first, so nothing repositions during the fade. The instant path hides
    /// everything now. The faded path waits FadeMs, then hides only if no ShowOverlay or other
    /// HideOverlay has bumped the generation since.
    /// </summary>
    private void HideOverlay(bool instant = false)
    {
        LayoutUpdated -= OnLayoutUpdated;
        TourFrameRegistry.Changed -= OnRegistryChanged;
        var gen = ++_showGeneration;
        ResetStepAnimation();
        if (instant)
        {
            SetOpacityInstant(0);
            IsVisible = false;
            _cardPopup.IsOpen = false;
            DestroyDimWindow();
        }
        else
        {
            Opacity = 0;
            _cardHost.Opacity = 0;
            DispatcherTimer.RunOnce(() =>
            {
                if (_showGeneration != gen) return;
                IsVisible = false;
                _cardPopup.IsOpen = false;
                DestroyDimWindow();
            }, TimeSpan.FromMilliseconds(FadeMs));
        }
    }

    /// <summary>
    /// 카드 팝업은 안내가 보이고, 오버레이가 자리를 잡았고, 주 창이 숨거나 최소화되지 않았을 때만 연다.
    /// </summary>
    private void UpdateCardPopupState()
    {
        // A null host window passes both host checks, so the popup may open without a host Window.
        // UpdateDimWindowState, by contrast, requires a visible one.
        var wantOpen = _state is { IsVisible: true }
            && IsLoaded && IsVisible && Bounds.Width > 0 && Bounds.Height > 0
            && _hostWindow is not { IsVisible: false }
            && _hostWindow is not { WindowState: WindowState.Minimized };
        // Writes only on a change, so an open popup is not reopened on every layout pass.
        if (_cardPopup.IsOpen != wantOpen) _cardPopup.IsOpen = wantOpen;
    }

    /// <summary>
    /// 주 창이 움직이면 열린 팝업의 위치를 다시 계산하게 한다 — 움직임 없이 오프셋을 한 번 흔들어 준다.
    /// </summary>
    private void Reposition()
    {
        // With transitions removed, the +1 and -1 offset writes are not animated; the transitions
        // are restored afterwards for later moves.
        if (!_cardPopup.IsOpen) return;
        var transitions = _cardPopup.Transitions;
        _cardPopup.Transitions = null;
        var offset = _cardPopup.HorizontalOffset;
        _cardPopup.HorizontalOffset = offset + 1;
        _cardPopup.HorizontalOffset = offset;
        _cardPopup.Transitions = transitions;
    }

    /// <summary>
    /// The host window is known only once the overlay is in a visual tree, so attaching happens
    /// here and not in the constructor.
    /// </summary>
    private void OnOverlayLoaded(object? sender, RoutedEventArgs e)
    {
        AttachHostWindow();
        UpdateCardPopupState();
        UpdateDimWindowState();
    }

    /// <summary>
    /// Closes the popup and dim window and drops host subscriptions, so a detached overlay leaves
    /// no extra windows or handlers behind.
    /// </summary>
    private void OnOverlayUnloaded(object? sender, RoutedEventArgs e)
    {
        _cardPopup.IsOpen = false;
        DestroyDimWindow();
        DetachHostWindow();
    }

    private void AttachHostWindow()
    {
        // GetTopLevel gives null, or a non-Window, outside a Window; either way _hostWindow ends
        // up null and no host events are watched.
        var window = TopLevel.GetTopLevel(this) as Window;
        if (ReferenceEquals(window, _hostWindow)) return;

        DetachHostWindow();
        _hostWindow = window;
        if (_hostWindow is null) return;

        _hostWindow.PositionChanged += OnHostWindowMoved;
        _hostWindow.SizeChanged += OnHostWindowResized;
        _hostWindow.ScalingChanged += OnHostWindowDpiChanged;
        // A WindowState change goes through the move handler, so minimizing closes the popup and
        // destroys the dim window, and restoring brings them back.
        _hostStateSub = _hostWindow.GetObservable(Window.WindowStateProperty).Subscribe(
            new AnonymousObserver<WindowState>(_ => OnHostWindowMoved(null, EventArgs.Empty)));
        _hostVisibleSub = _hostWindow.GetObservable(IsVisibleProperty).Subscribe(
            new AnonymousObserver<bool>(OnHostWindowVisibilityChanged));
    }

    private void DetachHostWindow()
    {
        if (_hostWindow is null) return;
        _hostWindow.PositionChanged -= OnHostWindowMoved;
        _hostWindow.SizeChanged -= OnHostWindowResized;
        _hostWindow.ScalingChanged -= OnHostWindowDpiChanged;
        _hostStateSub?.Dispose();
        _hostStateSub = null;
        _hostVisibleSub?.Dispose();
        _hostVisibleSub = null;
        _hostWindow = null;
    }

    /// <summary>
    /// Each host move or resize repositions the popup and re-checks whether the popup and dim
    /// window should exist.
    /// </summary>
    private void OnHostWindowMoved(object? sender, EventArgs e)
    {
        Reposition();
        UpdateCardPopupState();
        UpdateDimWindowState();
    }

    private void OnHostWindowResized(object? sender, SizeChangedEventArgs e)
    {
        Reposition();
        UpdateCardPopupState();
        UpdateDimWindowState();
    }

    /// <summary>
    /// Updates once at once and once more when the dispatcher reaches Render priority, so the dim
    /// window is resynced after the scaling change has been processed.
    /// </summary>
    private void OnHostWindowDpiChanged(object? sender, EventArgs e)
    {
        Reposition();
        UpdateDimWindowState();
        Dispatcher.UIThread.Post(() =>
        {
            if (_state is { IsVisible: true }) UpdateDimWindowState();
        }, DispatcherPriority.Render);
    }

    /// <summary>
    /// On becoming visible, a second check is posted at Loaded priority so the popup and dim window
    /// are re-evaluated after the host has been laid out.
    /// </summary>
    private void OnHostWindowVisibilityChanged(bool visible)
    {
        UpdateCardPopupState();
        UpdateDimWindowState();

        if (visible)
        {
            Dispatcher.UIThread.Post(() =>
            {
                UpdateCardPopupState();
                UpdateDimWindowState();
            }, DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Creates the dim window on first need, then keeps its geometry, bounds and stacking in sync
    /// on every call. Any of the listed conditions failing destroys it instead.
    /// </summary>
    private void UpdateDimWindowState()
    {
        var wantVisible = _state is { IsVisible: true }
            && IsLoaded && IsVisible && Bounds.Width > 0 && Bounds.Height > 0
            && _hostWindow is { IsVisible: true } hostWindow
            && hostWindow.WindowState != WindowState.Minimized;
        if (!wantVisible)
        {
            DestroyDimWindow();
            return;
        }

        if (_dimWindow is null)
        {
            try
            {
                // The new window starts with the in-overlay path's fill and current geometry, so
                // it matches what the path would draw.
                var dim = new TourDimWindow(_hostWindow)
                {
                    DimFill = _dimPath.Fill,
                    DimGeometry = _dimPath.Data,
                };
                dim.ShowDim();
                // 디밍 창의 불투명도는 오버레이의 불투명도를 그대로 따라간다.
                _dimOpacityLink = dim.DimVisual.Bind(
                    Visual.OpacityProperty,
                    this.GetObservable(OpacityProperty));
                _dimWindow = dim;
            }
            catch
            {
                // If creation or binding throws, nothing is kept, and the in-overlay path stays
                // visible as the dimming.
                _dimWindow = null;
                _dimOpacityLink = null;
                _dimPath.IsVisible = true;   // 디밍 창을 못 만들면 오버레이 안의 경로로 덮는다
                return;
            }
        }

        // 디밍은 따로 만든 창이 맡으므로 오버레이 안의 경로는 숨긴다.
        _dimPath.IsVisible = false;
        // Geometry, bounds and z-order are pushed on every call, because the cutout, the overlay
        // size and the popup's window can all change between calls.
        _dimWindow.DimGeometry = _dimPath.Data;
        _dimWindow.SyncBounds(this);
        // 디밍 창은 카드 창 바로 아래에 놓는다.
        _dimWindow.PlaceBelow(HostOf(_cardPopup.IsOpen ? _cardHost : null));
    }

    /// <summary>
    /// Clears both fields before touching the window, so even if Destroy throws, later calls see no
    /// dim window. The in-overlay path is made visible again in every case.
    /// </summary>
    private void DestroyDimWindow()
    {
        var dim = _dimWindow;
        _dimWindow = null;
        var link = _dimOpacityLink;
        _dimOpacityLink = null;
        if (dim is not null)
        {
            try
            {
                link?.Dispose();
                dim.DimGeometry = null;
                dim.Destroy();
            }
            catch
            {
            }
        }

        _dimPath.IsVisible = true;
    }

    /// <summary>
    /// Returns null for a null visual; UpdateDimWindowState passes null when the popup is closed.
    /// </summary>
    private static TopLevel? HostOf(Visual? visual) => visual is null ? null : TopLevel.GetTopLevel(visual);

    // ---------------------------------------------------------------------
    // 단계 그리기 / 배치
    // ---------------------------------------------------------------------

    private void RenderStep(bool animate)
    {
        // Does nothing unless the tour is shown. With animate false, the step is redrawn and
        // placed at once.
        var state = _state;
        if (state is null || !state.IsVisible) return;
        var step = state.CurrentStep;

        // 카드가 이미 열려 있으면 바뀌기 전 글과 바닥 단추를 붙잡아 두고 넘어가는 움직임을 재생한다.
        var cardWasOpen = animate && !state.ReduceMotion && _cardPopup.IsOpen
            && _card.Bounds.Height > 0;
        // Read before the new text is set, so it is the old card height the height animation
        // starts from.
        var previousHeight = _card.Bounds.Height;
        // A failed snapshot turns the step change into an instant swap, with no footer capture
        // either.
        var ghost = cardWasOpen ? SnapshotCardText() : null;
        if (ghost is null) cardWasOpen = false;
        // Passes the new step's IsFirst and IsLast: Prev hides when the new step is first, Skip
        // when it is last. The old visibility is still read from the buttons because they are
        // updated only below.
        var footerBefore = cardWasOpen ? CaptureFooter(state.IsFirst, state.IsLast) : null;

        _prevButton.IsVisible = !state.IsFirst;
        _skipButton.IsVisible = !state.IsLast;

        var stepSymbol = step.Symbol;
        // A Symbol name wins. Otherwise the Icon key is looked up as a Geometry resource, and the
        // icon is hidden when neither yields anything.
        if (!string.IsNullOrEmpty(stepSymbol))
        {
            _stepIcon.FallbackData = null;
            _stepIcon.Symbol = stepSymbol;
            _stepIcon.IsVisible = true;
        }
        else
        {
            var geometry = FindGeometry(step.Icon);
            _stepIcon.Symbol = null;
            _stepIcon.FallbackData = geometry;
            _stepIcon.IsVisible = geometry is not null;
        }
        _titleText.Text = TourCopy.L(step.TitleKey);
        SetBodyInlines(TourCopy.L(step.BodyKey));

        // Guarding total at 1 avoids a division by zero on an empty list. For index 2 of 5,
        // fraction is 0.6 and width 28.8; for index 0 of 20 it gives 2.4, raised to the 4 minimum.
        var total = Math.Max(1, state.Steps.Count);
        var fraction = (double)(state.CurrentIndex + 1) / total;
        var progressWidth = Math.Max(4, 48 * fraction);

        _prevButtonText.Text = TourCopy.L("common.previous");
        _skipButtonText.Text = TourCopy.L("common.skip");
        // ApplyWaiting may replace this with the waiting label straight away.
        _nextButtonText.Text = TourCopy.L(state.IsLast ? "common.getStarted" : "common.next");
        ApplyWaiting(state);

        // The action button shows only when the step has both an action id and a label key.
        _actionButton.IsVisible = step.ActionId is not null && step.ActionLabelKey is not null;
        _actionButtonText.Text = step.ActionLabelKey is not null ? TourCopy.L(step.ActionLabelKey) : string.Empty;

        // 새 단계의 카드 높이를 미리 재서 배치와 높이 움직임에 쓴다.
        var cardHeightTarget = cardWasOpen ? MeasureCardHeight() : (double?)null;
        _cardHeightTarget = cardHeightTarget;

        // force makes placement re-apply the cutout and card position even if they look unchanged.
        // stepChange asks for a motion kind, which comes back None when placement snapped.
        var motion = ResolveAndPlace(force: true, stepChange: cardWasOpen);

        // A None motion makes both animators just reset to the final layout and set the progress
        // width directly.
        AnimateStepChange(cardWasOpen ? motion : TourStepMotion.None, ghost, previousHeight, cardHeightTarget, progressWidth);
        AnimateFooter(cardWasOpen ? motion : TourStepMotion.None, footerBefore);

        // Focus is taken only if focus is not already somewhere inside the overlay, so a focused
        // child button keeps it.
        Dispatcher.UIThread.Post(() =>
        {
            if (_state is { IsVisible: true } && IsVisible && !HasKeyboardFocusInside()) Focus();
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// 카드의 글 영역을 그림으로 찍는다 — 단계 전환 동안 바뀌기 전 글을 보여 주는 데 쓴다.
    /// </summary>
    private (RenderTargetBitmap Bitmap, Size Size)? SnapshotCardText()
    {
        // The pixel size is DIP size times render scaling, rounded up and at least 1, with DPI 96
        // times scale so the bitmap maps back to the same DIP size. For 300.4x120 at 1.5 this
        // gives 451x180 pixels at 144 DPI.
        var size = _cardText.Bounds.Size;
        if (size.Width <= 0 || size.Height <= 0) return null;
        var scale = TopLevel.GetTopLevel(_cardText)?.RenderScaling ?? 1;
        if (scale <= 0) scale = 1;

        try
        {
            // Forces full, non-animated opacity first, so a snapshot taken during an unfinished
            // fade shows the text fully.
            _cardText.Transitions = null;
            _cardText.Opacity = 1;
            var bitmap = new RenderTargetBitmap(
                new PixelSize(Math.Max(1, (int)Math.Ceiling(size.Width * scale)),
                              Math.Max(1, (int)Math.Ceiling(size.Height * scale))),
                new Vector(96 * scale, 96 * scale));
            bitmap.Render(_cardText);
            return (bitmap, size);
        }
        catch (Exception ex)
        {
            Log.Warning("[투어/카드] 단계 전환 사진 실패 — 즉시 교체 {Type} size={W:F0}x{H:F0} scale={S}",
                ex.GetType().Name, size.Width, size.Height, scale);
            return null;
        }
    }

    /// <summary>
    /// 카드가 고정 높이 없이 가질 높이를 잰다 — 재고 나서 원래 높이로 되돌린다.
    /// </summary>
    private double MeasureCardHeight()
    {
        // NaN height lets the content decide, measured at the fixed card width with unbounded
        // height. The preset is written back so the visible height stays put until the animation
        // starts; clearing transitions keeps both writes from animating.
        var preset = _card.Height;
        _card.Transitions = null;
        _card.Height = double.NaN;
        _card.Measure(new Size(CardWidth, double.PositiveInfinity));
        var height = _card.DesiredSize.Height;
        _card.Height = preset;
        return height;
    }

    /// <summary>
    /// 카드 높이·진도 막대를 새 값으로 움직이고, 옛 글 사진은 흐려지며 새 글이 드러나게 한다.
    /// </summary>
    private void AnimateStepChange(TourStepMotion motion, (RenderTargetBitmap Bitmap, Size Size)? ghost,
        double fromHeight, double? toHeight, double progressWidth)
    {
        // Every call takes a new token, so callbacks from an earlier step change stop applying.
        // Any missing input falls back to an instant reset.
        var token = ++_stepAnimGeneration;
        if (motion == TourStepMotion.None || ghost is null || toHeight is null)
        {
            ResetStepAnimation();
            _progressFill.Width = progressWidth;
            return;
        }

        // Spring motion uses the spring's settling time as its duration; ease-in-out uses 220 ms.
        // Fades use the clamped spring or the same curve.
        var toH = (double)toHeight;
        var spring = motion == TourStepMotion.Spring;
        var duration = spring ? CardSpring.Settling : StepEaseInOutDuration;
        var moveEasing = spring ? (Easing)CardSpring : StepEaseInOut;
        var fadeEasing = spring ? (Easing)CardSpringOpacity : StepEaseInOut;

        // Disposes any previous ghost bitmap before the new one takes its place.
        ClearGhost();

        // 옛 높이와 옛 글 사진에서 시작한다.
        _card.Transitions = null;
        _card.Height = fromHeight;
        _cardGhost.Transitions = null;
        _cardGhost.Source = ghost.Value.Bitmap;
        _cardGhost.Width = ghost.Value.Size.Width;
        _cardGhost.Height = ghost.Value.Size.Height;
        _cardGhost.Opacity = 1;
        _cardGhost.IsVisible = true;
        _cardText.Transitions = null;
        _cardText.Opacity = 0;
        _progressFill.Transitions = null;

        // 시작 상태가 한 번 그려진 뒤에 전환을 걸고 목표 값으로 바꾼다.
        Dispatcher.UIThread.Post(() =>
        {
            if (token != _stepAnimGeneration) return;
            _card.Transitions =
            [
                new DoubleTransition { Property = HeightProperty, Duration = duration, Easing = moveEasing }
            ];
            _cardGhost.Transitions =
            [
                new DoubleTransition { Property = OpacityProperty, Duration = duration, Easing = fadeEasing }
            ];
            _cardText.Transitions =
            [
                new DoubleTransition { Property = OpacityProperty, Duration = duration, Easing = fadeEasing }
            ];
            _progressFill.Transitions =
            [
                new DoubleTransition { Property = WidthProperty, Duration = duration, Easing = moveEasing }
            ];
            _card.Height = toH;
            _cardGhost.Opacity = 0;
            _cardText.Opacity = 1;
            _progressFill.Width = progressWidth;
        }, DispatcherPriority.Render);

        // 16 ms after the transitions should end, the reset restores auto height and full text
        // opacity and disposes the ghost, unless a newer step change took over.
        DispatcherTimer.RunOnce(() =>
        {
            if (token != _stepAnimGeneration) return;
            ResetStepAnimation();
        }, duration + TimeSpan.FromMilliseconds(16));
    }

    /// <summary>
    /// Bumping the generation here also cancels pending callbacks. NaN height returns the card to
    /// sizing by content.
    /// </summary>
    private void ResetStepAnimation()
    {
        _stepAnimGeneration++;
        ClearGhost();
        _card.Transitions = null;
        _card.Height = double.NaN;
        _cardHeightTarget = null;
        _cardText.Transitions = null;
        _cardText.Opacity = 1;
        _progressFill.Transitions = null;
    }

    /// <summary>
    /// Detaches the bitmap from the Image before disposing it, so the Image never renders a
    /// disposed bitmap.
    /// </summary>
    private void ClearGhost()
    {
        _cardGhost.Transitions = null;
        _cardGhost.IsVisible = false;
        var old = _cardGhost.Source as RenderTargetBitmap;
        _cardGhost.Source = null;
        old?.Dispose();
    }

    /// <summary>
    /// Records each side button's visibility, drawn position and position inside _cardBody, plus a
    /// bitmap for buttons about to hide, and the Next button's width and text.
    /// </summary>
    private FooterBefore CaptureFooter(bool prevHides, bool skipHides)
    {
        FooterButtonBefore Of(Button button, bool hides)
        {
            // 진행 중인 이동 변환까지 더한, 지금 보이는 위치다.
            var ox = button.Bounds.X + ((button.RenderTransform as TranslateTransform)?.X ?? 0);
            // Falls back to (ox, 0) if the button cannot be mapped into _cardBody.
            var body = button.TranslatePoint(new Point(0, 0), _cardBody) ?? new Point(ox, 0);
            // 이번 단계에서 사라질 단추는 사진으로 붙잡아 둔다.
            var ghost = button.IsVisible && hides ? SnapshotControl(button) : null;
            return new FooterButtonBefore(button.IsVisible, ox, body, ghost);
        }

        _nextTextBefore = _nextButtonText.Text;
        return new FooterBefore(
            Prev: Of(_prevButton, prevHides),
            Skip: Of(_skipButton, skipHides),
            NextWidth: _nextButton.Bounds.Width);
    }

    /// <summary>
    /// 사라지는 단추를 그림으로 찍는다.
    /// </summary>
    private (RenderTargetBitmap Bitmap, Size Size)? SnapshotControl(Control control)
    {
        var size = control.Bounds.Size;
        if (size.Width <= 0 || size.Height <= 0) return null;
        var scale = TopLevel.GetTopLevel(control)?.RenderScaling ?? 1;
        if (scale <= 0) scale = 1;
        try
        {
            var bitmap = new RenderTargetBitmap(
                new PixelSize(Math.Max(1, (int)Math.Ceiling(size.Width * scale)),
                              Math.Max(1, (int)Math.Ceiling(size.Height * scale))),
                new Vector(96 * scale, 96 * scale));
            bitmap.Render(control);
            return (bitmap, size);
        }
        catch (Exception ex)
        {
            Log.Warning("[투어/카드] 사라지는 단추 사진 실패 — 바로 사라짐 {Type} size={W:F0}x{H:F0} scale={S}",
                ex.GetType().Name, size.Width, size.Height, scale);
            return null;
        }
    }

    /// <summary>
    /// 바닥 단추 줄을 옛 배치에서 새 배치로 옮긴다 — 남는 단추는 미끄러지고, 새로 생긴 단추는 드러나고,
    /// 사라진 단추는 사진으로 흐려지며, 다음 단추는 폭과 글을 바꾼다.
    /// </summary>
    private void AnimateFooter(TourStepMotion motion, FooterBefore? before)
    {
        // Starts by removing all earlier footer motion and ghosts, so overlapping step changes
        // never stack transforms or images.
        var gen = ++_footerGeneration;
        ResetFooterMotion();
        if (motion == TourStepMotion.None || before is null) return;

        var spring = motion == TourStepMotion.Spring;
        var duration = spring ? CardSpring.Settling : StepEaseInOutDuration;
        var moveEasing = spring ? (Easing)CardSpring : StepEaseInOut;
        var fadeEasing = spring ? (Easing)CardSpringOpacity : StepEaseInOut;

        var bodyBounds = _footerRow.Bounds;
        // A footer row with zero width cannot be laid out meaningfully, so it stays in its reset
        // state.
        if (bodyBounds.Width <= 0) return;
        // 새 글이 들어간 단추 줄을 바로 다시 재고 배치해 새 위치를 얻는다.
        for (Visual? v = _nextButtonText; v is not null && !ReferenceEquals(v, _footerRow); v = v.GetVisualParent())
            (v as Layoutable)?.InvalidateMeasure();
        _footerRow.InvalidateMeasure();
        _footerRow.Measure(new Size(bodyBounds.Width, double.PositiveInfinity));
        _footerRow.Arrange(bodyBounds);
        // If Next is 80 wide and "get started" needs 120, delta is 40 and the Next button grows by
        // 40 over the animation.
        var nextFrom = before.NextWidth;
        var nextTo = _nextButton.Bounds.Width;
        var delta = nextTo - nextFrom;

        var starts = new List<(Control Control, double StartX, bool JustShown)>();
        foreach (var (button, before2) in new[] { (_prevButton, before.Prev), (_skipButton, before.Skip) })
        {
            // Start offset = old X − new X − delta. With old X 200, new X 160 and delta 40 the
            // start offset is 0, so there is no slide, because the Next width animation moves the
            // button instead.
            if (button.IsVisible && before2.Visible)
            {
                // 다음 단추 폭이 변한 만큼은 그 폭 움직임이 따로 메워 준다.
                starts.Add((button, before2.X - button.Bounds.X - delta, false));
            }
            else if (button.IsVisible)
            {
                // A newly shown button starts offset by −delta at zero opacity, then slides and
                // fades in.
                starts.Add((button, -delta, true));
            }
            else if (before2.Visible && before2.Ghost is { } ghost)
            {
                AddFooterGhost(ghost, before2.InBody);
            }
        }

        foreach (var (control, startX, justShown) in starts)
        {
            // Offsets of 0.25 DIP or less are skipped; width changes of 0.5 or less below are not
            // animated.
            if (Math.Abs(startX) > 0.25)
                control.RenderTransform = new TranslateTransform(startX, 0);
            if (justShown)
            {
                control.Transitions = null;
                control.Opacity = 0;
            }
        }

        var animateWidth = Math.Abs(delta) > 0.5;
        if (animateWidth)
        {
            _nextButton.Transitions = null;
            // Pins the Next button at its old width; ResetFooterMotion later restores auto width
            // with NaN.
            _nextButton.Width = nextFrom;
        }

        // 다음 단추 글이 바뀌면 옛 글과 새 글을 맞바꾸며 흐린다.
        var crossFade = !string.IsNullOrEmpty(_nextTextBefore) && _nextTextBefore != _nextButtonText.Text;
        if (crossFade)
        {
            _nextButtonGhost.Transitions = null;
            _nextButtonGhost.Text = _nextTextBefore;
            _nextButtonGhost.Opacity = 1;
            _nextButtonGhost.IsVisible = true;
            _nextButtonText.Transitions = null;
            _nextButtonText.Opacity = 0;
        }

        // At Render priority, the start state is drawn before transitions are attached and the
        // targets set; a newer footer generation skips it.
        Dispatcher.UIThread.Post(() =>
        {
            if (gen != _footerGeneration) return;
            foreach (var (c, _, justShown) in starts)
            {
                if (c.RenderTransform is TranslateTransform tr)
                {
                    tr.Transitions =
                    [
                        new DoubleTransition
                        {
                            Property = TranslateTransform.XProperty,
                            Duration = duration,
                            Easing = moveEasing
                        }
                    ];
                    // Sliding X to 0 brings each button to the position the fresh layout gave it.
                    tr.X = 0;
                }

                if (justShown)
                {
                    c.Transitions =
                    [
                        new DoubleTransition
                        {
                            Property = OpacityProperty,
                            Duration = duration,
                            Easing = fadeEasing
                        }
                    ];
                    c.Opacity = 1;
                }
            }

            foreach (var ghost in _footerGhosts)
            {
                ghost.Transitions =
                [
                    new DoubleTransition
                    {
                        Property = OpacityProperty,
                        Duration = duration,
                        Easing = fadeEasing
                    }
                ];
                ghost.Opacity = 0;
            }
            if (animateWidth)
            {
                _nextButton.Transitions =
                [
                    new DoubleTransition
                    {
                        Property = WidthProperty,
                        Duration = duration,
                        Easing = moveEasing
                    }
                ];
                _nextButton.Width = nextTo;
            }

            if (crossFade)
            {
                _nextButtonGhost.Transitions =
                [
                    new DoubleTransition
                    {
                        Property = OpacityProperty,
                        Duration = duration,
                        Easing = fadeEasing
                    }
                ];
                _nextButtonText.Transitions =
                [
                    new DoubleTransition
                    {
                        Property = OpacityProperty,
                        Duration = duration,
                        Easing = fadeEasing
                    }
                ];
                _nextButtonGhost.Opacity = 0;
                _nextButtonText.Opacity = 1;
            }
        }, DispatcherPriority.Render);

        // Clears transforms, pinned width, cross-fade text and ghost images 16 ms after the
        // motion's length, unless a newer footer change has taken over.
        DispatcherTimer.RunOnce(() =>
        {
            if (gen != _footerGeneration) return;
            ResetFooterMotion();
        }, duration + TimeSpan.FromMilliseconds(16));
    }

    /// <summary>
    /// 사라진 단추의 사진을 옛 자리에 올려 둔다.
    /// </summary>
    private void AddFooterGhost((RenderTargetBitmap Bitmap, Size Size) ghost, Point inBody)
    {
        // Top-left alignment plus a margin of InBody places the image exactly where the button was
        // drawn in _cardBody. It takes no hit testing, so it never intercepts clicks.
        var image = new Image
        {
            Source = ghost.Bitmap,
            Width = ghost.Size.Width,
            Height = ghost.Size.Height,
            Stretch = Stretch.Fill,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(inBody.X, inBody.Y, 0, 0),
            IsHitTestVisible = false,
            Opacity = 1
        };
        _footerGhosts.Add(image);
        _cardBody.Children.Add(image);
    }

    /// <summary>
    /// 바닥 단추 줄의 움직임을 모두 걷어 내고 사진을 치운다.
    /// </summary>
    private void ResetFooterMotion()
    {
        // Puts every footer element back to its untransformed, fully opaque, auto-width state, and
        // disposes each ghost bitmap as it is removed.
        foreach (var button in new Control[] { _prevButton, _skipButton })
        {
            button.Transitions = null;
            button.Opacity = 1;
            button.RenderTransform = null;
        }
        _nextButton.Transitions = null;
        _nextButton.Width = double.NaN;
        _nextButtonGhost.Transitions = null;
        _nextButtonGhost.IsVisible = false;
        _nextButtonGhost.Text = string.Empty;
        _nextButtonText.Transitions = null;
        _nextButtonText.Opacity = 1;
        foreach (var ghost in _footerGhosts)
        {
            _cardBody.Children.Remove(ghost);
            (ghost.Source as RenderTargetBitmap)?.Dispose();
            ghost.Source = null;
        }
        _footerGhosts.Clear();
    }

    /// <summary>
    /// A null Background is not hit-testable in Avalonia, so on steps with a WaitKey, pointer input
    /// passes through to the app. Transparent catches clicks outside the card.
    /// </summary>
    private void ApplyWaiting(TourState state)
    {
        // 기다리는 단계에서는 오버레이가 입력을 막지 않게 배경을 비운다.
        var overlayBehindStep = state.CurrentStep.WaitKey is not null;
        _rootGrid.Background = overlayBehindStep ? null : Brushes.Transparent;
        // While waiting, Next is disabled and shows the waiting label; otherwise it shows the
        // normal label for the step.
        _nextButton.IsEnabled = !state.IsWaiting;
        if (state.IsWaiting)
            _nextButtonText.Text = TourCopy.L("basicTutorial.waiting");
        else
            _nextButtonText.Text = TourCopy.L(state.IsLast ? "common.getStarted" : "common.next");
    }

    /// <summary>
    /// 키보드 포커스가 이 오버레이 안에 있는지 본다.
    /// </summary>
    private bool HasKeyboardFocusInside()
    {
        // Walks up the visual parents from the focused element; reaching this overlay means focus
        // is inside. No focus manager or focused element gives false.
        for (Visual? v = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as Visual;
             v is not null;
             v = v.GetVisualParent())
        {
            if (ReferenceEquals(v, this)) return true;
        }
        return false;
    }

    /// <summary>
    /// Searches this control's resources with its theme variant first, then the application's. A
    /// value that is not a Geometry counts as not found.
    /// </summary>
    private Geometry? FindGeometry(string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        if (this.TryFindResource(key, ActualThemeVariant, out var value) && value is Geometry g) return g;
        if (Application.Current is { } app
            && app.TryFindResource(key, app.ActualThemeVariant, out var fromApp)
            && fromApp is Geometry g2)
            return g2;
        return null;
    }

    /// <summary>
    /// 본문을 글 조각으로 나눠 넣는다 — '*'는 기울임, '**'는 굵게, 줄바꿈은 그대로 둔다.
    /// </summary>
    private void SetBodyInlines(string raw)
    {
        // Creates the inline collection if the TextBlock has none yet.
        var inlines = _bodyText.Inlines ??= [];
        inlines.Clear();

        var emphasized = false;
        var strong = false;
        var segment = new StringBuilder();
        // Splits the pending text on '\n' into runs with LineBreaks between them, styled by the
        // flags active when the flush happens. Empty pieces add only the break.
        void FlushSegment()
        {
            if (segment.Length == 0) return;
            var lines = segment.ToString().Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                if (i > 0) inlines.Add(new LineBreak());
                if (lines[i].Length == 0) continue;
                var run = new Run(lines[i]);
                if (emphasized) run.FontStyle = FontStyle.Italic;
                if (strong) run.FontWeight = FontWeight.SemiBold;
                inlines.Add(run);
            }
            segment.Clear();
        }

        for (var i = 0; i < raw.Length; i++)
        {
            var c = raw[i];
            // A double asterisk is checked first, so "***" toggles bold and then italic.
            if (c == '*' && i + 1 < raw.Length && raw[i + 1] == '*')
            {
                FlushSegment();
                strong = !strong;
                i++;
            }
            else if (c == '*')
            {
                FlushSegment();
                emphasized = !emphasized;
            }
            else
            {
                segment.Append(c);
            }
        }
        // 닫히지 않은 표시는 글자 그대로 되살린다.
        if (emphasized)
        {
            emphasized = false;
            segment.Insert(0, '*');
        }
        if (strong)
        {
            strong = false;
            segment.Insert(0, "**");
        }
        FlushSegment();
    }

    // ---------------------------------------------------------------------
    // 강조 틀과 카드 배치
    // ---------------------------------------------------------------------

    private void OnRegistryChanged()
    {
        // Posted so the re-placement runs after whatever raised the registry change, without
        // forcing an update.
        if (_state is not { IsVisible: true }) return;
        Dispatcher.UIThread.Post(() => ResolveAndPlace(false));
    }

    /// <summary>
    /// Runs on every layout pass; ResolveAndPlace returns early unless the cutout or card moved by
    /// more than half a DIP.
    /// </summary>
    private void OnLayoutUpdated(object? sender, EventArgs e)
    {
        UpdateCardPopupState();
        UpdateDimWindowState();
        ResolveAndPlace(false);
    }

    /// <summary>
    /// 이번 단계의 강조 틀을 찾아 디밍을 잘라 내고 카드를 옮긴다.
    /// 돌려주는 값은 단계 전환에 쓸 움직임의 종류다.
    /// </summary>
    private TourStepMotion ResolveAndPlace(bool force, bool stepChange = false)
    {
        // Returns None when re-entered, when the tour is hidden, or when the overlay has no size
        // yet.
        if (_placing) return TourStepMotion.None;
        var state = _state;
        if (state is not { IsVisible: true }) return TourStepMotion.None;
        var size = Bounds.Size;
        if (size.Width <= 0 || size.Height <= 0) return TourStepMotion.None;

        _placing = true;
        try
        {
            var step = state.CurrentStep;
            // A null result, or a rect that does not intersect the overlay, means no cutout and a
            // card placed at the centre.
            var rect = TourFrameRegistry.Resolve(step.TargetKey, this);
            // 화면 밖에 있는 틀은 없는 것으로 친다.
            if (rect is { } r && !r.Intersects(new Rect(0, 0, size.Width, size.Height)))
                rect = null;

            var cutout = rect?.Inflate(CutoutPad);
            // Height precedence: the measured target for this step change, then the card's current
            // height, then the 300 estimate.
            var cardH = _cardHeightTarget ?? (_card.Bounds.Height > 0 ? _card.Bounds.Height : CardEstimatedHeight);
            // 작업 흐름 단계에서는 카드가 튜토리얼 카드 영역을 피해 그 옆에 선다.
            Rect? anchor = null;
            var targetKey = step.TargetKey;
            // For workflow target keys, the card goes beside the workflow tutorial card's area; if
            // that area cannot be resolved, normal placement is used.
            if (targetKey is not null
                && (targetKey.StartsWith("wfPart.", StringComparison.Ordinal) || targetKey == "workflowTutorialCard"))
                anchor = TourFrameRegistry.Resolve("workflowTutorialCard", this);
            var cardCenter = anchor is { } panel
                ? CardBeside(panel, rect, size, cardH)
                : CardPosition(rect, size, cardH);
            // Converts the chosen centre to a top-left, e.g. centre (634, 200) with height 300
            // gives (424, 50).
            var desiredTopLeft = new Point(cardCenter.X - CardWidth / 2, cardCenter.Y - cardH / 2);

            // Changes within 0.5 DIP are ignored unless force is set.
            var cutoutChanged = force || !RectNearlyEquals(cutout, _lastCutout);
            var cardChanged = force
                              || _lastCardTopLeft is not { } lt
                              || Math.Abs(desiredTopLeft.X - lt.X) > 0.5
                              || Math.Abs(desiredTopLeft.Y - lt.Y) > 0.5;
            if (!cutoutChanged && !cardChanged) return TourStepMotion.None;

            // 처음 자리를 잡을 때와 움직임 줄이기가 켜졌을 때는 바로 옮긴다.
            var snap = _snapNextPlacement || state.ReduceMotion;
            // A motion kind is chosen only for step changes, from whether the cutout really moved
            // and whether reduced motion is on.
            var motion = stepChange
                ? TourCardMotion.ForStepChange(!RectNearlyEquals(cutout, _lastCutout), state.ReduceMotion)
                : TourStepMotion.None;

            if (cutoutChanged) ApplyCutout(size, cutout);
            if (cardChanged) ApplyCardPosition(desiredTopLeft, snap, motion);
            // Snapping continues until the popup is open, so placements made while it is closed
            // never animate.
            _snapNextPlacement = !_cardPopup.IsOpen;
            // A snap returns None, so RenderStep swaps the card text and footer without animation.
            return snap ? TourStepMotion.None : motion;
        }
        finally
        {
            _placing = false;
        }
    }

    /// <summary>
    /// Two nulls count as equal and one null as different; otherwise each of X, Y, width and height
    /// must differ by less than 0.5.
    /// </summary>
    private static bool RectNearlyEquals(Rect? a, Rect? b)
    {
        if (a is null || b is null) return a is null && b is null;
        return Math.Abs(((Rect)a).X - ((Rect)b).X) < 0.5 &&
               Math.Abs(((Rect)a).Y - ((Rect)b).Y) < 0.5 &&
               Math.Abs(((Rect)a).Width - ((Rect)b).Width) < 0.5 &&
               Math.Abs(((Rect)a).Height - ((Rect)b).Height) < 0.5;
    }

    /// <summary>
    /// 화면 전체를 덮는 사각형에서 강조 틀(둥근 모서리)을 뺀 모양으로 디밍을 그린다.
    /// </summary>
    private void ApplyCutout(Size size, Rect? cutout)
    {
        // Exclude mode subtracts the rounded cutout from a rect covering the whole overlay;
        // without a cutout the whole overlay is dimmed.
        var fullRect = new RectangleGeometry(new Rect(0, 0, size.Width, size.Height));
        if (cutout is { } c)
        {
            _dimPath.Data = new CombinedGeometry(
                GeometryCombineMode.Exclude,
                fullRect,
                new RectangleGeometry { Rect = c, RadiusX = CutoutRadius, RadiusY = CutoutRadius });
        }
        else
        {
            _dimPath.Data = fullRect;
        }
        // Pushed straight to the dim window too, so it does not lag until the next
        // UpdateDimWindowState.
        if (_dimWindow is not null) _dimWindow.DimGeometry = _dimPath.Data;
        _lastCutout = cutout;
    }

    /// <summary>
    /// 카드 팝업을 옮긴다 — 바로 옮기거나, 주어진 움직임으로 미끄러지게 한다.
    /// </summary>
    private void ApplyCardPosition(Point topLeft, bool snap, TourStepMotion motion = TourStepMotion.None)
    {
        // A card top-left of (500, 200) gives popup offsets (468, 168).
        var ox = topLeft.X - CardShadowPadLeft;
        var oy = topLeft.Y - CardShadowPadTop;
        if (snap)
        {
            _cardPopup.Transitions = null;
            _cardPopup.HorizontalOffset = ox;
            _cardPopup.VerticalOffset = oy;
            // 자리를 잡은 뒤부터는 스프링 움직임으로 따라가게 한다.
            Dispatcher.UIThread.Post(() =>
            {
                if (_snapNextPlacement || _cardPopup.Transitions is not null) return;
                _cardPopup.Transitions = CardMoveTransitions(TourStepMotion.Spring);
                _cardMoveKind = TourStepMotion.Spring;
            }, DispatcherPriority.Render);
        }
        else
        {
            // Any motion other than EaseInOut, None included, slides with the spring.
            var kind = motion == TourStepMotion.EaseInOut ? TourStepMotion.EaseInOut : TourStepMotion.Spring;
            // Rebuilt only when missing or of another kind, so repeated moves of the same kind
            // reuse the running transitions.
            if (_cardPopup.Transitions is null || _cardMoveKind != kind)
            {
                _cardPopup.Transitions = CardMoveTransitions(kind);
                _cardMoveKind = kind;
            }
            _cardPopup.HorizontalOffset = ox;
            _cardPopup.VerticalOffset = oy;
        }
        _lastCardTopLeft = topLeft;
    }

    /// <summary>
    /// Both offsets share one duration and easing so the card moves in a straight line: 220 ms
    /// ease-in-out, or the spring with its settling time.
    /// </summary>
    private static global::Avalonia.Animation.Transitions CardMoveTransitions(TourStepMotion kind)
    {
        var ease = kind == TourStepMotion.EaseInOut;
        var duration = kind == TourStepMotion.EaseInOut ? StepEaseInOutDuration : CardSpring.Settling;
        var easing = ease ? StepEaseInOut : CardSpring;
        return
        [
            new DoubleTransition
            {
                Property = Popup.HorizontalOffsetProperty,
                Duration = duration,
                Easing = easing
            },
            new DoubleTransition
            {
                Property = Popup.VerticalOffsetProperty,
                Duration = duration,
                Easing = easing
            }
        ];
    }

    // ---- 카드 중심 위치 (화면 경계 32 여백 + 카드 폭 420)

    private static Point CardPosition(Rect? rect, Size size, double cardH)
    {
        // Clamp keeps the centre halfW+32 from the sides and halfH+32 from top and bottom. With
        // height 300 this gives x in [242, W−242] and y in [182, H−182]; on an overlay narrower
        // than 484, Max wins and x becomes 242.
        var halfW = CardWidth / 2;                       // 210
        var halfH = cardH / 2;
        Point Clamp(Point q) => new(
            Math.Max(halfW + EdgePad, Math.Min(size.Width - halfW - EdgePad, q.X)),
            Math.Max(halfH + EdgePad, Math.Min(size.Height - halfH - EdgePad, q.Y)));

        // 강조 틀이 없으면 화면 가운데에 둔다.
        if (rect is not { } r) return Clamp(new Point(size.Width / 2, size.Height / 2));

        // Free space between the target and each overlay edge.
        var dR = size.Width - r.Right;                   // 오른쪽 빈 자리
        var dL = r.Left;                                  // 왼쪽 빈 자리
        var dB = size.Height - r.Bottom;                 // 아래쪽 빈 자리
        var dT = r.Top;                                   // 위쪽 빈 자리

        // A side fits when its free space holds the card plus margins: 476 horizontally, or 24 +
        // cardH + 32 vertically (356 for a 300 card).
        const double beside = 420 + 56;                         // 카드 폭 + 옆 여유
        var vert = CardGap + cardH + EdgePad;            // 간격 + 카드 높이 + 가장자리 여백

        // Codes 0 to 3 stand for right, left, below and above.
        var sides = new (int Code, double Gap, bool Fits)[]
        {
            (0, dR, dR >= beside),
            (1, dL, dL >= beside),
            (2, dB, dB >= vert),
            (3, dT, dT >= vert)
        };

        // The card is aligned with the target's centre, clamped so it stays on screen.
        var midY = Math.Max(halfH + EdgePad, Math.Min(size.Height - halfH - EdgePad, r.Y + r.Height / 2));
        var midX = Math.Max(halfW + EdgePad, Math.Min(size.Width - halfW - EdgePad, r.X + r.Width / 2));

        // 가장 넓은 쪽부터 보고, 카드가 들어가는 첫 쪽에 둔다.
        foreach (var (code, _, fits) in sides.OrderByDescending(s => s.Gap))
        {
            if (!fits) continue;
            return code switch
            {
                0 => Clamp(new Point(r.Right + CardGap + halfW, midY)),
                1 => Clamp(new Point(r.Left - CardGap - halfW, midY)),
                2 => Clamp(new Point(midX, r.Bottom + CardGap + halfH)),
                _ => Clamp(new Point(midX, r.Top - CardGap - halfH))
            };
        }

        // If no side fits, the card is placed at the clamped centre of the overlay.
        return Clamp(new Point(size.Width / 2, size.Height / 2));
    }

    /// <summary>
    /// Tries right, left, below and above of the avoided area in fixed order. The card is centred
    /// vertically on the focus rect, or on the avoided area when there is none, and horizontally on
    /// the avoided area for the below and above cases.
    /// </summary>
    private static Point CardBeside(Rect avoid, Rect? focus, Size size, double cardH)
    {
        var halfW = CardWidth / 2;
        var halfH = cardH / 2;
        Point Clamp(Point p) => new(
            Math.Max(halfW + EdgePad, Math.Min(size.Width - halfW - EdgePad, p.X)),
            Math.Max(halfH + EdgePad, Math.Min(size.Height - halfH - EdgePad, p.Y)));

        var r = focus ?? avoid;
        var centerY = r.Y + r.Height / 2;                // 강조 틀의 세로 가운데에 맞춘다
        var midX = avoid.X + avoid.Width / 2;

        var beside = 420 + 56;                           // 카드 폭 + 옆 여유
        var vert = CardGap + cardH + EdgePad;

        if (size.Width - avoid.Right >= beside)
            return Clamp(new Point(avoid.Right + CardGap + halfW, centerY));
        if (avoid.Left >= beside)
            return Clamp(new Point(avoid.Left - CardGap - halfW, centerY));
        if (size.Height - avoid.Bottom >= vert)
            return Clamp(new Point(midX, avoid.Bottom + CardGap + halfH));
        if (avoid.Top >= vert)
            return Clamp(new Point(midX, avoid.Top - CardGap - halfH));
        // If nothing fits, the card is pushed against the overlay edge on the side with more free
        // space.
        if (size.Width - avoid.Right >= avoid.Left)
            return Clamp(new Point(size.Width - halfW - EdgePad, centerY));
        return Clamp(new Point(halfW + EdgePad, centerY));
    }

    // ---------------------------------------------------------------------
    // 단추와 키보드
    // ---------------------------------------------------------------------

    private void OnPrevClick(object? sender, RoutedEventArgs e) => _state?.Previous();
    /// <summary>
    /// Clicks before Bind do nothing, since _state is still null.
    /// </summary>
    private void OnSkipClick(object? sender, RoutedEventArgs e) => _state?.Skip();
    private void OnNextClick(object? sender, RoutedEventArgs e) => _state?.Next();
    /// <summary>
    /// The action runs only while the tour is shown, for the step that is current at click time.
    /// </summary>
    private void OnActionClick(object? sender, RoutedEventArgs e)
    {
        var state = _state;
        if (state is { IsVisible: true })
            TourManager.Shared.RunStepAction(state, state.CurrentStep);
    }

    /// <summary>
    /// Esc는 건너뛰기(마지막 단계 제외), Enter는 다음으로 넘긴다.
    /// </summary>
    private void OnTunnelKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape skips on every step but the last, and Enter advances. Handled stops the routed
        // key event, so a focused button does not also act on Enter.
        var state = _state;
        if (state is not { IsVisible: true }) return;

        if (e.Key == Key.Escape && !state.IsLast)
        {
            state.Skip();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            state.Next();
            e.Handled = true;
        }
    }

    /// <summary>단계가 바뀌기 직전 바닥 단추 하나의 상태다.</summary>
    private sealed record FooterButtonBefore(bool Visible, double X, Point InBody, (RenderTargetBitmap Bitmap, Size Size)? Ghost);

    /// <summary>단계가 바뀌기 직전 바닥 단추 줄의 상태다.</summary>
    private sealed record FooterBefore(FooterButtonBefore Prev, FooterButtonBefore Skip, double NextWidth);
}
