/*
 * Converts between model and screen coordinates with one uniform scale followed by a translation.
 * ToModel reverses ToScreen.
 */
using Lanrera.Windows.NetworkCanvas.Models;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 캔버스의 배율·이동량으로 모델 좌표와 화면 좌표를 오간다.
/// </summary>
public readonly struct CanvasTransformTool
{
    public double Scale { get; }

    public VectorD Offset { get; }

    public CanvasTransformTool(double scale, VectorD offset)
    {
        Scale = scale;
        Offset = offset;
    }

    public PointD ToScreen(WorkflowPoint p) =>
        new(p.X * Scale + Offset.X, p.Y * Scale + Offset.Y);

    public PointD ToScreen(PointD p) =>
        new(p.X * Scale + Offset.X, p.Y * Scale + Offset.Y);

    /// <summary>
    /// The scale is clamped to at least 0.0001, so a zero or negative scale can never cause a
    /// divide by zero. With scale 2 and offset (10,20), the screen point (30,40) maps back to the
    /// model point (10,10).
    /// </summary>
    public PointD ToModel(PointD p)
    {
        var scale = Math.Max(Scale, 0.0001);
        return new PointD((p.X - Offset.X) / scale, (p.Y - Offset.Y) / scale);
    }
}
