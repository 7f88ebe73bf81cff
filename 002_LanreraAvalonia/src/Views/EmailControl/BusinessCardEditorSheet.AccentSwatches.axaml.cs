/*
 * Builds the round accent swatch buttons for the business card editor sheet and supplies the
 * converter they use. Each button's fill is bound to an AccentSwatch's Hex through the
 * HexBrushConv resource, and a ring over it shows only when IsSelected is true. Clicks go to
 * OnPickAccent.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace Lanrera.Avalonia.Views.EmailControl
{
    /// <summary>
    /// Sheet for editing the business card.
    /// </summary>
    public partial class BusinessCardEditorSheet : UserControl
    {
        /// <summary>
        /// Builds the button shown for one accent swatch.
        /// </summary>
        private Button BuildAccentSwatchButton()
        {
            var button = new Button();
            button.Classes.Add("bcPlain");
            button.Click += OnPickAccent;

            var panel = new Panel { Width = 28, Height = 28 };
            button.Content = panel;

            var fill = new Ellipse();
            // The binding has no source, so it reads Hex from the button's inherited DataContext.
            // If the resource is missing or is not a converter, the cast gives null and the
            // binding uses no converter.
            fill.Bind(Shape.FillProperty, new Binding(nameof(AccentSwatch.Hex))
            {
                Converter = this.FindResource("HexBrushConv") as IValueConverter
            });
            panel.Children.Add(fill);

            // A margin of -1 makes the ring 30x30 around the 28x28 fill.
            var ring = new Ellipse
            {
                Margin = new Thickness(-1),
                StrokeThickness = 2
            };
            // A dynamic resource lets the ring colour follow theme changes.
            ring[!Shape.StrokeProperty] = new DynamicResourceExtension("LanreraSystemLabelBrush");
            ring.Bind(Visual.IsVisibleProperty, new Binding(nameof(AccentSwatch.IsSelected)));
            panel.Children.Add(ring);

            return button;
        }
    }

    /// <summary>
    /// An accent colour choice and whether it is selected.
    /// </summary>
    public sealed class AccentSwatch
    {
        /// <summary>
        /// Both values are get-only with no change notification, so selection changes need new
        /// instances.
        /// </summary>
        public AccentSwatch(string hex, bool isSelected)
        {
            Hex = hex;
            IsSelected = isSelected;
        }
        public string Hex { get; }
        public bool IsSelected { get; }
    }

    /// <summary>
    /// Turns a colour code into a brush; falls back to the theme blue.
    /// </summary>
    public sealed class HexToBrushConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Values that are not strings, or are blank, skip parsing. Unparseable text throws and
            // is caught.
            if (value is string hex && !string.IsNullOrWhiteSpace(hex))
            {
                try
                {
                    return new SolidColorBrush(Color.Parse(hex));
                }
                catch
                {
                    // invalid code: fall back
                }
            }
            // Falls back to Brushes.Blue when there is no application, or the current theme has no
            // such brush.
            return Application.Current?.TryGetResource("LanreraSystemBlueBrush", Application.Current.ActualThemeVariant, out var b) == true
                ? b as IBrush ?? Brushes.Blue
                : Brushes.Blue;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => BindingOperations.DoNothing;
    }
}
