using System.Text;
using System.Text.RegularExpressions;
using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Pairwise affinity between SHEET columns — decide which ones could plausibly
/// collapse into one field, and which ones are mutually exclusive.
///
/// This tool does NOT merge anything.
///
/// Why this tool exists: a model asked to "merge the obviously duplicated
/// columns" will merge on header-name similarity alone. Name similarity says
/// nothing about rows. Two columns named "Email" and "Contact email" that both
/// carry values on the same rows look like the same column to a row-blind model,
/// and merging them is destructive. Pairwise analysis over the rows is what separates
/// "one key carries two source schemes" from "two independent attributes of
/// the same entity".
/// </summary>
public static class SheetColumnAffinityTool
{
    /// <summary>
    /// Name-similarity floor below which a pair is considered unrelated and
    /// omitted from the can-connect list. Overridable per call.
    /// </summary>
    public const double DefaultMinimumNameSimilarity = 0.34;
    /// <summary>
    /// This is the share of non-empty values one shape must reach for a column to take that shape.
    /// </summary>
    private const double DominantShapeRatio = 0.6;

    /// <summary>Safety grades, from strongest merge evidence to rejected.</summary>
    public static class SafetyGrade
    {
        /// <summary>
        /// Disjoint rows with the same value shape, and enough name similarity
        /// (<c>SafeGradeNameSimilarity</c>) for the pair to be plainly one attribute.
        /// </summary>
        public const string Safe = "safe";

        /// <summary>
        /// Too many rows carry values in both columns, or neither the value shape nor
        /// the name matches well enough: likely distinct attributes. Do not merge.
        /// </summary>
        public const string Risky = "risky";

        /// <summary>
        /// Few overlapping rows (<c>ReviewGradeMaxConflictRate</c>) and either a matching
        /// value shape or a name similarity of at least <c>ReviewGradeNameSimilarity</c>.
        /// A human looks before anyone merges.
        /// </summary>
        public const string Review = "review";
    }

    /// <summary>
    /// Minimum name similarity for a mutually exclusive, same-shape pair to be graded
    /// <see cref="SafetyGrade.Safe"/>.
    /// </summary>
    private const double SafeGradeNameSimilarity = 0.34;

    /// <summary>
    /// Maximum share of rows with values in both columns, over all rows with a value in
    /// either, for a pair to keep <see cref="SafetyGrade.Review"/>.
    /// </summary>
    private const double ReviewGradeMaxConflictRate = 0.2;

    /// <summary>
    /// Name similarity at or above which a pair without a matching value shape can still be
    /// <see cref="SafetyGrade.Review"/>, provided its conflict rate stays low.
    /// </summary>
    private const double ReviewGradeNameSimilarity = 0.6;

    /// <summary>Similarity assigned to a containment match (one name inside the other).</summary>
    private const double ContainmentFloor = 0.8;

    /// <summary>
    /// This is how many non-empty values each side of a pair shows as evidence.
    /// </summary>
    private const int SampleSize = 3;
    private const RegexOptions ShapeOptions = RegexOptions.CultureInvariant | RegexOptions.Compiled;

    /// <summary>
    /// Value shapes, ordered so the first match wins. Url precedes Email; the
    /// rest have disjoint syntax.
    /// </summary>
    public enum ValueShape
    {
        Url,
        Email,
        Date,
        Number,
        Boolean,
        Text,
        Empty
    }

    /// <summary>The wire token for a shape: <c>"url"</c>, <c>"email"</c>, <c>"date"</c>, <c>"number"</c>, <c>"boolean"</c>, <c>"text"</c>, <c>"empty"</c>.</summary>
    public static string RawValue(ValueShape shape) => shape switch
    {
        ValueShape.Url => "url",
        ValueShape.Email => "email",
        ValueShape.Date => "date",
        ValueShape.Number => "number",
        ValueShape.Boolean => "boolean",
        ValueShape.Text => "text",
        _ => "empty"
    };

    private static bool Matches(Regex regex, string s) => regex.IsMatch(s);

    /// <summary>
    /// Content-derived type of one column's values. A dominant shape
    /// (<c>DominantShapeRatio</c> or more of the non-empty values) wins; a mixed column is
    /// <see cref="ValueShape.Text"/>.
    /// </summary>
    public static ValueShape ValueShapeOf(IReadOnlyList<string> values)
    {
        // Values are trimmed before counting, so whitespace-only cells count as empty and shapes
        // are judged on trimmed text.
        var nonEmpty = new List<string>(values.Count);
        foreach (var value in values)
        {
            var trimmed = (value ?? string.Empty).Trim();
            if (trimmed.Length > 0) nonEmpty.Add(trimmed);
        }

        // A column with no non-empty value is Empty, which never counts as a matching shape.
        if (nonEmpty.Count == 0) return ValueShape.Empty;

        var counts = new Dictionary<ValueShape, int>();
        foreach (var value in nonEmpty)
        {
            var shape = ShapeOfSingle(value);
            counts[shape] = counts.GetValueOrDefault(shape) + 1;
        }

        var best = ValueShape.Empty;
        var bestCount = 0;
        // The strict comparison keeps whichever tied shape the enumeration reaches first.
        foreach (var (shape, count) in counts)
        {
            if (count > bestCount)
            {
                best = shape;
                bestCount = count;
            }
        }

        // Ties go nowhere special: a shape needs at least 60% of the non-empty values. For
        // example, 6 numbers out of 10 gives Number, but 5 out of 10 gives Text. bestCount is
        // always positive here, because nonEmpty has at least one value.
        return bestCount > 0 && (double)bestCount / nonEmpty.Count >= DominantShapeRatio
            ? best
            : ValueShape.Text;
    }

    private static readonly Regex UrlPattern = new(
        @"^(https?://|www\.)\S+$", RegexOptions.IgnoreCase | ShapeOptions);

    private static readonly Regex EmailPattern = new(
        @"^[^@\s]+@[^@\s]+\.[A-Za-z]{2,}$", ShapeOptions);

    private static readonly Regex DatePattern = new(
        @"^\d{4}[-/.]\d{1,2}[-/.]\d{1,2}", ShapeOptions);

    /// <summary>
    /// Commas may sit anywhere in the digits, and a trailing percent sign is allowed. For example,
    /// "1,234.5%" is a Number.
    /// </summary>
    private static readonly Regex NumberPattern = new(
        @"^-?[\d,]+(\.\d+)?%?$", ShapeOptions);

    private static readonly HashSet<string> BooleanTokens = new(StringComparer.Ordinal)
    {
        "true", "false", "yes", "no", "y", "n", "o", "x", "예", "아니오", "참", "거짓"
    };

    private static ValueShape ShapeOfSingle(string value)
    {
        var trimmed = value.Trim();
        if (trimmed.Length == 0) return ValueShape.Empty;
        // Checking order matters. A URL that contains "@" must be Url, not Email. Date is tested
        // before Number and matches only the start, so "2024-01-02T10:00" still counts as Date.
        if (Matches(UrlPattern, trimmed)) return ValueShape.Url;
        if (Matches(EmailPattern, trimmed)) return ValueShape.Email;
        if (Matches(DatePattern, trimmed)) return ValueShape.Date;
        if (Matches(NumberPattern, trimmed)) return ValueShape.Number;
        // Matching happens after lowercasing, so "YES", "O" and "X" count as Boolean too.
        if (BooleanTokens.Contains(trimmed.ToLowerInvariant())) return ValueShape.Boolean;
        return ValueShape.Text;
    }

    /// <summary>
    /// Split a header into lowercase alphanumeric tokens; camelCase and
    /// PascalCase boundaries split too. Callers test token overlap;
    /// <see cref="CompactAlphanumeric"/> provides the unspaced form for
    /// containment tests.
    /// </summary>
    private static HashSet<string> Tokenize(string name)
    {
        var spaced = new StringBuilder(name.Length + 8);
        var previousLower = false;
        foreach (var c in name)
        {
            // A capital letter after a lowercase letter or digit starts a token, so "contactEmail"
            // becomes "contact email" and "field2Name" becomes "field2 name". A run of capitals
            // such as "URLPath" is not split.
            if (char.IsUpper(c) && previousLower) spaced.Append(' ');
            previousLower = char.IsLower(c) || char.IsNumber(c);
            spaced.Append(c);
        }

        var tokens = new HashSet<string>(StringComparer.Ordinal);
        var current = new StringBuilder();
        foreach (var ch in spaced.ToString().ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(ch))
            {
                current.Append(ch);
            }
            else if (current.Length > 0)
            {
                tokens.Add(current.ToString());
                current.Clear();
            }
        }

        if (current.Length > 0) tokens.Add(current.ToString());
        return tokens;
    }

    /// <summary>
    /// The name with separators removed — the base for containment tests.
    /// </summary>
    private static string CompactAlphanumeric(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
        {
            if (char.IsLetterOrDigit(c)) sb.Append(c);
        }

        return sb.ToString();
    }

    /// <summary>
    /// 1 − Levenshtein distance over max length, on the compact forms.
    /// </summary>
    private static double LevenshteinRatio(string a, string b)
    {
        if (a.Length == 0 && b.Length == 0) return 1;
        if (a.Length == 0 || b.Length == 0) return 0;

        var previous = new int[b.Length + 1];
        var current = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++) previous[j] = j;

        for (var i = 1; i <= a.Length; i++)
        {
            current[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                current[j] = Math.Min(Math.Min(previous[j] + 1, current[j - 1] + 1), previous[j - 1] + cost);
            }

            (previous, current) = (current, previous);
        }

        var distance = previous[b.Length];
        // Example: "email" against "emial" has distance 2, so 1 − 2/5 = 0.6.
        return 1.0 - (double)distance / Math.Max(a.Length, b.Length);
    }

    /// <summary>
    /// Header-name similarity in [0, 1]: the maximum of token-set Jaccard, containment,
    /// and Levenshtein ratio.
    /// </summary>
    public static double NameSimilarity(string a, string b)
    {
        var left = a.Trim().ToLowerInvariant();
        var right = b.Trim().ToLowerInvariant();
        // A blank header never matches anything, not even another blank header.
        if (left.Length == 0 || right.Length == 0) return 0;
        // Names equal after trimming and ignoring case score 1 before any other measure runs.
        if (string.Equals(left, right, StringComparison.Ordinal)) return 1;

        // These get the raw names, not the lowercased ones, so camelCase boundaries are still
        // visible to Tokenize.
        var leftTokens = Tokenize(a);
        var rightTokens = Tokenize(b);
        double jaccard = 0;
        if (leftTokens.Count > 0 && rightTokens.Count > 0)
        {
            // Jaccard example: {contact, email} against {email} is 1 shared token over a union of
            // 2, giving 0.5.
            var intersection = leftTokens.Count(rightTokens.Contains);
            var union = leftTokens.Count + rightTokens.Count - intersection;
            jaccard = union == 0 ? 0 : (double)intersection / union;
        }

        var compactLeft = CompactAlphanumeric(left);
        var compactRight = CompactAlphanumeric(right);
        var containment = 0.0;
        if (compactLeft.Length > 0 && compactRight.Length > 0 &&
            (compactLeft.Contains(compactRight, StringComparison.Ordinal)
             || compactRight.Contains(compactLeft, StringComparison.Ordinal)))
        {
            containment = (double)Math.Min(compactLeft.Length, compactRight.Length) /
                          Math.Max(compactLeft.Length, compactRight.Length);
            // Containment is lifted to at least 0.8. For example, "email" inside "contactemail" is
            // 5/12 ≈ 0.42 by length alone, but scores 0.8.
            containment = Math.Max(containment, ContainmentFloor);
        }

        return Math.Max(Math.Max(jaccard, containment), LevenshteinRatio(compactLeft, compactRight));
    }

    /// <summary>
    /// Grade every column pair that clears the name floor; a mutually exclusive pair of the
    /// same value shape is kept regardless. Ordered safe first, then by descending name
    /// similarity.
    /// </summary>
    public static IReadOnlyList<PairAffinity> Analyze(
        WorkflowDataSheet sheet,
        double minimumNameSimilarity = DefaultMinimumNameSimilarity)
    {
        var columns = sheet.Columns;
        // With fewer than two columns there are no pairs to compare.
        if (columns.Count < 2) return Array.Empty<PairAffinity>();

        var valuesById = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var col in columns)
        {
            // Each list holds one entry per sheet row, in row order, so lists from different
            // columns line up by index.
            valuesById[col.Id] = sheet.Rows.Select(row => row.Value(col.Id)).ToList();
        }

        var shapeById = new Dictionary<string, ValueShape>(StringComparer.Ordinal);
        foreach (var col in columns)
        {
            // TryAdd keeps the first shape if two columns share an id.
            shapeById.TryAdd(col.Id, ValueShapeOf(ValuesOf(valuesById, col.Id)));
        }

        var pairs = new List<PairAffinity>();
        for (var i = 0; i < columns.Count; i++)
        {
            for (var j = i + 1; j < columns.Count; j++)
            {
                var columnA = columns[i];
                var columnB = columns[j];
                var valuesA = ValuesOf(valuesById, columnA.Id);
                var valuesB = ValuesOf(valuesById, columnB.Id);

                var rowsOnlyA = 0;
                var rowsOnlyB = 0;
                var rowsBoth = 0;
                for (var row = 0; row < sheet.Rows.Count; row++)
                {
                    // The index check treats rows beyond a column's value list as empty. ValuesOf
                    // returns an empty list for an unknown id.
                    var hasA = row < valuesA.Count && valuesA[row].Trim().Length > 0;
                    var hasB = row < valuesB.Count && valuesB[row].Trim().Length > 0;
                    switch (hasA, hasB)
                    {
                        case (true, true): rowsBoth++; break;
                        case (true, false): rowsOnlyA++; break;
                        case (false, true): rowsOnlyB++; break;
                    }
                }

                var nameSimilarity = NameSimilarity(columnA.Name, columnB.Name);
                var shapeA = shapeById.GetValueOrDefault(columnA.Id, ValueShape.Empty);
                var shapeB = shapeById.GetValueOrDefault(columnB.Id, ValueShape.Empty);
                // Two empty columns never count as the same shape.
                var sameShape = shapeA == shapeB && shapeA != ValueShape.Empty;

                var bothTotal = rowsOnlyA + rowsOnlyB + rowsBoth;
                // Conflict rate example: 2 rows with both, 3 with only A and 5 with only B gives
                // 2/10 = 0.2. That is still within the Review limit, which is inclusive. A pair
                // with no values in any row gets 0.
                var conflictRate = bothTotal == 0 ? 0.0 : (double)rowsBoth / bothTotal;
                // Both columns must carry values somewhere. A pair where one column is entirely
                // empty is never exclusive.
                var mutuallyExclusive = sameShape && rowsBoth == 0 && rowsOnlyA > 0 && rowsOnlyB > 0;

                // A mutually exclusive pair of the same shape bypasses the name floor, so it is
                // reported even with unrelated headers.
                if (nameSimilarity < minimumNameSimilarity && !mutuallyExclusive) continue;

                string safety;
                // Safe always requires exclusivity. An exclusive pair whose name similarity is
                // below this has conflict rate 0 and the same shape, so it lands in Review.
                if (mutuallyExclusive && nameSimilarity >= SafeGradeNameSimilarity)
                {
                    safety = SafetyGrade.Safe;
                }
                else if (conflictRate <= ReviewGradeMaxConflictRate
                         && (sameShape || nameSimilarity >= ReviewGradeNameSimilarity))
                {
                    safety = SafetyGrade.Review;
                }
                else
                {
                    safety = SafetyGrade.Risky;
                }

                pairs.Add(new PairAffinity(
                    ColumnA: columnA.Name,
                    ColumnB: columnB.Name,
                    NameSimilarity: Round2(nameSimilarity),
                    ShapeA: shapeA,
                    ShapeB: shapeB,
                    SameShape: sameShape,
                    SameType: columnA.Type == columnB.Type,
                    RowsOnlyA: rowsOnlyA,
                    RowsOnlyB: rowsOnlyB,
                    RowsBoth: rowsBoth,
                    ConflictRate: Round2(conflictRate),
                    Safety: safety,
                    SampleA: Sample(valuesA),
                    SampleB: Sample(valuesB)));
            }
        }

        // OrderBy is stable, so pairs with the same grade and the same rounded similarity keep
        // their column order. Sorting uses the rounded similarity.
        return pairs
            .OrderBy(p => SafetyRank(p.Safety))
            .ThenByDescending(p => p.NameSimilarity)
            .ToList();
    }

    /// <summary>
    /// An unknown grade sorts after all known ones.
    /// </summary>
    private static int SafetyRank(string safety) => safety switch
    {
        SafetyGrade.Safe => 0,
        SafetyGrade.Review => 1,
        SafetyGrade.Risky => 2,
        _ => 9
    };

    /// <summary>
    /// A missing id yields an empty list, which reads as a column with no values in any row.
    /// </summary>
    private static List<string> ValuesOf(Dictionary<string, List<string>> valuesById, string columnId) =>
        valuesById.TryGetValue(columnId, out var values) ? values : new List<string>();

    /// <summary>
    /// Evidence is at most <c>SampleSize</c> non-empty values; an empty cell
    /// proves nothing about the column.
    /// </summary>
    private static IReadOnlyList<string> Sample(IReadOnlyList<string> values)
    {
        var sample = new List<string>(SampleSize);
        foreach (var value in values)
        {
            var trimmed = (value ?? string.Empty).Trim();
            if (trimmed.Length == 0) continue;
            sample.Add(trimmed);
            if (sample.Count == SampleSize) break;
        }

        return sample;
    }

    /// <summary>
    /// Rounds to two decimals, with exact halves going away from zero. For example, 5/12 ≈ 0.4167
    /// is reported as 0.42.
    /// </summary>
    private static double Round2(double value) => Math.Round(value * 100, MidpointRounding.AwayFromZero) / 100;

    public sealed record PairAffinity(
        string ColumnA,
        string ColumnB,
        double NameSimilarity,
        ValueShape ShapeA,
        ValueShape ShapeB,
        bool SameShape,
        bool SameType,
        int RowsOnlyA,
        int RowsOnlyB,
        int RowsBoth,
        double ConflictRate,
        string Safety,
        IReadOnlyList<string> SampleA,
        IReadOnlyList<string> SampleB)
    {
        /// <summary>No row holds a value in both columns.</summary>
        public bool MutuallyExclusive => RowsBoth == 0;
    }
}
