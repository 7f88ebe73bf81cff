using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanrera.Windows.WorkflowEngine.Mcp;
using Lanrera.Windows.WorkflowEngine.Store;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Encodes a mail summary for an LLM-callable tool result: a report is serialized with snake_case
/// names and returned as a keyed map, a string is wrapped under "signal", and any other value is
/// serialized and wrapped under "signal".
/// </summary>
public static class MailSummarySignalEncodeTool
{
    /// <summary>
    /// Applies snake_case naming, so a property named SignalKey serializes as "signal_key".
    /// </summary>
    private static readonly JsonSerializerOptions SnakeOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public static Dictionary<string, object?> EncodeAny(object? value)
    {
        // Reports are tested before other types, so they keep their own keys instead of being
        // wrapped under "signal".
        if (value is MailSummaryReport report) return EncodeReport(report);

        if (value is string str) return new Dictionary<string, object?> { ["signal"] = str };

        // A null value, or one whose serialization fails, ends up as {"signal": null}.
        return new Dictionary<string, object?> { ["signal"] = EncodeViaJson(value) };
    }

    /// <summary>
    /// Returns the report's own keys when it serializes to an object, otherwise only its summary.
    /// </summary>
    private static Dictionary<string, object?> EncodeReport(MailSummaryReport report)
    {
        // The result is a keyed map only if McpJson.Sanitize returns a Dictionary; any other shape
        // or a failure falls back to the summary alone.
        if (EncodeViaJson(report) is Dictionary<string, object?> keyed) return keyed;
        return new Dictionary<string, object?> { ["summary"] = report.Summary };
    }

    public static string Describe(MailSummaryException ex)
    {
        var prefix = ex.Reason switch
        {
            MailSummaryErrorReason.SummaryNotRun => "run_mail_summary was not run first in this cycle: ",
            MailSummaryErrorReason.UnknownSignalKey => "Unknown signal_key: ",
            MailSummaryErrorReason.LlmExtractFailed => "LLM extraction failed: ",
            _ => ""
        };
        // Unmatched reasons add no prefix, so only the exception message is returned.
        return prefix + ex.Message;
    }

    private static object? EncodeViaJson(object? value)
    {
        if (value is null) return null;

        try
        {
            // Serializes by runtime type, so properties of derived types are included as well.
            var json = JsonSerializer.Serialize(value, value.GetType(), SnakeOptions);
            // The parsed document is cloned before it is disposed, so the sanitized value does not
            // depend on the document's buffer.
            using var doc = JsonDocument.Parse(json);
            return McpJson.Sanitize(doc.RootElement.Clone())!;
        }
        catch
        {
            // Any serialization or parse failure is swallowed and returns null, so callers never
            // receive an exception.
            return null;
        }
    }
}
