using System.IO;
using System.Text.Json;
using Lanrera.Windows.Core;
using Lanrera.Windows.EmailControl;
using Serilog;

namespace Lanrera.Windows.Manager.Auth;

/// <summary>
/// 계정별 재연결 필요 표식 저장소.
/// 표식은 활성 계정의 데이터 폴더(`accounts-reauth.json`)에 저장되고, 계정이 바뀌면
/// 새 계정의 파일을 다시 읽는다.
/// </summary>
public sealed class AccountReauthRegistry
{
    private const string FileName = "accounts-reauth.json";

    /// <summary>테스트 전용 인스턴스 — 디스크에 쓰지 않는다.</summary>
    private readonly bool _ephemeral;

    public static readonly AccountReauthRegistry Shared = new();

    /// <summary>
    /// 재연결 필요 상태가 바뀔 때 발생한다 (두 번째 인자 true: 표식 생김, false: 표식 제거).
    /// 첫 번째 인자가 null 이면 특정 계정이 아닌 전체 갱신 신호다.
    /// </summary>
    public event Action<string, bool>? Changed;
    private readonly object _lock = new();
    // Mark()/Clear()/ClearAll() 가 바꾸는 표식 집합의 캐시본.
    private readonly HashSet<string> _marked = new(StringComparer.OrdinalIgnoreCase);
    // Clear() 가 지금 제거 중인 주소 — 저장 중 디스크 병합에서 제외한다.
    private string? _clearing;
    private string StorePath = string.Empty;

    /// <summary>
    /// The shared instance loads the active account's file here and reloads on every account
    /// switch; test instances skip both, so StorePath stays empty and Persist and ClearAll never
    /// touch disk.
    /// </summary>
    private AccountReauthRegistry(bool ephemeral = false)
    {
        _ephemeral = ephemeral;
        if (ephemeral) return;
        StorePath = AccountDataFolder.PathFor(FileName);
        Load();
        AccountDataFolder.Subscribe<AccountReauthRegistry>(this, static s =>
        {
            s.ReloadForAccount();
        });
    }

    /// <summary>
    /// 현재 활성 계정의 재연결 필요 표식을 버리고 새 계정의 파일에서 다시 읽는다.
    /// 읽은 뒤 전체 갱신 신호(null)로 Changed 를 발생시킨다.
    /// </summary>
    private void ReloadForAccount()
    {
        lock (_lock)
        {
            // Clearing before Load keeps marks from the previous account out of the new account's
            // set, because Load only adds entries.
            _marked.Clear();
            StorePath = AccountDataFolder.PathFor(FileName);
            Load();
        }

        // Raised outside the lock so that subscribers which call back into IsMarked or
        // MarkedEmails cannot deadlock; the null email tells them to re-read everything.
        Changed?.Invoke(null, false);
    }

    /// <summary>
    /// 테스트 전용 — 디스크에 아무것도 쓰지 않는 인스턴스를 만든다. 운영 코드는 절대
    /// 호출하지 않는다.
    /// </summary>
    internal static AccountReauthRegistry CreateEphemeralForTests() => new(ephemeral: true);

    private static string Normalize(string email) => email.Trim().ToLowerInvariant();

    /// <summary>
    /// 해당 계정이 재연결이 필요하다는 표식을 단다. 이미 표식이 있으면 아무것도
    /// 바꾸지 않는다. <paramref name="reason"/> 은 저장하지 않는다.
    /// 반환값: 새로 표식이 생겼으면 true, 이미 있었으면 false.
    /// </summary>
    public bool Mark(string email, string reason)
    {
        if (string.IsNullOrWhiteSpace(email)) return false;
        var normalized = Normalize(email);
        // A whitespace-only address trims to empty, but the check above already rejects it; this
        // guard only matters if Normalize changes.
        if (normalized.Length == 0) return false;
        bool added;
        lock (_lock)
        {
            added = _marked.Add(normalized);
            // The file is written only when the set actually changed, so repeating Mark for the
            // same address costs no disk write and raises no event.
            if (added) Persist();
        }

        if (added) Changed?.Invoke(normalized, true);
        return added;
    }

    /// <summary>
    /// 해당 계정의 재연결 필요 표식을 제거한다. 표식이 없으면 no-op.
    /// </summary>
    public void Clear(string email)
    {
        if (string.IsNullOrWhiteSpace(email)) return;
        var normalized = Normalize(email);
        if (normalized.Length == 0) return;
        bool removed;
        lock (_lock)
        {
            removed = _marked.Remove(normalized);
            if (removed)
            {
                _clearing = normalized;
                Persist();
                _clearing = null;
            }
        }

        if (removed) Changed?.Invoke(normalized, false);
    }

    /// <summary>
    /// 해당 계정이 재연결 필요 상태로 표식 돼 있는지. 읽기 전용이므로 Changed 를 발생시키지
    /// 않는다. 빈 주소는 false.
    /// </summary>
    public bool IsMarked(string email)
    {
        if (string.IsNullOrWhiteSpace(email)) return false;
        var normalized = Normalize(email);
        if (normalized.Length == 0) return false;
        // Reads only the in-memory set and never the file, so marks written by another process
        // stay unseen until the next account reload.
        lock (_lock) return _marked.Contains(normalized);
    }

    /// <summary>현재 표식이 남아 있는 계정들의 스냅샷.</summary>
    public IReadOnlyCollection<string> MarkedEmails
    {
        // A copy made under the lock, so callers can enumerate it while other threads mark or
        // clear.
        get { lock (_lock) return _marked.ToArray(); }
    }

    /// <summary>
    /// 모든 표식을 지우고 디스크 파일을 삭제한다. 표식이 하나라도 있었을 때만
    /// 전체 갱신 신호(null)로 Changed 를 발생시킨다.
    /// </summary>
    public void ClearAll()
    {
        bool changed;
        lock (_lock)
        {
            // The count is taken before clearing, so a ClearAll on an already empty registry
            // raises no event, even though it still deletes the file.
            changed = _marked.Count > 0;
            _marked.Clear();
            if (!_ephemeral)
            {
                try
                {
                    if (File.Exists(StorePath))
                        File.Delete(StorePath);
                }
                catch { /* 이 저장소는 best-effort — 실패해도 로그아웃을 막지 않는다 */ }
            }
        }

        if (changed) Changed?.Invoke(null, false);
    }

    // MARK: - Disk

    private void Load()
    {
        try
        {
            var root = File_.Load();
            if (root == null) return;
            // Entries are normalized on load as well, so a hand-edited or older file with
            // mixed-case addresses still matches IsMarked.
            foreach (var email in root)
                if (!string.IsNullOrWhiteSpace(email))
                    _marked.Add(Normalize(email));
        }
        // best-effort 유지(로드 실패해도 표식만 모른다는 뜻)
        catch (Exception ex) { Log.Debug("[ReauthRegistry] 표식 담기 실패 — 빈 상태 code={Code}", ex.GetType().Name); }
    }

    /// <summary>
    /// The path is read through a lambda, so after an account switch the same file object writes to
    /// the new account's path.
    /// </summary>
    private GuardedJsonFile<List<string>> File_ => _file ??= new GuardedJsonFile<List<string>>(
        () => StorePath, "[ReauthRegistry]", null,
        " — 재연결 알림이 다음 실패 때까지 안 보일 수 있다");
    private GuardedJsonFile<List<string>>? _file;

    /// <summary>
    /// GuardedJsonFile.Save 로 저장한다 — 디스크에 있던 표식을 메모리 집합(_marked)에
    /// 합친 뒤 쓴다.
    /// </summary>
    private void Persist()
    {
        if (_ephemeral) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
            // The merge callback adds addresses found on disk back into the set. A mark made
            // elsewhere survives this save, while the address being removed by Clear is skipped so
            // it does not come back from the disk copy.
            File_.Save(() => _marked.ToList(), disk =>
            {
                foreach (var email in disk)
                    if (!string.IsNullOrWhiteSpace(email) && Normalize(email) != _clearing)
                        _marked.Add(Normalize(email));
            });
        }
        catch (Exception ex) { Log.Warning("[ReauthRegistry] 표식 저장 실패 code={Code}", ex.GetType().Name); }
    }
}
