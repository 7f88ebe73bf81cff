/*
 * Immutable subject-and-count pair, the element type of ContactDetailItem.TopThreads.
 */
namespace Lanrera.Windows.Insights;

public sealed record ContactThreadSummary(
    string Subject,
    int Count) { }
