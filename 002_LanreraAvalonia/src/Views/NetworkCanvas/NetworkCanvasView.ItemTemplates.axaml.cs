using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;

namespace Lanrera.Avalonia.Views.NetworkCanvas {
    
    
    /// <summary>
    /// NetworkCanvasView
    /// </summary>
    public partial class NetworkCanvasView : UserControl {
        
        private partial class CanvasItemTemplates {
            
            public static object BuildChipsPanel(global::System.IServiceProvider _) {
                return new StackPanel { Spacing = 8d };
            }

            public static object BuildChip(global::System.IServiceProvider _) {
                var border = new Border
                {
                    CornerRadius = new CornerRadius(4d),
                    Padding = new Thickness(5d, 2d),
                    HorizontalAlignment = HorizontalAlignment.Left,
                };
                border.Bind(Border.BackgroundProperty, border.GetResourceObservable("NetChipFillBrush"));

                var text = new TextBlock { FontSize = 10d };
                text.Bind(TextBlock.TextProperty, new Binding());
                text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("NetSecondaryTextBrush"));

                border.Child = text;
                return border;
            }

            public static object BuildToggleRowsPanel(global::System.IServiceProvider _) {
                return new StackPanel { Spacing = 3d };
            }

            public static object BuildToggleRow(global::System.IServiceProvider _) {
                var toggle = new ToggleButton
                {
                    Cursor = new Cursor(StandardCursorType.Hand),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    MinHeight = 0d,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0d),
                    Padding = new Thickness(0d),
                };
                toggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsExpanded") { Mode = BindingMode.TwoWay });

                var row = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6d,
                };

                var emptyIcon = new SymbolIcon
                {
                    Symbol = "circle",
                    PointSize = 11d,
                    FallbackSize = 13d,
                    Width = 13d,
                    Height = 13d,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                emptyIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsExpanded"));
                emptyIcon.Bind(SymbolIcon.BrushProperty, emptyIcon.GetResourceObservable("NetSecondaryHalfBrush"));
                emptyIcon.Bind(SymbolIcon.FallbackDataProperty, emptyIcon.GetResourceObservable("LanreraIcon.Circle"));
                row.Children.Add(emptyIcon);

                var checkedIcon = new SymbolIcon
                {
                    Symbol = "checkmark.circle.fill",
                    PointSize = 11d,
                    FallbackSize = 13d,
                    Width = 13d,
                    Height = 13d,
                    FallbackFilled = true,
                    FallbackStrokeThickness = 0d,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                checkedIcon.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
                checkedIcon.Bind(SymbolIcon.BrushProperty, checkedIcon.GetResourceObservable("LanreraAccentBrush"));
                checkedIcon.Bind(SymbolIcon.FallbackDataProperty, checkedIcon.GetResourceObservable("LanreraIcon.CheckCircleFill"));
                row.Children.Add(checkedIcon);

                var label = new TextBlock
                {
                    FontSize = 11d,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                label.Bind(TextBlock.TextProperty, new Binding("Label"));
                label.BindClass("excluded", new Binding("!IsExpanded"), null);
                label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("NetPrimaryTextBrush"));
                row.Children.Add(label);

                toggle.Content = row;
                return toggle;
            }
        }
    }
}
