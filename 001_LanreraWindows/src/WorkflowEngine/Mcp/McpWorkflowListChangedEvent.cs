using Lanrera.Windows.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// <para><b>The saved workflow list changed.</b></para>
/// </summary>
public sealed record McpWorkflowListChangedEvent : AppEvent;
