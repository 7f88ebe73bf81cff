using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Lanrera.Windows.Views.NetworkCanvas;

/// <summary>
/// The viewport's coordinate contract in one place: where the world origin sits on screen,
/// how far the map may zoom, how far a scroll pans and how big labels, rings and edges draw.
/// </summary>
public static class BubbleViewport
{
    /// <summary>Zoom bounds for the pinch gesture.</summary>
    public const double MinZoom = 0.4;
    public const double MaxZoom = 4.0;

    /// <summary>Points panned per wheel delta unit.</summary>
    public const double WheelPointsPerDelta = 50;

    /// <summary>Points panned per delta unit when the OS reports a non-precise device.</summary>
    public const double WheelPointsPerDeltaCoarse = 5;

    /// <summary>The screen radius below which a bubble drops its label.</summary>
    public const double LabelMinRadius = 17;

    /// <summary>The label's font size as a share of the bubble's screen radius.</summary>
    public const double DragGhostFontRatio = 0.42;

    /// <summary>The point size a reference label is laid out at.</summary>
    public const double LabelReferencePt = 34;

    /// <summary>The line height of a label laid out at <see cref="LabelReferencePt"/>.</summary>
    public const double LabelReferenceLineHeight = 40;

    /// <summary>
    /// Fits a world rectangle into the view, leaving a label line's height of margin,
    /// clamped to <c>[0.05, 2]</c>.
    /// </summary>
    public static double FitScale(
        double viewWidth,
        double viewHeight,
        double contentWidth,
        double contentHeight)
    {
        // Subtracting the line height leaves one label line of margin. Math.Max(..., 1) stops
        // zero-size content from dividing by zero. For example, a 840x440 view with 400x200
        // content gives 2 on both axes. A view narrower than 40 gives a negative scale, which the
        // clamp lifts to 0.05.
        double scaleX = (viewWidth - LabelReferenceLineHeight) / Math.Max(contentWidth, 1);
        double scaleY = (viewHeight - LabelReferenceLineHeight) / Math.Max(contentHeight, 1);
        return Math.Clamp(Math.Min(scaleX, scaleY), 0.05, 2);
    }

    /// <summary>
    /// The translation that puts a world rectangle's center at the view's center plus the pan,
    /// given the zoom: <c>screen = world * scale + translate</c>.
    /// </summary>
    public static (double X, double Y) Translate(
        double viewWidth, double viewHeight, double contentMidX, double contentMidY, double scale, double panX, double panY)
    {
        // For example, a view 800 wide with content centre 100, scale 2 and pan 10 gives 400 - 200
        // + 10 = 210. World x 100 then lands at 100*2 + 210 = 410, which is the centre plus the
        // pan.
        return (viewWidth / 2 - contentMidX * scale + panX, viewHeight / 2 - contentMidY * scale + panY);
    }

    /// <summary>Pans by a scroll delta at <see cref="WheelPointsPerDelta"/> points per unit.</summary>
    public static (double X, double Y) Scroll(double panX, double panY, double deltaX, double deltaY) => (panX + deltaX * WheelPointsPerDelta, panY + deltaY * WheelPointsPerDelta);

    /// <summary>Pans by a scroll delta at the rate chosen from the OS's own reading of the event.</summary>
    public static (double X, double Y) Scroll(double panX, double panY, double deltaX, double deltaY, bool? osPrecise, double osDeltaX, double osDeltaY)
    {
        double pointsPerDelta = WheelPointsPerDeltaFor(deltaX, deltaY, osPrecise, osDeltaX, osDeltaY);
        return (panX + deltaX * pointsPerDelta, panY + deltaY * pointsPerDelta);
    }

    /// <summary>
    /// Points per delta unit for a wheel event. Without an OS reading, or when the OS deltas do
    /// not match the event's deltas at the chosen rate on both axes, the default rate is used.
    /// </summary>
    public static double WheelPointsPerDeltaFor(double deltaX, double deltaY, bool? osPrecise, double osDeltaX, double osDeltaY)
    {
        // The tolerance is 1e-6 of the OS delta and never tighter than 1e-6 absolute, so
        // floating-point rounding still counts as a match.
        bool Matches(double avaloniaDelta, double osDelta, double divisor) => Math.Abs(avaloniaDelta * divisor - osDelta) <= 1e-6 * Math.Max(1, Math.Abs(osDelta));

        // A null reading means the OS gave no precision reading, so the default rate applies.
        if (osPrecise is not bool isPrecise)
        {
            return WheelPointsPerDelta;
        }
        double pointsPerDelta = isPrecise ? WheelPointsPerDelta : WheelPointsPerDeltaCoarse;
        // Both axes must reproduce the OS deltas at the chosen rate, or the OS reading is set
        // aside. For example, a delta of 0.2 with an OS coarse delta of 1 matches, since 0.2*5 =
        // 1, and gives rate 5.
        if (!Matches(deltaX, osDeltaX, pointsPerDelta) || !Matches(deltaY, osDeltaY, pointsPerDelta))
        {
            return WheelPointsPerDelta;
        }
        return pointsPerDelta;
    }

    /// <summary>
    /// Zooms about a point, keeping the world under it fixed. The new zoom is clamped to
    /// <see cref="MinZoom"/>..<see cref="MaxZoom"/> and the pan is recomputed from the clamped
    /// zoom; a degenerate or unchanged zoom is a no-op.
    /// </summary>
    public static (double Zoom, double PanX, double PanY) Magnify(
        double zoom,
        double panX,
        double panY,
        double magnification,
        double locX,
        double locY,
        double viewWidth,
        double viewHeight)
    {
        // For example, zoom 3.5 with magnification 0.5 gives 5.25, which is clamped to 4.
        double newZoom = Math.Min(Math.Max(zoom * (1 + magnification), MinZoom), MaxZoom);
        // A zoom of 0 or less would divide by zero below. An unchanged zoom, such as one already
        // pinned at a limit, returns the inputs untouched.
        if (newZoom == zoom || zoom <= 0)
        {
            return (zoom, panX, panY);
        }
        // The ratio is taken after clamping, so the pan matches the zoom actually used. Offsets
        // are measured from the view centre because Translate adds half the view size.
        double applied = newZoom / zoom;
        double cx = viewWidth / 2;
        double cy = viewHeight / 2;
        return (
            newZoom,
            (locX - cx) * (1 - applied) + panX * applied,
            (locY - cy) * (1 - applied) + panY * applied);
    }

    /// <summary>
    /// The font size of a bubble's label: <see cref="DragGhostFontRatio"/> of the screen radius,
    /// held between 9 and 16.
    /// </summary>
    public static double LabelFontPx(double screenRadius)
    {
        // Radius 30 gives 12.6. Radius 10 gives 4.2, which is raised to 9. Radius 50 gives 21,
        // which is capped at 16.
        return Math.Max(9, Math.Min(screenRadius * DragGhostFontRatio, 16));
    }

    /// <summary>The width cap for a bubble's label, which grows and shrinks with the bubble.</summary>
    public static double LabelMaxWidth(double screenRadius)
    {
        return screenRadius * 1.7;
    }

    /// <summary>
    /// The label's width and font size: the width follows the font size times the aspect, and
    /// when it would exceed the cap both are shrunk by the same ratio.
    /// </summary>
    public static (double Width, double EmSize) LabelBox(double fontPx, double maxWidth, double aspect)
    {
        double emSize = fontPx;
        double width = emSize * aspect;
        // The width > 0 test keeps the division below defined. For example, font 12 with aspect 5
        // is 60 wide; with a cap of 51 the ratio is 0.85 and the font becomes 10.2.
        if (width > maxWidth && width > 0)
        {
            double capped = maxWidth / width;
            width = maxWidth;
            emSize *= capped;
        }
        return (width, emSize);
    }

    /// <summary>
    /// The width-to-line-height shape of a label measured at <see cref="LabelReferencePt"/>,
    /// from its rounded-up measured width.
    /// </summary>
    public static double LabelAspect(double width34)
    {
        // The floor of 1 keeps the aspect positive for an empty label: a width of 0 gives 1/40.
        return Math.Max(1, Math.Ceiling(width34)) / LabelReferenceLineHeight;
    }

    /// <summary>The em size that gives a label the given box height.</summary>
    public static double LabelEmSize(double boxHeight)
    {
        // A box height of 20 gives 20*34/40 = 17.
        return boxHeight * LabelReferencePt / LabelReferenceLineHeight;
    }

    /// <summary>
    /// A selected bubble's ring width: 4.5 points, held between 5% and 70% of the radius.
    /// </summary>
    public static double SelectionRingWidth(double screenRadius)
    {
        double radius = Math.Max(screenRadius, 1);
        // Flooring the radius at 1 avoids division by zero. Radius 10 gives 0.45, or 4.5 points.
        // Radius 5 gives 0.9, clamped to 0.7, or 3.5. Radius 100 gives 0.045, raised to 0.05, or
        // 5.
        return Math.Clamp(4.5 / radius, 0.05, 0.7) * radius;
    }

    /// <summary>
    /// An edge stroke's width: one point, held between 0.4% and 20% of the radius.
    /// </summary>
    public static double EdgeWidth(double screenRadius)
    {
        double radius = Math.Max(screenRadius, 1);
        // Radius 2 gives 0.5, clamped to 0.2, or 0.4 points. Radius 500 gives 0.002, raised to
        // 0.004, or 2 points.
        return Math.Clamp(1 / radius, 0.004, 0.2) * radius;
    }

    /// <summary>
    /// A drag's ghost diameter on screen: the bubble's zoomed diameter, held between 30 and 60.
    /// </summary>
    public static double DragGhostDiameter(double worldRadius, double scale)
    {
        // For example, world radius 10 at scale 2 gives a diameter of 40, which is within the
        // bounds.
        return Math.Max(30, Math.Min(60, worldRadius * scale * 2));
    }
}

/// <summary>One bubble as the renderer sees it: who it stands for, where it sits and its colours.</summary>
public readonly record struct RenderBubble(string Email, string Name, double CenterX, double CenterY, double Radius, uint Argb, uint Argb2);
