using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// The graph support a host supplies to the storage-free WorkflowEngine:
/// composition building blocks — node construction, config merging/decoding,
/// layout, connection building.
/// </summary>
public interface IMcpWorkflowGraphSupport
{
    /// <summary>Creates one composition node of the type.</summary>
    WorkflowNode? CreateNode(WorkflowNodeType nodeType, double x, double y);

    /// <summary>Merges an override config over a base config.</summary>
    WorkflowNodeConfig? MergeConfig(WorkflowNodeConfig baseConfig, WorkflowNodeConfig overrideConfig);

    /// <summary>Decodes the proposal wire's config object into a typed config.</summary>
    WorkflowNodeConfig? DecodeConfig(IReadOnlyDictionary<string, object?> dict);

    /// <summary>Decodes the proposal wire's config object into a typed config.
    /// <paramref name="error"/> is null on success and names the failure
    /// otherwise.</summary>
    WorkflowNodeConfig? DecodeConfig(IReadOnlyDictionary<string, object?> dict, out string? error)
    {
        // The default overload reuses the plain decoder and cannot tell why decoding failed. A
        // null result therefore gets one generic message, and any non-null config is taken as
        // success with a null error.
        var config = DecodeConfig(dict);
        // Error is set on every path, as an out parameter requires: null exactly when a config
        // came back, so callers can branch on either value and get the same answer. An
        // implementation that can name the real cause overrides this method to give a specific
        // reason.
        error = config == null ? "the config object could not be decoded" : null;
        return config;
    }

    /// <summary>
    /// Orders the nodes so that a consumer comes after its producers.
    /// </summary>
    void EnsureDependencyOrder(List<WorkflowNode> nodes);

    /// <summary>Builds the composition's connections.</summary>
    List<WorkflowConnection> BuildConnections(IReadOnlyList<WorkflowNode> nodes);

    /// <summary>Runs the composition's own auto-layout.</summary>
    void ApplyLayout(List<WorkflowNode> nodes, IReadOnlyList<WorkflowConnection> connections);

    /// <summary>Clash prevention for in-place composition: the requested
    /// position if free, otherwise the nearest free slot.</summary>
    WorkflowPoint NearestAvailablePosition(WorkflowPoint desired, IReadOnlyList<WorkflowNode> existing);

    /// <summary>The portable width floor of a compact node card.</summary>
    double CompactBoundaryWidth { get; }

    /// <summary>The branch label a composition node's output edge carries for
    /// the given output index.</summary>
    string BranchLabelForOutputIndex(int index);

    /// <summary>The node type's configurable slots, served when the assistant
    /// composes or edits a node's config. Null = not a composition type.</summary>
    McpNodeConfigFields? ConfigFields(WorkflowNodeType nodeType);

    /// <summary>Required config fields the supplied config leaves unset.
    /// Empty = nothing missing. <paramref name="config"/> may be null.</summary>
    IReadOnlyList<string> MissingRequiredFields(
        WorkflowNodeType nodeType, WorkflowNodeConfig? config);
}
