using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using Lanrera.Windows.Core;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Models;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Store;

/// <summary>
/// 채팅 대화 스토어 (JSON 파일 기반)
///
/// WorkflowStore 와 별도로 대화만 영속화. 가이드/도구 결과/파일 첨부도 모두 메시지 단위로 보존.
/// </summary>
public sealed partial class WorkflowConversationStore : ObservableObject, ILogoutResettable
{
    private readonly string _fileUrl;

    [ObservableProperty] private string? _activeConversationId;

    /// <summary>대화 파일 이름 — 계정 데이터를 지우는 곳이 같은 이름을 써서 안 놓치게 앱 전체를 이 한 곳이 가진다.</summary>
    internal const string FileName = "workflow-conversations.json";

    // ---- 계정 소속 + 숨김창고 (§1, §9.4) ------------------------------------------------
    // 한 파일(_fileUrl)에 계정별로 다른 대화가 섞여 있을 수 있다. 그래서 대화는 주인 계정을 가지고(OwnerAccountKey),
    // "다른 계정 것" 대화는 메모리의 숨김창고에만 옮기고 파일에는 남겨 둔다 —
    // 그 계정으로 다시 로그인하면 바로 되살아난다. 하드 로그아웃은 표시에서만 빼고, 계정 삭제만
    // 진짜로 지운다.

    private readonly Func<string?>? _accountKey;
    private string? _scopeKey;                   // 지금 범위를 짠 계정 키 (미정 = 아직 로드 전 또는 조회 불가)
    private int _scopeWaiting;                   // 1 = 계정 키가 늦게 나와 다시 짜는 중 (Interlocked, 하나만 돌게)
    private static string? s_departingKey;       // 로그아웃할 계정 키 — 주인 불명 대화를 이 계정 것으로 넘기는 데 쓴다
    private readonly IDisposable? _loginSub;
    private readonly Action? _warmUp;
    private SaveHold _hold;
    private int _heldSaves;
    private readonly HashSet<string> _removedKeys = new(StringComparer.Ordinal);   // 이 실행에서 삭제한 계정 키 — 보류 해제 때 디스크에서 되살리지 않는다

    public WorkflowConversationStore(
        AppPaths paths, UserManager? users = null, EventBus? bus = null)
        : this(paths, users is null ? null : () => users.CurrentPrimaryEmail, bus,
            users is null ? null : () => users.FetchLinkedEmails())
    {
    }

    public ObservableCollection<WorkflowConversation> Conversations { get; } = new();

    /// <summary>이 계정 것이 아닌 대화 — 파일을 건드리지 않고 메모리에만 둔다(되살림 §1).</summary>
    private readonly List<WorkflowConversation> _hidden = new();

    /// <summary>
    /// 계정 키를 직접 받는 생성자(테스트에서도 쓴다).
    ///
    /// <paramref name="warmUp"/> — 키를 아직 모를 때(시작 직후) 계정 정보를 채워 달라 부탁한다.
    /// 키를 모르는 첫 범위 짜기는 빈 목록을 보이므로, 키가 아직 없을 때는 키가 정해진 뒤 범위를 다시 짠다.
    /// </summary>
    internal WorkflowConversationStore(AppPaths paths, Func<string?>? accountKey,
                                       EventBus? bus = null, Action? warmUp = null)
    {
        // The path comes from the same FileName constant that the static file helpers use.
        _fileUrl = Path.Combine(paths.RootDir, FileName);
        _accountKey = accountKey;
        _warmUp = warmUp;
        Load();
        // 계정 키가 아직 없으면 키가 정해진 뒤 범위를 다시 맞춘다.
        if (_accountKey is not null && CurrentKey() is null) ScheduleRescope();
        // 로그인 때마다 범위를 다시 맞춘다.
        if (bus is not null && _accountKey is not null)
            _loginSub = bus.On<LoginCompleted>().Subscribe(_ => ScheduleRescope());
        // The store is registered for logout resets.
        RuntimeStateRegistry.Shared.Register(this); // 공유 등록 — 로그아웃 시 초기화 대상
    }

    public void ResetForLogout(LogoutResetScope scope)
    {
        if (scope == LogoutResetScope.Hard)
        {
            // 하드 로그아웃 — 대화를 지우지 않고 표시에서만 뺀다. 대화 파일에는 남으니 재로그인 때
            //   되살림 경로가 닿는다.
            HideForLogout();
        }
        else
        {
            // 계정 삭제 — 다른 계정이 남아 있으면 "떠나는 계정" 것만 지우고 다른 계정 대화는 남긴다(§2.9).
            //   그렇지 않으면 대화를 모두 비우고 파일도 지운다.
            AccountDeparture? departure = AccountDeparture.Current;
            // The per-account removal is used only when another account remains. Otherwise
            // everything, including the files on disk, is wiped.
            if (departure is not null && departure.OthersRemain)
                RemoveAccountConversations(departure.PrimaryKey);
            else
                ClearAllForLogout();
        }
    }

    /// <summary>계정 삭제 — 떠나는 계정 키와 주인이 같은(또는 주인 불명) 대화만 보임판 + 숨김창고 + 파일에서 진짜로 지운다(§2.9). 다른 계정 대화는 그대로 남는다.</summary>
    internal void RemoveAccountConversations(string? accountKey)
    {
        // The key is normalized the same way CurrentKey does it, trimmed and lower-cased, because
        // owner keys are compared ordinally.
        string? key = string.IsNullOrWhiteSpace(accountKey) ? null : accountKey.Trim().ToLowerInvariant();
        if (key is null)
        {
            // 키를 모르면 대화를 지우지 않는 쪽이 맞다(§2.9).
            Log.Warning("[ConvStore] 계정 삭제 — 떠나는 계정 키를 몰라 대화를 지우지 않음(다른 계정 대화가 남는 기기) 전체 {Total}건",
                Conversations.Count + _hidden.Count);
            return;
        }
        // Ownerless conversations count as the departing account's, so they are removed together
        // with its own.
        bool Mine(WorkflowConversation c) => c.OwnerAccountKey is null
            || string.Equals(c.OwnerAccountKey, key, StringComparison.Ordinal);
        int removed = Conversations.Count(Mine) + _hidden.Count(Mine);
        // 보임판은 그때의 주인 기준으로 짜 두었다 — 이제 아니다. 다음 로그인 때 다시 짠다.
        _scopeKey = null;
        _removedKeys.Add(key);
        // 이 계정 대화(보임·숨김)를 메모리·파일 양쪽에서 지운다 — 다른 계정 대화는 보존(§2.9)
        foreach (WorkflowConversation c in Conversations.Where(Mine).ToList()) Conversations.Remove(c);
        _hidden.RemoveAll(Mine);
        ActiveConversationId = null;
        Save();
        Log.Information("[ConvStore] 계정 삭제 — 이 계정 대화 {N}건 지움 · 다른 계정 대화 {Kept}건 남김",
            removed, Conversations.Count + _hidden.Count);
    }

    /// <summary>하드 로그아웃 — 대화를 표시에서만 뺀다. 지우지 않고 파일에 남겨 재로그인 때 되살릴 수 있다(§1).</summary>
    internal void HideForLogout()
    {
        // 주인이 비어 있던 대화를 지금 범위의 계정(없으면 떠나는 계정) 것으로 넘겨
        //   숨김 + 다음 로그인 때 되살림으로 함께 옮기려고 쓴다.
        string? departed = Interlocked.Exchange(ref s_departingKey, null);
        // The scope key set by the last ApplyScope takes precedence over the departing marker. The
        // marker is used only when no scope was fixed, for example when the key never arrived
        // during startup.
        string? departing = _accountKey is not null ? (_scopeKey ?? departed) : null;
        int visible = Conversations.Count, hiddenClaim = 0;
        foreach (WorkflowConversation conv in Conversations)
        {
            // Ownerless conversations are stamped before being hidden. Otherwise, the next
            // ApplyScope with any key would hand them to whichever account logs in next.
            if (conv.OwnerAccountKey is null && departing is not null) conv.OwnerAccountKey = departing;
            if (conv.OwnerAccountKey is null) hiddenClaim++;
            _hidden.Add(conv);
        }
        Conversations.Clear();
        ActiveConversationId = null;
        // Clearing the scope key makes the next Rescope differ from it. A login with the same
        // account then rebuilds visibility instead of returning early.
        _scopeKey = null;                // 다음 로그인 때 다시 짠다(§1 되살림)
        Save();
        if (hiddenClaim > 0)
            Log.Warning("[ConvStore] 하드 로그아웃 — 대화 {N}건 숨김 · 남김(지우지 않음) · 주인 불명 {Unowned}건(계정 키를 확정하지 못한 실행 — 다음 계정이 가져간다) 전체 {Total}건",
                visible, hiddenClaim, _hidden.Count);
        else
            Log.Information("[ConvStore] 하드 로그아웃 — 대화 {N}건 숨김 · 남김(지우지 않음 · 다른 계정에는 안 보임) 전체 {Total}건", visible, _hidden.Count);
    }

    /// <summary>계정 키 조회. 조회 자체가 터져도 여기서 삼킨다.</summary>
    private string? CurrentKey()
    {
        // Lookup failures are treated as an unknown key, so scope stays undetermined rather than
        // throwing.
        string? key;
        try { key = _accountKey?.Invoke(); } catch (Exception ex) { Log.Debug("[ConvStore] 계정 키 조회 실패 {Kind}", ex.GetType().Name); key = null; }
        return string.IsNullOrWhiteSpace(key) ? null : key.Trim().ToLowerInvariant();
    }

    /// <summary>보임/숨김 판정 — 계정 범위를 쓰지 않으면 다 보이고, 쓰면 키를 알고 주인이 같을 때만 보인다(§9.4).</summary>
    private bool IsVisibleFor(WorkflowConversation c, string? key) =>
        _accountKey is null || (key is not null && string.Equals(c.OwnerAccountKey, key, StringComparison.Ordinal));

    /// <summary>여러 계정이 같은 기기를 쓸 때 다른 계정 대화가 보이지 않도록 범위를 적용/재적용(§9.4).</summary>
    internal void ApplyScope(string? key)
    {
        if (_accountKey is null) return;
        List<WorkflowConversation> all = Conversations.Concat(_hidden).ToList();
        Conversations.Clear();
        _hidden.Clear();
        // 주인이 비어 있던 것(레거시 · 계정 연결 전에 만든 대화)은 이 계정이 넘겨받는다.
        int claimed = 0;
        foreach (WorkflowConversation c in all)
        {
            // Ownerless conversations are claimed only when a key is known. With a null key, they
            // stay ownerless and, under account scoping, they are all hidden.
            if (c.OwnerAccountKey is null && key is not null) { c.OwnerAccountKey = key; claimed++; }
            if (IsVisibleFor(c, key)) Conversations.Add(c); else _hidden.Add(c);
        }
        _scopeKey = key;
        // 범위를 확정해 줬으니 배웅 표지는 쓴 것으로 친다 — 남으면 나중에 잘못 넘겨받을 수 있다.
        if (key is not null) Interlocked.Exchange(ref s_departingKey, null);
        // 활성 대화가 새 범위에 없으면 비운다(다른 계정 대화로 쫓겨나지 않게).
        string? active = ActiveConversationId;
        // The active conversation is kept only when it is still visible under the new scope.
        if (active is not null && !Conversations.Any(c => c.Id == active)) ActiveConversationId = null;
        // The file is written only when ownership changed. A plain visibility change leaves the
        // file as it is, because hidden conversations are still stored in it.
        if (claimed > 0) Save();
        int unowned = _hidden.Count(c => c.OwnerAccountKey is null);
        Log.Information("[ConvStore] 계정 범위 — 보임 {Visible}건 · 숨김 {Hidden}건 · 주인 불명 가져감 {Claimed}건 · 남은 주인 불명 {Unowned}건 (계정 {Known})",
            Conversations.Count, _hidden.Count, claimed, unowned,
            key is null ? "미정" : LogPrivacy.Pseudonym(key));
    }

    internal void Rescope()
    {
        string? key = CurrentKey();
        // The early return skips rebuilding when the key is unchanged, including when both are
        // null.
        if (string.Equals(key, _scopeKey, StringComparison.Ordinal)) return;
        ApplyScope(key);
    }

    /// <summary>
    /// 계정 키가 아직 정해지지 않았을 때 백그라운드에서 WarmUp 을 부르고 키가 정해지기를 짧게(ScopeWaitLimit) 기다린 뒤
    /// UI 스레드에서 범위를 다시 짠다. 동시에 하나만 돈다.
    /// </summary>
    private void ScheduleRescope()
    {
        // The exchange lets only one waiting task run at a time. A second call, such as a
        // LoginCompleted event during the wait, is dropped, and the running task picks up
        // whichever key appears.
        if (Interlocked.Exchange(ref _scopeWaiting, 1) == 1) return;   // 이미 다시 짜는 기다림이 돈다
        _ = Task.Run(async () =>
        {
            try
            {
                // The deadline is taken before warm-up, so a slow warm-up uses up part of the
                // wait.
                DateTime deadline = DateTime.UtcNow + ScopeWaitLimit;
                if (CurrentKey() is null && _warmUp is not null)
                {
                    try { _warmUp(); } catch (Exception ex) { Log.Debug("[ConvStore] 계정 키 채움 실패 {Kind}", ex.GetType().Name); }
                }
                string? key;
                while ((key = CurrentKey()) is null && DateTime.UtcNow < deadline)
                    await Task.Delay(250).ConfigureAwait(false);
                if (key is null)
                {
                    Log.Debug("[ConvStore] 계정 범위 — 계정 키가 {Sec}초 안에 정해지지 않음, 다음 로그인 신호를 기다린다",
                        (int)ScopeWaitLimit.TotalSeconds);
                    return;
                }
                // Rescope mutates the ObservableCollection, so it is moved onto the UI thread. It
                // reads the key again there rather than using the one found here.
                UiThread.RunOrPost(Rescope);
            }
            catch (Exception ex) { Log.Warning(ex, "[ConvStore] 계정 범위 다시 짜기 실패"); }
            finally { Interlocked.Exchange(ref _scopeWaiting, 0); }
        });
    }

    public void Save()
    {
        // 보류 중에는 디스크로 가지 않는다(TryReleaseHold 가 푼다) — 읽지 못한 디스크 대화를
        //   메모리 목록으로 덮어쓰지 않게.
        if (_hold is not SaveHold.None && !TryReleaseHold()) return;
        try
        {
            // 숨김(다른 계정 대화)도 파일에는 남겨 둔다 — 이 계정으로 돌아오면 살아난다(§1.1).
            string text = JsonSerializer.Serialize(Conversations.Concat(_hidden).ToList(), JsonOpts);
            AtomicFile.WriteAllText(_fileUrl, text);
        }
        catch (Exception ex)
        {
            Log.Warning("[ConvStore] 대화 저장 실패 path={Path} 대화 {N}건 원인={Kind}",
                LogPrivacy.ShapePath(_fileUrl), Conversations.Count, ex.GetType().Name);
        }
    }

    public void Load()
    {
        LoadCore();
        // 로드한 뒤 지금 계정 기준으로 범위를 적용해, 여러 계정이 같은 기기를 쓰면 다른 계정 대화가 보이지 않게 한다.
        ApplyScope(CurrentKey());
    }

    private void LoadCore()
    {
        // 파일 문제는 셋으로 다르게 본다:
        //  · 파일 없음 — 정상. 빈 목록으로 시작한다.
        //  · 읽기 실패(I/O) — 일시 오류. 손상으로 보지 않고 저장을 보류한다(다음 저장 때 다시 읽음) —
        //    디스크에 보관된 대화를 빈 목록으로 덮어쓰지 않게.
        //  · 파싱 실패 — 진짜 손상. 원본을 보존한 뒤 경고를 낸다.
        ReadOutcome outcome = ReadFile(out List<WorkflowConversation>? list, out Exception? error, out int len);
        switch (outcome)
        {
            case ReadOutcome.Missing:
                // A missing file leaves the in-memory lists untouched.
                break;

            case ReadOutcome.Ok:
                Conversations.Clear();
                // The hidden list is cleared too, so a reload does not keep stale copies alongside
                // the fresh ones.
                _hidden.Clear();   // 다시 로드할 때 이중 적재 방지
                foreach (WorkflowConversation c in list!) Conversations.Add(c);
                Log.Debug("[ConvStore] 대화 로드 {N}건 path={Path} len={Len}",
                    list!.Count, LogPrivacy.ShapePath(_fileUrl), len);
                break;

            case ReadOutcome.Transient:
                // Memory starts empty, but saves stay held until a later read succeeds.
                _hold = SaveHold.LoadRetry;
                Log.Warning("[ConvStore] 대화 파일 읽기 실패(일시 오류 — 손상 아님) — 빈 목록으로 시작, 저장 보류(다음 저장 때 다시 읽음) path={Path} 원인={Kind}",
                    LogPrivacy.ShapePath(_fileUrl), error?.GetType().Name ?? "?");
                break;

            default: // Corrupt
                HandleCorruptFile(error);
                break;
        }
    }

    private ReadOutcome ReadFile(out List<WorkflowConversation>? list, out Exception? error, out int len)
    {
        list = null; error = null; len = 0;
        string text;
        try
        {
            if (!File.Exists(_fileUrl)) return ReadOutcome.Missing;
            text = File.ReadAllText(_fileUrl);
        }
        catch (Exception ex) { error = ex; return ReadOutcome.Transient; }   // 파일 잠김 등 — 손상이 아니다

        len = text.Length;
        try { list = JsonSerializer.Deserialize<List<WorkflowConversation>>(text, JsonOpts); }
        catch (Exception ex) { error = ex; return ReadOutcome.Corrupt; }
        // A deserialized JSON literal null yields a null list, and that is treated as corruption
        // rather than as an empty file, so the original bytes are preserved before anything
        // overwrites them.
        return list is not null ? ReadOutcome.Ok : ReadOutcome.Corrupt;      // null JSON("null")도 손상으로
    }

    /// <summary>
    /// 보류 해제 시도(저장 시도 시마다 한 번) — true 면 이번 저장으로 진행해도 된다.
    /// CorruptCopy: 손상 원본 보존을 다시 시도(성공하면 저장, 실패하면 보류 유지).
    /// LoadRetry: 파일을 다시 읽는다 — 아직 못 읽으면 보류 유지, 읽히면 디스크 대화를 되살려 합친 뒤 저장,
    /// 파일이 없어졌으면 메모리 대화로 저장, 손상이 드러나면 손상 처리를 한다.
    /// </summary>
    private bool TryReleaseHold()
    {
        if (_hold is SaveHold.CorruptCopy)
        {
            if (!PreserveCorruptOriginal(out string kept))
            {
                _heldSaves++;
                Log.Debug("[ConvStore] 대화 저장 보류 유지 — 손상 원본 보존 재시도 실패({Kept}) 건너뛴 저장 {Held}회 대화 {N}건",
                    kept, _heldSaves, Conversations.Count);
                return false;
            }
            Log.Information("[ConvStore] 대화 저장 보류 해제 — 손상 원본 보존 재시도 성공 보존={Kept} 건너뛴 저장 {Held}회 대화 {N}건",
                kept, _heldSaves, Conversations.Count);
            _hold = SaveHold.None;
            _heldSaves = 0;
            return true;
        }

        // This is the LoadRetry hold. The file is read again on every save attempt until it gives
        // a definite answer: readable, missing or corrupt.
        ReadOutcome outcome = ReadFile(out List<WorkflowConversation>? list, out Exception? error, out int len);

        // LoadRetry — 일시 오류에 걸린 뒤 읽기에 성공했으면 디스크 대화를
        //   이 실행 목록으로 되살려 합친(이미 있는 Id 는 유지) 뒤 저장한다.
        switch (outcome)
        {
            case ReadOutcome.Transient:
                _heldSaves++;
                Log.Debug("[ConvStore] 대화 저장 보류 유지 — 파일 아직 못 읽음 원인={Kind} 건너뛴 저장 {Held}회 대화 {N}건",
                    error?.GetType().Name ?? "?", _heldSaves, Conversations.Count);
                return false;
            case ReadOutcome.Missing:
                Log.Information("[ConvStore] 대화 저장 보류 해제 — 파일이 없어짐, 메모리 대화로 저장 건너뛴 저장 {Held}회 대화 {N}건",
                    _heldSaves, Conversations.Count);
                break;
            case ReadOutcome.Ok:
                // Ids already in memory, visible or hidden, win over the disk copy. Only
                // conversations whose Id is absent from this run are added back. For example, with
                // 3 on disk and 1 created since, of which none share an Id, memory ends with 4 and
                // all 4 are written.
                HashSet<string> ours = new(Conversations.Concat(_hidden).Select(c => c.Id), StringComparer.Ordinal);
                int recovered = 0;
                foreach (WorkflowConversation c in list!)
                    if (!ours.Contains(c.Id) && !(_removedKeys.Count > 0
                        && (c.OwnerAccountKey is null || _removedKeys.Contains(c.OwnerAccountKey))))
                    {
                        // This uses the scope key fixed by the last ApplyScope, not a fresh
                        // lookup. When no scope is fixed, ownerless conversations stay ownerless
                        // and, under account scoping, land in the hidden list.
                        if (c.OwnerAccountKey is null && _scopeKey is not null) c.OwnerAccountKey = _scopeKey;   // 레거시 주인 불명을 이 계정 것으로(§1.2)
                        if (IsVisibleFor(c, _scopeKey)) Conversations.Add(c); else _hidden.Add(c);
                        recovered++;
                    }
                Log.Information("[ConvStore] 대화 저장 보류 해제 — 다시 읽기 성공, 디스크 대화 {Disk}건 되살림 + 그 사이 새 대화 {New}건 합쳐 저장 건너뛴 저장 {Held}회",
                    recovered, ours.Count, _heldSaves);
                break;
            // The hold is cleared first so that HandleCorruptFile can set CorruptCopy again when
            // preservation fails. The check right after relies on that reset.
            default: // Corrupt — 이제야 진짜 손상이 드러났다: 보류를 내리고 정상 손상 처리(보존 → 경고 → [보류])
                _hold = SaveHold.None;
                HandleCorruptFile(error);
                if (_hold is not SaveHold.None) return false;   // 이번에도 보존 실패 — 다시 보류
                break;
        }
        _hold = SaveHold.None;
        _heldSaves = 0;
        return true;
    }

    /// <summary>
    /// 손상 원본을 .corrupt-타임스탬프 사본으로 보존하고 경고를 낸다. 보존에 실패하면 저장을 보류해
    /// 원본이 덮어써지지 않게 한다. 로그에는 진단 재료만 적는다 — json 본문은 적지 않고(개인정보),
    /// 진단 모드에서만 비식별 발췌를 Debug 로 덧붙인다.
    /// </summary>
    private void HandleCorruptFile(Exception? ex)
    {
        long len = -1;
        // A length of -1 in the log means the length is unknown or the file is missing.
        try { FileInfo fi = new(_fileUrl); len = fi.Exists ? fi.Length : -1; }
        catch (Exception le) { Log.Debug("[ConvStore] 손상 파일 길이 조회 실패 — 길이 모름(-1) {Kind}", le.GetType().Name); }

        string keptWhere;
        if (!PreserveCorruptOriginal(out keptWhere))
        {
            // The copy is retried on the next Save. Saving now would replace the only copy of the
            // broken file.
            _hold = SaveHold.CorruptCopy;   // 다음 저장 때 복사를 다시 시도해야 원본이 밀려나지 않는다
            keptWhere += " — 저장 보류(다음 저장 때 다시 복사)";
        }
        Log.Error(ex, "[ConvStore] 대화 파일 손상 — 빈 목록으로 시작, 원본 보존={Kept} path={Path} len={Len} 원인={Kind}",
            keptWhere, LogPrivacy.ShapePath(_fileUrl), len, ex?.GetType().Name ?? "JSON null");
        if (DiagnosticMode.IsOn)
        {
            // The first 400 characters are redacted and then clipped to 120 for the log.
            try { Log.Debug("[ConvStore] 손상 파일 앞부분 head={Head}", WorkflowRunTrace.Clip(WorkflowRunTrace.RedactJsonForLog(ReadHead(_fileUrl, 400)), 120)); }
            catch (Exception he) { Log.Debug("[ConvStore] 손상 파일 앞부분 읽기 실패 {Kind}", he.GetType().Name); }
        }
    }

    /// <summary>
    /// 깨진 원본을 .corrupt-타임스탬프 사본으로 보존한다.
    /// 크기와 해시가 같은 보존본이 이미 있으면 추가 복사를 건너뛴다 — 같은 바이트를 보존본으로 쌓지 않게.
    /// </summary>
    private bool PreserveCorruptOriginal(out string kept)
    {
        try
        {
            FileInfo src = new(_fileUrl);
            // With no source file there is nothing to lose, so preservation reports success and
            // the hold can be lifted.
            if (!src.Exists) { kept = "원본 없음"; return true; }

            byte[]? srcHash = null;
            string? dir = src.DirectoryName;
            if (dir is not null && Directory.Exists(dir))
            {
                // A backup with the same length and SHA-256 as the current file counts as already
                // kept. Repeated loads of the same broken file therefore add no new copies. The
                // hash of the source is computed at most once, and only when some candidate has a
                // matching length.
                foreach (string candidate in Directory.EnumerateFiles(dir, src.Name + ".corrupt-*"))
                {
                    FileInfo c = new(candidate);
                    if (c.Length != src.Length) continue;
                    srcHash ??= HashFile(_fileUrl);
                    if (HashFile(candidate).AsSpan().SequenceEqual(srcHash))
                    {
                        kept = c.Name + "(같은 사본 있음 — 복사 건너뜀)"; return true;
                    }
                }
            }

            string copyUrl = _fileUrl + ".corrupt-" + DateTime.Now.ToString("yyyyMMddHHmmss");
            int i = 2;
            // The timestamp has one-second resolution. A second copy in the same second gets a
            // numeric suffix starting at 2, for example "…corrupt-20240101120000-2". Together with
            // overwrite: false, no existing backup is ever replaced.
            while (File.Exists(copyUrl)) { copyUrl = _fileUrl + ".corrupt-" + DateTime.Now.ToString("yyyyMMddHHmmss") + "-" + i; i++; }   // 같은 초 중첩 방지
            File.Copy(_fileUrl, copyUrl, overwrite: false);
            kept = Path.GetFileName(copyUrl);
            return true;
        }
        catch (Exception ex) { kept = "보존 실패(" + ex.GetType().Name + ")"; return false; }
    }

    /// <summary>파일 내용 해시 — 손상 파일은 작아(수십 KB 이하) 메모리로 충분하다.</summary>
    private static byte[] HashFile(string path)
    {
        using var fs = File.OpenRead(path);
        // The whole file is streamed into SHA-256, and only the 32-byte digest is kept.
        return System.Security.Cryptography.SHA256.HashData(fs);
    }

    /// <summary>파일 앞부분 최대 chars 글자 — 진단 로그 발췌용.</summary>
    private static string ReadHead(string path, int chars)
    {
        using var r = new StreamReader(path);
        char[] buf = new char[chars];
        // One Read may return fewer than the requested characters, and n is used as the length, so
        // a short file gives a short excerpt.
        int n = r.Read(buf, 0, chars);
        return new string(buf, 0, n);
    }

    // ---- 쿼리 ---------------------------------------------------------------------------

    /// <summary>
    /// workflow 에 묶인 대화 찾기 (보관된 것은 제외 — 열지 않은 것처럼)
    /// </summary>
    public WorkflowConversation? ConversationForWorkflow(string workflowId) =>
        Conversations.FirstOrDefault(c => c.WorkflowId == workflowId && !c.IsArchived);

    /// <summary>독립 대화 목록들 (workflow 없이 만들어진 것)</summary>
    public IReadOnlyList<WorkflowConversation> IndependentConversations() =>
        Conversations.Where(c => c.WorkflowId == null && !c.IsArchived).ToList();

    /// <summary>보관함 — 보관된 대화들</summary>
    public IReadOnlyList<WorkflowConversation> ArchivedConversations() =>
        Conversations.Where(c => c.IsArchived).ToList();

    /// <summary>대화 보관</summary>
    public void ArchiveConversation(string id)
    {
        var conv = Conversations.FirstOrDefault(c => c.Id == id);
        if (conv is null) { Log.Warning("[ConvStore] 보관 무시 — 없는 대화 conv={Conv}", id); return; }
        Log.Information("[ConvStore] 대화 보관 conv={Conv} wf={Wf} 메시지 {N}건", id, conv.WorkflowId ?? "-", conv.Messages.Count);
        conv.IsArchived = true;
        conv.UpdatedAt = DateTime.UtcNow;
        Save();
    }

    /// <summary>보관 해제</summary>
    public void UnarchiveConversation(string id)
    {
        var conv = Conversations.FirstOrDefault(c => c.Id == id);
        if (conv is null) { Log.Warning("[ConvStore] 보관 해제 무시 — 없는 대화 conv={Conv}", id); return; }
        Log.Information("[ConvStore] 대화 보관 해제 conv={Conv} wf={Wf}", id, conv.WorkflowId ?? "-");
        conv.IsArchived = false;
        conv.UpdatedAt = DateTime.UtcNow;
        Save();
    }

    /// <summary>새 대화 만들기. 제목은 첫 메시지로 갱신할 것.</summary>
    public WorkflowConversation CreateConversation(string title, string? workflowId = null)
    {
        // When the scope has not been fixed yet, the current key is looked up directly. When that
        // is unknown too, the owner is null and the conversation is claimed by the next scope with
        // a key.
        WorkflowConversation conv = new(title, workflowId) { OwnerAccountKey = _accountKey is not null ? (_scopeKey ?? CurrentKey()) : null };   // 주인은 지금 계정(미정이면 null — 나중에 넘겨받음)
        // New conversations go to the front of the list.
        Conversations.Insert(0, conv);
        Log.Information("[ConvStore] 새 대화 conv={Conv} wf={Wf} 전체 {N}건", conv.Id, workflowId ?? "-", Conversations.Count);
        Save();
        return conv;
    }

    /// <summary>메시지 추가 + 마지막 업데이트 시간 갱신</summary>
    public void AppendMessage(string conversationId, WorkflowChatMessage message)
    {
        WorkflowConversation? conv = Conversations.FirstOrDefault(c => c.Id == conversationId);
        if (conv is null)
        {
            Log.Warning("[ConvStore] 메시지 저장 버려짐 — 없는 대화 conv={Conv} role={Role} len={Len}",
                conversationId, message.Role.ToString(), message.Content?.Length ?? 0);
            return;
        }
        conv.Messages.Add(message);
        conv.UpdatedAt = DateTime.UtcNow;
        Save();
    }

    /// <summary>메시지 내용 업데이트 (스트리밍 완료 후 / 도구 결과 표시)</summary>
    public void UpdateMessage(string conversationId, string messageId, Action<WorkflowChatMessage> updater)
    {
        WorkflowConversation? conv = Conversations.FirstOrDefault(c => c.Id == conversationId);
        WorkflowChatMessage? msg = conv?.Messages.FirstOrDefault(m => m.Id == messageId);
        if (msg is null)
        {
            Log.Warning("[ConvStore] 메시지 갱신 버려짐 conv={Conv} 대화있음={HasConv} msg={Msg}",
                conversationId, conv is not null, messageId);
            return;
        }
        updater(msg);
        Save();
    }

    /// <summary>
    /// 대화의 LLM 대화 스냅샷 갱신 — 이어서 대화 시 모델이 앞 메시지를 다시 처리하지 않게 한다.
    /// </summary>
    public void UpdateLlmSnapshot(string conversationId, byte[]? historyData, byte[]? toolMemoryData)
    {
        WorkflowConversation? conv = Conversations.FirstOrDefault(c => c.Id == conversationId);
        if (conv is null)
        {
            Log.Warning("[ConvStore] LLM 스냅샷 버려짐 — 없는 대화 conv={Conv} history={H}B toolMemory={T}B",
                conversationId, historyData?.Length ?? -1, toolMemoryData?.Length ?? -1);
            return;
        }
        bool changed = false;
        if (historyData is not null) { conv.LlmHistoryData = historyData; changed = true; }
        if (toolMemoryData is not null) { conv.ToolMemoryData = toolMemoryData; changed = true; }
        // Passing two nulls changes nothing and writes nothing.
        if (!changed) return;
        conv.UpdatedAt = DateTime.UtcNow;
        Save();
    }

    /// <summary>대화 이름 변경</summary>
    public void RenameConversation(string id, string title)
    {
        var conv = Conversations.FirstOrDefault(c => c.Id == id);
        if (conv is null) { Log.Warning("[ConvStore] 이름 변경 무시 — 없는 대화 conv={Conv}", id); return; }
        Log.Information("[ConvStore] 대화 이름 변경 conv={Conv} {Old} → {New}",
            id, LogPrivacy.ShapeTagged(conv.Title), LogPrivacy.ShapeTagged(title));
        conv.Title = title;
        // ObservableCollection 은 inner 변경 통지가 없으니 교체
        int idx = Conversations.IndexOf(conv);
        // Assigning the same item back raises a Replace notification, so bound views refresh the
        // title.
        if (idx >= 0) Conversations[idx] = conv;
        Save();
    }

    /// <summary>대화 삭제</summary>
    public void DeleteConversation(string id)
    {
        var conv = Conversations.FirstOrDefault(c => c.Id == id);
        // An unknown id still logs and saves, so the call is harmless to repeat.
        if (conv is not null) Conversations.Remove(conv);
        Log.Information("[ConvStore] 대화 삭제 conv={Conv} 있었음={Found} wf={Wf} 메시지 {N}건",
            id, conv is not null, conv?.WorkflowId ?? "-", conv?.Messages.Count ?? 0);
        Save();
    }

    /// <summary>
    /// 로그아웃으로 떠나는 계정의 "주인 불명" 대화에 그 계정 키를 파일에 직접 기록한다.
    /// 떠나는 계정 키는 표지로도 남겨, 저장소가 하드 로그아웃 때 주인 불명 대화를 그 계정 것으로 넘기게 한다.
    /// 기록한 대화 수를 돌려준다.
    /// </summary>
    internal static int StampUnownedForLogout(string rootDir, string? departingAccountKey)
    {
        string? key = string.IsNullOrWhiteSpace(departingAccountKey) ? null : departingAccountKey.Trim().ToLowerInvariant();
        // The marker is always overwritten, and a blank key clears it. A stale key from an earlier
        // logout cannot stamp the next hard logout.
        Interlocked.Exchange(ref s_departingKey, key);                       // 키가 없으면 표지도 지운다 — 나중에 잘못 넘겨받지 않게
        if (key is null || string.IsNullOrEmpty(rootDir)) return 0;
        string url = Path.Combine(rootDir, FileName);
        try
        {
            if (!File.Exists(url)) return 0;
            // This reads the file directly, not through an instance. Any failure, including a
            // parse error, leaves the file unchanged and returns 0.
            List<WorkflowConversation>? list = JsonSerializer.Deserialize<List<WorkflowConversation>>(File.ReadAllText(url), JsonOpts);
            if (list is null) return 0;
            int stamped = 0;
            foreach (WorkflowConversation c in list)
                if (c.OwnerAccountKey is null) { c.OwnerAccountKey = key; stamped++; }
            // When nothing was stamped, the file is not rewritten.
            if (stamped == 0) return 0;
            AtomicFile.WriteAllText(url, JsonSerializer.Serialize(list, JsonOpts));
            Log.Information("[ConvStore] 하드 로그아웃 — 파일의 주인 불명 대화 {N}건에 떠나는 계정을 적음(지우지 않음) 전체 {Total}건", stamped, list.Count);
            return stamped;
        }
        catch (Exception ex)
        {
            Log.Warning("[ConvStore] 하드 로그아웃 — 주인 불명 대화 표시 실패(파일 그대로) path={Path} 원인={Kind}",
                LogPrivacy.ShapePath(url), ex.GetType().Name);
            return 0;
        }
    }

    /// <summary>
    /// 대화 파일과 손상 보존본(.corrupt-*)을 직접 지운다 — 저장소 인스턴스 없이 쓰는 경로.
    /// 지운 파일 수를 돌려준다.
    /// </summary>
    public static int WipeLocalFiles(string rootDir)
    {
        if (string.IsNullOrEmpty(rootDir)) return 0;
        return DeleteFiles(rootDir);
    }

    /// <summary>
    /// 계정 삭제 폴백 — 대화 파일에서 이 계정(또는 주인 불명) 대화만 빼고 원자 재기록한다.
    /// 다른 계정 대화는 남긴다(§2.9).
    /// 남을 대화가 하나도 없으면 파일을 지운다. 실패하면 파일을 그대로 두고 0을 돌려준다.
    /// </summary>
    internal static int RemoveAccountFromFile(string rootDir, string accountKey)
    {
        string? key = string.IsNullOrWhiteSpace(accountKey) ? null : accountKey.Trim().ToLowerInvariant();
        if (key is null || string.IsNullOrEmpty(rootDir)) return 0;
        string url = Path.Combine(rootDir, FileName);
        try
        {
            if (!File.Exists(url)) return 0;
            List<WorkflowConversation>? list = JsonSerializer.Deserialize<List<WorkflowConversation>>(File.ReadAllText(url), JsonOpts);
            if (list is null) return 0;
            // This matches the instance removal rule: the given key, or no owner.
            int removed = list.RemoveAll(c => c.OwnerAccountKey is null
                || string.Equals(c.OwnerAccountKey, key, StringComparison.Ordinal));
            if (removed == 0) return 0;
            // When nothing remains, the file is deleted rather than left holding an empty array.
            if (list.Count == 0) File.Delete(url);
            else AtomicFile.WriteAllText(url, JsonSerializer.Serialize(list, JsonOpts));
            Log.Information("[ConvStore] 계정 삭제 — 파일에서 이 계정 대화 {N}건 뺌 · 다른 계정 대화 {Kept}건 남김", removed, list.Count);
            return removed;
        }
        catch (Exception ex)
        {
            Log.Warning("[ConvStore] 계정 삭제 — 대화 파일에서 이 계정 대화 빼기 실패(파일 그대로) path={Path} 원인={Kind}",
                LogPrivacy.ShapePath(url), ex.GetType().Name);
            return 0;
        }
    }

    /// <summary>대화를 모두 비운다 — 메모리(보임·숨김 모두)와 디스크의 대화 파일·손상 보존본에서 모두(재시작 뒤 되살아남 차단).</summary>
    public void ClearAllForLogout()
    {
        // The count includes hidden conversations as well as visible ones.
        int n = Conversations.Count + _hidden.Count;
        Conversations.Clear();
        _hidden.Clear();
        _scopeKey = null;
        ActiveConversationId = null;
        // The hold is dropped so that a failed earlier read cannot keep the deleted data coming
        // back through a later merge.
        _hold = SaveHold.None;     // 지우는 중이다 — 로드 실패 보류로 지우기를 막지 않는다
        _heldSaves = 0;
        string? dir = Path.GetDirectoryName(_fileUrl);
        // Corrupt backups are deleted too, because they also hold conversation text.
        if (!string.IsNullOrEmpty(dir)) DeleteFiles(dir);
        Log.Information("[ConvStore] 계정 삭제 — 대화 {N}건 비움(숨긴 것 포함)", n);
    }

    /// <summary>
    /// 대화 파일(대화 원본 + 손상 보존본)을 지운다. 지운 파일 수를 돌려준다.
    /// </summary>
    private static int DeleteFiles(string dir)
    {
        int count = 0;
        string url = Path.Combine(dir, FileName);
        try
        {
            if (File.Exists(url)) { File.Delete(url); count++; }
        }
        catch (Exception ex)
        {
            Log.Warning("[ConvStore] 로그아웃 대화 파일 삭제 실패 — 디스크에 남음 path={Path} 원인={Kind}", LogPrivacy.ShapePath(url), ex.GetType().Name);
        }
        // 손상 때 보존한 원본 사본에도 대화 본문이 들어 있으니 함께 지운다
        try
        {
            if (Directory.Exists(dir))
                foreach (string file in Directory.EnumerateFiles(dir, FileName + ".corrupt-*"))
                {
                    try { File.Delete(file); count++; }
                    catch (Exception ex) { Log.Warning(ex, "[ConvStore] 로그아웃 손상 보존본 삭제 실패 — 디스크에 남음 file={File}", Path.GetFileName(file)); }
                }
        }
        catch (Exception ex) { Log.Warning(ex, "[ConvStore] 로그아웃 손상 보존본 찾기 실패"); }
        return count;
    }

    /// <summary>
    /// 이전 대화 전역 검색.
    ///
    /// 제목과 대화 메시지에서 키워드가 가장 많이 맞는 자리를 찾아, 그 앞뒤 메시지를 발췌해 돌려준다.
    /// </summary>
    public IReadOnlyList<ConversationReference> SearchConversations(
        string query, string? excludingId = null, int limit = 3)
    {
        List<string> keywords = ExtractSearchKeywords(query);
        if (keywords.Count == 0) return Array.Empty<ConversationReference>();

        List<(WorkflowConversation conv, int anchorScore, int anchorIndex)> scored = new();
        // Only visible conversations are searched. Hidden ones from other accounts never appear.
        foreach (WorkflowConversation conv in Conversations.Where(c =>
                     c.Id != excludingId && !c.IsArchived && c.Messages.Count > 0))
        {
            int best = 0, bestIndex = 0;
            int titleHits = keywords.Count(k => conv.Title.Contains(k, StringComparison.OrdinalIgnoreCase));
            // A title hit counts double. For example, 2 keywords in the title score 4, and a
            // message must match 5 keywords to move the anchor away from index 0.
            if (titleHits > 0) best = titleHits * 2;

            for (int i = 0; i < conv.Messages.Count; i++)
            {
                if (!IsDialogue(conv.Messages[i])) continue;
                int h = keywords.Count(k => conv.Messages[i].Content.Contains(k, StringComparison.OrdinalIgnoreCase));
                // The comparison is strict, so the earliest message wins among ties. A title-only
                // match keeps anchor 0.
                if (h > best) { best = h; bestIndex = i; }
            }

            if (best > 0) scored.Add((conv, best, bestIndex));
        }

        return scored
            .OrderByDescending(x => x.anchorScore)
            .ThenByDescending(x => x.conv.UpdatedAt)
            .Take(limit)
            .Select(x =>
            {
                // The excerpt spans the anchor and its two neighbours, clamped to the ends of the
                // list. Non-dialogue messages in that range are skipped, so a result can hold
                // fewer than three snippets.
                int start = Math.Max(0, x.anchorIndex - 1);
                int end = Math.Min(x.conv.Messages.Count - 1, x.anchorIndex + 1);
                List<ConversationSnippet> snippets = new();
                for (int i = start; i <= end; i++)
                {
                    WorkflowChatMessage m = x.conv.Messages[i];
                    if (!IsDialogue(m)) continue;
                    snippets.Add(Snippet(m));
                }
                return new ConversationReference(x.conv.Id, x.conv.Title, x.conv.UpdatedAt, snippets);
            })
            .ToList();
    }

    /// <summary>"최근 대화" — 최근에 갱신된 대화부터 첫 사용자 메시지와 마지막 답변을 발췌해 돌려준다.</summary>
    public IReadOnlyList<ConversationReference> RecentConversations(
        string? excludingId = null, int limit = 5)
    {
        return Conversations
            .Where(c => c.Id != excludingId && !c.IsArchived && c.Messages.Count > 0)
            .OrderByDescending(c => c.UpdatedAt)
            .Take(limit)
            .Select(c =>
            {
                List<ConversationSnippet> snippets = new();
                WorkflowChatMessage? firstUser = c.Messages.FirstOrDefault(m => m.Role == ChatRole.User);
                if (firstUser is not null) snippets.Add(Snippet(firstUser));
                WorkflowChatMessage? lastAssistant = c.Messages.LastOrDefault(m => m.Role == ChatRole.Assistant);
                if (lastAssistant is not null) snippets.Add(Snippet(lastAssistant));
                return new ConversationReference(c.Id, c.Title, c.UpdatedAt, snippets);
            })
            .ToList();
    }

    private static bool IsDialogue(WorkflowChatMessage m) =>
        m.Role is ChatRole.User or ChatRole.Assistant;

    private static ConversationSnippet Snippet(WorkflowChatMessage m) =>
        new(m.Role.ToString().ToLowerInvariant(), Utilities.TextClip.Prefix(m.Content, SnippetMaxChars));

    internal const int SnippetMaxChars = 200;

    /// <summary>계정 키가 정해지기를 기다리는 상한 — 키가 끝내 안 오면 이 기다림을 끝내고 다음 로그인 신호를 기다린다.</summary>
    private static readonly TimeSpan ScopeWaitLimit = TimeSpan.FromSeconds(60);

    /// <summary>검색용 키워드 추출 — 공백 토큰에서 앞뒤 문장부호를 벗기고(부분문자열 매칭이라 사이 문자는 안 건드린다) 불용어를 뺀다.</summary>
    internal static List<string> ExtractSearchKeywords(string text)
    {
        List<string> result = new();
        // Passing a null separator array splits on any whitespace.
        foreach (string raw in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            int start = 0, end = raw.Length;
            while (start < end && char.IsPunctuation(raw[start])) start++;
            while (end > start && char.IsPunctuation(raw[end - 1])) end--;
            string k = raw.Substring(start, end - start);
            // The stop-word match is ordinal and exact, so a word with a particle attached still
            // passes.
            if (k.Length == 0 || StopWords.Contains(k)) continue;
            // 1글자 키워드는 substring 으로 거의 매칭돼 부정확하므로 버린다.
            if (new System.Globalization.StringInfo(k).LengthInTextElements <= 1) continue;
            result.Add(k);
        }
        return result;
    }

    /// <summary>검색 키워드에서 빼는 불용어</summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "거", "것", "게", "그", "이", "저", "좀", "해", "줘", "줄",
        "때", "어떻게", "뭐", "무엇", "있", "없", "하", "되", "건",
        "걸", "같은데", "인데", "는데", "에서", "으로", "이랑", "하고",
        "말이야", "있잖아",
    };

    // ---- 직렬화 ------------------------------------------------------------------------

    /// <summary>
    /// 대화 파일을 읽고 쓰는 모든 곳이 같은 설정을 쓰도록 한 번만 짓는다 — 저장·로드·파일 직접 수정.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    private enum ReadOutcome { Missing, Ok, Transient, Corrupt }
    private enum SaveHold { None, LoadRetry, CorruptCopy }
}
