using System;
using System.Drawing;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Lanrera.Avalonia.Platform;

namespace Lanrera.Avalonia.Views.Calendar
{
    /// Turns a 0xAARRGGBB value into a box shadow, its alpha scaled by
    /// RenderAlphaScale at render time.
    public sealed class ArgbShadowConverter : IValueConverter
    {
        internal const double RenderAlphaScale = 0.88;

        /// ConverterParameter is the four shadow numbers, space-separated:
        /// "offsetX offsetY blur spread" — e.g. "0 0 2 0". Color = 0xAARRGGBB value.
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // A value that is not a uint yields an empty shadow list, so no shadow is drawn.
            if (value is not uint argb) return new BoxShadows();
            var n = (parameter as string ?? "0 0 0 0").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A missing or unparsable number becomes 0, parsed invariantly so "1.5" holds in every
            // culture. Parameter "0 2" gives offset 0,2 with blur and spread 0.
            double At(int i) => i < n.Length && double.TryParse(n[i], NumberStyles.Float,
                CultureInfo.InvariantCulture, out var d) ? d : 0;
            return new BoxShadows(new BoxShadow
            {
                OffsetX = At(0), OffsetY = At(1), Blur = At(2), Spread = At(3),
                Color = ScaleAlpha(AvaloniaColorBridge.ToColor(argb)),
            });
        }

        /// <summary>
        /// Only alpha is scaled, rounding to the nearest byte. Alpha 255 becomes 224 (224.4), and
        /// 100 becomes 88.
        /// </summary>
        private static global::Avalonia.Media.Color ScaleAlpha(global::Avalonia.Media.Color c) =>
            global::Avalonia.Media.Color.FromArgb(
                (byte)Math.Round(c.A * RenderAlphaScale), c.R, c.G, c.B);

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => BindingOperations.DoNothing;
    }
}
