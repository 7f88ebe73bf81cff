namespace Lanrera.Windows.Views.Workflow;

/// <summary>立体画布节点的渲染数据（纯计算，无 UI 依赖）</summary>
public sealed record CanvasNodeShape(
    string Id,
    double X,
    double Y,
    string ColorHex,
    string Glyph,
    string Title,
    bool IsSelected,
    bool IsDropTarget,
    bool HasError,
    NodeRunState RunState,
    IReadOnlyList<CanvasPortDot> VerticalPorts,
    IReadOnlyList<CanvasPortDot> LeftPorts,
    IReadOnlyList<CanvasPortDot> RightPorts,
    string Symbol = "",
    NodeStatusTone Tone = NodeStatusTone.None,
    string? BadgeSymbol = null,
    bool CountBadge = false);

/// <summary>画布上的已连线连接（纯几何数据）</summary>
public sealed record CanvasEdgeShape(
    string Id,
    double StartX,
    double StartY,
    double EndX,
    double EndY,
    bool IsVertical,
    bool IsSelected,
    string Label);

/// <summary>正在拖拽的 preview 连线</summary>
public sealed record CanvasDragEdge(
    double StartX,
    double StartY,
    bool IsVertical);
