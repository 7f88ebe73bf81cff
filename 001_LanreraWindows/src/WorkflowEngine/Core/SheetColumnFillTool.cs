using Lanrera.Windows.Imap;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Executors;
using System.Text.Json;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Fills a data-sheet row from a fetched web page. Columns are classified once: columns bound to the
/// page are copied from it (title/url/published_at...), columns with a task ask the model, everything
/// else is left blank for a human to fill in. One model call fills every task column from the page
/// instead of one call per cell.
/// </summary>
public static partial class SheetColumnFillTool
{
    /// <summary>
    /// Characters of page content placed into the batch prompt by default; the stored body cell
    /// uses its own cap of 30000 in CappedForStorage.
    /// </summary>
    public const int MaxContentLengthDefault = 8000;

    /// <summary>
    /// A field the classifier can answer never reaches the model.
    /// </summary>
    public enum FillKind
    {
        /// <summary>Filled from the page or a rule. No model call.</summary>
        Deterministic,
        /// <summary>Batched into the prompt.</summary>
        Llm,
        /// <summary>No task and the page has no matching field. Left empty for a human.</summary>
        Skip,
    }

    /// <summary>
    /// Key names the column in the model's JSON reply, while Sink is the key under which Plan
    /// stores a filled value. Instruction is the column's task: empty or a lone placeholder means
    /// no task.
    /// </summary>
    public sealed record ColumnSpec(
        string Key,
        string Sink,
        string Name,
        DataSheetColumnType Type,
        string Instruction = "",
        IReadOnlyList<string>? StatusOptions = null);

    /// <summary>
    /// The default struct has a null value, so Value reports an empty string rather than null and
    /// Equals treats both the same way.
    /// </summary>
    public readonly struct Fill : IEquatable<Fill>
    {
        /// <summary>
        /// Llm and Skip carry no value; only Deterministic fills hold one.
        /// </summary>
        public static readonly Fill Llm = new(FillKind.Llm, string.Empty);
        public static readonly Fill Skip = new(FillKind.Skip, string.Empty);

        private readonly FillKind kind;
        private readonly string? _value;

        public FillKind Kind => kind;
        public string Value => _value ?? string.Empty;

        private Fill(FillKind kind, string value)
        {
            this.kind = kind;
            _value = value;
        }

        public static Fill Deterministic(string value) => new(FillKind.Deterministic, value);

        /// <summary>
        /// Ordinal comparison, so a Deterministic fill with an empty value equals another empty
        /// Deterministic fill but never equals Skip.
        /// </summary>
        public bool Equals(Fill other) => Kind == other.Kind && string.Equals(Value, other.Value, StringComparison.Ordinal);

        public override bool Equals(object? obj) => obj is Fill other && Equals(other);

        public override int GetHashCode() => HashCode.Combine((int)Kind, Value);
    }

    /// <summary>Result of the batched call: the values, or the reason the model was unavailable.</summary>
    public readonly struct BatchOutcome : IEquatable<BatchOutcome>
    {
        public enum Kind { Ok, Unavailable }

        private readonly Kind which;
        private readonly IReadOnlyDictionary<string, string>? _values;
        private readonly string? reason;

        public Kind Which => which;
        /// <summary>
        /// A default BatchOutcome has null values; callers always get an empty dictionary instead.
        /// </summary>
        public IReadOnlyDictionary<string, string> Values => _values ?? EmptyValues;
        public string? Reason => reason;

        private BatchOutcome(Kind which, IReadOnlyDictionary<string, string> values, string? reason)
        {
            this.which = which;
            _values = values;
            this.reason = reason;
        }

        public static BatchOutcome Ok(IReadOnlyDictionary<string, string> values) => new(Kind.Ok, values, null);
        public static BatchOutcome Unavailable(string reason) => new(Kind.Unavailable, EmptyValues, reason);

        public bool IsOk => Which == Kind.Ok;

        /// <summary>Value equality over <see cref="Which"/>, <see cref="Reason"/> and the key/value set.</summary>
        public bool Equals(BatchOutcome other)
        {
            // Key order is ignored: two outcomes with the same pairs in any order are equal.
            return Which == other.Which
                && string.Equals(Reason, other.Reason, StringComparison.Ordinal)
                && Values.Count == other.Values.Count
                && Values.All(kv => other.Values.TryGetValue(kv.Key, out var v) && string.Equals(v, kv.Value, StringComparison.Ordinal));
        }

        public override bool Equals(object? obj) => obj is BatchOutcome other && Equals(other);

        /// <summary>
        /// Hashes only the count, not the pairs, so it stays consistent with order-independent
        /// Equals.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine((int)Which, Reason, Values.Count);

        private static readonly IReadOnlyDictionary<string, string> EmptyValues = new Dictionary<string, string>(0);
    }

    /// <summary>
    /// Reasons returned in BatchOutcome.Unavailable. A Failed model call passes its own reason
    /// through instead.
    /// </summary>
    public static class BatchUnavailableReason
    {
        public const string EmptyResponse = "empty_response";

        public const string ParseFailed = "parse_failed";
        public const string CapExceeded = "cap_exceeded";

        public const string NoContent = "no_content";
    }

    // Column-name hints for the deterministic page sources.
    private static readonly string[] BodyNames = ["본문", "원문", "전문", "content", "body"];
    private static readonly string[] SummaryNames = ["요약", "summary"];
    private static readonly string[] TitleNames = ["제목", "title"];
    private static readonly string[] UrlNames = ["url", "링크", "link", "주소"];
    private static readonly string[] StatusNames = ["status", "상태"];
    private static readonly string[] SourceNames = ["출처", "언론", "매체"];

    private static readonly string[] DateNames = ["날짜", "일자", "일시", "시각", "작성일", "게시일", "발행일", "수집"];
    private static readonly string[] CollectedDateNames = ["수집", "크롤", "fetched", "collected", "저장"];
    private static readonly string[] PublishedDateNames = ["발행", "게시", "보도", "published", "posted"];

    // A placeholder answer is not a value.
    private static readonly HashSet<string> Hallucinations = new(StringComparer.Ordinal)
    {
        "n/a", "na", "없음", "unknown", "미상", "-", "null", "없다", "정보 없음",
    };

    /// <summary>
    /// Null means the page has no such field, which is distinct from a present empty string.
    /// </summary>
    private static string? Get(IReadOnlyDictionary<string, string> raw, string key)
        => raw.TryGetValue(key, out var v) ? v : null;

    private static string? NonEmpty(string? v) => string.IsNullOrEmpty(v) ? null : v;

    private static string Prefix(string s, int max) => TextClip.Prefix(s, max);

    /// <summary>
    /// Empty or null becomes Skip, so a column whose page field is blank stays empty for a human
    /// instead of being stored as "".
    /// </summary>
    internal static Fill FillOrSkip(string? v)
        => string.IsNullOrEmpty(v) ? Fill.Skip : Fill.Deterministic(v);

    // Short Korean needles must match inside compounds and particles: "출처" in "기사 출처 언론사",
    // "날짜" in "기사 발행일", "본문" in "본문 내용".
    private static bool ContainsAny(string haystack, string[] needles)
    {
        foreach (var needle in needles)
        {
            // Ordinal match on the already-lowercased name; "Content" matches only because
            // Classify lowercases first.
            if (haystack.Contains(needle, StringComparison.Ordinal)) return true;
        }
        return false;
    }
}
