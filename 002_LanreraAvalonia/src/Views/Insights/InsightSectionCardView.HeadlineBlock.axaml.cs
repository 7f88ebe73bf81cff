/*
 * Builds the headline block as a stack panel: a large bold title over a small subtitle, bound to
 * the data context's Title and Subtitle, with a top margin from a CardLayout converter in
 * application resources.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace Lanrera.Avalonia.Views.Insights;

public partial class InsightSectionCardView : UserControl
{
    private partial class BlockTemplates
    {
        public static object BuildHeadlineBlock(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();

            object? cardLayout = null;
            // If there is no application or the resource is missing, cardLayout stays null and the
            // binding gets no converter.
            Application.Current?.TryFindResource("CardLayout", out cardLayout);
            // The binding has no path, so the converter receives the data context itself along
            // with "top".
            panel.Bind(Layoutable.MarginProperty, new Binding
            {
                Converter = cardLayout as IValueConverter,
                ConverterParameter = "top"
            });

            var title = new TextBlock
            {
                FontSize = 28d,
                FontWeight = FontWeight.Bold
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            // A resource observable re-resolves the brush whenever resources change, such as on a
            // theme switch.
            title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("LanreraSystemLabelBrush"));
            panel.Children.Add(title);

            var subtitle = new TextBlock
            {
                FontSize = 11d
            };
            subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            subtitle.Bind(TextBlock.ForegroundProperty, subtitle.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));
            panel.Children.Add(subtitle);

            return panel;
        }
    }
}
