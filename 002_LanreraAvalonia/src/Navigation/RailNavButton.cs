using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Lanrera.Avalonia.Navigation;

/// <summary>
/// 레일 네비 버튼 — 배경 없이 그려진 SVG 윤곽선(Path)만 쓰는데,
/// hover/활성 시각 피드백 색을 고정색 대신 OS 액센트 DynamicResource로 입힐 수 있도록 ActiveBrush/HoverIconBrush를
/// AvaloniaProperty로 분리 — 각 XAML 사용처가 브러시를 DynamicResource로 주입한다.
/// </summary>
public class RailNavButton : Button {
    /// <summary>
    /// Unset by default, so the template decides what an active button looks like until a page
    /// supplies the accent brush.
    /// </summary>
    public static readonly StyledProperty<IBrush?> ActiveBrushProperty =
        AvaloniaProperty.Register<RailNavButton, IBrush?>(nameof(ActiveBrush));

    /// <summary>
    /// Hover tint background; kept apart from HoverIconBrush so the tint and the icon colour can
    /// follow different accent resources.
    /// </summary>
    public static readonly StyledProperty<IBrush?> TintBrushProperty =
        AvaloniaProperty.Register<RailNavButton, IBrush?>(nameof(TintBrush));

    /// <summary>틴트 버튼 hover 아이콘 색 — XAML에서 DynamicResource로 주입.</summary>
    public static readonly StyledProperty<IBrush?> HoverIconBrushProperty =
        AvaloniaProperty.Register<RailNavButton, IBrush?>(nameof(HoverIconBrush));

    /// <summary>
    /// Icon outline geometry; with no value set the button draws no icon shape.
    /// </summary>
    public static readonly StyledProperty<Geometry?> IconDataProperty =
        AvaloniaProperty.Register<RailNavButton, Geometry?>(nameof(IconData));

    /// <summary>
    /// Default side length of 17 is used whenever a page layout leaves IconSize unset.
    /// </summary>
    public static readonly StyledProperty<double> IconSizeProperty =
        AvaloniaProperty.Register<RailNavButton, double>(nameof(IconSize), 17);

    /// <summary>
    /// Default stroke of 2.4 applies to outline icons; pages can thin or thicken it per button.
    /// </summary>
    public static readonly StyledProperty<double> IconStrokeProperty =
        AvaloniaProperty.Register<RailNavButton, double>(nameof(IconStroke), 2.4);

    /// <summary>
    /// Defaults to false, so icons draw as outlines unless a page opts into filled shapes.
    /// </summary>
    public static readonly StyledProperty<bool> IconFilledProperty =
        AvaloniaProperty.Register<RailNavButton, bool>(nameof(IconFilled));

    /// <summary>
    /// Optional text symbol exposed to the template alongside the geometry; null unless a page sets
    /// it.
    /// </summary>
    public static readonly StyledProperty<string?> SymbolProperty =
        AvaloniaProperty.Register<RailNavButton, string?>(nameof(Symbol));

    /// <summary>활성 상태 색 — XAML에서 주입하며 기본값은 null.</summary>
    public IBrush? ActiveBrush {
        get => GetValue(ActiveBrushProperty);
        set => SetValue(ActiveBrushProperty, value);
    }

    /// <summary>hover 시 틴트 배경 — XAML에서 DynamicResource로 주입.</summary>
    public IBrush? TintBrush {
        get => GetValue(TintBrushProperty);
        set => SetValue(TintBrushProperty, value);
    }

    /// <summary>
    /// hover 틴트 버튼의 아이콘 hover 시 색. 틴트 배경과 따로 두어 페이지 XAML이
    /// 버튼마다 바꿀 수 있게 한다.
    /// </summary>
    public IBrush? HoverIconBrush {
        get => GetValue(HoverIconBrushProperty);
        set => SetValue(HoverIconBrushProperty, value);
    }

    public Geometry? IconData {
        get => GetValue(IconDataProperty);
        set => SetValue(IconDataProperty, value);
    }

    /// <summary>아이콘 한 변 크기 — 하드코딩 Width/Height 대신 주입한다. 기본값 17.</summary>
    public double IconSize {
        get => GetValue(IconSizeProperty);
        set => SetValue(IconSizeProperty, value);
    }

    /// <summary>Stroke Thickness</summary>
    public double IconStroke {
        get => GetValue(IconStrokeProperty);
        set => SetValue(IconStrokeProperty, value);
    }

    /// <summary>채움/외곽선 — true면 채워 그리고 false면 둘레선만 따라 그림</summary>
    public bool IconFilled {
        get => GetValue(IconFilledProperty);
        set => SetValue(IconFilledProperty, value);
    }

    /// <summary>
    /// Styled property, so a page style or DynamicResource can override it like the brushes.
    /// </summary>
    public string? Symbol {
        get => GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }
}
