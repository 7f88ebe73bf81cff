using Lanrera.Windows.Theme.Customization;

namespace Lanrera.Avalonia.Services.Theming;

/// <summary>The app's effective light/dark state for views that paint by it.</summary>
public interface IThemeService
{
    bool IsDarkTheme { get; }

    /// <summary>Raised with the new dark state when it changes.</summary>
    event EventHandler<bool>? ActiveThemeChanged;
}

/// <summary><see cref="IThemeService"/> over <see cref="LanreraThemeManager"/>: follows its ThemeChanged.</summary>
public sealed class ThemeService : IThemeService
{
    private bool _isDark;

    public ThemeService()
    {
        _isDark = LanreraThemeManager.Shared.EffectiveIsDark;
        LanreraThemeManager.Shared.ThemeChanged += (_, _) =>
        {
            bool dark = LanreraThemeManager.Shared.EffectiveIsDark;
            if (dark == _isDark) return;
            _isDark = dark;
            ActiveThemeChanged?.Invoke(this, dark);
        };
    }

    public bool IsDarkTheme => LanreraThemeManager.Shared.EffectiveIsDark;

    public event EventHandler<bool>? ActiveThemeChanged;
}
