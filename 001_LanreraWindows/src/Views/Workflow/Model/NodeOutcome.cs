namespace Lanrera.Windows.Views.Workflow.Model;

using System.Collections.Generic;

/// <summary>
/// What one node produced in a run: the node, its raw type, the kind of result and its labelled fields.
/// </summary>
public sealed record NodeOutcome(
    string NodeId,
    string NodeTypeRaw,
    NodeOutcomeKind Kind,
    IReadOnlyList<NodeOutcomeField> Fields);

/// <summary>One labelled value of a node's outcome; the label is a localization key.</summary>
public sealed record NodeOutcomeField(string LabelKey, NodeOutcomeValue Value);
