/*
 * Holds the data for one overlay banner: title and body text, an optional report code, localized
 * close and report labels, and settable elapsed, hover and dismissing state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lanrera.Windows.Insights;

namespace Lanrera.Avalonia.Views.MainUI.Components;

public sealed class BannerItem
{
    public bool HasTitle => !string.IsNullOrEmpty(Title);
    public string CloseTooltip => InsightLocalizer.L("common.close");
    public double ElapsedSeconds { get; set; }
    public bool IsHovered { get; set; }
    public double DismissingSeconds { get; set; }
    public string? ReportCode { get; init; }
    /// <summary>
    /// A null or empty report code both count as absent, so HasReport is false for either.
    /// </summary>
    public bool HasReport => !string.IsNullOrEmpty(ReportCode);
    public string ReportText => InsightLocalizer.L("problemReport.reportButton");
    public string Title { get; init; } = string.Empty;
    public string Body { get; init; } = string.Empty;

}
