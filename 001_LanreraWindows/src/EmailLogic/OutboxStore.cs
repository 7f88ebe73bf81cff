using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using Lanrera.Windows.Models;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.EmailLogic;

/// <summary>
/// 발신 Outbox 를 SQLite <c>message_queue</c> 에 영속 보관한다.
/// 첨부 바이트는 행에 두지 않고 계정별 blob 파일로 내보내며, 행에는 경로·크기만 남긴다.
/// </summary>
public sealed class OutboxStore
{
    // message_queue.Kind 값.
    private const string SendKind = "send";

    private readonly PersistenceController _persistence;
    private readonly AppPaths _paths;

    public OutboxStore(PersistenceController persistence, AppPaths paths)
    {
        _persistence = persistence;
        _paths = paths;
    }

    // -----------------------------------------------------------------
    // 첨부 blob 오프로드 — payload 행에는 큰 바이트를 두지 않고, 원본 바이트는 별도 파일로 둔다.
    //   payload 행에는 경로·크기·metadata 만 둔다.
    // -----------------------------------------------------------------
    /// <summary>이 항목의 blob 폴더 — <c>OutboxBlobs</c> 아래 clientId 이름의 폴더(<see cref="Core.AccountDataFolder"/>).</summary>
    private string BlobDir(string clientId)
    {
        // clientId(GUID 계열)를 파일명으로 쓰되 경로 이탈을 막는다.
        var safe = new string(
            (clientId ?? string.Empty).Select(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_')
                .ToArray());
        return Path.Combine(Core.AccountDataFolder.DirUnder(_paths.RootDir, "OutboxBlobs"), safe);
    }

    /// <summary>
    /// payload 의 첨부 바이트를 blob 파일로 내보내고, 반환 목록엔 경로·크기만 남긴다.
    /// 원본 <paramref name="payload"/> 의 첨부는 건드리지 않는다.
    /// blob 쓰기가 실패하면 해당 첨부는 바이트를 inline 으로 남긴다(경고).
    /// </summary>
    private List<OutboxAttachmentRef> SpillAttachments(OutboxPayload payload)
    {
        var list = new List<OutboxAttachmentRef>(payload.Attachments.Count);
        if (payload.Attachments.Count == 0)
        {
            return list;
        }

        var dir = BlobDir(payload.ClientId);
        for (int i = 0; i < payload.Attachments.Count; i++)
        {
            var a = payload.Attachments[i];
            var spilled = new OutboxAttachmentRef { Filename = a.Filename, Mime = a.Mime, ContentId = a.ContentId, Inline = a.Inline };
            try
            {
                // 바이트가 들어 있는 첨부는 항상 blob 으로 내보낸다.
                if (a.Data.Length > 0)
                {
                    Directory.CreateDirectory(dir);
                    // Each blob is named by its position in the list, so attachment 2 of a payload
                    // goes to the file "2" in that payload's folder; a second spill for the same
                    // ClientId overwrites files of the same index.
                    var path = Path.Combine(dir, i.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    AtomicFile.WriteAllBytes(path, a.Data);
                    spilled.BlobPath = path;
                    // Size records the byte count that was written, so a later read can tell a
                    // shortened file from a whole one.
                    spilled.Size = a.Data.Length;
                }
            }
            catch (Exception e)
            {
                // 쓰기 실패(디스크 가득/경로) — 바이트를 버리지 않고 inline 으로 남긴다(DB 로 돌아간다).
                Log.Warning(e, "[Outbox] 첨부 blob 오프로드 실패 → inline 폴백 cid={Cid} idx={Idx}",
                    payload.ClientId, i);
                // On failure the bytes stay in Data and no path is kept, so the JSON row carries
                // them instead. An attachment whose Data is empty gets neither a path nor bytes.
                spilled.BlobPath = null;
                spilled.Data = a.Data;
            }

            list.Add(spilled);
        }

        return list;
    }

    /// <summary>
    /// blob 경로만 있는 참조에 바이트를 도로 읽어 붙인다. 파일이 없거나 크기가 다르거나 읽기에 실패하면
    /// <see cref="OutboxAttachmentRef.BlobMissing"/> 로 표시한다.
    /// </summary>
    private static void RehydrateAttachments(OutboxPayload payload)
    {
        foreach (var a in payload.Attachments)
        {
            // Only references that have a path and no bytes are read back; inline fallbacks
            // already hold their bytes and are left alone.
            if (!string.IsNullOrEmpty(a.BlobPath) && a.Data.Length == 0)
            {
                try
                {
                    if (!File.Exists(a.BlobPath))
                    {
                        // blob 이 사라졌다 — 이 첨부가 든 발송은 거절되도록 표시만 한다.
                        a.BlobMissing = true;
                        Log.Error("[Outbox] 첨부 blob 파일 없음 — 복원 못 함 · 이 첨부가 든 발송은 거절된다(초안 복원은 첨부 없이)" +
                                  " cid={Cid} blob={Blob} file={File}",
                            payload.ClientId, BlobTag(a.BlobPath), FileShape(a.Filename));
                    }
                    else
                    {
                        var bytes = File.ReadAllBytes(a.BlobPath);
                        // A reference without a Size skips the length check and takes whatever
                        // bytes the file holds.
                        if (a.Size is long expected && bytes.Length != expected)
                        {
                            // BlobMissing is not serialized, so the mark lasts only for this
                            // decoded copy and is worked out again on every read.
                            a.BlobMissing = true;
                            Log.Error("[Outbox] 첨부 blob 크기 불일치(잘림) — 복원 못 함 · 이 첨부가 든 발송은 거절된다" +
                                      " cid={Cid} blob={Blob} file={File} size={Size} expected={Expected}",
                                payload.ClientId, BlobTag(a.BlobPath), FileShape(a.Filename), bytes.Length, expected);
                        }
                        else
                        {
                            a.Data = bytes;
                        }
                    }
                }
                catch (Exception e)
                {
                    a.BlobMissing = true;
                    Log.Error(e, "[Outbox] 첨부 blob 읽기 실패 — 복원 못 함 · 이 첨부가 든 발송은 거절된다" +
                              " cid={Cid} blob={Blob} file={File}",
                        payload.ClientId, BlobTag(a.BlobPath), FileShape(a.Filename));
                }
            }
        }
    }

    /// <summary>이 항목의 blob 폴더를 지운다(실패는 경고만).</summary>
    private void RemoveBlobs(string clientId)
    {
        try
        {
            var dir = BlobDir(clientId);
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, recursive: true);
            }
        }
        catch (Exception e)
        {
            Log.Warning(e, "[Outbox] 첨부 blob 디렉토리 정리 실패 cid={Cid}", clientId);
        }
    }

    // -----------------------------------------------------------------
    // 적재/조회
    // -----------------------------------------------------------------
    /// <summary>
    /// 영속 적재(FIFO 마지막에 추가). 첨부 바이트는 blob 으로 내보내고 행에는 경로만 저장한다.
    /// 실패하면 false(행은 저장하지 않고 경고, 쓴 blob 은 정리).
    /// </summary>
    public async Task<bool> EnqueueAsync(OutboxPayload payload, CancellationToken ct = default)
    {
        var account = AccountOf(payload);
        if (string.IsNullOrEmpty(account))
        {
            Log.Warning("[Outbox] 영속 적재 거절 — 계정 없음(accountEmail · from 모두 빔) cid={Cid}", payload.ClientId);
            return false;
        }

        // blob 파일을 이미 디스크에 썼으므로(SpillAttachments) 어떤 실패 경로(직렬화 null·DB 오류)에서도 정리한다
        // — 안 그러면 blob 이 고아로 남는다.
        var ok = false;

        try
        {
            // Blob files are written before the row exists, so every later failure path must reach
            // the finally below, which removes them while ok is still false.
            var spilled = SpillAttachments(payload);
            var original = payload.Attachments;
            string? json;
            try
            {
                // The attachment list is swapped only for the length of Encode, so the JSON
                // carries paths and sizes while the caller's payload keeps its own list with the
                // bytes.
                payload.Attachments = spilled;
                json = Encode(payload);
            }
            finally
            {
                // The original list is restored even if Encode throws, so the caller never sees
                // the stripped references.
                payload.Attachments = original;
            }

            if (json == null)
            {
                return false;
            }

            await using var context = _persistence.OpenStoreFor(account).Create();
            context.MessageQueue.Add(new MessageQueueEntity
            {
                AccountEmail = account,
                Kind = SendKind,
                PayloadJson = json,
                QueuedAt = DateTime.UtcNow,
            });
            await context.SaveChangesAsync(ct);
            // ok is set only after SaveChangesAsync succeeds; a cancelled or failed save leaves it
            // false and the blobs are removed.
            ok = true;
            return true;
        }
        catch (Exception e)
        {
            Log.Warning(e, "[Outbox] 영속 적재 실패 cid={Cid}", payload.ClientId);
            return false;
        }
        finally
        {
            if (!ok)
            {
                // Blob cleanup keys on ClientId, so it also clears any older blob folder that
                // shares this ClientId.
                RemoveBlobs(payload.ClientId);
            }
        }
    }

    /// <summary>
    /// 이 계정의 대기 항목 목록(FIFO). 디코드 실패 행은 건너뛰고, 첨부 blob 은 바이트로 되읽는다.
    /// </summary>
    public async Task<IReadOnlyList<OutboxItem>> PendingAsync(string accountEmail, CancellationToken ct = default)
    {
        return (await ScanPendingAsync(accountEmail, ct).ConfigureAwait(false)).Items;
    }

    /// <summary>
    /// <see cref="PendingAsync"/> 와 같되 <b>blob 을 바이트로 되읽지 않는다</b> — 요약·목록용.
    /// Items 의 Data(바이트) 는 비어 있다 — 바이트가 필요하면 <see cref="FindAsync"/> 를 쓴다.
    /// </summary>
    public async Task<IReadOnlyList<OutboxItem>> PendingMetaAsync(string accountEmail, CancellationToken ct = default)
    {
        return (await ScanPendingCoreAsync(accountEmail, rehydrate: false, ct).ConfigureAwait(false)).Items;
    }

    /// <summary>
    /// 대기 항목 + 디코드 실패 행 개수 + 오래 남은 행 개수. 디코드 실패 행은 반환 목록에 넣지 않는다.
    /// 첨부 바이트를 되읽는다.
    /// </summary>
    public Task<OutboxPendingScan> ScanPendingAsync(string accountEmail, CancellationToken ct = default)
    {
        return ScanPendingCoreAsync(accountEmail, rehydrate: true, ct);
    }

    /// <param name="rehydrate">true = 첨부 바이트를 되읽는다. false = 되읽지 않는다(경로만 남는다).</param>
    private async Task<OutboxPendingScan> ScanPendingCoreAsync(string accountEmail, bool rehydrate, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(accountEmail))
        {
            // An empty account returns the shared Empty scan without opening any store.
            return OutboxPendingScan.Empty;
        }

        await using var context = _persistence.OpenStoreFor(accountEmail).Create();
        // Rows are read in QueuedAt order; two rows with the same QueuedAt have no further
        // ordering key here.
        var rows = await context.MessageQueue
            .Where(m => m.Kind == SendKind)
            .OrderBy(m => m.QueuedAt) // QueuedAt ASC — FIFO.
            .ToListAsync(ct);

        var scan = ScanRows(rows, rehydrate);
        // The stale warning is logged only on full scans, so list and summary calls through
        // PendingMetaAsync do not repeat it.
        if (rehydrate && scan.Stale > 0)
        {
            Log.Warning("[Outbox] 오래 남은 미발송 메일 {Stale}건 / 전체 {Total}건 — 지우지 않는다 days={Days}",
                scan.Stale, rows.Count, (int)StaleAfter.TotalDays);
        }

        return scan;
    }

    /// <summary>
    /// MessageQueueEntity 행들을 OutboxItem 으로 변환한다 — 디코드 실패 행은 경고 로그 + undecodable 집계 후
    /// 건너뛴다. <paramref name="rehydrate"/>=false 면 blob 바이트 되읽기도 건너뛴다.
    /// </summary>
    internal static OutboxPendingScan ScanRows(IEnumerable<MessageQueueEntity> rows, bool rehydrate = true)
    {
        var items = new List<OutboxItem>();
        int undecodable = 0, stale = 0;
        // The cutoff is fixed once per scan; with StaleAfter at 7 days, a row queued 8 days before
        // the scan counts as stale.
        var staleCutoff = DateTime.UtcNow - StaleAfter;

        foreach (var r in rows)
        {
            // Staleness is counted before decoding, so a row that fails to decode still adds to
            // Stale as well as to Undecodable.
            if (r.QueuedAt < staleCutoff)
            {
                stale++;
            }

            var item = MakeItem(r, rehydrate);
            if (item == null)
            {
                undecodable++;
            }
            else
            {
                items.Add(item);
            }
        }

        return new OutboxPendingScan(items, undecodable, stale);
    }

    /// <summary>
    /// 특정 항목(ClientId)만 바이트(blob 되읽기 포함)까지 채워 반환한다. 없으면 null.
    /// </summary>
    public async Task<OutboxItem?> FindAsync(string accountEmail, string clientId, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(accountEmail) || string.IsNullOrEmpty(clientId))
        {
            return null;
        }

        await using var context = _persistence.OpenStoreFor(accountEmail).Create();
        var rows = await context.MessageQueue
            .Where(m => m.Kind == SendKind)
            .OrderBy(m => m.QueuedAt)
            .ToListAsync(ct);

        // Select is lazy, so rows are decoded and read back one by one only up to the first match;
        // earlier rows in FIFO order still have their blobs read.
        return rows
            .Select(r => MakeItem(r))
            .FirstOrDefault(i => i != null && i.ClientId == clientId);
    }

    /// <summary>
    /// 이 계정의 대기 항목들의 첨부 blob 을 전부 정리한다(연동 해제). 정리한 항목 수를 반환한다.
    /// </summary>
    public async Task<int> RemoveBlobsForAccountAsync(string accountEmail, CancellationToken ct = default)
    {
        try
        {
            // Meta listing is used so the blobs are not read into memory just to be deleted.
            var items = await PendingMetaAsync(accountEmail, ct).ConfigureAwait(false);
            // The trailing separator makes the prefix test match only paths inside the root, so a
            // sibling folder whose name starts with the root name is not matched.
            var root = Path.GetFullPath(_paths.RootDir) + Path.DirectorySeparatorChar;
            foreach (var item in items)
            {
                foreach (var a in item.Payload.Attachments)
                {
                    if (!string.IsNullOrEmpty(a.BlobPath))
                    {
                        // Stored paths are normalised before the root check, so "..", mixed
                        // separators and similar forms are judged by where they actually lead.
                        var p = Path.GetFullPath(a.BlobPath);
                        if (p.StartsWith(root, StringComparison.Ordinal) && File.Exists(p))
                        {
                            File.Delete(p);
                        }
                    }
                }

                // The per-ClientId folder is removed as well, which also covers blobs whose stored
                // path falls outside the root check above.
                RemoveBlobs(item.Payload.ClientId);
            }

            // The count is of items seen, whether or not any file was actually present; any
            // exception returns 0.
            return items.Count;
        }
        catch (Exception e)
        {
            // Only the exception type is logged here, not the message.
            Log.Warning("[Outbox] 연동 해제 — 대기 첨부 정리 실패(파일이 남을 수 있다) code={Code}", e.GetType().Name);
            return 0;
        }
    }

    /// <summary>
    /// 이 ClientId 의 대기 행을 지우고 blob 폴더를 정리한다. 행이 이미 없어도 true.
    /// </summary>
    public async Task<bool> RemoveAsync(string accountEmail, string clientId, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(accountEmail) || string.IsNullOrEmpty(clientId))
        {
            return false;
        }

        await using var context = _persistence.OpenStoreFor(accountEmail).Create();
        // ClientId lives only inside the JSON, so every send row is loaded and decoded in memory
        // before filtering; rows that fail to decode never match and stay in the table.
        var rows = (await context.MessageQueue.Where(m => m.Kind == SendKind).ToListAsync(ct))
            .Where(m => TryDecode(m, "remove")?.ClientId == clientId)
            .ToList();

        if (rows.Count == 0)
        {
            // The blob folder is cleared even when no row matches, so files left by an earlier
            // failed removal do not linger.
            RemoveBlobs(clientId);
            return true; // 이미 없음
        }

        // Every row that carries this ClientId is removed, not just the first one.
        context.MessageQueue.RemoveRange(rows);
        await context.SaveChangesAsync(ct);
        // Blobs are removed only after the rows are saved, so a failed save leaves the row still
        // pointing at files that exist.
        RemoveBlobs(clientId);
        return true;
    }

    // -----------------------------------------------------------------
    // 내부
    // -----------------------------------------------------------------

    private static string? AccountOf(OutboxPayload payload)
    {
        // The value is trimmed, so an address padded with spaces maps to the same account store.
        var account = payload.AccountEmail?.Trim();
        if (!string.IsNullOrEmpty(account))
        {
            return account;
        }

        // A From made only of whitespace counts as missing, and the payload is then refused.
        account = payload.From?.Trim(); // AccountEmail 이 없으면 From 을 계정으로 쓴다
        return string.IsNullOrEmpty(account) ? null : account;
    }

    internal static readonly TimeSpan StaleAfter = TimeSpan.FromDays(7);

    private static string? Encode(OutboxPayload payload)
    {
        try
        {
            // Nulls are omitted and names are camelCase; decoding uses the same options, so
            // changing them breaks reading rows already queued.
            return JsonSerializer.Serialize(payload, JsonOpts);
        }
        catch (Exception e)
        {
            Log.Error(e, "[Outbox] 직렬화 실패 — 영속 적재 안 됨 cid={Cid} attachments={N}",
                payload.ClientId, payload.Attachments?.Count ?? 0);
            return null;
        }
    }

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// 디코드 실패 행 — 오류 로그는 <b>행당 1회</b>만 내고, 같은 행의 재스캔은 Debug 로만 남긴다.
    /// </summary>
    private static void ReportUndecodable(MessageQueueEntity row, string where, string reason, Exception? error)
    {
        try
        {
            // The set is static and keyed by row id, so the one error per row holds across every
            // OutboxStore instance for the life of the process.
            var first = ReportedUndecodable.TryAdd(row.Id, 0);
            if (!first)
            {
                // 이미 보고한 행의 재스캔.
                Log.Debug("[Outbox] 영속 행 디코드 실패 — 이 발송 건은 복구 · 삭제 대상에서 빠진다 row={Row}" +
                          " account={Account} len={Len} queuedAt={At:o} reason={Reason} where={Where}",
                    row.Id, LogPrivacy.MaskEmails(row.AccountEmail), row.PayloadJson?.Length ?? 0,
                    row.QueuedAt, reason, where);
                return;
            }

            if (error != null)
            {
                Log.Error(error, "[Outbox] 영속 행 디코드 실패 — 이 발송 건은 복구 · 삭제 대상에서 빠진다 row={Row}" +
                                 " account={Account} len={Len} queuedAt={At:o} reason={Reason} where={Where}",
                    row.Id, LogPrivacy.MaskEmails(row.AccountEmail), row.PayloadJson?.Length ?? 0,
                    row.QueuedAt, reason, where);
            }
            else
            {
                Log.Error("[Outbox] 영속 행 디코드 실패 — 이 발송 건은 복구 · 삭제 대상에서 빠진다 row={Row}" +
                          " account={Account} len={Len} queuedAt={At:o} reason={Reason} where={Where}",
                    row.Id, LogPrivacy.MaskEmails(row.AccountEmail), row.PayloadJson?.Length ?? 0,
                    row.QueuedAt, reason, where);
            }
        }
        catch (Exception e)
        {
            // A failure while logging is swallowed so decoding can go on to the next row.
            Log.Debug(e, "[Outbox] 디코드 실패 로그 자체 실패");
        }
    }

    /// <summary>로그용 blob 표시 — 경로 전체 대신 파일 이름 조각 하나만.</summary>
    private static string BlobTag(string? path)
    {
        try
        {
            // Only the file name part is logged; with index naming this is the attachment
            // position, such as "#0".
            return string.IsNullOrEmpty(path) ? "-" : "#" + Path.GetFileName(path);
        }
        catch
        {
            return "?";
        }
    }

    /// <summary>로그용 첨부 파일명 형태(파일명 자체는 남기지 않는다).</summary>
    private static string FileShape(string? name)
    {
        try
        {
            return LogPrivacy.ShapeFiles(new[] { name });
        }
        catch
        {
            return "?";
        }
    }

    private static OutboxItem? MakeItem(MessageQueueEntity entity, bool rehydrate = true)
    {
        // Decode failures here are reported as "scan"; RemoveAsync reports its own as "remove".
        var payload = TryDecode(entity, "scan");
        if (payload == null)
        {
            return null;
        }

        if (rehydrate)
        {
            RehydrateAttachments(payload);
        }

        // CreatedAt is the row's QueuedAt, not a time carried in the payload.
        return new OutboxItem(payload, entity.QueuedAt);
    }

    private static OutboxPayload? TryDecode(MessageQueueEntity row, string where)
    {
        var json = row.PayloadJson;
        string? reason = null;
        Exception? error = null;
        if (string.IsNullOrEmpty(json))
        {
            reason = "empty";
        }
        else
        {
            try
            {
                var payload = JsonSerializer.Deserialize<OutboxPayload>(json, JsonOpts);
                if (payload != null)
                {
                    return payload;
                }

                reason = "null_payload";
            }
            catch (Exception e)
            {
                error = e;
                reason = e.GetType().Name;
            }
        }

        // Every failed path reaches this point with a reason: "empty", "null_payload" or the
        // exception type name.
        ReportUndecodable(row, where, reason, error);
        return null;
    }

    // 이미 보고한 디코드 실패 행 id(ReportUndecodable 의 행당 1회 보고용).
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<System.Guid, byte> ReportedUndecodable = new();
}

/// <summary>영속 페이로드 1건(JSON 직렬화 대상 — 바이트는 첨부 파일에).</summary>
public sealed class OutboxPayload
{
    /// <summary>소유 계정.</summary>
    public string? AccountEmail { get; set; }

    public string From { get; set; } = string.Empty;

    public List<string> To { get; set; } = new();

    public List<string> Cc { get; set; } = new();

    public List<string> Bcc { get; set; } = new();

    public List<string>? ReplyTo { get; set; }

    public string Subject { get; set; } = string.Empty;

    public string? PlainBody { get; set; }

    public string HtmlBody { get; set; } = string.Empty;

    public List<OutboxAttachmentRef> Attachments { get; set; } = new();

    public string ClientId { get; set; } = string.Empty;

    /// <summary>빠진 첨부 개수.</summary>
    public int? MissingAttachments { get; set; }

    /// <summary>발송의 원본 초안 id.</summary>
    public string? OriginDraftId { get; set; }

    /// <summary>예약 시각(UTC).</summary>
    public DateTime? ScheduledAt { get; set; }

    public string? InReplyTo { get; set; }

    public List<string>? References { get; set; }

    public string? InReplyToRfc { get; set; }

    /// <summary>재시도 횟수.</summary>
    public int? RetryCount { get; set; }

    public string? DedupeKey { get; set; }

    public string? MessageId { get; set; }

}

/// <summary>
/// 영속 첨부 참조 — 바이트는 <c>OutboxBlobs/</c> 의 개별 파일에 두고 행에는 경로·크기만
/// 남긴다. blob 쓰기가 실패한 첨부만 <see cref="Data"/> 로 남는다.
/// </summary>
public sealed class OutboxAttachmentRef
{
    public string Filename { get; set; } = string.Empty;

    public string? Mime { get; set; }

    public string? ContentId { get; set; }

    public bool Inline { get; set; }

    /// <summary>첨부 바이트(blob 으로 내보낸 경우 행에는 비어 있다).</summary>
    public byte[] Data { get; set; } = Array.Empty<byte>();

    /// <summary>첨부 바이트를 담은 blob 파일 경로.</summary>
    public string? BlobPath { get; set; }

    /// <summary>
    /// 디스크로 내보낸 원본 바이트 크기 — 복구 때 파일 크기와 대조해 잘림을 찾는다.
    /// </summary>
    public long? Size { get; set; }

    /// <summary>blob 을 되읽지 못했다(없음·잘림·읽기 실패). 저장하지 않는다.</summary>
    [JsonIgnore]
    public bool BlobMissing { get; set; }
}

/// <summary>
/// <see cref="OutboxStore.ScanPendingAsync"/> 결과 — 발송 대기 목록 본체(<see cref="Items"/>), 디코드
/// 실패 행 개수(<see cref="Undecodable"/>), 7일보다 오래 남은 행 개수(<see cref="Stale"/>).
/// </summary>
public sealed record OutboxPendingScan(
    IReadOnlyList<OutboxItem> Items,
    int Undecodable,
    int Stale = 0)
{
    /// <summary>
    /// One shared instance with empty items and both counts at zero.
    /// </summary>
    public static readonly OutboxPendingScan Empty = new(Array.Empty<OutboxItem>(), 0, 0);
}

/// <summary>대기 항목 1건 — 페이로드 + 큐잉 시각.</summary>
public sealed record OutboxItem(OutboxPayload Payload, DateTime CreatedAt)
{
    /// <summary>
    /// Taken from the payload, so it matches the key used for blob folders and removal.
    /// </summary>
    public string ClientId => Payload.ClientId;
}
