namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// One file source's extraction outcome as an explicit verdict, so
/// callers act on validity rather than on "no exception": scanned
/// PDFs (blank text layers) and corrupted files report a stated
/// verdict instead of silently dropping content.
/// </summary>
/// <param name="Status">The verdict — <see cref="Kind.Success"/>
/// carries text, every negative verdict may carry <paramref name="Detail"/>
/// naming the cause.</param>
public sealed record McpExtractResult(
    McpExtractResult.Kind Status,
    string? Text = null,
    string? Detail = null)
{
    /// <summary>
    /// Only a success carries text; every other factory leaves Text null, so callers check Status
    /// rather than test Text for null or empty.
    /// </summary>
    public static McpExtractResult Success(string text) => new(Kind.Success, text, null);
    public static McpExtractResult Empty() => new(Kind.Empty, null, null);
    /// <summary>
    /// Here Detail names the missing tool rather than a failure reason, keeping a host
    /// configuration gap separate from a failed attempt.
    /// </summary>
    public static McpExtractResult ToolMissing(string tool) => new(Kind.ToolMissing, null, tool);
    /// <summary>
    /// Detail carries the failure reason, for example a crash or corrupted input, and this kind is
    /// kept for attempts that genuinely ran.
    /// </summary>
    public static McpExtractResult Failed(string reason) => new(Kind.Failed, null, reason);
    /// <summary>
    /// Neither Empty nor Unsupported carries detail: the first means the file was read and held no
    /// text, the second means no attempt was made at all.
    /// </summary>
    public static McpExtractResult Unsupported() => new(Kind.Unsupported, null, null);

    /// <summary>The validity verdict. <see cref="Unsupported"/> is assigned
    /// for every file kind the transport can never extract, keeping the
    /// attempt-failed verdicts reserved for genuine failures (tool
    /// present, source corrupt).</summary>
    public enum Kind
    {
        /// <summary>Real extracted text.</summary>
        Success,

        /// <summary>Definitive empty: the tool READ the file and found
        /// no text layer (e.g. scanned PDFs).</summary>
        Empty,

        /// <summary>The host has no compatible extraction backend
        /// configured for this file kind.</summary>
        ToolMissing,

        /// <summary>An attempt that did not produce text: tool crash,
        /// corrupted input, or any other failure —
        /// <paramref name="Detail"/> carries the reason.</summary>
        Failed,

        /// <summary>The file type is outside the supported document
        /// types; no extraction is attempted.</summary>
        Unsupported,
    }
}
