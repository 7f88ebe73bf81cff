/*
 * Declares two events on the section card, each passing subscribers a named tuple of an
 * InsightSectionType and its InsightSection.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Reactive;
using Lanrera.Avalonia.Views.Insights.Charts;
using Lanrera.Windows.Models.Insights;

namespace Lanrera.Avalonia.Views.Insights;

public partial class InsightSectionCardView : UserControl
{
    /// <summary>
    /// Marked nullable because the event field stays null until a handler subscribes.
    /// </summary>
    public event EventHandler<(InsightSectionType kind, InsightSection item)>?
        AggregateToggleRequested;

    public event EventHandler<(InsightSectionType kind, InsightSection item)>?
        InsightOpenRequested;
}
