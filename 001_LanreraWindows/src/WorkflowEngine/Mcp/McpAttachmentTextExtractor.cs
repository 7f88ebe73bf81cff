/*
 * Turns attachment bytes into plain text for MCP tools. Text formats are decoded as UTF-8. Other
 * input is sent by its resolved format to the DOCX, PDF, legacy Word or HWP extractor, and an
 * unrecognized format returns Unsupported. The local extractors report problems as Failed results
 * rather than throwing, and they return Empty when the text is only whitespace.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.WorkflowEngine.Mcp.Tools;
using UglyToad.PdfPig.Content;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

public sealed class McpAttachmentTextExtractor : IMcpAttachmentTextExtractor
{
    // DOCX 엔트리는 포장을 푼 크기가 무한히 커질 수 있어 누적 바이트로 상한을 둔다.
    private const int MaxDocxEntryBytes = 16 * 1024 * 1024;

    public bool IsDocumentFormat(string ext, string mime)
        => AttachmentTextExtractor.IsDocumentFormat(ext, mime);

    public Task<McpExtractResult> ExtractTextAsync(byte[] data, string ext, string mime, CancellationToken ct = default)
    {
        // Only the extension is lowercased; the MIME type is passed to the format checks exactly
        // as received.
        var lower = ext.ToLowerInvariant();
        if (AttachmentTextExtractor.IsTextFormat(lower, mime))
            return Task.FromResult(DecodeText(data));

        // Only the HWP path is awaited and uses ct. Every other branch runs synchronously inside
        // an already completed task.
        return AttachmentTextExtractor.ResolveFormat(lower, mime) switch
        {
            "docx" => Task.FromResult(ExtractDocx(data)),
            "pdf" => Task.FromResult(ExtractPdf(data)),
            "doc" => Task.FromResult(LegacyWordTextExtractor.Extract(data)),
            "hwp" => AttachmentTextExtractor.ExtractHwpAsync(data, ct),
            _ => Task.FromResult(McpExtractResult.Unsupported())
        };
    }

    private static McpExtractResult ExtractDocx(byte[] data)
    {
        try
        {
            using var ms = new MemoryStream(data);
            using var archive = new ZipArchive(ms, ZipArchiveMode.Read);
            // Only the main document part is read, so text in other archive entries is not
            // extracted.
            var entry = archive.GetEntry("word/document.xml");
            if (entry == null)
                return McpExtractResult.Failed("word/document.xml 없음 (DOCX 형식 아님)");
            // The declared size is checked first as a cheap early rejection, before any
            // decompression takes place.
            if (entry.Length > MaxDocxEntryBytes)
                return McpExtractResult.Failed("문서가 너무 큼");

            // 선언된 크기만 믿지 않는다 — 실제로 읽은 바이트로도 상한을 지킨다.
            using var entryStream = entry.Open();
            using var buffered = new MemoryStream();
            var chunk = new byte[81920];
            int read;
            while ((read = entryStream.Read(chunk, 0, chunk.Length)) > 0)
            {
                // The check happens before writing, so the buffer never exceeds 16,777,216 bytes.
                // For example, 16,700,000 bytes already buffered plus a read of 81,920 makes
                // 16,781,920, which fails the check.
                if (buffered.Length + read > MaxDocxEntryBytes)
                    return McpExtractResult.Failed("문서가 너무 큼");
                buffered.Write(chunk, 0, read);
            }

            var text = AttachmentTextExtractor.ParseDocxDocumentXml(buffered.ToArray());
            return string.IsNullOrWhiteSpace(text) ? McpExtractResult.Empty() : McpExtractResult.Success(text);
        }
        catch (Exception ex)
        {
            return McpExtractResult.Failed(ex.Message);
        }
    }

    private static McpExtractResult ExtractPdf(byte[] data)
    {
        try
        {
            // A non-null result means the PDF size was rejected, and that result is returned
            // unchanged.
            var sizeLimited = AttachmentTextExtractor.CheckPdfSize(data.Length);
            if (sizeLimited != null)
                return sizeLimited;

            using var ms = new MemoryStream(data);
            using var document = UglyToad.PdfPig.PdfDocument.Open(ms);
            var sb = new StringBuilder();
            foreach (Page page in document.GetPages())
            {
                // AppendLine separates pages with newlines, and the trailing newline is removed by
                // the Trim below.
                sb.AppendLine(page.Text);
            }
            var text = sb.ToString().Trim();
            return string.IsNullOrWhiteSpace(text) ? McpExtractResult.Empty() : McpExtractResult.Success(text);
        }
        catch (Exception ex)
        {
            return McpExtractResult.Failed(ex.Message);
        }
    }

    private static McpExtractResult DecodeText(byte[] data)
    {
        try
        {
            // Encoding.UTF8 replaces invalid byte sequences with U+FFFD instead of throwing, so
            // malformed text still comes back as Success.
            var text = Encoding.UTF8.GetString(data);
            return string.IsNullOrWhiteSpace(text) ? McpExtractResult.Empty() : McpExtractResult.Success(text);
        }
        catch (Exception ex)
        {
            return McpExtractResult.Failed(ex.Message);
        }
    }

}
