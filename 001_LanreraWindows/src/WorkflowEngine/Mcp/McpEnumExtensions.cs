/*
 * Maps sheet column types, value shapes and mail tracking statuses to lowercase wire strings, back
 * from them, or to display text. RawValue and ParseColumnType are inverses for the six listed
 * column types, and both treat anything unrecognised as Text.
 */
using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

public static partial class McpEnumExtensions
{
    /// <summary>
    /// Unlisted members also yield "text", so the wire value is always one of the six strings
    /// below.
    /// </summary>
    public static string RawValue(this DataSheetColumnType t) => t switch
    {
        DataSheetColumnType.Text => "text",
        DataSheetColumnType.Email => "email",
        DataSheetColumnType.Status => "status",
        DataSheetColumnType.Number => "number",
        DataSheetColumnType.Date => "date",
        DataSheetColumnType.Url => "url",
        _ => "text"
    };

    /// <summary>
    /// Matching is exact and case-sensitive: null, "text", "Email" or any unknown string all become
    /// Text, so "Date" parses to Text rather than Date.
    /// </summary>
    public static DataSheetColumnType ParseColumnType(this string? raw) => raw switch
    {
        "email" => DataSheetColumnType.Email,
        "status" => DataSheetColumnType.Status,
        "number" => DataSheetColumnType.Number,
        "date" => DataSheetColumnType.Date,
        "url" => DataSheetColumnType.Url,
        _ => DataSheetColumnType.Text
    };

    /// <summary>Wire code of a column's value shape (analyze_sheet_columns): the lower-case name.</summary>
    public static string RawValue(this Lanrera.Windows.WorkflowEngine.Core.SheetColumnAffinityTool.ValueShape s) =>
        s.ToString().ToLowerInvariant();

    /// <summary>
    /// Statuses without a key fall back to ToString, which gives the enum member name.
    /// </summary>
    public static string DisplayName(this MailTrackingStatus s) => s switch
    {
        MailTrackingStatus.Pending => McpSummaryLocalizer.L("wf.dataSheet.mailStatus.pending"),
        MailTrackingStatus.Sent => McpSummaryLocalizer.L("wf.dataSheet.mailStatus.sent"),
        MailTrackingStatus.Delivered => McpSummaryLocalizer.L("wf.dataSheet.mailStatus.delivered"),
        MailTrackingStatus.Opened => McpSummaryLocalizer.L("wf.dataSheet.mailStatus.opened"),
        MailTrackingStatus.Replied => McpSummaryLocalizer.L("wf.dataSheet.mailStatus.replied"),
        MailTrackingStatus.Bounced => McpSummaryLocalizer.L("wf.dataSheet.mailStatus.bounced"),
        MailTrackingStatus.NoResponse => McpSummaryLocalizer.L("wf.dataSheet.mailStatus.noResponse"),
        _ => s.ToString()
    };
}
