/*
 * Searches directory trees for entries whose lowercase names contain a stem and, if one is given,
 * end in a given extension, then collapses duplicates and orders the results newest first.
 * SplitKeyword turns a keyword into the stem and extension that Find takes. Find walks each search
 * directory depth-first through Walk, and every level appends to one shared list until it reaches
 * the limit. Folders that deny access are logged once per path for the life of the process through
 * the static set.
 */
using System.Collections.Concurrent;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Core;

public static class FileSearchTool
{
    private static readonly ConcurrentDictionary<string, byte> DeniedLogged = new(StringComparer.Ordinal);

    public sealed record Match(string Name, string Path, long Size = 0, DateTime? ModifiedAt = null);

    public static List<Match> DedupeAndRankByRecency(IReadOnlyList<Match> matches)
    {
        var best = new Dictionary<string, Match>(StringComparer.Ordinal);
        var orderKeys = new List<string>();
        if (matches is null) return [];
        foreach (Match m in matches)
        {
            if (m is null) continue;
            // The key is the lowercase name plus the size. So "Report.PDF" and "report.pdf" at
            // 1200 bytes each, in different folders, become one entry, and the later-modified one
            // is kept.
            string key = $"{m.Name.ToLowerInvariant()}#{m.Size}";
            if (best.TryGetValue(key, out Match existing))
            {
                // A missing time counts as oldest, and the strict comparison keeps the first-seen
                // entry on a tie.
                if ((m.ModifiedAt ?? DateTime.MinValue) > (existing.ModifiedAt ?? DateTime.MinValue))
                    best[key] = m;
            }
            else
            {
                best[key] = m;
                orderKeys.Add(key);
            }
        }

        var outList = new List<Match>(orderKeys.Count);
        foreach (string key in orderKeys) outList.Add(best[key]);
        // List.Sort is not stable, so entries with equal times may come out in any order.
        outList.Sort((a, b) => (b.ModifiedAt ?? DateTime.MinValue).CompareTo(a.ModifiedAt ?? DateTime.MinValue));
        return outList;
    }

    public static (string Stem, string Ext) SplitKeyword(string keyword)
    {
        string lowered = (keyword ?? string.Empty).ToLowerInvariant();
        string ext = Path.GetExtension(lowered).TrimStart('.');
        // For "Notes.tar.gz" the extension is "gz" and the stem is "notes.tar". With no extension,
        // the stem is the whole lowered keyword.
        string stem = ext.Length == 0 ? lowered : lowered[..^(ext.Length + 1)];
        return (stem, ext);
    }

    public static List<Match> Find(IReadOnlyList<string> searchDirs, string stem, string ext, int maxDepth = 3, int limit = 30)
    {
        var results = new List<Match>();
        if (searchDirs is null) return results;
        foreach (string dir in searchDirs)
        {
            if (string.IsNullOrEmpty(dir)) continue;
            // Depth starts at 1, so the default maxDepth of 3 covers the root and two levels of
            // subfolders.
            Walk(dir, 1, stem ?? string.Empty, ext ?? string.Empty, maxDepth, limit, results);
            if (results.Count >= limit) break;
        }

        return results;
    }

    private static void NoteDenied(string dir)
    {
        if (DeniedLogged.TryAdd(dir, 0))
            Log.Warning("[파일 찾기] 폴더를 읽을 권한이 없다 — {Dir} · macOS: 시스템 설정 › 개인정보 보호 및 보안 › 파일 및 폴더에서 허용해야 한다(개발 실행이면 앱을 띄운 터미널 앱에 붙는다)", dir);
    }

    private static void Walk(string dir, int depth, string stem, string ext, int maxDepth, int limit, List<Match> matches)
    {
        // The limit is checked on entry, per entry and after each add, so a full list stops the
        // whole recursion.
        if (matches.Count >= limit) return;
        if (depth > maxDepth) return;
        IEnumerable<string> entries;
        try
        {
            entries = Directory.EnumerateFileSystemEntries(dir);
        }
        catch (UnauthorizedAccessException)
        {
            NoteDenied(dir);
            return;
        }
        catch
        {
            // Other failures, such as a missing folder, are skipped silently.
            return;
        }

        foreach (string entry in entries)
        {
            if (matches.Count >= limit) return;
            string name = Path.GetFileName(entry);
            // Entries whose names start with a dot are neither matched nor descended into.
            if (string.IsNullOrEmpty(name) || name.StartsWith(".", StringComparison.Ordinal)) continue;
            string lower = name.ToLowerInvariant();
            bool isMatch;
            if (ext.Length == 0)
            {
                // An empty stem matches every name.
                isMatch = lower.Contains(stem, StringComparison.Ordinal);
            }
            else
            {
                string lowerExt = Path.GetExtension(lower).TrimStart('.');
                isMatch = lower.Contains(stem, StringComparison.Ordinal) && lowerExt == ext;
            }

            // A matching folder is added and still walked into.
            bool isDir = Directory.Exists(entry);
            if (isMatch)
            {
                long size = 0; DateTime? modifiedAt = null;
                try
                {
                    // If reading metadata fails, the match is still added, with size 0 and no
                    // time.
                    if (isDir) modifiedAt = new DirectoryInfo(entry).LastWriteTimeUtc;
                    else
                    {
                        var fi = new FileInfo(entry);
                        size = fi.Length;
                        modifiedAt = fi.LastWriteTimeUtc;
                    }
                }
                catch
                {
                }

                matches.Add(new Match(name, entry, size, modifiedAt));
                if (matches.Count >= limit) return;
            }

            if (isDir)
                Walk(entry, depth + 1, stem, ext, maxDepth, limit, matches);
        }
    }
}
