namespace Lanrera.Windows.NetworkCanvas;

/// <summary>One placement decision: what is placed, on which basis, and why.</summary>
/// <param name="Ref">The contact's DataId, or the company's organisation number.</param>
/// <param name="OrgName">The organisation's name.</param>
/// <param name="Basis">The rule that routed it there.</param>
/// <param name="Why">The rule, in words — shown to the analyst.</param>
public sealed record PlacedLane(string Ref, string OrgName, string Basis, string? Why = null);
