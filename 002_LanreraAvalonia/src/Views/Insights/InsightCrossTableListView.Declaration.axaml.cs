using Avalonia.Controls;
using Avalonia.Input;
using Lanrera.Windows.Views.Insights;
using Lanrera.Avalonia.Converters;

namespace Lanrera.Avalonia.Views.Insights;

public partial class InsightCrossTableListView : UserControl {
}
