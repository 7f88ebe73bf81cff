using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrera.Windows.Models;

/// <summary>Rules shared by the callers that stamp or read an <see cref="EmailEntity"/>.</summary>
public static class EmailEntityExtensions
{
    /// <summary>
    /// Stamps who handled the mail, only when nobody has been recorded yet: the first actor wins.
    /// </summary>
    public static void SetProcessedByIfNil(this EmailEntity email, string processedBy)
    {
        if (email == null || string.IsNullOrEmpty(processedBy)) return;
        if (string.IsNullOrEmpty(email.ProcessedBy)) email.ProcessedBy = processedBy;
    }

    /// <summary>
    /// The ProcessedBy value for a command source: the user's own actions give "user", an agent or
    /// workflow source ("mcp_agent", "workflow...") gives "workflow".
    /// </summary>
    public static string ProcessedByForSource(string? source) =>
        string.IsNullOrEmpty(source) || string.Equals(source, "user", StringComparison.OrdinalIgnoreCase)
            ? "user"
            : "workflow";

    /// <summary>
    /// The AI data row of the mail for a language: taken from <paramref name="entries"/> when given,
    /// else from the mail's loaded <see cref="EmailEntity.AiDataEntries"/>; among rows of that
    /// language with a summary, the latest update wins. Null when there is none.
    /// </summary>
    public static EmailAIDataEntity? ResolvedAISummaryEntry(EmailEntity email, string lang, IEnumerable<EmailAIDataEntity>? entries)
    {
        var source = entries ?? email?.AiDataEntries;
        if (source == null) return null;
        return source
            .Where(d => d != null
                        && (d.EmailId == null || email == null || string.Equals(d.EmailId, email.Id, StringComparison.Ordinal))
                        && string.Equals(d.Lang, lang, StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrEmpty(d.AiSummary))
            .OrderByDescending(d => d.UpdatedAt)
            .FirstOrDefault();
    }
}
