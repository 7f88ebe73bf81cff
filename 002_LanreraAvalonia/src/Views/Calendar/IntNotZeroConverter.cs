/*
 * Maps a bound int to whether it is nonzero; any other value, null included, yields true, and
 * converting back leaves the source unchanged.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace Lanrera.Avalonia.Views.Calendar
{
    public sealed class IntNotZeroConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            value is int count ? count != 0 : true;

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => BindingOperations.DoNothing;
    }
}
