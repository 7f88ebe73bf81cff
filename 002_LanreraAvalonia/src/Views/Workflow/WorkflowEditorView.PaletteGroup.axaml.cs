/*
 * Builds in code the visual for one palette group: a header row with a coloured symbol and title,
 * followed by the group's items in a vertical list. Every binding uses a relative path, so the
 * control takes its values from whatever DataContext it is given.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Windows.Views.Workflow.Model;

namespace Lanrera.Avalonia.Views.Workflow;

public partial class WorkflowEditorView : UserControl
{
    private Control CreatePaletteGroup()
    {
        var icon = new SymbolIcon
        {
            PointSize = 11,
            Weight = SymbolWeight.Regular,
            Width = 20,
            Height = 14,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FallbackSize = 13
        };
        // Symbol, fallback data and brush all come from the DataContext; IconSymbol feeds two
        // properties, the second through a converter looked up by key.
        icon.Bind(SymbolIcon.SymbolProperty, new Binding("IconSymbol"));
        icon.Bind(SymbolIcon.FallbackDataProperty, new Binding("IconSymbol") { Converter = FindConverter("SymbolFallbackConv") });
        icon.Bind(SymbolIcon.BrushProperty, new Binding("ColorHex") { Converter = FindConverter("HexBrushConv") });

        var title = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        // Bound to a resource observable rather than a fixed brush, so the colour follows later
        // changes to that resource.
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));

        var items = new ItemsControl
        {
            Margin = new Thickness(12, 4, 0, 0),
            ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 2 }),
            ItemTemplate = new FuncDataTemplate<NodePaletteItem>((item, _) => BuildPaletteItem())
        };
        items.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));

        return new StackPanel
        {
            Children =
            {
                new StackPanel
                {
                    // With the list's left margin of 12, items sit indented under this header.
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(10, 6),
                    Children =
                    {
                        icon,
                        title
                    }
                },
                items
            }
        };
    }
}
