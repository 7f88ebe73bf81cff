using System;
using System.Collections.Generic;
using System.Linq;
using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Resolves {{placeholder}} tokens in a mail body (substitution, pure) and
/// computes the target and new text for the Tokens buttons, which insert into an
/// action node's AiPrompt text.
/// </summary>
public static class BodyTokenInsertTool
{
    /// <summary>
    /// The field the Tokens buttons write.
    /// </summary>
    public const string AiPromptField = "AiPrompt";

    /// <summary>
    /// Substitute @{{key}}@ tokens in @body@ with their values; tokens absent from the dictionary are left
    /// verbatim.
    /// </summary>
    public static string Substitute(string body, IReadOnlyDictionary<string, string> tokens)
    {
        // With no tokens the body is returned unchanged, even when it is null.
        if (tokens == null || tokens.Count == 0)
        {
            return body;
        }

        string result = body;
        foreach (var (key, value) in tokens)
        {
            // Replacements run in dictionary order, so a value that itself contains a later key's
            // token is also replaced.
            result = result.Replace("{{" + key + "}}", value);
        }

        return result;
    }

    /// <summary>
    /// The target action node, the field to write, its new text, and whether the host should select the
    /// inserted placeholder afterwards. Pure data: the host does the writing.
    /// </summary>
    public sealed record InsertTarget(string NodeId, string Field, string NewText, bool SelectAfterInsert);

    /// <summary>
    /// Resolve where a Tokens-button click aims: the selected node when it is an action node, else the
    /// first action node in @nodes@, else @null@ when there is no action node. The placeholder is appended
    /// to the node's current text, separated by a space when that text is not empty.
    /// </summary>
    public static InsertTarget? Resolve(
        string? selectedNodeId, IReadOnlyList<WorkflowNode> nodes, string placeholder, Func<WorkflowNode, string> currentText)
    {
        if (selectedNodeId != null)
        {
            string selId = selectedNodeId;
            WorkflowNode? selected = nodes.FirstOrDefault(n => n.Id == selId);
            // A selected node that is missing or not an action node falls through to the first
            // action node.
            if (selected != null && selected.NodeType.Category() == WorkflowNodeCategory.Action)
            {
                string sel = currentText(selected) ?? "";
                // The insert into the selected node is not re-selected, while the fallback target
                // is, so focus moves to the node actually written.
                return new InsertTarget(selected.Id, AiPromptField, sel + (sel.Length == 0 ? "" : " ") + placeholder, false);
            }
        }

        WorkflowNode? first = nodes.FirstOrDefault(n => n.NodeType.Category() == WorkflowNodeCategory.Action);
        if (first == null)
        {
            return null;
        }

        string firstText = currentText(first) ?? "";
        // One space separates the placeholder from existing text; for empty text the placeholder
        // stands alone.
        return new InsertTarget(first.Id, AiPromptField, firstText + (firstText.Length == 0 ? "" : " ") + placeholder, true);
    }
}
