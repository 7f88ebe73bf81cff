/*
 * Stores the set of accounts whose summary backfill is done as a JSON list of strings in a file
 * under the account data folder, read and written through GuardedJsonFile. Every load and update
 * runs under one lock. Accounts are trimmed and compared without regard to case. Load returns only
 * those of the caller's known accounts that are marked, so stale entries in the file are never
 * returned.
 */
using Lanrera.Windows.Core;
using Lanrera.Windows.EmailControl;

namespace Lanrera.Windows.AiProposal.Services;

/// <summary>
/// 요약 백필을 마친 계정을 계정 데이터 폴더의 JSON 파일에 적어 두는 장부 — 재시작해도 다시 백필하지 않는다.
/// </summary>
public sealed class FileAiBackfillLedger : IAiBackfillLedger
{
    private const string FileName = "ai_backfill_ledger.json";

    private readonly GuardedJsonFile<List<string>> _file;
    private readonly object _lock = new();

    public FileAiBackfillLedger(AppPaths paths)
    {
        _file = new GuardedJsonFile<List<string>>(
            () => AccountDataFolder.PathUnder(paths.RootDir, FileName), "[AiBackfillLedger] 백필 장부");
    }

    public IReadOnlyCollection<string> Load(IReadOnlyList<string> knownAccounts)
    {
        List<string> marked;
        // A null load result is treated as an empty ledger.
        lock (_lock) marked = _file.Load() ?? new List<string>();
        var set = new HashSet<string>(marked, StringComparer.OrdinalIgnoreCase);
        // Returns the caller's own strings, untrimmed and in the caller's order. For example,
        // known [" A@x ", "b@y"] with file ["a@x"] gives [" A@x "].
        return knownAccounts.Where(a => set.Contains(a.Trim())).ToList();
    }

    public void Mark(string account)
    {
        if (string.IsNullOrWhiteSpace(account)) return;
        var key = account.Trim();
        lock (_lock)
            _file.Update(() => new List<string>(), list =>
            {
                if (list.Contains(key, StringComparer.OrdinalIgnoreCase)) return false;
                list.Add(key);
                return true;
            });
    }

    public void Unmark(IEnumerable<string> accounts)
    {
        // Blank names are dropped and the rest trimmed. If nothing is left, the update is skipped.
        var gone = new HashSet<string>(accounts.Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim()),
            StringComparer.OrdinalIgnoreCase);
        if (gone.Count == 0) return;
        lock (_lock)
            _file.Update(() => new List<string>(), list => list.RemoveAll(gone.Contains) > 0);
    }
}
