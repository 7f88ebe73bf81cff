/*
 * Lists the time windows a network view can be filtered by.
 */
namespace Lanrera.Windows.Views.NetworkCanvas;

public enum NetworkTimeRange
{
    ThisWeek,
    ThisMonth,
    ThisYear,
    Week,
    Month,
    Year,
    All,
}
