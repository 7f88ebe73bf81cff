/*
 * Records AI calls, output checks and user reactions as single-line Serilog entries and trace-span
 * attributes, and gathers check outcomes into periodic summaries. Callers push ambient context
 * frames through Use, Defaults or Node. The frames form a linked stack held per async flow in an
 * AsyncLocal, and Resolve walks that stack innermost-first to pick the feature, prompt, run, node,
 * sink and guide ids for a call. Call, CheckFailed, CheckPassed and CheckSkipped feed shared
 * concurrent counters; the first count starts a ten-minute timer whose FlushCheckSummary drains
 * them, logs one line per feature and, with telemetry consent, reports tags. Guide skeleton tags
 * are also persisted as a small per-key hash history so each change is logged once, and helpers
 * turn prompts, files and texts into pseudonymous length-and-language tags instead of raw content.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Serilog;
using Serilog.Events;
using Lanrera.Windows.AppStatus;
using Lanrera.Windows.AppStatus.Trace;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Log = Serilog.Log;

// AI 호출 관측 — 기능이 바뀌어도 '어떤 작업이 예상대로 됐는지/안 됐는지'를
// 한 번에 보이게 하는 표준 신호. 호출 종류가 달라도 한 줄 포맷으로 모인다.

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// AI 호출·검사·사용자 반응을 한 줄 로그와 검사 집계(주기 요약·텔레메트리)로 남긴다.
/// </summary>
public static class AiObservation
{
    /// <summary>
    /// Attribute key on the local root span that holds the number of failed checks under that span;
    /// MarkRoot increments it.
    /// </summary>
    public const string RootCheckFailKey = "ai_check_fail";
    /// <summary>
    /// Caps how many rows, fail causes and guide entries go into the tag values of one telemetry
    /// summary.
    /// </summary>
    public const int CheckSummaryMaxRows = 40;
    /// <summary>
    /// Edit ratio above which an approved result counts as heavily edited; ReactionCause and
    /// EditBucket both use it as a threshold.
    /// </summary>
    public const double BigEditRatio = 0.3;
    /// <summary>
    /// Number of most recent distinct guide hashes kept per feature|ids key in the persisted
    /// history; NoteGuide trims older ones.
    /// </summary>
    public const int GuideHistoryPerKey = 8;

    /// <summary>
    /// Created lazily by the first Count and never replaced afterward; Interlocked.CompareExchange
    /// leaves exactly one timer when several first counts race.
    /// </summary>
    private static Timer _summaryTimer;
    /// <summary>
    /// Loaded from disk on first use in NoteGuide; maps feature|ids to hashes, newest first.
    /// Guarded by GuideGate and reset to null when the store path changes.
    /// </summary>
    private static Dictionary<string, List<string>> _guideHistory;
    private static string _guideStorePathOverride;

    /// <summary>
    /// Innermost context frame for the current async flow. Each frame links to its outer frame, so
    /// nested scopes form a stack that tasks started from this flow inherit.
    /// </summary>
    private static readonly AsyncLocal<Frame> Current = new AsyncLocal<Frame>();
    private static readonly object RootMarkGate = new object();
    public static readonly TimeSpan CheckSummaryInterval = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Per (feature, rule) counters: index 0 is pass, 1 is fail, 2 is skip. A summary zeroes the
    /// arrays but does not remove them, so keys stay in the dictionary.
    /// </summary>
    private static readonly ConcurrentDictionary<(string, string), int[]> CheckCounts = new ConcurrentDictionary<(string, string), int[]>();
    /// <summary>
    /// Per (feature, rule, cause) failure counts, each in a one-element array so Interlocked can
    /// increment it in place.
    /// </summary>
    private static readonly ConcurrentDictionary<(string, string, string), int[]> CheckFailCauses = new ConcurrentDictionary<(string, string, string), int[]>();
    /// <summary>
    /// Latest skeleton tag with a real hash per feature since the last summary; TakeCheckSummary
    /// removes entries as it reads them.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> LastGuides = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Every tag key that CheckSummaryTags can emit; ai_fail_causes and ai_guides appear only when
    /// they are non-empty.
    /// </summary>
    public static readonly IReadOnlyList<string> CheckSummaryTagKeys = new[] { "ai_window_min", "ai_pass", "ai_fail", "ai_skip", "ai_checks", "ai_fail_causes", "ai_guides" };
    /// <summary>
    /// Removes every character except lowercase letters, digits, underscore, dot and hyphen from
    /// summary tokens.
    /// </summary>
    private static readonly Regex SummaryTokenRx = new Regex("[^a-z0-9_.\\-]", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Same filter as SummaryTokenRx but keeps '+', which separates guide ids in a multi-guide tag.
    /// </summary>
    private static readonly Regex GuideIdsRx = new Regex("[^a-z0-9_.+\\-]", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches the eight lowercase hex digits that Hash8 produces.
    /// </summary>
    private static readonly Regex Hash8Rx = new Regex("^[0-9a-f]{8}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// This pattern and the next remove HTML tags or entities and URLs or e-mail addresses before
    /// language detection and letter counting, so markup and addresses do not skew the result.
    /// </summary>
    private static readonly Regex HtmlTagRx = new Regex("<[^>]{0,400}>|&[a-zA-Z#0-9]{1,10};", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex UrlOrMailRx = new Regex("https?://\\S+|[A-Za-z0-9._%+\\-]+@[A-Za-z0-9.\\-]+\\.[A-Za-z]{2,}", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches words that name a language or translation, written in several languages;
    /// MentionsLanguage uses it to see whether a prompt asks about language.
    /// </summary>
    private static readonly Regex LangWordRx = new Regex("영어|영문|한국어|한글로|일본어|일어|중국어|프랑스어|불어|스페인어|번역|english|korean|japanese|chinese|french|spanish|translat|英語|日本語|韓国語|翻訳|anglais|français|coréen|japonais|traduire|traduc|inglés|español|coreano|japonés", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Serializes access to _guideHistory, its file and the store path override.
    /// </summary>
    private static readonly object GuideGate = new object();

    /// <summary>
    /// Pushes an explicit frame. In Resolve, its feature and prompt win over default frames, even
    /// default frames nested inside it. Dispose the result to pop the frame; on failure a no-op
    /// disposable is returned, so observation never breaks the caller.
    /// </summary>
    public static IDisposable Use(string feature, string userPrompt = null, string guideId = null, string guideText = null, string run = null, bool? truncated = null, int? sources = null)
    {
        return Push(feature, true, userPrompt, guideId, guideText, run, truncated, sources, null, null);
    }

    /// <summary>
    /// Pushes a default frame. Its feature and prompt are used only when no explicit frame in the
    /// stack supplies one.
    /// </summary>
    public static IDisposable Defaults(string feature, string userPrompt = null, string guideId = null, string guideText = null)
    {
        return Push(feature, false, userPrompt, guideId, guideText, null, null, null, null, null);
    }

    /// <summary>
    /// Pushes a frame that carries only the workflow run, a node tag and the sink that receives
    /// call and check events for that node.
    /// </summary>
    public static IDisposable Node(AiNodeSink sink, string run, string nodeType, string nodeId)
    {
        return Push(null, false, null, null, null, run, null, null, sink, NodeTag(nodeType, nodeId));
    }

    /// <summary>
    /// Example: nodeType "llm" with nodeId "abcdef123456" gives "llm:abcdef12"; a null or empty id
    /// returns nodeType alone.
    /// </summary>
    public static string NodeTag(string nodeType, string nodeId)
    {
        if (!string.IsNullOrEmpty(nodeId))
        {
            return nodeType + ":" + (nodeId.Length > 8 ? nodeId.Substring(0, 8) : nodeId);
        }
        return nodeType;
    }

    /// <summary>
    /// Brackets a wait with sink.Enter and, on dispose, a single sink.Exit. When no sink is in
    /// scope, or on any error, it returns the shared no-op.
    /// </summary>
    public static IDisposable Waiting()
    {
        try
        {
            AiNodeSink sink = CurrentSink;
            if (sink == null)
            {
                return NoOp.Instance;
            }
            sink.Enter();
            return new Exiter(sink);
        }
        catch
        {
            return NoOp.Instance;
        }
    }

    /// <summary>
    /// Innermost non-null sink in the frame stack, or null when there is none or the walk fails.
    /// </summary>
    public static AiNodeSink CurrentSink
    {
        get
        {
            try
            {
                for (Frame frame = Current.Value; frame is not null; frame = frame.Outer)
                {
                    if (frame.Sink != null)
                    {
                        return frame.Sink;
                    }
                }
            }
            catch
            {
            }
            return null;
        }
    }

    /// <summary>
    /// A blank feature, guide id or run becomes null, so Resolve's ??= chains skip it and fall
    /// through to outer frames. UserPromptKnown is true whenever a prompt string was passed,
    /// including an empty one, which separates a known empty prompt from one that was never given.
    /// </summary>
    private static IDisposable Push(string feature, bool isExplicit, string userPrompt, string guideId, string guideText, string run, bool? truncated, int? sources, AiNodeSink sink, string node)
    {
        try
        {
            Frame outer = Current.Value;
            Frame frame = new Frame(
                string.IsNullOrWhiteSpace(feature) ? null : feature,
                isExplicit,
                userPrompt,
                userPrompt != null,
                string.IsNullOrWhiteSpace(guideId) ? null : guideId,
                guideText,
                string.IsNullOrWhiteSpace(run) ? null : run,
                outer,
                truncated,
                sources,
                sink,
                node);
            // The new frame is visible to this flow and to tasks started from it afterward; Popper
            // restores Outer when disposed.
            Current.Value = frame;
            return new Popper(frame);
        }
        catch
        {
            return NoOp.Instance;
        }
    }

    /// <summary>
    /// Walks the stack from the innermost frame outward. For feature and prompt, the first explicit
    /// value and the first default value are tracked separately, and explicit wins. Run, node,
    /// sink, truncated and sources take the innermost non-null value. Example: Defaults("mail")
    /// outside Use("subject") outside Node(...) resolves to feature "subject", the node's run and
    /// the node's sink.
    /// </summary>
    public static Resolved Resolve(string fallbackFeature)
    {
        try
        {
            string explicitFeature = null;
            string defaultFeature = null;
            string explicitPrompt = null;
            string defaultPrompt = null;
            string run = null;
            string node = null;
            bool explicitPromptKnown = false;
            bool defaultPromptKnown = false;
            bool? truncated = null;
            int? sources = null;
            AiNodeSink sink = null;
            // Guide (id, text) pairs are collected innermost-first; they are reversed later so the
            // outermost guide comes first.
            var guides = new List<(string, string)>();

            for (Frame frame = Current.Value; frame is not null; frame = frame.Outer)
            {
                if (frame.Feature != null)
                {
                    if (frame.Explicit)
                    {
                        // ??= keeps the innermost explicit feature, because each later iteration
                        // looks at a frame further out.
                        explicitFeature ??= frame.Feature;
                    }
                    else
                    {
                        defaultFeature ??= frame.Feature;
                    }
                }
                // A known prompt is never null, because Push sets the flag only when the string is
                // non-null; the first known prompt of each kind wins.
                if (frame.UserPromptKnown)
                {
                    if (frame.Explicit && !explicitPromptKnown)
                    {
                        explicitPrompt = frame.UserPrompt;
                        explicitPromptKnown = true;
                    }
                    else if (!frame.Explicit && !defaultPromptKnown)
                    {
                        defaultPrompt = frame.UserPrompt;
                        defaultPromptKnown = true;
                    }
                }
                run ??= frame.Run;
                node ??= frame.Node;
                sink ??= frame.Sink;
                truncated ??= frame.Truncated;
                sources ??= frame.Sources;
                if (frame.GuideId != null)
                {
                    guides.Add((frame.GuideId, frame.GuideText ?? string.Empty));
                }
            }

            // After the reverse, a duplicate id keeps its outermost occurrence and text. Example:
            // frames A, B, A from inner to outer yield [A (outer), B].
            guides.Reverse();
            var unique = new List<(string, string)>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var guide in guides)
            {
                if (seen.Add(guide.Item1))
                {
                    unique.Add(guide);
                }
            }

            // FeatureExplicit is true when any frame, explicit or default, named a feature; it is
            // false only when fallbackFeature is used.
            return new Resolved(
                explicitFeature ?? defaultFeature ?? fallbackFeature,
                explicitFeature != null || defaultFeature != null,
                explicitPromptKnown ? explicitPrompt : defaultPrompt,
                explicitPromptKnown || defaultPromptKnown,
                unique,
                run,
                truncated.GetValueOrDefault(),
                sources,
                node,
                sink);
        }
        catch
        {
            // Any exception yields the fallback feature with nothing else known.
            return new Resolved(fallbackFeature, false, null, false, Array.Empty<(string, string)>(), null, false, null, null, null);
        }
    }

    /// <summary>
    /// Three independent try blocks handle logging, then counting and span marking, then guide
    /// tracking. A failure in one does not stop the next, and no exception reaches the caller.
    /// </summary>
    public static void Call(AiCall call, Exception ex = null)
    {
        try
        {
            string line = FormatCall(call);
            // A level set on the call wins; otherwise failures log as Warning and every other
            // outcome as Information.
            LogEventLevel level = call.Level ?? (AiOutcome.IsFailure(call.Outcome) ? LogEventLevel.Warning : LogEventLevel.Information);
            // {AiLine:l} writes the string without quotes; feature and outcome also go on as
            // properties so entries can be filtered.
            Log.ForContext("AiFeature", call.Feature).ForContext("AiOutcome", call.Outcome).Write(level, ex, "{AiLine:l}", line);
        }
        catch
        {
        }
        try
        {
            // Only pass and skip results are counted here; CheckFailed does its own counting of
            // failures.
            IReadOnlyList<AiCheck> checks = call.Checks;
            if (checks != null && checks.Count > 0)
            {
                foreach (AiCheck check in checks)
                {
                    if (check.Result == "pass")
                    {
                        Count(call.Feature, check.Rule, 0);
                    }
                    else if (check.Result == "skip")
                    {
                        Count(call.Feature, check.Rule, 2);
                    }
                }
            }
            // Without an explicit cause, AiCause.For supplies the default cause for the outcome.
            // The cause goes to the sink and, for failures, onto the current span.
            string cause = call.Cause ?? AiCause.For(call.Outcome, null, false, null, call.Feature, false, null).Item1;
            CurrentSink?.OnCall(call.Feature, call.Outcome, cause);
            if (AiOutcome.IsFailure(call.Outcome))
            {
                MarkSpan(call.Feature, call.Outcome, cause, null);
            }
        }
        catch
        {
        }
        try
        {
            // A skeleton tag has the form ids@hash. NoteGuide compares it against the persisted
            // history, and RememberGuide keeps it for the next summary.
            string skeleton = call.GuideSkeleton;
            if (!string.IsNullOrEmpty(skeleton))
            {
                NoteGuide(call.Feature, skeleton);
                RememberGuide(call.Feature, skeleton);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Builds the one-line call record. The default basis is shown only when the cause in use
    /// equals the default cause, so a caller-supplied cause without a basis prints bare. The
    /// optional parts (guide.server, rules, checks, note, run) are left out entirely when empty.
    /// </summary>
    public static string FormatCall(AiCall c)
    {
        var (defaultCause, defaultBasis) = AiCause.For(c.Outcome, null, false, null, c.Feature, false, null);
        string cause = c.Cause ?? defaultCause;
        string basis = c.CauseBasis ?? (cause == defaultCause ? defaultBasis : null);
        // A cause of "-" or an empty basis prints as cause=X; otherwise it prints as cause=X
        // (basis).
        string causePart = cause == "-" || string.IsNullOrEmpty(basis) ? "cause=" + cause : $"cause={cause} ({basis})";
        // Nullable Json renders as "-" when unknown, else as true or false.
        string json = !c.Json.HasValue ? "-" : c.Json.Value ? "true" : "false";
        // When the call gives no rules, the default rule list for the feature is looked up.
        IReadOnlyList<string> rules = c.Rules ?? AiGuideRules.For(c.Feature, null);
        string rulesPart = rules.Count == 0 ? string.Empty : " · rules=" + AiGuideRules.Format(rules);
        IReadOnlyList<AiCheck> checks = c.Checks;
        string checksPart = checks != null && checks.Count > 0
            ? " · checks=" + string.Join(",", checks.Select(k => k.Rule + ":" + k.Result))
            : string.Empty;
        string serverPart = string.IsNullOrEmpty(c.GuideServer) ? string.Empty : " guide.server=" + c.GuideServer;
        string notePart = string.IsNullOrEmpty(c.Note) ? string.Empty : " · " + c.Note;
        return $"[AI] {c.Feature} {c.Outcome} {c.Ms}ms · guide.client={c.GuideClient}{serverPart} guide.user={c.GuideUser}{rulesPart} · in={c.In} out={c.Out} · json={json} · {causePart}{checksPart}{notePart}{RunSuffix(c.Run)}";
    }

    /// <summary>
    /// Builds request headers from the resolved context: the user prompt as a pseudonymous ASCII
    /// tag, the run shortened, and the node tag. Any failure returns no headers instead of
    /// throwing.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<string, string>> HeadersFor(Resolved obs, string feature, string guideClient, IReadOnlyList<string> rules)
    {
        try
        {
            return AiHeaders.Build(feature, guideClient, UserTagAscii(obs.UserPrompt, obs.UserPromptKnown), rules, obs.Run == null ? null : WorkflowRunTrace.RunShort(obs.Run), obs.Node);
        }
        catch
        {
            return Array.Empty<KeyValuePair<string, string>>();
        }
    }

    /// <summary>
    /// Returns pseudonym:length c:language; for example, a prompt whose trimmed text is 25
    /// characters gives "&lt;pseudonym&gt;:25c:&lt;lang&gt;". Returns null when the prompt is
    /// unknown and "none" when it is blank, and the leading '#' of the pseudonym is removed.
    /// </summary>
    public static string UserTagAscii(string userPrompt, bool known = true)
    {
        try
        {
            if (!known)
            {
                return null;
            }
            if (string.IsNullOrWhiteSpace(userPrompt))
            {
                return "none";
            }
            string trimmed = userPrompt.Trim();
            string pseudonym = LogPrivacy.Pseudonym(trimmed).TrimStart('#');
            return $"{pseudonym}:{trimmed.Length}c:{LangOf(trimmed)}";
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Writes feature and outcome onto the current trace span, plus cause when it is not "-" and
    /// rule when one is given; with no current span, nothing is recorded.
    /// </summary>
    private static void MarkSpan(string feature, string outcome, string cause, string rule)
    {
        try
        {
            TraceScope span = LanreraTrace.Current;
            if (span == null)
            {
                return;
            }
            span.Set("feature", feature);
            span.Set("outcome", outcome);
            if (cause != "-")
            {
                span.Set("cause", cause);
            }
            if (rule != null)
            {
                span.Set("rule", rule);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Logs the failure line at Warning and counts it in both the per-rule and per-cause tables. It
    /// then notifies the sink, marks the current span and bumps the failure count on the local root
    /// span. CheckCause picks the cause using the guide ids in scope, and an explicit run overrides
    /// the resolved one.
    /// </summary>
    public static void CheckFailed(string feature, string rule, string expected, string got, string cause = null, string basis = null, string run = null)
    {
        try
        {
            Resolved obs = Resolve(feature);
            var (checkCause, checkBasis) = CheckCause(feature, rule, cause, basis, obs.GuideIds);
            string line = FormatCheckCore(feature, rule, expected, got, checkCause, checkBasis, run ?? obs.Run);
            Log.ForContext("AiFeature", feature).ForContext("AiRule", rule).Warning("{AiLine:l}", line);
            Count(feature, rule, 1);
            CountCause(feature, rule, checkCause);
            obs.Sink?.OnCheckFailed(feature, rule, checkCause);
            MarkSpan(feature, AiOutcome.OfRule(rule), checkCause, rule);
            MarkRoot(rule, checkCause);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Climbs Outer links until it reaches a span marked as local root or the outermost span. Under
    /// RootMarkGate it increments the failure count. Only the first failure sets rule and cause,
    /// and only if the root has none yet, so the root reports the earliest failing rule.
    /// </summary>
    private static void MarkRoot(string rule, string cause)
    {
        try
        {
            TraceScope current = LanreraTrace.Current;
            if (current == null)
            {
                return;
            }
            TraceScope root = current;
            while (!root.IsLocalRoot && root.Outer != null)
            {
                root = root.Outer;
            }
            if (root.IsEnded)
            {
                return;
            }
            // The lock makes the read-then-set of the counter atomic across threads that mark the
            // same root.
            lock (RootMarkGate)
            {
                IReadOnlyDictionary<string, object> attrs = root.Attrs;
                // A missing or non-int attribute counts as zero prior failures.
                int prior = attrs.TryGetValue(RootCheckFailKey, out object value) && value is int count ? count : 0;
                root.Set(RootCheckFailKey, prior + 1);
                if (prior == 0 && !attrs.ContainsKey("rule"))
                {
                    root.Set("rule", rule);
                    if (cause != "-" && !attrs.ContainsKey("cause"))
                    {
                        root.Set("cause", cause);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Debug("[AI검사] 루트 span 칸 달기 실패 — 흐름은 그대로 rule={Rule} · {Error}", rule, ex.GetType().Name);
        }
    }

    /// <summary>
    /// Formats the same line as CheckFailed without logging or counting. No guide ids are passed,
    /// so cause selection depends only on feature, rule and the given cause.
    /// </summary>
    public static string FormatCheck(string feature, string rule, string expected, string got, string cause = null, string basis = null, string run = null)
    {
        var (checkCause, checkBasis) = CheckCause(feature, rule, cause, basis, null);
        return FormatCheckCore(feature, rule, expected, got, checkCause, checkBasis, run);
    }

    public static void CheckPassed(string feature, string rule)
    {
        try
        {
            Count(feature, rule, 0);
        }
        catch
        {
        }
    }

    public static void CheckSkipped(string feature, string rule)
    {
        try
        {
            Count(feature, rule, 2);
        }
        catch
        {
        }
    }

    /// <summary>
    /// A caller cause other than ai.model is kept, with a default basis per cause when none is
    /// given. Otherwise the cause is ai.guide when AiGuideRules.States returns false, else ai.model
    /// with the given basis or a default one. Example: cause null and States false give ai.guide;
    /// cause "ai.model", States true and basis "x" give (ai.model, "x").
    /// </summary>
    private static (string, string) CheckCause(string feature, string rule, string cause, string basis, IEnumerable<string> guideIds)
    {
        if (!string.IsNullOrEmpty(cause) && cause != "ai.model")
        {
            string given = !string.IsNullOrEmpty(basis) ? basis
                : cause == "ai.context" ? "입력 비었음"
                : cause == "ai.user" ? "사용자 지시 비었음·짧음"
                : cause == "ai.guide" ? "규칙 없음"
                : "-";
            return (cause, given);
        }
        if (!AiGuideRules.States(feature, rule, guideIds))
        {
            return ("ai.guide", "규칙 없음");
        }
        return ("ai.model", !string.IsNullOrEmpty(basis) ? basis : "규칙 있음");
    }

    private static string FormatCheckCore(string feature, string rule, string expected, string got, string cause, string basis, string run)
    {
        return $"[AI검사] {feature} rule={rule} 실패 · expected={expected} got={got} · cause={cause} ({basis}){RunSuffix(run)}";
    }

    private static void CountCause(string feature, string rule, string cause)
    {
        // GetOrAdd returns the one stored array even when racing threads both run the factory, so
        // no increment lands on a discarded array.
        Interlocked.Increment(ref CheckFailCauses.GetOrAdd((feature, rule, cause), _ => new int[1])[0]);
    }

    /// <summary>
    /// Ignores a tag with no id part, nothing after '@', or a "-" hash; the last valid tag per
    /// feature wins until the next summary takes it.
    /// </summary>
    private static void RememberGuide(string feature, string skeletonTag)
    {
        int at = skeletonTag.LastIndexOf('@');
        if (at <= 0 || at >= skeletonTag.Length - 1 || skeletonTag.Substring(at + 1) == "-")
        {
            return;
        }
        LastGuides[feature] = skeletonTag;
    }

    // idx: 0=pass, 1=fail, 2=skip
    private static void Count(string feature, string rule, int idx)
    {
        // Counter arrays are only zeroed by TakeCheckSummary and never removed, so an increment
        // racing with a summary lands in the next window instead of being lost.
        Interlocked.Increment(ref CheckCounts.GetOrAdd((feature, rule), _ => new int[3])[idx]);
        // The first count starts the periodic summary timer.
        if (Volatile.Read(ref _summaryTimer) == null)
        {
            Timer timer;
            // Execution context flow is suppressed while the timer is created, so its callbacks do
            // not capture this caller's AsyncLocal frames. SuppressFlow throws when flow is
            // already suppressed, which is why this branch exists.
            if (ExecutionContext.IsFlowSuppressed())
            {
                timer = new Timer(_ => FlushCheckSummary(), null, CheckSummaryInterval, CheckSummaryInterval);
            }
            else
            {
                using (ExecutionContext.SuppressFlow())
                {
                    timer = new Timer(_ => FlushCheckSummary(), null, CheckSummaryInterval, CheckSummaryInterval);
                }
            }
            // If another thread installed a timer first, this one is disposed so that only one
            // timer runs.
            if (Interlocked.CompareExchange(ref _summaryTimer, timer, null) != null)
            {
                timer.Dispose();
            }
        }
    }

    /// <summary>
    /// Used as the timer callback and also callable directly: drains the counters, logs one summary
    /// line per feature at Information and reports telemetry. Exceptions are swallowed so the timer
    /// keeps running.
    /// </summary>
    public static void FlushCheckSummary()
    {
        try
        {
            CheckSummary summary = TakeCheckSummary();
            foreach (string line in CheckSummaryLines(summary))
            {
                Log.Information("{AiLine:l}", line);
            }
            ReportCheckSummary(summary);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Drains the counters and returns the lines without logging or reporting; the drained counts
    /// are gone afterward.
    /// </summary>
    public static IReadOnlyList<string> TakeCheckSummaryLines()
    {
        return CheckSummaryLines(TakeCheckSummary());
    }

    /// <summary>
    /// Snapshots every counter and zeroes it atomically, keeping only non-zero rows, and removes
    /// the remembered guide tags. Rows and causes are then sorted ordinally by feature, rule and
    /// cause, so output order is stable.
    /// </summary>
    internal static CheckSummary TakeCheckSummary()
    {
        var rows = new List<(string, string, int, int, int)>();
        // ToArray takes a snapshot; keys added during the loop wait for the next call.
        foreach (var (key, counts) in CheckCounts.ToArray())
        {
            int pass = Interlocked.Exchange(ref counts[0], 0);
            int fail = Interlocked.Exchange(ref counts[1], 0);
            int skip = Interlocked.Exchange(ref counts[2], 0);
            if (pass + fail + skip > 0)
            {
                rows.Add((key.Item1, key.Item2, pass, fail, skip));
            }
        }

        var causes = new List<(string, string, string, int)>();
        foreach (var (key, counts) in CheckFailCauses.ToArray())
        {
            int fail = Interlocked.Exchange(ref counts[0], 0);
            if (fail > 0)
            {
                causes.Add((key.Item1, key.Item2, key.Item3, fail));
            }
        }

        var guides = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string feature in LastGuides.Keys.ToArray())
        {
            if (LastGuides.TryRemove(feature, out string tag))
            {
                guides[feature] = tag;
            }
        }

        return new CheckSummary(
            rows.OrderBy(r => r.Item1, StringComparer.Ordinal).ThenBy(r => r.Item2, StringComparer.Ordinal).ToList(),
            causes.OrderBy(c => c.Item1, StringComparer.Ordinal).ThenBy(c => c.Item2, StringComparer.Ordinal).ThenBy(c => c.Item3, StringComparer.Ordinal).ToList(),
            guides);
    }

    /// <summary>
    /// Produces one line per feature, with features sorted ordinally. Each line lists that
    /// feature's rules in sorted-row order and carries the interval in minutes.
    /// </summary>
    internal static IReadOnlyList<string> CheckSummaryLines(CheckSummary summary)
    {
        int minutes = (int)CheckSummaryInterval.TotalMinutes;
        return summary.Rows
            .GroupBy(r => r.Item1, StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => FormatCheckSummary(g.Key, g.Select(r => (r.Item2, r.Item3, r.Item4, r.Item5)), minutes))
            .ToList();
    }

    /// <summary>
    /// Lowercases, drops disallowed characters, cuts to 40 characters and turns an empty result
    /// into "-". Example: "Mail Subject!" becomes "mailsubject".
    /// </summary>
    private static string SummaryToken(string s)
    {
        string token = SummaryTokenRx.Replace((s ?? string.Empty).ToLowerInvariant(), string.Empty);
        if (token.Length > 40)
        {
            token = token.Substring(0, 40);
        }
        return token.Length != 0 ? token : "-";
    }

    /// <summary>
    /// Turns a summary into flat string tags for telemetry, or null when there are no rows.
    /// Example: one row (subject, lang, 3 pass, 1 fail, 0 skip) gives ai_pass=3, ai_fail=1,
    /// ai_skip=0 and ai_checks="subject/lang=3:1:0". Only the first 40 rows, causes and guides are
    /// listed, but the pass, fail and skip totals sum all rows.
    /// </summary>
    internal static Dictionary<string, string> CheckSummaryTags(CheckSummary summary, int minutes)
    {
        if (summary.IsEmpty)
        {
            return null;
        }
        IEnumerable<string> checks = summary.Rows.Take(CheckSummaryMaxRows)
            .Select(r => $"{SummaryToken(r.Item1)}/{SummaryToken(r.Item2)}={r.Item3}:{r.Item4}:{r.Item5}");
        IEnumerable<string> causes = summary.FailCauses.Take(CheckSummaryMaxRows)
            .Select(c => $"{SummaryToken(c.Item1)}/{SummaryToken(c.Item2)}/{SummaryToken(c.Item3)}={c.Item4}");

        var guides = new List<string>();
        // Guide tags are checked again here. The part after the last '@' must be an 8-hex hash,
        // and the id part must keep at least one allowed character after filtering; otherwise the
        // entry is skipped. Ids are lowercased, filtered and cut to 40 characters.
        foreach (var (feature, tag) in summary.Guides.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            int at = tag.LastIndexOf('@');
            if (at <= 0)
            {
                continue;
            }
            string hash = tag.Substring(at + 1);
            if (!Hash8Rx.IsMatch(hash))
            {
                continue;
            }
            string ids = GuideIdsRx.Replace(tag.Substring(0, at).ToLowerInvariant(), string.Empty);
            if (ids.Length == 0)
            {
                continue;
            }
            if (ids.Length > 40)
            {
                ids = ids.Substring(0, 40);
            }
            // Each entry has the form feature=ids#hash, with multiple ids joined by '+'.
            guides.Add($"{SummaryToken(feature)}={ids}#{hash}");
            if (guides.Count >= CheckSummaryMaxRows)
            {
                break;
            }
        }

        var tags = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["ai_window_min"] = minutes.ToString(CultureInfo.InvariantCulture),
            ["ai_pass"] = summary.Rows.Sum(r => r.Item3).ToString(CultureInfo.InvariantCulture),
            ["ai_fail"] = summary.Rows.Sum(r => r.Item4).ToString(CultureInfo.InvariantCulture),
            ["ai_skip"] = summary.Rows.Sum(r => r.Item5).ToString(CultureInfo.InvariantCulture),
            ["ai_checks"] = string.Join(",", checks),
        };
        string failCauses = string.Join(",", causes);
        if (failCauses.Length > 0)
        {
            tags["ai_fail_causes"] = failCauses;
        }
        if (guides.Count > 0)
        {
            tags["ai_guides"] = string.Join(",", guides);
        }
        return tags;
    }

    /// <summary>
    /// When set, receives the tags instead of SensorHub; the consent check still applies first.
    /// </summary>
    internal static Action<Dictionary<string, string>> CheckSummaryReporterOverride { get; set; }

    /// <summary>
    /// Reports only non-empty summaries, and only when telemetry consent is granted; failures are
    /// logged at Debug and dropped.
    /// </summary>
    private static void ReportCheckSummary(CheckSummary summary)
    {
        try
        {
            if (summary.IsEmpty)
            {
                return;
            }
            if (!TelemetryRuntime.TelemetryConsentGranted)
            {
                return;
            }
            Dictionary<string, string> tags = CheckSummaryTags(summary, (int)CheckSummaryInterval.TotalMinutes);
            if (tags == null)
            {
                return;
            }
            Action<Dictionary<string, string>> reporter = CheckSummaryReporterOverride;
            if (reporter != null)
            {
                reporter(tags);
                return;
            }
            SensorHub.Resolve(
                ErrorCode.AiCheckSummary,
                new ErrorContext(null, "AiObservation", "checkSummary", null, null, null, null, null, null, null, "-", "-", null, null, null),
                ErrorLevel.Info,
                null,
                tags);
        }
        catch (Exception ex)
        {
            Log.Debug("[AI검사요약] 집계 사건 보내기 실패 — {Error}", ex.GetType().Name);
        }
    }

    /// <summary>
    /// Example: feature "subject" with rows (lang,3,1,0) and (json,2,0,1) and minutes 10 gives
    /// "[AI검사요약] subject · lang pass=3 fail=1 skip=0 · json pass=2 fail=0 skip=1 (10분)".
    /// </summary>
    public static string FormatCheckSummary(string feature, IEnumerable<(string, int, int, int)> rows, int minutes)
    {
        return "[AI검사요약] " + feature + " · "
            + string.Join(" · ", rows.Select(r => $"{r.Item1} pass={r.Item2} fail={r.Item3} skip={r.Item4}"))
            + $" ({minutes}분)";
    }

    /// <summary>
    /// Gets a shape string from LogPrivacy.Shape for the stripped text and returns the part after
    /// its first '·'. Returns "none" for empty text, for a shape without '·', or on any error.
    /// </summary>
    public static string LangOf(string text)
    {
        try
        {
            if (string.IsNullOrEmpty(text))
            {
                return "none";
            }
            string shape = LogPrivacy.Shape(StripForLang(text));
            int dot = shape.IndexOf('·');
            return dot >= 0 ? shape.Substring(dot + 1) : "none";
        }
        catch
        {
            return "none";
        }
    }

    /// <summary>
    /// Counts Hangul syllables and jamo, Japanese kana, CJK unified ideographs and ASCII letters in
    /// the stripped text. Digits, punctuation and other letters, such as accented Latin, are not
    /// counted.
    /// </summary>
    public static int LetterCount(string text)
    {
        try
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }
            int count = 0;
            foreach (char ch in StripForLang(text))
            {
                bool cjk = ch is >= '\uAC00' and <= '\uD7A3'
                    or >= '\u3131' and <= '\u318E'
                    or >= '\u3040' and <= '\u30FF'
                    or >= '\u4E00' and <= '\u9FFF';
                if (cjk || ch is >= 'a' and <= 'z' or >= 'A' and <= 'Z')
                {
                    count++;
                }
            }
            return count;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// JSON output is never language-checked; other text needs at least 6 counted letters for the
    /// "subject" feature and 40 for every other feature.
    /// </summary>
    public static bool LangCheckable(string feature, string text)
    {
        if (IsJson(text))
        {
            return false;
        }
        return LetterCount(text) >= (feature == "subject" ? 6 : 40);
    }

    /// <summary>
    /// Only the first 20,000 characters are examined, which bounds regex cost on long text. Matches
    /// are replaced by spaces so the words around them stay separate.
    /// </summary>
    private static string StripForLang(string text)
    {
        string head = text.Length > 20000 ? text.Substring(0, 20000) : text;
        return UrlOrMailRx.Replace(HtmlTagRx.Replace(head, " "), " ");
    }

    /// <summary>
    /// Maps a language name or code to the code compared against LangOf. French and Spanish names
    /// and codes also map to "en". Unknown names give "-", which LangConflicts treats as no
    /// expectation.
    /// </summary>
    public static string ExpectedLang(string languageName)
    {
        switch ((languageName ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "korean":
            case "ko":
            case "ko-kr":
                return "ko";
            case "ja":
            case "ja-jp":
            case "japanese":
                return "ja";
            case "zh":
            case "zh-cn":
            case "zh-tw":
            case "chinese":
                return "zh";
            case "english":
            case "en":
            case "en-us":
            case "french":
            case "fr":
            case "fr-fr":
            case "spanish":
            case "es":
            case "es-es":
                return "en";
            default:
                return "-";
        }
    }

    /// <summary>
    /// A conflict needs both sides to be definite: an expected "-" or empty value, or a got value
    /// of mixed, none, empty or "-", never conflicts. Expected ja with got zh is also accepted.
    /// Example: expected ko with got en gives true; expected ja with got zh gives false.
    /// </summary>
    public static bool LangConflicts(string expected, string got)
    {
        if (expected is "-" or "" || got is "mixed" or "none" or "" or "-")
        {
            return false;
        }
        if (expected == got)
        {
            return false;
        }
        if (expected == "ja" && got == "zh")
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// True when the prompt names a language or translation in any of the listed languages; false
    /// for empty input or on error.
    /// </summary>
    public static bool MentionsLanguage(string userPrompt)
    {
        try
        {
            return !string.IsNullOrEmpty(userPrompt) && LangWordRx.IsMatch(userPrompt);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Classifies output as empty, json, fenced_json (a ``` block), broken_json (shaped like JSON
    /// but fails to parse), leading_prose (parsable JSON after other text) or prose. Example:
    /// "Here: {\"a\":1}" gives leading_prose.
    /// </summary>
    public static string JsonShapeOf(string text)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "empty";
            }
            string trimmed = text.Trim();
            if (trimmed.StartsWith("```", StringComparison.Ordinal))
            {
                // The fence body runs from after the first line, which may carry a language label,
                // to the last ```. A fence with no newline or no closing ``` leaves an empty body,
                // which reports broken_json.
                int newline = trimmed.IndexOf('\n');
                int fenceEnd = trimmed.LastIndexOf("```", StringComparison.Ordinal);
                string body = newline < 0 || fenceEnd <= newline
                    ? string.Empty
                    : trimmed.Substring(newline + 1, fenceEnd - newline - 1).Trim();
                return TryParse(body) ? "fenced_json" : "broken_json";
            }
            if (trimmed[0] is '[' or '{')
            {
                return TryParse(trimmed) ? "json" : "broken_json";
            }
            int start = trimmed.IndexOfAny(new[] { '{', '[' });
            if (start < 0)
            {
                return "prose";
            }
            // Takes the span from the first opening brace or bracket to the last closing one; any
            // text after it is allowed.
            int end = Math.Max(trimmed.LastIndexOf('}'), trimmed.LastIndexOf(']'));
            if (end > start && TryParse(trimmed.Substring(start, end + 1 - start)))
            {
                return "leading_prose";
            }
            return "prose";
        }
        catch
        {
            return "prose";
        }
    }

    /// <summary>
    /// Only whole-text JSON or fenced JSON counts; broken and embedded JSON do not.
    /// </summary>
    public static bool IsJson(string text)
    {
        string shape = JsonShapeOf(text);
        return shape == "json" || shape == "fenced_json";
    }

    /// <summary>
    /// Parses the whole string with System.Text.Json and disposes the document; any parse error
    /// means false.
    /// </summary>
    private static bool TryParse(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return false;
        }
        try
        {
            using JsonDocument document = JsonDocument.Parse(s);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Logs a user reaction and writes its attributes onto the current span. If there is no current
    /// span, or it has ended, a short span named ai.feedback.&lt;feature&gt; is opened just for
    /// this reaction.
    /// </summary>
    public static void Reaction(string feature, string verdict, double? editRatio, string run = null, string note = null)
    {
        try
        {
            string line = FormatReaction(feature, verdict, editRatio, run, note);
            TraceScope current = LanreraTrace.Current;
            if (current == null || current.IsEnded)
            {
                using (TraceScope span = LanreraTrace.Begin("ai.feedback." + feature, null))
                {
                    ReactionAttrs(span, feature, verdict, editRatio, run);
                    Log.ForContext("AiFeature", feature).Information("{AiLine:l}", line);
                }
                return;
            }
            ReactionAttrs(current, feature, verdict, editRatio, run);
            Log.ForContext("AiFeature", feature).Information("{AiLine:l}", line);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Stores the edit ratio as a bucket rather than the raw value; cause is set only when
    /// ReactionCause returns one.
    /// </summary>
    private static void ReactionAttrs(TraceScope span, string feature, string verdict, double? editRatio, string run)
    {
        try
        {
            span.Set("feature", feature);
            span.Set("verdict", verdict);
            span.Set("edit", EditBucket(editRatio));
            if (!string.IsNullOrWhiteSpace(run))
            {
                span.Set("run", WorkflowRunTrace.RunShort(run));
            }
            string cause = ReactionCause(verdict, editRatio).Item1;
            if (cause != "-")
            {
                span.Set("cause", cause);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// A ratio is clamped to 0..1 and shown with two decimals. Approved without a ratio prints
    /// edit=?, and other verdicts without a ratio omit it. Example: approved with 0.45 gives "...
    /// approved edit=0.45 · cause=ai.guide (...)".
    /// </summary>
    public static string FormatReaction(string feature, string verdict, double? editRatio, string run = null, string note = null)
    {
        string edit = editRatio.HasValue
            ? " edit=" + Math.Clamp(editRatio.GetValueOrDefault(), 0d, 1d).ToString("0.00", CultureInfo.InvariantCulture)
            : verdict == "approved" ? " edit=?" : string.Empty;
        var (cause, basis) = ReactionCause(verdict, editRatio);
        string causePart = cause == "-" ? string.Empty : $" · cause={cause} ({basis})";
        string notePart = string.IsNullOrEmpty(note) ? string.Empty : " · " + note;
        return $"[AI반응] {feature} {verdict}{edit}{causePart}{notePart}{RunSuffix(run)}";
    }

    /// <summary>
    /// Rejected, regenerated and reclassified verdicts are attributed to ai.guide; approved is
    /// attributed to ai.guide only when the edit ratio exceeds 0.3. Any other verdict, including an
    /// unknown one, gets ("-", empty).
    /// </summary>
    public static (string, string) ReactionCause(string verdict, double? editRatio)
    {
        switch (verdict)
        {
            case "rejected":
                return ("ai.guide", "규칙 통과 · 사용자 거절");
            case "regenerated":
                return ("ai.guide", "규칙 통과 · 사용자 다시 만듦");
            case "reclassified":
                return ("ai.guide", "규칙 통과 · 사용자가 분류를 고침");
            case "approved":
                if (editRatio.HasValue && editRatio.GetValueOrDefault() > BigEditRatio)
                {
                    return ("ai.guide", "규칙 통과 · 크게 고침");
                }
                break;
        }
        return ("-", string.Empty);
    }

    /// <summary>
    /// Buckets: null gives "?", ratios up to 0 give "0", then "&lt;=0.1", "&lt;=0.3", and anything
    /// above gives "&gt;0.3". Example: 0.25 gives "&lt;=0.3", and a negative ratio gives "0".
    /// </summary>
    public static string EditBucket(double? editRatio)
    {
        if (!editRatio.HasValue)
        {
            return "?";
        }
        double ratio = editRatio.GetValueOrDefault();
        if (ratio <= 0d)
        {
            return "0";
        }
        if (ratio <= 0.1)
        {
            return "<=0.1";
        }
        if (ratio <= BigEditRatio)
        {
            return "<=0.3";
        }
        return ">0.3";
    }

    /// <summary>
    /// Setting the path under the lock also drops the in-memory history, so the next NoteGuide
    /// reloads from the new path.
    /// </summary>
    internal static string GuideStorePathOverride
    {
        get => _guideStorePathOverride;
        set
        {
            lock (GuideGate)
            {
                _guideStorePathOverride = value;
                _guideHistory = null;
            }
        }
    }

    /// <summary>
    /// The default store is last-guides.json under the app data root.
    /// </summary>
    private static string GuideStorePath => _guideStorePathOverride ?? Path.Combine(AppDataFolder.Root, "last-guides.json");

    /// <summary>
    /// Tracks guide text changes per feature and guide ids. A hash already in the history returns
    /// null without logging, so returning to a recent version is silent. A new hash goes first, the
    /// list is cut to eight and the file is rewritten; a change is logged and returned only when an
    /// earlier hash existed. Example: history [b1] and new hash c2 log b1→c2 and leave [c2, b1].
    /// </summary>
    public static (string, string, string)? NoteGuide(string feature, string skeletonTag)
    {
        try
        {
            int at = skeletonTag.LastIndexOf('@');
            if (at <= 0 || at >= skeletonTag.Length - 1)
            {
                return null;
            }
            string ids = skeletonTag.Substring(0, at);
            string hash = skeletonTag.Substring(at + 1);
            if (hash == "-")
            {
                return null;
            }
            string key = feature + "|" + ids;
            string previous;
            lock (GuideGate)
            {
                // Loading inside the lock means concurrent first calls read the file only once.
                _guideHistory ??= LoadGuides();
                if (!_guideHistory.TryGetValue(key, out List<string> history))
                {
                    history = new List<string>();
                    _guideHistory[key] = history;
                }
                if (history.Contains(hash))
                {
                    return null;
                }
                previous = history.Count > 0 ? history[0] : null;
                history.Insert(0, hash);
                if (history.Count > GuideHistoryPerKey)
                {
                    history.RemoveRange(GuideHistoryPerKey, history.Count - GuideHistoryPerKey);
                }
                // Saving inside the lock keeps file writes in the same order as the in-memory
                // changes.
                SaveGuides(_guideHistory);
            }
            if (previous == null)
            {
                return null;
            }
            Log.Information("[변경] 지침 {Feature} {Ids}@{Prev}→{Cur}", feature, ids, previous, hash);
            return (key, previous, hash);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A missing, unreadable or invalid file starts an empty history; a loaded map is rebuilt with
    /// ordinal key comparison.
    /// </summary>
    private static Dictionary<string, List<string>> LoadGuides()
    {
        try
        {
            string path = GuideStorePath;
            if (!File.Exists(path))
            {
                return new Dictionary<string, List<string>>(StringComparer.Ordinal);
            }
            var loaded = JsonSerializer.Deserialize<Dictionary<string, List<string>>>(File.ReadAllText(path));
            return loaded == null
                ? new Dictionary<string, List<string>>(StringComparer.Ordinal)
                : new Dictionary<string, List<string>>(loaded, StringComparer.Ordinal);
        }
        catch (Exception ex)
        {
            Log.Debug("[AI관측] 지침 판 기억 파일을 못 읽어 비우고 시작: {Error}", ex.GetType().Name);
            return new Dictionary<string, List<string>>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Creates the folder if needed and writes through AtomicFile. Failures are logged at Debug,
    /// and the next change writes the full map again.
    /// </summary>
    private static void SaveGuides(Dictionary<string, List<string>> map)
    {
        try
        {
            string path = GuideStorePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            AtomicFile.WriteAllText(path, JsonSerializer.Serialize(map));
        }
        catch (Exception ex)
        {
            Log.Debug("[AI관측] 지침 판 기억 저장 실패 — 다음 판에서 다시 저장: {Error}", ex.GetType().Name);
        }
    }

    /// <summary>
    /// Diagnostic mode status, or false when it cannot be read.
    /// </summary>
    public static bool DetailOn
    {
        get
        {
            try
            {
                return DiagnosticMode.IsOn;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// In diagnostic mode, returns the text in quotes with secrets redacted and clipped to max
    /// characters; otherwise returns only its LogPrivacy shape. Returns "?" on error.
    /// </summary>
    public static string Peek(string text, int max = 120)
    {
        try
        {
            if (DiagnosticMode.IsOn)
            {
                return "\"" + WorkflowRunTrace.Clip(WorkflowRunTrace.RedactSecretsInText(text ?? string.Empty), max) + "\"";
            }
            return LogPrivacy.Shape(text);
        }
        catch
        {
            return "?";
        }
    }

    /// <summary>
    /// Tags a path with a pseudonym of the trimmed path plus its lowercase extension; an extension
    /// longer than 9 characters, dot included, is dropped. Example: "C:\\a\\Report.PDF" gives the
    /// pseudonym followed by ".pdf".
    /// </summary>
    public static string FileTag(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return "-";
            }
            string extension = Path.GetExtension(path.Trim()).ToLowerInvariant();
            if (extension.Length > 9)
            {
                extension = string.Empty;
            }
            return LogPrivacy.Pseudonym(path.Trim()) + extension;
        }
        catch
        {
            return "?";
        }
    }

    /// <summary>
    /// Returns the LogPrivacy shape of the text, or "?" when shaping throws.
    /// </summary>
    public static string ShapeIn(string text)
    {
        try
        {
            return LogPrivacy.Shape(text);
        }
        catch
        {
            return "?";
        }
    }

    /// <summary>
    /// Appends markers for truncated input and for the source count to an input shape; returns the
    /// shape unchanged on error.
    /// </summary>
    public static string DecorateIn(string inShape, Resolved obs)
    {
        try
        {
            string decorated = inShape;
            if (obs.Truncated)
            {
                decorated += "·잘림";
            }
            if (obs.Sources.HasValue)
            {
                decorated += $"·원천 {obs.Sources.GetValueOrDefault()}";
            }
            return decorated;
        }
        catch
        {
            return inShape;
        }
    }

    /// <summary>
    /// Returns the first 4 bytes of the SHA-256 of the UTF-8 text as 8 lowercase hex digits, the
    /// form Hash8Rx accepts; null hashes like the empty string.
    /// </summary>
    public static string Hash8(string text)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty)), 0, 4).ToLowerInvariant();
    }

    /// <summary>
    /// Gives id@hash, or id@- when the text is empty; RememberGuide and NoteGuide ignore "-" tags.
    /// </summary>
    public static string GuideTag(string id, string text)
    {
        return id + "@" + (string.IsNullOrEmpty(text) ? "-" : Hash8(text));
    }

    /// <summary>
    /// Several guides combine as id1+id2@hash, where the hash covers all texts joined by a
    /// separator character, so changing any text or the order changes the hash. An empty or null
    /// list gives "-".
    /// </summary>
    public static string GuideTag(IReadOnlyList<(string, string)> parts)
    {
        try
        {
            if (parts == null || parts.Count == 0)
            {
                return "-";
            }
            if (parts.Count == 1)
            {
                return GuideTag(parts[0].Item1, parts[0].Item2);
            }
            string ids = string.Join("+", parts.Select(p => p.Item1));
            string texts = string.Join("␞", parts.Select(p => p.Item2 ?? string.Empty));
            return ids + "@" + Hash8(texts);
        }
        catch
        {
            return "-";
        }
    }

    /// <summary>
    /// Like UserTagAscii, but joins the pseudonym and the LogPrivacy shape with '·'. Unknown gives
    /// "-", blank gives "none" and an error gives "?".
    /// </summary>
    public static string UserTag(string userPrompt, bool known = true)
    {
        try
        {
            if (!known)
            {
                return "-";
            }
            if (string.IsNullOrWhiteSpace(userPrompt))
            {
                return "none";
            }
            return LogPrivacy.Pseudonym(userPrompt).TrimStart('#') + "·" + LogPrivacy.Shape(userPrompt.Trim());
        }
        catch
        {
            return "?";
        }
    }

    /// <summary>
    /// Appends the shortened run id in parentheses, or nothing for a blank run.
    /// </summary>
    private static string RunSuffix(string run)
    {
        if (!string.IsNullOrWhiteSpace(run))
        {
            return " (run " + WorkflowRunTrace.RunShort(run) + ")";
        }
        return string.Empty;
    }

    /// <summary>
    /// One pushed context layer; Outer links to the previous frame, so the frames form an immutable
    /// stack.
    /// </summary>
    private sealed record Frame(
        string Feature,
        bool Explicit,
        string UserPrompt,
        bool UserPromptKnown,
        string GuideId,
        string GuideText,
        string Run,
        Frame Outer,
        bool? Truncated = null,
        int? Sources = null,
        AiNodeSink Sink = null,
        string Node = null);

    /// <summary>
    /// Context visible to one AI call after Resolve; Guides are ordered outermost-first and their
    /// ids are unique.
    /// </summary>
    public readonly record struct Resolved(
        string Feature,
        bool FeatureExplicit,
        string UserPrompt,
        bool UserPromptKnown,
        IReadOnlyList<(string, string)> Guides,
        string Run,
        bool Truncated = false,
        int? Sources = null,
        string Node = null,
        AiNodeSink Sink = null)
    {
        public IReadOnlyList<string> GuideIds => Guides.Select(g => g.Item1).ToList();
    }

    /// <summary>
    /// Pops its frame by restoring that frame's Outer, whatever is current at the time, so
    /// disposing out of order also discards frames pushed after this one. Interlocked.Exchange
    /// makes a second Dispose do nothing.
    /// </summary>
    private sealed class Popper : IDisposable
    {
        private readonly Frame _frame;
        private int _done;

        public Popper(Frame frame)
        {
            _frame = frame;
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _done, 1) != 0)
            {
                return;
            }
            try
            {
                Current.Value = _frame.Outer;
            }
            catch
            {
            }
        }
    }

    private sealed class NoOp : IDisposable
    {
        public static readonly NoOp Instance = new NoOp();

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Calls Exit at most once, matching the single Enter made in Waiting.
    /// </summary>
    private sealed class Exiter : IDisposable
    {
        private readonly AiNodeSink _sink;
        private int _done;

        public Exiter(AiNodeSink sink)
        {
            _sink = sink;
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _done, 1) == 0)
            {
                _sink.Exit();
            }
        }
    }

    /// <summary>
    /// Drained counters: rows are (feature, rule, pass, fail, skip), fail causes are (feature,
    /// rule, cause, count), and Guides holds the last guide tag per feature. IsEmpty looks only at
    /// Rows.
    /// </summary>
    public sealed record CheckSummary(
        IReadOnlyList<(string, string, int, int, int)> Rows,
        IReadOnlyList<(string, string, string, int)> FailCauses,
        IReadOnlyDictionary<string, string> Guides)
    {
        public bool IsEmpty => Rows.Count == 0;
    }
}
