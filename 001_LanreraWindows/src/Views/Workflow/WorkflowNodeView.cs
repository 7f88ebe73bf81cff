/*
 * Separate enums for a node's diagnostic status, its run state and its display tone.
 */
namespace Lanrera.Windows.Views.Workflow;

public enum NodeDiagStatusUI
{
    Ok, MissingFields, BadWiring, Warning
}

public enum NodeRunState
{
    Idle, Started, Completed, Failed
}

public enum NodeStatusTone
{
    None, Running, Success, Failure, Error, Warning
}
