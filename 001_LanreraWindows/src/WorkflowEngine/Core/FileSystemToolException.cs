namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Error raised by <see cref="FileSystemTool"/>. Carries the offending path and whether the
/// failure came from the Trash step. Only <i>filesystem</i> failures live here.
/// </summary>
public sealed class FileSystemToolException : IOException
{
    /// <summary>
    /// Null only for MissingPath; every other factory passes the path it rejected.
    /// </summary>
    public string? Path { get; }

    /// <summary>
    /// Lets callers tell "nothing was deleted because Trash refused" apart from a missing source.
    /// </summary>
    public bool IsTrashFailure { get; }

    /// <summary>
    /// Private so every instance goes through a named factory; only TrashUnavailable and
    /// TrashFailed set the trash flag, SourceNotFound and MissingPath leave it false.
    /// </summary>
    private FileSystemToolException(string message, string? path, Exception? inner = null, bool trash = false)
        : base(message, inner)
    {
        Path = path;
        IsTrashFailure = trash;
    }

    /// <summary>Throw when a path doesn't exist.</summary>
    public static FileSystemToolException SourceNotFound(string path)
        => new("File does not exist: " + path, path);

    /// <summary>Throw when a path is empty or null.</summary>
    public static FileSystemToolException MissingPath()
        => new("A path is required", null);

    /// <summary>Throw when Trash is unavailable on this platform — refuse to hard-delete.</summary>
    public static FileSystemToolException TrashUnavailable(string path)
        => new("Trash is not available — not deleted: " + path, path, trash: true);

    /// <summary>Throw when the Trash move itself fails — never falls back to a hard delete.</summary>
    public static FileSystemToolException TrashFailed(string path, Exception inner)
        => new($"Could not move to Trash — not deleted: {path} ({inner.GetType().Name})", path, inner, true);
}
