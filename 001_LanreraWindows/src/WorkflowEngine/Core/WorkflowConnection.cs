/*
 * A connection links one node's output port to another node's input port, and two connections are
 * equal only when the Id and every other property match.
 */
namespace Lanrera.Windows.WorkflowEngine.Core;

public sealed class WorkflowConnection : IEquatable<WorkflowConnection>
{
    /// <summary>
    /// Each instance gets a new GUID unless an initializer sets Id, so two separately built edges
    /// with identical endpoints and ports still compare unequal.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString();
    public required string FromNodeId { get; set; }
    public required string ToNodeId { get; set; }
    public int FromOutputIndex { get; set; }
    public int ToInputIndex { get; set; }
    public string? Label { get; set; }

    public bool Equals(WorkflowConnection? other) =>
        other is not null &&
        Id == other.Id &&
        FromNodeId == other.FromNodeId &&
        ToNodeId == other.ToNodeId &&
        FromOutputIndex == other.FromOutputIndex &&
        ToInputIndex == other.ToInputIndex &&
        Label == other.Label;

    public override bool Equals(object? obj) => obj is WorkflowConnection c && Equals(c);
    public override int GetHashCode() => HashCode.Combine(Id, FromNodeId, ToNodeId, FromOutputIndex, ToInputIndex, Label);
}
