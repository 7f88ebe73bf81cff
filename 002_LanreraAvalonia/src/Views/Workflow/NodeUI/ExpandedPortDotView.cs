/*
 * Draws one port dot of an expanded workflow node and animates it between idle, hover, drag and
 * drop-target states. Callers flip the IsHovered, IsDragging and IsDropTarget flags, and each
 * setter moves a 0–1 level property that a spring transition animates. Because the levels are
 * registered with AffectsRender, each animated step re-runs Render. Render picks a drawing by
 * Dot.Look, blends theme colours toward the port tint by those levels and sizes the glyph through
 * ScaleOf. HitTest narrows pointer hits to a circle or a square around the centre.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Rendering;
using Lanrera.Avalonia.Theme;
using Lanrera.Windows.Views.Workflow.ViewModels;

namespace Lanrera.Avalonia.Views.Workflow.NodeUI;

/// <summary>
/// One port's glyph in the expanded node view: a 14pt disc drawn in the
/// centre of a 40×40 hit area, animated for hover, drag and drop-target states.
/// </summary>
internal sealed class ExpandedPortDotView : Control, ICustomHitTest
{
    /// <summary>Glyph diameter in points.</summary>
    public const double Diameter = 14;

    /// <summary>
    /// Half of the square control's side. The glyph centre sits at (HitRadius, HitRadius), which
    /// HitTest and Render both assume, so the control has to stay Extent wide and high.
    /// </summary>
    public const double HitRadius = 20;
    public const double Extent = HitRadius * 2;

    /// <summary>Radius of the source-tail half circle.</summary>
    private const double SemicircleRadius = 6;
    /// <summary>
    /// Shared spring for all three level transitions: its Settling value is their duration and the
    /// spring itself is their easing.
    /// </summary>
    private static readonly SwiftUISpring DotSpring = new(0.2, 0.825);

    /// <summary>
    /// Animated 0–1 weights for the three states. The bool flags below set them to 0 or 1, and the
    /// transitions supply the steps in between.
    /// </summary>
    public static readonly StyledProperty<double> HoverLevelProperty =
        AvaloniaProperty.Register<ExpandedPortDotView, double>(nameof(HoverLevel));
    public static readonly StyledProperty<double> DragLevelProperty =
        AvaloniaProperty.Register<ExpandedPortDotView, double>(nameof(DragLevel));
    public static readonly StyledProperty<double> DropLevelProperty =
        AvaloniaProperty.Register<ExpandedPortDotView, double>(nameof(DropLevel));

    /// <summary>
    /// Last requested states, kept apart from the animated levels so a setter can detect a real
    /// change while a level is still mid-transition.
    /// </summary>
    private bool _hovered;
    private bool _dragging;
    private bool _drop;

    static ExpandedPortDotView()
    {
        // Without this registration, animated level changes would not repaint the glyph.
        AffectsRender<ExpandedPortDotView>(
            HoverLevelProperty, DragLevelProperty, DropLevelProperty);
    }

    public ExpandedPortDotView(string nodeId, ExpandedPortDot dot)
    {
        NodeId = nodeId;
        Dot = dot;
        Width = Height = Extent;
        Cursor = new Cursor(StandardCursorType.Hand);

        Transitions = new Transitions
        {
            new DoubleTransition
                { Property = HoverLevelProperty, Duration = DotSpring.Settling, Easing = DotSpring },
            new DoubleTransition
                { Property = DragLevelProperty, Duration = DotSpring.Settling, Easing = DotSpring },
            new DoubleTransition
                { Property = DropLevelProperty, Duration = DotSpring.Settling, Easing = DotSpring },
        };
    }

    public string NodeId { get; }
    public ExpandedPortDot Dot { get; set; }

    public double HoverLevel
    {
        get => GetValue(HoverLevelProperty);
        set => SetValue(HoverLevelProperty, value);
    }

    public double DragLevel
    {
        get => GetValue(DragLevelProperty);
        set => SetValue(DragLevelProperty, value);
    }

    public double DropLevel
    {
        get => GetValue(DropLevelProperty);
        set => SetValue(DropLevelProperty, value);
    }

    public bool IsHovered
    {
        get => _hovered;
        // The equality check stops a repeated assignment from re-setting the target level. A real
        // change sets the level to 1 or 0, and the transition animates toward it; the other two
        // flags work the same way.
        set { if (_hovered == value) return; _hovered = value; HoverLevel = value ? 1 : 0; }
    }

    public bool IsDragging
    {
        get => _dragging;
        set { if (_dragging == value) return; _dragging = value; DragLevel = value ? 1 : 0; }
    }

    public bool IsDropTarget
    {
        get => _drop;
        set { if (_drop == value) return; _drop = value; DropLevel = value ? 1 : 0; }
    }

    /// <summary>Source markers and tails hit inside a 30×30 square around the
    /// centre; all other looks inside the 20pt hit radius.</summary>
    public bool HitTest(Point point)
    {
        // Offsets from the glyph centre. The square test uses a half-width of 15, so (33, 33)
        // gives dx = dy = 13 and hits, while (36, 20) gives dx = 16 and misses. The circle test
        // compares the squared distance with 400.
        double dx = point.X - HitRadius, dy = point.Y - HitRadius;
        if (Dot.Look is ExpandedPortLook.DataSheet or ExpandedPortLook.DataSheetConnected)
            return Math.Abs(dx) <= 15 && Math.Abs(dy) <= 15;
        return dx * dx + dy * dy <= HitRadius * HitRadius;
    }

    public override void Render(DrawingContext context)
    {
        // When the port colour does not convert, the call yields null and the dot falls back to
        // DodgerBlue.
        var tint = Lanrera.Avalonia.Platform.AvaloniaColorBridge.ToColor(Dot.ColorHex) ?? Colors.DodgerBlue;
        // The clamped weights drive the colour blends, while the size calls below pass the raw
        // levels.
        double wH = Math.Clamp(HoverLevel, 0, 1);
        double wD = Math.Clamp(DragLevel, 0, 1);
        double wR = Math.Clamp(DropLevel, 0, 1);
        var center = new Point(HitRadius, HitRadius);
        // Card and strong-border colours come from the theme, with white and gray used when a
        // resource is absent or is not a solid brush.
        var bg = Brush("LanreraCardBrush", Colors.White);
        var border = Brush("LanreraBorderStrongBrush", Colors.Gray);

        switch (Dot.Look)
        {
            // PortDotView (non-draggable): white → tint fill, gray → tint ring,
            // 1.15× on highlight, 1.3× while body-dragging. A drop-target dot
            // takes the hover fill and the tint ring.
            case ExpandedPortLook.Flow:
            {
                double tFill = Math.Max(wH, wR);
                // Two-stage blend: the fill first moves from the card colour toward a half-alpha
                // tint by hover or drop, then toward the full tint by drag, so drag wins. With
                // hover 1 and drag 0.5, the fill lies halfway between the half-alpha tint and the
                // full tint.
                var fill = Lerp(Lerp(bg, WithAlpha(tint, 0.5), tFill), tint, wD);
                var ring = Lerp(border, tint, Math.Max(wD, wR));
                DrawCircle(context, center, ScaleOf(DragLevel, Math.Max(HoverLevel, DropLevel)), fill, ring);
                break;
            }

            // Hover-only dot: header-coloured fill with a tint ring, full tint
            // while dragged.
            case ExpandedPortLook.Aux:
            {
                // Same two-stage blend as Flow, but it starts from the header colour, targets 0.55
                // alpha and has no drop weight.
                var fill = Lerp(Lerp(Brush("LanreraMailDateHeaderBrush", Colors.White),
                    WithAlpha(tint, 0.55), wH), tint, wD);
                var ring = Lerp(WithAlpha(tint, 0.9), tint, wD);
                DrawCircle(context, center, ScaleOf(DragLevel, HoverLevel), fill, ring);
                break;
            }

            // SourceMarkerView: a softer 25%-alpha version of the port's tint.
            case ExpandedPortLook.DataSheet:
            {
                // For an opaque tint, the alpha is 255 × 0.25 = 63.75, rounded to 64. The hover
                // stage then aims at half of that, about 32.
                var soft = Color.FromArgb((byte)Math.Round(tint.A * 0.25), tint.R, tint.G, tint.B);
                var fill = Lerp(Lerp(bg, WithAlpha(soft, soft.A / 255.0 * 0.5), wH), soft, wD);
                var ring = Lerp(border, soft, wD);
                DrawCircle(context, center, ScaleOf(DragLevel, HoverLevel), fill, ring);
                break;
            }

            // SourceTailView: the lower-half semicircle, brush at fixed 0.25.
            case ExpandedPortLook.DataSheetConnected:
            {
                // This look is not colour-blended by state; it is only resized by ScaleOf and
                // drawn without an outline.
                var soft = Color.FromArgb((byte)Math.Round(tint.A * 0.25), tint.R, tint.G, tint.B);
                DrawSemicircleDown(context, center, ScaleOf(DragLevel, HoverLevel),
                    new SolidColorBrush(soft));
                break;
            }
        }
    }

    /// <summary>
    /// Highlight grows the glyph by up to 15% and drag by 30%, with the highlight share fading as
    /// drag rises. Hover 1 with drag 0 gives 1.15, drag 1 gives 1.3, and hover 1 with drag 0.5
    /// gives 1 + 0.075 + 0.15 = 1.225.
    /// </summary>
    private static double ScaleOf(double drag, double highlight) =>
        1 + 0.15 * highlight * (1 - Math.Clamp(drag, 0, 1))
          + 0.3 * drag;

    private static void DrawCircle(DrawingContext context, Point center, double scale,
        Color fill, Color stroke)
    {
        // Radius is 7 × scale and the stroke is 2 × scale. At scale 1.3 that is a 9.1 radius plus
        // a 1.3 half-stroke, well inside the 20pt hit radius.
        double r = Diameter / 2 * scale;
        context.DrawEllipse(
            new SolidColorBrush(fill), new Pen(
                new SolidColorBrush(stroke),
                2 * scale),
            center, r, r);
    }

    private static void DrawSemicircleDown(DrawingContext context, Point center, double scale,
        IBrush fill)
    {
        double r = SemicircleRadius * scale;
        // Closed lower-half region: flat chord left→right, arc back through
        // the bottom.
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            // The figure is filled and closed, so the closing chord from right back to left
            // completes the half disc.
            ctx.BeginFigure(new Point(center.X - r, center.Y), true);
            ctx.ArcTo(new Point(center.X + r, center.Y), new Size(r, r),
                0, false, SweepDirection.CounterClockwise);
            ctx.EndFigure(true);
        }
        context.DrawGeometry(fill, null, geometry);
    }

    /// <summary>
    /// Replaces the alpha rather than scaling it: a is clamped to 0–1 and mapped onto 0–255.
    /// </summary>
    private static Color WithAlpha(Color c, double a) =>
        Color.FromArgb((byte)Math.Round(Math.Clamp(a, 0, 1) * 255), c.R, c.G, c.B);

    private static Color Lerp(Color a, Color b, double t)
    {
        t = Math.Clamp(t, 0, 1);
        // Every channel, alpha included, moves linearly and is rounded. For example, 0 to 255 at t
        // = 0.5 gives 127.5, which Math.Round turns into 128.
        byte Round(byte x, byte y) => (byte)Math.Round(x + (y - x) * t);
        return Color.FromArgb(Round(a.A, b.A), Round(a.R, b.R), Round(a.G, b.G), Round(a.B, b.B));
    }

    private Color Brush(string key, Color fallback)
    {
        // The key is resolved for the control's current theme variant, so each theme variant can
        // supply its own colour.
        if (this.TryFindResource(key, ActualThemeVariant, out var r) &&
            r is ISolidColorBrush { Color: var c })
            return c;
        return fallback;
    }
}
