using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lanrera.Windows.AiProposal.Services;

/// <summary>
/// 제안 이력 저장소 — 메모리 내 목록에 보관한다.
/// </summary>
public sealed class ProposalStore
{
    /// <summary>이력 목록 — lock(_history) 안에서만 접근, 외부 노출 금지.</summary>
    private readonly List<Models.AiProposal> _history = new();

    /// <summary>
    /// Returns an already completed task; the token is not checked, so a cancelled caller still
    /// gets the item appended.
    /// </summary>
    public Task AppendAsync(Models.AiProposal p, CancellationToken ct = default)
    {
        lock (_history) { _history.Add(p); }
        return Task.CompletedTask;
    }

    /// <summary>CreatedAt >= cutoff 인 이력만 반환.</summary>
    public IReadOnlyList<Models.AiProposal> RecentSince(DateTimeOffset cutoff)
    {
        // FindAll copies the matches under the lock, so callers can enumerate the result while
        // other threads keep appending.
        lock (_history)
            return _history.FindAll(p => p.CreatedAt >= cutoff);
    }
}
