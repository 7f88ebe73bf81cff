using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using Lanrera.Windows.Core;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Workflow.Alarm;
using Serilog;

namespace Lanrera.Windows.Core;

/// <summary>현재 계정의 공용 파일을 계정별 폴더에 둔다 — DB는 이미 계정별인 쪽과 같은 경계.</summary>
public static class AccountDataFolder
{
    public const string FolderName = "accounts";
    /// <summary>로그인 없이 스냅샷에서 연 날짜 화면에서 나온 쓰기의 버리는 자리.</summary>
    public const string SignedOutName = "_signed-out";

    private static string? s_key;

    public static string CurrentKey => System.Threading.Volatile.Read(ref s_key);
    public static bool IsOpen => CurrentKey is not null;
    // DATA(세션별) — accounts\<key>\ 아래 RootDir 상대. 로그인 전에는 "_signed-out" 자리로 간다.
    public static string PathFor(string relative) => PathUnder(AppDataFolder.Root, relative);
    /// <summary>인스턴스 RootDir 상대 경로 — AppPaths.GetPath용.</summary>
    public static string PathUnder(string rootDir, string relative)
    {
        string accountRoot = AccountRoot(rootDir);
        string path = System.IO.Path.Combine(accountRoot, relative);
        EnsureDir(Path.GetDirectoryName(path));
        return path;
    }
    /// <summary>인스턴스 RootDir 상대 폴더 — AppPaths.GetDir용.</summary>
    public static string DirUnder(string rootDir, string relative)
    {
        string dir = System.IO.Path.Combine(AccountRoot(rootDir), relative);
        EnsureDir(dir);
        return dir;
    }

    private static string AccountRoot(string rootDir)
    {
        string? key = CurrentKey;
        // Before sign-in, paths resolve to the signed-out folder, which is emptied on every open
        // and close.
        return System.IO.Path.Combine(rootDir,FolderName, key is null ? SignedOutName : AppPaths.SafeEmailFileName(key));
    }
    private static void EnsureDir(string? dir)
    {
        if (string.IsNullOrEmpty(dir)) return;
        try { System.IO.Directory.CreateDirectory(dir); }
        catch (Exception ex) { Log.Warning("[계정폴더] 폴더를 못 만듦 — 이 저장은 실패한다 kind={Kind}", ex.GetType().Name); }
    }

    // ── 다시 읽기 약속 ─────────────
    //
    // 개인 정보 파일은 열릴 계정 폴더 위치를 앱 준비 중에 못 정한다 — 로그인이 끝나기 전까지 아무도 계정의 이메일을
    // 모른다. 그래서 저장소는 여기에 등록해 두고, 계정이 열리거나 닫힐 때마다 다시 읽힌다. 등록은 약한 참조로
    // 잡으므로 살아 있는 객체에 한해 다시 읽히며, 소멸한 객체는 다음 등록 때 명단에서 빠진다.
    private static readonly object s_gate = new();
    private static readonly List<(WeakReference<object> owner, Action<object> reload)> s_subscribers = new();

    public static void Subscribe<T>(T owner, Action<T> reload) where T : class
    {
        lock (s_gate)
        {
            // Owners that have been collected are pruned here, on each subscribe, so a list that
            // never gets new subscriptions keeps its dead entries until the next one.
            s_subscribers.RemoveAll(s => !s.owner.TryGetTarget(out _));
            foreach (var (w, _) in s_subscribers)
                if (w.TryGetTarget(out var t) && ReferenceEquals(t, owner)) return; // 중복 등록 방지
            // The typed reload is wrapped so the list can hold owners of different types; the cast
            // cannot fail because the wrapper is only ever called with this owner.
            s_subscribers.Add((new(owner), o => reload((T)o)));
        }
    }

    /// <summary>계정을 연다. 로그인 성공 때 한 번, 그 화면이 확정된 뒤에 부른다.</summary>
    public static bool Open(string rootDir, string email, AccountFileOwnership? owned = null)
    {
        string key = AppPaths.NormalizeAccountKey(email ?? string.Empty);
        // An email that normalises to an empty key opens nothing, and the signed-out folder stays
        // in use.
        if (key.Length == 0) return false;
        string? old = CurrentKey;
        // Opening the same account twice returns false with no close, no move and no reload.
        if (string.Equals(old, key, StringComparison.Ordinal)) return false;
        // 다른 계정이 열려 있을 때만 먼저 닫는다.
        if (old is not null) Close("account_switch");
        string dir = FolderFor(rootDir, key);
        EnsureDir(dir);
        try
        {
            // 이 계정 것만 옮긴다 — 주인을 가리기 어려운 몫을 한 계정에 몰지 않는다(규칙 GU).
            LegacyAccountFileMigration.MoveAccountShare(rootDir, dir, owned ?? AccountFileOwnership.ForPrimary(key));
        }
        catch (Exception ex)
        {
            Log.Warning("[계정폴더] 옛 공용 파일 이관 실패 — 다음 로그인에 다시(옛 파일은 그대로) kind={Kind}", ex.GetType().Name);
        }
        // The key is published only after the folder exists and the move of old files has been
        // tried, so a store that reloads on notification reads from the finished folder.
        System.Threading.Volatile.Write(ref s_key, key);
        // This runs after the key is set, so any writes from here on go to the account folder and
        // never land back in the signed-out folder being emptied.
        EmptySignedOut(rootDir); // 로그인 밖에서 쓰인 파일은 이 계정 것이 아니다(규칙 GO)
        Log.Information("[계정폴더] 열림 account={Account}", LogPrivacy.Pseudonym(key));
        NotifyChanged();
        return true;
    }

    /// <summary>계정을 닫는다 — 로그인 화면으로 돌아가거나 계정을 제거할 때.</summary>
    public static bool Close(string reason, string? rootDir = null)
    {
        // Exchange takes the key and clears it in one step, so when two closes race only one sees
        // the old key and runs the cleanup and the notification.
        string? old = System.Threading.Interlocked.Exchange(ref s_key, null);
        if (old == null) return false;
        EmptySignedOut(rootDir ?? AppDataFolder.Root);
        Log.Information("[계정폴더] 닫힘 account={Account} reason={Reason}", LogPrivacy.Pseudonym(old), reason);
        NotifyChanged();
        return true;
    }

    /// <summary>'로그인 없이 연 날짜 화면' 자리를 비운다 — 로그인 창·로그인 화면·앱 끄기에서(규칙 GO).</summary>
    internal static void EmptySignedOut(string rootDir)
    {
        string dir = System.IO.Path.Combine(rootDir, FolderName, SignedOutName);
        try
        {
            if (!System.IO.Directory.Exists(dir)) return;
            int files = System.IO.Directory.GetFiles(dir, "*", System.IO.SearchOption.AllDirectories).Length;
            System.IO.Directory.Delete(dir, recursive: true);
            if (files > 0) Log.Information("[계정폴더] 로그인 밖에서 쓰인 파일 {Files}개 버림", files);
        }
        catch (Exception ex)
        {
            Log.Warning("[계정폴더] 버리는 자리 비우기 실패 kind={Kind}", ex.GetType().Name);
        }
    }

    private static void NotifyChanged()
    {
        List<(WeakReference<object> owner, Action<object> reload)> snapshot;
        // Reload runs on a copy taken under the lock, so a store that subscribes from inside its
        // own reload cannot change the list while it is being walked, and the lock is not held
        // while reload runs.
        lock (s_gate) snapshot = new(s_subscribers);
        foreach (var (w, reload) in snapshot)
        {
            if (!w.TryGetTarget(out var owner)) continue;
            // One store's reload failing is logged and skipped, so the stores after it still
            // reload.
            try { reload(owner); }
            catch (Exception ex) { Log.Warning("[계정폴더] 다시 읽기 실패 store={Store} kind={Kind}", owner.GetType().Name, ex.GetType().Name); }
        }
    }

    /// <summary>이메일의 계정 폴더 경로 — 계정을 제거할 때 이 폴더를 통째로 지운다(규칙 FF).</summary>
    public static string FolderFor(string rootDir, string email)
        => System.IO.Path.Combine(rootDir, FolderName, AppPaths.SafeEmailFileName(AppPaths.NormalizeAccountKey(email)));

    /// <summary>
    /// 제거한 계정의 폴더를 지운다(규칙 FF). <b>지우지 못하면 false.</b> 현재 계정의 폴더면 호출부가 먼저 Close —
    /// 지금 쓰는 파일이 있는 폴더는 <see cref="Directory.Delete(string,bool)"/>이 거부한다.
    /// </summary>
    public static bool DeleteAccountFolder(string rootDir, string email)
    {
        string key = AppPaths.NormalizeAccountKey(email ?? string.Empty);
        // An empty key has no folder, so it counts as already deleted and returns true.
        if (key.Length == 0) return true;
        string dir = FolderFor(rootDir, key);
        string? cause = null;
        // 바이러스 검사기·색인이 잡은 핸들은 잠깐 뒤 풀린다 — 한 번 재시도한다(규칙 GO).
        for (int attempt = 1; attempt <= 2; attempt++)
        {
            try
            {
                if (!Directory.Exists(dir)) return true;
                Directory.Delete(dir, recursive: true);
            }
            catch (Exception ex) { cause = ex.GetType().Name; /* 성공 추정을 믿지 않는다 */ }
            // Success is judged by whether the folder is gone, not by whether Delete threw, so a
            // delete that returns but leaves the folder still counts as a failure.
            if (!Directory.Exists(dir)) return true;
            // Only the first attempt waits; after the second the method gives up with no further
            // delay, so the longest wait is 120 ms.
            if (attempt == 1) Thread.Sleep(120);
        }
        Log.Warning("[계정폴더] 계정 폴더 못 지움 account={Account} cause={Cause}",
            LogPrivacy.Pseudonym(key), cause ?? "silent_survivor");
        return false;
    }

    /// <summary>
    /// <c>accounts\&lt;나와 다른 폴더&gt;</c> 개수 — 이걸로 전체 지우기 화면이 보여 줄 것을 가른다.
    /// 세지 못하면 <b>남아 있는 쪽</b>으로 본다(규칙 FH).
    /// </summary>
    public static int OtherAccountFolders(string rootDir, string email)
    {
        string root = System.IO.Path.Combine(rootDir, FolderName);
        string mine = AppPaths.SafeEmailFileName(AppPaths.NormalizeAccountKey(email ?? string.Empty));
        try
        {
            if (!System.IO.Directory.Exists(root)) return 0;
            int others = 0;
            foreach (string d in System.IO.Directory.GetDirectories(root))
            {
                string name = System.IO.Path.GetFileName(d);
                // The current account's folder is matched ignoring case, and the signed-out folder
                // never counts as another account.
                if (name == SignedOutName || string.Equals(name, mine, StringComparison.OrdinalIgnoreCase)) continue;
                others++;
            }
            return others;
        }
        catch (Exception ex)
        {
            Log.Warning("[계정폴더] 다른 계정 폴더 세기 실패 — 남아 있는 것으로 본다 kind={Kind}", ex.GetType().Name);
            // Returning 1 when the count fails makes OthersRemain true, so the wipe removes only
            // this account's share and never the whole folder.
            return 1;
        }
    }

}

/// <summary>
/// 계정 전체 지우기에서 떠나는 계정의 몫과, 앱 데이터 폴더에 남아 있는 다른 계정의 파일을 판정한 결과.
/// </summary>
public sealed record AccountDeparture(
    string? PrimaryKey,
    IReadOnlyList<string> MailEmails,
    int OtherWorkflowFiles,
    int OtherMailStores,
    int LegacyOtherWorkflows)
{
    public IReadOnlySet<string> ForeignStoreNames { get; init; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>이름으로는 가를 수 없어 주인 기록으로 떠나는 계정 것으로 가린 메일 저장소(규칙 GU).</summary>
    public IReadOnlyList<string> StrayMailStores { get; init; } = Array.Empty<string>();

    /// <summary>
    /// <c>accounts\&lt;다른 폴더&gt;</c> 개수 — 이 값이 빠지면 전체 지우기가 공용 파일만 지우고 '모두 지웠다'고
    /// 말하게 된다(규칙 FH). 다른 계정이 남으면 내 폴더만 지운다.
    /// </summary>
    public int OtherAccountFolders { get; init; }

    // 다른 계정의 파일이 하나라도 있으면 true — 그러면 정리는 이 계정 것만 지우고, 화면은 그 이유를 말한다(규칙 FH).
    public bool OthersRemain => OtherWorkflowFiles > 0 || OtherMailStores > 0 || LegacyOtherWorkflows != 0 ||
                                OtherAccountFolders > 0;

    /// <summary>지금 진행 중인 계정 전체 지우기의 판정 결과.</summary>
    public static AccountDeparture? Current
    {
        get => System.Threading.Volatile.Read(ref s_current);
        set => System.Threading.Volatile.Write(ref s_current, value);
    }
    private static AccountDeparture? s_current;

    /// <summary>
    /// 떠나기 직전에 한 판 재서 기록한다 — 판정은 화면을 연 시점의 이름 목록이 아니라 앱 데이터 폴더에 지금 있는
    /// 파일로 한다(규칙 GU).
    /// </summary>
    public static AccountDeparture Assess(
        AppPaths paths, PersistenceController? persistence,
        string? primaryEmail, IEnumerable<string> mailEmails)
    {
        string? primary = AppPaths.NormalizeAccountKey(primaryEmail ?? string.Empty);
        List<string> mine = mailEmails
            .Select(e => AppPaths.NormalizeAccountKey(e ?? string.Empty))
            .Where(e => e.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();

        var foreign = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var strays = new List<string>();
        int otherWf = 0, otherMail = 0;
        string? ownSafe = primary.Length > 0 ? AppPaths.SafeEmailFileName(primary) : null;
        string? mySessionTag = AppPaths.AccountOwnerTag(primary);
        try
        {
            foreach (string f in paths.WorkflowStoreFiles())
            {
                string name = Path.GetFileName(f);
                // This assumes every name is WorkflowStore-<part>.db; for example
                // WorkflowStore-a.db gives "a". A shorter name makes the length negative and
                // throws, which the catch below treats as others remaining.
                string accountPart = name.Substring(
                    "WorkflowStore-".Length,
                    name.Length - "WorkflowStore-".Length
                    - ".db".Length);
                if (string.Equals(accountPart, ownSafe, StringComparison.OrdinalIgnoreCase)) continue;
                // Pending merge files are checked after the own-account match, so they are counted
                // neither as foreign nor as this account's.
                if (persistence?.IsPendingWorkflowFile(accountPart) == true) continue; // 합치기 재료는 우리 것이다(규칙 GV)
                foreign.Add(name); otherWf++;
            }

            var pendingEmailSafe = new HashSet<string>(mine.Select(AppPaths.SafeEmailFileName),
                StringComparer.OrdinalIgnoreCase);
            foreach (string f in Directory.GetFiles(paths.RootDir, "EmailModel-*"))
            {
                string name = Path.GetFileName(f);
                // 열지 못해 옮겨 둔 자리는 꼬리가 이 세션의 주인 기록과 맞을 때만 이 계정 것이다(규칙 GU).
                int parked = name.IndexOf(".parked-", StringComparison.Ordinal);
                if (parked >= 0)
                {
                    // The tail after ".parked-" only has to be a prefix of this session's owner
                    // tag, so a shortened tag still matches. With no session tag, every parked
                    // copy counts as foreign.
                    string prefix = name.Substring(parked + ".parked-".Length);
                    if (mySessionTag is null || !mySessionTag.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    { foreign.Add(name); otherMail++; }
                    continue;
                }
                if (!name.EndsWith(".db", StringComparison.OrdinalIgnoreCase)) continue;
                string safe = name.Substring(
                    "EmailModel-".Length,
                    name.Length - "EmailModel-".Length
                    - ".db".Length);
                if (pendingEmailSafe.Contains(safe)) continue;
                if (persistence?.IsPendingMailFile(safe) == true) continue;

                // 이름만으로는 가를 수 없는 저장소는 스스로 적은 '주인' 기록으로 가린다(규칙 GU 2차): 지금의 세션과
                // 같으면 떠나는 계정 것으로 두고, 기록이 없거나 다르면 다른 계정 것으로 남긴다.
                string? owner = ReadOwnerTag(f + "-owner");
                // A store with no owner record is kept as foreign; a store is marked for deletion
                // only when its record equals this session's tag exactly.
                if (owner != null && mySessionTag != null && string.Equals(owner, mySessionTag, StringComparison.OrdinalIgnoreCase))
                {
                    strays.Add(f);                // 이 세션의 것
                    continue;
                }
                foreign.Add(name); otherMail++;    // 기록 없음·다른 주인
            }
        }
        catch (Exception ex)
        {
            Log.Warning("[계정삭제] 다른 계정 저장소 판정 — 앱 데이터 폴더를 못 읽음(남아 있는 것으로 본다) kind={Kind}", ex.GetType().Name);
            // If the read failed part way, counts already made are kept; otherwise one foreign
            // workflow file is assumed so the scope falls back to this account only.
            if (otherWf == 0) otherWf = 1; // 못 읽음은 '다른 계정이 남음'으로 본다
        }

        int legacy = Lanrera.Windows.WorkflowEngine.Store.LegacyWorkflowStoreMigration
            .CountOtherAccountWorkflows(paths.RootDir, primary);
        // A nonzero legacy count protects the whole shared legacy file by its name.
        if (legacy != 0) foreign.Add("WorkflowStore.db");

        var result = new AccountDeparture(
            primary.Length > 0 ? primary : null, mine,
            otherWf, otherMail, legacy) { ForeignStoreNames = foreign, StrayMailStores = strays,
                OtherAccountFolders = AccountDataFolder.OtherAccountFolders(paths.RootDir, primary) };
        Log.Information(
            "[계정삭제] 범위 판정 — 다른 계정 워크플로 파일 {Wf} · 메일 저장소 {Mail} · 계정 폴더 {Folders} · 옛 공용 파일의 다른 계정 워크플로 {Legacy} → {Scope}"
            + " (떠나는 계정 메일 주소 {Mine}개 · 주인 기록으로 찾은 것 {Stray})",
            otherWf, otherMail, result.OtherAccountFolders, legacy, result.OthersRemain ? "이 계정 것만" : "폴더 전체",
            mine.Count, strays.Count);
        return result;
    }

    // <c>EmailModel-&lt;세션 꼬리&gt;.db-owner</c> — 메일 저장소가 스스로 적은 주인 기록(규칙 GU 2차).
    // 읽지 못하면 없는 것으로 보고, 진단에 남긴다(규칙 FG).
    private static string? ReadOwnerTag(string path)
    {
        try { return System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path).Trim() : null; }
        catch (Exception ex)
        {
            Log.Debug("[계정삭제] 메일 저장소 주인 기록을 못 읽음 — 다른 계정 것으로 본다 kind={Kind}", ex.GetType().Name);
            return null;
        }
    }

    /// <summary>떠나는 계정의 파일만 지운다 — 다른 계정의 파일에는 손대지 않는다(규칙 GU).</summary>
    public static (int deleted, int failed) WipeDepartingAccount(
        AccountDeparture d, AppPaths paths, PersistenceController persistence)
    {
        int deleted = 0, failed = 0;
        foreach (string key in d.MailEmails)
        {
            try
            {
                bool ok = persistence.DeleteStoreFilesForDeparture(key);
                if (ok) deleted++; else failed++;
            }
            catch (Exception ex) { failed++; Log.Warning("[계정삭제] 메일 저장소 지우기 실패 kind={Kind}", ex.GetType().Name); }
        }
        // 주인 기록으로 찾은 것까지 지운다(규칙 GU 2차). 남은 것이 하나라도 있으면 실패로 센다.
        foreach (string f in d.StrayMailStores)
        {
            if (DeleteStoreBody(f)) deleted++; else failed++;
        }
        // 합치기 재료와 열지 못해 옮겨 둔 자리 — 이 계정 것을 지운다(규칙 GU).
        var parked = persistence.DeleteParkedCopiesOf(d.PrimaryKey);
        deleted += parked.deleted; failed += parked.failed;
        var (f1, f2) = paths.PurgeForDepartingAccount("account_deleted");
        deleted += f1; failed += f2;
        // 공용 파일에 남은 이 계정의 기록을 뺀다(규칙 GI).
        var (f3, f4) = ScrubSharedRecords(paths.RootDir, d);
        deleted += f3; failed += f4;

        if (failed > 0)
            Log.Warning("[계정삭제] 이 계정 것만 지움 — 지움 {Deleted} · **실패 {Failed}**"
                + " · 남긴 다른 계정: 워크플로 파일 {Wf} · 메일 저장소 {Mail} · 옛 공용 파일 워크플로 {Legacy}",
                deleted, failed, d.OtherWorkflowFiles, d.OtherMailStores, d.LegacyOtherWorkflows);
        else
            Log.Information("[계정삭제] 이 계정 것만 지움 — 지움 {Deleted} · 실패 0"
                + " · 남긴 다른 계정: 워크플로 파일 {Wf} · 메일 저장소 {Mail} · 옛 공용 파일 워크플로 {Legacy}",
                deleted, d.OtherWorkflowFiles, d.OtherMailStores, d.LegacyOtherWorkflows);
        return (deleted, failed);
    }

    // 앱 데이터 루트에 있으면서 계정의 이메일을 기록으로 담는 공용 파일들.
    private static readonly string[] SharedKeyedFiles =
    {
        "workflow-sync-state.json", "alarm-sync-state.json",
        "consents.json", "ai-backfill-ledger.json", "graph-delta-links.json",
        "shared-account-warnings.json", "imap-folder-sync-state.json",
        "network-org-dismissed.json", "network-membership-dismissed.json",
        "user-colors.json",
    };

    internal static (int deleted, int failed) ScrubSharedRecords(string rootDir, AccountDeparture d)
    {
        var emails = d.MailEmails
            .Concat(new[] { d.PrimaryKey ?? string.Empty })
            .Where(a => a.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        int scrubbed = 0, failed = 0;
        if (emails.Count > 0)
        {
            // 다른 주소의 일부로 들어 있는 글자열은 이 계정의 이메일로 보지 않는다.
            var pattern = new Regex(
                @"(?<![\w.+\-])(?:" + string.Join("|", emails.Select(Regex.Escape)) + @")(?![\w.\-])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            foreach (var rel in SharedKeyedFiles)
            {
                string file = System.IO.Path.Combine(rootDir, rel);
                try
                {
                    if (!File.Exists(file)) continue;
                    JsonNode? root = JsonNode.Parse(File.ReadAllText(file));
                    // A file is rewritten only when something was actually removed; files that
                    // fail to parse go through the catch and count as failed.
                    if (root == null || !ScrubNode(root, pattern)) continue;
                    // The write is atomic, so a crash part way cannot leave a shared file cut
                    // short.
                    Lanrera.Windows.Utilities.AtomicFile.WriteAllText(file, root.ToJsonString());
                    scrubbed++;
                }
                catch (Exception ex)
                {
                    failed++;
                    Log.Warning("[계정삭제] 공용 파일에서 이 계정 기록 빼기 실패 file={File} kind={Kind}", rel, ex.GetType().Name);
                }
            }
        }

        // 알람 센터가 쥔 이력도 비운다 — 남으면 그 목록이 다시 파일에 적힌다(규칙 GU).
        try { WorkflowAlarmCenter.Shared.WipeLocal(); }
        catch (Exception ex)
        {
            failed++;
            Log.Warning("[계정삭제] 알람 이력 지우기 실패 kind={Kind}", ex.GetType().Name);
        }

        return (scrubbed, failed);
    }

    /// <summary>
    /// 이메일이 키나 값으로 들어 있는 속성과, 이메일을 담은 배열 원소를 뺀다(규칙 GI·GU). 빼지 않은 값은
    /// 안쪽까지 다시 살핀다.
    /// </summary>
    private static bool ScrubNode(JsonNode node, Regex address)
    {
        bool changed = false;
        if (node is JsonObject obj)
        {
            // The keys are copied into a list first because entries are removed from the object
            // while it is being walked.
            foreach (var key in obj.Select(kv => kv.Key).ToList())
            {
                var child = obj[key];
                bool keyMatch = address.IsMatch(key);
                bool valueMatch = child is JsonValue jv && jv.TryGetValue<string>(out var text)
                                  && address.IsMatch(text);
                if (keyMatch || valueMatch) { obj.Remove(key); changed = true; continue; }
                if (child != null) changed |= ScrubNode(child, address);
            }
        }
        else if (node is JsonArray arr)
        {
            // 앞에서부터 지우면 뒷 항목이 밀리므로 뒤에서부터.
            for (int i = arr.Count - 1; i >= 0; i--)
            {
                var child = arr[i];
                if (child is JsonValue jv && jv.TryGetValue<string>(out var text) && address.IsMatch(text))
                { arr.RemoveAt(i); changed = true; continue; }
                // An array element that is an object is dropped whole when any of its direct
                // string values holds the address; matches deeper down only remove the inner
                // entry.
                if (child is JsonObject o && o.Any(kv => kv.Value is JsonValue v
                                                         && v.TryGetValue<string>(out var t) && address.IsMatch(t)))
                { arr.RemoveAt(i); changed = true; continue; }
                // 원소 자체가 배열·객체라도 그 안의 이메일을 지운다(규칙 GI).
                if (child != null) changed |= ScrubNode(child, address);
            }
        }
        return changed;
    }

    /// <summary>
    /// 메일 저장소 파일을 지운다 — <c>-wal</c>·<c>-shm</c>과 <c>-owner</c> 표식까지(규칙 GU 2차).
    /// 하나라도 남으면 false.
    /// </summary>
    private static bool DeleteStoreBody(string body)
    {
        // The -wal, -shm and -owner files are deleted along with the body, so nothing is left
        // behind to be read again.
        string[] files = [body, body + "-wal", body + "-shm", body + "-owner"];
        foreach (string f in files)
        {
            try { if (File.Exists(f)) File.Delete(f); }
            catch (Exception ex) { Log.Warning("[계정삭제] 주인 기록으로 찾은 메일 저장소 못 지움 kind={Kind}", ex.GetType().Name); }
        }
        // The result is checked again after all the deletes, so a file that survives without
        // throwing still makes the result false.
        return files.All(f => !File.Exists(f));
    }
}
