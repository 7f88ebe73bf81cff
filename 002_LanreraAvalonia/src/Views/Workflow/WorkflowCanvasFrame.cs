using Avalonia;
using Lanrera.Windows.Views.Workflow;

namespace Lanrera.Avalonia.Views.Workflow;

/// <summary>
/// One frame for <see cref="WorkflowCanvasControl"/>: the scene built from the view model, the
/// viewport (scale and offset) and the live interaction state the editor hands over with it.
/// </summary>
public sealed record WorkflowCanvasFrame(
    CanvasScene Scene,
    double Scale,
    double OffsetX,
    double OffsetY,
    bool IsDraggingConnection,
    Point DragConnectionEndPoint,
    Rect? SelectionBox,
    string? HoveredNodeId,
    string? HoveredPortKey);
