/*
 * Keeps the same ledger contract in a case-insensitive set guarded by one lock, so marks last only
 * for the life of the process.
 */
namespace Lanrera.Windows.AiProposal.Services;

/// <summary>
/// 요약 백필을 마친 계정을 이 실행 동안만 기억하는 장부 — 재시작하면 다시 확인한다.
/// </summary>
public sealed class InMemoryAiBackfillLedger : IAiBackfillLedger
{
    private readonly HashSet<string> _marked = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();

    public IReadOnlyCollection<string> Load(IReadOnlyList<string> knownAccounts)
    {
        // Returns the caller's strings whose trimmed form is marked, in the caller's order.
        lock (_lock) return knownAccounts.Where(a => _marked.Contains(a.Trim())).ToList();
    }

    public void Mark(string account)
    {
        if (string.IsNullOrWhiteSpace(account)) return;
        // Blank names are ignored, and the set holds one entry for names that differ only in case.
        lock (_lock) _marked.Add(account.Trim());
    }

    public void Unmark(IEnumerable<string> accounts)
    {
        lock (_lock)
            foreach (var a in accounts)
                if (!string.IsNullOrWhiteSpace(a)) _marked.Remove(a.Trim());
    }
}
