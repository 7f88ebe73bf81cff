/*
 * An app event carrying a workflow id and a tab to navigate to.
 */
using Lanrera.Windows.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

public sealed record McpNavigateToWorkflowEvent(string WorkflowId, string Tab) : AppEvent;
