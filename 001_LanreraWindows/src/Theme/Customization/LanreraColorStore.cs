using System.Collections.Concurrent;
using Lanrera.Windows.Core;
using Lanrera.Windows.EmailControl;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Utilities;
using Serilog;

namespace Lanrera.Windows.Theme.Customization;

/// <summary>
/// 사용자 색상 저장소 — 계정 색(메일의 "어느 받은함인가" 마크)과 라벨 색(Gmail 라벨·Outlook 카테고리).
/// 계정은 처음 볼 때 보장 팔레트에서 무작위 1개를 골라 저장하고, 라벨은 명시 지정만 쓴다.
/// 키: 계정 = 소문자 이메일, Gmail 라벨 = <c>{계정}|gmaillabel|{이름}</c>, Outlook 카테고리 = <c>{계정}|mscategory|{이름}</c>.
/// 최근 사용 색은 전역 1벌(<c>recentColors</c>). <c>ColorsChanged</c> — 구독자는 UI 스레드에서
/// <see cref="Revision"/> 을 비교해 캐시를 비우고 다시 그린다.
/// </summary>
public sealed class LanreraColorStore
{
    /// <summary>공유 인스턴스 — DI 없이 처음 접근할 때 만든다.</summary>
    public static LanreraColorStore Shared => _shared ??= new LanreraColorStore();
    /// <summary>
    /// Set by both the Shared getter and the constructor, so the most recently constructed store
    /// becomes the shared one.
    /// </summary>
    private static LanreraColorStore? _shared;

    /// <summary>
    /// One lock guards every map and list below. It is re-entrant, so locked helpers may call
    /// public setters that lock again.
    /// </summary>
    private readonly object _lock = new();
    private readonly string _root;
    private readonly string _path;
    /// <summary>
    /// Keys are compared ignoring case, but writers still lower-case emails so keys are stored in
    /// one spelling.
    /// </summary>
    private Dictionary<string, string> _accountColors = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, string> _labelColors = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Accounts that ever received a colour, whether picked or cleared. Membership stops
    /// EnsureAccountColors from re-picking after the user resets to default.
    /// </summary>
    private HashSet<string> _accountAssigned = new(StringComparer.OrdinalIgnoreCase);
    private List<string> _recentColors = [];
    private List<string> _savedColors = [];

    /// <summary>즐겨찾는 색 1벌 상한.</summary>
    public const int SavedColorCap = 24;

    private GuardedJsonFile<Snapshot>? _file;
    private string? _lastPersistFailure;

    public LanreraColorStore(AppPaths? paths = null)
    {
        _root = paths?.RootDir ?? AppDataFolder.Root;
        _path = Path.Combine(_root, "user-colors.json");
        _shared = this;
        Load();
    }

    /// <summary>변경 카운터 — 뷰는 이것이 바뀔 때만 캐시를 비운다.</summary>
    public int Revision { get; private set; }

    /// <summary>색이 바뀌었다(초기 계정 색 보장으로 바뀐 경우 포함). 동기 발행 — 호출자 스레드 무보장.</summary>
    public event EventHandler? ColorsChanged;

    // ── 물음(순수, UI 스레드에서도 안전) ──

    /// <summary>계정(소문자 이메일)의 사용자 색 — 없으면 <c>null</c>.</summary>
    public string? AccountColorHex(string email)
    {
        if (string.IsNullOrEmpty(email)) return null;
        // Lookups lower-case the email to match the keys written by SetAccountColor and
        // EnsureAccountColors.
        lock (_lock) return _accountColors.GetValueOrDefault(email.ToLowerInvariant());
    }

    /// <summary>라벨 키의 사용자 색 — 없으면 <c>null</c>. 표시 경로는 <see cref="EffectiveLabelColor"/> 를 쓴다.</summary>
    public string? LabelColorHex(string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        string? hex;
        lock (_lock) hex = _labelColors.GetValueOrDefault(key);
        // Stored label values are passed through the provider-specific reader chosen by the key
        // kind. Keys of any other kind return the raw value.
        return DisplayLabelHex(key, hex);
    }

    private static string? DisplayLabelHex(string key, string? raw)
    {
        if (raw is null) return null;
        if (key.Contains(GmailLabelKind, StringComparison.Ordinal))
            return LabelColorMap.ReadStoredGmail(raw);
        if (key.Contains(MsCategoryKind, StringComparison.Ordinal))
            return LabelColorMap.ReadStoredOutlook(raw);
        return raw;
    }

    /// <summary>Win32 COLORREF 형태 — 테두리·유리 틴트.</summary>
    public uint? AccountColor(string email) => ColorFromHex(AccountColorHex(email));
    /// <summary>Win32 COLORREF 형태 — 칩 배경.</summary>
    public uint? LabelColor(string key) => ColorFromHex(LabelColorHex(key));

    /// <summary>
    /// 표시용 라벨 색 — Gmail 라벨은 지정이 없으면 <c>/</c> 경계마다 상위 라벨의 지정을 거슬러 올라가 상속한다.
    /// 그 밖의 키는 자기 지정만 본다.
    /// </summary>
    public string? EffectiveLabelColorHex(string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        // Inheritance applies only to Gmail label keys. Outlook categories and other keys look up
        // their own value only.
        var at = key.IndexOf(GmailLabelKind, StringComparison.Ordinal);
        if (at < 0) return LabelColorHex(key);
        var prefix = key[..(at + GmailLabelKind.Length)];
        var name = key[(at + GmailLabelKind.Length)..];
        // Walks from the full name up to each parent. For "Work/Clients/Acme" it tries Acme, then
        // "Work/Clients", then "Work", and stops at the first colour found.
        while (name.Length > 0)
        {
            if (LabelColorHex(prefix + name) is { } hit) return hit;
            var slash = name.LastIndexOf('/');
            if (slash < 0) break;
            name = name[..slash];
        }
        return null;
    }

    /// <summary>Win32 COLORREF 형태</summary>
    public uint? EffectiveLabelColor(string key) => ColorFromHex(EffectiveLabelColorHex(key));

    /// <summary>
    /// 메일 라벨의 색 — Gmail 라벨 키를 먼저 보고, 없으면 Outlook 카테고리 키를 본다.
    /// </summary>
    public uint? MailLabelColor(string? account, string? label) =>
        !string.IsNullOrEmpty(account) && !string.IsNullOrEmpty(label)
            ? EffectiveLabelColor($"{account}{GmailLabelKind}{label}") ?? LabelColor($"{account}{MsCategoryKind}{label}")
            : null;

    /// <summary>메일 봉투 안읽음 점 — 계정 색, 없으면 파랑.</summary>
    public uint UnreadDotColor(string? email) => AccountColor(email) ?? ColorFromHex("#0A84FF")!.Value;

    // ── 쓰기(값·null = 기본으로 되돌림) ──

    /// <summary>계정 색 — <c>email</c> = 소문자 계정 키.</summary>
    public bool SetAccountColor(uint? color, string email)
    {
        if (string.IsNullOrEmpty(email)) return false;
        lock (_lock)
        {
            var key = email.ToLowerInvariant();
            // Marking the key as assigned before the value changes means that clearing the colour
            // (null) stays cleared and is not refilled from the palette later.
            _accountAssigned.Add(key); // 사용자 선택은 보장 팔레트 덮어씀 확정
            if (color is { } c) _accountColors[key] = HexFromColor(c);
            else _accountColors.Remove(key);
            // Returns false when the disk write failed. The in-memory colour is still changed and
            // the event still fires.
            return BumpAndPersistLocked();
        }
    }

    /// <summary>라벨 색 — key 는 <see cref="GmailLabelKind"/> / <see cref="MsCategoryKind"/> 키.</summary>
    public void SetLabelColor(uint? color, string key)
    {
        if (string.IsNullOrEmpty(key)) return;
        lock (_lock)
        {
            if (color is { } c) _labelColors[key] = HexFromColor(c);
            else _labelColors.Remove(key);
            _ = BumpAndPersistLocked();
        }
    }

    /// <summary>
    /// Gmail 라벨 색 동기 — 기기 색, 서버 배경색, 마지막으로 기록한 서버 상태(지문)로 결정하고 그 결정을 반영한다.
    /// </summary>
    public LabelColorSyncDecision ReconcileGmailLabel(string key, string? remoteBackground)
    {
        lock (_lock)
        {
            // The decision compares three values: the local colour, the server background, and the
            // last recorded server state.
            var decision = LabelColorMap.DecideGmail(LabelColorHex(key), remoteBackground, LabelRemoteBaseline(key));
            ApplyDecision(key, decision);
            return decision;
        }
    }

    /// <summary>Outlook 카테고리 색 동기: 서버 프리셋 이름 ↔ 기기 색.</summary>
    public LabelColorSyncDecision ReconcileOutlookCategory(string key, string? remotePreset)
    {
        lock (_lock)
        {
            var decision = LabelColorMap.DecideOutlook(LabelColorHex(key), remotePreset, LabelRemoteBaseline(key));
            ApplyDecision(key, decision);
            return decision;
        }
    }

    private void ApplyDecision(string key, LabelColorSyncDecision decision)
    {
        // NewLocal is expected to be set when the action is AdoptRemote. Writing it through
        // SetLabelColor also bumps Revision and raises ColorsChanged.
        if (decision.Action == LabelColorSyncAction.AdoptRemote)
            SetLabelColor(ColorFromHex(decision.NewLocal!), key);
        // The baseline is written even when the colour is kept, so the next reconcile compares
        // against this server state.
        if (decision.Baseline is { } baseline)
            SetLabelRemoteLocked(key, baseline);
    }

    /// <summary>라벨 색 동기 지문 맵 — 키마다 마지막으로 기록한 서버 상태.</summary>
    private Dictionary<string, string> _labelRemote = new(StringComparer.OrdinalIgnoreCase);
    public void RecordLabelRemote(string key, string? remote) => SetLabelRemoteLocked(key, remote);

    /// <summary>이 라벨의 기기 색을 서버에 밀어야 한다고 표시한다(지문 <c>*</c>).</summary>
    public void MarkLabelColorPending(string key) => SetLabelRemoteLocked(key, "*");

    /// <summary>사용자가 고른 라벨 색 — <paramref name="pushPending"/> 이면 서버에 밀 대기로 표시한 뒤 색을 바꾼다.</summary>
    public void SetLabelColorByUser(uint? color, string key, bool pushPending)
    {
        if (string.IsNullOrEmpty(key)) return;
        lock (_lock)
        {
            // The fingerprint is written straight into the map, without its own Persist. The
            // persist inside SetLabelColor saves it together with the colour.
            if (pushPending) _labelRemote[key] = "*";
            SetLabelColor(color, key);
        }
    }

    /// <summary>현재 지문 원본값 — 없으면 <c>null</c>.</summary>
    public string? LabelRemoteBaseline(string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        lock (_lock) return _labelRemote.GetValueOrDefault(key);
    }

    private void SetLabelRemoteLocked(string key, string? remote)
    {
        if (string.IsNullOrEmpty(key)) return;
        lock (_lock)
        {
            var had = _labelRemote.TryGetValue(key, out var prev);
            // A null remote removes the fingerprint. Unchanged or absent values return early, so
            // no needless disk write happens.
            if (remote is null) { if (!had) return; _labelRemote.Remove(key); }
            else
            {
                if (had && string.Equals(prev, remote, StringComparison.Ordinal)) return;
                _labelRemote[key] = remote;
            }
            // Only Persist runs here. Fingerprint changes neither bump Revision nor raise
            // ColorsChanged, because displayed colours are unchanged.
            Persist();
        }
    }

    /// <summary>로그인으로 본 계정 — 아직 색이 없고 손댄 적도 없으면 보장 팔레트에서 무작위 1개를 고른다.
    /// 이미 다른 계정이 쓴 색은 남은 색이 있는 한 피한다. 바뀐 게 있으면 <c>true</c>.</summary>
    public bool EnsureAccountColors(IEnumerable<string> emails)
    {
        lock (_lock)
        {
            // Colours already held by the accounts in this batch, in upper case, so each new
            // account avoids them. Accounts outside the batch are not considered.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var fresh = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in emails)
            {
                var key = (raw ?? "").ToLowerInvariant();
                // Empty emails and duplicates within the batch are skipped, so an account listed
                // twice gets one colour.
                if (key.Length == 0 || !seen.Add(key)) continue;
                if (_accountColors.TryGetValue(key, out var hex)) used.Add(hex.ToUpperInvariant());
                else if (!_accountAssigned.Contains(key)) fresh.Add(key);
            }
            if (fresh.Count == 0) return false;
            var random = Random.Shared;
            foreach (var key in fresh)
            {
                var free = Palette.Where(p => !used.Contains(p.ToUpperInvariant())).ToList();
                // Once every palette colour is used, duplicates are allowed and the pick is
                // uniform over the whole palette.
                var pick = free.Count > 0 ? free[random.Next(free.Count)] : Palette[random.Next(Palette.Length)];
                _accountColors[key] = pick;
                _accountAssigned.Add(key);
                // Each pick counts as used straight away, so two new accounts in the same batch
                // get different colours while free ones remain.
                used.Add(pick.ToUpperInvariant());
            }
            // Persist and notify once per batch, not once per account.
            BumpAndPersistLocked();
            return true;
        }
    }

    // ── 최근/즐겨찾는 색 1벌 ──

    /// <summary>즐겨찾는 색 1벌(정규화 hex, 최신이 뒤) — 모든 색 선택 커서 공용.</summary>
    public IReadOnlyList<string> SavedColors { get { lock (_lock) return _savedColors.ToArray(); } }

    /// <summary>즐겨찾기 토글 — 있으면 뺀다, 없으면 뒤에 붙이고 상한(<see cref="SavedColorCap"/>)을 넘으면 가장 오래된 것을 뺀다.</summary>
    public void ToggleSavedColor(string hex)
    {
        // Canonicalising first means the same colour written in different forms toggles one entry.
        // Input that cannot be parsed is ignored.
        var canon = LanreraPalette.Canonical(hex);
        if (canon is null) return;
        lock (_lock)
        {
            if (!_savedColors.Remove(canon))
            {
                _savedColors.Add(canon);
                // Newest entries are appended, so index 0 is the oldest and is the one dropped
                // when the 24 cap is exceeded.
                if (_savedColors.Count > SavedColorCap) _savedColors.RemoveAt(0);
            }
            BumpAndPersistLocked();
        }
    }

    /// <summary>최근 사용 색 1벌(정규화 hex, 최신순 상한 10개).</summary>
    public IReadOnlyList<string> RecentColors { get { lock (_lock) return _recentColors.ToArray(); } }

    /// <summary>고른 색을 맨 앞에 올린다(중복을 빼고, 상한 <see cref="RecentColorCap"/> 으로 잘라 영속).</summary>
    public void RememberRecentColor(string hex)
    {
        var canon = LanreraPalette.Canonical(hex);
        if (canon is null) return;
        lock (_lock)
        {
            // Removing before inserting moves an existing colour to the front instead of
            // duplicating it.
            _recentColors.Remove(canon);
            _recentColors.Insert(0, canon);
            if (_recentColors.Count > RecentColorCap) _recentColors.RemoveRange(RecentColorCap, _recentColors.Count - RecentColorCap);
            BumpAndPersistLocked();
        }
    }

    /// <summary>변경 1건 — 리비전을 올리고 영속한다. return = 저장까지 끝났나(false = 다음 저장에서 치른다).
    /// 알림(<see cref="ColorsChanged"/>)은 저장 결과가 어떻든 항상 간다(메모리 값은 바뀌었다).</summary>
    private bool BumpAndPersistLocked()
    {
        // Revision increases before the event fires, so subscribers comparing it see the new
        // value.
        Revision++;
        var persisted = Persist();
        // The event is raised while the lock is held and on the caller's thread. Handlers that
        // wait on another thread which takes this lock can deadlock.
        ColorsChanged?.Invoke(this, EventArgs.Empty);
        return persisted;
    }

    // ── 변환 ──

    /// <summary>COLORREF(BGR) → <c>#RRGGBB</c>.</summary>
    public static string HexFromColor(uint c) => ArgbColor.ToHex(c);
    /// <summary><c>#RRGGBB</c> → COLORREF(BGR).</summary>
    public static uint? ColorFromHex(string? raw) => ColorHex.FromHex(raw);

    private void Load()
    {
        try
        {
            var file = File_.Load();
            if (file is null) return;
            // Each map is rebuilt with a case-insensitive comparer, because the deserialised
            // dictionaries use the default comparer.
            _accountColors = new Dictionary<string, string>(file.Accounts, StringComparer.OrdinalIgnoreCase);
            _labelColors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (k, v) in file.Labels) _labelColors[k] = v;
            _accountAssigned = new HashSet<string>(file.Assigned, StringComparer.OrdinalIgnoreCase);
            // Saved lists go through the same canonicalise, dedupe and cap rules as the live
            // setters, so hand-edited or older files cannot break the caps.
            _recentColors = [.. file.Recent.Select(LanreraPalette.Canonical).Where(c => c != null).Select(c => c!).Distinct(StringComparer.Ordinal).Take(RecentColorCap)];
            _savedColors = [.. file.Saved.Select(LanreraPalette.Canonical).Where(c => c != null).Select(c => c!).Distinct(StringComparer.Ordinal).Take(SavedColorCap)];
            _labelRemote = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The null guard covers files that have no Remote section.
            foreach (var pair in file.Remote ?? []) _labelRemote[pair.Key] = pair.Value;
        }
        catch (Exception ex) { Log.Warning(ex, "[Colors] 색 파일 읽기 실패 — 빈 맵으로 시작 code={Code}", ex.GetType().Name); }
    }

    private GuardedJsonFile<Snapshot> File_ => _file ??= new GuardedJsonFile<Snapshot>(
        () => _path, "[Colors]", null, " — 빈 맵으로 시작(고른 색은 파일에 그대로)");

    /// <summary>복구된 파일 본을 메모리에 합친다 — 메모리에 이미 있는 값은 덮지 않고, 없는 키와 목록 항목만
    /// 상한 안에서 보탠다.</summary>
    private void MergeRecovered(Snapshot disk)
    {
        // TryAdd keeps values already in memory, so changes made this session win over the
        // recovered copy.
        foreach (var (key, value) in disk.Accounts) _accountColors.TryAdd(key, value);
        foreach (var (key, value) in disk.Labels) _labelColors.TryAdd(key, value);
        foreach (var key in disk.Assigned) _accountAssigned.Add(key);
        // Recovered entries are not canonicalised here and are appended after existing ones, up to
        // the cap.
        foreach (var hex in disk.Recent)
            if (!_recentColors.Contains(hex) && _recentColors.Count < RecentColorCap) _recentColors.Add(hex);
        foreach (var hex in disk.Saved)
            if (!_savedColors.Contains(hex) && _savedColors.Count < SavedColorCap) _savedColors.Add(hex);
        foreach (var (key, value) in disk.Remote ?? []) _labelRemote.TryAdd(key, value);
    }

    /// <returns>저장까지 끝났나 — <c>false</c> = 남은 파일은 직전 본이다(다음 변경의 저장에서 따라잡는다).
    /// 실패는 실패 코드가 바뀔 때만 기록하고, 실패 뒤 첫 성공에 회복을 1행 남긴다.</returns>
    private bool Persist()
    {
        try
        {
            Directory.CreateDirectory(_root);
            // The snapshot passes the live collections, not copies. This is safe only because
            // Persist runs under _lock.
            if (!File_.Save(() => new Snapshot { Accounts = _accountColors, Labels = _labelColors, Assigned = [.. _accountAssigned], Recent = [.. _recentColors], Saved = [.. _savedColors], Remote = _labelRemote }, MergeRecovered))
                return false;
            if (_lastPersistFailure is not null)
            {
                Log.Information("[Colors] 저장 회복 — 직전 실패 code={Code}", _lastPersistFailure);
                _lastPersistFailure = null;
            }
            return true;
        }
        catch (Exception ex)
        {
            var code = ex.GetType().Name;
            // Logs only when the exception type differs from the last failure, so a repeating
            // failure logs once and not on every change.
            if (!string.Equals(_lastPersistFailure, code, StringComparison.Ordinal))
                Log.Warning(ex, "[Colors] 저장 실패 code={Code} — 메모리 값은 유지(재시작하면 직전 저장본으로 돌아간다)", code);
            _lastPersistFailure = code;
            return false;
        }
    }

    /// <summary>보장 팔레트 — 라벨 색 표의 행 순서대로 뽑은 색. 계정 첫 봄 무작위 선정과 새 색칩 후보의 공급원.</summary>
    public static readonly string[] Palette = [.. LabelColorMap.Rows.Select(r => r.Lanrera)];

    /// <summary>팔레트 14색의 이름 키(<c>app.colorSwatch.*</c>): 색 목록의 칩 툴팁에 붙인다.</summary>
    public static readonly string[] PaletteNameKeys =
    [
        "app.colorSwatch.blue", "app.colorSwatch.indigo", "app.colorSwatch.purple", "app.colorSwatch.pink",
        "app.colorSwatch.red", "app.colorSwatch.orange", "app.colorSwatch.yellow", "app.colorSwatch.green",
        "app.colorSwatch.teal", "app.colorSwatch.sky", "app.colorSwatch.mint", "app.colorSwatch.brown",
        "app.colorSwatch.gray", "app.colorSwatch.graphite",
    ];

    /// <summary>최근 사용 색 상한.</summary>
    public const int RecentColorCap = 10;

    private const string GmailLabelKind = "|gmaillabel|";
    private const string MsCategoryKind = "|mscategory|";

    private sealed class Snapshot
    {
        public Dictionary<string, string> Accounts { get; set; } = [];
        public Dictionary<string, string> Labels { get; set; } = [];
        public List<string> Assigned { get; set; } = [];
        public List<string> Recent { get; set; } = [];
        public List<string> Saved { get; set; } = [];
        public Dictionary<string, string> Remote { get; set; } = [];
    }
}
