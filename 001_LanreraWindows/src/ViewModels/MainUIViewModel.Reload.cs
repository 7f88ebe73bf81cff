/*
 * Keeps the main mail list in step with sync changes, and builds the demo rows used by the guided
 * tour. Each change batch from sync is sorted into dropped events, in-place patches of cached
 * rows, or a debounced reload. Reloads then run one at a time, so calls that overlap a running
 * pass fold into one more pass. Patches check the reload generation and `_reloadRunning` after
 * their read, and fall back to a slow reload when the list may have shifted. In Trash, rows
 * sharing an RFC Message-ID are folded into one row, and `_trashGroupMap` records each group so it
 * can be expanded again.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using Lanrera.Windows.Core;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Insights;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Models;
using Microsoft.Win32;
using Lanrera.Windows.Views.MainUI.Sidebar;
using Serilog;

namespace Lanrera.Windows.ViewModels;

/// <summary>
/// Main UI page ViewModel.
/// Maintains account list, email list, selected email, and email content area state.
/// </summary>
public partial class MainUIViewModel : ObservableObject, IDisposable, ILogoutResettable, IMailCellHost
{
    /// <summary>
    /// Registers tour demo thread groups in EmailThreads.
    /// </summary>
    private void MergeTourDemoThreads()
    {
        // With no demo rows there is nothing to group, so `EmailThreads` is left untouched.
        if (_tourDemoEmails.Count == 0)
        {
            return;
        }

        // Rows with ThreadID 0 are left out, which drops the AI summary and action demo rows. The
        // three thread demo rows share one ID, so they form a single group of three.
        foreach (var group in _tourDemoEmails
                     .Where(e => e.ThreadID != 0)
                     .GroupBy(e => e.ThreadID))
        {
            // Assignment replaces any existing entry for this thread ID; it does not merge into
            // it.
            EmailThreads[group.Key] = group.ToList();
        }
    }

    /// <summary>
    /// A = AI summary email used by the insight tour.
    /// </summary>
    private static EmailEntity MakeDummyAISummaryEmail() => new()
    {
        Id = TourDemoIdPrefix + "ai-" + Guid.NewGuid().ToString("N"),
        Subject = InsightLocalizer.L("tour.demo.aiSubject"),
        AiSummary = InsightLocalizer.L("tour.demo.aiSummary"),
        Sender = InsightLocalizer.L("tour.demo.senderName"),
        Email = "demo@tourdemo.example",
        AccountEmail = "tour-demo@tourdemo.example",
        Timestamp = DateTime.Now,
        ThreadID = 0, IsOutgoing = false, Uid = 0, InboxType = "INBOX", IsRead = true,
    };

    /// <summary>
    /// A focused object for the message action tour step, separate from the
    /// AI summary and thread demo emails.
    /// </summary>
    private static EmailEntity MakeDummyActionEmail() => new()
    {
        Id = TourDemoIdPrefix + "action-" + Guid.NewGuid().ToString("N"),
        Subject = InsightLocalizer.L("tour.demo.actionSubject"),
        AiSummary = InsightLocalizer.L("tour.demo.actionSummary"),
        Sender = InsightLocalizer.L("tour.demo.senderName"),
        Email = "demo@tourdemo.example",
        AccountEmail = "tour-demo-action@tourdemo.example",
        Timestamp = DateTime.Now,
        ThreadID = 0,
        IsOutgoing = false,
        Uid = 0,
        InboxType = "INBOX",
        IsRead = true,
    };

    /// <summary>
    /// B = thread demo. EmailThreads grouping only works when multiple rows share the same ThreadID,
    /// so three rows are issued with the same thread ID. The returned Email is the latest (most recent) item.
    /// </summary>
    private static (EmailEntity Email, List<EmailEntity> Thread) MakeDummyThreadEmails()
    {
        var now = DateTime.Now;
        // The ID is a fixed offset plus the current Unix seconds, so tour runs started in
        // different seconds get different thread IDs.
        var threadId = 900000000L + DateTimeOffset.Now.ToUnixTimeSeconds(); // unique for each tour run
        // The local function captures `threadId` and the account, so every row it builds lands in
        // the same thread group.
        EmailEntity Make(string subject, string summary, string sender, string email, DateTime timestamp)
        {
            return new EmailEntity
            {
                Id = TourDemoIdPrefix + "thr-" + Guid.NewGuid().ToString("N"),
                Subject = subject,
                AiSummary = summary,
                Sender = sender,
                Email = email,
                AccountEmail = "tour-demo-thread@tourdemo.example",
                Timestamp = timestamp,
                ThreadID = threadId,
                IsOutgoing = false,
                Uid = 0,
                InboxType = "INBOX",
                IsRead = true,
            };
        }

        // Timestamps two days ago, one day ago and now give the order root < mid < head.
        var t1 = now.AddDays(-2);
        var t2 = now.AddDays(-1);
        var root = Make(InsightLocalizer.L("tour.demo.thread.subject"), InsightLocalizer.L("tour.demo.thread.summary1"), InsightLocalizer.L("tour.demo.thread.senderManager"), "manager@example.com", t1);
        var mid = Make("Re: " + InsightLocalizer.L("tour.demo.thread.subject"), InsightLocalizer.L("tour.demo.thread.summary2"), InsightLocalizer.L("tour.demo.thread.senderColleague"), "colleague@example.com", t2);
        var head = Make("Re: Re: " + InsightLocalizer.L("tour.demo.thread.subject"), InsightLocalizer.L("tour.demo.thread.summary3"), InsightLocalizer.L("tour.demo.thread.senderManager"), "manager@example.com", now);
        // The thread list runs oldest to newest. The head is returned separately as the row that
        // represents the thread.
        return (head, [root, mid, head]);
    }

    /// <summary>
    /// Debounces list reloads. Once the max wait has passed since the last flush, reloads at once;
    /// otherwise restarts the timer with the fast or slow quiet window.
    /// </summary>
    private void RequestReloadDebounced(bool fast = true)
    {
        // The timer is created lazily and stopped at once, so it only fires after the `Start` call
        // below.
        if (_reloadDebounce is null)
        {
            _reloadDebounce = UiTimer.Every(ReloadDebounceWindow, FlushDebouncedReload);
            _reloadDebounce.Stop();
        }

        // The OR makes fast sticky. If any request since the last flush asked for fast, the short
        // window is used until the flush clears the flag.
        _pendingFastReload |= fast;
        // While the initial sync runs, a separate cap on the wait applies.
        var maxWait = _syncCoordinator is { IsInitialSyncRunning: true } ? ReloadMaxWaitInitialSync : ReloadMaxWait;
        // The wait is measured from the last flush, not from the last request. A steady stream of
        // events, each restarting the timer, still forces a reload once the cap has passed.
        if (DateTime.UtcNow - _lastDebouncedReloadAt >= maxWait)
        {
            FlushDebouncedReload();
            return;
        }

        // Calling `Stop` and then `Start` restarts the countdown from zero with the chosen
        // interval.
        _reloadDebounce.Interval = _pendingFastReload ? ReloadDebounceWindow : ReloadSlowWindow;
        _reloadDebounce.Stop();
        _reloadDebounce.Start();
    }

    private void FlushDebouncedReload()
    {
        // This also runs as the timer callback. Stopping here makes each timer start fire once,
        // and the timestamp set below is what the max-wait check measures from.
        _reloadDebounce?.Stop();
        _pendingFastReload = false;
        _lastDebouncedReloadAt = DateTime.UtcNow;
        ReloadEmailsDetached();
    }

    /// <summary>True when the row is in the visible list or in the open email's thread.</summary>
    private bool IsRowOnScreen(string emailId)
    {
        // Row IDs are matched ordinally, first against the visible list and then against the open
        // email's thread.
        foreach (var row in Emails)
        {
            if (string.Equals(row.Id, emailId, StringComparison.Ordinal))
            {
                return true;
            }
        }

        // A thread ID of 0 means the open email has no thread entry to search.
        if (SelectedEmail is { } openEmail && openEmail.ThreadID != 0 && EmailThreads.TryGetValue(openEmail.ThreadID, out var thread))
        {
            foreach (var row in thread)
            {
                if (string.Equals(row.Id, emailId, StringComparison.Ordinal))
                {
                    return true;
                }
            }
        }

        return false;
    }

    internal bool IsReloadSwapping => _reloadSwapping;

    internal event Action? ReloadSwapSettled;

    /// <summary>
    /// The event fires only when the flag goes from true to false, so repeated calls are harmless.
    /// </summary>
    private void EndReloadSwap()
    {
        if (!_reloadSwapping)
        {
            return;
        }

        _reloadSwapping = false;
        ReloadSwapSettled?.Invoke();
    }

    /// <summary>
    /// Fields are joined with the U+001F unit separator. A missing timestamp or body becomes -1, so
    /// "absent" never matches a real zero length.
    /// </summary>
    private static string RowSignature(EmailEntity e)
        => string.Join('\u001f', new object?[]
        {
            e.Id,
            e.Subject,
            e.Sender,
            e.Email,
            e.AccountEmail,
            e.Timestamp?.Ticks ?? -1L,
            e.IsRead,
            e.IsFlagged,
            e.IsArchived,
            e.IsDraft,
            e.FolderRole,
            e.InboxType,
            e.Labels,
            e.Status,
            e.Action,
            e.AiSummary,
            e.EmailColorTag,
            e.Body?.HtmlLength ?? -1,
            e.Body?.PlainLength ?? -1,
            e.Body?.ContentLength ?? -1,
        });

    private bool PageUnchanged(IReadOnlyList<EmailEntity> page) => PageUnchangedCore(Emails, page);

    /// <summary>
    /// The comparison is by position. The same rows in a different order count as changed, and two
    /// empty lists count as unchanged.
    /// </summary>
    internal static bool PageUnchangedCore(IReadOnlyList<EmailEntity> current, IReadOnlyList<EmailEntity> page)
    {
        if (current.Count != page.Count)
        {
            return false;
        }

        for (var i = 0; i < page.Count; i++)
        {
            if (!string.Equals(RowSignature(current[i]), RowSignature(page[i]), StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The inbox name is trimmed and compared without case. A null inbox is treated as empty and so
    /// is not Trash.
    /// </summary>
    private bool IsTrashInbox =>
        string.Equals((Navigator.SelectedInboxType ?? string.Empty).Trim(), "trash", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Collapses additional UID/folder instances of the same RFC Message-ID in Trash only
    /// into one representative row, matching the count base (GROUP BY RfcMessageID).
    /// Other folders show every server instance untouched — in inbox/sent a message
    /// legitimately exists in multiple UIDs at once.
    /// </summary>
    private List<EmailEntity> FoldTrashDuplicatesForDisplay(List<EmailEntity> source)
    {
        // The map is cleared on every call, even outside Trash, so groups from an earlier Trash
        // view cannot linger.
        _trashGroupMap.Clear();
        if (!IsTrashInbox)
        {
            return source;
        }

        // Keys are trimmed Message-IDs compared without case. Rows without a Message-ID are never
        // grouped.
        var groups = new Dictionary<string, List<EmailEntity>>(StringComparer.OrdinalIgnoreCase);
        foreach (var email in source)
        {
            var key = (email.RfcMessageID ?? string.Empty).Trim();
            if (key.Length == 0)
            {
                continue;
            }

            if (!groups.TryGetValue(key, out var group))
            {
                groups[key] = group = [];
            }

            group.Add(email);
        }

        // If no row has a Message-ID, the source list is returned as is.
        if (groups.Count == 0)
        {
            return source;
        }

        // This second pass keeps the source order, and the first instance of each multi-row group
        // becomes its representative. For [A(x), B(y), C(x)] the result is [A, B], and the map
        // holds A's key → [A, C].
        var folded = new List<EmailEntity>(source.Count);
        var shown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var email in source)
        {
            var key = (email.RfcMessageID ?? string.Empty).Trim();
            if (key.Length == 0 || !groups.TryGetValue(key, out var group) || group.Count <= 1)
            {
                folded.Add(email);
                continue;
            }

            // Later instances of an already shown group are skipped.
            if (!shown.Add(key))
            {
                continue;
            }

            folded.Add(email);
            // The group is keyed by the representative's MailKey, which is how `ExpandTrashGroup`
            // finds it again.
            _trashGroupMap[MailKey(email)] = group;
        }

        return folded;
    }

    /// <summary>
    /// For a folded trash row, returns the shown row followed by the other local
    /// instances of its group (compared by <see cref="MailKey"/>).
    /// </summary>
    private List<EmailEntity> ExpandTrashGroup(EmailEntity email)
    {
        // A row that was not folded, or whose group has one member, expands to itself alone.
        if (!_trashGroupMap.TryGetValue(MailKey(email), out var group) || group.Count <= 1)
        {
            return [email];
        }

        // The representative comes first. The others are compared by MailKey so it is not added
        // twice.
        var expanded = new List<EmailEntity> { email };
        foreach (var e in group)
        {
            if (!string.Equals(MailKey(e), MailKey(email), StringComparison.Ordinal))
            {
                expanded.Add(e);
            }
        }

        return expanded;
    }

    /// <summary>
    /// Detached refetch for fire-and-forget paths; failures are logged.
    /// </summary>
    private void ReloadEmailsDetached([CallerMemberName] string? from = null)
        => _ = ReloadEmailsAsync(from).ContinueWith(
            t => Log.Error(t.Exception, "[MainUI] 재조회 실패 — 화면은 오류 표시로 유지한다 (호출: {From})", from),
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

    /// <summary>
    /// Floors are keyed by the lowercased account. A floor is recorded only when the page reached
    /// ListWindowSize rows; it is the oldest timestamp on that page.
    /// </summary>
    private void NoteWindowFloor(string account, IReadOnlyList<EmailEntity> rows)
    {
        var key = account.ToLowerInvariant();
        if (rows.Count >= ListWindowSize)
        {
            var floor = rows.Min(e => e.Timestamp);
            if (floor.HasValue)
            {
                _windowFloorByAccount[key] = floor.Value;
                return;
            }
        }

        // A page smaller than the window, or one with only null timestamps, clears the floor.
        // `IsOutsideListWindow` then returns false for that account.
        _windowFloorByAccount.Remove(key);
    }

    /// <summary>
    /// A null timestamp counts as `DateTime.MinValue`, so such a row is outside whenever its
    /// account has a floor.
    /// </summary>
    private bool IsOutsideListWindow(EmailEntity e)
        => _windowFloorByAccount.TryGetValue((e.AccountEmail ?? string.Empty).ToLowerInvariant(), out var floor)
           && (e.Timestamp ?? DateTime.MinValue) < floor;

    /// <summary>Sort/search/scope identity for cache compatibility.</summary>
    private string ListScopeKey(IReadOnlyList<string> accounts)
        => string.Join("\u0001", string.Join(",", accounts), Navigator.SelectedInboxType ?? string.Empty, SearchText ?? string.Empty, SearchScope.ToString(), SearchFields.ToString());

    private void OnEmailChangeBatch(EmailChangeBatch batch, bool initialSync = false)
    {
        var globalReload = false;
        var broadReload = false;
        List<string>? patch = null;
        HashSet<string>? cacheKeys = null;

        // Change kinds decide the outcome. HeaderInserted or Deleted forces a broad (fast) reload. Other
        // kinds patch rows in place when allowed, and otherwise force a slow reload. One reload
        // request absorbs the whole batch, so patch ids are dropped whenever any change needs a
        // reload.
        foreach (var change in batch.Changes)
        {
            // Header arrivals are reported before the self-echo check, so even a header inserted
            // by this app's own action is noted. This is skipped during initial sync.
            if (!initialSync && change.Kind == EmailChangeKind.HeaderInserted && change.EmailId is { Length: > 0 } upsertId)
            {
                NoteHeaderArrived(change.AccountEmail, upsertId);
            }

            // Changes for which `ConsumeSelfEcho` returns true are dropped outright and affect
            // neither reloads nor patches.
            if (change.EmailId is { Length: > 0 } id && ConsumeSelfEcho(id))
            {
                continue;
            }

            // With no search active, updates to rows that are neither on screen nor in the sorted
            // cache are ignored. `cacheKeys` is built at most once per batch and shared through
            // `ref`.
            if (change.Kind is EmailChangeKind.HeaderUpdated or EmailChangeKind.BodyInserted or EmailChangeKind.BodyUpdated &&
                change.EmailId is { Length: > 0 } eventId &&
                string.IsNullOrWhiteSpace(SearchText) &&
                !IsRowOnScreen(eventId) && !IsInListCache(batch.AccountEmail, eventId, ref cacheKeys))
            {
                continue;
            }

            if (change.Kind is EmailChangeKind.HeaderInserted or EmailChangeKind.Deleted)
            {
                globalReload = true;
                broadReload = true;
            }
            else if (change.EmailId is { Length: > 0 } patchId && CanPatchInPlace(patchId))
            {
                (patch ??= []).Add(patchId);
            }
            else
            {
                globalReload = true;
            }
        }

        // A reload wins over patching. `broadReload` asks for the fast window only when an insert
        // or delete was seen.
        if (globalReload)
        {
            RequestReloadDebounced(broadReload);
        }
        else if (patch is { Count: > 0 })
        {
            // The patch is fire-and-forget. Its read failures are handled inside by falling back
            // to a slow reload.
            _ = PatchRowsInPlaceAsync(batch.AccountEmail, patch);
        }
    }

    /// <summary>
    /// The lookup key is the lowercased account, U+0001, then the ID, checked against MailKey
    /// values of cached rows. It matches only if MailKey builds keys of this same shape.
    /// </summary>
    private bool IsInListCache(string account, string emailId, ref HashSet<string>? keys)
    {
        var cache = _sortedCache;
        if (cache is null)
        {
            return false;
        }

        if (keys is null)
        {
            // The key set is filled on first use from the whole cache, then reused for later
            // lookups in the same batch.
            keys = new HashSet<string>(cache.Count, StringComparer.Ordinal);
            foreach (var row in cache)
            {
                keys.Add(MailKey(row));
            }
        }

        return keys.Contains((account ?? string.Empty).ToLowerInvariant() + "\u0001" + emailId);
    }

    private bool CanPatchInPlace(string emailId)
    {
        // Patching is refused with no cache, while a reload runs, in Trash (folded rows), or while
        // a search is active.
        if (_sortedCache is null || _reloadRunning || IsTrashInbox || !string.IsNullOrWhiteSpace(SearchText))
        {
            return false;
        }

        // A null inbox is treated as "Received". Non-standard inboxes and Archive are not patched.
        var inbox = Navigator.SelectedInboxType ?? "Received";
        if (!IsStandardInboxType(inbox) || string.Equals(inbox, "Archive", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // With nothing selected, the top row is never patched, and neither is the open email or
        // any row of its thread.
        if (SelectedEmail is null && Emails.Count > 0 && string.Equals(Emails[0].Id, emailId, StringComparison.Ordinal))
        {
            return false;
        }

        if (SelectedEmail is { } openEmail)
        {
            if (string.Equals(openEmail.Id, emailId, StringComparison.Ordinal))
            {
                return false;
            }

            if (openEmail.ThreadID != 0 && EmailThreads.TryGetValue(openEmail.ThreadID, out var thread))
            {
                foreach (var row in thread)
                {
                    if (string.Equals(row.Id, emailId, StringComparison.Ordinal))
                    {
                        return false;
                    }
                }
            }
        }

        return true;
    }

    private async Task PatchRowsInPlaceAsync(string account, List<string> ids)
    {
        // Changes for accounts outside the current scope are ignored.
        if (!ScopeAccounts().Any(a => string.Equals(a, account, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // The generation is captured before the read so that a reload finishing meanwhile can be
        // detected after the await.
        var generation = Volatile.Read(ref _reloadGeneration);
        IReadOnlyList<EmailEntity>? fresh;
        try
        {
            // The repository read runs on the thread pool.
            fresh = await Task.Run(() => _emailRepo.GetEmailHeadersByIdsAsync(account, ids));
        }
        catch (Exception ex)
        {
            Log.Warning("[MainUI] 줄 제자리 고침 읽기 실패 — 재조회로 rows={Rows} cause={Cause}", ids.Count, ex.GetType().Name);
            RequestReloadDebounced(false);
            return;
        }

        if (fresh is null)
        {
            RequestReloadDebounced(false);
            return;
        }

        // A newer reload superseded this read.
        if (Volatile.Read(ref _reloadGeneration) != generation || _sortedCache is not { } cache)
        {
            return;
        }
        // If a reload started during the read, a slow reload is queued rather than patching rows
        // mid-swap.
        if (_reloadRunning)
        {
            RequestReloadDebounced(false);
            return;
        }

        var old = new Dictionary<string, EmailEntity>(StringComparer.Ordinal);
        foreach (var row in cache)
        {
            // `TryAdd` keeps the first cached row for each MailKey.
            old.TryAdd(MailKey(row), row);
        }

        // Every object sharing a MailKey is collected, from the cache, the visible list and the
        // threads, so one fresh row updates every copy shown.
        var instances = new Dictionary<string, List<EmailEntity>>(StringComparer.Ordinal);
        void RegisterInstance(EmailEntity row)
        {
            var key = MailKey(row);
            if (!instances.TryGetValue(key, out var list))
            {
                instances[key] = list = [];
            }

            list.Add(row);
        }

        foreach (var row in cache) RegisterInstance(row);
        foreach (var row in Emails) RegisterInstance(row);
        foreach (var thread in EmailThreads.Values) foreach (var row in thread) RegisterInstance(row);

        string? driftReason = null;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var pairs = new List<(EmailEntity Fresh, EmailEntity Old)>();
        // The first fresh row that would change list order or membership aborts the patch with a
        // reason. A new in-scope row inside the window is "entered"; new rows out of scope or past
        // the floor are ignored.
        foreach (var row in fresh)
        {
            var key = MailKey(row);
            seen.Add(key);
            var belongs = BelongsToCurrentListScope(row);
            if (!old.TryGetValue(key, out var prev))
            {
                if (belongs && !IsOutsideListWindow(row))
                {
                    driftReason = "entered"; // new arrival joining the cut
                    break;
                }
                continue;
            }
            if (!belongs)
            {
                driftReason = "left";
                break;
            }

            // A changed timestamp or thread ID would move the row, so patching in place cannot
            // reflect it.
            if (prev.Timestamp != row.Timestamp || prev.ThreadID != row.ThreadID)
            {
                driftReason = "order";
                break;
            }

            if (MembershipChanged(prev, row))
            {
                // Label/folder chips are not tracked as row values, so move/label events cannot be patched in place.
                driftReason = "membership";
                break;
            }

            pairs.Add((row, prev));
        }

        // Requested rows that vanished from the query but are still cached (e.g. hard-deleted).
        if (driftReason is null)
        {
            // A requested ID missing from the result while still cached means the row left the
            // list.
            foreach (var id in ids)
            {
                var k = (account ?? string.Empty).ToLowerInvariant() + "\u0001" + id;
                if (!seen.Contains(k) && old.ContainsKey(k))
                {
                    driftReason = "gone";
                    break;
                }
            }
        }

        if (driftReason is not null)
        {
            Log.Debug("[MainUI] 줄 제자리 고침 대신 재조회 reason={Reason} rows={Rows}", driftReason, ids.Count);
            RequestReloadDebounced(false);
            return;
        }

        var patched = 0;
        foreach (var (f, prev) in pairs)
        {
            if (!instances.TryGetValue(MailKey(prev), out var targets))
            {
                targets = [prev];
            }

            foreach (var row in targets)
            {
                // When no value differs, the row is neither counted nor bumped.
                if (!CopyRowValues(f, row))
                {
                    continue;
                }

                // Only rows whose values actually changed are bumped, so no-op events cause no redraw.
                row.BumpRowRevision();
                patched++;
            }
        }

        // Recount only when a row actually changed.
        if (patched > 0)
        {
            // `RecountFiltered` runs only when at least one row changed.
            RecountFiltered();
        }

        Log.Debug("[MainUI] 줄 제자리 고침 rows={Patched}/{Asked}", patched, ids.Count);
    }

    /// <summary>
    /// Flags and strings are compared ordinally. Any difference sends the patch to a full reload.
    /// </summary>
    private static bool MembershipChanged(EmailEntity row, EmailEntity fresh)
        // Move/label set changes are invisible as patchable row props, so the target still falls out fully.
        => row.IsArchived != fresh.IsArchived
        || row.IsDraft != fresh.IsDraft
        || row.IsFlagged != fresh.IsFlagged
        || !string.Equals(row.FolderRole, fresh.FolderRole, StringComparison.Ordinal)
        || !string.Equals(row.InboxType, fresh.InboxType, StringComparison.Ordinal)
        || !string.Equals(row.Labels, fresh.Labels, StringComparison.Ordinal);

    /// <summary>
    /// The -1 values for a null body match the sentinels in RowSignature.
    /// </summary>
    private static (int Html, int Plain, int Content) BodyLengths(EmailBodyEntity? b)
        => b is null ? (-1, -1, -1) : (b.HtmlLength, b.PlainLength, b.ContentLength);

    /// <summary>
    /// Properties come from `PatchableRowProperties` by reflection, and only differing values are
    /// written.
    /// </summary>
    private static bool CopyRowValues(EmailEntity from, EmailEntity to)
    {
        var changed = false;
        foreach (var property in PatchableRowProperties)
        {
            var freshValue = property.GetValue(from);
            var currentValue = property.GetValue(to);
            // Byte arrays are compared by content, because `Equals` on arrays compares references.
            var equal = (freshValue is byte[] fb && currentValue is byte[] cb)
                ? fb.AsSpan().SequenceEqual(cb)
                : Equals(freshValue, currentValue);
            if (!equal)
            {
                property.SetValue(to, freshValue);
                changed = true;
            }
        }

        // Body lengths are part of the row signature, so a header stub gaining a body
        // is copied even when the header props match.
        if (to.Body is null || to.Body.IsHeaderStub)
        {
            var (h, p, c) = BodyLengths(from.Body);
            var (th, tp, tc) = BodyLengths(to.Body);
            if (h != th || p != tp || c != tc)
            {
                to.Body = from.Body;
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// Event-driven reloads pass the fixed origin label "event".
    /// </summary>
    private void ReloadEmailsDetachedFromEvent() => ReloadEmailsDetached("event");

    /// <summary>
    /// Reloads the list. A call made while a reload runs is folded into one follow-up pass;
    /// the origins of folded calls are chained for diagnostics.
    /// </summary>
    public async Task ReloadEmailsAsync([CallerMemberName] string? from = null)
    {
        // A call during a running pass appends its origin, so a run started from A and joined by B
        // reads "A+B". Past 120 characters, "+…" is appended once and later callers are not added.
        // When nothing is running, the origin resets to the caller.
        _reloadOrigin = _reloadRunning && !string.IsNullOrEmpty(_reloadOrigin)
            ? _reloadOrigin.Length > 120
                ? _reloadOrigin.EndsWith("…", StringComparison.Ordinal) ? _reloadOrigin : _reloadOrigin + "+…"
                : _reloadOrigin + "+" + from
            : from;
        // While a pass runs, a call only sets the pending flag; the running loop picks it up.
        if (_reloadRunning)
        {
            _reloadPending = true;
            return;
        }

        _reloadRunning = true;
        try
        {
            // The pending flag is cleared before each pass, so calls made during that pass trigger
            // exactly one more pass however many arrive.
            do
            {
                _reloadPending = false;
                await ReloadCoreAsync();
            }
            while (_reloadPending);
        }
        finally
        {
            // The running flag is cleared even if `ReloadCoreAsync` throws, so later calls can
            // start a new reload.
            _reloadRunning = false;
        }
    }
}
