/*
 * Maps the four end-node types to EndClassificationTool.End values and forwards classification to
 * EndClassificationTool. PublicOutputKeys holds the two output keys end nodes expose, compared
 * ordinally.
 */
namespace Lanrera.Windows.WorkflowEngine.Core;

public sealed class EndNodeManager
    {
        /// <summary>
        /// Null marks any node type that is not one of the four end kinds.
        /// </summary>
        public EndClassificationTool.End? MapNodeType(WorkflowNodeType nodeType) => nodeType switch
        {
            WorkflowNodeType.EndSimple => EndClassificationTool.End.Simple,
            WorkflowNodeType.EndDrafting => EndClassificationTool.End.Drafting,
            WorkflowNodeType.EndAIProposal => EndClassificationTool.End.AiProposal,
            WorkflowNodeType.EndNoAction => EndClassificationTool.End.NoAction,
            _ => null,
        };
        public EndClassificationTool.Classification ClassifyEnd(EndClassificationTool.End end) =>
            EndClassificationTool.Classify(end);
        public static readonly System.Collections.Generic.IReadOnlySet<string>
            PublicOutputKeys = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal)
            {
                "end_type",
                "workflow_automation_type",
            };
    }
