using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Pure decision/state math for the repeat/loop node.
///
/// <para>This helper handles only the user-facing loop semantics: what counts as one
/// iteration, when to exit, and the safety cap. It has no dependencies, so it can be
/// unit-tested without standing up a repository.</para>
/// </summary>
public static class LoopStateTool
{
    /// <summary>Default safety cap on total iterations. Big enough for any real workflow; small
    /// enough to stop a runaway loop before it eats CPU/memory. Callers can pass a lower cap for
    /// tests or a higher one for known-large data sources.</summary>
    public const int DefaultMaxIterations = 1_000;

    /// <summary>
    /// Decide whether the loop should continue after the current iteration finished. Returns
    /// the decision plus the next index — <c>iterationIndex+1</c> for <see cref="Decision.Repeat"/>,
    /// undefined for <see cref="Decision.Exit"/>.
    /// </summary>
    /// <param name="iterationIndex">0-based index of the iteration that just ran.</param>
    /// <param name="kind">Count: caller passes <paramref name="targetCount"/>. Condition: caller already evaluated the filter against the fresh columns and passes <paramref name="conditionMet"/>.</param>
    /// <param name="targetCount">Required for <see cref="FilterRepeatKind.Count"/>: total number of iterations to run (e.g. 5 → indices 0..4).</param>
    /// <param name="conditionMet">Required for <see cref="FilterRepeatKind.Condition"/>: result of evaluating the Source's filter against the just-refreshed columns.</param>
    /// <param name="maxIterations">Optional safety cap; defaults to <see cref="DefaultMaxIterations"/>.</param>
    public static Decision Decide(
        int iterationIndex,
        FilterRepeatKind kind,
        int targetCount = 0,
        bool conditionMet = false,
        int? maxIterations = null)
    {
        // Caps below 1 are raised to 1, so a zero or negative cap still allows the first iteration
        // and then exits.
        int cap = Math.Max(1, maxIterations ?? DefaultMaxIterations);
        int nextIndex = iterationIndex + 1;

        // The cap takes priority over kind: with the default 1000, index 999 always exits even if
        // the count or condition asks for more.
        if (nextIndex >= cap)
            return Decision.Exit;

        return kind switch
        {
            FilterRepeatKind.Count when nextIndex < Math.Max(0, targetCount) => Decision.Repeat(nextIndex),
            FilterRepeatKind.Count => Decision.Exit,
            _ when conditionMet => Decision.Repeat(nextIndex),
            _ => Decision.Exit,
        };
    }

    /// <summary>What the executor should do after one iteration: keep looping, or stop.</summary>
    public readonly record struct Decision
    {
        /// <summary>True means the Repeat fan-out should fire one more sub-job (next iteration index).</summary>
        public bool ShouldRepeat { get; }

        /// <summary>The next iteration's 0-based index, valid only when <see cref="ShouldRepeat"/> is true.</summary>
        public int NextIndex { get; }

        private Decision(bool shouldRepeat, int nextIndex)
        {
            ShouldRepeat = shouldRepeat;
            NextIndex = nextIndex;
        }

        public static Decision Repeat(int nextIndex) => new(true, nextIndex);
        /// <summary>
        /// Exit always carries index 0, so NextIndex must not be read unless ShouldRepeat is true.
        /// </summary>
        public static Decision Exit => new(false, 0);
    }
}
