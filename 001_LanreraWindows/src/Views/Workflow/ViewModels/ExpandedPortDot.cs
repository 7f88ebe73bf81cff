/*
 * Holds one port dot as immutable data: its edge, an optional offset from the bottom, look, color
 * and menu behavior, with ShowsDropTarget false unless given.
 */
namespace Lanrera.Windows.Views.Workflow.ViewModels;

public sealed record ExpandedPortDot(
    string                       Key,
    ExpandedPortEdge             Edge,
    double?                      FromBottom,
    ExpandedPortLook             Look,
    string                       ColorHex,
    bool                         OpensOutputMenu,
    bool                         ShowsDropTarget = false);
