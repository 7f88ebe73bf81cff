using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Lanrera.Avalonia.Controls;

namespace Lanrera.Avalonia.Views.NetworkCanvas;

public partial class NetworkCanvasView : UserControl
{
    private Button BuildCanvasPill()
    {
        var pill = new Button();
        pill.Classes.Add("canvasPill");
        // Bindings have no explicit source, so they resolve against the pill's DataContext,
        // expected to be a CanvasWorkspaceItem.
        pill.BindClass("on", new Binding(nameof(CanvasWorkspaceItem.IsOn)), null);
        pill.Bind(Button.CommandProperty, new Binding(nameof(CanvasWorkspaceItem.ToggleCommand)));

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
        // IsVisible binds straight to Glyph, a non-boolean value, so whether the icon shows
        // depends on how that value converts to bool; an item without a glyph is meant to show
        // only its label.
        icon.Bind(Visual.IsVisibleProperty, new Binding(nameof(CanvasWorkspaceItem.Glyph)));
        icon.Bind(LanreraIcon.DataProperty, new Binding(nameof(CanvasWorkspaceItem.Glyph))
        {
            Converter = this.FindResource("IconKeyConv") as IValueConverter
        });
        // The icon brush follows the enclosing Button's Foreground, so the "on" class styling
        // recolours icon and label together.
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
        label.Bind(TextBlock.TextProperty, new Binding(nameof(CanvasWorkspaceItem.Label)));

        return pill;
    }
}
