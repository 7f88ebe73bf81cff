using Lanrera.Windows.Core;
using Lanrera.Windows.EmailControl;
using Serilog;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Lanrera.Windows.NetworkCanvas;

/// <summary>
/// 대기열의 한 건.
/// </summary>
/// <param name="OrgId">조직 id — 같은 계정의 대기열에서 유일 키.</param>
/// <param name="Name">삭제 시점 조직 이름.</param>
public readonly record struct PendingOrgDelete(string OrgId, string Name);

/// <summary>
/// 조직 삭제 자동 재시도 대기열.
/// 사용자가 삭제했는데 서버 통지가 실패하면 이 대기열이 그 조직을 잡고 있다가
/// 다음 로그인에 다시 시도하게 한다. 계정별로 보관한다.
/// </summary>
public sealed class PendingOrgDeleteStore
{
    private const string FileName = "network-org-pending-delete.json";

    static readonly Lazy<PendingOrgDeleteStore> _lazy = new(() => new PendingOrgDeleteStore());
    public static PendingOrgDeleteStore Shared => _lazy.Value;

    private string _path;
    private readonly object _gate = new();
    private Dictionary<string, Dictionary<string, string>> _byAccount =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly GuardedJsonFile<Dictionary<string, Dictionary<string, string>>> _file;
    // 이번 저장 전에 Forget 된 계정+조직 — 디스크 머지에서 되살리지 않는다.
    private readonly HashSet<string> _forgotten = new(StringComparer.OrdinalIgnoreCase);

    static string ForgetKey(string account, string orgId) => account + "\n" + orgId;

    PendingOrgDeleteStore()
    {
        // The path is resolved per account folder, so each account folder has its own queue file.
        _path = AccountDataFolder.PathFor(FileName);
        _file = NewFile();
        Load();
        // 계정 전환 시 경로를 다시 잡고 다시 읽는다.
        AccountDataFolder.Subscribe(this, s => s.ReloadForAccount());
    }

    void ReloadForAccount()
    {
        lock (_gate)
        {
            // The path is switched and the queue reloaded under the lock, so Remember and Forget
            // never write one account's map to another account's file.
            _path = AccountDataFolder.PathFor(FileName);
            Load();
        }
    }

    /// <summary>테스트용 — 경로를 고정.</summary>
    internal PendingOrgDeleteStore(string path)
    {
        _path = path;
        _file = NewFile();
        Load();
    }

    GuardedJsonFile<Dictionary<string, Dictionary<string, string>>> NewFile() =>
        new(() => _path, "[조직삭제] 대기열", null, " — 빈 대기열로 시작(그 안의 재시도를 놓친다)");

    /// <summary>서버 통지 실패 — 다음 로그인에 재시도하라고 적는다(멱등: 같은 조직 id 겹침 방지).</summary>
    public void Remember(string account, string orgId, string name)
    {
        if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(orgId)) return;
        lock (_gate)
        {
            if (!_byAccount.TryGetValue(account, out var byOrg))
                _byAccount[account] = byOrg = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The last name wins. A repeat Remember for the same org id overwrites the name and
            // does not add a second entry.
            byOrg[orgId] = name ?? string.Empty;
            Save();
        }
        // This logs outside the lock. It runs even when Save failed, because Save swallows its
        // errors.
        Log.Warning("[조직삭제] 서버 통지 실패 — 대기열에 적음 org={Org} (다음 로그인에 재시도)", orgId);
    }

    /// <summary>서버 통지 성공 — 대기열에서 뺀다.</summary>
    public void Forget(string account, string orgId)
    {
        if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(orgId)) return;
        lock (_gate)
        {
            if (!_byAccount.TryGetValue(account, out var byOrg)) return;
            if (!byOrg.Remove(orgId)) return;
            _forgotten.Add(ForgetKey(account, orgId));
            // An account whose queue empties is removed entirely, so Pending returns the shared
            // empty array and not an empty list.
            if (byOrg.Count == 0) _byAccount.Remove(account);
            Save();
        }
    }

    public IReadOnlyList<PendingOrgDelete> Pending(string account)
    {
        if (string.IsNullOrWhiteSpace(account))
            return Array.Empty<PendingOrgDelete>();
        lock (_gate)
        {
            if (!_byAccount.TryGetValue(account, out var byOrg))
                return Array.Empty<PendingOrgDelete>();
            // This takes a snapshot. Callers can call Forget while they iterate without changing
            // the list they hold.
            return byOrg.Select(kv => new PendingOrgDelete(kv.Key, kv.Value)).ToList();
        }
    }

    /// <summary>
    /// This builds a full snapshot only to count it.
    /// </summary>
    public int Count(string account) => Pending(account).Count;

    void Load()
    {
        var loaded = _file.Load();
        _byAccount = loaded != null
            ? new Dictionary<string, Dictionary<string, string>>(
                loaded, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
    }

    void Save()
    {
        try
        {
            if (_file.Save(() => _byAccount, disk =>
            {
                // 디스크 것 → live(_byAccount)로 누락만 회수 — multi-writer 머지.
                // 디스크에만 있는 재시도 대기는 live에 없을 때만 회수한다.
                foreach (var (acct, byOrg) in disk)
                {
                    foreach (var (orgId, name) in byOrg)
                    {
                        if (_forgotten.Contains(ForgetKey(acct, orgId))) continue;
                        if (!_byAccount.TryGetValue(acct, out var liveByOrg))
                            _byAccount[acct] = liveByOrg = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        liveByOrg.TryAdd(orgId, name);
                    }
                }
            }))
                _forgotten.Clear();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[조직삭제] 대기열 쓰기 실패 — 이 삭제는 재시도되지 않는다");
        }
    }
}
