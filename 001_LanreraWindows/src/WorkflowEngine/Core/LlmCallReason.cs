using System.Globalization;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Reason tokens for <see cref="LlmCallOutcome.Failed"/>.
/// </summary>
public static class LlmCallReason
{
    public const string HttpFailed = "http_failed";

    public const string Cancelled = "cancelled";

    public const string SerializeFailed = "serialize_failed";

    /// <summary>The user has not consented to sending data to the LLM.</summary>
    public const string ConsentRequired = "consent_required";

    public static string HttpStatus(int statusCode) => $"http_{statusCode}";

    /// <summary>Reads the status code back from an http_{status} token.</summary>
    public static bool TryParseHttpStatus(string? reason, out int statusCode)
    {
        statusCode = 0;
        // The length check needs at least one character after "http_", so "http_" alone is
        // rejected before parsing.
        if (reason is not { Length: > 5 } r || !r.StartsWith("http_", StringComparison.Ordinal))
        {
            return false;
        }

        // NumberStyles.None rejects signs and whitespace, so "http_-1" or "http_ 5" fail;
        // "http_failed" also fails here, since it is not numeric.
        return int.TryParse(r.AsSpan(5), NumberStyles.None, CultureInfo.InvariantCulture, out statusCode);
    }
}
