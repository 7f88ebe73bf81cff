using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Proposal;
using DispatcherPriority = Avalonia.Threading.DispatcherPriority;

namespace Lanrera.Avalonia.Views.Proposal;

/// <summary>
/// Floating Share popover — recipient picker with an incremental-search field
/// and per-account groups (<see cref="ShareGroup"/>). All state and
/// logic live in the headless <see cref="SharePopoverState"/>; this class wires
/// events and reads back the resolved result on send.
/// </summary>
public partial class SharePopover : UserControl
{
    private readonly SharePopoverState _state = new();

    public event Action? Dismissed;

    /// <summary>
    /// Raised after a send completes, carrying its outcome for the host to show.
    /// </summary>
    public event Action<ShareOutcome>? ShareCompleted;

    /// <summary>As a floating overlay card: width-fixed panel with shadow.</summary>
    public Border AsOverlayCard()
    {
        var card = new Border
        {
            Width = 500,
            Height = 600,
            CornerRadius = new CornerRadius(16),
            BoxShadow = BoxShadows.Parse("0 10 68 0 #43000000"),
            Child = this
        };
        // Fill with the nav surface so the card sits on a solid panel (not the page).
        card.Bind(
            Border.BackgroundProperty,
            card.GetResourceObservable("LanreraNavBackgroundBrush"));
        return card;
    }

    /// <summary>
    /// As its own app window: a fixed 500×600 card wearing the same shell chrome as
    /// the main window — the nav surface fill and the Large corner radius / shadow tokens.
    /// </summary>
    public Border AsSheetCard()
    {
        var card = new Border
        {
            Width = 500,
            Height = 600,
            Child = this
        };
        card.Bind(
            Border.BackgroundProperty,
            card.GetResourceObservable("LanreraNavBackgroundBrush"));
        // Corner radius and shadow come from app resources; when either is missing or of another
        // type, the card keeps the Border default.
        if ((Application.Current?.TryGetResource("LanreraCornerRadius.Large", null, out var radius) ?? false) && radius is CornerRadius cornerRadius)
            card.CornerRadius = cornerRadius;
        if ((Application.Current?.TryGetResource("LanreraShadow.Large", null, out var shadow) ?? false) && shadow is BoxShadows boxShadows)
            card.BoxShadow = boxShadows;
        return card;
    }

    private void OnSheetKeyDown(object? _, KeyEventArgs e)
    {
        // Skips keys the input field already handled, so Enter there submits the search text
        // instead of sending.
        if (e.Handled)
            return;
        if (e.Key == Key.Escape)
        {
            Dismissed?.Invoke();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && _state.CanShare)
        {
            OnShare(this, new RoutedEventArgs());
            e.Handled = true;
        }
    }

    public SharePopover()
    {
        InitializeComponent();

        // The headless state is the data context for all bindings; its highlight event drives
        // scrolling.
        DataContext = _state;
        _state.HighlightMoved += ScrollHighlightIntoView;
        // A chosen recipient's chip is built in code (BuildSelectedChip).
        SelectedList.ItemTemplate = new FuncDataTemplate<ShareRowItem>((_, _) => BuildSelectedChip());
    }

    private void ScrollHighlightIntoView(int index)
    {
        // Deferred at Background priority so the list has realised and laid out the container for
        // the new highlight before it is looked up.
        Dispatcher.UIThread.Post(() =>
        {
            // A negative index means no highlight, and a row that is not yet realised has no
            // container; both leave the scroll where it is.
            if (index < 0 || AutocompleteList.ContainerFromIndex(index) is not Control container) return;

            var translated = container.TranslatePoint(new Point(0, 0), AutocompleteList);
            if (!translated.HasValue) return;

            var viewportHeight  = AutocompleteScroll.Viewport.Height;
            var extentHeight    = AutocompleteScroll.Extent.Height;
            // Centres the highlighted row in the viewport: its top offset within the list plus 8
            // and half its height, minus half the viewport. For example, row at Y 120, height 40
            // and viewport 200 give 120 + 8 + 20 - 100 = 48.
            var targetOffset    = translated.Value.Y + 8 + container.Bounds.Height / 2 - viewportHeight / 2;
            // Clamped to the scrollable range so a row near either end never scrolls past the
            // content; when the extent is shorter than the viewport the upper bound is 0.
            var clampedOffset   = Math.Clamp(targetOffset, 0, Math.Max(0, extentHeight - viewportHeight));

            AutocompleteScroll.Offset = new Vector(0, clampedOffset);
        }, DispatcherPriority.Background);
    }

    /// <summary>Configure for a single email (detail panel / banner).</summary>
    public void Configure(IMailRow email) => Configure([email]);

    /// <summary>
    /// Configure for a row multi-selection, grouped per account
    /// (<see cref="ShareComposer.GroupByAccount"/>).
    /// </summary>
    public void Configure(IReadOnlyList<IMailRow> mails) =>
        ConfigureGroups(ShareComposer.GroupByAccount(mails));

    /// <summary>
    /// Configure for a calendar event: a single <see cref="ShareGroup"/> for the account.
    /// </summary>
    public void Configure(IReadOnlyList<string> emailIds, string account) =>
        ConfigureGroups([new ShareGroup(account, emailIds)]);

    private void ConfigureGroups(IReadOnlyList<ShareGroup> groups)
    {
        _state.Configure(groups);

        // Focus is posted at Input priority because the field may not be attached or visible yet
        // when Configure runs.
        Dispatcher.UIThread.Post(() =>
        {
            RecipientInput.Focus();
        }, DispatcherPriority.Input);
    }

    private void OnInputKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            // Every handled key is marked Handled so the sheet-level handler does not act on the
            // same press.
            case Key.Enter:
                _state.Submit();
                e.Handled = true;
                break;
            case Key.Escape:
                Dismissed?.Invoke();
                e.Handled = true;
                break;
            case Key.Down:
                _state.MoveHighlight(1);
                e.Handled = true;
                break;
            case Key.Up:
                _state.MoveHighlight(-1);
                e.Handled = true;
                break;
        }
    }

    private void OnClearInput(object? sender, RoutedEventArgs e) => _state.ClearInput();

    private void OnAutocompleteRowClick(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is ShareRowItem row)
            _state.Select(row.Email);
    }

    /// <summary>
    /// Hover moves the keyboard highlight too, so Enter and the arrow keys continue from the row
    /// under the pointer.
    /// </summary>
    private void OnAutocompleteRowHover(object? sender, PointerEventArgs e)
    {
        if ((sender as Control)?.DataContext is ShareRowItem row)
            _state.HighlightByEmail(row.Email);
    }

    private void OnSuggestionChipClick(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is ShareRowItem row)
            _state.Select(row.Email);
    }

    private void OnRemoveSelectedClick(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is ShareRowItem row)
            _state.Remove(row.Email);
    }

    private void OnSelectedChipTap(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is ShareRowItem row)
            row.FlashEmail();
    }

    private void OnShare(object? sender, RoutedEventArgs e)
    {
        // BeginSend returning false (nothing to send, or a send already running) makes this a
        // no-op, which also guards the Enter shortcut.
        if (!_state.BeginSend(out var request))
            return;

        // The window closes immediately; the send continues and reports back through the callback.
        Dismissed?.Invoke();
        // The outcome callback is the only place that calls EndSend, so the in-flight send state
        // lasts until the background send reports.
        ShareComposer.TrackSend(request.Groups, request.Recipients, string.Empty,
            outcome =>
            {
                _state.EndSend();
                ShareCompleted?.Invoke(outcome);
            });
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Dismissed?.Invoke();
}
