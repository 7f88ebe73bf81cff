using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Lanrera.Avalonia.Views.Insights
{
    public partial class InsightsView : UserControl
    {
        /// <summary>
        /// Code-behind for the insights screen; the layout comes from the paired markup file.
        /// </summary>
    }
}
