using Lanrera.Windows.ViewModels;
using MailKit;
using MailKit.Search;
using ImapLogger = Lanrera.Windows.Logger.ImapLogger;

namespace Lanrera.Windows.Imap;

/// <summary>
/// Common IMAP fetch helpers. Every fetch opens the folder read-only when needed
/// and pulls <see cref="StandardItems"/>.
///
///   - UID list               → FetchByUidsAsync
///   - UID > X                → FetchSinceUidAsync (UID range X+1 .. UIDNEXT-1)
///   - UID >= X               → FetchAfterUidAsync
///   - Delivery date range    → FetchByDateRangeAsync
///   - Index range            → FetchBySequenceAsync
///   - MODSEQ                 → FetchChangedSinceModSeqAsync
///   - Gmail message ids      → FetchAllGmailMsgIdsAsync
/// </summary>
public sealed class FetchHelpers
{
    private readonly ImapLogger _log;

    /// <summary>Item set for list views: UID, date, flags, envelope, structure, size, references and Gmail ids/labels.</summary>
    public const MessageSummaryItems StandardItems =
        MessageSummaryItems.UniqueId |
        MessageSummaryItems.InternalDate |
        MessageSummaryItems.Flags |
        MessageSummaryItems.Envelope |
        MessageSummaryItems.BodyStructure |
        MessageSummaryItems.Size |
        MessageSummaryItems.References |
        MessageSummaryItems.GMailMessageId |
        MessageSummaryItems.GMailThreadId |
        MessageSummaryItems.GMailLabels;

    public FetchHelpers(ImapLogger log)
    {
        _log = log;
    }

    // ─────────────────────────────────────────────────────────────────────────
    // UID-based bulk fetch
    // ─────────────────────────────────────────────────────────────────────────

    public async Task<IList<IMessageSummary>> FetchByUidsAsync(
        IMailFolder folder,
        IList<UniqueId> uids,
        CancellationToken ct = default)
    {
        // An empty UID list returns before the folder is opened, so no round trip is made for
        // nothing.
        if (uids.Count == 0) return Array.Empty<IMessageSummary>();
        // Every helper opens read-only only when the folder is closed; an already open folder
        // keeps its current access mode.
        if (!folder.IsOpen) await folder.OpenAsync(FolderAccess.ReadOnly, ct);

        return await folder.FetchAsync(uids, StandardItems, ct);
    }

    /// <summary>
    /// Incremental: get messages with UID strictly greater than <paramref name="sinceUid"/>.
    /// Uses the folder's UIDNEXT to bound the UID range.
    /// </summary>
    public async Task<IList<IMessageSummary>> FetchSinceUidAsync(
        IMailFolder folder,
        uint sinceUid,
        CancellationToken ct = default)
    {
        if (!folder.IsOpen) await folder.OpenAsync(FolderAccess.ReadOnly, ct);

        // A missing UIDNEXT is treated as 0, which makes the guard below return empty instead of
        // building a range.
        var uidNext = folder.UidNext?.Id ?? 0;
        // Example: sinceUid 10 and UIDNEXT 11 give nothing to fetch; UIDNEXT 15 gives the range
        // 11..14.
        if (uidNext <= sinceUid + 1) return Array.Empty<IMessageSummary>();

        // Both ends are inclusive, so UIDNEXT minus one is the highest UID the server could have
        // assigned.
        var range = new UniqueIdRange(new UniqueId(sinceUid + 1), new UniqueId(uidNext - 1));
        return await folder.FetchAsync(range, StandardItems, ct);
    }

    /// <summary>
    /// Gets messages with UID greater than or equal to <paramref name="startUid"/>.
    /// </summary>
    public async Task<IList<IMessageSummary>> FetchAfterUidAsync(
        IMailFolder folder,
        uint startUid,
        CancellationToken ct = default)
    {
        if (!folder.IsOpen) await folder.OpenAsync(FolderAccess.ReadOnly, ct);

        var uidNext = folder.UidNext?.Id ?? 0;
        // Unlike the strict variant, equality already means empty here: startUid 11 with UIDNEXT
        // 11 has no message at or above it.
        if (uidNext <= Math.Max(1u, startUid)) return Array.Empty<IMessageSummary>();

        // Range startUid:uidNext-1 — inclusive of startUid.
        var range = new UniqueIdRange(new UniqueId(Math.Max(1u, startUid)), new UniqueId(uidNext - 1));
        return await folder.FetchAsync(range, StandardItems, ct);
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Delivery date range (SEARCH then FETCH)
    // ─────────────────────────────────────────────────────────────────────────

    public async Task<IList<IMessageSummary>> FetchByDateRangeAsync(
        IMailFolder folder,
        DateTime since,
        DateTime? before = null,
        CancellationToken ct = default)
    {
        if (!folder.IsOpen) await folder.OpenAsync(FolderAccess.ReadOnly, ct);

        // Delivery dates compare by day on the server, so the time part of since and before has no
        // effect on the match.
        SearchQuery q = SearchQuery.DeliveredAfter(since);
        if (before.HasValue)
            q = q.And(SearchQuery.DeliveredBefore(before.Value));

        // The search returns UIDs, so the fetch that follows works by UID and is not affected by
        // index shifts between the two calls.
        var uids = await folder.SearchAsync(q, ct);
        // An empty search result skips the fetch, since there are no UIDs to pass to it.
        if (uids.Count == 0) return Array.Empty<IMessageSummary>();

        return await folder.FetchAsync(uids, StandardItems, ct);
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Index-based fetch
    // ─────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Fetches the index range fromIndex .. fromIndex + count - 1, clamped to the folder.
    /// </summary>
    public async Task<IList<IMessageSummary>> FetchBySequenceAsync(
        IMailFolder folder,
        int fromIndex,
        int count,
        CancellationToken ct = default)
    {
        if (!folder.IsOpen) await folder.OpenAsync(FolderAccess.ReadOnly, ct);

        if (folder.Count == 0) return Array.Empty<IMessageSummary>();

        // A negative start is clamped to 0, but the end still uses the raw fromIndex: fromIndex -5
        // with count 10 gives 0..4.
        var from = Math.Max(0, fromIndex);
        // Indexes are zero-based; example: 100 messages, fromIndex 95, count 10 gives 95..99.
        var to   = Math.Min(folder.Count - 1, fromIndex + count - 1);
        // A zero or negative count makes to smaller than from and ends here with no fetch.
        if (from > to) return Array.Empty<IMessageSummary>();

        return await folder.FetchAsync(from, to, StandardItems, ct);
    }

    // ─────────────────────────────────────────────────────────────────────────
    // MODSEQ
    // ─────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Returns all messages changed since <paramref name="modSeq"/>; empty when
    /// the folder does not support mod-sequences.
    /// </summary>
    public async Task<IList<IMessageSummary>> FetchChangedSinceModSeqAsync(
        IMailFolder folder,
        ulong modSeq,
        CancellationToken ct = default)
    {
        if (!folder.IsOpen) await folder.OpenAsync(FolderAccess.ReadOnly, ct);

        if (!folder.Supports(FolderFeature.ModSequences))
        {
            _log.Warn("MODSEQ unsupported on {Folder}", folder.FullName);
            return Array.Empty<IMessageSummary>();
        }

        // Index 0 to -1 covers the whole folder, and only messages whose mod-sequence is above
        // modSeq come back.
        return await folder.FetchAsync(0, -1, modSeq, StandardItems, ct);
    }

    // ─────────────────────────────────────────────────────────────────────────
    // UID-only fetch (lightest)
    // ─────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Returns all UIDs in the folder without pulling flags or envelope.
    /// </summary>
    public async Task<IList<UniqueId>> FetchAllUidsAsync(
        IMailFolder folder,
        CancellationToken ct = default)
    {
        if (!folder.IsOpen) await folder.OpenAsync(FolderAccess.ReadOnly, ct);

        return await folder.SearchAsync(SearchQuery.All, ct);
    }

    /// <summary>
    /// Refreshes the message count via STATUS and returns it.
    /// </summary>
    public async Task<int> FetchMessageCountAsync(
        IMailFolder folder,
        CancellationToken ct = default)
    {
        // STATUS updates Count without opening the folder, so this works on a closed folder as
        // well.
        await folder.StatusAsync(StatusItems.Count, ct);
        return folder.Count;
    }

    /// <summary>
    /// Gmail-specific: returns all Gmail message IDs in the folder.
    /// </summary>
    public async Task<IList<ulong>> FetchAllGmailMsgIdsAsync(
        IMailFolder folder,
        CancellationToken ct = default)
    {
        if (!folder.IsOpen) await folder.OpenAsync(FolderAccess.ReadOnly, ct);

        // Only the Gmail id is requested to keep the fetch light; servers that do not supply it
        // produce nulls, which are filtered out.
        var items = await folder.FetchAsync(0, -1, MessageSummaryItems.GMailMessageId, ct);
        return items
            .Select(s => s.GMailMessageId)
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .ToList();
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Gmail id searches
    // ─────────────────────────────────────────────────────────────────────────

    public async Task<IList<UniqueId>> SearchGmailThreadIdAsync(
        IMailFolder folder,
        ulong threadId,
        CancellationToken ct = default)
    {
        if (!folder.IsOpen) await folder.OpenAsync(FolderAccess.ReadOnly, ct);
        // Search failures are logged and returned as empty, so callers cannot tell no match from a
        // failed search.
        try
        {
            return await folder.SearchAsync(SearchQuery.GMailThreadId(threadId), ct);
        }
        catch (Exception ex)
        {
            _log.Warn("Search Gmail thread {Tid} failed: {Err}", threadId, ex.Message);
            return Array.Empty<UniqueId>();
        }
    }

    public async Task<UniqueId?> SearchGmailMessageIdAsync(
        IMailFolder folder,
        ulong gmailMsgId,
        CancellationToken ct = default)
    {
        if (!folder.IsOpen) await folder.OpenAsync(FolderAccess.ReadOnly, ct);
        try
        {
            var uids = await folder.SearchAsync(SearchQuery.GMailMessageId(gmailMsgId), ct);
            // Only the first matching UID is returned when several messages share the id.
            return uids.Count > 0 ? uids[0] : null;
        }
        catch (Exception ex)
        {
            // The id is passed through LogPrivacy before logging instead of being written raw.
            _log.Warn("Search Gmail msg id {Mid} failed: {Err}", LogPrivacy.MailTag(EmailIdKeyTool.FromGmail(gmailMsgId)), ex.Message);
            return null;
        }
    }
}
