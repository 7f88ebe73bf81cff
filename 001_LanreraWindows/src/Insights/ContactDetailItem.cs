/*
 * Immutable per-contact record of counts, ratios and top threads. Both seen timestamps are
 * nullable, so either can be absent.
 */
namespace Lanrera.Windows.Insights;

public sealed record ContactDetailItem(
    string Name,
    string Email,
    int TotalCount,
    int Inbound,
    int Outbound,
    double AutoMailRatio,
    double ReadRate,
    int BurningCount,
    IReadOnlyList<ContactThreadSummary> TopThreads,
    DateTime? FirstSeenAt,
    DateTime? LastSeenAt) { }
