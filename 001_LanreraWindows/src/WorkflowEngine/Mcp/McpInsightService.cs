/*
 * Creates insight documents through the calculator and serves the "current" document to the
 * insight tools. Two fields hold the shared state: `_storeAccount` picks whose repository is read,
 * and `_document` is a document pinned by `UseDocument`. `CurrentAsync` returns the pinned
 * document, or else the first of the repository's recent documents for the store account. The
 * summary, HTML and per-section tools all read through it. A successful create points the store at
 * the first chosen account and drops the pin, so later reads go back to that store.
 */
using System.Net;
using Lanrera.Windows.Core;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Models.Insights;
using Lanrera.Windows.Repositories;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// 인사이트 도구의 백엔드: 문서는 <see cref="InsightCalculator"/> 로 만들고(첫 계정의 저장소에 들어간다),
/// "현재 문서"는 화면이 고른 문서(<see cref="UseDocument"/>) 또는 그 저장소의 최신 문서다.
/// 보기별 도구는 현재 문서의 해당 구획 데이터를 그대로 돌려준다.
/// </summary>
public sealed class McpInsightService : IMcpInsightService
{
    private readonly InsightCalculator _calculator;
    private readonly IInsightRepository _repository;
    private readonly PersistenceController _persistence;
    /// <summary>
    /// Invoked on each use, so the linked account list is read fresh every time rather than
    /// captured once at construction.
    /// </summary>
    private readonly Func<IReadOnlyList<string>> _accountEmails;
    /// <summary>
    /// Null means "no choice yet"; `StoreAccount` then falls back to the first linked account. It
    /// is set by `UseDocument` and by a successful create.
    /// </summary>
    private string? _storeAccount;
    /// <summary>
    /// When set, `CurrentAsync` returns this without querying the repository.
    /// </summary>
    private InsightDocument? _document;

    public McpInsightService(InsightCalculator calculator, IInsightRepository repository,
        PersistenceController persistence, Func<IReadOnlyList<string>> accountEmails)
    {
        _calculator = calculator;
        _repository = repository;
        _persistence = persistence;
        _accountEmails = accountEmails;
    }

    /// <summary>
    /// Either argument may be null. A null document makes reads fall back to the store account's
    /// recent documents.
    /// </summary>
    public void UseDocument(string? storeAccount, InsightDocument? document)
    {
        _storeAccount = storeAccount;
        _document = document;
    }

    public async Task<McpToolResult> CreateInsightAsync(string period, IReadOnlyList<string> accounts, string title,
        IReadOnlyList<string> sections, CancellationToken ct = default)
    {
        // An unknown period stops the call before any account or section work is done.
        if (InsightPeriodTypeExtensions.FromRawValue(period) is not { } periodType)
            return McpToolResult.Fail("period must be one of: week, month, year, all.");
        var linked = _accountEmails();
        var chosen = accounts is { Count: > 0 }
            ? accounts.Where(a => linked.Contains(a, StringComparer.OrdinalIgnoreCase)).ToList()
            : linked.ToList();
        if (chosen.Count == 0) return McpToolResult.Fail("No linked email account matches the requested accounts.");

        var types = new List<InsightSectionType>();
        // A null list counts as empty. One unknown name fails the whole call, so nothing is
        // created for a partly valid list.
        foreach (var raw in sections ?? [])
        {
            if (InsightSectionTypeExtensions.FromRawValue(raw) is not { } type)
                return McpToolResult.Fail($"Unknown section: {raw}");
            types.Add(type);
        }
        // No sections asked for means every section type.
        if (types.Count == 0) types.AddRange(Enum.GetValues<InsightSectionType>());

        // Any period other than week, month or year maps to the all-time range.
        var range = periodType switch
        {
            InsightPeriodType.Week => InsightTimeRange.Week,
            InsightPeriodType.Month => InsightTimeRange.Month,
            InsightPeriodType.Year => InsightTimeRange.Year,
            _ => InsightTimeRange.All,
        };
        // A blank title becomes the period's raw value, the word "insight" and today's local date.
        var docTitle = string.IsNullOrWhiteSpace(title) ? $"{periodType.RawValue()} insight {DateTime.Now:yyyy-MM-dd}" : title.Trim();
        try
        {
            // Runs only after every input check has passed; `chosen` holds at least one account
            // here.
            var id = await _calculator.CreateDocumentAsync(docTitle, chosen, range.ToInsightPeriod(), types, ct).ConfigureAwait(false);
            // Points reads at the first chosen account and clears any pinned document. The next
            // `CurrentAsync` then reads that store's recent documents instead of a document picked
            // earlier.
            _storeAccount = chosen[0];
            _document = null;
            return McpToolResult.Ok(new Dictionary<string, object?>
            {
                ["document_id"] = id.ToString(),
                ["title"] = docTitle,
                ["period"] = periodType.RawValue(),
                ["accounts"] = chosen,
                ["section_count"] = types.Count,
            });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Only the exception type is logged; the message goes back to the caller in the
            // result. Cancellation is not caught and propagates.
            Log.Warning("[McpInsightService] 인사이트 생성 실패 kind={Kind}", ex.GetType().Name);
            return McpToolResult.Fail($"Insight creation failed: {ex.Message}");
        }
    }

    public async Task<McpToolResult> GetLatestInsightAsync(string period, CancellationToken ct = default)
    {
        // An empty or unknown period leaves `wanted` null, which matches any document.
        var wanted = InsightPeriodTypeExtensions.FromRawValue(period)?.RawValue();
        var docs = await RecentAsync(ct).ConfigureAwait(false);
        // Searches only the list `RecentAsync` returns, which asks the repository for 10. This
        // path ignores a pinned document.
        var doc = docs.FirstOrDefault(d => wanted is null || string.Equals(d.PeriodType, wanted, StringComparison.OrdinalIgnoreCase));
        return doc is null ? NoDocument() : McpToolResult.Ok(new Dictionary<string, object?> { ["insight"] = Payload(doc) });
    }

    /// <summary>
    /// Returns null rather than a failure result when there is no document. A null title or period
    /// becomes an empty string.
    /// </summary>
    public async Task<McpInsightMeta?> FetchLatestInsightMetaAsync(CancellationToken ct = default)
    {
        var doc = await CurrentAsync(ct).ConfigureAwait(false);
        return doc is null ? null
            : new McpInsightMeta(doc.Id.ToString(), doc.Title ?? string.Empty, doc.GeneratedAt, doc.PeriodType ?? string.Empty, doc.Sections.Count);
    }

    public async Task<McpToolResult?> RenderInsightHtmlAsync(string aiComment, CancellationToken ct = default)
    {
        var doc = await CurrentAsync(ct).ConfigureAwait(false);
        if (doc is null) return NoDocument();
        // Sections are sorted by `Order` before rendering, matching `Payload`.
        var html = InsightHtmlRenderer.Render(doc, doc.Sections.OrderBy(s => s.Order).ToList());
        if (!string.IsNullOrWhiteSpace(aiComment))
        {
            // The comment text is HTML-encoded before newlines become `<br>`, so the inserted tags
            // are the only markup it adds.
            var comment = "<div style=\"background:#fafafa;border:1px solid #eee;border-radius:10px;padding:18px;margin-bottom:12px\">"
                + "<div style=\"font-size:14px;font-weight:700;margin-bottom:8px\">AI</div>"
                + WebUtility.HtmlEncode(aiComment.Trim()).Replace("\n", "<br>") + "</div>";
            // The block goes right after the opening body tag. If there is no "<body", `bodyAt` is
            // -1 and it goes at position 0. If "<body" has no later '>', `IndexOf` gives -1 and +1
            // also yields 0.
            var bodyAt = html.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
            var insertAt = bodyAt >= 0 ? html.IndexOf('>', bodyAt) + 1 : 0;
            html = html.Insert(insertAt, comment);
        }
        return McpToolResult.Ok(new Dictionary<string, object?> { ["document_id"] = doc.Id.ToString(), ["title"] = doc.Title, ["html"] = html });
    }

    public async Task<McpToolResult?> GetInsightSummaryAsync(CancellationToken ct = default)
    {
        var doc = await CurrentAsync(ct).ConfigureAwait(false);
        return doc is null ? NoDocument() : McpToolResult.Ok(new Dictionary<string, object?> { ["insight"] = Payload(doc) });
    }

    /// <summary>
    /// Each by-view tool maps to one section type: account → AccountStats, inbox →
    /// CategoryBreakdown, hour → TimePattern.
    /// </summary>
    public Task<McpToolResult?> GetInsightByAccountAsync(CancellationToken ct = default) => SectionAsync(InsightSectionType.AccountStats, ct);
    public Task<McpToolResult?> GetInsightByInboxAsync(CancellationToken ct = default) => SectionAsync(InsightSectionType.CategoryBreakdown, ct);
    public Task<McpToolResult?> GetInsightByHourAsync(CancellationToken ct = default) => SectionAsync(InsightSectionType.TimePattern, ct);

    private async Task<McpToolResult?> SectionAsync(InsightSectionType type, CancellationToken ct)
    {
        var doc = await CurrentAsync(ct).ConfigureAwait(false);
        if (doc is null) return NoDocument();
        // Matches the stored section type against the raw value with ordinal, case-sensitive
        // equality.
        var section = doc.Sections.FirstOrDefault(s => s.SectionType == type.RawValue());
        if (section is null)
            return McpToolResult.Fail($"The current insight has no '{type.RawValue()}' section. Call create_insight with that section.");
        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["document_id"] = doc.Id.ToString(),
            ["period"] = doc.PeriodType,
            ["type"] = section.SectionType,
            ["data"] = McpJson.ParseObject(section.DataJson) ?? (object?)section.DataJson,
        });
    }

    private static McpToolResult NoDocument() => McpToolResult.Fail("No insight document exists yet. Call create_insight first.");

    /// <summary>
    /// Re-evaluated on every read, so with no explicit store account it follows whatever account is
    /// listed first at that moment.
    /// </summary>
    private string? StoreAccount => _storeAccount ?? _accountEmails().FirstOrDefault();

    private async Task<IReadOnlyList<InsightDocument>> RecentAsync(CancellationToken ct)
    {
        // With no store account and no linked accounts, this returns an empty list, and callers
        // report that no document exists.
        if (StoreAccount is not { } account) return Array.Empty<InsightDocument>();
        return await _repository.RecentAsync(account, 10, ct).ConfigureAwait(false);
    }

    private async Task<InsightDocument?> CurrentAsync(CancellationToken ct) =>
        _document ?? (await RecentAsync(ct).ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// `data` is the parsed JSON object when the text parses as one; otherwise it is the raw
    /// string. `displayName` falls back to the raw type when the type is unknown. `accounts`
    /// prefers `AccountEmails` over `AccountEmail`, splits on commas, trims, and drops empties:
    /// "a@x, ,b@y" gives ["a@x", "b@y"].
    /// </summary>
    private static Dictionary<string, object?> Payload(InsightDocument doc) => new()
    {
        ["id"] = doc.Id.ToString(),
        ["createdAt"] = doc.GeneratedAt.ToString("o"),
        ["title"] = doc.Title,
        ["period"] = new Dictionary<string, object?>
        {
            ["type"] = doc.PeriodType,
            ["start"] = doc.PeriodStart.ToString("o"),
            ["end"] = doc.PeriodEnd.ToString("o"),
        },
        ["accounts"] = (doc.AccountEmails ?? doc.AccountEmail ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
        ["meta"] = McpJson.ParseObject(doc.SummaryJson),
        ["sections"] = doc.Sections.OrderBy(s => s.Order).Select(s => new Dictionary<string, object?>
        {
            ["id"] = s.Id.ToString(),
            ["order"] = s.Order,
            ["type"] = s.SectionType,
            ["displayName"] = InsightSectionTypeExtensions.FromRawValue(s.SectionType)?.DisplayName() ?? s.SectionType,
            ["data"] = McpJson.ParseObject(s.DataJson) ?? (object?)s.DataJson,
        }).ToList(),
    };
}
