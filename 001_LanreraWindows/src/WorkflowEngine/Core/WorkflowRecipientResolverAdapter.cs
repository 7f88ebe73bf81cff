using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.WorkflowEngine.Executors;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 수신자 이름 → 이메일 해석을 호출부가 주입한 콜백에 위임하는 어댑터 — 해석 규칙은 콜백 쪽에 있어
/// 그쪽만 바뀌어도 자동 일치한다.
/// </summary>
public sealed class WorkflowRecipientResolverAdapter : IRecipientResolver
{
    /// <summary>
    /// Every call is forwarded straight to this callback, so its handling of empty or unknown names
    /// is all that applies.
    /// </summary>
    private readonly Func<IReadOnlyList<string>, CancellationToken, Task<IReadOnlyList<RecipientSuggestion>>> _resolve;

    public WorkflowRecipientResolverAdapter(
        Func<IReadOnlyList<string>, CancellationToken, Task<IReadOnlyList<RecipientSuggestion>>> resolve)
    {
        _resolve = resolve;
    }

    public Task<IReadOnlyList<RecipientSuggestion>> ResolveNamesAsync(
        IReadOnlyList<string> names, CancellationToken ct = default)
        => _resolve(names, ct);
}
