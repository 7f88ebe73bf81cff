/*
 * An app event carrying the name of a tab to switch to.
 */
using Lanrera.Windows.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

public sealed record McpSwitchTabEvent(string Tab) : AppEvent;
