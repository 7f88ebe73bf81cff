using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Lanrera.Avalonia.Navigation;

/// <summary>
/// hover 틴트 버튼.
/// 평범한 Button에 아이콘 도형, 틴트 브러시와 그 불투명도 속성을 추가해 XAML 템플릿이 바인딩한다.
/// </summary>
public class RailTintButton : Button {
    /// <summary>
    /// Tint brush is combined with TintOpacity by the template, so a full-strength accent brush can
    /// be supplied directly.
    /// </summary>
    public static readonly StyledProperty<IBrush?> TintBrushProperty =
        AvaloniaProperty.Register<RailTintButton, IBrush?>(nameof(TintBrush));

    public static readonly StyledProperty<Geometry?> IconDataProperty =
        AvaloniaProperty.Register<RailTintButton, Geometry?>(nameof(IconData));

    /// <summary>
    /// Default of 0.18 keeps the hover tint faint; values are expected in the 0 to 1 opacity range.
    /// </summary>
    public static readonly StyledProperty<double> TintOpacityProperty =
        AvaloniaProperty.Register<RailTintButton, double>(nameof(TintOpacity), 0.18);

    /// <summary>
    /// Optional text symbol for the template; null unless a page sets it.
    /// </summary>
    public static readonly StyledProperty<string?> SymbolProperty =
        AvaloniaProperty.Register<RailTintButton, string?>(nameof(Symbol));

    public IBrush?  TintBrush   {
        get => GetValue(TintBrushProperty);
        set => SetValue(TintBrushProperty, value);
    }

    public Geometry?  IconData  {
        get => GetValue(IconDataProperty);
        set => SetValue(IconDataProperty, value);
    }

    /// <summary>
    /// 틴트 배경의 불투명도.
    /// 기본값 18%지만 XAML에서 언제든지 바꿀 수 있다.
    /// </summary>
    public double TintOpacity {
        get => GetValue(TintOpacityProperty);
        set => SetValue(TintOpacityProperty, value);
    }

    public string?  Symbol {
        get => GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }
}
