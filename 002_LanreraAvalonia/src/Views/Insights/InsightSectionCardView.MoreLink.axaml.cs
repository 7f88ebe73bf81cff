/*
 * Builds in code a "more" link: a card border holding a plain-styled button whose content is a
 * rounded pill with a text label and a right chevron. The card's visibility and the button's
 * command come from the DataContext of the nearest enclosing UserControl, while the label text
 * comes from the label's inherited DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;

namespace Lanrera.Avalonia.Views.Insights;

public partial class InsightSectionCardView : global::Avalonia.Controls.UserControl
{
    private Control BuildMoreLink()
    {
        var card = new Border();
        // With no path, this binding passes the card's own DataContext to the CardLayout
        // converter, with "top" as its parameter.
        card.Bind(Layoutable.MarginProperty, new Binding
        {
            Converter = (IValueConverter?)this.FindResource("CardLayout"),
            ConverterParameter = "top"
        });
        // FindAncestor walks up from the card to the nearest UserControl, so IsMoreLinkVisible is
        // read from that control's DataContext.
        card.Bind(Visual.IsVisibleProperty, new Binding("DataContext.IsMoreLinkVisible")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });

        var button = new Button();
        button.Classes.Add("macPlain");
        button.Bind(Button.CommandProperty, new Binding("DataContext.OpenMoreCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        card.Child = button;

        var pill = new Border
        {
            CornerRadius = new CornerRadius(6, 6, 6, 6),
            Padding = new Thickness(12, 5, 12, 5)
        };
        // A resource observable reapplies the brush whenever the resource changes, for example
        // when the theme switches.
        pill.Bind(Border.BackgroundProperty, pill.GetResourceObservable("InsLinkBlue06Brush"));
        button.Content = pill;

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4
        };
        pill.Child = row;

        var label = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Medium,
            LineHeight = 14,
            VerticalAlignment = VerticalAlignment.Center
        };
        // This path has no RelativeSource, so it resolves against the label's inherited
        // DataContext.
        label.Bind(TextBlock.TextProperty, new Binding("MoreLinkLabel"));
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("LanreraLinkBlueBrush"));
        row.Children.Add(label);

        var chevron = new LanreraIcon
        {
            Size = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        chevron.Bind(LanreraIcon.DataProperty, chevron.GetResourceObservable("LanreraIcon.ChevronRight"));
        chevron.Bind(LanreraIcon.BrushProperty, chevron.GetResourceObservable("LanreraLinkBlueBrush"));
        row.Children.Add(chevron);

        return card;
    }
}
