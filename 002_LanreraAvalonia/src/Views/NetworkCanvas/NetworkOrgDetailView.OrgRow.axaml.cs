/*
 * Builds one organisation row in code: a header with a round coloured badge showing initials, a
 * name and subtitle stack, and a count at the right edge, followed by a one-pixel divider. Every
 * text and fill is bound by property name to the inherited DataContext, and the theme brushes come
 * from resource observables that follow resource changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using System;

namespace Lanrera.Avalonia.Views.NetworkCanvas;

public partial class NetworkOrgDetailView : UserControl
{
    private Control BuildOrgRow()
    {
        var root = new StackPanel();

        var header = new DockPanel { Margin = new Thickness(0, 7, 0, 7) };
        root.Children.Add(header);

        var badge = new Grid { Width = 26, Height = 26 };
        DockPanel.SetDock(badge, Dock.Left);
        header.Children.Add(badge);

        var badgeCircle = new Ellipse();
        // The converter is looked up once, at build time; any result that is not an
        // IValueConverter leaves the binding with no converter.
        badgeCircle.Bind(Shape.FillProperty, new Binding("ColorHex")
        {
            Converter = this.FindResource("HexBrushConv") as IValueConverter
        });
        badge.Children.Add(badgeCircle);

        var badgeText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding("Initials"));
        badge.Children.Add(badgeText);

        var countText = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        };
        // The count must be docked right and added before the details panel, so that details, as
        // the last child, fills the space left between badge and count.
        DockPanel.SetDock(countText, Dock.Right);
        header.Children.Add(countText);
        countText.Bind(TextBlock.TextProperty, new Binding("Count"));
        // A resource observable re-applies the brush whenever the resource changes, unlike a
        // one-time lookup.
        countText.Bind(TextBlock.ForegroundProperty, countText.GetResourceObservable("NetSecondaryTextBrush"));

        var details = new StackPanel
        {
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        header.Children.Add(details);

        var nameText = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        details.Children.Add(nameText);
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("NetPrimaryTextBrush"));

        var subtitleText = new TextBlock
        {
            FontSize = 10,
            Margin = new Thickness(0, 1, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        details.Children.Add(subtitleText);
        subtitleText.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        subtitleText.Bind(TextBlock.ForegroundProperty, subtitleText.GetResourceObservable("NetSecondaryTextBrush"));

        var divider = new Border { Height = 1 };
        root.Children.Add(divider);
        divider.Bind(Border.BackgroundProperty, divider.GetResourceObservable("LanreraPaneDividerBrush"));

        var dividerLine = new Border();
        // The inner border stretches over the 1px outer one, so its brush is drawn on top of the
        // outer brush.
        divider.Child = dividerLine;
        dividerLine.Bind(Border.BackgroundProperty, dividerLine.GetResourceObservable("NetDividerBrush"));

        return root;
    }
}
