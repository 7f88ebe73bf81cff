/*
 * Four attachment tools share the IMcpServices container: listing one email's non-inline
 * attachments, saving attachments into a directory approved by the path sandbox, extracting text,
 * and searching emails that have attachments. Each tool checks its parameters and the services it
 * needs first, and reports problems through Fail results instead of throwing. Text extraction
 * tries strict UTF-8 for text formats, then the document extractor, and finally falls back to a
 * binary-file message. The search result hint tells the model to reuse the returned email_id
 * values with the other tools.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Lanrera.Windows.WorkflowEngine.Core;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

/// <summary>
/// Attachment handling — listing, saving, text extraction (text formats + PDF/DOCX/DOC/HWP via
/// the attachment text extractor) and search, all surfaced through the services exposed by
/// <see cref="IMcpServices"/>.
/// </summary>
public sealed class MCPListAttachmentsTool : McpToolBase
{
    private readonly IMcpServices _s;
    public MCPListAttachmentsTool(IMcpServices s) { _s = s; }

    public override string Name => "list_attachments";
    public override string Description =>
        "Lists the attachments of a specific email. Returns the filename, MIME type, size, and whether the data is available for download.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema =>
        new Dictionary<string, McpParamDef>
        {
            ["email_id"] = new(McpParamType.String, "Email ID or subject", Required: true),
        };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        var emailId = McpParams.String(p, "email_id");
        // Unlike the non-attachment tools, a missing parameter here yields a Fail result instead
        // of a MissingParameter exception.
        if (emailId is null) return McpToolResult.Fail("email_id is required");

        if (_s.MailCommand is null) return McpToolResult.Fail("Mail service is unavailable");
        // The single ID is wrapped in an array, and only the first fetched email is used.
        var email = (await _s.MailCommand.FetchEmailsAsync(new[] { emailId })).FirstOrDefault();
        if (email is null) return McpToolResult.Fail($"Email not found: {emailId}");

        // Inline parts are filtered out, so count excludes them and every listed entry has
        // is_inline false.
        var attachments = email.Attachments
            .Where(a => !a.IsInline)
            .Select(att =>
            {
                // An empty filename becomes "unknown" and an empty MIME type becomes
                // "application/octet-stream".
                var d = new Dictionary<string, object?>
                {
                    ["filename"] = string.IsNullOrEmpty(att.Filename) ? "unknown" : att.Filename,
                    ["mime_type"] = string.IsNullOrEmpty(att.MimeType) ? "application/octet-stream" : att.MimeType,
                    ["size"] = att.Size,
                    ["is_inline"] = att.IsInline,
                    ["has_data"] = att.HasData,
                };
                // Optional keys are only present when known.
                if (att.PartId is not null) d["part_id"] = att.PartId;
                if (att.LocalPath is not null) d["local_path"] = att.LocalPath;
                return d;
            })
            .ToList();

        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["email_id"] = emailId,
            ["count"] = attachments.Count,
            ["attachments"] = attachments,
        });
    }
}

/// <summary>
/// Saves one named attachment, or all of them when filename is omitted, into a directory that must
/// pass the path sandbox.
/// </summary>
public sealed class MCPSaveAttachmentTool : McpToolBase
{
    private readonly IMcpServices _s;
    public MCPSaveAttachmentTool(IMcpServices s) { _s = s; }

    public override string Name => "save_attachment";
    /// <summary>
    /// Marked Write because it creates files on local disk.
    /// </summary>
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;
    public override string Description =>
        "Saves email attachments to local disk. Specify a particular attachment by filename, or save all of them.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema =>
        new Dictionary<string, McpParamDef>
        {
            ["email_id"] = new(McpParamType.String, "Email ID or subject", Required: true),
            ["filename"] = new(McpParamType.String, "Specific filename to save (omit to save all)", Required: false),
            ["save_directory"] = new(McpParamType.String, "Destination directory path (default: ~/Downloads)", Required: false),
        };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        var emailId = McpParams.String(p, "email_id");
        if (emailId is null) return McpToolResult.Fail("email_id is required");

        if (_s.Attachments is null || _s.PathSandbox is null)
            return McpToolResult.Fail("Attachment service is unavailable");

        var filenameParam = McpParams.String(p, "filename");
        // Default to ~/Downloads, resolved through the path sandbox.
        var saveDir = McpParams.String(p, "save_directory") ?? "~/Downloads";
        // The path is resolved first, so a form like "~/Downloads" is expanded before validation.
        // The save then uses the NormalizedPath from the check, not the raw input.
        var expandedDir = _s.PathSandbox.ResolvedPath(saveDir);
        var pathCheck = _s.PathSandbox.Validate(expandedDir);
        // A rejected path fails with both the caller's original text and the sandbox's
        // DeniedReason.
        if (!pathCheck.Allowed)
            return McpToolResult.Fail($"Save path is not accessible: {saveDir} ({pathCheck.DeniedReason})");
        var saveDirPath = pathCheck.NormalizedPath;

        var results = await _s.Attachments.SaveAttachmentsAsync(emailId, filenameParam, saveDirPath);
        // Null means the email was not found; an empty list still succeeds with total 0.
        if (results is null) return McpToolResult.Fail($"Email not found: {emailId}");

        // Only the statuses "saved", "copied" and "downloaded" count as saved. For example,
        // statuses saved, downloaded and error give saved 2 and total 3, and every entry still
        // appears in files.
        var saved = results.Count(r => McpParams.AsString(McpParams.GetValueOrDefault(r, "status")) is "saved" or "copied" or "downloaded");
        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["email_id"] = emailId,
            ["total"] = results.Count,
            ["saved"] = saved,
            ["files"] = results,
            ["save_directory"] = saveDirPath,
        });
    }
}

/// <summary>
/// Extracts readable text from a single named attachment of one email.
/// </summary>
public sealed class MCPExtractAttachmentTextTool : McpToolBase
{
    /// <summary>
    /// With throwOnInvalidBytes set, invalid UTF-8 raises DecoderFallbackException instead of
    /// producing replacement characters, which is what lets non-UTF-8 bytes fall through to the
    /// later branches.
    /// </summary>
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);

    private readonly IMcpServices _s;
    public MCPExtractAttachmentTextTool(IMcpServices s) { _s = s; }

    public override string Name => "extract_attachment_text";
    public override string Description =>
        "Extracts the text content from an email attachment. Handles text files such as text/CSV/JSON as well as PDF, DOCX, DOC, and HWP documents.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema =>
        new Dictionary<string, McpParamDef>
        {
            ["email_id"] = new(McpParamType.String, "Email ID or subject", Required: true),
            ["filename"] = new(McpParamType.String, "Filename to extract", Required: true),
        };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        var emailId = McpParams.String(p, "email_id");
        if (emailId is null) return McpToolResult.Fail("email_id is required");
        var filename = McpParams.String(p, "filename");
        if (filename is null) return McpToolResult.Fail("filename is required");
        if (_s.Attachments is null) return McpToolResult.Fail("Attachment service is unavailable");

        // emailFound separates a missing email from an attachment whose bytes could not be loaded.
        var (bytes, mimeType, emailFound) = await _s.Attachments.LoadAttachmentBytesAsync(emailId, filename);
        var mime = mimeType;
        // This is checked before bytes, so a missing email is reported as such and not as
        // unreadable data.
        if (!emailFound) return McpToolResult.Fail($"Email not found: {emailId}");
        if (bytes is null) return McpToolResult.Fail($"Unable to read attachment data: {filename}");

        // The extension is taken without its dot and in lowercase: "Report.PDF" gives "pdf", and a
        // name without an extension gives "".
        var ext = Path.GetExtension(filename).TrimStart('.').ToLowerInvariant();

        // (a) Text formats — decoded as UTF8, clipped to 15,000-char budget.
        if (AttachmentTextExtractor.IsTextFormat(ext, mime))
        {
            string? text = null;
            try { text = StrictUtf8.GetString(bytes); }
            catch (DecoderFallbackException)
            {
                // UTF-8 이 아닌 바이트열 — 문서 · 바이너리 갈래로 넘어간다.
                // 디버그 로그를 남겨 조사 단서를 둔다.
                Log.Debug("[extract_attachment_text] UTF-8 아님 — 문서 · 바이너리 갈래로 size={Size}", bytes.Length);
            }
            // When decoding failed, text stays null and even a text-format attachment continues to
            // the document and binary checks.
            if (text is not null)
            {
                // content_length is the full decoded length, not the clipped one. A
                // 20,000-character file returns clipped content with content_length 20000.
                var (content, truncated) = ContentLimits.ClipToolResult(text, 15_000);
                return McpToolResult.Ok(new Dictionary<string, object?>
                {
                    ["filename"] = filename,
                    ["mime_type"] = mime ?? "text/plain",
                    ["content"] = content,
                    ["content_length"] = text.Length,
                    ["truncated"] = truncated,
                });
            }
        }

        // (b) Document formats (PDF, DOCX, DOC, HWP) — via the attachment text extractor.
        if (AttachmentTextExtractor.IsDocumentFormat(ext, mime) && _s.AttachmentTextExtractor is { } extractor)
        {
            // This runs only for document formats and only when an extractor service is present;
            // otherwise execution falls to the binary message.
            var r = await extractor.ExtractTextAsync(bytes, ext, mime);
            // Apart from Success, each handled status still returns Ok, with is_text false and an
            // explanatory message.
            switch (r.Status)
            {
                case McpExtractResult.Kind.Success:
                    // Null text is treated as empty, giving content_length 0.
                    var doc = r.Text ?? "";
                    var (content, truncated) = ContentLimits.ClipToolResult(doc, 15_000);
                    return McpToolResult.Ok(new Dictionary<string, object?>
                    {
                        ["filename"] = filename,
                        ["mime_type"] = mime ?? "application/octet-stream",
                        ["content"] = content,
                        ["content_length"] = doc.Length,
                        ["truncated"] = truncated,
                    });
                case McpExtractResult.Kind.Empty:
                    return McpToolResult.Ok(new Dictionary<string, object?>
                    {
                        ["filename"] = filename,
                        ["mime_type"] = mime ?? "unknown",
                        ["size"] = bytes.Length,
                        ["is_text"] = false,
                        ["message"] = "No extractable text was found in the document (it may be a scanned image).",
                    });
                // r.Detail supplies the name of the missing tool, and the extension is shown in
                // uppercase, for example "PDF".
                case McpExtractResult.Kind.ToolMissing:
                    return McpToolResult.Ok(new Dictionary<string, object?>
                    {
                        ["filename"] = filename,
                        ["mime_type"] = mime ?? "unknown",
                        ["size"] = bytes.Length,
                        ["is_text"] = false,
                        ["message"] = $"This is a {ext.ToUpperInvariant()} file. The tool required for text extraction ({r.Detail}) is not installed. Save it with save_attachment and open it directly.",
                    });
                // r.Detail is inserted directly into the failure message.
                case McpExtractResult.Kind.Failed:
                    return McpToolResult.Ok(new Dictionary<string, object?>
                    {
                        ["filename"] = filename,
                        ["mime_type"] = mime ?? "unknown",
                        ["size"] = bytes.Length,
                        ["is_text"] = false,
                        ["message"] = $"Text extraction failed: {r.Detail}. Save it locally with save_attachment.",
                    });
            }
        }

        // This fallback is reached for formats that are neither text nor document, for text that
        // failed UTF-8 decoding without a document match, when the extractor service is absent, or
        // for a status outside the four handled cases.
        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["filename"] = filename,
            ["mime_type"] = mime ?? "unknown",
            ["size"] = bytes.Length,
            ["is_text"] = false,
            ["message"] = "This is a binary file. Save it locally with save_attachment.",
        });
    }
}

/// <summary>
/// Searches emails that have attachments, with optional subject, filename, extension and sender
/// filters and a result limit.
/// </summary>
public sealed class MCPSearchAttachmentsTool : McpToolBase
{
    private readonly IMcpServices _s;
    public MCPSearchAttachmentsTool(IMcpServices s) { _s = s; }

    public override string Name => "search_attachments";
    public override string Description =>
        "Searches for emails that have attachments. Filters by subject, filename, file extension, sender, and more.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema =>
        new Dictionary<string, McpParamDef>
        {
            ["subject"] = new(McpParamType.String, "Email subject search term (optional)", Required: false),
            ["filename_keyword"] = new(McpParamType.String, "Filename search term (optional)", Required: false),
            ["extension_filter"] = new(McpParamType.String, "File extension filter (e.g. pdf, xlsx)", Required: false),
            ["sender"] = new(McpParamType.String, "Filter by sender email (optional)", Required: false),
            ["limit"] = new(McpParamType.Int, "Number of results (default 20)", Required: false),
        };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        if (_s.MailRead is null) return McpToolResult.Fail("Mail read service is unavailable");

        var subject = McpParams.String(p, "subject");
        var filenameKeyword = McpParams.String(p, "filename_keyword");
        // Lowercasing and removing every dot turn ".PDF" into "pdf".
        var extensionFilter = McpParams.String(p, "extension_filter")?.ToLowerInvariant().Replace(".", "");
        var sender = McpParams.String(p, "sender");
        // Defaults to 20; no range check is applied here.
        var limit = McpParams.Int(p, "limit") ?? 20;

        var results = await _s.MailRead.SearchAttachmentsAsync(
            subject, filenameKeyword, extensionFilter, sender, limit);

        // count and results are both capped at limit locally, so a service returning 30 rows with
        // limit 20 reports count 20.
        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["count"] = Math.Min(results.Count, limit),
            ["results"] = results.Take(limit).ToList(),
            ["hint"] = "For follow-up actions (save_attachment, list_attachments, etc.), use the email_id values from these results as-is.",
        });
    }
}
