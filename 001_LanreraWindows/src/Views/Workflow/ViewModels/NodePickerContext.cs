namespace Lanrera.Windows.Views.Workflow.ViewModels;

/// <summary>
/// Carries the auto-oriented "I want a node here" intent through the
/// picker round-trip. The caller sets the context before opening
/// the overlay; the picker reads it to decide what to wire up on commit.
/// </summary>
public abstract record NodePickerContext
{
    /// <summary>
    /// Places a new node without wiring it to anything.
    /// </summary>
    public sealed record AddNew : NodePickerContext;

    /// <summary>Insert by splitting an existing connection.</summary>
    public sealed record InsertBetween(string ConnectionId) : NodePickerContext;

    /// <summary>
    /// Adds a new node as another branch after the given node.
    /// </summary>
    public sealed record AddBranch(string AfterNodeId) : NodePickerContext;
    /// <summary>
    /// OutputIndex picks which output of the node the new node is wired from; it defaults to the
    /// first output.
    /// </summary>
    public sealed record AddAfterNode(string NodeId, int OutputIndex = 0) : NodePickerContext;
}
