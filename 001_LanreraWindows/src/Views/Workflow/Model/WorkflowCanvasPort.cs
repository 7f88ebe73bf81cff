/*
 * Names a node's port by kind and branch index, default zero.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanrera.Windows.Views.Workflow.Model;

public readonly record struct WorkflowCanvasPort(string NodeId, WorkflowPortKind Kind, int BranchIndex = 0);
