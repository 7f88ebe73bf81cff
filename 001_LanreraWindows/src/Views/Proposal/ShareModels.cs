namespace Lanrera.Windows.Views.Proposal;

/// <summary>A proposed special recipient — an address plus an optional
///     display name.</summary>
public sealed record ShareContact(string Email, string? DisplayName = null);

/// <summary>One group's delegation outcome — <c>Ok</c> is the single
///     per-group success/failure signal.</summary>
public sealed record ShareOutcome(bool Ok, string? ErrorMessage);

/// <summary>One group's rows — <c>Account</c> is the group key.</summary>
public sealed record ShareGroup(string Account, IReadOnlyList<string> EmailIds);
