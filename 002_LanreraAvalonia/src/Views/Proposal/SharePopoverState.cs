using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Lanrera.Windows.Views.Proposal;

namespace Lanrera.Avalonia.Views.Proposal;

/// <summary>
/// Share popover: recipient chips, autocomplete search and one-click send of the
/// selected emails. Contacts come from the composer shared with the Windows port.
/// </summary>
public sealed class SharePopoverState : INotifyPropertyChanged
{
    private readonly List<ShareContact> _selected = new();
    private List<ShareContact> _allContacts = new();
    private List<ShareContact> _matches = new();
    private int _highlight = -1;
    private string _inputText = string.Empty;
    private const int MaxResults = 6;
    private const int SuggestionFetch = 15;
    private const int DebounceMs = 120;
    private CancellationTokenSource? _searchCts;
    private IReadOnlyList<ShareGroup> _groups = Array.Empty<ShareGroup>();
    private string _account = string.Empty;
    private bool _isSending;

    public ObservableCollection<ShareRowItem> Autocomplete { get; } = new();
    public ObservableCollection<ShareRowItem> Suggestions { get; } = new();
    public ObservableCollection<ShareRowItem> Selected { get; } = new();

    /// <summary>Fired with the new highlight index so the view can scroll into view.</summary>
    public event Action<int>? HighlightMoved;

    public string InputText
    {
        get => _inputText;
        set
        {
            if (Set(ref _inputText, value) is false) return;
            HandleInputChanged();
        }
    }

    public bool HasInput => _inputText.Length > 0;
    public bool ShowAutocomplete => Autocomplete.Count > 0;
    /// <summary>
    /// Suggestions show only when the field is blank or whitespace and no autocomplete rows exist,
    /// so the two lists never show together.
    /// </summary>
    public bool ShowSuggestions => Autocomplete.Count == 0 && _inputText.Trim().Length == 0 && Suggestions.Count > 0;
    public bool HasSelected => _selected.Count > 0;
    public string CountText => _selected.Count.ToString(CultureInfo.InvariantCulture);

    public bool IsSending
    {
        get => _isSending;
        private set => Set(ref _isSending, value);
    }

    public bool CanShare => HasSelected && !IsSending;

    /// <summary>Single-account convenience: every email under one account.</summary>
    public void Configure(IReadOnlyList<string> emailIds, string account) =>
        Configure(new[] { new ShareGroup(account, emailIds) });

    /// <summary>Resets the popover and loads suggestions across all accounts touched.</summary>
    public void Configure(IReadOnlyList<ShareGroup> groups)
    {
        _groups = groups;
        // Fallback contacts come only from the first group's account, and an empty group list uses
        // an empty account.
        _account = groups.Count > 0 ? groups[0].Account : string.Empty;
        _selected.Clear();
        _searchCts?.Cancel();
        _matches = new List<ShareContact>();
        // The backing field is set directly so HandleInputChanged does not run while the popover
        // is being reset.
        _inputText = string.Empty;
        _highlight = -1;
        Raise(nameof(InputText));
        Raise(nameof(HasInput));
        RefreshAutocomplete();
        RefreshSelected();
        // This runs without being awaited. Suggestions appear once the contacts arrive, and any
        // exception from the load is not observed here.
        _ = LoadContactsAsync();
    }

    private async Task LoadContactsAsync()
    {
        // The local autocomplete index is the primary store; the account's
        // contacts are the fallback when it is unavailable.
        _allContacts = ShareComposer.HasDirectory
            ? ShareComposer.Suggestions(SuggestionFetch).ToList()
            : (await ShareComposer.ContactsAsync(_account)).ToList();
        RefreshSuggestions();
    }

    /// <summary>Mirrors the field text into the autocomplete list (debounced), or a
    /// comma commits the typed text as a recipient.</summary>
    private void HandleInputChanged()
    {
        Raise(nameof(HasInput));

        if (_inputText.EndsWith(",", StringComparison.Ordinal))
        {
            var token = _inputText.TrimEnd(',').Trim();
            if (token.Length > 0)
            {
                AddFromText(token);
                // This goes through the property setter, so HandleInputChanged runs again with
                // empty text when the field is not already empty, and clears the matches.
                InputText = string.Empty;
                return;
            }
        }

        // Each keystroke cancels the previous search, so only input that stays unchanged for
        // DebounceMs (120 ms) reaches the lookup.
        _searchCts?.Cancel();
        var query = _inputText.Trim();
        if (query.Length == 0)
        {
            _matches = new List<ShareContact>();
            _highlight = -1;
            RefreshAutocomplete();
            return;
        }

        _searchCts = new CancellationTokenSource();
        _ = RunSearchAsync(query, _searchCts.Token);
    }

    private async Task RunSearchAsync(string query, CancellationToken ct)
    {
        try
        {
            await Task.Delay(DebounceMs, ct);
        }
        catch (TaskCanceledException)
        {
            return;
        }
        // Task.Delay can finish just as the token is cancelled, so this check catches a newer
        // keystroke that arrived after the delay without throwing.
        if (ct.IsCancellationRequested) return;

        // Local index first; fall back to a substring filter over the loaded
        // account contacts only when the index is unavailable.
        List<ShareContact> results;
        if (ShareComposer.HasDirectory)
        {
            results = ShareComposer.Search(query, MaxResults)
                .Where(c => !Chosen(c))
                .ToList();
        }
        else
        {
            var q = query.ToLowerInvariant();
            results = _allContacts.Where(c => !Chosen(c))
                .Where(c => (c.DisplayName?.ToLowerInvariant().Contains(q) ?? false) ||
                            c.Email.ToLowerInvariant().Contains(q))
                .Take(MaxResults)
                .ToList();
        }
        // Results are applied on the UI thread because the bound collections are changed there.
        // The token is checked again so a search overtaken by newer input never replaces fresher
        // matches.
        Dispatcher.UIThread.Post(() =>
        {
            if (ct.IsCancellationRequested) return;
            _matches = results;
            _highlight = results.Count > 0 ? 0 : -1;
            RefreshAutocomplete();
        });
    }

    /// <summary>Keyboard navigation of the suggestion list.</summary>
    public void MoveHighlight(int delta)
    {
        if (_matches.Count == 0) return;
        var next = _highlight + delta;
        // Movement stops at either end of the list instead of wrapping.
        if (next < 0 || next > _matches.Count - 1) return;
        _highlight = next;
        RefreshAutocomplete();
        HighlightMoved?.Invoke(_highlight);
    }

    /// <summary>Moves the autocomplete highlight to a hovered row (mouse tracking).</summary>
    public void HighlightByEmail(string email)
    {
        var index = _matches.FindIndex(c => c.Email == email);
        // Hovering the row that is already highlighted does nothing, which avoids rebuilding the
        // list on every mouse move.
        if (index < 0 || index == _highlight) return;
        _highlight = index;
        RefreshAutocomplete();
    }

    /// <summary>Enter: highlighted suggestion, first match, or the typed text.</summary>
    public void Submit()
    {
        // Enter prefers the highlighted row, then the first match, and only then tries the typed
        // text.
        if (_highlight >= 0 && _highlight < _matches.Count)
        {
            Choose(_matches[_highlight]);
            return;
        }
        if (_matches.Count > 0)
        {
            Choose(_matches[0]);
            return;
        }
        AddFromText(_inputText);
    }

    public void ClearInput()
    {
        _inputText = string.Empty;
        Raise(nameof(InputText));
        Raise(nameof(HasInput));
        _matches = new List<ShareContact>();
        _highlight = -1;
        RefreshAutocomplete();
    }

    public void Select(string email)
    {
        // An email that is not among the matches or the loaded contacts is still added, just
        // without a name.
        var contact = _matches.FirstOrDefault(c => c.Email == email)
                      ?? _allContacts.FirstOrDefault(c => c.Email == email)
                      ?? new ShareContact(email, null);
        Choose(contact);
    }

    private void Choose(ShareContact contact)
    {
        if (_selected.Any(s => string.Equals(s.Email, contact.Email, StringComparison.OrdinalIgnoreCase)) is false)
        {
            // New recipients are inserted at the front, so the newest chip shows first. Duplicates
            // are compared case-insensitively and only clear the input.
            _selected.Insert(0, contact);
        }

        // The field is emptied past the setter, so a pending search is cancelled here.
        _searchCts?.Cancel();
        _inputText = string.Empty;
        Raise(nameof(InputText));
        Raise(nameof(HasInput));
        _matches = new List<ShareContact>();
        _highlight = -1;
        RefreshAutocomplete();
        RefreshSelected();
        RefreshSuggestions();
    }

    private void AddFromText(string input)
    {
        var trimmed = input.Trim();
        if (trimmed.Length == 0) return;

        var existing = trimmed.ToLowerInvariant();
        // A partial match against the current autocomplete rows is preferred, so typing "ann" then
        // Enter picks the first contact containing "ann" rather than rejecting the text.
        var match = _matches.FirstOrDefault(c => (c.DisplayName?.ToLowerInvariant().Contains(existing) ?? false) ||
                                                 c.Email.ToLowerInvariant().Contains(existing));
        if (match is not null)
        {
            Choose(match);
            return;
        }
        // Text without '@' and no match is dropped rather than added as a recipient.
        if (trimmed.Contains('@', StringComparison.Ordinal) is false) return;

        var known = _allContacts.FirstOrDefault(c => string.Equals(c.Email, trimmed, StringComparison.OrdinalIgnoreCase));
        Choose(known ?? new ShareContact(trimmed, ShareComposer.DisplayName(trimmed)));
    }

    public void Remove(string email)
    {
        _selected.RemoveAll(s => string.Equals(s.Email, email, StringComparison.OrdinalIgnoreCase));
        RefreshSelected();
        RefreshSuggestions();
    }

    private bool Chosen(ShareContact c) =>
        _selected.Any(s => string.Equals(s.Email, c.Email, StringComparison.OrdinalIgnoreCase));

    // ---- list refresh ------------------------------------------------------

    private void RefreshAutocomplete()
    {
        // Rows are rebuilt rather than updated because IsHighlighted is init-only.
        Autocomplete.Clear();
        for (var i = 0; i < _matches.Count; i++)
        {
            Autocomplete.Add(new ShareRowItem(_matches[i]) { IsHighlighted = i == _highlight });
        }
        Raise(nameof(ShowAutocomplete));
        Raise(nameof(ShowSuggestions));
    }

    private void RefreshSuggestions()
    {
        Suggestions.Clear();
        foreach (var contact in _allContacts.Take(MaxResults))
            Suggestions.Add(new ShareRowItem(contact) { IsChosen = Chosen(contact) });
        Raise(nameof(ShowSuggestions));
    }

    private void RefreshSelected()
    {
        Selected.Clear();
        foreach (var contact in _selected)
            Selected.Add(new ShareRowItem(contact));
        Raise(nameof(HasSelected));
        Raise(nameof(CountText));
        Raise(nameof(CanShare));
    }

    // ---- send ---------------------------------------------------------------

    /// <summary>Snapshot of the work to run; empty when there isn't a sendable state.</summary>
    public sealed record SendRequest(
        IReadOnlyList<ShareGroup> Groups,
        IReadOnlyList<ShareContact> Recipients);

    /// <summary>
    /// Returns false with an empty request when nothing is selected or a send is already running,
    /// so a double click cannot start two sends. On success IsSending stays true until EndSend is
    /// called, which keeps CanShare false.
    /// </summary>
    public bool BeginSend(out SendRequest request)
    {
        request = new SendRequest(Array.Empty<ShareGroup>(), Array.Empty<ShareContact>());
        if (_selected.Count == 0 || IsSending) return false;

        IsSending = true;
        Raise(nameof(CanShare));
        // The recipients are copied with ToList, so later chip edits do not change a send in
        // flight. The groups are passed as the same reference Configure received.
        request = new SendRequest(_groups, _selected.ToList());
        return true;
    }

    public void EndSend()
    {
        IsSending = false;
        Raise(nameof(CanShare));
    }

    // ---- plumbing -----------------------------------------------------------

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }
}

/// <summary>A contact row: the chip body in the recipient list and autocomplete rows.</summary>
public sealed class ShareRowItem : INotifyPropertyChanged
{
    public ShareRowItem(ShareContact contact)
    {
        Email = contact.Email;
        NameText = contact.DisplayName;
        // Falls back to the email's first character, then to '?' when both the name and the email
        // are empty.
        var first = !string.IsNullOrEmpty(NameText)
            ? NameText![0]
            : Email.Length > 0 ? Email[0] : '?';
        Initial = first.ToString().ToUpperInvariant();
    }

    public string Email { get; }
    public string? NameText { get; }
    public bool HasName => !string.IsNullOrEmpty(NameText);
    public string Initial { get; }

    private const double FlashSeconds = 1;
    private bool _showingEmail;

    public bool IsHighlighted { get; init; }
    public bool IsChosen { get; init; }

    /// <summary>Name by default; true while the flash shows the email.</summary>
    public bool ShowingEmail
    {
        get => _showingEmail;
        private set
        {
            if (_showingEmail == value) return;
            _showingEmail = value;
            Raise(nameof(ShowingEmail));
            Raise(nameof(Label));
        }
    }

    /// <summary>Display text: the name, or the email while the flash is showing.</summary>
    public string? Label => ShowingEmail || !HasName ? Email : NameText;

    /// <summary>Tooltip over the row body: the email, or a hint to click for it when a name shows.</summary>
    public string TipText => HasName
        ? Lanrera.Windows.Insights.InsightLocalizer.L("share.clickToViewEmail")
        : Email;

    /// <summary>Reveals the email for about a second, then reverts.</summary>
    public void FlashEmail()
    {
        if (!HasName || ShowingEmail) return;
        ShowingEmail = true;
        // Each flash gets its own timer. Calls made while the email is already showing return
        // early, so timers do not stack.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(FlashSeconds) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            ShowingEmail = false;
        };
        timer.Start();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
