using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Views.NetworkCanvas;

/// <summary>A day header with its mail count for the network canvas.</summary>
public sealed class NetworkMailDateHeaderModel : EmailDateSection
{
    /// <summary>
    /// The count is stored as given; no range check is made here.
    /// </summary>
    public NetworkMailDateHeaderModel(DateTime day, int count)
    {
        Date = day;
        Count = count;
    }

    /// <summary>
    /// This is an alias that reads the base Date, so the two always agree.
    /// </summary>
    public DateTime Day => Date;
}
