/*
 * Converts each WorkflowValidator issue into an MCP issue, keeping node name, field, message and
 * the Acceptable flag, and setting the error flag true only at Error severity.
 */
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// <see cref="WorkflowValidator"/> 에 MCP membrane 계약(<see cref="IMcpWorkflowValidator"/>)을 배선한다.
/// </summary>
public sealed class McpWorkflowValidator : IMcpWorkflowValidator
{
    public IReadOnlyList<McpValidationIssue> Validate(Core.WorkflowDefinition workflow) =>
        WorkflowValidator.Validate(workflow).Select(i => new McpValidationIssue(
            i.NodeName, i.Field, i.Message,
            i.Severity == ValidationIssue.SeverityLevel.Error,
            i.Acceptable
        )).ToList();
}
