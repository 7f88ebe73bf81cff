using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Lanrera.Windows.Views.Insights.Charts;

namespace Lanrera.Avalonia.Views.Insights;

    public partial class InsightSectionCardView : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML; all card content comes from bindings.
        /// </summary>
    }
