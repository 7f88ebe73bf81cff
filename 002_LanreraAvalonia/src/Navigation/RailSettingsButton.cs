/*
 * Settings gear button that adds an icon geometry and a Symbol string to a plain Button as styled
 * properties, so its XAML template can bind them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Lanrera.Avalonia.Navigation;

/// <summary>
/// 설정 톱니바퀴 버튼.
/// 아이콘 도형과 Symbol을 속성으로 노출해 XAML 템플릿이 바인딩한다.
/// </summary>
public class RailSettingsButton : Button {
    /// <summary>
    /// Both properties register without a default value, so each reads null until XAML sets or
    /// styles it.
    /// </summary>
    public static readonly StyledProperty<Geometry?> IconDataProperty =
        AvaloniaProperty.Register<RailSettingsButton, Geometry?>(nameof(IconData));

    public static readonly StyledProperty<string?> SymbolProperty =
        AvaloniaProperty.Register<RailSettingsButton, string?>(nameof(Symbol));

    public Geometry? IconData {
        get => GetValue(IconDataProperty);
        set => SetValue(IconDataProperty, value);
    }
    
    public string? Symbol {
        get => GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }
}
