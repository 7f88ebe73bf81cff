using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Lanrera.Windows.Views.Onboarding;

namespace Lanrera.Avalonia.Navigation;

/// <summary>
/// The current screen → whether the side rail shows: not before a screen is chosen, nor on the onboarding
/// and account-removal screens, which fill the window (the same screens that hide the titlebar feedback).
/// </summary>
public sealed class RailVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is not (null or OnboardingViewModel or LogoutProcessingViewModel);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}
