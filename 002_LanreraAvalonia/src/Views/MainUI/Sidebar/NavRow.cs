using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Lanrera.Avalonia.Views.MainUI.Sidebar;

/// <summary>
/// 사이드바 행(<see cref="Button"/>) attached 속성 모음.
/// 행마다 고유 hover·선택 톤을 지정하면 스타일이 이 값을 읽는다. 미지정 시 스타일의 기본 회색 유지.
/// 부모 <see cref="Button"/> 이 배경·stroke 를 소유하므로 visual 팩토리가 아닌 attached 속성.
/// </summary>
public static class NavRow
{
    /// <summary>
    /// Null by default, so rows that set no hover brush keep the style's default tint; the style
    /// reads this value rather than the row painting itself.
    /// </summary>
    public static readonly AttachedProperty<IBrush?> HoverBrushProperty =
        AvaloniaProperty.RegisterAttached<Control, IBrush?>("HoverBrush", typeof(NavRow), null);
    public static void SetHoverBrush(Control c, IBrush? v) => c.SetValue(HoverBrushProperty, v);
    public static IBrush? GetHoverBrush(Control c) => c.GetValue(HoverBrushProperty);

    /// <summary>
    /// Same rule as the hover brush: null leaves the style's selection tint in place.
    /// </summary>
    public static readonly AttachedProperty<IBrush?> SelectionBrushProperty =
        AvaloniaProperty.RegisterAttached<Control, IBrush?>("SelectionBrush", typeof(NavRow), null);
    public static void SetSelectionBrush(Control c, IBrush? v) => c.SetValue(SelectionBrushProperty, v);
    public static IBrush? GetSelectionBrush(Control c) => c.GetValue(SelectionBrushProperty);
}
