/*
 * Implements a recipient picker overlay where the user types into a search box, picks from
 * frequent recipients, auto contacts and people-search results, then raises Shared with the chosen
 * list or raises Cancelled. Configure must be called first: it installs a ShareModel over this
 * control and stages loading across two dispatcher posts. Each keystroke updates _query,
 * re-renders through ApplyState and restarts a 250 ms debounce. The debounce that survives calls
 * RunSearch, which resets paging and hands off to RunQueryAsync. That query runs one at a time
 * behind a semaphore and posts back only if its text is still current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Lanrera.Core.Models;
using Lanrera.Core.Services;
using Lanrera.Core.ViewModels;
using Lanrera.Avalonia.ViewModels;
using Lanrera.Avalonia.Controls;
using Lanrera.Core.Services.Integrations.Microsoft;

namespace Lanrera.Avalonia.Views.Proposal;

/// <summary>
/// Share popover — recipient picker shown as an overlay over the proposal
/// window. Not a child Window, so it can't overflow the window edges.
/// </summary>
public partial class SharePopover : UserControl {

    /// <summary>
    /// Raised with a copy of the chosen list, so later edits in the picker don't change what the
    /// subscriber received.
    /// </summary>
    public event Action<List<AddressEntry>>? Shared;
    public event Action? Cancelled;

    /// <summary>
    /// Overlay host sets this false while the popover's exit animation runs, so the
    /// AllVisual drop-out doesn't jump-cut before the fade/scale ends.
    /// </summary>
    public bool AllowAutoClose { get; set; } = true;

    // MARK: - State

    private List<AddressEntry> _chosen = new();

    private string _query = "";
    /// <summary>
    /// Debounce generation counter: each ScheduleSearch bumps it, and only the callback whose
    /// captured value still matches may search; unchecked lets it wrap instead of throwing.
    /// </summary>
    private int _debounceSeq;
    /// <summary>
    /// One token source per stage, the debounce delay and the people search; starting a new run
    /// cancels and disposes the previous one.
    /// </summary>
    private CancellationTokenSource? _debounceCts;
    private CancellationTokenSource? _searchCts;
    private CancellationTokenSource? _peopleCts;
    // GraphService.SearchPeopleAsync is not safe under concurrent use, guard it.
    private readonly SemaphoreSlim _peopleGate = new(1, 1);

    /// <summary>
    /// One auto-complete row holding a directory entry, a suggestion string, or both, both passed
    /// to Row; AutoRows fills only the entry.
    /// </summary>
    private sealed record AutoRow(AddressEntry? Ad, string? Sug);

    // Input-first: the input strip shows the instant the popover opens; the add/claim
    // columns load in ("Loading recipients…") just after, on Dispatcher.Post.
    private bool _isLoading;

    public SharePopover() {
        InitializeComponent();
    }

    // MARK: - Presentation

    public void Configure() {
        DataContext = new ShareModel(this);
        ApplyState();
        // Focus the input first, load the recipient lists after. Post runs on the UI
        // thread once the popover has mounted, so the search box appears instantly and
        // the picker columns fill in a beat later.
        Dispatcher.UIThread.Post(() => {
            // The first post shows the loading state and focuses the input; the nested post queues
            // behind it, so the loading text can render before it is cleared and LoadPickersAsync
            // starts.
            _isLoading = true;
            ApplyState();
            FocusInput();
            Dispatcher.UIThread.Post(() => {
                _isLoading = false;
                ApplyState();
                LoadPickersAsync();
            });
        });
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e) {
        base.OnAttachedToVisualTree(e);
        // FocusInput posts at Loaded priority, so the focus call waits for layout instead of
        // running during attach.
        FocusInput();
    }

    private void FocusInput() {
        Dispatcher.UIThread.Post(() => {
            // Lookup or focus failures are ignored; the input just stays unfocused.
            try {
                if (this.FindControl<TextBox>("RecipientInput") is { } tb) {
                    tb.Focus();
                    SetAutomationId(tb, "share.searchField");
                }
            } catch { }
        }, DispatcherPriority.Loaded);
    }

    private void OnSheetKeyDown(object? sender, KeyEventArgs e) {
        // Marking Escape handled stops the routed event from bubbling on after the popover
        // cancels.
        if (e.Key == Key.Escape) {
            e.Handled = true;
            CancelShare();
        }
    }

    // MARK: - Derived

    private bool CanShare => _chosen.Count > 0;

    /// <summary>
    /// With 3 chosen, the label is share.shareCount formatted with 3; with none, it is the
    /// share.selectRecipients prompt, dimmed to 0.55 opacity.
    /// </summary>
    private string LinkBody => CanShare
        ? T.Format("share.shareCount", _chosen.Count)
        : T.T("share.selectRecipients");

    private double LinkOpacity => CanShare ? 1 : 0.55;

    private string FilterPreview {
        get {
            // Empty when the trimmed query is empty or already a valid email; a partial name is
            // returned as typed.
            string raw = (_query ?? "").Trim();
            return raw.Length == 0 || LocalContacts.IsValidEmail(raw) ? "" : raw;
        }
    }

    // MARK: - Rows

    private List<ShareRowItem> ChosenRows {
        get {
            var list = new List<ShareRowItem>();
            foreach (var a in _chosen) list.Add(Row(a, null));
            return list;
        }
    }

    private List<ShareRowItem> HistoryRows {
        get {
            var q = (_query ?? "").Trim().ToLowerInvariant();
            var list = new List<ShareRowItem>();
            // Case-insensitive substring match on name or email over at most 7 frequent
            // recipients, skipping chosen ones; an empty query keeps them all.
            foreach (var a in LocalContacts.Shared.FequentRecipients(limit: 7)) {
                if (IsChosen(a)) continue;
                if (q.Length > 0 && !(a.DisplayName.ToLowerInvariant().Contains(q)
                    || a.Email.ToLowerInvariant().Contains(q))) continue;
                list.Add(Row(a, null));
            }
            return list;
        }
    }

    private List<ShareRowItem> AutoRows {
        get {
            var q = (_query ?? "").Trim().ToLowerInvariant();
            var entries = new List<AutoRow>();
            // Faulted and already-chosen contacts are dropped before the text filter, and the list
            // is capped at 5 rows only after filtering.
            foreach (var c in _autoContacts) {
                if (c.IsFault) continue;
                if (IsChosen(c)) continue;
                if (q.Length > 0 && !(c.DisplayName.ToLowerInvariant().Contains(q)
                    || c.Email.ToLowerInvariant().Contains(q))) continue;
                entries.Add(new AutoRow(c, null));
            }
            LocalContacts.Shared.NoteAccessed();
            return entries.Take(5).Select(r => Row(r.Ad, r.Sug)).ToList();
        }
    }

    // MARK: - Events

    private void OnRecipientInputChanged(object? sender, TextChangedEventArgs e) {
        _query = (sender as TextBox)?.Text ?? "";
        ApplyState();
        ScheduleSearch();
    }

    private void OnInputKeyDown(object? sender, KeyEventArgs e) {
        // Backspace in an empty field removes the most recently added recipient; when there is
        // text, the key edits normally.
        if (e.Key == Key.Back && string.IsNullOrEmpty(_query) && _chosen.Count > 0) {
            _chosen.RemoveAt(_chosen.Count - 1);
            ApplyState();
            e.Handled = true;
        }
    }

    private void OnClearInput(object? sender, RoutedEventArgs e) {
        _query = "";
        // _query is reset directly as well as the box, so the state is empty even when the TextBox
        // isn't found.
        if (this.FindControl<TextBox>("RecipientInput") is { } tb) tb.Text = "";
        ApplyState();
        ScheduleSearch();
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => CancelShare();

    private void OnShare(object? sender, RoutedEventArgs e) {
        if (_chosen.Count == 0) return;
        Shared?.Invoke(_chosen.ToList());
    }

    private void CancelShare() => Cancelled?.Invoke();

    // MARK: - People search into the input field (Mail: the field is the entry point)

    private void ScheduleSearch() {
        var seq = unchecked(++_debounceSeq);
        // Cancelling the previous delay makes its Task.Run return from the catch without posting.
        _debounceCts?.Cancel();
        _debounceCts?.Dispose();
        var cts = new CancellationTokenSource();
        _debounceCts = cts;
        _ = Task.Run(async () => {
            try { await Task.Delay(250, cts.Token); } catch { return; }
            // The check is repeated on the UI thread: a keystroke after the delay ends but before
            // this post runs bumps _debounceSeq, so the stale callback does nothing.
            Dispatcher.UIThread.Post(() => { if (seq == _debounceSeq && !cts.IsCancellationRequested) RunSearch(); });
        });
    }

    private void RunSearch() {
        // A cancelled earlier search either stops waiting on the gate or discards its results in
        // its UI post.
        _searchCts?.Cancel();
        _searchCts?.Dispose();
        var cts = new CancellationTokenSource();
        _searchCts = cts;

        var trimmed = (_query ?? "").Trim();
        // An empty query clears results and seed without calling the service.
        if (trimmed.Length == 0) { _searchResults.Clear(); _searchSeed = ""; ApplyState(); return; }

        // Reset only when the seed changes; otherwise only clear the results. Resubscribes are suppressed so the
        // clear doesn't cascade into rebuilding the same column.
        _resubscribeSuppressed = true;
        // A new seed restarts paging at skip 0; the same seed keeps _searchSkip, so the next call
        // asks for the following page.
        if (_searchSeed != trimmed) {
            _searchSeed = trimmed;
            _searchResults.Clear();
            _searchHasMore = false;
            _searchSkip = 0;
        } else {
            _searchResults.Clear();
        }
        _resubscribeSuppressed = false;
        ApplyState();

        _ = RunQueryAsync(trimmed, append: false, cts);
    }

    private async Task RunQueryAsync(string query, bool append, CancellationTokenSource cts) {
        try {
            // The wait honours the token, so a superseded query stops queueing and ends in the
            // OperationCanceledException catch.
            await _peopleGate.WaitAsync(cts.Token);
            try {
                var svc = SearchService;
                if (svc == null || cts.IsCancellationRequested) return;
                var outcome = await svc.SearchPeopleAsync(query, TopN, SearchPageSize, _searchSkip, searchWholeTenant: true, cts.Token);
                // Skip advances one page per call: with page size P, successive calls start at 0,
                // P, 2P.
                _searchSkip += SearchPageSize;

                var tagged = new List<ShareRowItem>();
                foreach (var a in outcome.Results) {
                    var entry = ToEntry(a);
                    // Results duplicating an entry already tagged in this batch or already chosen
                    // are skipped.
                    if (DedupingResults(entry, tagged, _chosen)) continue;
                    tagged.Add(Row(entry, TaggingSource.AdLabel(a)));
                }
                // Local contacts are captured fresh only for a first-page query equal to LiveSeed;
                // otherwise the captured list is reused.
                if (!append && query == LiveSeed) _localProposalContacts = CurrentLocalContacts();
                var matches = tagged.Concat(_localProposalContacts ?? CurrentLocalContacts()).ToList();
                var page = append ? _searchResults.Concat(matches).ToList() : matches;

                Dispatcher.UIThread.Post(() => {
                    // Dropped if cancelled or if the box text changed since this query began, so a
                    // late reply never overwrites newer results.
                    if (cts.IsCancellationRequested || (_query ?? "").Trim() != query) return;
                    _searchResults = page;
                    _searchHasMore = outcome.HasMore;
                    // A result that isn't tenant-wide clears the seed, so the next RunSearch on
                    // the same text restarts paging.
                    if (!outcome.IsTenantWide) _searchSeed = "";
                    _resubscribeSuppressed = true;
                    ApplyState();
                    _resubscribeSuppressed = false;
                });
            } finally { _peopleGate.Release(); }
        } catch (OperationCanceledException) {
            // Superseded by a newer query.
        } catch { }
    }
}
