namespace Lanrera.Windows.Theme.Customization;

/// <summary>The app appearance the user picked; System follows the OS.</summary>
public enum LanreraThemeMode
{
    System,
    Light,
    Dark,
}

/// <summary>Why a theme change is suggested: the OS appearance changed, or the time of day.</summary>
public enum ThemeSuggestionReason
{
    System,
    Time,
}
