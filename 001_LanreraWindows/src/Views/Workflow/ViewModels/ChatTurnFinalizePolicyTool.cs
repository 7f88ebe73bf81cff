/*
 * Finalize rules for a chat turn: keep a diagnosis only when it shows a card, substitute localized
 * text for empty completion or error text, and finalize on cancel only when current and allowed to
 * touch the anchor.
 */
using Lanrera.Windows.WorkflowEngine.Models;
using Lanrera.Windows.Views.Workflow.SettingsPanels;

namespace Lanrera.Windows.Views.Workflow.ViewModels;

public static class ChatTurnFinalizePolicyTool
{
    public static AgentRunDiagnosis? CardDiagnosis(AgentRunDiagnosis? diagnosis)
    {
        return diagnosis is { ShowsCard: true } ? diagnosis : null;
    }

    public static string CompletedText(string text) =>
        !string.IsNullOrEmpty(text) ? text : WorkflowLocalizer.L("wf.chat.requestProcessed");

    public static string ErrorText(string? message) =>
        !string.IsNullOrEmpty(message) ? message : WorkflowLocalizer.L("wf.chat.genericError");

    public static bool MayFinalizeOnCancel(bool isStale, bool mayTouchStreamAnchor) =>
        !isStale && mayTouchStreamAnchor;
}
