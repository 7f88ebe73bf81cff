using System.IO;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Resolves the file name a save-to-disk node writes an attachment under, from the node's
/// already-resolved filename pattern and the attachment's original name. A non-empty pattern
/// is combined with the original's extension.
/// </summary>
public static class AttachmentFilenameTool
{
    /// <summary>
    /// The name under which an attachment is saved. @<paramref name="original"/>@ is the
    /// attachment's original name; @<paramref name="resolvedPattern"/>@ is the node's filename-pattern
    /// template already resolved for the current message; @<paramref name="patternConfigured"/>@ is
    /// true when a pattern is configured at all. Without a configured pattern an empty pattern yields
    /// the original name. With one, the base is the resolved pattern, or the original's stem when it
    /// resolved empty; the result is @base@ or @base.ext@.
    /// </summary>
    public static string ResolveFilename(string original, string resolvedPattern, bool patternConfigured = false)
    {
        // The extension loses its dot so it can be rejoined with one; "report.pdf" gives "pdf",
        // "notes" gives "".
        string ext = Path.GetExtension(original).TrimStart('.');
        if (patternConfigured)
        {
            // An empty resolved pattern falls back to the original stem, so "report.pdf" stays
            // "report.pdf" rather than becoming ".pdf".
            string basePart = resolvedPattern.Length == 0 ? Path.GetFileNameWithoutExtension(original) : resolvedPattern;
            return ext.Length == 0 ? basePart : $"{basePart}.{ext}";
        }

        // Without a configured pattern, an empty pattern keeps the original name with its
        // extension untouched.
        if (resolvedPattern.Length == 0)
        {
            return original;
        }

        return ext.Length == 0 ? resolvedPattern : $"{resolvedPattern}.{ext}";
    }
}
