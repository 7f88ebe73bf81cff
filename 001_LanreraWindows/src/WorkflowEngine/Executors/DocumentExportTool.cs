using System.Text;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Config;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>
/// 문서를 파일로 내보낸다 — 마크다운·텍스트는 UTF-8 그대로, PDF 는 <see cref="DocumentPDFRenderTool"/>
/// (MigraDocCore, 글꼴 원천 필요), Word(.docx)는 <see cref="DocumentDOCXRenderTool"/> 로 쓴다.
/// 형식은 설정이 정하거나 경로의 확장자가 정한다.
/// </summary>
public static class DocumentExportTool
{
    /// <summary>내보낼 경로가 설정되어 있는가.</summary>
    public static bool ShouldExport(string? path) => !string.IsNullOrWhiteSpace(path);

    /// <summary>경로 확장자로 형식을 고른다. 모르는 확장자는 마크다운.</summary>
    public static WorkflowDocumentExportFormat DetectFormat(string path) =>
        Path.GetExtension(path ?? string.Empty).ToLowerInvariant() switch
        {
            ".pdf" => WorkflowDocumentExportFormat.Pdf,
            ".docx" => WorkflowDocumentExportFormat.Docx,
            ".txt" => WorkflowDocumentExportFormat.Txt,
            _ => WorkflowDocumentExportFormat.Markdown,
        };

    /// <summary>PDF 는 글꼴 원천이 있어야 만들 수 있다. 나머지는 늘 된다.</summary>
    public static bool IsFormatSupported(WorkflowDocumentExportFormat format, bool hasPdfFontSource) =>
        format != WorkflowDocumentExportFormat.Pdf || hasPdfFontSource;

    /// <summary>로그·출력 변수에 쓰는 형식 이름(설정 값과 같은 낱말).</summary>
    public static string FormatToken(WorkflowDocumentExportFormat format) => format switch
    {
        WorkflowDocumentExportFormat.Txt => "txt",
        WorkflowDocumentExportFormat.Pdf => "pdf",
        WorkflowDocumentExportFormat.Docx => "docx",
        _ => "markdown",
    };

    private static string Extension(WorkflowDocumentExportFormat format) => format switch
    {
        WorkflowDocumentExportFormat.Txt => ".txt",
        WorkflowDocumentExportFormat.Pdf => ".pdf",
        WorkflowDocumentExportFormat.Docx => ".docx",
        _ => ".md",
    };

    /// <summary>경로의 확장자를 형식에 맞춘다 (이미 맞으면 그대로).</summary>
    public static string ApplyFormatExtension(string path, WorkflowDocumentExportFormat format)
    {
        var ext = Extension(format);
        return string.Equals(Path.GetExtension(path), ext, StringComparison.OrdinalIgnoreCase)
            ? path
            : Path.ChangeExtension(path, ext);
    }

    /// <summary>글을 UTF-8 파일로 쓴다. 폴더가 없으면 만든다. 쓴 전체 경로를 돌려준다.</summary>
    public static async Task<string> WriteAsync(string? content, string path, string nodeId = "")
    {
        var full = Prepare(path);
        await File.WriteAllTextAsync(full, content ?? string.Empty, new UTF8Encoding(false)).ConfigureAwait(false);
        Log.Debug("[DocumentExport] 텍스트 내보내기 node={Node} {Len}자", nodeId, (content ?? string.Empty).Length);
        return full;
    }

    /// <summary>형식에 맞춰 파일을 쓴다. PDF 인데 글꼴 원천이 없으면 실패한다.</summary>
    public static async Task<string> WriteFormattedAsync(string? content, string path,
        WorkflowDocumentExportFormat format, string title, string nodeId = "", IPdfFontSource? pdfFonts = null)
    {
        var text = content ?? string.Empty;
        switch (format)
        {
            case WorkflowDocumentExportFormat.Pdf:
            {
                if (pdfFonts is null)
                    throw new InvalidOperationException("PDF export needs a font source");
                var full = Prepare(path);
                var bytes = DocumentPDFRenderTool.Render(text, title, pdfFonts);
                await File.WriteAllBytesAsync(full, bytes).ConfigureAwait(false);
                Log.Debug("[DocumentExport] PDF 내보내기 node={Node} {Bytes}B", nodeId, bytes.Length);
                return full;
            }
            case WorkflowDocumentExportFormat.Docx:
            {
                var full = Prepare(path);
                var bytes = DocumentDOCXRenderTool.Render(text, title);
                await File.WriteAllBytesAsync(full, bytes).ConfigureAwait(false);
                Log.Debug("[DocumentExport] DOCX 내보내기 node={Node} {Bytes}B", nodeId, bytes.Length);
                return full;
            }
            default:
                return await WriteAsync(text, path, nodeId).ConfigureAwait(false);
        }
    }

    private static string Prepare(string path)
    {
        var full = Path.GetFullPath(path);
        var dir = Path.GetDirectoryName(full);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        return full;
    }
}
