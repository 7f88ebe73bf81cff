/*
 * Sizes the drilldown content panel to the scroll viewer's width each time that viewer resizes,
 * but never narrower than a fixed minimum width.
 */
using System;
using Avalonia.Controls;

namespace Lanrera.Avalonia.Views.Insights;

public partial class InsightDrilldownView : UserControl
{
    private const double MinContentWidth = 1020;

    public InsightDrilldownView()
    {
        InitializeComponent();

        var scroll = this.FindControl<ScrollViewer>("DrillScroll");
        if (scroll != null)
        {
            scroll.SizeChanged += (_, e) => FitContentWidth(e.NewSize.Width);
        }
    }

    private void FitContentWidth(double viewportWidth)
    {
        var content = this.FindControl<StackPanel>("DrillContent");
        if (content == null) return;
        // For example, an 800-wide viewport gives 1020, and a 1300-wide one gives 1300.
        content.Width = Math.Max(MinContentWidth, viewportWidth);
    }
}
