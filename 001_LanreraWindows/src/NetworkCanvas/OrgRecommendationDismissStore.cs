using System.IO;
using System.Security.Cryptography;
using System.Text;
using Lanrera.Windows.EmailControl;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.NetworkCanvas;

/// <summary>
/// 조직 추천에서 거절한 그루핑의 기억.
///
/// 계정별로, 멤버 묶음이 똑같은 추천만 다시 안 뜬다 — 멤버가 하나라도
/// 바뀌면(사람을 더하거나 빼면) 다른 추천이니 다시 뜬다. 멤버 일람의 해시를 키로 쓴다.
/// </summary>
public sealed class OrgRecommendationDismissStore
{
    static readonly Lazy<OrgRecommendationDismissStore> _lazy = new(() => new OrgRecommendationDismissStore());
    public static OrgRecommendationDismissStore Shared => _lazy.Value;

    readonly string _path = Path.Combine(AppDataFolder.Root, "network-org-dismissed.json");
    readonly object _gate = new();
    Dictionary<string, Dictionary<string, List<string>>> _byAccount = new(StringComparer.OrdinalIgnoreCase);
    GuardedJsonFile<Dictionary<string, Dictionary<string, List<string>>>>? _file;
    string? _dropOnMerge;

    OrgRecommendationDismissStore() => Load();

    /// <summary>멤버 이메일 묶음 → 해시 — 멤버가 같으면(순서·대소문자 무관) 같은 키.</summary>
    public static string MemberHash(IEnumerable<string> emails)
    {
        // Blank or whitespace-only emails are dropped and the rest are sorted ordinally, so the
        // same set of members in any order or letter case gives the same key.
        var norm = string.Join(",", emails
            .Select(e => (e ?? string.Empty).Trim().ToLowerInvariant())
            .Where(e => e.Length > 0)
            .OrderBy(e => e, StringComparer.Ordinal));
        using var sha1 = SHA1.Create();
        var hex = string.Concat(sha1.ComputeHash(Encoding.UTF8.GetBytes(norm)).Select(b => b.ToString("x2")));
        // The key is "org-" plus the first 12 hex characters of the SHA-1 digest, which is 48
        // bits. Two different sets that share those bits would count as the same dismissal.
        return "org-" + hex[..12];
    }

    /// <summary>거절 — 저장(멤버 일람 + 계정).</summary>
    public void Remember(string account, IReadOnlyList<string> memberEmails)
    {
        var key = (account ?? string.Empty).Trim().ToLowerInvariant();
        if (key.Length == 0) return;
        // This normalizes the members the same way MemberHash does, so the stored list is already
        // lowercased and sorted. Because members is already clean, MemberHash gets the same result
        // when it runs again.
        var members = memberEmails
            .Select(e => (e ?? string.Empty).Trim().ToLowerInvariant())
            .Where(e => e.Length > 0)
            .OrderBy(e => e, StringComparer.Ordinal)
            .ToList();
        // An empty member set is never remembered, so the hash of the empty string never becomes a
        // key.
        if (members.Count == 0) return;
        var h = MemberHash(members);
        lock (_gate)
        {
            if (!_byAccount.TryGetValue(key, out var perAcct))
            {
                perAcct = new Dictionary<string, List<string>>(StringComparer.Ordinal);
                _byAccount[key] = perAcct;
            }
            // A repeated dismissal of the same set returns before Save, so it does not rewrite the
            // file.
            if (perAcct.ContainsKey(h)) return;
            perAcct[h] = members;
            Save();
        }
    }

    /// <summary>계정의 거절된 그루핑 — 멤버 일람들(각 그루핑이 하나의 일람).</summary>
    public IReadOnlyList<IReadOnlyList<string>> DismissedMemberSets(string account)
    {
        var key = (account ?? string.Empty).Trim().ToLowerInvariant();
        if (key.Length == 0) return Array.Empty<IReadOnlyList<string>>();
        lock (_gate)
            return !_byAccount.TryGetValue(key, out var perAcct)
                ? Array.Empty<IReadOnlyList<string>>()
                : perAcct.Values.Select(v => (IReadOnlyList<string>)v.ToList()).ToList();
    }

    public void Clear(string account)
    {
        var key = (account ?? string.Empty).Trim().ToLowerInvariant();
        if (key.Length == 0) return;
        lock (_gate)
            if (_byAccount.Remove(key))
            {
                _dropOnMerge = key;
                Save();
                _dropOnMerge = null;
            }
    }

    public void ClearAll()
    {
        lock (_gate)
        {
            _byAccount.Clear();
            // This deletes the file instead of calling Save. A Save would merge the disk contents
            // back into the empty map and bring the cleared entries back.
            try { if (File.Exists(_path)) File.Delete(_path); } catch { /* best effort */ }
        }
    }

    void Load()
    {
        // 손상된 파일을 빈 목록으로 흡수해 가동을 막지 않는다.
        try
        {
            var d = File_.Load();
            if (d != null)
                _byAccount = new Dictionary<string, Dictionary<string, List<string>>>(d, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            Log.Warning("[OrgRecommendation] 거절 기록 담기 실패 — 빈 목록으로 시작 code={Code}", ex.GetType().Name);
        }
    }

    GuardedJsonFile<Dictionary<string, Dictionary<string, List<string>>>> File_
        => _file ??= new GuardedJsonFile<Dictionary<string, Dictionary<string, List<string>>>>(
            () => _path, "[OrgRecommendation]", null, " — 거절한 추천이 다시 뜰 수 있다");

    /// <summary>디스크 것 → live(_byAccount)로 누락만 회수 — multi-writer 머지.
    /// 계정 항목이 없거나 멤버 목록 누락을 채우나니, 이미 적힌 결정은 덮지 않는다.</summary>
    void MergeRecovered(Dictionary<string, Dictionary<string, List<string>>> disk)
    {
        foreach (var (acct, perAcct) in disk)
        {
            if (string.Equals(acct, _dropOnMerge, StringComparison.OrdinalIgnoreCase)) continue;
            if (!_byAccount.TryGetValue(acct, out var livePer))
            {
                // This adopts the disk map directly for an account that is not held in memory yet.
                _byAccount[acct] = perAcct;
                continue;
            }
            foreach (var (hash, members) in perAcct)
            {
                if (!livePer.TryGetValue(hash, out var liveMembers))
                    livePer[hash] = members;
                else
                    foreach (var m in members)
                        if (!liveMembers.Contains(m)) liveMembers.Add(m);
            }
        }
    }

    void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // MergeRecovered runs inside Save, under the lock held by the caller. It can add
            // entries that another writer left on disk; during a Clear of one account, that
            // account is skipped so it is not brought back from the file.
            File_.Save(() => _byAccount, MergeRecovered);
        }
        catch (Exception ex)
        {
            Log.Warning("[OrgRecommendation] 거절 기록 저장 실패 — 세션 동작은 유지 code={Code}", ex.GetType().Name);
        }
    }
}
