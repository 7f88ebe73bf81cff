namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Counts of one node's iterations, from which the node's overall <see cref="Result"/> is derived.
/// </summary>
public struct NodeAggregate : IEquatable<NodeAggregate>
{
    public enum Outcome
    {
        Success,
        Partial,
        Failed,
    }

    /// <summary>
    /// Classifies the counters into Success / Partial / Failed.
    ///
    /// <para><b>Classification</b>:
    /// no success and any failure (<see cref="Failed"/> + <see cref="Abandoned"/>) or a set <see cref="Target"/> → <see cref="Outcome.Failed"/>;
    /// a success with no failure and full coverage → <see cref="Outcome.Success"/>;
    /// a success mixed with failure/abandon, or with an unmet <see cref="Target"/> → <see cref="Outcome.Partial"/>.
    /// Success+Failed is Partial — never Failed.</para>
    /// </summary>
    public readonly Outcome Result
    {
        get
        {
            // Abandoned counts as failure here, so abandoning the rest of a run with no successes
            // yields Failed.
            var failTotal = this.Failed + this.Abandoned;
            if (this.Succeeded == 0)
            {
                // With nothing succeeded, only an untouched aggregate (no target, no failures)
                // counts as Success; e.g. Target 3, all counts 0 gives Failed.
                return this.Target == 0 && failTotal == 0 ? Outcome.Success : Outcome.Failed;
            }

            if (failTotal > 0)
            {
                return Outcome.Partial;
            }

            // Example: Target 5, Succeeded 3, no failures gives Partial; Target 0, Succeeded 3
            // gives Success.
            return this.Target > 0 && this.Succeeded < this.Target ? Outcome.Partial : Outcome.Success;
        }
    }

    /// <summary>Whether the aggregate is in use for the node.</summary>
    public bool Engaged;

    /// <summary>Whether the aggregate has been closed.</summary>
    public bool Sealed;

    /// <summary>Declared success target (0 when none is set).</summary>
    public int Target;

    /// <summary>Number of attempts made.</summary>
    public int Attempted;

    public int Succeeded;

    public int Failed;

    /// <summary>
    /// Set by <see cref="AbandonRemaining"/>; never subtracted from <see cref="Target"/>.
    /// </summary>
    public int Abandoned;

    /// <summary>Optional cap/stop reason.</summary>
    public string? Reason;

    /// <summary>
    /// Counts the attempts not yet counted as succeeded or failed as <see cref="Abandoned"/>; the other counters are kept as they are.
    /// </summary>
    public void AbandonRemaining(string? reason)
    {
        // Only Succeeded and Failed count as already settled; previous Abandoned is not added, so
        // repeated calls do not stack.
        var counted = this.Succeeded + this.Failed;
        // Example: Target 10, Attempted 4, Succeeded 3, Failed 1 gives 10 - 4 = 6 abandoned. The
        // outer Max keeps the count from ever shrinking, and the inner Max(0, ...) stops it going
        // negative when counts exceed target and attempts.
        this.Abandoned = Math.Max(this.Abandoned, Math.Max(0, Math.Max(this.Target, this.Attempted) - counted));
        // The first non-empty reason wins; later calls never overwrite it.
        if (string.IsNullOrEmpty(this.Reason))
        {
            this.Reason = reason;
        }
    }

    /// <summary>
    /// Stable lowercase token for <see cref="Result"/> (not a display string).
    /// </summary>
    public static string OutcomeToken(Outcome o) => o switch
    {
        Outcome.Success => "success",
        Outcome.Partial => "partial",
        Outcome.Failed => "failed",
        _ => "success",
    };

    public readonly bool Equals(NodeAggregate other)
        => this.Engaged == other.Engaged
        && this.Sealed == other.Sealed
        && this.Target == other.Target
        && this.Attempted == other.Attempted
        && this.Succeeded == other.Succeeded
        && this.Failed == other.Failed
        && this.Abandoned == other.Abandoned
        && string.Equals(this.Reason, other.Reason, StringComparison.Ordinal);

    public override readonly bool Equals(object? obj) => obj is NodeAggregate other && this.Equals(other);

    /// <summary>
    /// Reason is left out of the hash but used in Equals; equal values still hash alike, so this
    /// stays consistent.
    /// </summary>
    public override readonly int GetHashCode()
        => HashCode.Combine(this.Engaged, this.Sealed, this.Target, this.Attempted, this.Succeeded, this.Failed, this.Abandoned);
}
