using System.Text;
using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>Trigger config lists that exist in a plural field and a legacy singular field.</summary>
public static class TriggerConfigResolveTool
{
    /// <summary>The trimmed, non-empty plural entries; the singular value only when the plural list has none.</summary>
    public static IReadOnlyList<string> ResolveList(IReadOnlyList<string>? plural, string? singular)
    {
        var list = (plural ?? Array.Empty<string>()).Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim()).ToList();
        if (list.Count == 0 && !string.IsNullOrWhiteSpace(singular)) list.Add(singular.Trim());
        return list;
    }

    /// <summary><see cref="ResolveList"/> lower-cased, without repeats.</summary>
    public static IReadOnlyList<string> ResolveNormalizedList(IReadOnlyList<string>? plural, string? singular) =>
        ResolveList(plural, singular).Select(v => v.ToLowerInvariant()).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>Every value of both fields (plural first), without repeats — the set a run is seeded with.</summary>
    public static IReadOnlyList<string> ResolveSeedList(IReadOnlyList<string>? plural, string? singular)
    {
        var all = (plural ?? Array.Empty<string>()).Append(singular ?? string.Empty);
        return all.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}

/// <summary>AI inbox trigger: does the mail's AI category (or inbox) match one of the chosen categories.</summary>
public static class AIInboxCategoryMatchTool
{
    public static bool Matches(IReadOnlyList<string>? categories, string? inbox, string? action)
    {
        if (categories is null || categories.Count == 0) return false;
        bool Hit(string? value) => !string.IsNullOrWhiteSpace(value)
            && categories.Any(c => string.Equals(c.Trim(), value.Trim(), StringComparison.OrdinalIgnoreCase));
        return Hit(action) || Hit(inbox);
    }
}

/// <summary>Output of the recipient suggestion node, in the format the node asks for.</summary>
public static class RecipientFormatTool
{
    public enum Format
    {
        EmailOnly,
        NameAndEmail,
        Full,
        Organized,
    }

    /// <summary>One recipient per line (EmailOnly: comma separated); Organized groups by source tag.</summary>
    public static string Render(IReadOnlyList<RecipientCandidate> candidates, Format format)
    {
        static string NameAndEmail(RecipientCandidate c) =>
            string.IsNullOrWhiteSpace(c.Name) ? c.Email : $"{c.Name} <{c.Email}>";
        return format switch
        {
            Format.NameAndEmail => string.Join(", ", candidates.Select(NameAndEmail)),
            Format.Full => string.Join("\n", candidates.Select(c => $"{NameAndEmail(c)} ({c.SourceTag}, {c.Score:0.##})")),
            Format.Organized => string.Join("\n\n", candidates.GroupBy(c => c.SourceTag)
                .Select(g => $"[{g.Key}]\n" + string.Join("\n", g.Select(NameAndEmail)))),
            _ => string.Join(", ", candidates.Select(c => c.Email)),
        };
    }
}

/// <summary>The legacy filter condition: a resolved text read as true or false.</summary>
public static class FilterLegacyConditionTool
{
    private static readonly string[] FalseWords = { "false", "no", "0", "거짓", "아니오", "n" };

    /// <summary>Empty text, or a word that means false, is false; any other text is true.</summary>
    public static bool IsTruthy(string? resolved)
    {
        var v = (resolved ?? string.Empty).Trim();
        return v.Length > 0 && !FalseWords.Contains(v, StringComparer.OrdinalIgnoreCase);
    }
}

/// <summary>AI judgment of a filter condition.</summary>
public static class FilterAIJudgmentTool
{
    /// <summary>
    /// Asks the AI for a yes/no judgment of the prompt against the mail. A failed call counts as
    /// "not met" (the client's rule). The flags are recorded in the log.
    /// </summary>
    public static async Task<bool> JudgeAsync(IWorkflowAiClient ai, string prompt, EmailEntitySnapshot? emailContext,
        bool preResolved, bool preferSendEmailTool, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(prompt)) return false;
        var passed = await ai.RequestJudgmentAsync(prompt, emailContext ?? EmailEntitySnapshot.Empty, ct).ConfigureAwait(false);
        Serilog.Log.Debug("[FilterAIJudgment] 판정={Passed} preResolved={Pre} sendTool={Send}", passed, preResolved, preferSendEmailTool);
        return passed;
    }
}

public sealed record TextFileReadResult(TextFileReadStatus Status, string Text, long Bytes);

/// <summary>Reads a file as UTF-8 text, refusing missing, oversize and binary files.</summary>
public static class TextFileReadTool
{
    public static async Task<TextFileReadResult> ReadAsync(string path, long maxBytes, CancellationToken ct = default)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return new TextFileReadResult(TextFileReadStatus.NotFound, string.Empty, 0);
            if (info.Length > maxBytes) return new TextFileReadResult(TextFileReadStatus.TooLarge, string.Empty, info.Length);
            var bytes = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
            // A NUL byte in the first 8 KiB marks a binary file.
            if (bytes.Take(8192).Any(b => b == 0)) return new TextFileReadResult(TextFileReadStatus.NotText, string.Empty, bytes.Length);
            return new TextFileReadResult(TextFileReadStatus.Ok, Encoding.UTF8.GetString(bytes), bytes.Length);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return new TextFileReadResult(TextFileReadStatus.Unreadable, string.Empty, 0);
        }
    }
}

/// <summary>Files an approval card shows: the node's result file and the files it saved, when they exist.</summary>
public static class ApprovalAttachmentTool
{
    public static IReadOnlyList<Uri> Collect(string? resultPath, IReadOnlyList<string>? savedFilePaths)
    {
        var paths = new List<string>();
        if (!string.IsNullOrWhiteSpace(resultPath)) paths.Add(resultPath);
        if (savedFilePaths != null) paths.AddRange(savedFilePaths.Where(p => !string.IsNullOrWhiteSpace(p)));
        return paths.Where(File.Exists)
            .Select(p => new Uri(Path.GetFullPath(p)))
            .DistinctBy(u => u.LocalPath)
            .ToList();
    }
}
