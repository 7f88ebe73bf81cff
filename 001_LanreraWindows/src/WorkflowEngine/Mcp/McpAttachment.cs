namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// Attachment metadata. Carries no raw binary data.
/// </summary>
/// <param name="Filename">Original filename.</param>
/// <param name="MimeType">MIME type (e.g. <c>application/pdf</c>).</param>
/// <param name="Size">Size in bytes.</param>
/// <param name="IsInline">Whether the part is inline.</param>
/// <param name="HasData">True when the attachment's bytes are available.</param>
/// <param name="PartId">MIME part identifier.</param>
/// <param name="LocalPath">Filesystem path to a local copy, or null.</param>
public sealed record McpAttachment(
    string Filename,
    string MimeType,
    long Size,
    bool IsInline,
    bool HasData,
    string PartId,
    string? LocalPath);
