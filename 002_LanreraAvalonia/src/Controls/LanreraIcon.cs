using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Lanrera.Avalonia.Theme;

namespace Lanrera.Avalonia.Controls;

/// <summary>
/// 아이콘 도형(<see cref="IconLibrary"/>가 올린 높이 24 평면의 <see cref="Geometry"/>)을 Size×Size 칸 가운데에 맞춰 그린다.
/// 채워 그리는 아이콘은 Brush 로 채우고, 선 아이콘은 Brush 로 긋는다.
/// </summary>
public class LanreraIcon : Control
{
    public static readonly StyledProperty<Geometry?> DataProperty =
        AvaloniaProperty.Register<LanreraIcon, Geometry?>(nameof(Data));

    public static readonly StyledProperty<IBrush?> BrushProperty =
        AvaloniaProperty.Register<LanreraIcon, IBrush?>(nameof(Brush), Brushes.Black);

    public static readonly StyledProperty<double> SizeProperty =
        AvaloniaProperty.Register<LanreraIcon, double>(nameof(Size), 16);

    public static readonly StyledProperty<double> StrokeThicknessProperty =
        AvaloniaProperty.Register<LanreraIcon, double>(nameof(StrokeThickness), 1.9);

    /// <summary>null 이면 도형이 채워 그리는 아이콘으로 적재되었는지(<see cref="IconLibrary.IsFilled"/>)를 따른다.</summary>
    public static readonly StyledProperty<bool?> FilledProperty =
        AvaloniaProperty.Register<LanreraIcon, bool?>(nameof(Filled));

    public static readonly StyledProperty<IBrush?> IconStrokeProperty =
        AvaloniaProperty.Register<LanreraIcon, IBrush?>(nameof(IconStroke));

    public static readonly StyledProperty<double> IconStrokeThicknessProperty =
        AvaloniaProperty.Register<LanreraIcon, double>(nameof(IconStrokeThickness));

    public static readonly StyledProperty<PenLineCap> IconStrokeLineProperty =
        AvaloniaProperty.Register<LanreraIcon, PenLineCap>(nameof(IconStrokeLine));

    static LanreraIcon()
    {
        AffectsMeasure<LanreraIcon>(SizeProperty);
        AffectsRender<LanreraIcon>(DataProperty, BrushProperty, SizeProperty, StrokeThicknessProperty, FilledProperty,
            IconStrokeProperty, IconStrokeThicknessProperty, IconStrokeLineProperty);
    }

    public Geometry? Data { get => GetValue(DataProperty); set => SetValue(DataProperty, value); }
    public IBrush? Brush { get => GetValue(BrushProperty); set => SetValue(BrushProperty, value); }
    public double Size { get => GetValue(SizeProperty); set => SetValue(SizeProperty, value); }
    public double StrokeThickness { get => GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }
    public bool? Filled { get => GetValue(FilledProperty); set => SetValue(FilledProperty, value); }
    public IBrush? IconStroke { get => GetValue(IconStrokeProperty); set => SetValue(IconStrokeProperty, value); }
    public double IconStrokeThickness { get => GetValue(IconStrokeThicknessProperty); set => SetValue(IconStrokeThicknessProperty, value); }
    public PenLineCap IconStrokeLine { get => GetValue(IconStrokeLineProperty); set => SetValue(IconStrokeLineProperty, value); }

    protected override Size MeasureOverride(Size availableSize) => new(Size, Size);

    public override void Render(DrawingContext context) =>
        DrawGeometry(context, Data, Bounds.Size, Size, Brush, Filled, StrokeThickness, IconStroke, IconStrokeThickness, IconStrokeLine);

    /// <summary>
    /// 도형의 긴 변을 <paramref name="size"/>에 맞춰 칸 가운데에 그린다. 선 굵기는 24 평면 기준이라 같은 비율로 줄어든다.
    /// </summary>
    internal static void DrawGeometry(DrawingContext context, Geometry? data, Size box, double size, IBrush? brush,
        bool? filled, double strokeThickness, IBrush? outline = null, double outlineThickness = 0,
        PenLineCap outlineCap = PenLineCap.Flat)
    {
        if (data is null || size <= 0) return;
        var b = data.Bounds;
        // The 24-unit grid maps onto the size box; a geometry larger than the grid is fitted by its longer side.
        var k = size / Math.Max(24, Math.Max(Math.Max(b.Width, b.Height), 0.001));
        var center = new Point(box.Width / 2, box.Height / 2);
        var gridCenter = Math.Max(b.Width, b.Height) > 24
            ? new Point(b.X + b.Width / 2, b.Y + b.Height / 2)
            : new Point(12, 12);
        using (context.PushTransform(Matrix.CreateTranslation(-gridCenter.X, -gridCenter.Y)
                   * Matrix.CreateScale(k, k)
                   * Matrix.CreateTranslation(center.X, center.Y)))
        {
            var pen = outline is not null && outlineThickness > 0
                ? new ImmutablePen(outline.ToImmutable(), outlineThickness / k, lineCap: outlineCap, lineJoin: PenLineJoin.Round)
                : null;
            if (filled ?? IconLibrary.IsFilled(data))
            {
                context.DrawGeometry(brush, pen, data);
            }
            else
            {
                if (pen is not null) context.DrawGeometry(null, pen, data);
                if (brush is not null && strokeThickness > 0)
                    context.DrawGeometry(null, new ImmutablePen(brush.ToImmutable(), strokeThickness,
                        lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round), data);
            }
        }
    }
}
