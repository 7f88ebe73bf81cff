namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Result of one LLM call: text (<see cref="OfText"/>), no text (<see cref="Empty"/>) or a failure
/// (<see cref="Failed"/>) that carries a reason token.
/// </summary>
public readonly struct LlmCallOutcome : IEquatable<LlmCallOutcome>
{
    public enum Kind { Text, Empty, Failed }

    /// <summary>
    /// Empty and Failed both carry an empty Text, so callers wanting the text need not check the
    /// kind first.
    /// </summary>
    public static readonly LlmCallOutcome Empty = new(Kind.Empty, string.Empty, null);

    private LlmCallOutcome(Kind which, string text, string? reason)
    {
        Which = which;
        Text = text;
        Reason = reason;
    }

    public Kind Which { get; }

    public string Text { get; }

    public string? Reason { get; }

    public static LlmCallOutcome OfText(string text) => new(Kind.Text, text, null);

    public static LlmCallOutcome Failed(string reason) => new(Kind.Failed, string.Empty, reason);

    /// <summary>The text for a text outcome; otherwise an empty string.</summary>
    public string TextOrEmpty => Which == Kind.Text ? Text : string.Empty;

    /// <summary>True when the call failed.</summary>
    public bool IsFailure => Which == Kind.Failed;

    /// <summary>The reason token for a failed outcome; otherwise null.</summary>
    public string? FailureReason => Which == Kind.Failed ? Reason : null;

    /// <summary>
    /// Reason takes part in equality, so two failures with different tokens are unequal; Empty
    /// equals a default-constructed value only if Text matches, and default has a null Text.
    /// </summary>
    public bool Equals(LlmCallOutcome other)
        => Which == other.Which
        && string.Equals(Text, other.Text, StringComparison.Ordinal)
        && string.Equals(Reason, other.Reason, StringComparison.Ordinal);

    public override bool Equals(object? obj) => obj is LlmCallOutcome other && Equals(other);

    /// <summary>
    /// Hash uses the same three fields as Equals, keeping equal values hashing alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine((int)Which, Text, Reason);
}
