using Avalonia.Controls;

namespace Lanrera.Avalonia.Views.Insights;

public partial class InsightsView : UserControl
{
}
