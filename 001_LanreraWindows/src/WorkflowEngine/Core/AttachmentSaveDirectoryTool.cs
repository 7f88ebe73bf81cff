using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Resolves the absolute directory an attachment node writes into or reads from, from a
/// <see cref="FileSearchDir"/> rule.
/// </summary>
public static class AttachmentSaveDirectoryTool
{
    /// <summary>
    /// The save directory for a @FileSearchDir@ rule. A null rule yields the @Downloads@ directory.
    /// @Custom@ yields the caller's resolved custom path, or @Downloads@ when it is blank. Every other
    /// rule yields its @FileSearchDirectoryTool.Path@ value, or @Downloads@ when that is empty.
    /// </summary>
    public static string ResolveSaveDirectory(FileSearchDir? rule, string resolvedCustomPath = "")
    {
        // Downloads is resolved up front because every branch may fall back to it.
        string downloads = FileSearchDirectoryTool.Path(FileSearchDir.Downloads);
        if (rule == null)
        {
            return downloads;
        }

        if (rule == FileSearchDir.Custom)
        {
            // A whitespace-only custom path counts as blank and falls back to Downloads.
            return string.IsNullOrWhiteSpace(resolvedCustomPath) ? downloads : resolvedCustomPath;
        }

        string path = FileSearchDirectoryTool.Path(rule.Value);
        return path.Length == 0 ? downloads : path;
    }
}
