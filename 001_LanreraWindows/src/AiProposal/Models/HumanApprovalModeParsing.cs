/*
 * Maps a stored mode string to HumanApprovalMode. Only the exact value "ai_proposal" yields
 * AiProposal; null or anything else gives DraftReview.
 */
using Lanrera.Windows;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.AiProposal.Models;

/// <summary>Parses persisted human-approval mode strings.</summary>
public static class HumanApprovalModeParsing
{
    public static HumanApprovalMode ParseMode(string? raw) => raw switch
    {
        "ai_proposal" => HumanApprovalMode.AiProposal,
        _ => HumanApprovalMode.DraftReview,
    };
}
