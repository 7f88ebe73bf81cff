namespace Lanrera.Avalonia.Views.Insights;

using global::Avalonia.Controls;

public partial class InsightSectionCardView : UserControl
{
}
