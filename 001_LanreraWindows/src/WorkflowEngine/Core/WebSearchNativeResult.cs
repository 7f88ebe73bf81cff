namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Provider-native web search 路徑的執行結果。包裝回答本文，
/// 連同：搜尋用的查詢詞、被引用來源、本次產出是否曾遮罩個資、以及失敗原因
/// （非 null 即表示這次無可用的結論）。
/// </summary>
/// <param name="Document">產出的附件本文；失敗時為 null。</param>
/// <param name="Sources">本次被引用的來源（供顯示；可為空陣列）。</param>
/// <param name="Queries">實際搜尋用的查詢詞（可為空陣列）。</param>
/// <param name="PiiMasked">true 表示送往 provider 的 prompt 含遮罩佔位符（非原值）。</param>
/// <param name="FailureReason">失敗原因；成功時為 null（此時 <paramref name="Document"/> 才有意義）。</param>
/// <param name="Actions">provider 實際做過的搜尋／開頁動作；可為 null。</param>
public sealed record WebSearchNativeResult(
    string? Document,
    IReadOnlyList<WebSearchSource> Sources,
    IReadOnlyList<string> Queries,
    bool PiiMasked = false,
    string? FailureReason = null,
    IReadOnlyList<WebSearchAction>? Actions = null);
