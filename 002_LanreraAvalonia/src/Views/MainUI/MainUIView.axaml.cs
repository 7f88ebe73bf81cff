/*
 * Builds the mail main screen: the constructor fills the navigator, list and reading-pane hosts
 * with fresh child views, caches the named controls from the markup, and re-lays out the panes
 * whenever the pane grid resizes. On Loaded it localizes the toolbar, subscribes to tour steps,
 * theme changes, the app-wide compose state and the main view model, then initializes that view
 * model once; Unloaded removes those subscriptions, stops the undo timer and closes the action
 * overlay. View-model property changes are routed to the archive toggle, the undo snackbar or the
 * navigator handler. The compose button is covered by a lock overlay while the app state reports a
 * compose window as visible.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Services;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Insights;
using Lanrera.Avalonia.Views.MainUI.Sidebar;
using Lanrera.Windows.Views.Tour;

namespace Lanrera.Avalonia.Views.MainUI;

public partial class MainUIView : UserControl
{
    /// <summary>
    /// Its background follows the theme in ApplyTopBarBackground.
    /// </summary>
    private readonly Border _topBarBorder;

    /// <summary>
    /// Pane grid; each of its size changes reruns ApplyPaneLayout.
    /// </summary>
    private readonly Grid _paneGrid;
    private readonly Border _navDivider;
    private readonly Border _paneHit;
    // ListFrac at the moment a grip drag began (live resize); null ⇢ not dragging.
    private (double listFrac, double readFrac)? _paneDrag;

    /// <summary>
    /// Compose button parts; the lock overlay, icon and label are shown over it while a compose
    /// window is open.
    /// </summary>
    private readonly Button _navToggleButton;
    private readonly SymbolIcon _navToggleIcon;
    private readonly Button _composeButton;
    private readonly Border _composeBg;
    private readonly LanreraIcon _composeIcon;
    private readonly TextBlock _composeLabel;
    private readonly Border _composeLockOverlay;
    private readonly LanreraIcon _composeLockIcon;
    private readonly TextBlock _composeLockLabel;

    /// <summary>
    /// Selection action buttons; their labels and tooltips come from localization keys in
    /// LocalizeToolbar.
    /// </summary>
    private readonly Button _deleteButton;
    private readonly Button _shareButton;
    private readonly Button _remindButton;
    private readonly Button _archiveButton;
    private readonly Button _labelButton;
    private readonly Button _seenButton;
    private readonly Button _restoreButton;
    private readonly Button _deleteForeverButton;

    /// <summary>
    /// The only glyph swapped at runtime, between archive and unarchive, by UpdateArchiveButton.
    /// </summary>
    private readonly LanreraIcon _archiveIcon;
    private readonly TextBlock _deleteLabel;
    private readonly TextBlock _shareLabel;
    private readonly TextBlock _remindLabel;
    private readonly TextBlock _archiveLabel;
    private readonly TextBlock _labelLabel;
    private readonly TextBlock _seenLabel;
    private readonly TextBlock _restoreLabel;
    private readonly TextBlock _deleteForeverLabel;

    /// <summary>
    /// Null until an overlay exists; closed with CloseNow on unload.
    /// </summary>
    private WindowOverlayHost? _actionOverlay;

    private readonly Button _undoSnackbarButton;
    private readonly TextBlock _undoSnackbarText;
    private readonly TextBlock _undoSnackbarButtonText;
    private readonly Panel _undoSnackbarAnchor;
    private readonly Popup _undoSnackbarPopup;

    private bool _navChangeIsAuto;
    /// <summary>
    /// View model subscribed on Loaded; set back to null on Unloaded so its handlers are detached
    /// exactly once.
    /// </summary>
    private MainUIViewModel? _vm;
    /// <summary>
    /// Remembers which view model already ran InitializeAsync. Unlike _vm it survives Unloaded, so
    /// reloading with the same instance does not initialize it twice.
    /// </summary>
    private MainUIViewModel? _initializedVm;
    /// <summary>
    /// App state currently subscribed for compose visibility; WireComposeLock keeps at most one
    /// such subscription.
    /// </summary>
    private AppStateViewModel? _composeState;
    private DispatcherTimer? _undoTimer;

    private const double NavSlideSeconds = 0.22;

    // ── Pane sizing proxy (the slide animation) ────────────────────────────────

    private static readonly StyledProperty<double> NavWidthProxyProperty =
        AvaloniaProperty.Register<MainUIView, double>(nameof(NavWidthProxy));

    private const double NavAutoCollapseWidth = 1270d;

    private Window? _navResizeHostWindow;
    // Trailing debounce that snaps the pane-width proxy after a live-resize drag ends.
    private DispatcherTimer? _liveResizeTimer;

    private bool _undoSnackbarShown;
    private Window? _undoSnackbarHostWindow;
    private IDisposable? _undoSnackbarHostStateSub;
    private IDisposable? _undoSnackbarVisibilitySub;

    /// <summary>Live-resize drags that have begun and not yet ended.</summary>
    private readonly LiveResizeGate _liveResize = new();

    /// <summary>
    /// Reads DataContext directly rather than _vm, so it works before Loaded and after Unloaded; it
    /// treats the navigator as open when DataContext is not a MainUIViewModel.
    /// </summary>
    private bool IsNavigatorOpen => (DataContext as MainUIViewModel)?.IsNavigatorOpen ?? true;

    public MainUIView()
    {
        // Must run first: the FindControl calls below look up elements it creates, and each `!`
        // assumes the name exists in the markup.
        InitializeComponent();
        NavigatorHost.Content = new SidebarView();
        ListHost.Content = new Views.MainUI.EmailList.EmailListView();
        ReadingPaneHost.Content = new Views.MainUI.EmailDetail.EmailDetailView();
        _topBarBorder = this.FindControl<Border>("TopBarBorder")!;
        _paneGrid = this.FindControl<Grid>("PaneGrid")!;
        _navDivider = this.FindControl<Border>("NavDivider")!;
        _paneHit = this.FindControl<Border>("PaneHit")!;
        // The handler lives as long as the grid, which this view owns, so it is never detached.
        _paneGrid.SizeChanged += (_, _) => ApplyPaneLayout();
        _navToggleButton = this.FindControl<Button>("NavToggleButton")!;
        _navToggleIcon = this.FindControl<SymbolIcon>("NavToggleIcon")!;
        AttachNavSlideTransition();
        _composeButton = this.FindControl<Button>("ComposeButton")!;
        _composeBg = this.FindControl<Border>("ComposeBg")!;
        _composeIcon = this.FindControl<LanreraIcon>("ComposeIcon")!;
        _composeLabel = this.FindControl<TextBlock>("ComposeLabel")!;
        _composeLockOverlay = this.FindControl<Border>("ComposeLockOverlay")!;
        _composeLockIcon = this.FindControl<LanreraIcon>("ComposeLockIcon")!;
        _composeLockLabel = this.FindControl<TextBlock>("ComposeLockLabel")!;

        _deleteButton = this.FindControl<Button>("DeleteButton")!;
        _shareButton = this.FindControl<Button>("ShareButton")!;
        _remindButton = this.FindControl<Button>("RemindButton")!;
        _archiveButton = this.FindControl<Button>("ArchiveButton")!;
        _labelButton = this.FindControl<Button>("LabelButton")!;
        _seenButton = this.FindControl<Button>("SeenButton")!;
        _restoreButton = this.FindControl<Button>("RestoreButton")!;
        _deleteForeverButton = this.FindControl<Button>("DeleteForeverButton")!;

        _archiveIcon = this.FindControl<LanreraIcon>("ArchiveIcon")!;
        _deleteLabel = this.FindControl<TextBlock>("DeleteLabel")!;
        _shareLabel = this.FindControl<TextBlock>("ShareLabel")!;
        _remindLabel = this.FindControl<TextBlock>("RemindLabel")!;
        _archiveLabel = this.FindControl<TextBlock>("ArchiveLabel")!;
        _labelLabel = this.FindControl<TextBlock>("LabelLabel")!;
        _seenLabel = this.FindControl<TextBlock>("SeenLabel")!;
        _restoreLabel = this.FindControl<TextBlock>("RestoreLabel")!;
        _deleteForeverLabel = this.FindControl<TextBlock>("DeleteForeverLabel")!;

        _undoSnackbarButton = this.FindControl<Button>("UndoSnackbarButton")!;
        _undoSnackbarText = this.FindControl<TextBlock>("UndoSnackbarText")!;
        _undoSnackbarButtonText = this.FindControl<TextBlock>("UndoSnackbarButtonText")!;
        _undoSnackbarAnchor = this.FindControl<Panel>("UndoSnackbarAnchor")!;
        _undoSnackbarPopup = this.FindControl<Popup>("UndoSnackbarPopup")!;
        // Runs only after every snackbar field above has been assigned.
        InitUndoSnackbarPopup();

        // Applied now for the initial state and again on Loaded, because the actual theme variant
        // is inherited from the visual tree the view joins.
        ApplyTopBarBackground();

        Loaded += async (_, _) =>
        {
            // Localization runs before _vm is set, so the archive label first takes its
            // non-archive text and is corrected by the UpdateArchiveButton call below.
            LocalizeToolbar();
            Lanrera.Windows.Views.Tour.TourManager.Shared.MainUI.OnStepChanged += OnTourStepChanged;
            // If the provider is null or has no app state registered, the compose lock is wired
            // later, on the first compose click.
            if (Lanrera.Windows.ViewModels.AppServices.Provider?
                    .GetService(typeof(Lanrera.Windows.ViewModels.AppStateViewModel)) is Lanrera.Windows.ViewModels.AppStateViewModel state)
            {
                WireComposeLock(state);
            }
            this.ActualThemeVariantChanged += OnThemeVariantChanged;
            ApplyTopBarBackground();

            // The view model is captured once per load; only a MainUIViewModel present at that
            // moment is subscribed.
            if (DataContext is MainUIViewModel vm)
            {
                _vm = vm;
                _vm.PropertyChanged += OnVmPropertyChanged;
                _vm.ActionPanelTargetsRequested += OnActionPanelRequested;
                _vm.ComposeAccountConfirmed += OnComposeAccountConfirmed;
                // Syncs the toggle with the current mode, since no property change may arrive for
                // a value already set.
                UpdateArchiveButton();
                if (!ReferenceEquals(_initializedVm, vm))
                {
                    _initializedVm = vm;
                    // Awaited after the subscriptions above, so property changes raised during
                    // initialization reach the handlers.
                    await vm.InitializeAsync();
                }
            }
        };

        // Reverses each Loaded subscription; _initializedVm is left as is on purpose.
        Unloaded += (_, _) =>
        {
            Lanrera.Windows.Views.Tour.TourManager.Shared.MainUI.OnStepChanged -= OnTourStepChanged;
            ActualThemeVariantChanged -= OnThemeVariantChanged;
            if (_composeState is not null)
            {
                _composeState.PropertyChanged -= OnComposeStatePropertyChanged;
                _composeState = null;
            }
            if (_vm is not null)
            {
                _vm.PropertyChanged -= OnVmPropertyChanged;
                _vm.ActionPanelTargetsRequested -= OnActionPanelRequested;
                _vm.ComposeAccountConfirmed -= OnComposeAccountConfirmed;
                _vm = null;
            }
            _undoTimer?.Stop();
            _actionOverlay?.CloseNow();
        };
    }

    private bool IsDark => ActualThemeVariant == ThemeVariant.Dark;

    /// <summary>
    /// The current hover state is passed so the compose bubble keeps its hovered shade when the
    /// theme flips.
    /// </summary>
    private void OnThemeVariantChanged(object? sender, EventArgs e)
    {
        ApplyTopBarBackground();
        ApplyComposeColors(_composeButton.IsPointerOver);
    }

    private void ApplyTopBarBackground()
    {
        // Light theme uses white so the action toolbar sits on the same flat
        // surface as the list pane beneath it rather than a separate band.
        _topBarBorder.Background = IsDark
            ? this.Res<IBrush>("LanreraBackgroundBrush")
            : Brushes.White;
    }

    private static string L(string key) => InsightLocalizer.L(key);
    private static string L(string key, params object[] args) => InsightLocalizer.L(key, args);

    /// <summary>
    /// Sets every static toolbar text and tooltip, then refreshes the archive toggle, whose text
    /// depends on the view-model mode.
    /// </summary>
    private void LocalizeToolbar()
    {
        ToolTip.SetTip(_navToggleButton, L("mainUI.navToggle.tooltip"));
        ToolTip.SetTip(_composeButton, L("compose.compose"));
        _composeLabel.Text = L("compose.compose");
        _composeLockLabel.Text = L("compose.pleaseWait");
        _deleteLabel.Text = L("common.delete");
        _shareLabel.Text = L("sync.share");
        _remindLabel.Text = L("sync.remind");
        _labelLabel.Text = L("sync.label");
        _seenLabel.Text = L("sync.seen");
        _restoreLabel.Text = L("sync.restore");
        _deleteForeverLabel.Text = L("sync.deleteForever");
        _undoSnackbarText.Text = L("sync.emailArchived");
        _undoSnackbarButtonText.Text = L("wf.editorView.undo");
        ToolTip.SetTip(_deleteButton, L("common.delete"));
        ToolTip.SetTip(_shareButton, L("sync.share"));
        ToolTip.SetTip(_remindButton, L("sync.remind"));
        ToolTip.SetTip(_labelButton, L("sync.label"));
        ToolTip.SetTip(_seenButton, L("sync.seen"));
        ToolTip.SetTip(_restoreButton, L("sync.restore"));
        ToolTip.SetTip(_deleteForeverButton, L("sync.deleteForever"));
        // The shortcut hint is appended as literal text after the localized word.
        ToolTip.SetTip(_undoSnackbarButton, L("wf.editorView.undo") + " (Ctrl+Z)");
        UpdateArchiveButton();
    }

    // --- Archive ↔ Unarchive toggle (button holds the selection's direction) -----
    // Same action, same slot: archive normally, unarchive while viewing the archive.

    private void UpdateArchiveButton()
    {
        // With no view model yet this is false, so the button shows archive.
        bool unarchive = _vm?.IsArchiveToolbarMode ?? false;
        var label = unarchive ? L("sync.unarchive") : L("sync.archive");
        _archiveLabel.Text = label;
        _archiveIcon.Data = this.Res<Geometry>(unarchive
            ? "LanreraIcon.Toolbar.ArrowUturnBackward"
            : "LanreraIcon.Toolbar.Archivebox");
        // The two glyphs aren't pixel-identical: fill both and size and nudge
        // them by hand so the toggle doesn't jump when its state flips.
        _archiveIcon.Filled = true;
        _archiveIcon.StrokeThickness = 0;
        // Example: unarchive gives an 18-unit icon with 0.575 horizontal margin; archive gives 20
        // with 0.25.
        _archiveIcon.Size = unarchive ? 18 : 20;
        _archiveIcon.Margin = unarchive ? new Thickness(0.575, 0) : new Thickness(0.25, 0);
        ToolTip.SetTip(_archiveButton, label);
    }

    /// <summary>
    /// Dispatches on the property name; properties not listed are ignored.
    /// </summary>
    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainUIViewModel.IsArchiveToolbarMode))
        {
            UpdateArchiveButton();
        }
        else if (e.PropertyName == nameof(MainUIViewModel.LastUndoArchive))
            UpdateUndoSnackbar();
        else if (e.PropertyName == nameof(MainUIViewModel.IsNavigatorOpen))
            OnNavigatorOpenChanged();
    }

    /// <summary>
    /// Does nothing without an app state or while compose is already visible. The lock is wired
    /// before the request so a later visibility change is seen.
    /// </summary>
    private void OnComposeClick(object? sender, RoutedEventArgs e)
    {
        var state = AppServices.Provider?.GetService(typeof(AppStateViewModel)) as AppStateViewModel;
        if (state == null)
        {
            return;
        }

        if (state.IsComposeVisible)
        {
            return;
        }

        WireComposeLock(state);

        _vm?.RequestCompose();
    }

    /// <summary>
    /// Same guards as OnComposeClick; wiring before OpenWorkspaceCompose makes sure any visibility
    /// change it raises updates the lock.
    /// </summary>
    private void OnComposeAccountConfirmed(string account)
    {
        var state = AppServices.Provider?.GetService(typeof(AppStateViewModel)) as AppStateViewModel;
        if (state == null)
        {
            return;
        }

        if (state.IsComposeVisible)
        {
            return;
        }

        WireComposeLock(state);
        state.OpenWorkspaceCompose(account);
    }

    /// <summary>
    /// Idempotent for the same instance; a different instance has its handler moved over, and the
    /// lock is synced straight away with the current visibility.
    /// </summary>
    private void WireComposeLock(AppStateViewModel state)
    {
        if (ReferenceEquals(_composeState, state))
        {
            return;
        }

        if (_composeState is not null)
        {
            _composeState.PropertyChanged -= OnComposeStatePropertyChanged;
        }

        _composeState = state;
        _composeState.PropertyChanged += OnComposeStatePropertyChanged;
        SetComposeLocked(state.IsComposeVisible);
    }

    /// <summary>
    /// Reads _composeState rather than sender; `== true` treats a missing state as unlocked. The
    /// snackbar popup is refreshed too, since compose visibility affects it.
    /// </summary>
    private void OnComposeStatePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(AppStateViewModel.IsComposeVisible))
        {
            SetComposeLocked(_composeState?.IsComposeVisible == true);
            UpdateUndoSnackbarPopup();
        }
    }

    /// <summary>
    /// Unlocking only hides the overlay and leaves the icon and text as they were. The calls here
    /// pass no second argument, so they show the lock icon and please-wait text.
    /// </summary>
    private void SetComposeLocked(bool locked, bool forCleanup = false)
    {
        _composeLockOverlay.IsVisible = locked;
        if (!locked)
        {
            return;
        }

        _composeLockIcon.Data = this.Res<Geometry>(forCleanup
            ? "LanreraIcon.ClockArrow"
            : "LanreraIcon.Lock");
        _composeLockLabel.Text = forCleanup
            ? L("compose.finishingDraft")
            : L("compose.pleaseWait");
    }

    // --- Compose bubble ---------------------------------------------------

    private void OnComposePointer(object? sender, PointerEventArgs e)
        => ApplyComposeColors(_composeButton.IsPointerOver);
}
