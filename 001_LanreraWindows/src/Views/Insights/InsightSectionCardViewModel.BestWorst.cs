/*
 * Formats one read-rate axis entry as its label and whole percent, or "-" when absent.
 */
namespace Lanrera.Windows.Views.Insights;

using Lanrera.Windows.Models.Insights;
using Lanrera.Windows.Views.Insights.Charts;

public partial class InsightSectionCardViewModel
{
    internal static string FormatAxis(ReadStatusData.AxisItem? a) => a is null ? "-" : $"{a.Label} {a.ReadRate * 100:0}%";
}
