using System;
using System.Collections.Generic;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.MainUI.EmailDetail;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Avalonia.Views.MainUI.EmailDetail;

/// <summary>
/// The reading pane's state, its constructor, the view model hook-up and the named parts that
/// InitializeComponent registers.
/// </summary>
public partial class EmailDetailView
{
    private EmailDetailViewModel? _vm;
    /// <summary>The MainUIViewModel this view wrapped into its own EmailDetailViewModel; Loaded wraps it again after a detach.</summary>
    private MainUIViewModel? _wrappedMain;
    private EmailDetailViewModel? _bannerVm;

    private readonly List<WindowlessWebViewHost> _hosts = new();
    private readonly List<WindowlessWebViewHost> _bodyWebViews = new();
    private WindowlessWebViewHost? _activeHost;
    private readonly Dictionary<WindowlessWebViewHost, ulong> _shellReadyNav = new();
    private readonly Dictionary<WindowlessWebViewHost, Dictionary<string, Rect>> _tourRects = new();

    private readonly Dictionary<string, StripSection> _stripSecs = new(StringComparer.Ordinal);
    private readonly HashSet<string> _fallbackTailPosted = new(StringComparer.Ordinal);
    private string? _stripCurKey;
    private bool _stripNeedsRender;
    private bool _stripPendingClear;
    private ulong _contentSeq;
    private int _rkSeq;

    private bool _paneDetached;
    private bool _firstPage;
    private bool _slideDown;
    private bool _slidePending;
    private long _slideToken;
    private string _refreshReason = string.Empty;

    private DispatcherTimer? _inflightPageRefresh;
    private DispatcherTimer? _historyPageRefresh;
    private DispatcherTimer? _clearFocusDebounce;
    private DispatcherTimer? _paneSlideTimer;
    private DispatcherTimer? _tourReresolveTimer;
    private Action? _historyChangedHandler;

    private DispatcherTimer? _pageTipTimer;
    private WindowlessWebViewHost? _pageTipHost;
    private string _pageTipText = string.Empty;
    private Point _pageTipPoint;

    private readonly PageMessageTrust _pageTrust = new();
    private static WorkflowApprovalManager? _approvalManager;
    private WorkflowApprovalManager? _liveApprovals;
    private readonly List<WorkflowApprovalManager.PendingApprovalChange> _approvalChanges = new();
    private bool _approvalFlushQueued;
    private readonly Dictionary<string, RejectStrip> _rejectStrips = new(StringComparer.Ordinal);
    private readonly HashSet<string> _resolvedRunIds = new(StringComparer.Ordinal);

    private readonly HashSet<string> _attEmptyProbe = new(StringComparer.Ordinal);
    private readonly HashSet<string> _attHydrating = new(StringComparer.Ordinal);

    private Bitmap? _focusedBodyPreview;
    private Rect _focusedBodyBounds;
    private long _bodyCaptureSeq;

    private Func<Rect?>? _tourAiSummaryResolver;
    private Func<Rect?>? _tourThreadHistoryResolver;
    private Func<Rect?>? _tourReplyArrowsResolver;
    private Func<Rect?>? _tourOpenButtonResolver;

    private ulong _perfSeq;
    private string? _perfMail;
    private double _perfAt;

    // Named parts registered by InitializeComponent (EmailDetailView.Layout.axaml.cs).
    private Panel FocusPageContainer => this.FindControl<Panel>("FocusPageContainer")!;
    private ScrollViewer LiveScroll => this.FindControl<ScrollViewer>("LiveScroll")!;
    private StackPanel? ProposalBannerHost => this.FindControl<StackPanel>("ProposalBannerHost");
    private Canvas TransitionLayer => this.FindControl<Canvas>("TransitionLayer")!;
    private Canvas StripContainer => this.FindControl<Canvas>("StripContainer")!;
    private Image StripImageA => this.FindControl<Image>("StripImageA")!;
    private Image StripImageB => this.FindControl<Image>("StripImageB")!;

    public bool HidesOpenDetail
    {
        get => GetValue(HidesOpenDetailProperty);
        set => SetValue(HidesOpenDetailProperty, value);
    }

    public EmailDetailView()
    {
        InitializeComponent();
        InitProposalBanners();
        InitTourBridge();
        InitFocusPageHost();
        _firstPage = true;
        DataContextChanged += OnDetailDataContextChanged;
        Loaded += OnPaneLifecycleLoaded;
        Unloaded += OnPaneLifecycleUnloaded;
    }

    /// <summary>
    /// A MainUIViewModel (the reading pane inside MainUIView) is wrapped into this view's own
    /// EmailDetailViewModel; an EmailDetailViewModel (EmailWorkspaceView's DetailVM) is used as is.
    /// </summary>
    private void OnDetailDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is MainUIViewModel main)
        {
            var wrapped = new EmailDetailViewModel(main) { ReportsReadingSelection = !HidesOpenDetail };
            BindVm(wrapped);
            _wrapsMain = main;
            _wrappedMain = null;
            DataContext = wrapped;
            return;
        }
        if (DataContext is EmailDetailViewModel vm)
        {
            if (!ReferenceEquals(vm, _vm)) { _wrapsMain = null; BindVm(vm); }
            return;
        }
        if (_vm != null) { Unsubscribe(); _vm = null; }
    }

    /// <summary>The main view model behind the wrapped EmailDetailViewModel, while the view wraps one.</summary>
    private MainUIViewModel? _wrapsMain;

    private void BindVm(EmailDetailViewModel vm)
    {
        if (_vm != null) Unsubscribe();
        _vm = vm;
        Subscribe();
        _firstPage = true;
        if (_vm.FocusEmail != null) RenderFocusPage(slide: false);
        else ScheduleClearFocusPage();
    }

    private void Subscribe()
    {
        if (_vm == null) return;
        _vm.PropertyChanged += OnVmPropertyChanged;
        _vm.FocusWillChange += OnFocusWillChange;
        _vm.FocusBodyArrived += OnFocusBodyArrived;
        _vm.CardSelectionChanged += OnCardSelectionChanged;
        _vm.RowFlagChanged += OnRowFlagChanged;
        _vm.ScrollRequested += OnVmScrollRequested;
        var vm = _vm;
        _historyChangedHandler = () => Dispatcher.UIThread.Post(() => OnHistoryLinesArrived(vm));
        ThreadHistoryCache.Shared.Changed += _historyChangedHandler;
    }

    /// <summary>Undoes every subscription of Subscribe; a wrapped main view model is kept for the next Loaded.</summary>
    private void Unsubscribe()
    {
        if (_vm == null) return;
        _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm.FocusWillChange -= OnFocusWillChange;
        _vm.FocusBodyArrived -= OnFocusBodyArrived;
        _vm.CardSelectionChanged -= OnCardSelectionChanged;
        _vm.RowFlagChanged -= OnRowFlagChanged;
        _vm.ScrollRequested -= OnVmScrollRequested;
        if (_historyChangedHandler != null)
        {
            ThreadHistoryCache.Shared.Changed -= _historyChangedHandler;
            _historyChangedHandler = null;
        }
        if (_wrapsMain != null) _wrappedMain = _wrapsMain;
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(EmailDetailViewModel.FocusEmail))
            Dispatcher.UIThread.Post(() => RenderFocusPage(slide: true));
        // A summary, overview or AI request state that changes without a focus change (AI entries
        // loaded, a request sent or answered) redraws the page's summary and history parts.
        else if (e.PropertyName is nameof(EmailDetailViewModel.HasSummary) or nameof(EmailDetailViewModel.HasOverview)
                 or nameof(EmailDetailViewModel.IsCurrentInflight))
            Dispatcher.UIThread.Invoke(() => ScheduleInflightPageRefresh("요약 상태"));
    }

    /// <summary>
    /// Builds the page host that shows the focused mail and puts it into FocusPageContainer.
    /// </summary>
    private void InitFocusPageHost()
    {
        var host = NewPageHost();
        WireTourBridge(host);
        _hosts.Add(host);
        FocusPageContainer.Children.Add(host);
        _activeHost = host;
        if (ShellModeEnabled) ArmShellReadyWatchdog(host);
    }

    /// <summary>Runs when a page host reports its page shown: the loaded-page hooks of the full-document path.</summary>
    private static class Vm
    {
        public static void DriveTransport(EmailDetailView view)
        {
            if (!ShellModeEnabled && view._activeHost is { } host) view.OnFallbackDocumentLoaded(host);
        }
    }
}
