using System.Globalization;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Lanrera.Avalonia.Views.MainUI.EmailList;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Avalonia.Views.EmailControl;

/// <summary>A card's name, or the "untitled" label when it has none.</summary>
public sealed class CardNameOrUntitledConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is string s && !string.IsNullOrWhiteSpace(s) ? s : AppCopy.L("card.untitled");

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}

/// <summary>The card kind's name: company (true) or personal (false).</summary>
public sealed class CardTypeNameConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => AppCopy.L(value is true ? "card.company" : "card.personal");

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}

/// <summary>The card kind's icon: <see cref="Company"/> for true, <see cref="Personal"/> for false.</summary>
public sealed class CardTypeIconConverter : IValueConverter
{
    public Geometry? Company { get; set; }
    public Geometry? Personal { get; set; }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? Company : Personal;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}

/// <summary>The brush stored under a resource key (the bound value).</summary>
public sealed class ResourceKeyToBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is string key ? Res.Brush(key) ?? AvaloniaProperty.UnsetValue : AvaloniaProperty.UnsetValue;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}

/// <summary>The status dot and text colour: green while a card is attached, secondary text otherwise.</summary>
public sealed class CardStatusNativeBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true
            ? Res.Brush("LanreraSystemGreenBrush", Brushes.Green)
            : Res.Brush("LanreraNavSecondaryTextBrush", Brushes.Gray);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}
