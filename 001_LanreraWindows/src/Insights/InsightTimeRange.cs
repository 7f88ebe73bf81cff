/*
 * Insight time ranges; the This variants and the plain variants are separate values.
 */
namespace Lanrera.Windows.Insights;

public enum InsightTimeRange
{
    ThisWeek,
    ThisMonth,
    ThisYear,
    Week,
    Month,
    Year,
    All,
}
