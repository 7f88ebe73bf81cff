using Microsoft.Extensions.Logging;

namespace Lanrera.Windows.Logger;

/** 
 * Thin Microsoft.Extensions.Logging facade.
 *
 * One small instance logger per category, built on a shared `ILoggerFactory`.
 * Messages use `{Prop}` placeholders; each `{Prop}` is bound positionally to the
 * supplied argument. With no provider attached (design-time / unit tests) every
 * call degrades to a silent no-op.
 */
public abstract class CategoryLogger
{
    private readonly ILogger _logger;

    protected string Category { get; }

    protected CategoryLogger(ILogger logger, string category)
    {
        _logger = logger;
        Category = category;
    }

    /** No enabled provider for this level -> skip formatting entirely (keeps no-op logging cheap). */
    private bool Emits(Microsoft.Extensions.Logging.LogLevel level)
    {
        // If IsEnabled throws, the message is still logged rather than dropped.
        try { return _logger.IsEnabled(level); }
        catch { return true; }
    }

    /// <summary>
    /// Two gates apply in turn: the app's per-category level, then the provider's own level check.
    /// </summary>
    public void Debug(string message, params object?[] args) { if (LoggerManager.ShouldLog(Category, Lanrera.Windows.Logger.LogLevel.Debug)) { if (Emits(Microsoft.Extensions.Logging.LogLevel.Debug)) _logger.LogDebug(Mask(message), Mask(args)); } }
    public void Info(string message, params object?[] args) { if (LoggerManager.ShouldLog(Category, Lanrera.Windows.Logger.LogLevel.Info)) { if (Emits(Microsoft.Extensions.Logging.LogLevel.Information)) _logger.LogInformation(Mask(message), Mask(args)); } }
    public void Warn(string message, params object?[] args) { if (LoggerManager.ShouldLog(Category, Lanrera.Windows.Logger.LogLevel.Warning)) { if (Emits(Microsoft.Extensions.Logging.LogLevel.Warning)) _logger.LogWarning(Mask(message), Mask(args)); } }
    public void Warning(string message, params object?[] args) => Warn(message, args);
    public void Warn(Exception ex, string message, params object?[] args)
    { if (LoggerManager.ShouldLog(Category, Lanrera.Windows.Logger.LogLevel.Warning)) { if (Emits(Microsoft.Extensions.Logging.LogLevel.Warning)) _logger.LogWarning(ex, Mask(message), Mask(args)); } }
    public void Warning(Exception ex, string message, params object?[] args) => Warn(ex, message, args);
    /// <summary>
    /// DumpTraceOnError runs whenever the category allows Error, even if no provider emits the
    /// line.
    /// </summary>
    public void Error(string message, params object?[] args) { if (LoggerManager.ShouldLog(Category, Lanrera.Windows.Logger.LogLevel.Error)) { if (Emits(Microsoft.Extensions.Logging.LogLevel.Error)) _logger.LogError(Mask(message), Mask(args)); DumpTraceOnError(); } }
    public void Error(Exception ex, string message, params object?[] args)
    { if (LoggerManager.ShouldLog(Category, Lanrera.Windows.Logger.LogLevel.Error)) { if (Emits(Microsoft.Extensions.Logging.LogLevel.Error)) _logger.LogError(ex, Mask(message), Mask(args)); DumpTraceOnError(); } }
    public void Critical(string message, params object?[] args) { if (LoggerManager.ShouldLog(Category, Lanrera.Windows.Logger.LogLevel.Critical)) { if (Emits(Microsoft.Extensions.Logging.LogLevel.Critical)) _logger.LogCritical(Mask(message), Mask(args)); DumpTraceOnError(); } }

    // ---- debug trace ring buffer ----
    public void Trace(string message)
    {
        TraceRing.Shared.Append(Category, message);
        // The ring buffer always records the message; it goes to the logger only in verbose mode
        // with Debug allowed for the category.
        if (LoggerManager.VerboseMode && LoggerManager.ShouldLog(Category, Lanrera.Windows.Logger.LogLevel.Debug))
            _logger.LogDebug("[trace] {Message}", MaskValue(message));
    }

    private void DumpTraceOnError()
    {
    }

    /// <summary>
    /// The format template passes through unchanged; masking applies only to argument values.
    /// </summary>
    private static string? Mask(string? s) => s;

    /* Mask sensitive VALUES in the format args before they reach a custom sink
       (File/Debug/Trace). Placeholders carry no names, so non-string values pass
       through; only string args are value-redacted + email-masked. */
    private static object?[]? Mask(object?[]? args)
    {
        // Null args become an empty array, so the logging extension methods never receive null.
        if (args == null || args.Length == 0) return args ?? Array.Empty<object?>();
        // A new array is filled so the caller's argument array is left as it was.
        var o = new object?[args.Length];
        for (var i = 0; i < args.Length; i++) o[i] = MaskValue(args[i]);
        return o;
    }

    private static object? MaskValue(object? v)
    {
        // Non-string values pass through unchanged, so a string built before the call is the only
        // form that gets masked.
        if (v is not string s) return v;
        // Secrets are redacted before emails are masked; if either step throws, a fixed
        // placeholder replaces the value instead of the raw text.
        try { return Lanrera.Windows.ViewModels.LogPrivacy.MaskEmails(Lanrera.Windows.ViewModels.LogPrivacy.RedactSecrets(s)); }
        catch { return "(가림 실패)"; }
    }
}

/** Global logger manager for controlling log levels per category. */
public static class LoggerManager
{
    /// <summary>
    /// imap and auth default to Debug; an entry here overrides MinimumLevel for its category in
    /// both directions.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Lanrera.Windows.Logger.LogLevel> _categoryLevels = new()
    {
        ["imap"] = Lanrera.Windows.Logger.LogLevel.Debug,
        ["auth"] = Lanrera.Windows.Logger.LogLevel.Debug,
    };
    public static Lanrera.Windows.Logger.LogLevel MinimumLevel { get; set; } = Lanrera.Windows.Logger.LogLevel.Debug;
    public static bool VerboseMode { get; set; } = false;
    public static void SetCategoryLevel(string category, Lanrera.Windows.Logger.LogLevel level) => _categoryLevels[category] = level;
    public static void Initialize(Lanrera.Windows.Logger.LogLevel level) => MinimumLevel = level;
    /// <summary>
    /// The comparison relies on the LogLevel enum values rising with severity.
    /// </summary>
    public static bool ShouldLog(Lanrera.Windows.Logger.LogLevel level) => (int)level >= (int)MinimumLevel;
    public static bool ShouldLog(string category, Lanrera.Windows.Logger.LogLevel level) =>
        (int)level >= (int)(_categoryLevels.TryGetValue(category, out var catLevel) ? catLevel : MinimumLevel);
}
