using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Executors;
using Lanrera.Windows.WorkflowEngine.Tools.Comm;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Attachment/filename management. Resolution logic is delegated to the standard tools
/// (AttachmentSaveDirectoryTool / AttachmentFilenameTool / TrustedDomainTool). The stateless
/// single-item helpers used by the AttachmentDownload executor and the public API live
/// here so both share a single owner.
/// </summary>
public sealed class AttachmentNodeManager
{
    /// <summary>The save folder picked by the rule; the custom path is passed already resolved.</summary>
    public string ResolveSaveDirectory(FileSearchDir? rule, string resolvedCustomPath = "") =>
        AttachmentSaveDirectoryTool.ResolveSaveDirectory(rule, resolvedCustomPath);

    /// <summary>Optional subfolder joined under the save folder.</summary>
    public string ResolveSubDirectory(AttachmentFolderRule? rule, EmailEntitySnapshot email) =>
        AttachmentFolderTool.ResolveSubDirectory(rule, email);

    /// <summary>save folder + subfolder - the single path resolver shared by the download node and the public API.</summary>
    public string ResolveDirectory(FileSearchDir? saveDir, string resolvedCustomPath,
        AttachmentFolderRule? folderRule, EmailEntitySnapshot email)
    {
        // The custom path must already have its placeholders resolved; it is passed through as
        // given.
        string baseDir = ResolveSaveDirectory(saveDir, resolvedCustomPath);
        string sub = ResolveSubDirectory(folderRule, email);
        // An empty subfolder means no extra level. Path.Combine with a rooted sub would discard
        // baseDir.
        return sub.Length == 0 ? baseDir : Path.Combine(baseDir, sub);
    }

    /// <summary>Original name or resolved pattern - thin redirect to the standard tool.</summary>
    public string ResolveFilename(string original, string resolvedPattern) =>
        AttachmentFilenameTool.ResolveFilename(original, resolvedPattern, false);

    /// <summary>Node variant - tells the tool whether a pattern was configured.</summary>
    public string ResolveNodeFilename(string original, bool patternConfigured, string resolvedPattern) =>
        AttachmentFilenameTool.ResolveFilename(original, resolvedPattern, patternConfigured);

    /// <summary>Filename of a downloaded file from headers/URL - thin redirect to FilenameTool.</summary>
    public string DownloadFilename(IReadOnlyDictionary<string, string>? headers, Uri url) =>
        FilenameTool.Resolve(headers, url);

    /// <summary>Extension filter - thin redirect to the standard tool.</summary>
    public bool PassesExtFilter(string filename, IReadOnlyList<string>? extFilter) =>
        AttachmentSaveTool.PassesExtFilter(filename, extFilter);

    /// <summary>Size range - thin redirect to the standard tool.</summary>
    public bool PassesSizeRange(int byteCount, int minSize = 0,
        int maxSize = int.MaxValue) =>
        AttachmentSaveTool.PassesSizeRange(byteCount, minSize, maxSize);

    /// <summary>Collision suffix when overwrite is disabled. Single owner = AttachmentSaveTool.</summary>
    public static string UniquePath(string dir, string filename, bool overwrite) =>
        AttachmentSaveTool.UniquePath(dir, filename, overwrite);

    /// <summary>
    /// Save one item (collision handling included). Delegates the storage side to
    /// AttachmentSaveTool.
    /// </summary>
    public Task<AttachmentSaveOutcome> SaveAttachmentAsync(
        byte[] data, string filename, string directory, bool overwrite = false,
        IReadOnlyList<string>? extFilter = null,
        int minSize = 0, int maxSize = int.MaxValue,
        CancellationToken ct = default) =>
        AttachmentSaveTool.SaveAsync(data, filename, directory, overwrite, extFilter, minSize, maxSize, ct);

    /// <summary>Links extracted from the HTML, filtered by the trusted-domain tool (optional host list).</summary>
    public List<Uri> ExtractTrustedLinks(string? html, IReadOnlySet<string>? domains = null) =>
        TrustedDomainTool.Filter(HTMLTool.ExtractLinks(html), domains);

    /// <summary>Share link → direct download URL.</summary>
    public Uri DirectDownloadUrl(Uri url) => Tools.Comm.CloudLinkTool.DirectDownloadUrl(url);

    /// <inheritdoc cref="AttachmentDownloadGuardTool.Classify(int,int,string?,int,int,bool)" />
    public AttachmentDownloadVerdict ClassifyDownload(int status, int byteCount, string? contentType,
        int minSize = 0, int maxSize = int.MaxValue) =>
        AttachmentDownloadGuardTool.Classify(status, byteCount, contentType, minSize, maxSize);

    /// <summary>
    /// Response validation of a plain link GET. Standard = AttachmentDownloadGuardTool.
    /// </summary>
    public AttachmentDownloadVerdict ClassifyResponse(int status, int byteCount, string? contentType,
        int minSize = 0, int maxSize = int.MaxValue) =>
        AttachmentDownloadGuardTool.Classify(status, byteCount, contentType, minSize, maxSize);

    /// <summary>Existing subfolders directly under the base folder.</summary>
    public IReadOnlyList<string> ExistingSubfolders(string baseDir) =>
        DirectoryListTool.List(baseDir)
            .Where(name => System.IO.Directory.Exists(Path.Combine(baseDir, name)))
            .ToList();

    /// <summary>Content-based folder classification - the proposal snaps to a similar existing subfolder when a threshold is given.</summary>
    public async Task<string> ClassifyContentFolderAsync(
        WorkflowActionSender send, IReadOnlyList<string> attachmentNames,
        string subject, string bodySnippet, IReadOnlyList<string> existingFolders,
        double? mergeThreshold = 0.6,
        CancellationToken ct = default)
    {
        // "기타" is the fallback folder name handed to the classifier.
        string proposed = await AttachmentFolderClassifyTool.ClassifyFolderAsync(
            send, attachmentNames, subject, bodySnippet, existingFolders, "기타", ct).ConfigureAwait(false);
        // A null threshold turns snapping off, and the classifier's proposal is returned
        // unchanged.
        if (mergeThreshold is double threshold)
        {
            string? snapped = SnapToExistingFolder(proposed, existingFolders, threshold);
            // Null means no existing folder reached the threshold, so the raw proposal wins.
            if (snapped is not null)
            {
                return snapped;
            }
        }

        return proposed;
    }

    /// <summary>Suggested filename stem for an attachment.</summary>
    public Task<string> SuggestFilenameStemAsync(
        WorkflowActionSender send, string originalFilename,
        string subject, string bodySnippet, CancellationToken ct = default) =>
        AttachmentRenameSuggestTool.SuggestStemAsync(send, originalFilename, subject, bodySnippet, ct);

    /// <summary>
    /// If the proposal is similar enough to an existing folder, snap to that folder.
    /// Takes the highest similarity at or above the threshold (null below the threshold =
    /// keep the proposal).
    /// </summary>
    public static string? SnapToExistingFolder(string? proposed, IReadOnlyList<string>? existing, double threshold)
    {
        string? best = null;
        // Starting at 0 with a strict ">" means a threshold of 0 still rejects a folder scoring
        // exactly 0. On equal scores, the earlier folder in the list is kept.
        double bestScore = 0;
        // A null or empty list yields null, which keeps the proposal.
        foreach (string folder in existing ?? [])
        {
            double score = FolderSimilarity(proposed, folder);
            if (score >= threshold && score > bestScore)
            {
                best = folder;
                bestScore = score;
            }
        }

        return best;
    }

    /// <summary>Normalized similarity 0..1 (blank/underscore/hyphen removed and lower-cased first; containment scores 0.9, otherwise Levenshtein ratio).</summary>
    public static double FolderSimilarity(string? a, string? b)
    {
        // Normalising first makes "Tax Docs", "tax_docs" and "TAX-DOCS" all compare as "taxdocs",
        // which scores 1.
        string x = NormalizeForCompare(a);
        string y = NormalizeForCompare(b);
        // Blank input never matches anything, even another blank.
        if (x.Length == 0 || y.Length == 0)
        {
            return 0;
        }

        if (string.Equals(x, y, StringComparison.Ordinal))
        {
            return 1;
        }

        (string shorter, string longer) = x.Length <= y.Length ? (x, y) : (y, x);
        // Containment scores a fixed 0.9 whatever the length gap. For example, "tax" against
        // "taxreturns2024" scores 0.9, while Levenshtein would give only 1 - 11/14 ≈ 0.21. A
        // single character is excluded because it would be contained too easily.
        if (shorter.Length >= 2 && longer.Contains(shorter, StringComparison.Ordinal))
        {
            return 0.9;
        }

        int distance = Levenshtein(x, y);
        int max = Math.Max(x.Length, y.Length);
        // The ratio is 1 - distance / longer length. For example, "invoice" vs "invoices" is
        // caught by containment first, but "report" vs "reprt" gives 1 - 1/6 ≈ 0.83.
        return max == 0 ? 0 : 1 - (double)distance / max;
    }

    /// <summary>
    /// ToLowerInvariant keeps the result independent of the machine's culture. Only space,
    /// underscore and hyphen are stripped; other whitespace and punctuation remain.
    /// </summary>
    private static string NormalizeForCompare(string? s) =>
        new((s ?? string.Empty).ToLowerInvariant().Where(c => c is not (' ' or '_' or '-')).ToArray());

    private static int Levenshtein(string a, string b)
    {
        if (a.Length == 0)
        {
            return b.Length;
        }

        if (b.Length == 0)
        {
            return a.Length;
        }

        // Two rolling rows keep memory at O(len b) instead of a full matrix.
        int[] prev = new int[b.Length + 1];
        int[] curr = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++)
        {
            prev[j] = j;
        }

        for (int i = 1; i <= a.Length; i++)
        {
            curr[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                // The three terms are deletion, insertion, and substitution or match.
                curr[j] = Math.Min(Math.Min(prev[j] + 1, curr[j - 1] + 1), prev[j - 1] + cost);
            }

            (prev, curr) = (curr, prev);
        }

        // After the final swap, the last computed row sits in prev, not curr.
        return prev[b.Length];
    }
}
