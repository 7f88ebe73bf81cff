using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Lanrera.Avalonia.Platform;
using Lanrera.Avalonia.Theme;

namespace Lanrera.Avalonia.Controls;

/// <summary>
/// 시스템 심볼(<see cref="SymbolIcons"/>)을 Brush 색으로 찍는다. 심볼 출처가 그림을 못 주면(또는 우리 그림이 우선이면)
/// FallbackData 도형을, 그것도 없으면 <see cref="IconLibrary"/>의 그림을 FallbackSize 칸에 그린다.
/// </summary>
public class SymbolIcon : Control
{
    /// <summary>우리 그림이 있는 심볼은 시스템 심볼보다 우리 그림을 먼저 쓴다.</summary>
    public static bool PreferOwnIcons { get; set; }

    public static readonly StyledProperty<string?> SymbolProperty =
        AvaloniaProperty.Register<SymbolIcon, string?>(nameof(Symbol));

    public static readonly StyledProperty<double> PointSizeProperty =
        AvaloniaProperty.Register<SymbolIcon, double>(nameof(PointSize), 13);

    public static readonly StyledProperty<SymbolWeight> WeightProperty =
        AvaloniaProperty.Register<SymbolIcon, SymbolWeight>(nameof(Weight), SymbolWeight.Regular);

    public static readonly StyledProperty<IBrush?> BrushProperty =
        AvaloniaProperty.Register<SymbolIcon, IBrush?>(nameof(Brush), Brushes.Black);

    public static readonly StyledProperty<Geometry?> FallbackDataProperty =
        AvaloniaProperty.Register<SymbolIcon, Geometry?>(nameof(FallbackData));

    public static readonly StyledProperty<double> FallbackSizeProperty =
        AvaloniaProperty.Register<SymbolIcon, double>(nameof(FallbackSize), 16);

    public static readonly StyledProperty<bool?> FallbackFilledProperty =
        AvaloniaProperty.Register<SymbolIcon, bool?>(nameof(FallbackFilled));

    public static readonly StyledProperty<double> FallbackStrokeThicknessProperty =
        AvaloniaProperty.Register<SymbolIcon, double>(nameof(FallbackStrokeThickness), 1.9);

    static SymbolIcon()
    {
        AffectsMeasure<SymbolIcon>(SymbolProperty, PointSizeProperty, WeightProperty, FallbackDataProperty, FallbackSizeProperty);
        AffectsRender<SymbolIcon>(SymbolProperty, PointSizeProperty, WeightProperty, BrushProperty, FallbackDataProperty,
            FallbackSizeProperty, FallbackFilledProperty, FallbackStrokeThicknessProperty);
    }

    public string? Symbol { get => GetValue(SymbolProperty); set => SetValue(SymbolProperty, value); }
    public double PointSize { get => GetValue(PointSizeProperty); set => SetValue(PointSizeProperty, value); }
    public SymbolWeight Weight { get => GetValue(WeightProperty); set => SetValue(WeightProperty, value); }
    public IBrush? Brush { get => GetValue(BrushProperty); set => SetValue(BrushProperty, value); }
    public Geometry? FallbackData { get => GetValue(FallbackDataProperty); set => SetValue(FallbackDataProperty, value); }
    public double FallbackSize { get => GetValue(FallbackSizeProperty); set => SetValue(FallbackSizeProperty, value); }
    public bool? FallbackFilled { get => GetValue(FallbackFilledProperty); set => SetValue(FallbackFilledProperty, value); }
    public double FallbackStrokeThickness { get => GetValue(FallbackStrokeThicknessProperty); set => SetValue(FallbackStrokeThicknessProperty, value); }

    /// <summary>시스템 심볼 — 출처가 없거나 우리 그림이 우선이면 null.</summary>
    private SymbolImage? SystemSymbol()
    {
        var symbol = Symbol;
        if (string.IsNullOrEmpty(symbol) || (PreferOwnIcons && IconLibrary.HasDrawing(symbol))) return null;
        var scaling = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1d;
        return SymbolIcons.Get(symbol, PointSize, Weight, SymbolScale.Medium, scaling > 0 ? scaling : 1);
    }

    private Geometry? Fallback() => FallbackData ?? (Symbol is { Length: > 0 } s ? IconLibrary.Drawing(s) : null);

    protected override Size MeasureOverride(Size availableSize)
    {
        if (SystemSymbol() is { } sym) return sym.Size;
        return new Size(FallbackSize, FallbackSize);
    }

    public override void Render(DrawingContext context)
    {
        if (SystemSymbol() is { } sym)
        {
            // The mask carries the glyph shape; filling the brush through it stamps the glyph in
            // the brush colour, centred in the box and shifted by OffsetX.
            var origin = new Point((Bounds.Width - sym.Size.Width) / 2 + sym.OffsetX, (Bounds.Height - sym.Size.Height) / 2);
            var rect = new Rect(origin, sym.Size);
            using (context.PushOpacityMask(new ImageBrush(sym.Mask) { Stretch = Stretch.Fill }, rect))
                context.FillRectangle(Brush ?? Brushes.Black, rect);
            return;
        }
        LanreraIcon.DrawGeometry(context, Fallback(), Bounds.Size, FallbackSize, Brush, FallbackFilled, FallbackStrokeThickness);
    }
}
