/*
 * Enumerates the actions offered at a workflow connection point, and how expanded ports are placed
 * and drawn.
 */
using Lanrera.Windows.Views.Workflow.Model;

namespace Lanrera.Windows.Views.Workflow.ViewModels;

public enum ConnectionPointAction
{
    AddNode,
    AddBranch,
    DeleteConnection,
}

public enum ExpandedPortEdge
{
    Left,
    Right,
    Top,
    Bottom,
}

public enum ExpandedPortLook
{
    Flow,
    Aux,
    DataSheet,
    DataSheetConnected,
}
