namespace Lanrera.Windows.WorkflowEngine.Core;

using Lanrera.Windows.Utilities;
using Lanrera.Windows.WorkflowEngine.Tools.Comm;

/// <summary>
/// 파일 요약 도구. 텍스트 파일의 내용(앞 maxChars자)과 요약 지시를 AI 작문 요청으로 보낸다.
///
/// 파일을 텍스트로 읽지 못하거나 응답이 비면 null을 돌려준다. 파일 하나마다 한 건.
/// </summary>
public static class FileSummaryTool
{
    const string ContentLabel = "[File content]";
    private const long DefaultFileSizeLimitBytes = 10 * 1024 * 1024;

    /// <summary>요약에 싣는 파일 내용의 기본 글자 캡.</summary>
    public const int DefaultMaxChars = 5000;

    /// <summary>
    /// 요약 요청 — 파일을 못 읽거나 요약이 비면 null.
    /// </summary>
    public static async Task<string?> SummarizeAsync(
        WorkflowActionSender send,
        string filePath,
        string prompt,
        EmailEntitySnapshot emailContext,
        int maxChars = DefaultMaxChars,
        CancellationToken ct = default)
    {
        // Files over 10 MiB, or those not read as text, get no summary and no request.
        TextFileReadResult read = await TextFileReadTool.ReadAsync(filePath, DefaultFileSizeLimitBytes, ct).ConfigureAwait(false);
        if (read.Status != TextFileReadStatus.Ok)
        {
            Serilog.Log.Debug("[FileSummaryTool] 요약 생략 — 파일을 텍스트로 못 읽음 사유={Status} 크기={Bytes}", read.Status, read.Bytes);
            return null;
        }
        string fullContent = read.Text;

        // Only the first maxChars characters are sent; the observation below records whether any
        // were cut.
        string truncated = TextClip.Prefix(fullContent, maxChars);

        // 요청 문자열: 지시문 + 라벨 + 잘라낸 파일 내용.
        string fileContent = $"{prompt}\n\n{ContentLabel}\n{truncated}";

        string summary;
        using (AiObservation.Use("file_summary", truncated: fullContent.Length > maxChars))
        {
            summary = await LLMRequestTool.RequestCompositionAsync(send, fileContent, emailContext, ReplyForwardIntent.None, ct).ConfigureAwait(false);
        }

        // Only an empty reply maps to null; a whitespace-only summary is returned as is.
        return summary.Length == 0 ? null : summary;
    }
}
