/*
 * Formats AI API traffic into single-line messages under the "ai" category, using the
 * CategoryLogger level methods so per-category filtering and argument masking apply. Request,
 * response and failure lines each carry a bracketed tag, the endpoint, an attempt counter, and
 * sizes or durations formatted with the invariant culture. Responses log at Info or Error
 * depending on the status code. Request bodies are reduced to a shape description instead of raw
 * text.
 */
using Microsoft.Extensions.Logging;

namespace Lanrera.Windows.Logger;

/** 
 * AI API server-log equivalent.
 * Unified tag: [AI-AGENT] — easy to grep.
 */
public sealed class AILogger : CategoryLogger
{
    /// <summary>
    /// Fixes number formatting so decimals always use a dot, whatever the system locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// "AI" names the framework logger, while "ai" is the key LoggerManager checks; it has no
    /// default entry, so it follows MinimumLevel unless a level is set.
    /// </summary>
    public AILogger(ILoggerFactory f) : base(f.CreateLogger("AI"), "ai") { }

    // ─────────────────────────────────────────
    // AI general agent logs
    // ─────────────────────────────────────────
    public void Agent(string message) => Info("[AI-AGENT] {Message}", message);
    public void AgentDebug(string message) => Debug("[AI-AGENT] {Message}", message);
    public void AgentWarning(string message) => Warn("[AI-AGENT] {Message}", message);
    public void AgentError(string message) => Error("[AI-AGENT] {Message}", message);
    
    // ─────────────────────────────────────────
    // API request log
    // ─────────────────────────────────────────
    public void LogRequest(string endpoint, string url, int bodySize,
                          int attempt, int maxRetries,
                          string method = "POST", string extraInfo = "")
    {
        // Example: a bodySize of 2560 gives 2.5, printed as "2.5".
        var bodySizeKB = (bodySize / 1024.0).ToString("F1", Inv);
        
        var logMessage = $"🚀 [AI-REQ] {method} {endpoint}" +
                        $" | URL: {url}" +
                        $" | Body: {bodySizeKB}KB ({bodySize}bytes)" +
                        $" | 시도: {attempt}/{maxRetries}";
        
        if (!string.IsNullOrEmpty(extraInfo))
        {
            logMessage += $" | {extraInfo}";
        }
        
        // The built text goes in as the {Message} argument, not as the template, so braces in a
        // URL or extraInfo are not read as placeholders and the string passes through argument
        // masking.
        Info("{Message}", logMessage);
    }
    
    /** 
     * API reception log (success or failure)
     */
    public void LogResponse(string endpoint, int statusCode, TimeSpan duration,
                           int responseSize, int attempt, int maxRetries,
                           string responsePreview = "", string extraInfo = "")
    {
        var durationSeconds = duration.TotalSeconds.ToString("F2", Inv);
        var responseSizeKB = (responseSize / 1024.0).ToString("F1", Inv);
        // Only 2xx counts as success; 204 logs at Info, while 304 or 500 logs at Error.
        var isSuccess = statusCode is >= 200 and <= 299;
        var emoji = isSuccess ? "✅" : "❌";
        
        var logMessage = $"{emoji} [AI-RES] {endpoint}" +
                        $" | HTTP {statusCode}" +
                        $" | 소요: {durationSeconds}s" +
                        $" | 응답크기: {responseSizeKB}KB ({responseSize}bytes)" +
                        $" | 시도: {attempt}/{maxRetries}";
        
        if (!string.IsNullOrEmpty(extraInfo))
        {
            logMessage += $" | {extraInfo}";
        }
        
        if (isSuccess)
        {
            Info("{Message}", logMessage);
        }
        else
        {
            Error("{Message}", logMessage);
        }
        
        // The preview goes on its own Debug line after the summary, and only when it is non-empty.
        if (!string.IsNullOrEmpty(responsePreview))
        {
            Debug("📋 [AI-RES-BODY] {Endpoint} | {Preview}", endpoint, responsePreview);
        }
    }
    
    /** 
     * AI request body log (control via debug levels)
     */
    public void LogRequestBody(string endpoint, byte[] bodyData, int previewChars = 5000)
    {
        // Privacy: never log the raw body; describe its shape only.
        string desc;
        try
        {
            // A null body is treated as empty. If decoding or Shape throws, only the exception
            // type name is logged.
            var bodyString = System.Text.Encoding.UTF8.GetString(bodyData ?? Array.Empty<byte>());
            desc = Lanrera.Windows.ViewModels.LogPrivacy.Shape(bodyString);
        }
        catch (Exception ex)
        {
            desc = $"(해석 실패 {ex.GetType().Name})";
        }
        // The byte count shows 0 for a null body.
        Debug("📤 [AI-REQ-BODY] {Endpoint} | {Bytes}B · {Shape}", endpoint, bodyData?.Length ?? 0, desc);
    }
    
    /** 
     * API Request failure log + error details
     */
    public void LogRequestFailure(string endpoint, string errorDescription, TimeSpan duration,
                                 int attempt, int maxRetries, bool isRetryable)
    {
        var durationSeconds = duration.TotalSeconds.ToString("F2", Inv);
        // Only changes the wording at the end of the line; failures always log at Error.
        var retryInfo = isRetryable ? "재시도 가능" : "재시도 불가";
        
        var logMessage = $"💥 [AI-ERR] {endpoint}" +
                        $" | 에러: {errorDescription}" +
                        $" | 소요: {durationSeconds}s" +
                        $" | 시도: {attempt}/{maxRetries}" +
                        $" | {retryInfo}";
        
        Error("{Message}", logMessage);
    }
}
