/*
 * Supplies workflow steps with a mail's attachment bytes and email snapshots by combining three
 * injected pieces. A callback lists attachment coordinates for an email id, an endpoint resolver
 * maps each account to an IMAP host and port, and AttachmentManager downloads one part per call.
 * Snapshot lookups go straight to an optional callback. The report method walks the listed
 * coordinates in order, downloads each one, and counts every item it could not deliver, so callers
 * can see why fewer files came back than the mail advertises.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanrera.Windows.Imap;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Executors;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>IMAP 첨부 원본 접근 — 목록/바이트 사전 로드를 <see cref="IWorkflowAttachmentSource"/>로 제공.</summary>
public sealed class WorkflowAttachmentSourceAdapter
    : IWorkflowAttachmentSource, IWorkflowAttachmentFetchReporter
{
    /// <summary>메일 1건의 첨부 항목 좌표.</summary>
    public readonly record struct AttachmentRef(
        Guid Id, string FileName, string AccountEmail, string FolderRole,
        long Uid, string? PartId, bool IsInline);

    private readonly AttachmentManager _attachments;
    private readonly IWorkflowMailEndpointResolver _endpoints;
    /// <summary>
    /// Takes an email id and yields that mail's attachment coordinates; the report method calls it
    /// once per mail.
    /// </summary>
    private readonly Func<string, System.Threading.Tasks.Task<IReadOnlyList<AttachmentRef>>> _listAttachments;
    private readonly Func<IReadOnlyList<string>,
        System.Threading.CancellationToken,
        System.Threading.Tasks.Task<IReadOnlyList<EmailEntitySnapshot>>>? _fetchSnapshots;

    public WorkflowAttachmentSourceAdapter(
        AttachmentManager attachments,
        IWorkflowMailEndpointResolver endpoints,
        Func<string, System.Threading.Tasks.Task<IReadOnlyList<AttachmentRef>>> listAttachments,
        Func<IReadOnlyList<string>, System.Threading.CancellationToken,
            System.Threading.Tasks.Task<IReadOnlyList<EmailEntitySnapshot>>>? fetchSnapshots = null)
    {
        _attachments = attachments;
        _endpoints = endpoints;
        _listAttachments = listAttachments;
        _fetchSnapshots = fetchSnapshots;
    }

    public async System.Threading.Tasks.Task<IReadOnlyList<EmailEntitySnapshot>> FetchEmailSnapshotsAsync(
        IReadOnlyList<string> emailIds,
        System.Threading.CancellationToken ct = default)
    {
        // An empty id list or a missing snapshot callback yields an empty array without invoking
        // anything.
        if (emailIds.Count == 0 || _fetchSnapshots is null)
            return Array.Empty<EmailEntitySnapshot>();
        return await _fetchSnapshots(emailIds, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Convenience form that discards the counts and keeps only the downloaded file and bytes
    /// pairs.
    /// </summary>
    public async System.Threading.Tasks.Task<IReadOnlyList<(string FileName, byte[] Bytes)>> FetchAttachmentsAsync(
        EmailEntitySnapshot email, bool includeInline,
        System.Threading.CancellationToken ct = default)
        => (await FetchAttachmentsReportAsync(email, includeInline, ct).ConfigureAwait(false)).Items;

    /// <inheritdoc />
    public async System.Threading.Tasks.Task<WorkflowAttachmentFetchReport> FetchAttachmentsReportAsync(
        EmailEntitySnapshot email, bool includeInline,
        System.Threading.CancellationToken ct = default)
    {
        // A mail without an id produces an all-zero report before the list callback is ever
        // called.
        if (string.IsNullOrEmpty(email.Id))
            return new WorkflowAttachmentFetchReport(Array.Empty<(string, byte[])>(), 0, 0, 0, 0);

        var refs = await _listAttachments(email.Id);
        var result = new List<(string, byte[])>();
        int requested = 0, noEndpoint = 0, empty = 0, emptyNoPartId = 0;

        foreach (var r in refs)
        {
            // Inline parts skipped here are left out of the requested count as well.
            if (r.IsInline && !includeInline) continue;
            requested++;
            var ep = _endpoints.ImapEndpoint(r.AccountEmail);
            // An account with no resolvable IMAP endpoint is counted and skipped without any
            // download.
            if (ep is not var (host, port)) { noEndpoint++; continue; }

            var bytes = await _attachments.GetAttachmentAsync(
                r.Id, r.AccountEmail, host, port, r.FolderRole, r.Uid, r.PartId, ct);
            // A null or zero-length download counts as empty and is not added to the result.
            if (bytes is { Length: > 0 })
                result.Add((r.FileName, bytes));
            else
            {
                empty++;
                // The no-PartId subset only feeds the warning log; the report carries just the
                // total empty count.
                if (string.IsNullOrEmpty(r.PartId)) emptyNoPartId++;
            }
        }

        // 목록에 없는 항목 — 메일의 첨부 이름 수에서 나열된 비인라인 첨부 수를 뺀 만큼을 센다.
        var listedCount = email.AttachmentNames?.Count ?? 0;
        var listedInline = refs.Count(r => !r.IsInline);
        // Example: three attachment names on the mail and two non-inline coordinates listed give
        // one unlisted item, which is also added to requested; a negative difference is clamped to
        // zero.
        var unlisted = Math.Max(0, listedCount - listedInline);
        requested += unlisted;

        // Warns only when something was skipped; the total shown is requested, which already
        // includes unlisted items.
        if (noEndpoint + empty + unlisted > 0)
            Log.Warning("[WorkflowAttachmentSource] 첨부 가져오기 건너뜀 {Skipped}/{Total} (엔드포인트 미해석 {NoEndpoint} · 내려받기 빈 결과 {Empty} — 그중 PartID 없음 {NoPartId} · 목록에 없음 {Unlisted}) mail={Mail}",
                noEndpoint + empty + unlisted, requested, noEndpoint, empty, emptyNoPartId, unlisted,
                LogPrivacy.MailTag(email.Id));

        return new WorkflowAttachmentFetchReport(result, requested, noEndpoint, empty, unlisted);
    }
}
