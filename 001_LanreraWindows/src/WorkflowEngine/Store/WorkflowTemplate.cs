/*
 * Describes a reusable workflow template, whose node count is derived from its list of node type
 * names.
 */
using System.Collections.Generic;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Store;

public sealed record WorkflowTemplate(
    string Id,
    string Name,
    string Description,
    TemplateCategory Category,
    IReadOnlyList<string> NodeTypes)
{
    public int NodeCount => NodeTypes.Count;
}
