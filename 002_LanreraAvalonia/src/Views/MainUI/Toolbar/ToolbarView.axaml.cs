using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lanrera.Avalonia.Platform;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.MainUI.Toolbar;

namespace Lanrera.Avalonia.Views.MainUI.Toolbar;

public partial class ToolbarView : UserControl
{
    private readonly Border _searchBox;
    private readonly StackPanel _searchInactive;
    private readonly DockPanel _searchActive;
    private readonly TextBlock _searchPlaceholder;
    private readonly TextBlock _scopeLabel;
    private readonly TextBox _searchInput;
    private readonly Button _scopeButton;
    private readonly MenuItem _fieldSubjectItem;
    private readonly MenuItem _fieldAuthorItem;
    private readonly MenuItem _fieldBodyItem;
    private readonly MenuItem _scopeCurrentItem;
    private readonly MenuItem _scopeAllItem;
    private readonly Button _searchCloseButton;
    private TopLevel? _monitorTarget;
    private const double InactiveSearchWidth = 420;
    private const double ActiveSearchWidth = 480;
    private CancellationTokenSource? _fadeCts;
    private readonly Popup _recentPopup;
    private readonly Panel _recentCard;
    private SearchRecentPanelViewModel? _recentPanel;
    private MainUIViewModel? _searchFocusSource;
    private CancellationTokenSource? _recentAnimCts;
    private bool _recentClosing;

    public ToolbarView()
    {
        InitializeComponent();
        _searchBox = SearchBox;
        _searchInactive = SearchInactive;
        _searchActive = SearchActive;
        _searchPlaceholder = SearchPlaceholder;
        _scopeLabel = ScopeLabel;
        _searchInput = SearchInput;
        _scopeButton = ScopeButton;
        _fieldSubjectItem = FieldSubjectItem;
        _fieldAuthorItem = FieldAuthorItem;
        _fieldBodyItem = FieldBodyItem;
        _scopeCurrentItem = ScopeCurrentItem;
        _scopeAllItem = ScopeAllItem;
        _searchCloseButton = SearchCloseButton;
        _recentPopup = RecentPopup;
        _recentCard = RecentCard;
        ApplyTitleBarMetrics();

        // When the title band spans the whole window, keep the search box centered on the
        // window after every layout pass.
        if (WindowTitleBar.Current.TitleBandSpansWindow)
        {
            // The search box depends on this control's position in the window, which can change
            // without this control being resized. It is re-centered after each layout pass to
            // follow that.
            LayoutUpdated += (_, _) => CenterSearchOnWindow();
        }

        // Refresh the field checkmarks when the scope menu opens, and repaint the search
        // state on open and close.
        if (_scopeButton.Flyout is { } flyout)
        {
            flyout.Opened += (_, _) =>
            {
                SyncFieldChecks();
                UpdateSearchState();
            };
            // Closing the flyout can drop the last reason the box was kept wide.
            flyout.Closed += (_, _) => UpdateSearchState();
        }

        // Enter, the arrow keys and Escape drive the recent-searches list.
        // Tunnel strategy ensures we can intercept them before the TextBox swallows them.
        _searchInput.AddHandler(
            InputElement.KeyDownEvent,
            OnSearchKeyDown,
            RoutingStrategies.Tunnel);

        Loaded += (_, _) =>
        {
            // Refresh the localized strings each time this view is shown.
            LocalizeStrings();
            SyncFieldChecks();
            AttachRecentPanel();
            AttachSearchFocusSource();
            UpdateSearchState();
        };
        DataContextChanged += (_, _) =>
        {
            AttachRecentPanel();
            AttachSearchFocusSource();
            UpdateSearchState();
        };
        Unloaded += (_, _) =>
        {
            UpdateOutsideClickMonitor(false);
            DetachRecentPanel();
            DetachSearchFocusSource();
        };

    }

    /// <summary>
    /// Adopts the platform's custom titlebar height, positions the search box and aligns the
    /// recent-searches popup below it.
    /// </summary>
    private void ApplyTitleBarMetrics()
    {
        var platform = WindowTitleBar.Current;
        Height = platform.TitleStripHeight;
        CenterSearchOnWindow();
        // This centers the box in the strip below the nudge. For example, with a strip of 52, a
        // nudge of 4 and a box of 30, the offset is (52 - 8 - 30) / 2 = 7. It is clamped at 0 so a
        // short strip never pulls the popup up over the box.
        _recentPopup.VerticalOffset = Math.Max(0,
            (platform.TitleStripHeight - platform.TitleContentNudgeDown * 2 -
             _searchBox.Height) / 2);
    }

    /// <summary>
    /// Nudges the search box down by the platform's title offset and, when the title band spans
    /// the window, shifts it sideways so it lands in the window's horizontal center rather than
    /// the middle of this control.
    /// </summary>
    private void CenterSearchOnWindow()
    {
        var platform = WindowTitleBar.Current;
        // The nudge is doubled because the box sits in a vertically centered row. A top margin of
        // 2n moves its center down by n.
        var baseline = platform.TitleContentNudgeDown * 2;
        var horizontal = _searchBox.Margin;
        var left = 0.0;
        var right = 0.0;

        if (platform.TitleBandSpansWindow)
        {
            left = horizontal.Left;
            right = horizontal.Right;

            if (TopLevel.GetTopLevel(this) is { } topLevel &&
                topLevel.Bounds.Width > 0 &&
                Bounds.Width > 0 &&
                this.TranslatePoint(default, topLevel) is { } origin)
            {
                // Horizontal distance between the toolbar's center and the window's center.
                var shift = topLevel.Bounds.Width / 2 - (origin.X + Bounds.Width / 2);

                // Clamp to half the toolbar width so the box stays within the toolbar.
                shift = Math.Clamp(shift, -Bounds.Width / 2, Bounds.Width / 2);

                // The grid is star, Auto, star, so the Auto column stays centered and a margin on
                // one side moves the box by only half that margin. Doubling the shift cancels
                // this: a shift of 40 gives a left margin of 80 and moves the box's center 40 to
                // the right. Only one side is ever non-zero.
                left = Math.Max(0, 2 * shift);
                // A negative shift becomes a right margin instead. For example, a shift of -25
                // gives a right margin of 50 and moves the box 25 to the left.
                right = Math.Max(0, -2 * shift);
            }
        }

        var margin = new Thickness(left, baseline, right, 0);
        // This method runs on every LayoutUpdated. Assigning an unchanged margin would schedule
        // another layout pass, which would call this method again.
        if (_searchBox.Margin != margin)
            _searchBox.Margin = margin;
    }

    /// <summary>
    /// Applies language-specific strings to placeholder, scope menu items and the close tooltip.
    /// Plain method (not event handler) so it can be invoked from the Loaded lifecycle.
    /// </summary>
    private void LocalizeStrings()
    {
        _searchPlaceholder.Text = L("search.placeholder");
        _searchInput.PlaceholderText = L("search.placeholder");
        _scopeCurrentItem.Header = L("search.scope.current");
        _fieldSubjectItem.Header = L("search.field.subject");
        _fieldAuthorItem.Header = L("search.field.author");
        _fieldBodyItem.Header = L("search.field.body");
        _scopeAllItem.Header = L("search.scope.all");
        ToolTip.SetTip(_searchCloseButton, L("search.clearAll"));
    }

    private static string L(string key) => Lanrera.Windows.Insights.InsightLocalizer.L(key);

    /// <summary>
    /// True when the search box should be rendered in active (wider) state. Keyboard focus
    /// drives the appearance directly; when focus drops, an open scope popup, a non-empty query
    /// or shown search results keep the box in the wide state.
    /// </summary>
    private bool IsSearchActive()
    {
        // Focus is checked first. The open flyout, a non-empty query and shown results each keep
        // the box wide after focus has left.
        if (_searchBox.IsKeyboardFocusWithin) return true;
        if (_scopeButton.Flyout?.IsOpen == true) return true;
        if (!string.IsNullOrEmpty((DataContext as MainUIViewModel)?.SearchText)) return true;
        return (DataContext as MainUIViewModel)?.IsShowingSearchResults == true;
    }

    private void UpdateSearchState()
    {
        var active = IsSearchActive();
        var wasActive = _searchActive.IsVisible;

        // Toggle children and set the matching box width; the width itself animates through
        // the declared Width transition. The child that becomes visible fades in when the
        // state flips.
        _searchInactive.IsVisible = !active;
        _searchActive.IsVisible = active;
        // The fade runs only on a real flip, so the repeated repaints while typing do not restart
        // it.
        if (active != wasActive)
        {
            FadeIn(active ? _searchActive : _searchInactive);
        }

        // Only light up the border with the accent color while the search field itself
        // holds keyboard focus; otherwise the border keeps the neutral tint.
        if (_searchInput.IsKeyboardFocusWithin &&
            this.TryFindResource("LanreraAccentBrush", ActualThemeVariant, out var brush) &&
            brush is ISolidColorBrush solid)
        {
            // The accent color is used at 60% opacity as the focused border.
            _searchBox.BorderBrush = new ImmutableSolidColorBrush(solid.Color, 0.6);
        }
        else if (this.TryFindResource("LanreraBorderMediumBrush", ActualThemeVariant, out var idle) &&
            idle is IBrush idleBrush)
            _searchBox.BorderBrush = idleBrush;

        ApplySearchWidth(active);

        if (DataContext is MainUIViewModel vm)
            _scopeLabel.Text = vm.SearchScope == MainUIViewModel.EmailSearchScope.AllMail
                ? L("search.scope.all")
                : L("search.scope.current");

        UpdateOutsideClickMonitor(active);
    }

    /// <summary>
    /// Subtle and quick: fades the toggled child in rather than hard-cutting it. The width
    /// itself is animated separately via the declared transition on the box.
    /// </summary>
    private void FadeIn(Control? element)
    {
        // A newer fade replaces an older one, so rapid state flips never leave two animations
        // fighting over opacity.
        _fadeCts?.Cancel();
        var cts = new CancellationTokenSource();
        _fadeCts = cts;

        var animation = new global::Avalonia.Animation.Animation
        {
            Duration = TimeSpan.FromSeconds(0.16),
            Easing = new CubicEaseOut(),
            FillMode = FillMode.Forward
        };

        animation.Children.Add(new KeyFrame
        {
            Cue = new Cue(0.0),
            Setters = { new Setter(OpacityProperty, 0.0) }
        });
        animation.Children.Add(new KeyFrame
        {
            Cue = new Cue(1.0),
            Setters = { new Setter(OpacityProperty, 1.0) }
        });

        // FillMode.Forward keeps the final opacity of 1 after the animation ends.
        _ = animation.RunAsync(element!, cts.Token);
    }

    private void ApplySearchWidth(bool active) =>
        _searchBox.Width = active ? ActiveSearchWidth : InactiveSearchWidth;

    private void OnSearchBoxClick(object? sender, PointerPressedEventArgs e)
    {
        // Clicking the box focuses the search input; swap visuals immediately so the "active"
        // look doesn't lag behind the deferred focus.
        if (IsSearchActive()) return;
        _searchInactive.IsVisible = false;
        _searchActive.IsVisible = true;
        // Focus is posted at Input priority so it runs after the current press finishes routing
        // and is not taken back by it.
        Dispatcher.UIThread.Post(() => _searchInput.Focus(), DispatcherPriority.Input);
    }

    /// <summary>
    /// Focus entering the field starts editing on the recent-searches panel and repaints the
    /// chrome. Focus leaving ends editing.
    /// </summary>
    private void OnSearchFocus(object? sender, FocusChangedEventArgs e)
    {
        _recentPanel?.BeginEditing();
        UpdateSearchState();
    }

    private void OnSearchBlur(object? sender, RoutedEventArgs e)
    {
        _recentPanel?.EndEditing();
        UpdateSearchState();
    }

    /// <summary>Typing can flip the box between active and inactive, so repaint.</summary>
    private void OnSearchTextChanged(object? sender, TextChangedEventArgs e)
    {
        UpdateSearchState();
    }

    /// <summary>
    /// Enter submits, unmodified Up/Down move the recent-list selection, and Escape leaves the
    /// search field. Handled keys are swallowed so the caret never steps while navigating.
    /// </summary>
    private void OnSearchKeyDown(object? sender, KeyEventArgs e)
    {
        if (_recentPanel is not { } panel) return;
        switch (e.Key)
        {
            case Key.Enter:
                // Enter is always swallowed while a panel exists, even when it only submits the
                // typed text.
                panel.Submit();
                e.Handled = true;
                break;
            // Only unmodified arrows are taken, so Shift+Up and Shift+Down still extend the text
            // selection.
            case Key.Down when e.KeyModifiers == KeyModifiers.None:
            case Key.Up when e.KeyModifiers == KeyModifiers.None:
                panel.MoveSelection(e.Key == Key.Down);
                e.Handled = true;
                break;
            case Key.Escape:
                panel.Escape();
                // Escape clears focus after the panel has handled it. The repaint then falls back
                // to the narrow box unless a query or results keep it wide.
                TopLevel.GetTopLevel(this)?.FocusManager?.Focus(null);
                UpdateSearchState();
                e.Handled = true;
                break;
        }
    }

    private void ToggleField(MainUIViewModel.SearchFieldKind kind)
    {
        if (DataContext is not MainUIViewModel vm) return;
        vm.ToggleSearchField(kind);
        // The checkmarks are read back from the view model after the toggle, so they show what it
        // actually stored rather than the menu's own toggle.
        SyncFieldChecks();
        RefocusInputAfterMenu();
    }

    private void OnToggleFieldSubject(object? sender, RoutedEventArgs e) =>
        ToggleField(MainUIViewModel.SearchFieldKind.Subject);

    private void OnToggleFieldAuthor(object? sender, RoutedEventArgs e) =>
        ToggleField(MainUIViewModel.SearchFieldKind.Author);

    private void OnToggleFieldBody(object? sender, RoutedEventArgs e) =>
        ToggleField(MainUIViewModel.SearchFieldKind.Body);

    /// <summary>
    /// Mirrors the active search field flags onto each item's IsChecked. Called on popup
    /// open and after a toggle so the visible mark reflects VM state.
    /// </summary>
    private void SyncFieldChecks()
    {
        if (DataContext is not MainUIViewModel vm) return;
        _fieldSubjectItem.IsChecked = vm.SearchInSubject;
        _fieldAuthorItem.IsChecked = vm.SearchInAuthor;
        _fieldBodyItem.IsChecked = vm.SearchInBody;
    }

    private void OnScopeCurrent(object? sender, RoutedEventArgs e) =>
        SetScope(MainUIViewModel.EmailSearchScope.CurrentMailbox);

    private void OnScopeAll(object? sender, RoutedEventArgs e) =>
        SetScope(MainUIViewModel.EmailSearchScope.AllMail);

    private void SetScope(MainUIViewModel.EmailSearchScope scope)
    {
        if (DataContext is not MainUIViewModel vm) return;
        vm.SearchScope = scope;
        _scopeLabel.Text = scope == MainUIViewModel.EmailSearchScope.AllMail
            ? L("search.scope.all")
            : L("search.scope.current");

        // Menu closing moves keyboard focus away from the input — schedule a re-focus so the
        // user doesn't have to click back in before they can keep typing.
        RefocusInputAfterMenu();
    }

    /// <summary>
    /// Re-targets focus at the search TextBox once a freshly-closed Flyout has finished
    /// handing focus back. Defers to an input-priority pass so the flyout's own focus
    /// changes land first.
    /// </summary>
    private void RefocusInputAfterMenu()
    {
        // Focus is deferred so the flyout finishes returning focus to its button before the input
        // takes it.
        Dispatcher.UIThread.Post(() =>
        {
            _searchInput.Focus();
            UpdateSearchState();
        }, DispatcherPriority.Input);
    }

    private void OnSearchClose(object? sender, RoutedEventArgs e)
    {
        // Leaving search results runs only when the command allows it. The panel collapses and
        // focus clears either way.
        if (DataContext is MainUIViewModel vm && vm.ExitSearchResultsCommand.CanExecute(null))
            vm.ExitSearchResultsCommand.Execute(null);
        _recentPanel?.Collapse();
        TopLevel.GetTopLevel(this)?.FocusManager?.Focus(null);
        UpdateSearchState();
    }

    private void UpdateOutsideClickMonitor(bool active)
    {
        if (active)
        {
            // The handler is added at most once per active period. Later calls while active return
            // early.
            if (_monitorTarget is not null) return;
            if (TopLevel.GetTopLevel(this) is not { } top) return;
            _monitorTarget = top;
            // The handler uses the tunnel strategy on the top level, so it sees every press in the
            // window before the target control can handle it.
            top.AddHandler(InputElement.PointerPressedEvent, OnTopLevelPointerPressed,
                RoutingStrategies.Tunnel);
            return;
        }

        if (_monitorTarget is null) return;
        _monitorTarget.RemoveHandler(InputElement.PointerPressedEvent, OnTopLevelPointerPressed);
        _monitorTarget = null;
    }

    private void OnTopLevelPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Outside clicks matter only while focus is inside the box. A box that is wide only
        // because of a query or shown results stays as it is.
        if (!_searchBox.IsKeyboardFocusWithin) return;

        // Clicks while the scope menu is open belong to the menu.
        if (_scopeButton.Flyout?.IsOpen == true)
            return;

        var boxPoint = e.GetPosition(_searchBox);
        // The bounds check is inclusive, so a click exactly on the border still counts as inside
        // the box.
        if (boxPoint.X >= 0 && boxPoint.Y >= 0 &&
            boxPoint.X <= _searchBox.Bounds.Width &&
            boxPoint.Y <= _searchBox.Bounds.Height)
        {
            return;
        }

        // The popup content is not a visual descendant of the box. Clicks on recent rows would
        // otherwise count as outside clicks and collapse the panel before the row runs.
        if (_recentPopup.IsOpen && _recentPopup.Child is { } popupContent &&
            e.Source is Visual source &&
            (ReferenceEquals(source, popupContent) || popupContent.IsVisualAncestorOf(source)))
        {
            return;
        }

        // Clicked elsewhere — collapse the recent panel, clear keyboard focus, and fall
        // back to the inactive search box.
        _recentPanel?.Collapse();
        // Passing null to Focus clears focus. The resulting LostFocus ends editing on the panel.
        TopLevel.GetTopLevel(this)?.FocusManager?.Focus(null);
        UpdateSearchState();
    }

    /// <summary>
    /// Builds a recent-searches panel for the bound VM and shows/hides the panel card on the
    /// panel's ShouldShow. Re-entrant — also called on every Loaded for re-attach after Unloaded.
    /// </summary>
    private void AttachRecentPanel()
    {
        var vm = DataContext as MainUIViewModel;
        // The same view model keeps its panel, so repeated Loaded and DataContextChanged events do
        // not rebuild it or lose its state.
        if (_recentPanel is not null && _recentPanel.IsFor(vm)) return;
        DetachRecentPanel();
        if (vm is null) return;

        var panel = new SearchRecentPanelViewModel(vm);
        panel.PropertyChanged += OnRecentPanelPropertyChanged;
        _recentPanel = panel;
        _recentPopup.DataContext = panel;
        // GotFocus may already have fired before this panel existed, so editing is started here to
        // match the current focus.
        if (_searchInput.IsKeyboardFocusWithin) panel.BeginEditing();
    }

    private void DetachRecentPanel()
    {
        _recentAnimCts?.Cancel();
        _recentClosing = false;
        // Detaching closes the popup at once, with no animation. Cancelling first keeps a pending
        // close from touching the popup after the panel is gone.
        _recentPopup.IsOpen = false;
        var panel = _recentPanel;
        if (panel is null) return;
        panel.PropertyChanged -= OnRecentPanelPropertyChanged;
        panel.Dispose();
        _recentPanel = null;
        _recentPopup.DataContext = null;
    }

    private void OnRecentPanelPropertyChanged(object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SearchRecentPanelViewModel.ShouldShow))
            SyncRecentPopup();
    }

    private void SyncRecentPopup()
    {
        if (_recentPanel?.ShouldShow == true)
        {
            // Already open and not closing — nothing to do. Opening while a close is still
            // animating restarts the open animation.
            if (_recentPopup.IsOpen && !_recentClosing) return;
            _recentPopup.IsOpen = true;
            PlayRecentPopup(true);
        }
        else if (_recentPopup.IsOpen && !_recentClosing)
            PlayRecentPopup(false);
    }

    /// <summary>
    /// Animates the panel card's opacity and scale, and only flips the underlying Popup's
    /// IsOpen after the close animation finishes.
    /// </summary>
    private async void PlayRecentPopup(bool opening)
    {
        _recentAnimCts?.Cancel();
        var cts = new CancellationTokenSource();
        _recentAnimCts = cts;
        // While this is true, SyncRecentPopup treats the popup as logically closed. A ShouldShow
        // that turns true again during the fade-out then restarts the open animation instead of
        // being ignored.
        _recentClosing = !opening;
        // A card that is fading out stops taking clicks, so rows that are disappearing cannot be
        // run or removed.
        _recentCard.IsHitTestVisible = opening;

        // The card scales from almost nothing up to full size. Because RenderTransformOrigin is
        // 50%,0%, it grows down from its top center under the box.
        var scaleStart = opening ? 0.001 : 1.0;
        var scaleEnd = opening ? 1.0 : 0.001;

        var animation = new global::Avalonia.Animation.Animation
        {
            Duration = TimeSpan.FromSeconds(0.18),
            Easing = new CubicEaseOut(),
            FillMode = FillMode.Forward
        };
        animation.Children.Add(new KeyFrame
        {
            Cue = new Cue(0.0),
            Setters =
            {
                new Setter(OpacityProperty, opening ? 0.0 : 1.0),
                new Setter(ScaleTransform.ScaleXProperty, scaleStart),
                new Setter(ScaleTransform.ScaleYProperty, scaleStart)
            }
        });
        animation.Children.Add(new KeyFrame
        {
            Cue = new Cue(1.0),
            Setters =
            {
                new Setter(OpacityProperty, opening ? 1.0 : 0.0),
                new Setter(ScaleTransform.ScaleXProperty, scaleEnd),
                new Setter(ScaleTransform.ScaleYProperty, scaleEnd)
            }
        });

        try
        {
            await animation.RunAsync(_recentCard, cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Another animation superseded us; it reconciles the popup state.
            return;
        }

        // A cancelled run can also finish without throwing. Without this check, a superseded close
        // could still shut a popup that a newer open animation had just shown.
        if (cts.IsCancellationRequested) return;

        // Only a finished close hides the Popup. Setting IsOpen earlier would cut the fade-out
        // short.
        if (!opening)
        {
            _recentClosing = false;
            _recentPopup.IsOpen = false;
        }
    }

    /// <summary>
    /// Subscribes to the VM's search focus request, which can fire while this control does not
    /// have keyboard focus. Unsubscribes first so a VM/view refresh can never stack handlers.
    /// </summary>
    private void AttachSearchFocusSource()
    {
        var vm = DataContext as MainUIViewModel;
        // Re-attaching to the same view model would otherwise subscribe the handler twice.
        if (ReferenceEquals(vm, _searchFocusSource)) return;
        DetachSearchFocusSource();
        if (vm is null) return;
        _searchFocusSource = vm;
        vm.SearchFocusRequested += OnSearchFocusRequested;
    }

    private void DetachSearchFocusSource()
    {
        if (_searchFocusSource is null) return;
        _searchFocusSource.SearchFocusRequested -= OnSearchFocusRequested;
        _searchFocusSource = null;
    }

    /// <summary>Mirrors the box's click path: swap to the active layout, then focus the input.</summary>
    private void OnSearchFocusRequested()
    {
        // If the input already holds focus, the request changes nothing.
        if (_searchInput.IsKeyboardFocusWithin) return;
        _searchInactive.IsVisible = false;
        _searchActive.IsVisible = true;
        Dispatcher.UIThread.Post(() => _searchInput.Focus(), DispatcherPriority.Input);
    }
}
