/*
 * Code-behind for an Avalonia user control whose constructor loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace Lanrera.Avalonia.Views.Insights;

public partial class InsightMailSendView : UserControl
{
    public InsightMailSendView()
    {
        // Builds the child controls from the paired XAML markup.
        InitializeComponent();
    }
}
