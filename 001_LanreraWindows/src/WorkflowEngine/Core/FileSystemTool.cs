using Lanrera.Windows.Utilities;
using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// File-system primitives (cp/mv/rename/rm). Pure stdlib operations — no LLM involved,
/// no Process.Start, no PTY.
///
/// <para><b>Destination resolution convention</b>:</para>
/// <list type="bullet">
///   <item><description>existing directory or trailing separator → terminal directory that receives the item with its basename preserved (continuation intent, <c>/tmp/a</c> + <c>/b</c> = <c>/b/a</c>)</description></item>
///   <item><description>no directory and no trailing separator → literal file path</description></item>
///   <item><description><c>~</c> expands to user home when at the start of the path</description></item>
///   <item><description><see cref="FileActionType.Rename"/>: when destination has no separator, resolve as sibling of source (<c>foo.txt</c> + <c>"my foo"</c> → <c>my foo</c>)</description></item>
/// </list>
/// </summary>
public static class FileSystemTool
{
    /// <summary>
    /// Optional Trash delegate, injected by the app host. When it is null, <see cref="Delete"/>
    /// refuses with an error rather than hard-deleting.
    /// </summary>
    public static IFileTrash? Trash { get; set; }

    /// <summary>
    /// Resolve the effective destination path for a given source + action + destination value.
    /// </summary>
    public static string ResolveDestination(string dst, string src, FileActionType action)
    {
        switch (action)
        {
            case FileActionType.Copy:
            case FileActionType.Move:
                {
                    // Existing directory or a trailing separator means "put the item *into* this
                    // directory, keeping its basename" (the continuation-workflow intent), not
                    // "rename into this path".
                    // `/b` -> `/b/<basename>`; `~/out/` -> `~/out/<basename>`; a fresh
                    // `~/new/mydir` with no trailing separator stays a literal path.
                    string expanded = ExpandTilde(dst);
                    // Checks the raw value, not the expanded one, so "~/out/" still counts as a
                    // directory request even when the folder does not exist yet.
                    bool trailingSep = dst.EndsWith('/') || dst.EndsWith(Path.DirectorySeparatorChar);
                    if (Directory.Exists(expanded) || trailingSep)
                    {
                        // Trims trailing separators first so a directory source like "/tmp/a/"
                        // yields "a" rather than an empty name.
                        string basename = Path.GetFileName(src.TrimEnd('/', Path.DirectorySeparatorChar));
                        return Path.Combine(expanded, basename);
                    }
                    // Returns the expanded value, so a literal path's leading "~" resolves to the
                    // home folder.
                    return expanded;
                }
            case FileActionType.Rename:
                // A bare name like "my foo" becomes a sibling of src; a source with no directory
                // part yields just the name.
                return HasSeparator(dst) ? dst : Path.Combine(Path.GetDirectoryName(src) ?? string.Empty, dst);
            default:
                return dst;
        }
    }

    /// <summary>Copy file/directory <paramref name="src"/> to <paramref name="dst"/>, creating the destination parent. Returns the resolved destination.</summary>
    public static string Copy(string src, string dst)
    {
        // Rejects null, empty and missing sources before any parent directory is created.
        if (!Exists(src)) throw FileSystemToolException.SourceNotFound(src);
        EnsureParentDirectory(dst);
        CopyItem(src, dst);
        return dst;
    }

    /// <summary>Move file/directory <paramref name="src"/> to <paramref name="dst"/>, creating the destination parent. Returns the resolved destination.</summary>
    public static string Move(string src, string dst)
    {
        if (!Exists(src)) throw FileSystemToolException.SourceNotFound(src);
        EnsureParentDirectory(dst);
        MoveItem(src, dst);
        return dst;
    }

    /// <summary>Rename — same as Move but does NOT check the source up front or create the destination parent (the destination is in the same directory as src by convention). Returns the resolved destination.</summary>
    public static string Rename(string src, string dst)
    {
        // No existence check, so a missing source surfaces as the raw File.Move or Directory.Move
        // error, not SourceNotFound.
        MoveItem(src, dst);
        return dst;
    }

    /// <summary>
    /// Delete to Trash via the app-injected <see cref="IFileTrash"/> (recoverable, no prompt).
    /// Refuses — never hard-deletes — when no Trash is provided or on any Trash failure; those
    /// throw <see cref="FileSystemToolException"/>. Mirrors <see cref="DeleteWith"/> with
    /// <see cref="Trash"/>.
    /// </summary>
    public static void Delete(string path) => DeleteWith(path, Trash);

    /// <summary>
    /// Trash-delete with an explicit delegate — the only code path that ever deletes. The
    /// refusal rules: missing path → source-not-found; no trash or any failure → Trash
    /// error; never a silent hard delete.
    /// </summary>
    internal static void DeleteWith(string path, IFileTrash? trash)
    {
        // Existence is checked before the delegate, so a missing path reports SourceNotFound even
        // when no Trash is set.
        if (!Exists(path)) throw FileSystemToolException.SourceNotFound(path);
        if (trash is null) throw FileSystemToolException.TrashUnavailable(path);
        // Wraps any other failure as TrashFailed while the filter lets an already-wrapped tool
        // exception pass through unchanged; either way nothing is hard-deleted.
        try { trash.MoveToTrash(path); }
        catch (Exception ex) when (ex is not FileSystemToolException) { throw FileSystemToolException.TrashFailed(path, ex); }
    }

    /// <summary>Create a directory (and any missing parents).</summary>
    public static string CreateDirectory(string path)
    {
        Directory.CreateDirectory(path);
        return path;
    }

    // ── Private ────────────────────────────────────────────────────

    private static bool Exists(string path)
        => !string.IsNullOrEmpty(path) && (File.Exists(path) || Directory.Exists(path));

    private static void EnsureParentDirectory(string dst)
    {
        // dst may be a path like /tmp/newdir/file.txt when both the directory and the
        // file are new. Create the parent so the move/copy doesn't fail.
        try
        {
            string? parent = Path.GetDirectoryName(dst);
            // A bare file name has no parent, so nothing is created and the item lands in the
            // working directory.
            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
        }
        catch { /* Will surface as a cleaner IOException in the move/copy step. */ }
    }

    private static void MoveItem(string src, string dst)
    {
        if (Directory.Exists(src))
        {
            // No copy + delete fallback for directories; the OS error surfaces as is.
            Directory.Move(src, dst);
            return;
        }
        File.Move(src, dst);
    }

    private static void CopyItem(string src, string dst)
    {
        // Files copy without overwrite, so an existing destination file throws from File.Copy.
        if (!Directory.Exists(src))
        {
            File.Copy(src, dst);
            return;
        }
        // Directory copy is recursive.
        if (File.Exists(dst) || Directory.Exists(dst))
            throw new IOException("Destination already exists: " + dst);
        CopyDirectory(src, dst);
    }

    private static void CopyDirectory(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        var srcDir = new DirectoryInfo(src);
        // Enumerates only direct children; subdirectories recurse through CopyDirectory below.
        foreach (var file in srcDir.EnumerateFileSystemInfos())
        {
            string target = Path.Combine(dst, file.Name);
            // Preserve symlinks — recreate them as links rather than copying targets.
            string? linkTarget = file.LinkTarget;
            // Links are recreated with their stored target text, so relative links stay relative
            // to the new location.
            if (linkTarget is not null)
            {
                if (file is DirectoryInfo)
                    Directory.CreateSymbolicLink(target, linkTarget);
                else
                    File.CreateSymbolicLink(target, linkTarget);
                continue;
            }
            if (file is DirectoryInfo subDir)
                CopyDirectory(subDir.FullName, target);
            else
                File.Copy(file.FullName, target);
        }
    }

    private static bool HasSeparator(string value)
        => value.Contains('/') || value.Contains(Path.DirectorySeparatorChar);

    /// <summary>Expand a leading <c>~</c> to the user's home directory (<c>~</c> / <c>~/x</c>). Other paths are returned unchanged.</summary>
    private static string ExpandTilde(string path)
    {
        if (!path.StartsWith('~')) return path;
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Plain concatenation: "~/x" becomes home + "/x", while "~user" becomes home + "user", not
        // another user's home.
        return home + path[1..];
    }
}
