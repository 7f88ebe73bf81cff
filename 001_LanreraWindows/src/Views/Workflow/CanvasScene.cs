using System.Collections.Generic;

namespace Lanrera.Windows.Views.Workflow;

/// <summary>
/// A sliver is a thin coloured bar drawn on a node of the canvas.
/// </summary>
public sealed record CanvasTriggerSliver(
    string Id,
    double X,
    double Y,
    double Width,
    double Height,
    string ColorHex,
    bool IsSelected,
    bool IsUnattached,
    string Help,
    NodeRunState RunState = NodeRunState.Idle);

/// <summary>
/// Immutable snapshot the drawing engine consumes.
/// </summary>
public sealed record CanvasScene(
    IReadOnlyList<CanvasNodeShape> Nodes,
    IReadOnlyList<CanvasEdgeShape> Edges,
    CanvasDragEdge? Drag,
    double NodeWidth,
    double NodeHeight,
    double PortRadius,
    double GridSpacing,
    IReadOnlyList<CanvasTriggerSliver>? Slivers = null);
