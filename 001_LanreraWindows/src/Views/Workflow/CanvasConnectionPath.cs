/*
 * Builds the drawn path of a canvas connection and measures how far a point lies from it. Build
 * returns one straight line, one S-shaped cubic, or a stem, cubic and stem. Segments store only
 * their end point, so DistanceTo must get the same start point and walks each segment from the
 * previous end. IsVertical decides vertical routing from port indexes and data-sheet nodes.
 */
using Lanrera.Windows.NetworkCanvas.Models;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.Views.Workflow;

/// <summary>画布连线的一段：直线或三次贝塞尔。</summary>
public readonly record struct CanvasPathSegment(
	bool IsCubic,
	PointD C1,
	PointD C2,
	PointD To)
{
	public static CanvasPathSegment Line(PointD to)
		=> new(false, default, default, to);

	public static CanvasPathSegment Cubic(PointD c1, PointD c2, PointD to)
		=> new(true, c1, c2, to);
}

/// <summary>连线几何：普通连线受控 S 形贝塞尔，对齐或竖向连线折线，命中检测共用。</summary>
public static class CanvasConnectionPath
{
	public const double AlignmentEpsilon = 0.5;
	public const double StemLength = 4.0;
	public const double HitHalfWidth = 8.0;

	public static IReadOnlyList<CanvasPathSegment> Build(
		PointD start, PointD end, double scale, bool forceVertical)
	{
		var segments = new List<CanvasPathSegment>(3);
		var dx = end.X - start.X;
		var dy = end.Y - start.Y;

		// Endpoints within 0.5 of sharing a row or column get one straight line, e.g. dx 0.3 with
		// any dy.
		if (Math.Abs(dx) < AlignmentEpsilon || Math.Abs(dy) < AlignmentEpsilon)
		{
			segments.Add(CanvasPathSegment.Line(end));
			return segments;
		}

		if (!forceVertical && dx <= 0)
		{
			// Handle depth is 70 per scale unit or 30% of the vertical gap, whichever is larger;
			// scale 1 and dy 300 give max(70, 90) = 90.
			var depth = Math.Max(70 * scale, Math.Abs(dy) * 0.3);
			segments.Add(CanvasPathSegment.Cubic(
				new PointD(start.X + depth, start.Y + dy * 0.5),
				new PointD(end.X - depth, end.Y - dy * 0.5),
				end));
			return segments;
		}

		// Only one sign is nonzero, which picks the routing axis; vertical routing follows the
		// sign of dy.
		var horizontalSign = forceVertical ? 0.0 : 1.0;
		var verticalSign = forceVertical ? (dy >= 0 ? 1.0 : -1.0) : 0.0;
		var span = forceVertical ? Math.Abs(dy) : Math.Abs(dx);
		var stem = StemLength * scale;
		var minHandle = (forceVertical ? 6 : 12) * scale;
		var maxHandle = (forceVertical ? 44 : 72) * scale;
		double segmentCount = forceVertical ? 4 : 3;
		// The span left after both stems is split into thirds (quarters when vertical) and
		// clamped; horizontal at scale 1 with dx 200 gives (200 - 8) / 3 = 64, while dx 20 gives
		// 4, raised to 12.
		var handle = Math.Max(minHandle, Math.Min((span - stem * 2) / segmentCount, maxHandle));

		var from = new PointD(start.X + horizontalSign * stem, start.Y + verticalSign * stem);
		var to = new PointD(end.X - horizontalSign * stem, end.Y - verticalSign * stem);
		var c1 = new PointD(from.X + horizontalSign * handle, from.Y + verticalSign * handle);
		var c2 = new PointD(to.X - horizontalSign * handle, to.Y - verticalSign * handle);

		// Straight stems leave and enter the ports along the routing axis, with the curve between
		// them.
		segments.Add(CanvasPathSegment.Line(from));
		segments.Add(CanvasPathSegment.Cubic(c1, c2, to));
		segments.Add(CanvasPathSegment.Line(end));
		return segments;
	}

	public static double DistanceTo(
		PointD start, IReadOnlyList<CanvasPathSegment> path, PointD p, int cubicSamples = 24)
	{
		// An empty path returns double.MaxValue.
		var best = double.MaxValue;
		var current = start;
		foreach (var segment in path)
		{
			if (!segment.IsCubic)
			{
				best = Math.Min(best, SegmentDistance(p, current, segment.To));
				current = segment.To;
				continue;
			}

			var previous = current;
			// Sampling starts from the segment start (t = 0); each sample is joined to the
			// previous one by a chord.
			for (int i = 1; i <= cubicSamples; i++)
			{
				var t = (double)i / cubicSamples;
				var u = 1 - t;
				var x = u * u * u * current.X + 3 * u * u * t * segment.C1.X
					+ 3 * u * t * t * segment.C2.X + t * t * t * segment.To.X;
				var y = u * u * u * current.Y + 3 * u * u * t * segment.C1.Y
					+ 3 * u * t * t * segment.C2.Y + t * t * t * segment.To.Y;
				var sampled = new PointD(x, y);
				best = Math.Min(best, SegmentDistance(p, previous, sampled));
				previous = sampled;
			}
			current = segment.To;
		}
		return best;
	}

	private static double SegmentDistance(PointD p, PointD a, PointD b)
	{
		var vx = b.X - a.X;
		var vy = b.Y - a.Y;
		var lenSq = vx * vx + vy * vy;
		// A zero-length segment falls back to point distance, which avoids dividing by zero.
		if (lenSq <= 1e-9)
			return Math.Sqrt((p.X - a.X) * (p.X - a.X) + (p.Y - a.Y) * (p.Y - a.Y));

		// Clamping to 0..1 keeps the nearest point on the segment, not on its infinite line.
		var t = Math.Clamp(((p.X - a.X) * vx + (p.Y - a.Y) * vy) / lenSq, 0.0, 1.0);
		var px = a.X + t * vx;
		var py = a.Y + t * vy;
		return Math.Sqrt((p.X - px) * (p.X - px) + (p.Y - py) * (p.Y - py));
	}

	/// <summary>判断连线是否按竖向布线。</summary>
	public static bool IsVertical(WorkflowConnection conn, WorkflowNode from, WorkflowNode to)
		=> conn.ToInputIndex == 2 || from.IsDataSheetFamily || to.IsDataSheetFamily ||
		   conn.ToInputIndex == 1 || conn.FromOutputIndex == 1;
}
