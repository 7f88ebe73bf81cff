using Lanrera.Windows.WorkflowEngine.Models;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// Discriminated union — the UI can pattern-match cleanly:
/// switch (event) { case ToolCallStarted t => …; case ToolCallCompleted c => …; default => }
/// </summary>
public abstract record McpStreamEvent
{
    /// <summary>Reasoning text from the model, with an optional turn.</summary>
    public sealed record Thinking(string Text, string? Turn = null) : McpStreamEvent;

    /// <summary>A tool is about to execute (tool name + human-readable name).</summary>
    public sealed record ToolCallStarted(string ToolName, string DisplayName) : McpStreamEvent;

    /// <summary>A tool returned; carries the resulting display block.</summary>
    public sealed record ToolCallCompleted(McpToolCallDisplay Display) : McpStreamEvent;

    /// <summary>The agent invoked AskUser; the panel must surface this to the user.</summary>
    public sealed record AskUserRequired(McpAskUserRequest Request) : McpStreamEvent;

    /// <summary>Streaming partial content.</summary>
    public sealed record PartialText(string Text, string? Turn = null) : McpStreamEvent;

    /// <summary>Phase transitioned.</summary>
    public sealed record PhaseChanged(string To, string Message) : McpStreamEvent;

    /// <summary>Plan finalised with step count.</summary>
    public sealed record PlanCreated(int StepCount) : McpStreamEvent;

    /// <summary>Step execution started.</summary>
    public sealed record StepStarted(string Title, int Index, int Total) : McpStreamEvent;

    /// <summary>Final assistant message + rollup of tool calls.</summary>
    public sealed record Completed(
        string Text,
        IReadOnlyList<McpToolCallDisplay> ToolCalls,
        AgentRunDiagnosis? Diagnosis = null,
        string? Model = null) : McpStreamEvent;

    /// <summary>Unrecoverable error.</summary>
    public sealed record Error(McpClientException Exception, AgentRunDiagnosis? Diagnosis = null) : McpStreamEvent;
}
