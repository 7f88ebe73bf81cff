using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// File type groups for the workflow engine: the extension sets of each group and the
/// extension filter over paths.
/// </summary>
public static class FileTypeGroupTool
{
    /// <summary>
    /// The lowercase extension set of a group; an unknown group yields an empty set.
    /// </summary>
    public static IReadOnlySet<string> Extensions(FileTypeGroup group)
    {
        // A new set is built on each call, so callers may not rely on identity, and mutating a
        // cast result does not affect later calls.
        return group switch
        {
            FileTypeGroup.Image => new HashSet<string>(
                new[] { "jpg", "jpeg", "png", "gif", "heic", "webp", "tiff", "bmp" },
                StringComparer.Ordinal),
            FileTypeGroup.Document => new HashSet<string>(
                new[] { "pdf", "doc", "docx", "txt", "rtf", "hwp", "pages", "md" },
                StringComparer.Ordinal),
            FileTypeGroup.Presentation => new HashSet<string>(
                new[] { "ppt", "pptx", "key" },
                StringComparer.Ordinal),
            FileTypeGroup.Spreadsheet => new HashSet<string>(
                new[] { "xls", "xlsx", "csv", "numbers" },
                StringComparer.Ordinal),
            _ => new HashSet<string>(StringComparer.Ordinal),
        };
    }

    /// <summary>
    /// Returns the union of extensions across multiple FileTypeGroups; a null or empty list
    /// yields an empty set.
    /// </summary>
    public static IReadOnlySet<string> Extensions(IReadOnlyList<FileTypeGroup> groups)
    {
        HashSet<string> result = new HashSet<string>(StringComparer.Ordinal);

        if (groups is null)
        {
            return result;
        }

        // Duplicate groups are harmless because the union ignores repeated extensions.
        foreach (FileTypeGroup group in groups)
        {
            result.UnionWith(Extensions(group));
        }

        return result;
    }

    /// <summary>
    /// True when the path's lowercase extension (without the dot) is in the allowed set; a null
    /// or empty allowed set admits every path.
    /// </summary>
    public static bool Matches(string path, IReadOnlySet<string>? allowed)
    {
        // An empty allowed set means no filter, not "allow nothing"; an unknown group therefore
        // admits every path.
        if (allowed is null || allowed.Count == 0)
        {
            return true;
        }

        // A path without an extension yields "", which no group contains, so it is rejected
        // whenever a filter is set.
        string ext = Path.GetExtension(path ?? string.Empty).TrimStart('.').ToLowerInvariant();
        return allowed.Contains(ext);
    }
}
