/*
 * Defines double-precision point, vector, size and rectangle value types for canvas geometry, each
 * with a zero or empty constant.
 */
namespace Lanrera.Windows.NetworkCanvas.Models;

public readonly record struct PointD(double X, double Y)
{
    public static readonly PointD Zero = new(0d, 0d);
}

public readonly record struct VectorD(double X, double Y)
{
    public static readonly VectorD Zero = new(0d, 0d);
}

public readonly record struct SizeD(double Width, double Height)
{
    public static readonly SizeD Zero = new(0d, 0d);
}

public readonly record struct RectD(double X, double Y, double Width, double Height)
{
    public static readonly RectD Empty = new(0d, 0d, 0d, 0d);

    public double MinX => X;

    public double MinY => Y;

    public double MaxX => X + Width;

    public double MaxY => Y + Height;

    public double MidX => X + Width / 2d;

    public double MidY => Y + Height / 2d;

    /// <summary>
    /// Edges are half-open: a point on MinX or MinY is inside, but one on MaxX or MaxY is not, so
    /// RectD(0,0,10,10) excludes (10,5).
    /// </summary>
    public bool Contains(PointD p) =>
        p.X >= MinX && p.X < MaxX && p.Y >= MinY && p.Y < MaxY;

    /// <summary>
    /// Strict comparisons mean that rectangles which only share an edge do not intersect.
    /// </summary>
    public bool IntersectsWith(RectD o) =>
        MinX < o.MaxX && o.MinX < MaxX && MinY < o.MaxY && o.MinY < MaxY;
}
