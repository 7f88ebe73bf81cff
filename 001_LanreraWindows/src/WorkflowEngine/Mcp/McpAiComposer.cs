using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Executors;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// 앱의 <see cref="IWorkflowAiClient"/> 에 MCP membrane 계약(<see cref="IMcpAiComposer"/>)을 배선한다 —
/// MCP 쪽 작성·시트 추출·web_search 가 앱과 같은 AI 클라이언트와 도구를 쓰게 한다.
/// </summary>
public sealed class McpAiComposer : IMcpAiComposer
{
    private readonly IWorkflowAiClient _ai;
    public McpAiComposer(IWorkflowAiClient ai) => _ai = ai;

    public Task<string> RequestCompositionAsync(string prompt, CancellationToken ct = default) =>
        _ai.RequestCompositionAsync(prompt, EmptyEmail, ReplyForwardIntent.None, ct);

    // 문서(.docx) 블록 본문 전용 작성.
    public Task<string> RequestDocumentCompositionAsync(string prompt, CancellationToken ct = default) =>
        _ai.RequestDocumentCompositionAsync(prompt, EmptyEmail, ct);

    // 앱의 시트 열 채우기와 같은 SheetColumnFillTool.ExtractRowBatchAsync(배치 1콜)를 그대로 호출한다.
    public Task<SheetColumnFillTool.BatchOutcome> ExtractSheetRowAsync(
        IReadOnlyList<SheetColumnFillTool.ColumnSpec> specs, IReadOnlyDictionary<string, string> raw,
        int maxContentLength, CancellationToken ct = default) =>
        SheetColumnFillTool.ExtractRowBatchAsync(_ai, specs, raw, string.Empty, 35, ct, maxContentLength);

    // 작성 결과를 LlmCallOutcome 으로 돌려받는 경로.
    public Task<LlmCallOutcome> RequestCompositionOutcomeAsync(string prompt, CancellationToken ct = default) =>
        _ai.RequestCompositionOutcomeAsync(prompt, EmptyEmail, ReplyForwardIntent.None, ct);

    /// <summary>web_search — 앱의 <see cref="WebSearchTool.SearchAsync"/> 를 그대로 쓴다(본문 가져오기 없음).</summary>
    public async Task<(bool Performed, WebSearchNativeResult? Result)> WebSearchAsync(
        string query, int maxResults, CancellationToken ct = default)
    {
        // The false flag turns off fetching page bodies, and 60 is passed as a fixed argument. The
        // timeout is reported back to the caller instead of being thrown.
        var outcome = await WebSearchTool.SearchAsync(_ai, query, maxResults, false, 60, ct).ConfigureAwait(false);
        return (!outcome.TimedOut, new WebSearchNativeResult(
            outcome.Document, outcome.Sources, outcome.Queries, outcome.PiiMasked, outcome.FailureReason, outcome.Actions));
    }

    private static readonly EmailEntitySnapshot EmptyEmail = new();
}
