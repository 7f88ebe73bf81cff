/*
 * Builds in code the item panels and item templates for a row of colour swatches and two rows of
 * toggle pills. Each template binds against the item's data context: swatches read IsSelected,
 * Argb and SelectCommand, and pills read HasIcon, IconKey, Label, IsOn and ToggleCommand.
 * Converters are looked up by resource key from this view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Lanrera.Avalonia.Controls;

namespace Lanrera.Avalonia.Views.NetworkCanvas;

public partial class NetworkCanvasView : UserControl
{
    // Items panel for the swatch row.
    private static Control BuildSwatchItemsPanel()
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
    }

    // Item template: a round, selectable colour swatch.
    private Control BuildSwatchButton()
    {
        var swatch = new Ellipse
        {
            Width = 16,
            Height = 16,
        };
        swatch.Classes.Add("swatch");
        // The "sel" class is added while IsSelected is true and removed when it turns false, so
        // selection styling follows the item.
        swatch.BindClass("sel", new Binding("IsSelected"), null);
        // If the resource key is not found, the cast yields null and Argb is bound with no
        // converter.
        swatch.Bind(Shape.FillProperty, new Binding("Argb")
        {
            Converter = this.FindResource("ArgbBrushConv") as IValueConverter,
        });

        // The background is white at zero alpha, so it is fully transparent but still non-null,
        // which keeps the button's whole area clickable.
        var button = new Button
        {
            Cursor = new Cursor(StandardCursorType.Hand),
            Padding = new Thickness(0),
            Background = new ImmutableSolidColorBrush(Color.FromUInt32(0x00FFFFFF)),
            BorderThickness = new Thickness(0),
            Content = swatch,
        };
        button.Classes.Add("macPlain");
        button.Bind(Button.CommandProperty, new Binding("SelectCommand"));
        return button;
    }

    // Items panel for the first pill row.
    private static Control BuildPillItemsPanel()
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
        };
    }

    // Item template: a toggle pill with an optional icon and a label.
    private Control BuildPillButton()
    {
        var icon = new LanreraIcon
        {
            Size = 12,
            Margin = new Thickness(0, 0, 5, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        icon.Bind(Visual.IsVisibleProperty, new Binding("HasIcon"));
        icon.Bind(LanreraIcon.DataProperty, new Binding("IconKey")
        {
            Converter = this.FindResource("IconKeyConv") as IValueConverter,
        });
        // The icon takes its brush from the enclosing button's Foreground, so pill styles such as
        // "on" recolour the icon together with the label.
        icon.Bind(LanreraIcon.BrushProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Button),
            },
        });

        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            LineHeight = 16,
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));

        var button = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children = { icon, label },
            },
        };
        button.Classes.Add("canvasPill");
        // Adds the "on" class while IsOn is true, which the "canvasPill" styles can match.
        button.BindClass("on", new Binding("IsOn"), null);
        button.Bind(Button.CommandProperty, new Binding("ToggleCommand"));
        return button;
    }

    // Items panel for the second pill row.
    private static Control BuildSecondaryPillItemsPanel()
    {
        // Each call returns a new panel instance, so the two pill rows never share one.
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
        };
    }
}
