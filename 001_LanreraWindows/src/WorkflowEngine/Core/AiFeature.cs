/*
 * Holds the fixed lowercase tokens that name each AI feature. FromAction turns a workflow action
 * name into one of these tokens, and IsProse tells which features answer in natural-language text
 * instead of JSON. Action names with no mapping go through SanitizeToken, so the result is always
 * a short token made of safe characters.
 */
namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// AI 기능(feature)의 표준 식별어.
/// </summary>
public static class AiFeature
{
    public const string Summary = "summary";
    public const string Classify = "classify";
    public const string ReplyDraft = "reply_draft";
    public const string Compose = "compose";
    public const string Subject = "subject";
    public const string Document = "document";
    public const string BodyRework = "body_rework";
    public const string Watermark = "watermark";
    public const string FilterJudge = "filter_judge";
    public const string TriggerJudge = "trigger_judge";
    public const string AttachJudge = "attach_judge";
    public const string Judge = "judge";
    public const string Recipient = "recipient";
    public const string OrgPlace = "org_place";
    public const string OrgGroup = "org_group";
    public const string OrgRecommend = "org_recommend";
    public const string OrgSummary = "org_summary";
    public const string OrgFlow = "org_flow";
    public const string SheetExtract = "sheet_extract";
    public const string CalendarExtract = "calendar_extract";
    public const string FilePick = "file_pick";
    public const string FileSummary = "file_summary";
    public const string MailSummary = "mail_summary";
    public const string WebSearch = "web_search";
    public const string WebExtract = "web_extract";
    public const string Extract = "extract";
    public const string AgentTurn = "agent_turn";
    public const string Ask = "ask";
    public const string AiProposal = "ai_proposal";
    public const string QualityGate = "quality_gate";
    public const string DocumentTitle = "document_title";
    public const string AttachClassify = "attach_classify";
    public const string AttachFilename = "attach_filename";
    public const string Multiturn = "multiturn";
    public const string ContextSummary = "context_summary";
    public const string DraftReview = "draft_review";

    /// <summary>
    /// Five known action names map to feature constants, and an empty or null action gives
    /// "unknown". Any other name is sanitized instead of rejected, so "Web-Search!" becomes
    /// "websearch".
    /// </summary>
    public static string FromAction(string action) => action switch
    {
        "judgment" => Judge,
        "compose" => Compose,
        "document_compose" => Document,
        "recipient_suggestion" => Recipient,
        "workflow_ask" => Ask,
        "" or null => "unknown",
        _ => SanitizeToken(action)
    };

    /// <summary>
    /// JSON 계약이 아니라 자연언어 텍스트로 돌려주는 feature 인지.
    /// </summary>
    public static bool IsProse(string feature) => feature is
        Compose or ReplyDraft or Document or Subject or FileSummary;

    /// <summary>
    /// Keeps only ASCII letters, digits, '_' and '.', takes the first 32 characters that survive,
    /// and lowercases them. For example, "Sheet.Extract-v2" becomes "sheet.extractv2". When no
    /// character survives, the result is "unknown" rather than an empty string.
    /// </summary>
    private static string SanitizeToken(string s)
    {
        var chars = s
            .Where(c => c is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '_' or '.')
            .Take(32)
            .Select(char.ToLowerInvariant)
            .ToArray();
        return chars.Length == 0 ? "unknown" : new string(chars);
    }
}
