using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Lanrera.Avalonia.Views.Insights;

public partial class InsightDrilldownView : UserControl
{
#pragma warning disable CS8618
#pragma warning restore CS8618
}
