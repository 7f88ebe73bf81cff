namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// End classification tool.
///
/// Decides which <c>(EndType, AutomationType)</c> pair a workflow ending gets.
/// The tool is a pure leaf — it only returns constant strings.
/// </summary>
public static class EndClassificationTool
{
    /// The metadata key of the end type.
    public const string EndTypeKey = "end_type";

    /// The metadata key of the automation type.
    public const string AutomationTypeKey = "workflow_automation_type";

    /// <summary>The four endings, each mapped to one <see cref="Classification"/>.</summary>
    public enum End
    {
        /// <summary>
        /// The enum order is not used; each value maps explicitly in Classify.
        /// </summary>
        Simple,
        Drafting,
        AiProposal,
        NoAction,
    }

    /// <param name="EndType">The end type (end · drafting · ai_proposal · no_action).</param>
    /// <param name="AutomationType">The automation level (completed · partial · ai_assisted · fully_automated).</param>
    public readonly record struct Classification(string EndType, string AutomationType);

    /// <summary>Ending kind → (EndType, AutomationType) pair.</summary>
    public static Classification Classify(End end) => end switch
    {
        End.Simple => new Classification("end", "completed"),
        End.Drafting => new Classification("drafting", "partial"),
        End.AiProposal => new Classification("ai_proposal", "ai_assisted"),
        End.NoAction => new Classification("no_action", "fully_automated"),
        _ => throw new ArgumentOutOfRangeException(nameof(end), end, null),
    };
}
