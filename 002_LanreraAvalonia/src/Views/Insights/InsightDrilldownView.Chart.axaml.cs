/*
 * Clears the chart panel's children whenever an InsightDrilldownView's template changes, and does
 * nothing while no panel is held.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

using Lanrera.Windows.Views.Insights;
using Lanrera.Windows.ViewModels.Insights;

namespace Lanrera.Avalonia.Views.Insights;

public partial class InsightDrilldownView : UserControl
{
    private Panel? _chart;

    static InsightDrilldownView()
    {
        // Registered once per type in the static constructor, so it runs for every instance's
        // template change.
        TemplateProperty.Changed.AddClassHandler<InsightDrilldownView>((o, _e) => o.RebuildChart());
    }

    private void RebuildChart()
    {
        if (_chart is null) return;
        _chart.Children.Clear();
    }
}
