/*
 * Code-behind for a control that loads its markup, then fills the header title and refresh label
 * with localized strings looked up by key.
 */
using Avalonia.Controls;
using Lanrera.Windows.Insights;

namespace Lanrera.Avalonia.Views.PriorityStack;

public partial class PriorityStackView : UserControl
{
    public PriorityStackView()
    {
        InitializeComponent();

        var headerTitle = this.FindControl<TextBlock>("HeaderTitle");
        // A missing named element leaves the text unset instead of throwing.
        if (headerTitle != null)
        {
            headerTitle.Text = InsightLocalizer.L("priorityStack.title");
        }

        var refreshLabel = this.FindControl<TextBlock>("RefreshLabel");
        if (refreshLabel != null)
        {
            refreshLabel.Text = InsightLocalizer.L("common.refresh");
        }
    }
}
