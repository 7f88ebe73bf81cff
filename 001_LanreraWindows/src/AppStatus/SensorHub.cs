/*
 * Keeps a small in-memory ring of recent non-error rows and turns Raise/Resolve/Escalate calls
 * into ErrorEvent records. Record appends compact copies of incoming rows under a lock, and
 * RecentContextForError returns the ones no older than thirty seconds. Each Raise, Resolve or
 * Escalate overload maps to one ErrorStage and reaches the shared Emit path. Emit drops codes that
 * the taxonomy suppresses, adds an error-kind tag, then passes the event to
 * AppErrorObservability.Record and then AppErrorManager.Shared.Handle. Log and LogSearchSubmit
 * bypass that path and write straight to AppErrorObservability.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanrera.Windows.AppStatus.ErrorKit;

namespace Lanrera.Windows.AppStatus;

/// <summary>
/// Centralized sensor entry that turns UI/service events into unified <see cref="ErrorEvent"/> records.
/// </summary>
public static class SensorHub
{
    /// <summary>
    /// The cap is enforced on every write, while the age limit below is applied only when the ring
    /// is read, so stale entries can sit in the ring until newer ones push them out.
    /// </summary>
    private const int RingMaxEvents = 10;
    private static readonly TimeSpan RingMaxAge = TimeSpan.FromSeconds(30);
    private static readonly List<CompactEvent> Ring = new();
    /// <summary>
    /// Guards every read and write of Ring, since List is not thread-safe and Record may be called
    /// from several threads.
    /// </summary>
    private static readonly object RingLock = new();

    private sealed record CompactEvent(
        string Ts,
        string Code,
        string? Stage,
        string? Screen,
        string? Module);

    public static void Record(Dictionary<string, object> row)
    {
        // Rows at level error or fatal are kept out of the ring, so the ring holds only the
        // lower-level events that led up to them.
        if (row.TryGetValue("level", out var lv) && lv is string ls &&
            (ls == "error" || ls == "fatal"))
        {
            return;
        }

        // A row with no string ts or no string code is dropped without any record.
        if (!row.TryGetValue("ts", out var tsRaw) || tsRaw is not string ts)
        {
            return;
        }

        if (!row.TryGetValue("code", out var codeRaw) || codeRaw is not string code)
        {
            return;
        }

        // Screen is read from a nested context dictionary and stays null if any step of that chain
        // is missing or has the wrong type.
        string? screen = null;
        if (row.TryGetValue("context", out var ctxRaw) &&
            ctxRaw is Dictionary<string, object> ctx &&
            ctx.TryGetValue("screen", out var screenRaw) &&
            screenRaw is string s)
        {
            screen = s;
        }

        CompactEvent ce = new(
            Ts: ts,
            Code: code,
            Stage: row.GetValueOrDefault("stage") as string,
            Screen: screen,
            Module: row.GetValueOrDefault("module") as string);

        lock (RingLock)
        {
            Ring.Add(ce);
            // Example: with 10 entries, adding an 11th makes Count 11, and RemoveRange(0, 1) drops
            // the oldest entry.
            if (Ring.Count > RingMaxEvents)
            {
                Ring.RemoveRange(0, Ring.Count - RingMaxEvents);
            }
        }
    }

    public static List<Dictionary<string, object>> RecentContextForError()
    {
        DateTime now = DateTime.UtcNow;
        List<CompactEvent> snapshot;
        lock (RingLock)
        {
            // The filter runs inside the lock so the snapshot matches one consistent state of
            // Ring. An entry whose ts does not parse is kept, because the first half of the
            // condition is true.
            snapshot = Ring
                .Where(ce =>
                    !DateTime.TryParse(ce.Ts, null,
                        System.Globalization.DateTimeStyles.RoundtripKind, out DateTime t) ||
                    now - t <= RingMaxAge)
                .ToList();
        }

        // Each entry becomes its own new dictionary, so callers can change the result without
        // touching the ring.
        return snapshot
            .Select(ce => new Dictionary<string, object>
            {
                ["ts"] = ce.Ts,
                ["code"] = ce.Code,
                ["stage"] = ce.Stage,
                ["screen"] = ce.Screen,
                ["module"] = ce.Module,
            })
            .ToList();
    }

    private static bool ShouldSuppress(ErrorCode code)
    {
        // A code with no taxonomy row, or with an empty SuppressWhen list, is never suppressed.
        if (!ErrorTaxonomy.Table.TryGetValue(code, out TaxonomyRow row) || row.SuppressWhen.Count == 0)
        {
            return false;
        }

        // Either matching condition is enough to suppress, and Offline is checked before
        // SessionInvalid.
        if (row.SuppressWhen.Contains(SuppressCondition.Offline) && !TelemetryRuntime.IsOnline)
        {
            return true;
        }

        if (row.SuppressWhen.Contains(SuppressCondition.SessionInvalid) && !TelemetryRuntime.IsSessionValid)
        {
            return true;
        }

        return false;
    }

    private static Dictionary<string, string> EnrichTagsWithErrorKindPrefix(
        Dictionary<string, string> tags,
        Exception? error)
    {
        // The caller's dictionary is returned unchanged when there is no exception or when an
        // "error" tag was already set. A copy is made only when a value is added.
        if (error is null)
        {
            return tags;
        }

        if (tags.ContainsKey("error"))
        {
            return tags;
        }

        Dictionary<string, string> merged = new(tags);
        ErrorKind kind = ErrorKindClassifier.Classify(error);
        // The value takes the form "[KIND:<wire>] <ExceptionTypeName> <shaped text>", with the
        // exception text passed through PIIRedactor.ShapeException.
        string errorValue = $"[KIND:{kind.Wire()}] {error.GetType().Name} {PIIRedactor.ShapeException(error)}";
        merged["error"] = errorValue;
        return merged;
    }

    /// <summary>
    /// Raise, Resolve and Escalate differ only in stage (Started, Succeeded or Failed) and default
    /// level (Warning, Info or Error).
    /// </summary>
    public static void Raise(
        ErrorCode code,
        ErrorContext? context = null,
        ErrorLevel level = ErrorLevel.Warning,
        Exception? error = null,
        Dictionary<string, string>? tags = null)
        => Emit(code, ErrorStage.Started, context, level, error, tags);

    public static void Resolve(
        ErrorCode code,
        ErrorContext? context = null,
        ErrorLevel level = ErrorLevel.Info,
        Exception? error = null,
        Dictionary<string, string>? tags = null)
        => Emit(code, ErrorStage.Succeeded, context, level, error, tags);

    public static void Escalate(
        ErrorCode code,
        ErrorContext? context = null,
        ErrorLevel level = ErrorLevel.Error,
        Exception? error = null,
        Dictionary<string, string>? tags = null)
        => Emit(code, ErrorStage.Failed, context, level, error, tags);

    private static void Emit(
        ErrorCode code,
        ErrorStage stage,
        ErrorContext? context,
        ErrorLevel level,
        Exception? error,
        Dictionary<string, string>? tags)
    {
        // Suppression is checked first, so a suppressed code never builds a context or tags.
        if (ShouldSuppress(code))
        {
            return;
        }

        // A missing context becomes an empty ErrorContext, and the event carries Clone() of it
        // instead of the caller's instance.
        ErrorContext ctx = (context ?? new ErrorContext()).Clone();
        Dictionary<string, string> mergedTags = EnrichTagsWithErrorKindPrefix(
            tags ?? new Dictionary<string, string>(), error);

        ErrorEvent evt = new(code, stage, level, ctx, mergedTags, error);

        // Observability records the event before the manager handles it.
        AppErrorObservability.Record(evt);
        AppErrorManager.Shared.Handle(evt);
    }

    /// <summary>
    /// These UI overloads take screen, module and function as plain strings and build the
    /// ErrorContext in EmitUi.
    /// </summary>
    public static void Raise(
        ErrorCode code,
        string screen,
        string module,
        string function = "",
        ErrorLevel level = ErrorLevel.Warning,
        Exception? error = null,
        string? correlationId = null,
        int? retryCount = null,
        Dictionary<string, string>? extraTags = null)
        => EmitUi(code, ErrorStage.Started, screen, module, function, level, error, correlationId, retryCount, extraTags);

    public static void Resolve(
        ErrorCode code,
        string screen,
        string module,
        string function = "",
        ErrorLevel level = ErrorLevel.Info,
        Exception? error = null,
        string? correlationId = null,
        int? retryCount = null,
        Dictionary<string, string>? extraTags = null)
        => EmitUi(code, ErrorStage.Succeeded, screen, module, function, level, error, correlationId, retryCount, extraTags);

    public static void Escalate(
        ErrorCode code,
        string screen,
        string module,
        string function = "",
        ErrorLevel level = ErrorLevel.Error,
        Exception? error = null,
        string? correlationId = null,
        int? retryCount = null,
        Dictionary<string, string>? extraTags = null)
        => EmitUi(code, ErrorStage.Failed, screen, module, function, level, error, correlationId, retryCount, extraTags);

    private static void EmitUi(
        ErrorCode code,
        ErrorStage stage,
        string screen,
        string module,
        string function,
        ErrorLevel level,
        Exception? error,
        string? correlationId,
        int? retryCount,
        Dictionary<string, string>? extraTags)
    {
        // An empty or null screen becomes "-" before normalization, so the normalizer always gets
        // a non-empty value.
        string screenNorm = Sensors.RoutingUISensor.NormalizeScreen(string.IsNullOrEmpty(screen) ? "-" : screen);

        ErrorContext ctx = new(
            screen: screenNorm,
            module: module,
            function: function,
            correlationId: correlationId,
            retryCount: retryCount);

        Emit(code, stage, ctx, level, error, extraTags);
    }

    public static void Log(string message, string module, string function = "",
        string? correlationId = null, ErrorLevel level = ErrorLevel.Info)
    {
        // A missing correlation id is logged as "-" so the cid tag is always present.
        Dictionary<string, string> tags = new()
        {
            ["module"] = module,
            ["function"] = function,
            ["cid"] = correlationId ?? "-"
        };

        AppErrorObservability.Log(message, level, tags);
    }

    /// <summary>
    /// Emit a structured <c>search_submit</c> action with the search surface, scope and context.
    /// The raw query is never logged because it can be a mail address or a person&apos;s name.
    /// </summary>
    public static void LogSearchSubmit(
        string query,
        string surface,
        string scope,
        string screen,
        string module,
        int? resultCount = null,
        string? accountTier = null,
        string? locale = null,
        string? correlationId = null)
    {
        // The query parameter is accepted but never copied into tags. Only surface, scope, screen
        // and module are always sent.
        Dictionary<string, string> tags = new()
        {
            ["search_surface"] = surface,
            ["search_scope"] = scope,
            ["screen"] = screen,
            ["module"] = module
        };

        // Each optional value is added only when it is supplied, so absent keys are left out
        // rather than sent empty.
        if (resultCount.HasValue) tags["resultCount"] = resultCount.Value.ToString();
        if (accountTier != null) tags["account_tier"] = accountTier;
        if (locale != null) tags["locale"] = locale;
        if (correlationId != null) tags["cid"] = correlationId;

        AppErrorObservability.LogAction("search_submit", tags);
    }
}
