using Avalonia.Controls;

namespace Lanrera.Avalonia.Views.Insights;

public partial class InsightsView : UserControl
{
    /// <summary>
    /// Markup is bound to InsightsViewModel; the DataContext must be that type.
    /// </summary>
}
