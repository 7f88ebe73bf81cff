/*
 * Remembers tool calls that a person approved, per account, so that a matching call soon after can
 * run without asking again. Each call's field values are turned into HMACs with a random 32-byte
 * key per account, held in a key file protected by ISecretProtector. Those MACs are combined into
 * one fingerprint, and the records sit in one JSON file sealed by an HMAC over its whole contents.
 * A matched call flows Check, then BeginAttempt, then Settle, while Record stores a new approval
 * from the card. All key and file access runs under one lock, and any failure falls back to asking
 * the user.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Lanrera.Windows.Core;
using Lanrera.Windows.EmailControl;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// 사람이 승인한 호출을 짧은 시간 동안 다시 묻지 않고 쓰게 하는 기억이다.
/// 기록은 계정 폴더의 한 파일에 두고, 기기 키로 만든 MAC으로 값을 가리고 파일 전체를 봉인한다.
/// </summary>
public sealed class AgentApprovalMemory
{
    /// <summary>
    /// Every time window uses this span: Hit for retries and MailManage, AlreadyDone after
    /// completion, and expiry of every record except Workflow ones in Expired.
    /// </summary>
    public static readonly TimeSpan RetryWindow = TimeSpan.FromMinutes(10);

    /// <summary>
    /// ForgetAccountFiles deletes by the pattern "agent-approvals.*", built from this name without
    /// its extension, so it removes both this file and the key file.
    /// </summary>
    internal const string FileName = "agent-approvals.json";
    internal const string KeyFileName = "agent-approvals.key";
    /// <summary>
    /// The key file only unprotects with this same purpose string, so changing it makes every
    /// stored key unreadable and a new key is generated.
    /// </summary>
    private const string KeyPurpose = "lanrera.agent-approval-key.v1";
    /// <summary>
    /// A key file that decodes to any other length is ignored and replaced by a fresh key.
    /// </summary>
    private const int KeyBytes = 32;
    internal const int MaxRecords = 300;
    internal const int MaxAddresses = 1000;

    /// <summary>
    /// A record is attempting while a call is running, retry after a failed run, done after
    /// success, and approved when a card approves a kind other than Workflow or RetryOnly.
    /// </summary>
    private const string StateAttempting = "attempting";
    private const string StateRetry = "retry";
    private const string StateDone = "done";
    private const string StateApproved = "approved";

    /// <summary>
    /// Guards the cached key and every read-modify-write of the file; Record calls Mutate while
    /// already holding it, which works because Monitor locks are reentrant.
    /// </summary>
    private readonly object _gate = new();
    private readonly GuardedJsonFile<ApprovalFile> _file;

    public AgentApprovalMemory(ISecretProtector? secrets, Func<string>? accountKey = null,
        Func<string, string>? pathFor = null, Func<DateTime>? utcNow = null)
    {
        _secrets = secrets;
        _accountKey = accountKey ?? (() => AccountDataFolder.CurrentKey);
        _pathFor = pathFor ?? AccountDataFolder.PathFor;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        // The path is given as a delegate through _pathFor rather than a fixed string.
        _file = new GuardedJsonFile<ApprovalFile>(() => _pathFor(FileName), "[승인기억]",
            null, " — 승인 기록이 비면 카드가 다시 뜰 뿐이다");
        // Only the default account source follows account switches; the handler drops the cached
        // key so the next Key call loads the new account's key file.
        if (accountKey == null) AccountDataFolder.Subscribe(this, static m => m.ForgetKey());
    }

    private readonly ISecretProtector? _secrets;
    private readonly Func<string> _accountKey;
    private readonly Func<string, string> _pathFor;
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// The account that _key belongs to; Key reuses _key only while this still equals the current
    /// account.
    /// </summary>
    private string? _keyAccount;
    private byte[]? _key;

    // ---- 판정 ----

    /// <summary>이번에 만들려는 것을 내게 돌리고, 이 계정의 기억과 맞춰 본다.</summary>
    public ApprovalCheck Check(ApprovalValues values)
    {
        lock (_gate)
        {
            try
            {
                var account = _accountKey();
                // No account, or no protector (Key returns null), leaves the call unjudged, so the
                // card is shown.
                var key = account is { Length: > 0 } ? Key(account) : null;
                if (key == null) return ApprovalCheck.Unjudged(values.Kind);

                // If two field keys give the same text, ToDictionary throws here and the catch
                // returns Unjudged.
                var macs = FieldMacs(key, account, values);
                var fingerprint = FingerprintOf(key, account, values, macs);
                // A file whose seal does not match reads as empty, so a tampered file yields no
                // Hit.
                var file = ReadVerified(key);
                var now = _utcNow();

                // 판정의 근거는 지문이 정확히 같은 기록 하나뿐이다.
                var exact = file.Records.FirstOrDefault(r => string.Equals(
                    r.Fingerprint, fingerprint, StringComparison.Ordinal));
                var verdict = exact is null ? ApprovalVerdict.None : VerdictOf(values.Kind, exact, now);
                // A Hit or AlreadyDone needs no field diff, so the changed list is empty.
                if (verdict != ApprovalVerdict.None)
                    return new ApprovalCheck(verdict, fingerprint, values.Kind, []);

                // With no usable match, the card gets the fields that differ from the latest
                // approval in the same scope.
                return new ApprovalCheck(ApprovalVerdict.None, fingerprint, values.Kind,
                    ChangedFields(key, account, values, macs, file, now, fingerprint));
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, not its message.
                Log.Warning("[승인기억] 판정 실패 — 카드를 띄운다 tool={Tool} kind={Kind}", values.Tool, ex.GetType().Name);
                return ApprovalCheck.Unjudged(values.Kind);
            }
        }
    }

    /// <summary>지문이 같은 기록을 종류와 상태, 경과 시간에 따라 판정한다.</summary>
    private static ApprovalVerdict VerdictOf(ApprovalKind kind, ApprovalRecord r, DateTime now)
    {
        // A negative age, from a future ApprovedAt or a clock moved back, falls outside the
        // window. For example, approved at 09:00 and checked at 09:10 is a Hit, but 09:10:01 is
        // not.
        var age = now - r.ApprovedAt;
        // Age is measured from approval, not from the failure. Approved at 09:00, failed at 09:08,
        // retried at 09:09 gives a Hit; retried at 09:11 gives None.
        var inWindow = age >= TimeSpan.Zero && age <= RetryWindow;
        return kind switch
        {
            // 묶어서 시킨 호출은 다시 시키기가 앞선 허용을 그대로 쓴다.
            ApprovalKind.Workflow => ApprovalVerdict.Hit,
            ApprovalKind.MailManage => inWindow ? ApprovalVerdict.Hit : ApprovalVerdict.None,
            ApprovalKind.RetryOnly => r.State == StateRetry && inWindow ? ApprovalVerdict.Hit : ApprovalVerdict.None,
            _ when r.State == StateRetry => inWindow ? ApprovalVerdict.Hit : ApprovalVerdict.None,
            // 끝난 일을 다시 시키는 건 끝난 뒤 잠깐의 틈에서만 이미 끝난 것으로 알린다.
            _ => ((now - (r.DoneAt ?? r.ApprovedAt)) is var since
                && since >= TimeSpan.Zero && since <= RetryWindow)
                ? ApprovalVerdict.AlreadyDone : ApprovalVerdict.None,
        };
    }

    /// <summary>카드에 짚을 항목 — 같은 범위의 직전 승인과 견주어 바뀐 칸만 돌려준다.</summary>
    private IReadOnlyList<ApprovalField> ChangedFields(byte[] key, string account, ApprovalValues values,
        IReadOnlyDictionary<string, string> macs, ApprovalFile file, DateTime now, string fingerprint)
    {
        var scope = ScopeMac(key, account, values);
        // The newest unexpired record in the same scope with a different fingerprint is the
        // baseline; the exact match itself is excluded.
        var previous = file.Records
            .Where(r => r.Scope == scope && r.Fingerprint != fingerprint && !Expired(r, now))
            .OrderByDescending(r => r.ApprovedAt)
            .FirstOrDefault();
        // With no baseline there is nothing to contrast, so the card highlights no field.
        if (previous == null) return [];

        // 이전에 없던 항목도 달라진 것이다.
        return values.Fields.Select(f => f.Key)
            .Where(f => !previous.Fields.TryGetValue(f.ToString(), out var mac)
                || !string.Equals(mac, macs[f.ToString()], StringComparison.Ordinal)).ToList();
    }

    /// <summary>
    /// 기억과 맞은 호출의 시도를 시작한다. 맞지 않았으면 null이다.
    /// </summary>
    public ApprovalTicket? BeginAttempt(ApprovalCheck check)
    {
        // AlreadyDone and None both yield no ticket, so the caller must not run the call as
        // pre-approved.
        if (check.Verdict != ApprovalVerdict.Hit) return null;
        // These kinds leave the record's state as it is, and Settle ignores MailManage too.
        if (check.Kind is ApprovalKind.MailManage or ApprovalKind.RetryOnly)
            // 이 종류는 기억을 그대로 둔다.
            return new ApprovalTicket(check.Fingerprint, check.Kind);

        // Marking the record attempting lets a later failure turn it into retry; if the record was
        // pruned or cleared as tampered since Check, no ticket is given.
        return Mutate(file =>
        {
            var record = file.Records.FirstOrDefault(r => r.Fingerprint == check.Fingerprint);
            if (record == null) return false;
            record.State = StateAttempting;
            return true;
        }) ? new ApprovalTicket(check.Fingerprint, check.Kind) : null;
    }

    /// <summary>
    /// 이전에 승인한 기록이 있는 주소인지.
    /// 원문은 기기 키로 가려 저장하므로 계정 폴더의 파일을 읽어도 손에 들어가지 않는다.
    /// </summary>
    public bool IsAddressApproved(string normalizedAddress)
    {
        // An empty address is never approved, and Record never stores one because it skips empty
        // strings.
        if (string.IsNullOrEmpty(normalizedAddress)) return false;
        lock (_gate)
        {
            try
            {
                var account = _accountKey();
                var key = account is { Length: > 0 } ? Key(account) : null;
                if (key == null) return false;
                // The address MAC binds only the account and the address, not the tool, so an
                // approval from any tool counts.
                var mac = AddressMac(key, account!, normalizedAddress);
                // Addresses have no time limit; Prune only trims them to the newest MaxAddresses.
                return ReadVerified(key).Addresses.ContainsKey(mac);
            }
            catch (Exception ex)
            {
                Log.Warning("[승인기억] 승인한 주소 조회 실패 — 처음 보내는 주소로 본다 kind={Kind}", ex.GetType().Name);
                return false;
            }
        }
    }

    /// <summary>카드 승인 시 같은 지문의 이전 기록을 지우고 이번 확인값을 기억한다. 계정 정보가 없으면 null.</summary>
    internal ApprovalTicket? Record(ApprovalValues values, IEnumerable<string> approvedAddresses)
    {
        lock (_gate)
        {
            try
            {
                var account = _accountKey();
                var key = account is { Length: > 0 } ? Key(account) : null;
                if (key == null) return null;

                var macs = FieldMacs(key, account, values);
                var fingerprint = FingerprintOf(key, account, values, macs);
                var scope = ScopeMac(key, account, values);
                var now = _utcNow();
                // Address MACs are computed before entering Mutate so that work happens outside
                // the file update.
                var addressMacs = approvedAddresses.Where(a => a.Length > 0)
                    .Select(a => AddressMac(key, account, a)).ToList();
                return Mutate(file =>
                {
                    // 같은 지문의 예전 기록은 새 승인 직전에 지운다.
                    file.Records.RemoveAll(r => r.Fingerprint == fingerprint);
                    // Workflow and RetryOnly start as attempting because the approved call runs
                    // right away, and Settle then moves them to retry, done, or removal.
                    file.Records.Add(new ApprovalRecord
                    {
                        Fingerprint = fingerprint,
                        Scope = scope,
                        Tool = values.Tool,
                        Kind = values.Kind.ToString(),
                        State = values.Kind is ApprovalKind.Workflow or ApprovalKind.RetryOnly
                            ? StateAttempting : StateApproved,
                        ApprovedAt = now,
                        Fields = new Dictionary<string, string>(macs, StringComparer.Ordinal),
                    });
                    // Re-approving an address refreshes its time, which keeps it among the newest
                    // when Prune trims to MaxAddresses.
                    foreach (var mac in addressMacs) file.Addresses[mac] = now;
                    return true;
                }) ? new ApprovalTicket(fingerprint, values.Kind) : null;
            }
            catch (Exception ex)
            {
                Log.Warning("[승인기억] 승인을 적지 못함 — 다음 번에 카드가 다시 뜬다 tool={Tool} kind={Kind}",
                    values.Tool, ex.GetType().Name);
                return null;
            }
        }
    }

    /// <summary>
    /// 시도의 결과를 적는다. 실패면 다시 시킬 수 있는 상태로, 성공이면 끝난 상태로 둔다.
    /// </summary>
    public void Settle(ApprovalTicket ticket, ApprovalOutcome outcome)
    {
        // MailManage returns here; RetryOnly goes on to become retry on failure or be removed on
        // success.
        if (ticket.Kind is ApprovalKind.MailManage) return;
        // Any outcome other than Failed counts as success.
        var now = _utcNow();
        Mutate(file =>
        {
            var record = file.Records.FirstOrDefault(r => r.Fingerprint == ticket.Fingerprint);
            // A record that is already gone, whether expired, pruned, or cleared as tampered, is
            // left alone and nothing is written.
            if (record == null) return false;
            if (outcome == ApprovalOutcome.Failed)
                record.State = StateRetry;
            else if (ticket.Kind == ApprovalKind.RetryOnly)
                // 써 먹은 다시 시키기 기억은 남겨 두지 않는다.
                file.Records.Remove(record);
            else
            {
                // DoneAt starts the window in which a repeat of a non-Workflow call is reported as
                // AlreadyDone instead of running again.
                record.State = StateDone;
                record.DoneAt = now;
            }
            return true;
        });
    }

    /// <summary>
    /// 떠난 계정의 기록과 기기 키 파일을 지운다.
    /// </summary>
    public static void ForgetAccountFiles(string rootDir, string email)
    {
        // This method is static and does not touch the cached key of any instance.
        if (string.IsNullOrEmpty(rootDir) || string.IsNullOrWhiteSpace(email)) return;
        try
        {
            var dir = AccountDataFolder.FolderFor(rootDir, email);
            if (!Directory.Exists(dir)) return;
            var removed = 0;
            // The file list is materialized before deleting so files are not removed while they
            // are still being enumerated. The first failed delete stops the loop and goes to the
            // catch.
            foreach (var path in Directory.EnumerateFiles(dir, $"{Path.GetFileNameWithoutExtension(FileName)}.*").ToList())
            {
                File.Delete(path);
                removed++;
            }
            if (removed > 0)
                Log.Information("[승인기억] 떠난 계정의 기록 지움 account={Account} files={Files}",
                    LogPrivacy.Pseudonym(email), removed);
        }
        catch (Exception ex)
        {
            Log.Warning("[승인기억] 떠난 계정의 기록을 못 지움 — 다음 로그인에 그대로 남는다 account={Account} kind={Kind}",
                LogPrivacy.Pseudonym(email), ex.GetType().Name);
        }
    }

    private bool Mutate(Func<ApprovalFile, bool> change)
    {
        lock (_gate)
        {
            try
            {
                var account = _accountKey();
                var key = account is { Length: > 0 } ? Key(account) : null;
                if (key == null) return false;

                var changed = false;
                // The file is verified before the change so that tampered contents are cleared and
                // never carried into a freshly sealed file.
                return _file.Update(() => new ApprovalFile(), file =>
                {
                    Verified(file, key);
                    changed = change(file);
                    // If the change reports nothing to do, the update returns false and nothing is
                    // pruned or sealed.
                    if (!changed) return false;
                    // Pruning must come before sealing, because the MAC has to cover exactly what
                    // is saved or the next Verified would wipe the file.
                    Prune(file, _utcNow());
                    Seal(file, key);
                    return true;
                }) & changed;
            }
            catch (Exception ex)
            {
                Log.Warning("[승인기억] 기록을 못 씀 — 안전한 쪽(카드)으로 간다 kind={Kind}", ex.GetType().Name);
                return false;
            }
        }
    }

    /// <summary>이 계정의 기기 키. 봉인된 키 파일이 있으면 그것을 쓰고, 없거나 풀리지 않으면 새로 만든다.</summary>
    private byte[]? Key(string account)
    {
        // 보호 장치가 없으면 키를 만들지 않고, 에이전트는 다시 사용자에게 물어본다.
        if (_secrets == null) return null;
        // All callers hold _gate, so this cache check and the fill below are not raced.
        if (_key != null && string.Equals(_keyAccount, account, StringComparison.Ordinal)) return _key;
        var path = _pathFor(KeyFileName);
        byte[]? existing = null;
        if (File.Exists(path) && _secrets.TryUnprotect(File.ReadAllBytes(path), KeyPurpose, out var decoded)
            && decoded is { Length: KeyBytes })
            existing = decoded;
        var fresh = existing;
        if (existing == null)
        {
            // A fresh key replaces any unreadable key file. MACs made with the old key then fail
            // verification, so the old records and addresses read as empty.
            fresh = RandomNumberGenerator.GetBytes(KeyBytes);
            // 평문을 파일에 먼저 쓰고 봉인을 다음 쓰기에 맡기면 전원이 그 사이에 꺼졌을 때 영구히 풀리지 않는 키가 남는다.
            AtomicFile.WriteAllBytes(path, _secrets.Protect(fresh, KeyPurpose));
            Log.Information("[승인기억] 이 계정의 기기 키를 새로 만듦 account={Account}", LogPrivacy.Pseudonym(account));
        }
        _keyAccount = account;
        _key = fresh;
        return fresh;
    }

    /// <summary>계정이 바뀌면 붙잡아 둔 기기 키를 놓는다.</summary>
    private void ForgetKey()
    {
        lock (_gate)
        {
            _key = null;
            _keyAccount = null;
        }
    }

    // ---- 묶는 모양 ----

    /// <summary>
    /// 계정·도구·종류와 항목별 MAC을 기기 키로 묶어 비교용 지문을 만든다.
    /// </summary>
    private static string FingerprintOf(byte[] key, string account, ApprovalValues values,
        IReadOnlyDictionary<string, string> macs)
    {
        var sb = new StringBuilder();
        // Unit and record separators keep the parts from running into each other. Sorting by field
        // name makes the fingerprint independent of the order fields arrive in.
        sb.Append(account).Append('\u001F').Append(values.Tool).Append('\u001F').Append(values.Kind).Append('\u001F');
        foreach (var kv in macs.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            sb.Append(kv.Key).Append('=').Append(kv.Value).Append('\u001E');
        return Hmac(key, "fingerprint", sb.ToString());
    }

    /// <summary>
    /// Each field MAC binds the account and tool, so the same value under another tool or account
    /// gives a different MAC.
    /// </summary>
    private static IReadOnlyDictionary<string, string> FieldMacs(byte[] key, string account, ApprovalValues values)
        => values.Fields.ToDictionary(static f => f.Key.ToString(),
            f => Hmac(key, "field", account + '\u001F' + values.Tool + '\u001F' + f.Key + '\u001F' + f.Value),
            StringComparer.Ordinal);

    /// <summary>
    /// The scope groups approvals of one tool and scope value, and ChangedFields compares only
    /// within such a group.
    /// </summary>
    private static string ScopeMac(byte[] key, string account, ApprovalValues values)
        => Hmac(key, "scope", account + '\u001F' + values.Tool + '\u001F' + values.Scope);

    private static string AddressMac(byte[] key, string account, string address)
        => Hmac(key, "address", account + '\u001F' + address);

    /// <summary>
    /// The domain prefix makes MACs for different purposes differ even for identical text; the
    /// result is 64 lowercase hex characters.
    /// </summary>
    private static string Hmac(byte[] key, string domain, string text)
        => Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(domain + '\u001F' + text))).ToLowerInvariant();

    /// <summary>
    /// Keeps the first 8 characters, so a fingerprint such as "a1b2c3d4e5" becomes "a1b2c3d4";
    /// shorter strings are returned unchanged.
    /// </summary>
    internal static string Short(string fingerprint) => fingerprint.Length > 8 ? fingerprint[..8] : fingerprint;

    // ---- 저장 형식 ----

    private ApprovalFile ReadVerified(byte[] key)
    {
        // A missing file reads as a new empty ApprovalFile.
        var file = _file.Peek() ?? new ApprovalFile();
        Verified(file, key);
        return file;
    }

    /// <summary>봉인이 맞지 않는 기록은 없는 것으로 친다 — 손댄 파일이 통과의 근거가 되지 못하게 한다.</summary>
    private static void Verified(ApprovalFile file, byte[] key)
    {
        // 빈 파일은 봉인 없이도 그대로 둔다.
        if (file.Records.Count == 0 && file.Addresses.Count == 0) return;
        // A newly created file has a null Mac, so it reaches this check only once it holds data,
        // and then it must match exactly.
        if (string.Equals(file.Mac, Mac(file, key), StringComparison.Ordinal)) return;
        Log.Warning("[승인기억] 기록의 무결성이 맞지 않음 — 없는 것으로 친다 records={Records} addresses={Addresses}",
            file.Records.Count, file.Addresses.Count);
        file.Records.Clear();
        file.Addresses.Clear();
    }

    private static void Seal(ApprovalFile file, byte[] key) => file.Mac = Mac(file, key);

    private static string Mac(ApprovalFile file, byte[] key)
    {
        var sb = new StringBuilder();
        foreach (var r in file.Records)
        {
            // Records are hashed in list order, so reordering them breaks the seal; times are
            // taken as UTC ticks, and a null DoneAt counts as 0.
            sb.Append(r.Fingerprint).Append('\u001F').Append(r.Scope).Append('\u001F').Append(r.Tool).Append('\u001F')
              .Append(r.Kind).Append('\u001F').Append(r.State).Append('\u001F')
              .Append(r.ApprovedAt.ToUniversalTime().Ticks).Append('\u001F')
              .Append(r.DoneAt?.ToUniversalTime().Ticks ?? 0L).Append('\u001F');
            foreach (var kv in r.Fields.OrderBy(kv => kv.Key, StringComparer.Ordinal))
                sb.Append(kv.Key).Append('=').Append(kv.Value).Append('\u001E');
            sb.Append('\u001D');
        }
        // Addresses are sorted by key because dictionary order is not a stable basis for the MAC.
        foreach (var kv in file.Addresses.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            sb.Append(kv.Key).Append('=').Append(kv.Value.ToUniversalTime().Ticks).Append('\u001E');
        return Hmac(key, "file", sb.ToString());
    }

    private static void Prune(ApprovalFile file, DateTime now)
    {
        // 허용은 영구히 쌓아 두라는 설계가 아니다.
        file.Records.RemoveAll(r => Expired(r, now));
        // Over the cap, only the records with the most recent ApprovedAt are kept; for example,
        // 305 records become the newest 300.
        if (file.Records.Count > MaxRecords)
            file.Records = file.Records.OrderByDescending(r => r.ApprovedAt).Take(MaxRecords).ToList();
        if (file.Addresses.Count > MaxAddresses)
            file.Addresses = file.Addresses.OrderByDescending(kv => kv.Value).Take(MaxAddresses)
                .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
    }

    /// <summary>
    /// Workflow records never expire here and leave only through the MaxRecords cap or removal by
    /// Record. Others expire once more than RetryWindow has passed since DoneAt, or since
    /// ApprovedAt when DoneAt is unset.
    /// </summary>
    private static bool Expired(ApprovalRecord r, DateTime now)
        => r.Kind != ApprovalKind.Workflow.ToString() && now - (r.DoneAt ?? r.ApprovedAt) > RetryWindow;

    /// <summary>
    /// The stored JSON shape, where Mac seals Records and Addresses together.
    /// </summary>
    internal sealed class ApprovalFile
    {
        public int Version { get; set; } = 1;
        public string? Mac { get; set; }
        public List<ApprovalRecord> Records { get; set; } = [];
        public Dictionary<string, DateTime> Addresses { get; set; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Kind and State are stored as strings, and Fields maps each field name to its value MAC, so
    /// no raw value is written.
    /// </summary>
    internal sealed class ApprovalRecord
    {
        public string Fingerprint { get; set; } = string.Empty;
        public string Scope { get; set; } = string.Empty;
        public string Tool { get; set; } = string.Empty;
        public string Kind { get; set; } = string.Empty;
        public string State { get; set; } = string.Empty;
        public DateTime ApprovedAt { get; set; }
        public DateTime? DoneAt { get; set; }
        public Dictionary<string, string> Fields { get; set; } = new(StringComparer.Ordinal);
    }
}
