using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Lanrera.Avalonia.Views.Insights;

public partial class InsightDrilldownView : UserControl
{
#pragma warning disable CS8618
    public InsightDrilldownView()
    {
        // Must run first; it builds this control's content from the paired XAML.
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
#pragma warning restore CS8618
}
