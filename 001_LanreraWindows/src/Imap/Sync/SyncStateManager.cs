/*
 * Keeps per-account, per-folder-role sync state in memory and mirrors it to a JSON file under the
 * app root. The dictionary loads lazily on first access, and every read or change of it takes the
 * _gate lock. File writes are serialized separately by _saveLock. Header methods track progress
 * and a last UID that only moves up; body methods track counts and completion; UIDVALIDITY methods
 * compare, store or reset a folder's baseline. Header and last-UID changes are published as
 * FolderSyncStateChanged. A single AllBodySyncCompleted is published once body work is done, and
 * is rearmed when body progress is reported again or all state is reset.
 */
using System.Text.Json;
using Lanrera.Windows.Core;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Models;

namespace Lanrera.Windows.Imap.Sync;

/// <summary>
/// 계정·폴더 역할별 동기화 상태(헤더/본문 진행, 마지막 UID, UIDVALIDITY 기준값)를 보관하고
/// RootDir 아래 sync-state.json 에 저장한다. 상태가 바뀌면 <see cref="FolderSyncStateChanged"/>,
/// 모든 본문 동기화가 끝나면 <see cref="AllBodySyncCompleted"/> 를 발행한다.
/// </summary>
public sealed class SyncStateManager
{
    /// <summary>
    /// Serialized as-is into the state file, so its property names are the JSON field names.
    /// </summary>
    private sealed class FolderState
    {
        public bool HeaderCompleted { get; set; }
        public bool HeaderInProgress { get; set; }
        public string? HeaderFailureCode { get; set; }
        public bool BodyCompleted { get; set; }
        public bool BodyInProgress { get; set; }
        public string? BodyFailureCode { get; set; }
        public int BodyHeaderCount { get; set; }
        public int BodyDoneCount { get; set; }
        /// <summary>
        /// 0 means nothing stored yet; InvalidateFolderSyncAsync puts it back to 0.
        /// </summary>
        public long LastUid { get; set; }
        /// <summary>
        /// Null until a baseline is stored; CheckUidValidityChangeAsync reports no change while it
        /// is null.
        /// </summary>
        public long? UidValidity { get; set; }
    }

    private sealed class AccountState
    {
        public Dictionary<string, FolderState> Folders { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public MailSyncState? Cache { get; set; }
    }

    private readonly AppPaths _paths;
    private readonly EventBus _bus;
    private readonly ImapLogger _log;
    private readonly object _gate = new();
    /// <summary>
    /// Kept apart from _gate because the file write is awaited, and C# does not allow await inside
    /// a lock block.
    /// </summary>
    private readonly SemaphoreSlim _saveLock = new(1, 1);
    /// <summary>
    /// Holds the account keys whose body recovery is running; while any key is present,
    /// RecheckAllBodiesCompleted publishes nothing.
    /// </summary>
    private readonly HashSet<string> _bodyRecovery = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, AccountState>? _accounts;
    private readonly HashSet<string> _unreadNewEmails = new(StringComparer.Ordinal);
    /// <summary>
    /// A latch that stops AllBodySyncCompleted from repeating; UpdateBodySyncProgress and ResetAll
    /// clear it.
    /// </summary>
    private bool _allBodiesAnnounced;

    public SyncStateManager(AppPaths paths, EventBus bus, ImapLogger log)
    {
        _paths = paths;
        _bus = bus;
        _log = log;
    }

    private string StatePath => Path.Combine(_paths.RootDir, "sync-state.json");

    private static string Key(string email) => (email ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>예외 → 짧은 실패 코드(네임스페이스 약칭 + 타입명). null 이면 "unknown".</summary>
    public static string FailureCodeOf(Exception? ex) => ex is null ? "unknown" : ex.GetImapErrorTag();

    /// <summary>
    /// Only the first call reads the file; later calls return the cached dictionary without
    /// touching disk. A missing file, a read failure or a parse failure yields an empty dictionary.
    /// Every caller here holds _gate.
    /// </summary>
    private Dictionary<string, AccountState> Accounts()
    {
        if (_accounts != null) return _accounts;
        try
        {
            if (File.Exists(StatePath))
                _accounts = JsonSerializer.Deserialize<Dictionary<string, AccountState>>(File.ReadAllText(StatePath));
        }
        catch (Exception ex)
        {
            _log.Warn("[SyncState] 상태 파일 읽기 실패 — 빈 상태로 시작: {Err}", ex.Message);
        }
        // Rebuilt with a case-insensitive comparer, since the deserializer creates a
        // default-comparer dictionary; a file holding JSON null also lands here as empty.
        _accounts = _accounts != null
            ? new Dictionary<string, AccountState>(_accounts, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, AccountState>(StringComparer.OrdinalIgnoreCase);
        return _accounts;
    }

    /// <summary>
    /// Get-or-create: missing account or folder entries are added. Read-only callers use FindFolder
    /// so that lookups do not add entries.
    /// </summary>
    private FolderState Folder(string email, string role)
    {
        var accounts = Accounts();
        if (!accounts.TryGetValue(Key(email), out var acc))
            accounts[Key(email)] = acc = new AccountState();
        if (!acc.Folders.TryGetValue(role, out var f))
            acc.Folders[role] = f = new FolderState();
        return f;
    }

    private FolderState? FindFolder(string email, string role)
        => Accounts().TryGetValue(Key(email), out var acc) && acc.Folders.TryGetValue(role, out var f) ? f : null;

    /// <summary>
    /// Takes a JSON snapshot under _gate, then writes it outside the lock to a .tmp file that
    /// replaces the state file. An interrupted write leaves the previous file in place. Write
    /// errors are logged and swallowed; cancellation propagates.
    /// </summary>
    private async Task SaveAsync(CancellationToken ct = default)
    {
        string json;
        lock (_gate) json = JsonSerializer.Serialize(Accounts());
        await _saveLock.WaitAsync(ct);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
            var tmp = StatePath + ".tmp";
            await File.WriteAllTextAsync(tmp, json, ct);
            File.Move(tmp, StatePath, overwrite: true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Warn("[SyncState] 상태 저장 실패: {Err}", ex.Message);
        }
        finally { _saveLock.Release(); }
    }

    /// <summary>
    /// Fire-and-forget: the caller does not wait, and SaveAsync's own catch keeps write errors from
    /// surfacing.
    /// </summary>
    private void SaveInBackground() => _ = SaveAsync();

    /// <summary>
    /// Carries only the header flags and last UID; body progress is not part of this event.
    /// </summary>
    private void PublishFolder(string email, string role, FolderState f)
        => _bus.Publish(new FolderSyncStateChanged(email, role, f.HeaderCompleted, f.HeaderInProgress, f.LastUid));

    // ── 헤더 ──

    public Task<long> GetLastUidAsync(string email, string role, CancellationToken ct = default)
    {
        // Returns 0 for an account or role never seen, without creating an entry.
        lock (_gate) return Task.FromResult(FindFolder(email, role)?.LastUid ?? 0);
    }

    public async Task UpdateLastUidAsync(string email, string role, long uid, CancellationToken ct = default)
    {
        FolderState f;
        lock (_gate)
        {
            f = Folder(email, role);
            // The mark only moves forward. With 500 stored, an update to 480 returns without
            // publishing or saving; an update to 620 stores 620, publishes and saves.
            if (uid <= f.LastUid) return;
            f.LastUid = uid;
        }
        // Published after _gate is released, so handlers run without the lock held.
        PublishFolder(email, role, f);
        await SaveAsync(ct);
    }

    public void UpdateHeaderSyncProgress(string email, string role, bool scanningOlder = false)
    {
        FolderState f;
        lock (_gate)
        {
            f = Folder(email, role);
            // Sets the flag and publishes but does not save; the file gets it only with a later
            // save.
            f.HeaderInProgress = true;
        }
        PublishFolder(email, role, f);
    }

    /// <summary>헤더 동기화 끝 — failureCode 가 있으면 실패로 끝난 것으로 기록한다.</summary>
    public void MarkHeaderSyncCompleted(string email, string role, string? failureCode = null)
    {
        FolderState f;
        lock (_gate)
        {
            f = Folder(email, role);
            // A failed run is also marked completed; HeaderFailureCode tells the two apart, and a
            // null code clears any earlier failure.
            f.HeaderCompleted = true;
            f.HeaderInProgress = false;
            f.HeaderFailureCode = failureCode;
        }
        if (failureCode != null)
            _log.Warn("[SyncState] {Email}/{Role} 헤더 동기화 실패로 종료 code={Code}", email, role, failureCode);
        PublishFolder(email, role, f);
        SaveInBackground();
    }

    /// <summary>받은편지함 헤더 동기화가 끝났는지.</summary>
    public bool HasHeaderSyncCompleted(string email)
    {
        // Checks only the "inbox" role and gives false when that role has no entry.
        lock (_gate) return FindFolder(email, "inbox")?.HeaderCompleted == true;
    }

    /// <summary>전체 메일함 헤더 동기화가 끝났는지 — 전체 메일함이 없는 계정은 받은편지함 기준.</summary>
    public bool HasAllMailHeaderSyncCompleted(string email)
    {
        lock (_gate)
        {
            var all = FindFolder(email, "all_mail");
            // The inbox is used only when no "all_mail" entry exists; an all_mail entry that is
            // not yet completed gives false even if the inbox finished.
            return all != null ? all.HeaderCompleted : FindFolder(email, "inbox")?.HeaderCompleted == true;
        }
    }

    // ── 본문 ──

    public void UpdateBodySyncProgress(string email, string role, int total, int done)
    {
        lock (_gate)
        {
            var f = Folder(email, role);
            f.BodyInProgress = true;
            f.BodyCompleted = false;
            f.BodyHeaderCount = total;
            f.BodyDoneCount = done;
            // Any progress report rearms the all-done announcement. Counts stay in memory here,
            // with no save.
            _allBodiesAnnounced = false;
        }
    }

    public void MarkBodySyncCompleted(string email, string role)
    {
        lock (_gate)
        {
            var f = Folder(email, role);
            f.BodyCompleted = true;
            f.BodyInProgress = false;
            f.BodyFailureCode = null;
            // The done count is set to the target, so a folder finished at 40 of 50 is recorded as
            // 50 of 50.
            f.BodyDoneCount = f.BodyHeaderCount;
        }
        SaveInBackground();
        // If this was the last folder in progress, the check below may now publish
        // AllBodySyncCompleted.
        RecheckAllBodiesCompleted();
    }

    public void MarkBodySyncFailed(string email, string role, string failureCode)
    {
        lock (_gate)
        {
            var f = Folder(email, role);
            f.BodyInProgress = false;
            // Clears both flags and keeps the code; no global recheck follows.
            f.BodyCompleted = false;
            f.BodyFailureCode = failureCode;
        }
        _log.Warn("[SyncState] {Email}/{Role} 본문 동기화 실패 code={Code}", email, role, failureCode);
        SaveInBackground();
    }

    public void MarkBodySyncStopped(string email, string role)
    {
        lock (_gate)
        {
            var f = Folder(email, role);
            // Only the in-progress flag is cleared; completion, failure code and counts stay as
            // they were.
            f.BodyInProgress = false;
        }
        SaveInBackground();
    }

    /// <summary>본문 복구(드레인)가 도는 동안에는 전체 완료를 알리지 않는다.</summary>
    public void SetBodyRecoveryActive(string email, bool active)
    {
        lock (_gate)
        {
            // A set, so calls do not nest: two activations followed by one deactivation leave the
            // account inactive.
            if (active) _bodyRecovery.Add(Key(email));
            else _bodyRecovery.Remove(Key(email));
        }
    }

    /// <summary>모든 계정·폴더의 본문 동기화가 끝났으면 <see cref="AllBodySyncCompleted"/> 를 한 번 발행한다.</summary>
    public void RecheckAllBodiesCompleted()
    {
        lock (_gate)
        {
            // Nothing is published twice in a row, nor while any account's recovery is active.
            if (_allBodiesAnnounced || _bodyRecovery.Count > 0) return;
            var folders = Accounts().Values.SelectMany(a => a.Folders.Values).ToList();
            // Any folder still in progress blocks the event, and with no folders at all there is
            // nothing to announce.
            if (folders.Count == 0 || folders.Any(f => f.BodyInProgress)) return;
            // At least one folder must be completed. Failed or stopped folders neither count as
            // done nor block: inbox completed plus sent failed still publishes.
            if (!folders.Any(f => f.BodyCompleted)) return;
            _allBodiesAnnounced = true;
        }
        _bus.Publish(new AllBodySyncCompleted());
    }

    /// <summary>진행 중인 본문 동기화의 (대상 수, 완료 수) 합 — 진행 중이 없으면 null.</summary>
    public Task<(int normal, int bodySynced)?> GetBodySyncProgressAsync()
    {
        lock (_gate)
        {
            var active = Accounts().Values.SelectMany(a => a.Folders.Values).Where(f => f.BodyInProgress).ToList();
            if (active.Count == 0) return Task.FromResult<(int, int)?>(null);
            // Sums in-progress folders only: folders at 30 of 100 and 5 of 20 give (120, 35).
            return Task.FromResult<(int, int)?>((active.Sum(f => f.BodyHeaderCount), active.Sum(f => f.BodyDoneCount)));
        }
    }

    // ── 새 메일(안 읽음) 카운터 ──

    /// <summary>도착한 메일이 안 읽음이면 새 메일 집합에 넣는다(같은 메일은 한 번만 센다).</summary>
    public void AddNewEmailIfUnread(string emailId, bool isRead, string account)
    {
        // Read messages and empty ids are ignored without taking the lock.
        if (isRead || string.IsNullOrEmpty(emailId)) return;
        lock (_gate) _unreadNewEmails.Add(Key(account) + "\u001F" + emailId);
    }

    public int GetUnreadNewEmailCount()
    {
        lock (_gate) return _unreadNewEmails.Count;
    }

    public void ClearUnreadNewEmails()
    {
        lock (_gate) _unreadNewEmails.Clear();
    }

    // ── UIDVALIDITY ──

    /// <summary>저장된 기준값과 비교 — 기준값이 없으면 (false, null).</summary>
    public Task<(bool Changed, long? OldUidValidity)> CheckUidValidityChangeAsync(long serverUidValidity, string email, string folder, CancellationToken ct = default)
    {
        lock (_gate)
        {
            var old = FindFolder(email, folder)?.UidValidity;
            // With 7 stored, server 9 gives (true, 7) and server 7 gives (false, 7).
            return Task.FromResult((old != null && old.Value != serverUidValidity, old));
        }
    }

    public Task<long?> GetUidValidityAsync(string email, string folder, CancellationToken ct = default)
    {
        lock (_gate) return Task.FromResult(FindFolder(email, folder)?.UidValidity);
    }

    public async Task UpdateUidValidityAsync(long serverUidValidity, string email, string folder, CancellationToken ct = default)
    {
        // Creates the folder entry if needed, so a baseline can be set before any sync.
        lock (_gate) Folder(email, folder).UidValidity = serverUidValidity;
        await SaveAsync(ct);
    }

    /// <summary>
    /// UIDVALIDITY 변경 — 폴더의 진행 상태와 마지막 UID 를 지워 다음 동기화가 처음부터 다시 읽게 한다.
    /// updateBaseline 이면 새 값을 기준값으로 삼는다. 돌려주는 값은 초기화한 폴더 수.
    /// </summary>
    public async Task<int> InvalidateFolderSyncAsync(string email, string folder, long serverUidValidity, bool updateBaseline, CancellationToken ct = default)
    {
        FolderState f;
        lock (_gate)
        {
            // Every progress field is reset. UidValidity is left as it was when updateBaseline is
            // false, so a later CheckUidValidityChangeAsync still compares against the old
            // baseline.
            f = Folder(email, folder);
            f.HeaderCompleted = false;
            f.HeaderInProgress = false;
            f.HeaderFailureCode = null;
            f.BodyCompleted = false;
            f.BodyInProgress = false;
            f.BodyFailureCode = null;
            f.BodyHeaderCount = 0;
            f.BodyDoneCount = 0;
            f.LastUid = 0;
            if (updateBaseline) f.UidValidity = serverUidValidity;
        }
        PublishFolder(email, folder, f);
        await SaveAsync(ct);
        // One call resets exactly one folder entry, hence 1.
        return 1;
    }

    // ── 계정 캐시 상태 ──

    public MailSyncState? LoadState(string email)
    {
        // Null both for an unknown account and for an account without a saved cache.
        lock (_gate) return Accounts().TryGetValue(Key(email), out var acc) ? acc.Cache : null;
    }

    public async Task SaveStateAsync(string email, MailSyncState state, CancellationToken ct = default)
    {
        lock (_gate)
        {
            var accounts = Accounts();
            if (!accounts.TryGetValue(Key(email), out var acc))
                accounts[Key(email)] = acc = new AccountState();
            acc.Cache = state;
        }
        await SaveAsync(ct);
    }

    /// <summary>계정 분리 — 그 계정의 동기화 상태를 지워 다시 연결하면 처음부터 읽게 한다.</summary>
    public async Task ResetAsync(string email)
    {
        // Drops the account's folder states and recovery flag, then rewrites the file without
        // them. Its unread entries and the all-done latch are left as they are.
        lock (_gate) { Accounts().Remove(Key(email)); _bodyRecovery.Remove(Key(email)); }
        await SaveAsync();
    }

    /// <summary>로그아웃 — 모든 계정의 동기화 상태를 지운다.</summary>
    public void ResetAll()
    {
        lock (_gate)
        {
            // _accounts is left non-null, so Accounts() will not reload the file that is deleted
            // below.
            _accounts = new Dictionary<string, AccountState>(StringComparer.OrdinalIgnoreCase);
            _bodyRecovery.Clear();
            _allBodiesAnnounced = false;
        }
        lock (_gate) _unreadNewEmails.Clear();
        // A failed delete is logged, and the in-memory reset still stands.
        try { if (File.Exists(StatePath)) File.Delete(StatePath); }
        catch (Exception ex) { _log.Warn("[SyncState] 상태 파일 삭제 실패: {Err}", ex.Message); }
    }
}
