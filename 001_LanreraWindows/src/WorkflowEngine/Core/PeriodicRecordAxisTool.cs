/*
 * Finds a repeating record structure in whitespace-separated text by reducing each token to a
 * structural feature (character class, subtype and length band) and testing every phase of every
 * period between MinPeriod and the fitted maximum. Detect tokenizes once and scores each
 * period/phase window with EvalPhase, which trims weak boundary folds and measures agreement with
 * head-half and tail-half consensus schemas. It keeps the best phase per period by PhaseKey,
 * filters those by coverage and rate gates, ranks the survivors by RankKey, and may step down to a
 * divisor period. Prose and punctuation gates can still reject the final choice, and records are
 * cut as raw substrings of the input between token offsets. Every rejection goes through NoAxis,
 * which returns the trimmed text as one record with a null period and the reason, and Verify
 * checks an Axis against the text it came from.
 */
using System.Globalization;
using System.Text;

namespace Lanrera.Windows.WorkflowEngine.Core
{
    /// <summary>
    /// 주기적 레코드 축 탐지. 토큰 유형 단위 주기 유사도 기반의
    /// 언어 불가지 레코드 축 탐지.
    /// </summary>
    /// <remarks>
    /// 이념: (1) 잔여 토큰은 원본 보존 — coveredRange 밖 원문을 단정·수정하지 않는다.
    /// (2) records 는 원문의 부분 문자열만 — 정규화 없음.
    /// 실패 시 Axis(null) + Reasons 로 폴백. Verify 는 무유실 위반도 Issues 에 포함.
    /// </remarks>
    public static class PeriodicRecordAxisTool
    {
        // ── 파라미터 묶음 ──

        /// <summary>
        /// 탐지 파라미터 묶음.
        /// </summary>
        public sealed record Params
        {
            /// <summary>최소 주기(토큰 수).</summary>
            public int MinPeriod { get; init; } = 2;
            /// <summary>최대 주기(토큰 수).</summary>
            public int MaxPeriod { get; init; } = 12;
            /// <summary>최소 반복 횟수.</summary>
            public int MinFolds { get; init; } = 3;
            /// <summary>이 토큰 수 미만이면 축 없음.</summary>
            public int MinTokens { get; init; } = 12;
            /// <summary>이 토큰 수 초과면 MaxTokens 사유로 폴백.</summary>
            public int MaxTokens { get; init; } = 15000;
            /// <summary>발동 임계 — min(fwd,bwd).</summary>
            public double Threshold { get; init; } = 0.82;
            /// <summary>고신뢰 임계.</summary>
            public double HighThreshold { get; init; } = 0.90;
            /// <summary>High 등급 커버리지 하한.</summary>
            public double GradeMinCoverage { get; init; } = 0.85;
            /// <summary>트리밍 임계(경계 시프트). null = Threshold.</summary>
            public double? TrimThreshold { get; init; } = 0.6;
            /// <summary>
            /// 길이 밴드 경계(낮은 순부터). N 개 경계 → N+1 밴드.
            /// </summary>
            public IReadOnlyList<int> LengthBands { get; init; } = new[] { 2 };
            /// <summary>숫자 하위분류.</summary>
            public bool NumericSubtype { get; init; } = true;
            /// <summary>알파 대소문자 구조.</summary>
            public bool AlphaCase { get; init; } = true;
            /// <summary>한글이 섞인 토큰을 한글로 분류.</summary>
            public bool HangulDominant { get; init; } = true;
            /// <summary>주기 내 최소 고유 형태.</summary>
            public int MinSchemaDistinct { get; init; } = 2;
            /// <summary>같은 유형 반복 시 임계.</summary>
            public double? SameClassThreshold { get; init; } = 0.95;
            /// <summary>최소 커버리지 비율.</summary>
            public double MinCoverage { get; init; } = 0.5;
            /// <summary>저반복 경계 폴드.</summary>
            public int LowFoldLimit { get; init; } = 3;
            /// <summary>저반복 최소 커버리지.</summary>
            public double LowFoldMinCoverage { get; init; } = 0.85;
            /// <summary>산문 게이트.</summary>
            public bool ProseGate { get; init; } = true;
            /// <summary>산문 열 비율.</summary>
            public double ProseColumnRatio { get; init; } = 0.5;
            /// <summary>구두점 토큰 비율이 높은 레코드 거부.</summary>
            public bool PunctGate { get; init; } = true;
            /// <summary>구두점 토큰 비율 상한.</summary>
            public double PunctTokenRatio { get; init; } = 0.15;
            /// <summary>위상 비교용 일치율 양자화 폭. 0 = 양자화 없음.</summary>
            public double PhaseRateTolerance { get; init; } = 0.05;
            /// <summary>첫 열 순번 신호를 위상 키에 포함.</summary>
            public bool OrdinalAnchor { get; init; } = true;
            /// <summary>경계 이상치 벌점을 위상 키에 포함.</summary>
            public bool BoundaryOutlier { get; init; } = true;
            /// <summary>텍스트 끝까지 닿는 위상 우선.</summary>
            public bool FlushTieBreak { get; init; } = true;
            /// <summary>동치 판정 폴드수 간격.</summary>
            public int PhaseFoldSlack { get; init; } = 1;
            /// <summary>동치 판정 일치율 간격(양자화 단위는 PhaseRateTolerance).</summary>
            public int PhaseRateSlack { get; init; } = 1;
            /// <summary>
            /// 배수 주기가 선택되면 약수 주기를 프로브해 승격.
            /// </summary>
            public bool PreferDivisor { get; init; } = true;
            /// <summary>약수 후보는 임계를 이만큼 낮춰 받아준다.</summary>
            public double DivisorMargin { get; init; } = 0.1;
            /// <summary>약수 프로브 열 값 호환성 게이트.</summary>
            public bool DivisorVocabGate { get; init; } = true;
            /// <summary>약수 검증 구조형태 반복률(주기 내 인접쌍 비율).</summary>
            public double SchemaRepeatRatio { get; init; } = 0.75;
            /// <summary>
            /// 후보 순위 비교용 양자화 폭. 0 = 양자화 없음.
            /// </summary>
            public double RankTolerance { get; init; } = 0.02;

            /// <summary>기본 파라미터.</summary>
            public static readonly Params Default = new();

            /// <summary>
            /// Detect falls back to NoAxis with NoCandidate when this is false, so every bound used
            /// later as a divisor or index is checked here (MinFolds divides the token count,
            /// LengthBands is indexed); the negated comparisons also reject NaN, since any
            /// comparison with NaN is false.
            /// </summary>
            public bool IsValid
            {
                get
                {
                    static bool Unit(double v) => v >= 0 && v <= 1;
                    if (MinFolds < 1 || MinPeriod < 1 || MinPeriod > MaxPeriod) return false;
                    if (MinTokens < 0 || MaxTokens <= 0) return false;
                    if (!Unit(Threshold) || !Unit(HighThreshold) || !Unit(GradeMinCoverage)) return false;
                    if (TrimThreshold is { } trim && !Unit(trim)) return false;
                    // LengthBand needs a nonempty list of positive, strictly increasing bounds,
                    // e.g. {2, 5} gives bands 1 to 3, while {5, 2} or {0} fails.
                    if (LengthBands is null || LengthBands.Count == 0) return false;
                    for (var i = 0; i < LengthBands.Count; i++)
                    {
                        if (LengthBands[i] < 1) return false;
                        if (i > 0 && LengthBands[i] <= LengthBands[i - 1]) return false;
                    }
                    if (MinSchemaDistinct < 1) return false;
                    if (SameClassThreshold is { } same && !Unit(same)) return false;
                    if (!Unit(MinCoverage) || LowFoldLimit < 0) return false;
                    if (!Unit(LowFoldMinCoverage)) return false;
                    if (!Unit(ProseColumnRatio) || !Unit(PunctTokenRatio)) return false;
                    if (!(PhaseRateTolerance >= 0) || !(DivisorMargin >= 0) || !(RankTolerance >= 0)) return false;
                    return true;
                }
            }
        }

        // ── 결과 타입 ──

        /// <summary>탐지 결과.</summary>
        public sealed record Axis(
            int? Period,
            int Folds,
            double RateFwd,
            double RateBwd,
            Grade Grade,
            double Coverage,
            int CoveredStart,
            int CoveredEnd,
            string ResidualHead,
            string ResidualTail,
            IReadOnlyList<string> Records,
            bool Ambiguous,
            IReadOnlyList<Reason> Reasons,
            int TokenCount);

        /// <summary>최종 등급.</summary>
        public enum Grade { High, Medium, None }

        /// <summary>거부 사유.</summary>
        public enum Reason
        {
            /// <summary>
            /// Reported both for a count below MinTokens and for one below MinPeriod × MinFolds,
            /// whichever bound is larger.
            /// </summary>
            MinTokens,
            MaxTokens,
            /// <summary>
            /// Also returned for invalid Params and when no period can fit, not only when every
            /// candidate fails the gates.
            /// </summary>
            NoCandidate,
            ProseGate,
            PunctGate,
            /// <summary>
            /// PhaseTie and LowCoverage are the only reasons attached to a result that has a
            /// period; the others always come with a null Period.
            /// </summary>
            PhaseTie,
            LowCoverage,
        }

        // 산문 게이트 기능어 사전.
        private static readonly HashSet<string> EnFunctionWords = new(StringComparer.Ordinal)
        {
            "is", "are", "was", "were", "be", "been", "being", "am",
            "the", "a", "an", "of", "to", "in", "on", "at", "by", "for",
            "with", "and", "or", "but", "from", "as", "that", "this",
            "these", "those", "it", "its", "we", "i", "you", "he", "she",
            "they", "them", "our", "your", "their", "has", "have", "had",
            "do", "does", "did", "will", "would", "can", "could", "should",
            "may", "might", "not", "no", "if", "than", "then", "so", "such",
            "into", "over", "under", "about", "after", "before", "when", "while",
        };

        // 산문 게이트 대문자 변형 사전.
        private static readonly HashSet<string> EnFunctionWordsCapitalized = new(StringComparer.Ordinal)
        {
            "We", "I", "The", "This", "That", "These", "Those", "They", "You",
            "It", "He", "She", "Our", "Your", "Their",
        };

        // 한국어 문장 종결 꼬리와 조사 꼬리.
        private static readonly string[] KoSentenceTails = { "다", "요", "네" };
        private static readonly string[] KoJosaTails = { "은", "는", "을", "를", "에" };

        // 문장 토큰 판정 문장부호 절단 집합.
        private static readonly char[] SentenceTrimChars = ".,;:!?)]}\"'".ToCharArray();

        /// <summary>
        /// Counts a token as sentence-like for the prose gate: after cleaning and trimming the
        /// listed closing punctuation from both ends, the core is either an exact-case English
        /// function word from the two sets or a Hangul-bearing core ending in one of the listed
        /// tails; e.g. "The," trims to "The" and matches, while "THE" matches neither set.
        /// </summary>
        private static bool IsSentenceToken(string token)
        {
            // The trim set holds closing brackets and quotes but no opening brackets, so "(the"
            // keeps its bracket and does not match.
            var core = Clean(token).Trim(SentenceTrimChars);
            if (core.Length == 0) return false;
            if (EnFunctionWords.Contains(core) || EnFunctionWordsCapitalized.Contains(core)) return true;
            if (!HasHangul(core)) return false;
            // A core of three or more characters may end in a sentence tail, while the particle
            // tails need only two, so a one-character Hangul core is never sentence-like.
            var cl = core.Length;
            if (cl >= 3)
            {
                foreach (var tail in KoSentenceTails)
                    if (core.EndsWith(tail, StringComparison.Ordinal)) return true;
            }
            if (cl >= 2)
            {
                foreach (var tail in KoJosaTails)
                    if (core.EndsWith(tail, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        // 정리 후 문장부호/구분자만으로 구성되면 true.
        private static bool IsPunctToken(string token)
        {
            // A token is punctuation unless its cleaned text holds an ASCII digit or letter, a
            // Hangul syllable, or a character in the two listed ranges; letters of any other
            // script do not stop the verdict, and a token that cleans to empty is punctuation
            // because the loop never runs.
            var cleaned = Clean(token);
            for (var i = 0; i < cleaned.Length; i++)
            {
                var ch = cleaned[i];
                if (ch is >= '0' and <= '9' || ch is >= 'A' and <= 'Z' || ch is >= 'a' and <= 'z'
                    || IsHangulScalar(ch) || ch is >= (char)0x3040 and <= (char)0x30FF
                    || ch is >= (char)0x4E00 and <= (char)0x9FFF)
                    return false;
            }
            return true;
        }

        // 토큰 꼬리 서명(숫자·구두점 계열 문자를 잘라낸 마지막 문자).
        private static readonly char[] TailTrimChars = "0123456789,.%-+/()[]{}\"'".ToCharArray();

        /// <summary>
        /// Strips digits and the listed number punctuation from both ends and keeps the last
        /// remaining character, or the whole surrogate pair when the core ends in one; e.g. "3.5kg"
        /// trims to "kg" and gives "g", while "(42)" trims to empty and gives "#".
        /// </summary>
        private static string TailSignature(string token)
        {
            var core = Clean(token).Trim(TailTrimChars);
            if (core.Length == 0) return "#";
            var last = core.Length - 1;
            return last > 0 && char.IsLowSurrogate(core[last]) && char.IsHighSurrogate(core[last - 1])
                ? core.Substring(last - 1, 2)
                : core.Substring(last, 1);
        }

        // 열 값들의 최빈값과 비율.
        private static (string Value, double Share) Dominant(IReadOnlyList<string> vals)
        {
            // Counts each value, then takes the highest count, breaking ties toward the ordinally
            // larger string so the result does not depend on dictionary order; e.g. {x, y, y, x}
            // gives ("y", 0.5).
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var v in vals) counts[v] = counts.TryGetValue(v, out var c) ? c + 1 : 1;
            var best = string.Empty;
            var bestC = -1;
            foreach (var kv in counts)
                if (kv.Value > bestC || (kv.Value == bestC && string.CompareOrdinal(kv.Key, best) > 0))
                {
                    best = kv.Key;
                    bestC = kv.Value;
                }
            return (best, (double)bestC / vals.Count);
        }

        // 열 값 전체를 숫자로 파싱. 하나라도 안 되면 null.
        private static List<double>? NumericValues(IReadOnlyList<string> vals)
        {
            var list = new List<double>(vals.Count);
            foreach (var v in vals)
            {
                // Commas are removed and percent signs trimmed from both ends before an
                // invariant-culture parse, so "1,200" reads as 1200 and "15%" as 15; a single
                // unparsable value makes the whole column non-numeric.
                if (!double.TryParse(Clean(v).Replace(",", string.Empty).Trim('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                    return null;
                list.Add(d);
            }
            return list;
        }

        // 두 열의 비호환성(약수 프로브 판정 보조).
        private static bool ColumnsIncompatible(IReadOnlyList<string> a, IReadOnlyList<string> b)
        {
            // Any shared value makes the two columns compatible at once; only fully disjoint
            // columns go on to the tests below.
            var setA = new HashSet<string>(a, StringComparer.Ordinal);
            var setB = new HashSet<string>(b, StringComparer.Ordinal);
            if (setA.Overlaps(setB)) return false;
            // The value sets are disjoint at this point, so the containment test always passes and
            // a column whose top value fills at least 80% of its folds is enough to call the pair
            // incompatible.
            foreach (var (dom, other) in new[] { (a, b), (b, a) })
            {
                var (value, share) = Dominant(dom);
                if (share >= 0.8 && !new HashSet<string>(other, StringComparer.Ordinal).Contains(value)) return true;
            }
            // The tail-signature and numeric-range tests need at least four values in each column.
            if (Math.Min(a.Count, b.Count) < 4) return false;
            var tailsA = a.Select(TailSignature).ToList();
            var tailsB = b.Select(TailSignature).ToList();
            // The same dominance test on tail signatures, which can overlap where full values
            // don't, e.g. two columns of different amounts ending in the same unit letter.
            foreach (var (domT, otherT) in new[] { (tailsA, tailsB), (tailsB, tailsA) })
            {
                var (value, share) = Dominant(domT);
                if (share >= 0.8 && !new HashSet<string>(otherT, StringComparer.Ordinal).Contains(value)) return true;
            }
            var na = NumericValues(a);
            var nb = NumericValues(b);
            // Fully numeric columns whose ranges do not overlap, such as 1..9 against 100..300,
            // are incompatible.
            if (na is { Count: > 0 } && nb is { Count: > 0 } && (na.Max() < nb.Min() || nb.Max() < na.Min())) return true;
            return false;
        }

        // 약수 프로브 타당성 검사.
        private static bool DivisorOK(IReadOnlyList<Token> toks, Candidate win, int d, Params p)
        {
            // Checks that the chosen period-P window looks like the same d-token record repeated:
            // at least SchemaRepeatRatio of the schema pairs (c, c + d) must match, e.g. P = 6, d
            // = 2 compares 4 pairs and needs 3, while P = 6, d = 3 compares 3 pairs and needs all
            // 3, since 2/3 < 0.75.
            var period = win.Period;
            var repeats = 0;
            for (var c = 0; c < period - d; c++)
                if (win.Schema[c].Equals(win.Schema[c + d])) repeats++;
            if ((double)repeats / (period - d) < p.SchemaRepeatRatio) return false;
            // With the vocabulary gate on, every aligned column pair must also pass
            // ColumnsIncompatible, using the token texts of the chosen window rather than those of
            // the divisor candidate.
            if (!p.DivisorVocabGate) return true;
            for (var c = 0; c < period - d; c++)
                if (ColumnsIncompatible(ColumnTokens(toks, win, c), ColumnTokens(toks, win, c + d))) return false;
            return true;
        }

        // ── 내부 후보 구조체 ──
        private sealed class Candidate
        {
            public int Period;
            public int Phase;
            /// <summary>
            /// FoldLo and FoldHi are fold indices after trimming, FoldHi exclusive; fold f starts
            /// at token Phase + f × Period.
            /// </summary>
            public int FoldLo;
            public int FoldHi;
            public int Folds => FoldHi - FoldLo;
            public double RateFwd;
            public double RateBwd;
            public double Coverage;
            public Feature[] Schema = Array.Empty<Feature>();
            /// <summary>
            /// TokenStart and TokenEnd are the same window as token indices, TokenEnd exclusive;
            /// they drive the flush and full-coverage tests and give character offsets.
            /// </summary>
            public int TokenStart;
            public int TokenEnd;
        }

        // 순서 있는 키(첫 필드부터 순차 비교).
        private readonly record struct PhaseKey(int Ordinal, int Folds, int QuantRate, int Penalty, int Flush, int NegPhase)
            : IComparable<PhaseKey>
        {
            /// <summary>
            /// Fields compare in declaration order and Detect keeps the largest key: an ordinal
            /// first column outranks everything, then more folds, then a higher quantized rate.
            /// Penalty and NegPhase are stored negated, so fewer boundary penalties and a smaller
            /// phase win, and Flush prefers a window that reaches the last token.
            /// </summary>
            public int CompareTo(PhaseKey o)
            {
                if (Ordinal != o.Ordinal) return Ordinal.CompareTo(o.Ordinal);
                if (Folds != o.Folds) return Folds.CompareTo(o.Folds);
                if (QuantRate != o.QuantRate) return QuantRate.CompareTo(o.QuantRate);
                if (Penalty != o.Penalty) return Penalty.CompareTo(o.Penalty);
                if (Flush != o.Flush) return Flush.CompareTo(o.Flush);
                return NegPhase.CompareTo(o.NegPhase);
            }
        }

        /// <summary>
        /// Detect keeps the largest key: a candidate reaching HighThreshold beats any that doesn't,
        /// then quantized coverage decides, then quantized rate, and on a full tie the longer
        /// period wins.
        /// </summary>
        private readonly record struct RankKey(int Tier, int Coverage, int Rate, int Period)
            : IComparable<RankKey>
        {
            public int CompareTo(RankKey o)
            {
                if (Tier != o.Tier) return Tier.CompareTo(o.Tier);
                if (Coverage != o.Coverage) return Coverage.CompareTo(o.Coverage);
                if (Rate != o.Rate) return Rate.CompareTo(o.Rate);
                return Period.CompareTo(o.Period);
            }
        }

        // 토큰 정리(NFC 정규화 + Cf 문자 제거).
        private static string Clean(string token)
        {
            // ASCII 토큰은 정리가 항등이므로 원문 그대로 돌려준다.
            bool ascii = true;
            foreach (var ch in token)
                if (ch > '\x007F') { ascii = false; break; }
            if (ascii) return token;
            string norm;
            try { norm = token.Normalize(NormalizationForm.FormC); }
            catch (ArgumentException) { norm = token; }  // 단독 대리 문자 등 비정규 텍스트 방어
            bool fmt = false;
            // Scans first and returns the normalized string as is when it holds no Format-category
            // character, so a new string is built only when one must be removed.
            for (var i = 0; i < norm.Length; i++)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(norm, i) == UnicodeCategory.Format) { fmt = true; break; }
                // 서로게이트 쌍 1문자를 두 번 소비하지 않는다.
                if (char.IsHighSurrogate(norm[i]) && i + 1 < norm.Length && char.IsLowSurrogate(norm[i + 1])) i++;
            }
            if (!fmt) return norm;
            var sb = new StringBuilder(norm.Length);
            for (var i = 0; i < norm.Length; i++)
            {
                // Surrogate pairs are copied or dropped as a unit, with the category read for the
                // whole code point at index i.
                var pair = char.IsHighSurrogate(norm[i]) && i + 1 < norm.Length && char.IsLowSurrogate(norm[i + 1]) ? 2 : 1;
                if (CharUnicodeInfo.GetUnicodeCategory(norm, i) != UnicodeCategory.Format)
                    sb.Append(norm, i, pair);
                i += pair - 1;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Counts code points rather than UTF-16 units, so a supplementary-plane character adds 1
        /// to the length used for banding, and a lone surrogate also counts as one.
        /// </summary>
        private static int ScalarCount(string s)
        {
            var n = 0;
            for (var i = 0; i < s.Length; i++)
            {
                n++;
                if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])) i++;
            }
            return n;
        }

        /// <summary>
        /// Includes the minus sign and the en and em dashes alongside the ASCII separators, so
        /// tokens like "−5" or "1–3" are numeric.
        /// </summary>
        private static bool IsNumericScalar(char s) =>
            s is (>= '0' and <= '9') or ',' or '.' or '-' or '+' or '%' or '/' or '\u2212' or '\u2013' or '\u2014';

        /// <summary>
        /// Period, apostrophe, '&amp;' and '-' are allowed so abbreviations and hyphenated words
        /// stay alphabetic; CharClass also requires an ASCII letter first.
        /// </summary>
        private static bool IsAlphaScalar(char s) =>
            s is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or '.' or '\'' or '&' or '-';

        /// <summary>
        /// Precomposed syllables only; HasHangul also accepts the conjoining jamo range.
        /// </summary>
        private static bool IsHangulScalar(char s) => s >= '\uAC00' && s <= '\uD7A3';

        private static bool HasHangul(string s)
        {
            foreach (var ch in s)
                if (IsHangulScalar(ch) || (ch is >= '\u1100' and <= '\u11FF')) return true;
            return false;
        }

        private static bool AllChars(string s, Func<char, bool> predicate)
        {
            foreach (var ch in s)
                if (!predicate(ch)) return false;
            return true;
        }

        /// <summary>
        /// Tests run in order, so a token made only of numeric scalars, even "-" or ".", takes the
        /// numeric class before the alphabetic test. A mixed token with any Hangul takes the Hangul
        /// class only when hangulDominant is set, and everything else, including an empty cleaned
        /// token, falls to the last class.
        /// </summary>
        private static byte CharClass(string token, bool hangulDominant)
        {
            if (token.Length > 0 && AllChars(token, IsNumericScalar)) return 0x4E;
            if (token.Length > 0 && ((token[0] is >= 'A' and <= 'Z') || (token[0] is >= 'a' and <= 'z')) &&
                AllChars(token, IsAlphaScalar)) return 0x41;
            if (token.Length > 0 && AllChars(token, IsHangulScalar)) return 0x4B;
            if (hangulDominant && HasHangul(token)) return 0x4B;
            return 0x4D;
        }

        /// <summary>
        /// After the three dash variants are mapped to '-', a '%' anywhere wins. Next comes a
        /// comma-free token with two or more of '-', '/' and '.' and at least six digits, e.g.
        /// "1.234.567" (7 digits, 2 separators), then four characters that parse as an integer in
        /// 1900..2100; all others get the general subtype.
        /// </summary>
        private static byte NumSubtype(string token)
        {
            var normalized = token.Replace('\u2212', '-').Replace('\u2013', '-').Replace('\u2014', '-');
            if (normalized.IndexOf('%') >= 0) return 0x50;
            var digits = 0;
            var seps = 0;
            foreach (var ch in normalized)
            {
                if (char.IsNumber(ch)) { digits++; continue; }
                if (ch is '-' or '/' or '.') seps++;
            }
            if (normalized.IndexOf(',') < 0 && seps >= 2 && digits >= 6) return 0x54;
            if (digits == normalized.Length && normalized.Length == 4 &&
                int.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out var year) && year >= 1900 && year <= 2100)
                return 0x59;
            return 0x47;
        }

        /// <summary>
        /// Looks only at letters: all upper, else all lower, else capitalized by the first
        /// character, else mixed; a token with no letters, such as "&amp;", gets the last shape
        /// because its first character is not upper.
        /// </summary>
        private static byte CaseShape(string token)
        {
            var letters = 0;
            var allUpper = true;
            var allLower = true;
            foreach (var ch in token)
            {
                if (!char.IsLetter(ch)) continue;
                letters++;
                if (!char.IsUpper(ch)) allUpper = false;
                if (!char.IsLower(ch)) allLower = false;
            }
            if (letters > 0 && allUpper) return 0x55;
            if (letters > 0 && allLower) return 0x6C;
            if (token.Length > 0 && char.IsUpper(token[0])) return 0x43;
            return 0x6D;
        }

        /// <summary>
        /// Returns the 1-based index of the first bound not below n, or one past the last; with the
        /// default {2}, tokens of 0 to 2 code points get band 1 and longer ones band 2.
        /// </summary>
        private static byte LengthBand(int n, IReadOnlyList<int> bands)
        {
            for (var i = 0; i < bands.Count; i++)
                if (n <= bands[i]) return (byte)(i + 1);
            return (byte)(bands.Count + 1);
        }

        /// <summary>토큰 → 특징.</summary>
        private static Feature TokenFeature(string token, Params p)
        {
            // Features come from the cleaned token while Tokenize keeps the raw text; the subtype
            // stays 0 for the other classes and when the matching switch is off.
            var c = Clean(token);
            var cls = CharClass(c, p.HangulDominant);
            var sub = (byte)0;
            if (cls == 0x4E && p.NumericSubtype) sub = NumSubtype(c);
            else if (cls == 0x41 && p.AlphaCase) sub = CaseShape(c);
            return new Feature(cls, sub, LengthBand(ScalarCount(c), p.LengthBands));
        }

        /// <summary>
        /// 토크나이즈 — 공백 분할. Text 는 원문 그대로(Clean 은 피처 계산에만).
        /// </summary>
        private static List<Token> Tokenize(string text, Params p)
        {
            // Splits on runs of char.IsWhiteSpace and records each token's start and exclusive end
            // offsets in the original string; Detect cuts records and residuals with these
            // offsets, and Verify splits with the same whitespace rule.
            var tokens = new List<Token>();
            var i = 0;
            while (i < text.Length)
            {
                while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
                if (i >= text.Length) break;
                var start = i;
                while (i < text.Length && !char.IsWhiteSpace(text[i])) i++;
                var t = text.Substring(start, i - start);
                tokens.Add(new Token(start, i, t, TokenFeature(t, p)));
            }
            return tokens;
        }

        // lo..hi 폴드의 열별 최빈 구조형태(hi exclusive). 순회: 최초 등장 순서 → 최대 빈도(동률은 최초 등장 우선).
        private static Feature[] HalfConsensus(Feature[] feats, int q, int r, int lo, int hi)
        {
            // Fold d, column c sits at index r + d × q + c, and hi must exceed lo because order[0]
            // is read. Unlike the full schema in EvalPhase, ties here go to the first-seen feature
            // rather than the smallest.
            var schema = new Feature[q];
            var counts = new Dictionary<Feature, int>();
            var order = new List<Feature>();
            for (var c = 0; c < q; c++)
            {
                counts.Clear();
                order.Clear();
                for (var d = lo; d < hi; d++)
                {
                    var fid = feats[r + d * q + c];
                    if (!counts.ContainsKey(fid)) { order.Add(fid); counts[fid] = 0; }
                    counts[fid]++;
                }
                var best = order[0];
                var bestN = -1;
                foreach (var fid in order)
                {
                    var n = counts[fid];
                    if (n > bestN) { best = fid; bestN = n; }
                }
                schema[c] = best;
            }
            return schema;
        }

        /// <summary>
        /// 한 위상 평가. 일치율이 낮은 경계 폴드를 트리밍한 뒤 열별 최빈 구조형태를 구하고,
        /// 전반/후반 합의와의 일치율을 계산한다.
        /// </summary>
        private static Candidate? EvalPhase(Feature[] feats, int q, int r, Params p)
        {
            // Only whole folds count: with n = 20, q = 3, r = 2 there are (20 − 2) / 3 = 6 folds
            // covering tokens 2 to 19.
            var n = feats.Length;
            var folds = (n - r) / q;
            if (folds < p.MinFolds) return null;

            // 활성 폴드의 열별 특징 빈도.
            var cnt = new Dictionary<Feature, int>[q];

            // Measures how well fold fc agrees with the other active folds: for each column, the
            // count of its own feature minus itself, summed and divided by q × (active − 1); e.g.
            // q = 3, active = 5 and counts 5, 1, 5 give (4 + 0 + 4) / 12 ≈ 0.67.
            double SimToRest(int fc, int activeCount)
            {
                if (activeCount <= 1) return 0.0;
                var fr = r + fc * q;
                var same = 0;
                for (var c = 0; c < q; c++)
                    same += (cnt[c].TryGetValue(feats[fr + c], out var cc) ? cc : 0) - 1;
                return (double)same / ((long)q * (activeCount - 1));
            }

            // Removes a trimmed fold's features from cnt so that later similarities and the schema
            // see only active folds; counts that reach zero are deleted rather than kept.
            void Drop(int fc)
            {
                var fr = r + fc * q;
                for (var c = 0; c < q; c++)
                {
                    var fid = feats[fr + c];
                    if (cnt[c].TryGetValue(fid, out var v))
                    {
                        if (v <= 1) cnt[c].Remove(fid);
                        else cnt[c][fid] = v - 1;
                    }
                }
            }

            for (var c = 0; c < q; c++) cnt[c] = new Dictionary<Feature, int>();
            for (var fc = 0; fc < folds; fc++)
            {
                var fr = r + fc * q;
                for (var c = 0; c < q; c++)
                {
                    var fid = feats[fr + c];
                    cnt[c][fid] = cnt[c].TryGetValue(fid, out var v) ? v + 1 : 1;
                }
            }

            // Trimming peels one boundary fold at a time, the weaker end first with ties going to
            // the head, until both ends reach TrimThreshold (or Threshold when it is null) or only
            // MinFolds folds remain; interior folds are never removed, so the window stays
            // contiguous.
            var lo = 0;
            var hi = folds;
            var t = p.TrimThreshold ?? p.Threshold;
            while (hi - lo > p.MinFolds)
            {
                var active = hi - lo;
                var sHead = SimToRest(lo, active);
                var sTail = SimToRest(hi - 1, active);
                if (Math.Min(sHead, sTail) >= t) break;
                if (sHead <= sTail)
                {
                    Drop(lo);
                    lo++;
                }
                else
                {
                    Drop(hi - 1);
                    hi--;
                }
            }

            var folds2 = hi - lo;
            if (folds2 < p.MinFolds) return null;

            // Each column takes its most frequent feature among the active folds, with ties going
            // to the smallest Feature by its ordering, so the schema does not depend on dictionary
            // order.
            var schema = new Feature[q];
            for (var c = 0; c < q; c++)
            {
                var bestN = 0;
                var best = default(Feature);
                var found = false;
                foreach (var kv in cnt[c])
                    if (kv.Value > bestN || (kv.Value == bestN && kv.Key < best))
                    {
                        best = kv.Key;
                        bestN = kv.Value;
                        found = true;
                    }
                if (!found) return null;
                schema[c] = best;
            }
            var distinct = new HashSet<Feature>(schema);
            // With the default MinSchemaDistinct of 2, a window whose columns all share one
            // feature is rejected, e.g. a run of same-shaped words tested at period 3.
            if (distinct.Count < p.MinSchemaDistinct) return null;

            // 전반/후반 절반의 독립 합의와의 일치율.
            var half = Math.Max(1, (folds2 + 1) / 2);
            // The half is ceil(folds2 / 2), so with 5 folds the head half is the first 3 and the
            // tail half the last 3, sharing the middle fold; each consensus is then scored against
            // every active token.
            var conHead = HalfConsensus(feats, q, r, lo, lo + half);
            var conTail = HalfConsensus(feats, q, r, hi - half, hi);
            var sameH = 0;
            var sameT = 0;
            for (var fc = lo; fc < hi; fc++)
            {
                var fr = r + fc * q;
                for (var c = 0; c < q; c++)
                {
                    var fid = feats[fr + c];
                    if (fid.Equals(conHead[c])) sameH++;
                    if (fid.Equals(conTail[c])) sameT++;
                }
            }
            // These are the fractions of active tokens matching the head and tail consensus;
            // Detect uses their minimum, so drift toward either end lowers it.
            var rateFwd = (double)sameH / ((long)folds2 * q);
            var rateBwd = (double)sameT / ((long)folds2 * q);
            // Coverage divides by all n tokens, so material outside the window counts against it:
            // 6 folds of 3 in 20 tokens give 18 / 20 = 0.9.
            var coverage = (double)folds2 * q / n;
            var tokenStart = r + lo * q;
            var tokenEnd = r + (hi - 1) * q + q;
            return new Candidate
            {
                Period = q, Phase = r, FoldLo = lo, FoldHi = hi,
                RateFwd = rateFwd, RateBwd = rateBwd, Coverage = coverage,
                Schema = schema,
                TokenStart = tokenStart, TokenEnd = tokenEnd,
            };
        }

        // 후보 창 열 토큰(폴드 순서).
        private static List<string> ColumnTokens(IReadOnlyList<Token> toks, Candidate c, int col)
        {
            // Returns raw token texts for one column across the active folds in fold order; the
            // boundary and ordinal checks rely on this order for first and last values.
            var vals = new List<string>(c.Folds);
            for (var fc = c.FoldLo; fc < c.FoldHi; fc++)
                vals.Add(toks[c.Phase + fc * c.Period + col].Text);
            return vals;
        }

        // 첫 열이 순증 정수면 1.
        private static int OrdinalFirstColumn(IReadOnlyList<Token> toks, Candidate c)
        {
            // Scores 1 only when every first-column token cleans to 1 to 6 number characters that
            // parse as an integer and the values climb by exactly 1, e.g. 7, 8, 9; a repeat, a gap
            // or fewer than three folds gives 0.
            var firsts = ColumnTokens(toks, c, 0);
            var nums = new List<int>();
            foreach (var v in firsts)
            {
                var cleaned = Clean(v);
                if (cleaned.Length > 6 || cleaned.Length == 0) return 0;
                if (!AllChars(cleaned, char.IsNumber)) return 0;
                if (!int.TryParse(cleaned, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)) return 0;
                nums.Add(value);
            }
            if (nums.Count < 3) return 0;
            for (var i = 0; i < nums.Count - 1; i++)
                if (nums[i + 1] != nums[i] + 1) return 0;
            return 1;
        }

        // 반복 값이 주를 이루는 열에서 첫/끝 값이 유일하면 벌점.
        private static int BoundaryPenalty(IReadOnlyList<Token> toks, Candidate c)
        {
            // Only columns where at least half the folds carry a repeated value are checked, and
            // there a unique first or last value adds 1 each; e.g. A, B, B, B has 3 of 4 repeated
            // and a unique first value, for a penalty of 1.
            var folds = c.Folds;
            var penalty = 0;
            for (var col = 0; col < c.Period; col++)
            {
                var vals = ColumnTokens(toks, c, col);
                var counts = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var v in vals) counts[v] = counts.TryGetValue(v, out var k) ? k + 1 : 1;
                var repeated = 0;
                foreach (var v in vals)
                    if (counts[v] > 1) repeated++;
                if ((double)repeated / folds < 0.5) continue;
                if (counts[vals[0]] == 1) penalty++;
                if (counts[vals[^1]] == 1) penalty++;
            }
            return penalty;
        }

        // 위상 비교 키.
        private static PhaseKey MakePhaseKey(IReadOnlyList<Token> toks, Candidate c, Params p, int n)
        {
            var rateMin = Math.Min(c.RateFwd, c.RateBwd);
            // Rates are bucketed by PhaseRateTolerance so near-equal phases fall through to the
            // later fields: with 0.05, rates 0.86 and 0.87 both give 17; with tolerance 0 the rate
            // is truncated to millionths.
            var qRate = p.PhaseRateTolerance > 0 ? (int)Math.Round(rateMin / p.PhaseRateTolerance, MidpointRounding.AwayFromZero) : (int)(rateMin * 1e6);
            var ordinal = p.OrdinalAnchor ? OrdinalFirstColumn(toks, c) : 0;
            var penalty = p.BoundaryOutlier ? BoundaryPenalty(toks, c) : 0;
            var flush = p.FlushTieBreak && n > 0 && c.TokenEnd >= n ? 1 : 0;
            return new PhaseKey(ordinal, c.Folds, qRate, -penalty, flush, -c.Phase);
        }

        // 후보 순위 키.
        private static RankKey MakeRankKey(Candidate c, Params p)
        {
            int Quantize(double v)
            {
                return p.RankTolerance > 0
                    ? (int)Math.Round(v / p.RankTolerance, MidpointRounding.AwayFromZero)
                    : (int)(v * 1e6);
            }

            // With RankTolerance 0.02, coverages 0.874 and 0.886 both quantize to 44, so the
            // comparison passes to the rate and then to the period.
            var rateMin = Math.Min(c.RateFwd, c.RateBwd);
            return new RankKey(rateMin >= p.HighThreshold ? 1 : 0, Quantize(c.Coverage), Quantize(rateMin), c.Period);
        }

        /// <summary>산문 판정 게이트. 문장 토큰 비율이 높은 열이 있으면 거부.</summary>
        private static bool ProseReject(IReadOnlyList<Token> toks, Candidate c, Params p)
        {
            // Rejects when any single column has sentence-like tokens in at least ProseColumnRatio
            // of its folds; e.g. 5 of 10 folds at the default 0.5 is enough.
            double folds = c.Folds;
            for (var col = 0; col < c.Period; col++)
            {
                var sentenceCount = 0;
                foreach (var v in ColumnTokens(toks, c, col))
                    if (IsSentenceToken(v)) sentenceCount++;
                if (sentenceCount / folds >= p.ProseColumnRatio) return true;
            }
            return false;
        }

        /// <summary>구두점 판정 게이트. 레코드 안 구두점 토큰 비율이 상한 이상이면 거부.</summary>
        private static bool PunctReject(IReadOnlyList<Token> toks, Candidate c, Params p)
        {
            // Counts over every token in the window, not per column: with period 4 and 10 folds, 6
            // punctuation tokens give 6 / 40 = 0.15, which meets the default bound and rejects.
            var punctCount = 0;
            for (var fc = c.FoldLo; fc < c.FoldHi; fc++)
            {
                var row = c.Phase + fc * c.Period;
                for (var col = 0; col < c.Period; col++)
                    if (IsPunctToken(toks[row + col].Text)) punctCount++;
            }
            return (double)punctCount / ((long)c.Folds * c.Period) >= p.PunctTokenRatio;
        }

        /// <summary>탐지.</summary>
        public static Axis Detect(string text, Params? parameters = null)
        {
            // A null text is treated as empty, which then fails the token minimum.
            var content = text ?? string.Empty;
            var p = parameters ?? Params.Default;
            if (!p.IsValid)
                return NoAxis(content, 0, new[] { Reason.NoCandidate });

            var toks = Tokenize(content, p);
            var n = toks.Count;
            // With the defaults the bound is max(12, 2 × 3) = 12 tokens, which also lets the
            // shortest period fit MinFolds folds.
            if (n < Math.Max(p.MinTokens, p.MinPeriod * p.MinFolds))
                return NoAxis(content, n, new[] { Reason.MinTokens });
            if (n > p.MaxTokens)
                return NoAxis(content, n, new[] { Reason.MaxTokens });

            var feats = new Feature[n];
            for (var i = 0; i < n; i++) feats[i] = toks[i].Feature;

            // 전수 후보
            var all = new List<Candidate>();
            var ambFlag = new Dictionary<int, bool>();
            // Longer periods cannot fit MinFolds folds even at phase 0; e.g. 20 tokens and
            // MinFolds 3 cap the period at 6.
            var maxP = Math.Min(p.MaxPeriod, n / p.MinFolds);
            if (maxP < p.MinPeriod)
                return NoAxis(content, n, new[] { Reason.NoCandidate });

            // Each period keeps only its best phase, so the later stages compare at most one
            // candidate per period.
            for (var q = p.MinPeriod; q <= maxP; q++)
            {
                var evals = new List<(PhaseKey Key, Candidate Cand)>();
                for (var r = 0; r < q; r++)
                {
                    var cand = EvalPhase(feats, q, r, p);
                    if (cand != null) evals.Add((MakePhaseKey(toks, cand, p, n), cand));
                }
                if (evals.Count == 0) continue;

                var besti = 0;
                for (var i = 1; i < evals.Count; i++)
                    if (evals[besti].Key.CompareTo(evals[i].Key) < 0) besti = i;

                var bestKey = evals[besti].Key;
                var bestCand = evals[besti].Cand;
                // Counts the other phases close to the winner: the same ordinal score, folds
                // within PhaseFoldSlack and quantized rate within PhaseRateSlack; any such phase
                // marks the period ambiguous.
                var ambiguous = 0;
                foreach (var (key, _) in evals)
                {
                    if (key.Equals(bestKey)) continue;
                    if (key.Ordinal != bestKey.Ordinal) continue;
                    if (Math.Abs(key.Folds - bestKey.Folds) > p.PhaseFoldSlack) continue;
                    if (Math.Abs(key.QuantRate - bestKey.QuantRate) > p.PhaseRateSlack) continue;
                    ambiguous++;
                }
                // A winner that spans every token leaves no other alignment to compete with, so it
                // is never marked ambiguous.
                if (bestCand.TokenStart == 0 && bestCand.TokenEnd == n) ambiguous = 0;

                all.Add(bestCand);
                ambFlag[q] = ambiguous > 0;
            }

            // 게이트
            var cands = all.Where(c =>
            {
                // Overall coverage comes first, then a stricter bar for windows of LowFoldLimit
                // folds or fewer, e.g. 3 folds need 0.85.
                if (c.Coverage < p.MinCoverage) return false;
                if (c.Folds <= p.LowFoldLimit && c.Coverage < p.LowFoldMinCoverage) return false;
                var t = p.Threshold;
                // When every schema column has the same primary class, the rate bar rises to
                // SameClassThreshold, e.g. 0.95 instead of 0.82.
                if (p.SameClassThreshold is { } same)
                {
                    var classes = new HashSet<byte>();
                    foreach (var fid in c.Schema) classes.Add(fid.Primary);
                    if (classes.Count == 1) t = Math.Max(t, same);
                }
                return Math.Min(c.RateFwd, c.RateBwd) >= t;
            }).ToList();

            if (cands.Count == 0)
                return NoAxis(content, n, new[] { Reason.NoCandidate });

            // Each period appears at most once here, so the Period field settles any tie left by
            // the other fields.
            var bi = 0;
            for (var i = 1; i < cands.Count; i++)
                if (MakeRankKey(cands[bi], p).CompareTo(MakeRankKey(cands[i], p)) < 0) bi = i;
            var chosen = cands[bi];

            // 약수 주기 승격: 더 짧은 약수 주기(≥MinPeriod)가 완화된 임계(Threshold − DivisorMargin)를
            // 넘기고 타당하면 그것으로 바꾼다.
            if (p.PreferDivisor)
            {
                // The map holds every period's best phase, including those removed by the gates
                // above; a divisor only has to pass the coverage checks, Threshold − DivisorMargin
                // (0.72 with the defaults) and DivisorOK on the current choice.
                var byPeriod = new Dictionary<int, Candidate>();
                foreach (var c in all) byPeriod[c.Period] = c;
                var advanced = true;
                while (advanced)
                {
                    advanced = false;
                    // Larger divisors are tried first and the scan restarts after each promotion,
                    // so 12 can move to 6 and then to 3; the period strictly shrinks, so the loop
                    // ends.
                    for (var d = chosen.Period - 1; d >= p.MinPeriod; d--)
                    {
                        if (chosen.Period % d != 0) continue;
                        if (!byPeriod.TryGetValue(d, out var div)) continue;
                        if (div.Coverage < p.MinCoverage) continue;
                        if (div.Folds <= p.LowFoldLimit && div.Coverage < p.LowFoldMinCoverage) continue;
                        if (Math.Min(div.RateFwd, div.RateBwd) < p.Threshold - p.DivisorMargin) continue;
                        if (!DivisorOK(toks, chosen, d, p)) continue;
                        chosen = div;
                        advanced = true;
                        break;
                    }
                }
            }

            // The prose and punctuation gates run only on the final choice, and a rejection here
            // goes straight to NoAxis without trying the next candidate.
            if (p.ProseGate && ProseReject(toks, chosen, p))
                return NoAxis(content, n, new[] { Reason.ProseGate });

            if (p.PunctGate && PunctReject(toks, chosen, p))
                return NoAxis(content, n, new[] { Reason.PunctGate });

            var reasons = new List<Reason>();
            // Ambiguity is read for the final period, which may differ from the one ranked first.
            var ambiguous2 = ambFlag.TryGetValue(chosen.Period, out var amb) && amb;
            if (ambiguous2) reasons.Add(Reason.PhaseTie);

            // Each record runs from its first token's start to its last token's end, so whitespace
            // inside a record is kept verbatim and whitespace between records belongs to none of
            // them.
            var records = new List<string>(chosen.Folds);
            for (var fc = chosen.FoldLo; fc < chosen.FoldHi; fc++)
            {
                var row = chosen.Phase + fc * chosen.Period;
                var a = toks[row].Start;
                var b = toks[row + chosen.Period - 1].End;
                records.Add(content.Substring(a, b - a));
            }

            // The covered range spans the whole window; the residuals are the text before and
            // after it, including any surrounding whitespace.
            var start = toks[chosen.TokenStart].Start;
            var end = toks[chosen.TokenEnd - 1].End;
            // rateFwd holds the minimum of both rates; High needs it at HighThreshold, coverage at
            // GradeMinCoverage and no phase tie, otherwise the grade stays Medium.
            var rateFwd = Math.Min(chosen.RateFwd, chosen.RateBwd);
            var grade = Grade.Medium;
            if (rateFwd >= p.HighThreshold && chosen.Coverage >= p.GradeMinCoverage && !ambiguous2)
                grade = Grade.High;
            // LowCoverage is reported whenever coverage is below GradeMinCoverage, even though the
            // result still has a period.
            if (chosen.Coverage < p.GradeMinCoverage) reasons.Add(Reason.LowCoverage);

            return new Axis(
                chosen.Period,
                chosen.Folds,
                chosen.RateFwd,
                chosen.RateBwd,
                grade,
                chosen.Coverage,
                start,
                end,
                content.Substring(0, start),
                content.Substring(end),
                records,
                ambiguous2,
                reasons,
                n);
        }

        /// <summary>Axis null 폴백.</summary>
        private static Axis NoAxis(string text, int tokenCount, IReadOnlyList<Reason> reasons)
        {
            // Covers the whitespace-trimmed text as one record so that Verify's reconstruction
            // still holds; empty or all-whitespace text gives an empty range at 0, no records and
            // coverage 0, with the whole text as the tail residual.
            var start = 0;
            while (start < text.Length && char.IsWhiteSpace(text[start])) start++;
            var end = text.Length;
            while (end > start && char.IsWhiteSpace(text[end - 1])) end--;
            var allSpace = start >= end;
            if (allSpace)
            {
                start = 0;
                end = 0;
            }
            return new Axis(
                null,
                1,
                0.0,
                0.0,
                Grade.None,
                allSpace ? 0.0 : 1.0,
                start,
                end,
                text.Substring(0, start),
                text.Substring(end),
                allSpace ? Array.Empty<string>() : new[] { text.Substring(start, end - start) },
                false,
                reasons,
                tokenCount);
        }

        /// <summary>결과 검증(무유실 검사).</summary>
        public static IReadOnlyList<string> Verify(string text, Axis axis)
        {
            // Splits on the same char.IsWhiteSpace rule as Tokenize, so the reconstruction
            // compares exactly the tokens Detect saw.
            List<string> Words(string s) => s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).ToList();

            // Expects the same text that was passed to Detect; an empty list means every check
            // passed.
            var issues = new List<string>();
            if (!string.Equals(text.Substring(0, axis.CoveredStart), axis.ResidualHead, StringComparison.Ordinal))
                issues.Add("residualHead 가 coveredRange 앞 원문과 불일치");
            if (!string.Equals(text.Substring(axis.CoveredEnd), axis.ResidualTail, StringComparison.Ordinal))
                issues.Add("residualTail 이 coveredRange 뒤 원문과 불일치");

            // The comparison works on tokens rather than characters because records leave out the
            // whitespace between them, so only the order and content of tokens must survive.
            var reconst = new List<string>();
            reconst.AddRange(Words(axis.ResidualHead));
            foreach (var r in axis.Records) reconst.AddRange(Words(r));
            reconst.AddRange(Words(axis.ResidualTail));
            if (!reconst.SequenceEqual(Words(text), StringComparer.Ordinal))
                issues.Add("무유실 위반: head + records + tail 토큰열 != 원문 토큰열");

            // The fold-count and record-size checks apply only to detected axes; the single NoAxis
            // record may hold any number of tokens.
            if (axis.Period is int per)
            {
                if (axis.Records.Count != axis.Folds) issues.Add("folds != records.count");
                foreach (var r in axis.Records)
                    if (Words(r).Count != per) { issues.Add("레코드 토큰 수 != period"); break; }
            }

            // Each record must occur verbatim somewhere in the text; its position is not checked
            // here.
            foreach (var r in axis.Records)
                if (!text.Contains(r, StringComparison.Ordinal))
                {
                    issues.Add("이념 2 위반: 레코드가 원문의 부분 문자열이 아님");
                    break;
                }

            return issues;
        }

        // 구조형태 원소(순서 있는 비교: Primary, Subtype, Band).
        public readonly record struct Feature(byte Primary, byte Subtype, byte Band) : IComparable<Feature>
        {
            /// <summary>
            /// Orders by Primary, then Subtype, then Band; EvalPhase uses the &lt; operator to
            /// break schema ties toward the smallest feature.
            /// </summary>
            public int CompareTo(Feature other)
            {
                if (Primary != other.Primary) return Primary.CompareTo(other.Primary);
                if (Subtype != other.Subtype) return Subtype.CompareTo(other.Subtype);
                return Band.CompareTo(other.Band);
            }

            public static bool operator <(Feature a, Feature b) => a.CompareTo(b) < 0;
            public static bool operator >(Feature a, Feature b) => a.CompareTo(b) > 0;
            public static bool operator <=(Feature a, Feature b) => a.CompareTo(b) <= 0;
            public static bool operator >=(Feature a, Feature b) => a.CompareTo(b) >= 0;
        }

        /// <summary>
        /// Start and End are offsets into the original text, End exclusive, and Text is the raw
        /// slice rather than the cleaned form.
        /// </summary>
        private readonly record struct Token(int Start, int End, string Text, Feature Feature);
    }
}
