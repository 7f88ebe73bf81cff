namespace Lanrera.Windows.WorkflowEngine.Mcp;

using Lanrera.Windows.Core;
using Lanrera.Windows.EmailControl;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Executors;
using Serilog;

/// <summary>
/// MCP 이메일 초안 저장소 — 계정별 파일 영속 JSON, id(uuid hex) → {to,cc,subject,html,…}.
/// draft_email 이 저장(UpsertAsync)하고, /send 가 id 로 회수(LoadDraftFormAsync) → 보낸 뒤 RemoveDraftAsync.
/// _lock + _file(GuardedJsonFile)으로 스레드·저장 안전.
///
/// 서버 Drafts 폴더의 사본 정리에 실패하면 그 좌표를 tombstone 으로 보존해 다음 저장 때 다시 회수한다.
/// </summary>
public sealed class McpDraftStore : IMcpDraftStore
{
    private readonly string _rootDir;
    private const string FileName = "mcp-drafts.json";
    private string _filePath;

    // 서버 Drafts 폴더 보관·정리 어댑터, nullable.
    private readonly IWorkflowDraftStore _imapDraft;

    // id → draft
    private Dictionary<string, StoredDraft> _drafts;

    // 한 번에 다시 회수할 tombstone 건수 상한 — 회수는 계정별.
    private const int TombstoneReclaimBatch = 3;

    // 서버 좌표 폴백 해소의 최소 길이 — 너무 짧은 문자열은 서버 좌표 폴백을 건너뛴다(우연한 충돌 방어).
    private const int ServerCoordinateMinLength = 16;

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = false };

    private readonly GuardedJsonFile<List<StoredDraft>> _file;

    private readonly object _lock = new();

    // 이번 실행에서 지운 id — 저장 직전 디스크 합류가 이 항목을 되살리지 않게 한다.
    private readonly HashSet<string> _removedIds = new();

    public McpDraftStore(AppPaths paths, IWorkflowDraftStore imapDraft = null!)
    {
        _rootDir = paths.RootDir;
        _filePath = AccountDataFolder.PathUnder(_rootDir, FileName);
        _imapDraft = imapDraft;
        _file = new GuardedJsonFile<List<StoredDraft>>(
            () => _filePath, "[McpDraftStore] 에이전트 초안", JsonOpts,
            " — 빈 초안 목록으로 시작(회수 대기 좌표를 잃는다)");
        _drafts = Load();
        AccountDataFolder.Subscribe(this, s => s.ReloadForAccount());
    }

    private void ReloadForAccount()
    {
        lock (_lock)
        {
            _filePath = AccountDataFolder.PathUnder(_rootDir, FileName);
            _drafts = Load();
        }
    }

    public async Task<string> UpsertAsync(
        string accountEmail, string draftId,
        IReadOnlyList<string> to, string cc, string subject,
        string html, string plain, string inReplyToRfc,
        CancellationToken ct = default)
    {
        // An empty or null draftId mints a fresh 32-hex-digit id, e.g. "3f2a…" without dashes.
        var id = !string.IsNullOrEmpty(draftId)
            ? draftId
            : Guid.NewGuid().ToString("N");

        // 고쳐쓰기: 직전 서버 초안 좌표(id·저장 시각)를 이어받아, 새 사본을 저장한 뒤 옛 사본을 정리한다.
        await ReclaimTombstonesAsync(accountEmail, ct);   // 가능하면(온라인) 먼저 회수
        string prevServerDraftId;
        DateTime? prevSavedAt;
        lock (_lock)
        {
            // The previous server coordinate and its saved time are copied into the new record so
            // the old server copy can be removed after the new one exists.
            prevServerDraftId = _drafts.TryGetValue(id, out var prev) ? prev.ServerDraftId : null;
            prevSavedAt = _drafts.TryGetValue(id, out var p2) ? p2.ServerDraftIdSavedAt : null;
        }

        var draft = new StoredDraft
        {
            Id = id,
            AccountEmail = accountEmail,
            To = to.Where(r => !string.IsNullOrWhiteSpace(r)).ToList(),
            Cc = cc ?? string.Empty,
            Subject = subject ?? string.Empty,
            Html = html,
            Plain = plain,
            InReplyToRfc = inReplyToRfc,
            UpdatedAt = DateTime.UtcNow,
            ServerDraftId = prevServerDraftId,
            ServerDraftIdSavedAt = prevSavedAt,
        };
        lock (_lock)
        {
            // The local save commits first; the server copy below is best effort and never blocks
            // returning the id.
            _drafts[id] = draft;
            Persist();
        }

        // 서버 Drafts 폴더에도 보관(베스트 에포트) — 수신자 확정(To) 후에만 의미 있다.
        // 새 사본을 append 한 뒤 이전 사본을 지우는 순서다.
        if (_imapDraft != null && draft.To.Count > 0)
        {
            string? newServerId = null;
            try
            {
                newServerId = await _imapDraft.UpsertDraftAsync(
                    accountEmail, draft.To, draft.Subject, html, ct);
            }
            catch (Exception exc) { Log.Verbose("[McpDraftStore] IMAP APPEND 실패(무시): {Err}", exc.Message); }
            if (!string.IsNullOrWhiteSpace(newServerId))
            {
                // 저장 사이에 초안이 사라졌으면(발송·교체가 커밋됨) 갱신을 되살리지 않는다.
                draft.ServerDraftId = newServerId;
                draft.ServerDraftIdSavedAt = DateTime.UtcNow;
                var committed = false;
                lock (_lock)
                {
                    // Reference equality detects a send or another upsert of the same id that ran
                    // during the await; a later record must not be overwritten.
                    if (_drafts.TryGetValue(id, out var cur) && ReferenceEquals(cur, draft))
                    {
                        _drafts[id] = draft;
                        Persist();
                        committed = true;
                    }
                }
                // Not committed means the new server copy has no local owner, so it is removed now
                // or it would be orphaned.
                if (!committed)
                {
                    // APPEND 도중 로컬 초안이 사라졌다 — 방금 만든 서버 사본을 바로 회수한다.
                    await TryRemoveServerDraftAsync(accountEmail, newServerId, draft.ServerDraftIdSavedAt, false, ct,
                        "APPEND 직후 로컬 초안이 사라짐(발송·교체) — 새 서버 초안 즉시 회수");
                    return id;
                }
                // 옛 사본 정리 — 새 좌표와 같으면 건너뛴다.
                if (!string.IsNullOrWhiteSpace(prevServerDraftId)
                    && !string.Equals(prevServerDraftId, newServerId, StringComparison.Ordinal))
                {
                    await TryRemoveServerDraftAsync(accountEmail, prevServerDraftId, prevSavedAt, false, ct,
                        "재저장 — 직전 서버 초안 회수");
                }
            }
        }
        return id;
    }

    /// <summary>서버 초안 회수의 단일 경로. 저장 시각이 없는 좌표는 삭제를 건너뛰고 정리된 것으로 본다.
    /// true = 더 재시도하지 않는다, false = 회수 중 예외(재시도 대상).</summary>
    private async Task<bool> TryRemoveServerDraftAsync(
        string accountEmail, string serverDraftId, DateTime? savedAtUtc, bool isPostSendCleanup, CancellationToken ct,
        string context)
    {
        // True with no adapter or no coordinate, so callers drop the coordinate instead of keeping
        // a tombstone that can never be retried.
        if (_imapDraft == null || string.IsNullOrWhiteSpace(serverDraftId)) return true;
        // 발급 시각을 잃은 좌표는 서버 삭제를 건너뛴다 — 자동 회수가 닿지 않는 알려진 유실이라 WARNING.
        if (savedAtUtc is null)
        {
            Serilog.Log.Warning("[#2178] 서버 초안 좌표 발급 시각이 없어(이 필드 도입 이전 잔재) 서버 삭제를 건너뛴다 ({Account}) serverDraftId={Id} — {Context}",
                accountEmail, LogPrivacy.MailTag(serverDraftId), context);
            return true;
        }
        // The adapter's own false result is also returned, so only a thrown exception yields false
        // for retry here.
        try { return await _imapDraft.RemoveServerDraftAsync(accountEmail, serverDraftId, isPostSendCleanup, savedAtUtc, ct); }
        catch (Exception exc)
        {
            Serilog.Log.Warning("[#2178] 서버 초안 회수 실패 ({Account}) serverDraftId={Id} — {Context}: {Err}",
                accountEmail, LogPrivacy.MailTag(serverDraftId), context, exc.Message);
            return false;
        }
    }

    /// <summary>서버에서 못 지운 tombstone 을 다시 회수 — 오래된 것부터 상한(TombstoneReclaimBatch)까지만.</summary>
    private async Task ReclaimTombstonesAsync(string accountEmail, CancellationToken ct)
    {
        if (_imapDraft == null) return;
        List<StoredDraft> batch;
        lock (_lock)
        {
            // Oldest first by UpdatedAt, at most three per save, so one upsert cannot stall on a
            // long backlog.
            batch = _drafts.Values
                .Where(d => d.IsTombstone && !string.IsNullOrWhiteSpace(d.ServerDraftId)
                    && string.Equals(d.AccountEmail, accountEmail, StringComparison.OrdinalIgnoreCase))
                .OrderBy(d => d.UpdatedAt).Take(TombstoneReclaimBatch).ToList();
        }
        if (batch.Count == 0) return;
        foreach (var t in batch)
        {
            if (await TryRemoveServerDraftAsync(accountEmail, t.ServerDraftId, t.ServerDraftIdSavedAt, false, ct, "tombstone 재시도"))
            {
                lock (_lock)
                {
                    // 그사이 같은 id 로 다시 저장된 살아 있는 초안은 지우지 않는다.
                    if (_drafts.TryGetValue(t.Id, out var cur) && cur.IsTombstone)
                    { _drafts.Remove(t.Id); _removedIds.Add(t.Id); Persist(); }
                }
            }
        }
    }

    public Task<McpDraftForm> LoadDraftFormAsync(
        string accountEmail, string draftId, CancellationToken ct = default)
    {
        lock (_lock)
        {
            // Tombstones and drafts of another account are invisible here, so sending can never
            // load either.
            if (_drafts.TryGetValue(draftId, out var d)
                && !d.IsTombstone
                && string.Equals(d.AccountEmail, accountEmail, StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult<McpDraftForm?>(new McpDraftForm(
                    d.To, d.Subject, d.Html, d.Plain, d.Cc));
            }
            return Task.FromResult<McpDraftForm?>(null);
        }
    }

    public Task<string> ResolveDraftAsync(string accountEmail, string draftId, CancellationToken ct = default)
    {
        // 로컬 파일 id 우선. 본문 숨김 마커(cid:<id>) 벗김은 로컬 id 와 일치하지 않을 때만.
        lock (_lock)
        {
            bool Alive(string id, string account) => _drafts.TryGetValue(id, out var d) && !d.IsTombstone
                && string.Equals(d.AccountEmail, account, StringComparison.OrdinalIgnoreCase);
            // Order matters: exact local id, then the id with a cid: prefix stripped, then a
            // server coordinate match.
            if (string.IsNullOrEmpty(draftId)) return Task.FromResult<string?>(null);
            if (Alive(draftId, accountEmail)) return Task.FromResult<string?>(draftId);
            var unwrapped = draftId.StartsWith("cid:", StringComparison.Ordinal)
                ? draftId.Substring("cid:".Length) : draftId;
            // A bare cid: prefix leaves nothing to match.
            if (unwrapped.Length == 0) return Task.FromResult<string?>(null);
            if (!string.Equals(unwrapped, draftId, StringComparison.Ordinal) && Alive(unwrapped, accountEmail))
                return Task.FromResult<string?>(unwrapped);
            // Below 16 characters the server-coordinate fallback is skipped, so short strings
            // never match by chance.
            if (unwrapped.Length < ServerCoordinateMinLength) return Task.FromResult<string?>(null);   // 짧은 문자열: 서버 좌표 폴백 불가
            // 서버 좌표 id 해소 — 로컬 파일 id 매칭이 없을 때만.
            string? serverMatch = null;
            foreach (var d in _drafts.Values)
            {
                if (d.IsTombstone || !string.Equals(d.AccountEmail, accountEmail, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.IsNullOrEmpty(d.ServerDraftId)) continue;
                // Either the stripped or the raw request may equal the server coordinate.
                if (d.ServerDraftId == unwrapped || string.Equals(d.ServerDraftId, draftId, StringComparison.Ordinal))
                {
                    // 같은 서버 좌표가 두 로컬 초안을 가리키면 중단(엉뚱한 초안 회수 방지).
                    if (serverMatch != null)
                    {
                        Log.Warning("[#2181] 초안 신원 해소 중단 — 서버 좌표 후보가 둘 이상 ({Account}) 요청={Requested}",
                            accountEmail, LogPrivacy.MailTag(draftId));
                        return Task.FromResult<string?>(null);
                    }
                    serverMatch = d.Id;
                }
            }
            if (serverMatch != null)
                Log.Warning("[#2181] 초안 신원 해소 — 서버 좌표로 회수 ({Account}) 요청={Requested} 회수={Resolved}",
                    accountEmail, LogPrivacy.MailTag(draftId), LogPrivacy.MailTag(serverMatch));
            return Task.FromResult<string?>(serverMatch);
        }
    }

    public async Task RemoveDraftAsync(string accountEmail, string draftId, CancellationToken ct = default)
    {
        StoredDraft? removed;
        lock (_lock)
        {
            // An unknown id is a no-op, also for a second remove after sending.
            if (!_drafts.TryGetValue(draftId, out var d)) return;
            // 계정 대조 — 다른 계정(또는 빈 계정)의 요청은 제거를 건너뛴다.
            if (!string.Equals(d.AccountEmail, accountEmail, StringComparison.OrdinalIgnoreCase))
            {
                Log.Warning("[#2178] 초안 제거 거부 — 계정 불일치 (요청={Requested} 소유={Owner}) draftId={Id}",
                    accountEmail, d.AccountEmail, LogPrivacy.MailTag(draftId));
                return;
            }
            removed = d;
            // The local record goes first so a concurrent send cannot load it while the server
            // copy is removed.
            if (_drafts.Remove(draftId)) { _removedIds.Add(draftId); Persist(); }
        }
        if (_imapDraft == null || string.IsNullOrWhiteSpace(removed.ServerDraftId)) return;
        // The post-send flag marks this as cleanup after sending rather than replacing.
        if (await TryRemoveServerDraftAsync(accountEmail, removed.ServerDraftId, removed.ServerDraftIdSavedAt, true, ct, "발송 후 초안 정리"))
            return;
        // 정리가 막히면 좌표를 tombstone 으로 남겨 이후 저장 때 다시 시도한다.
        lock (_lock)
        {
            // A save during the await has put a live draft here; it must not be replaced by a
            // tombstone.
            if (_drafts.ContainsKey(draftId)) return;   // 그사이 저장됐다 — 되살리지 않는다
            // The tombstone keeps only the account, time and server coordinate; the body and
            // recipients are dropped.
            _drafts[draftId] = new StoredDraft
            {
                Id = draftId, AccountEmail = removed.AccountEmail,
                UpdatedAt = removed.UpdatedAt,
                ServerDraftId = removed.ServerDraftId, ServerDraftIdSavedAt = removed.ServerDraftIdSavedAt,
                IsTombstone = true,
            };
            Persist();
        }
        Log.Warning("[#2178] 서버 초안 정리 실패 — 좌표를 tombstone 으로 보존({Account}) draftId={Id} serverDraftId={Server}",
            accountEmail, LogPrivacy.MailTag(draftId), LogPrivacy.MailTag(removed.ServerDraftId));
    }

    /// <summary>로컬 초안 목록(tombstone 제외) — 최근 수정순, 계정 필터는 선택.</summary>
    internal IReadOnlyList<McpLocalDraftSummary> LiveDrafts(string? accountFilter)
    {
        lock (_lock)
        {
            return _drafts.Values
                .Where(d => !d.IsTombstone)
                .Where(d => accountFilter is null
                    || string.Equals(d.AccountEmail, accountFilter, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => d.UpdatedAt)
                .Select(d => new McpLocalDraftSummary(
                    d.Id, d.AccountEmail, d.To.ToList(), d.Subject, d.Plain, d.Html,
                    d.UpdatedAt, d.ServerDraftId))
                .ToList();
        }
    }


    /// <summary>메일함 쪽 초안(draft_list 가 돌려준 id) 정리. replacedByDraftId == null: 발송 후 정리,
    /// 아니면 고친 초안의 서버 사본이 있을 때만 옛 사본을 지운다. 예외는 흡수하고 WARNING 으로 남긴다.
    /// true = 메일함에서 사라짐.</summary>
    public async Task<bool> RemoveMailboxDraftAsync(string accountEmail, string mailboxDraftId, string? replacedByDraftId, CancellationToken ct = default)
    {
        // Whitespace around the id is trimmed; a null or blank id returns false without touching
        // the server.
        var id = mailboxDraftId?.Trim();
        var flow = replacedByDraftId == null ? "send" : "replace";
        if (string.IsNullOrEmpty(id))
            return false;
        if (_imapDraft == null)
            { Log.Warning("[McpDraftStore] 메일함 초안 정리 못 함 — 서버 초안 위임 없음 reason=no_draft_adapter flow={Flow} draftId={Id}", flow, LogPrivacy.MailTag(id)); return false; }
        // A numeric id is refused because the adapter would treat it as a Drafts UID and delete
        // without proof.
        if (DraftComposer.ClassifyDraftId(id, out _) == DraftIdKind.ImapUid)
            { Log.Warning("[McpDraftStore] 메일함 초안 정리 건너뜀 — 숫자 id 는 Drafts UID 로 오인돼 증명 없이 지워진다 reason=numeric_row_id flow={Flow} draftId={Id}", flow, LogPrivacy.MailTag(id)); return false; }
        if (replacedByDraftId != null)
        {
            bool have;
            // Replacing is allowed only when the replacement is live and has its own server copy,
            // so the mailbox never ends up with no copy.
            lock (_lock)
                have = _drafts.TryGetValue(replacedByDraftId, out var rep) && !rep.IsTombstone && !string.IsNullOrWhiteSpace(rep.ServerDraftId);
            if (!have)
            {
                // 새 사본이 서버에 없으면 옛 사본을 지우지 않는다
                Log.Information("[McpDraftStore] 고친 초안에 서버 사본이 없어 옛 메일함 초안을 남긴다 reason=replacement_not_on_server draftId={Id}", LogPrivacy.MailTag(id));
                return false;
            }
        }
        try
        {
            // No saved time is passed here, unlike the local-draft path which skips deletion
            // without one.
            var removed = await _imapDraft.RemoveServerDraftAsync(accountEmail, id, replacedByDraftId == null, null, ct);
            if (!removed)
                Log.Warning("[McpDraftStore] 메일함 초안 정리 실패 — 서버 사본이 남을 수 있다 reason=remove_failed flow={Flow} draftId={Id}", flow, LogPrivacy.MailTag(id));
            return removed;
        }
        catch (Exception exc)
        {
            Log.Warning("[McpDraftStore] 메일함 초안 정리 예외(흡수) reason=remove_threw flow={Flow} draftId={Id} error={Error}", flow, LogPrivacy.MailTag(id), exc.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Entries with empty ids are dropped; for a duplicate id the later entry wins.
    /// </summary>
    private Dictionary<string,StoredDraft> Load()
    {
        // 같은 id 가 중복되면 뒤 항목이 이긴다.
        return (_file.Load() ?? new List<StoredDraft>())
            .Where(d => !string.IsNullOrEmpty(d.Id))
            .GroupBy(d => d.Id)
            .ToDictionary(g => g.Key, g => g.Last());
    }

    private void Persist()
    {
        try
        {
            // The merge runs before serializing, so drafts written by another process survive;
            // TryAdd keeps in-memory entries over disk ones.
            _file.Save(() => _drafts.Values.ToList(),
                disk =>   // 저장 직전 디스크에만 있는 초안을 _drafts 에 합류시킨다(다른 프로세스의 초안을 덮어쓰지 않게).
                {
                    foreach (var d in disk)
                        if (!string.IsNullOrEmpty(d.Id) && !_removedIds.Contains(d.Id)) _drafts.TryAdd(d.Id, d);
                });
        }
        catch (Exception ex) { Log.Verbose("[McpDraftStore] 저장 실패(무시): {Err}", ex.Message); }
    }

    /// <summary>
    /// Record stored per draft id; tombstones reuse it with only the id, account, time and server
    /// coordinate set.
    /// </summary>
    private sealed class StoredDraft
    {
        public string Id { get; set; } = string.Empty;
        public string AccountEmail { get; set; } = string.Empty;
        public List<string> To { get; set; } = new();
        public string Cc { get; set; } = string.Empty;
        public string Subject { get; set; } = string.Empty;
        public string Html { get; set; }
        public string Plain { get; set; }
        public string InReplyToRfc { get; set; }
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>서버 Drafts 사본 식별자 — 재저장 교체·발송 후 정리에 쓴다.</summary>
        public string? ServerDraftId { get; set; }

        /// <summary>서버 사본 정리에 실패해 좌표만 남긴 항목 — 다음 저장 때 다시 회수한다.</summary>
        public bool IsTombstone { get; set; }

        /// <summary>ServerDraftId 를 얻은 시각(UTC) — 없으면 서버 삭제를 건너뛴다.</summary>
        public DateTime? ServerDraftIdSavedAt { get; set; }
    }
}
