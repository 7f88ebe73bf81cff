using System;
using System.Collections.Concurrent;

namespace Lanrera.Windows.Imap.Sync;

/// <summary><see cref="SyncSkipStreak.Skip"/> 한 번의 판정. <see cref="IsTransition"/> 는 새로 세기 시작했을 때(첫 넘김 또는
/// 이유가 바뀐 때) 참이고, <see cref="PreviousReason"/> 는 이유가 바뀐 경우 직전 이유를 담는다.</summary>
public readonly record struct SkipNote(bool IsTransition, int Count, string? PreviousReason);

/// <summary>사이클 넘김 경로의 기차 — 「같은 이유 몇 번째」를 키 단위로 센다.</summary>
/// <remarks>
/// 스레드 안전: <c>ConcurrentDictionary</c> 의 <c>AddOrUpdate</c> 로 원자 교체한다.
/// </remarks>
public sealed class SyncSkipStreak
{
    /// <summary>
    /// Keys match ignoring case, but reasons are compared ordinally, so "Busy" and "busy" count as
    /// different reasons.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Reason, int Count)> _streaks =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>한 번의 넘김을 센다 — 이유가 바뀌면 그 자리에서 새로 세고(전이), 같으면 잇는다.</summary>
    /// <param name="key">키(대소문자 무시).</param>
    public SkipNote Skip(string key, string reason)
    {
        reason = string.IsNullOrWhiteSpace(reason) ? "unknown" : reason;
        string? previous = null;
        var transition = false;
        // A null key maps to the empty key. Under contention the delegates may run more than once,
        // so each one sets both transition and previous fully and the last run wins.
        var updated = _streaks.AddOrUpdate(key ?? string.Empty,
            _ => { transition = true; return (reason, 1); },
            (_, cur) =>
            {
                if (string.Equals(cur.Reason, reason, StringComparison.Ordinal))
                {
                    transition = false;
                    previous = null;                 // 동일 이유 — 끊김이 아니라 잇기
                    return (cur.Reason, cur.Count + 1);
                }
                transition = true;
                previous = cur.Reason;
                return (reason, 1); // 이유가 바뀜 — 전이, 새로 센다
            });
        return new SkipNote(transition, updated.Count, previous);
    }

    /// <summary>쥐고 있던 기차를 떼어 내며 그 횟수와 이유를 돌려준다(없으면 0과 null).</summary>
    public int Recover(string key, out string? reason)
    {
        // After removal the next Skip for this key starts again at 1 as a transition.
        if (_streaks.TryRemove(key ?? string.Empty, out var entry))
        { reason = entry.Reason; return entry.Count; }
        reason = null;
        return 0;
    }

    /// <summary>진단 읽기 — 지금 잇는 기차(없으면 null). 읽기만 한다.</summary>
    public (string Reason, int Count)? Current(string key)
        => _streaks.TryGetValue(key ?? string.Empty, out var entry) ? entry : null;
}
