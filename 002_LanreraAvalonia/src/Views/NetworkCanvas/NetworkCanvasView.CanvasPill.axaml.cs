/*
 * Builds in code the button for one canvas pill: a horizontal row holding an optional 12-pixel
 * icon and a title. Its class, command, icon and text are bound to the pill's data context rather
 * than set once, so one built button follows its item's changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Lanrera.Avalonia.Controls;
using Lanrera.Windows.Views.NetworkCanvas;

namespace Lanrera.Avalonia.Views.NetworkCanvas;

public partial class NetworkCanvasView : UserControl
{
    private Button BuildCanvasPill()
    {
        var pill = new Button();
        pill.Classes.Add("canvasPill");
        // Bindings have no explicit source, so they resolve against the pill's DataContext,
        // expected to be a CanvasPillItem.
        pill.BindClass("on", new Binding(nameof(CanvasPillItem.IsOn)), null);
        pill.Bind(Button.CommandProperty, new Binding(nameof(CanvasPillItem.SelectCommand)));

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };
        pill.Content = content;

        var icon = new LanreraIcon
        {
            Size = 12,
            Margin = new Thickness(0, 0, 5, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        content.Children.Add(icon);
        // An item without an icon key shows only its label.
        icon.Bind(Visual.IsVisibleProperty, new Binding(nameof(CanvasPillItem.HasIcon)));
        // The converter is looked up by key from this view's resources; if the key is missing, the
        // binding has no converter and passes the key through unchanged.
        icon.Bind(LanreraIcon.DataProperty, new Binding(nameof(CanvasPillItem.IconKey))
        {
            Converter = this.FindResource("IconKeyConv") as IValueConverter
        });
        // Ties the icon colour to the enclosing button's Foreground, so styles that recolour the
        // button also recolour the icon.
        icon.Bind(LanreraIcon.BrushProperty, new Binding(nameof(TemplatedControl.Foreground))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Button)
            }
        });

        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            LineHeight = 16
        };
        content.Children.Add(label);
        label.Bind(TextBlock.TextProperty, new Binding(nameof(CanvasPillItem.Title)));

        return pill;
    }
}
