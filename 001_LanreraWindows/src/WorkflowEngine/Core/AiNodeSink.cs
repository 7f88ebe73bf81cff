using System.Collections.Generic;
using System.Threading;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>한 AI 단계에서 일어난 호출과 실패를 모으는 자리. 대표 실패 하나를
/// <see cref="Describe"/>로 한 줄에 적는다.</summary>
public sealed class AiNodeSink
{
    /// <summary>기록한 AI 호출 수.</summary>
    public int Calls { get; private set; }
    /// <summary>기록한 실패 수.</summary>
    public int Failures { get; private set; }
    /// <summary>대표 실패의 기능 식별자.</summary>
    public string? Feature { get; private set; }
    /// <summary>대표 실패의 판정 분류.</summary>
    public string? Outcome { get; private set; }
    /// <summary>대표 실패의 원인 값.</summary>
    public string? Cause { get; private set; }
    /// <summary>대표 실패가 어긴 규칙.</summary>
    public string? Rule { get; private set; }

    /// <summary>실패를 적은 항목이 있는지.</summary>
    public bool HasFailure { get { lock (_gate) return Outcome is not null; } }

    /// <summary>아직 끝나지 않은 AI 요청 수.</summary>
    public int InFlight => Volatile.Read(ref _inFlight);
    /// <summary>
    /// Changed only through Interlocked and read through Volatile, so it stays outside the lock
    /// that guards the other fields.
    /// </summary>
    private int _inFlight;

    internal void OnCall(string feature, string outcome, string? cause)
    {
        lock (_gate)
        {
            Calls++;
            // Every call is counted, but only failing outcomes can become the representative
            // failure.
            if (!AiOutcome.IsFailure(outcome)) return;
            Failures++;
            if (AiOutcome.IsCheckReported(outcome))
            {
                // 규칙이 있는 응답이면 뒤따를 검사 실패와 짝지어 한 건으로 센다.
                var rule = AiOutcome.RuleOf(outcome, feature);
                // A check-reported outcome with a known rule is parked until its check failure
                // arrives, so the pair counts once in Failures.
                if (rule is not null)
                {
                    _awaitingCheck.Add((feature, rule));
                    // A rule violation becomes the representative only while no call failure has
                    // been recorded.
                    if (!_callFailed)
                    {
                        Feature = feature;
                        Outcome = outcome;
                        Cause = cause;
                        Rule = rule;
                    }
                    return;
                }
            }
            // Outcomes not reported through a check, or with no rule, are call failures; they
            // replace any earlier representative and lock out later rule violations.
            _callFailed = true;
            Feature = feature;
            Outcome = outcome;
            Cause = cause;
            Rule = null;
        }
    }

    private readonly object _gate = new();
    private readonly List<(string Feature, string Rule)> _awaitingCheck = [];
    // 호출 실패가 한 번이라도 있으면 규칙 위반은 그 기록을 덮지 않는다.
    private bool _callFailed;

    /// <summary>규칙 검사가 실패했다. 앞선 호출 실패와 짝이 맞으면 한 건으로 센다.</summary>
    internal void OnCheckFailed(string feature, string rule, string? cause)
    {
        lock (_gate)
        {
            int i = _awaitingCheck.FindIndex(p => p.Feature == feature && p.Rule == rule);
            // A matching parked entry was already counted in OnCall, so Failures is not raised
            // again and the entry is used once.
            if (i >= 0)
            {
                _awaitingCheck.RemoveAt(i);
                if (!_callFailed) { Feature = feature; Outcome = AiOutcome.OfRule(rule); Cause = cause; Rule = rule; }
                return;
            }
            // A check failure without a parked call is a new failure of its own.
            Failures++;
            if (_callFailed) return;
            Feature = feature;
            Outcome = AiOutcome.OfRule(rule);
            Cause = cause;
            Rule = rule;
        }
    }

    internal void Enter() => Interlocked.Increment(ref _inFlight);

    internal void Exit() => Interlocked.Decrement(ref _inFlight);

    /// <summary>대표 실패를 적은 한 줄. 실패가 없으면 빈 문자열이다.</summary>
    public string Describe()
    {
        // The representative fields are read under the same lock that writes them, so the line
        // never mixes two failures.
        lock (_gate)
            return Outcome is null
                ? string.Empty
                : $"AI {Feature ?? "-"} {Outcome} cause={Cause ?? "-"}" + (Rule is null ? string.Empty : " rule=" + Rule);
    }
}
