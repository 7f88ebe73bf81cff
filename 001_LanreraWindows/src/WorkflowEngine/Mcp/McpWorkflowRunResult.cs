using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>The outcome of one workflow run: everything the dispatcher needs to hand the
/// result back to the caller.</summary>
/// <param name="RunId">The persisted run id; "" when the engine rejected the request
/// outright or failed before it could persist.</param>
/// <param name="Success">The engine's <c>success</c> verdict.</param>
/// <param name="NodeCount">Executed node count.</param>
/// <param name="Error">One-line reason when <paramref name="Success"/> is false.</param>
/// <param name="Warnings">The engine's <c>warnings[]</c>: per-stage nulls
/// and fallbacks. Optional, so existing callers are unaffected.</param>
public sealed record McpWorkflowRunResult(
    string RunId,
    bool Success,
    int NodeCount,
    string Error,
    IReadOnlyList<McpRunWarning>? Warnings = null);
