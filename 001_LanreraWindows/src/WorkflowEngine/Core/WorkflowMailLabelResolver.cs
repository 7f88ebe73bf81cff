/*
 * Resolves the label names a workflow asks for against the account's known labels, and reads and
 * writes an email's labels through the email repository. MatchAsync first checks the sidebar label
 * list, snapshotted on the UI thread within 2000 ms, then fills any gaps from labels on the first
 * 500 email headers the repository returns. Lookup failures in MatchAsync and CurrentLabelsAsync
 * are logged and give empty or partial results instead of exceptions.
 */
using Lanrera.Windows.Models;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Core;

public sealed class WorkflowMailLabelResolver
{
    private readonly IEmailRepository _emails;
    /// <summary>
    /// Called only through ReadCatalogOnUiThread, so it runs on the UI thread; a null return counts
    /// as no labels.
    /// </summary>
    private readonly Func<string, IReadOnlyList<string>> _sidebarCatalog;

    const int CatalogSnapshotTimeoutMs = 2000;

    public WorkflowMailLabelResolver(IEmailRepository emails, Func<string, IReadOnlyList<string>> sidebarCatalog)
    {
        _emails = emails;
        _sidebarCatalog = sidebarCatalog;
    }

    public async Task<IReadOnlyDictionary<string, string>> MatchAsync(
        string account, IReadOnlyList<string> requested, CancellationToken ct = default)
    {
        // Keys are requested names compared case-insensitively, so "Work" and "work" share one
        // entry.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (requested.Count == 0 || string.IsNullOrWhiteSpace(account))
            return result;

        IReadOnlyList<string> catalog;
        try { catalog = ReadCatalogOnUiThread(account); }
        catch (Exception ex)
        {
            Log.Warning(ex, "[WorkflowMailLabel] 사이드바 라벨 목록 읽기 실패 ({Account}) — 메일 파생 라벨로만 대조",
                LogPrivacy.MaskEmails(account));
            catalog = Array.Empty<string>();
        }
        // Catalog hits store the catalog's trimmed spelling, e.g. requested "work" against " Work
        // " maps to "Work".
        Match(catalog, requested, result, keepRequestedSpelling: false);
        // Skips the mail lookup once every name has matched; requested names that repeat when case
        // is ignored keep Count below requested.Count, so the lookup still runs.
        if (result.Count == requested.Count) return result;

        try
        {
            var derived = (await _emails.GetEmailHeadersAsync(account, folderRole: null, skip: 0, take: 500, ct))
                .SelectMany(m => m.LabelList)
                .ToList();
            // Names found only on mail keep the caller's spelling.
            Match(derived, requested, result, keepRequestedSpelling: true);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[WorkflowMailLabel] 메일 파생 라벨 조회 실패 ({Account})", LogPrivacy.MaskEmails(account));
        }
        return result;
    }

    IReadOnlyList<string> ReadCatalogOnUiThread(string account)
    {
        IReadOnlyList<string> snapshot = Array.Empty<string>();
        // ToList copies the list while still on the UI thread, so later matching does not read the
        // source list.
        if (!UiThread.RunWithTimeout(() => snapshot = (_sidebarCatalog(account) ?? Array.Empty<string>()).ToList(),
                                     CatalogSnapshotTimeoutMs, out var error))
            throw error ?? new TimeoutException($"sidebar label catalog snapshot exceeded {CatalogSnapshotTimeoutMs}ms");
        return snapshot;
    }

    public async Task<IReadOnlyList<string>> CurrentLabelsAsync(
        string account, string emailId, CancellationToken ct = default)
    {
        try
        {
            // A missing email gives an empty list, the same as a failed read.
            return (await _emails.GetByIdAsync(account, emailId, ct))?.LabelList ?? Array.Empty<string>();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[WorkflowMailLabel] 현재 라벨 조회 실패 ({Account})", LogPrivacy.MaskEmails(account));
            return Array.Empty<string>();
        }
    }

    public Task<bool> SaveLabelsAsync(
        string account,
        string emailId,
        IReadOnlyList<string> labels,
        CancellationToken ct = default,
        string? processedBy = null) =>
        _emails.ApplyLocalLabelsAsync(account, emailId,
            labels.Count == 0 ? null : string.Join(",", labels), ct, processedBy);

    static void Match(
        IReadOnlyList<string> candidates,
        IReadOnlyList<string> requested,
        Dictionary<string, string> into,
        bool keepRequestedSpelling)
    {
        foreach (var name in requested)
        {
            if (into.ContainsKey(name)) continue;
            // Null or whitespace candidates trim to empty and never match; the first
            // case-insensitive hit wins.
            var hit = candidates.Select(c => c?.Trim() ?? string.Empty)
                .FirstOrDefault(c => c.Length > 0 && string.Equals(c, name, StringComparison.OrdinalIgnoreCase));
            if (hit is not null) into[name] = keepRequestedSpelling ? name : hit;
        }
    }
}
