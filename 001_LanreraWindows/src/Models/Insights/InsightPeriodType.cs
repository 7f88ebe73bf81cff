/*
 * Insight period lengths: week, month, year or all time.
 */
namespace Lanrera.Windows.Models.Insights;

public enum InsightPeriodType
{
    Week,
    Month,
    Year,
    All,
}
