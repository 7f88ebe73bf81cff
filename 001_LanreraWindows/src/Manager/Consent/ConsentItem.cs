/*
 * Consent items, ranging from AI mail use to age and improvement analysis.
 */
namespace Lanrera.Windows.Manager.Consent;

public enum ConsentItem
{
    AiMail,
    OrgSuggest,
    WritingStyle,
    AccountRetention,
    Age14,
    ImprovementAnalysis,
}
