namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>크롤 재료 한 건의 표(웹 검색 경로 전용) — 추리기도 이 표 기준. 탈락 건수는 로그(Serilog)로 남는다.</summary>
internal sealed class CrawlResultRow
{
    public string Url = string.Empty;
    public string? Title = null;
    public string? Content = null;
    public string? Summary = null;
    public string? PublishedAt = null;
    /// <summary>
    /// Null means no score was produced; pruning and quota then treat the row as exempt or as
    /// scoring the threshold.
    /// </summary>
    public int? Relevance = null;
    /// <summary>
    /// A non-null value marks a failed row that pruning and quota always keep.
    /// </summary>
    public string? Error = null;
    public List<string>? Blocks = null;
}
