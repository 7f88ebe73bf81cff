/*
 * Limits the paths that workflow file nodes may touch. Validate turns a raw path into a full,
 * trimmed path. It denies anything inside the app data root, and it allows a path only when it
 * equals or lies below one of the allowed roots. Roots are worked out again on every call from the
 * user's special folders. IsAllowedRoot lets callers protect the roots themselves, and SafeJoin
 * builds a child path that cannot leave its folder.
 */
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 워크플로 파일 노드가 닿을 수 있는 경로의 경계. 허용 루트(사용자 홈과 그 아래 바탕화면 · 문서 · 다운로드) 아래만
/// 허용하고, 앱 데이터 폴더(<see cref="AppDataFolder.Root"/>) 안은 막는다.
/// </summary>
public static class WorkflowPathSandbox
{
    /// <summary>
    /// ValidateOrThrow's default arm covers any result that is neither Allowed nor Denied.
    /// </summary>
    public abstract record PathValidationResult
    {
        public sealed record Allowed(string NormalizedPath) : PathValidationResult;
        public sealed record Denied(string Reason) : PathValidationResult;
    }

    /// <summary>
    /// Home itself is a root, so anything under it passes. Desktop, Documents and Downloads matter
    /// when those folders lie outside home. Unresolved (empty) folders are dropped before
    /// normalizing.
    /// </summary>
    private static IEnumerable<string> AllowedRoots()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var roots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            string.IsNullOrEmpty(home) ? string.Empty : Path.Combine(home, "Downloads"),
            home,
        };
        return roots.Where(r => !string.IsNullOrEmpty(r)).Select(Normalize);
    }

    /// <summary>
    /// GetFullPath resolves relative paths and ".." segments. Trimming the trailing separator lets
    /// equality and prefix checks compare like with like.
    /// </summary>
    private static string Normalize(string path) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>
    /// The appended separator stops a sibling from matching: "C:\Users\ab" is not under root
    /// "C:\Users\a".
    /// </summary>
    private static bool IsUnder(string path, string root) =>
        string.Equals(path, root, PathComparison) ||
        path.StartsWith(root + Path.DirectorySeparatorChar, PathComparison);

    /// <summary>
    /// Only Linux compares paths case-sensitively.
    /// </summary>
    private static StringComparison PathComparison =>
        OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

    /// <summary>경로를 정규화해 허용 여부를 판정한다.</summary>
    public static PathValidationResult Validate(string? rawPath)
    {
        if (string.IsNullOrWhiteSpace(rawPath)) return new PathValidationResult.Denied("empty path");
        string full;
        try
        {
            // Malformed paths throw here and come back as Denied instead of escaping.
            full = Normalize(rawPath.Trim());
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return new PathValidationResult.Denied("invalid path");
        }
        // This check comes before the roots, because the app data folder can sit under home and
        // would otherwise pass.
        if (IsInsideAppDataRoot(full)) return new PathValidationResult.Denied("app data folder");
        return AllowedRoots().Any(root => IsUnder(full, root))
            ? new PathValidationResult.Allowed(full)
            : new PathValidationResult.Denied("outside allowed folders");
    }

    /// <summary>허용이면 정규화 경로, 아니면 <see cref="UnauthorizedAccessException"/>.</summary>
    public static string ValidateOrThrow(string? rawPath, string nodeId) => Validate(rawPath) switch
    {
        PathValidationResult.Allowed a => a.NormalizedPath,
        PathValidationResult.Denied d => throw new UnauthorizedAccessException($"Path denied for node {nodeId}: {d.Reason}"),
        _ => throw new UnauthorizedAccessException($"Path denied for node {nodeId}"),
    };

    /// <summary>경로가 허용 루트 폴더 그 자체인지(루트는 옮기거나 지우지 않는다).</summary>
    public static bool IsAllowedRoot(string path)
    {
        try
        {
            var full = Normalize(path);
            // Only an exact match counts; a folder below a root returns false.
            return AllowedRoots().Any(root => string.Equals(full, root, PathComparison));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>경로가 앱 데이터 폴더 안인지.</summary>
    public static bool IsInsideAppDataRoot(string path)
    {
        try
        {
            // A path that fails to normalize counts as not inside the app data root.
            return IsUnder(Normalize(path), Normalize(AppDataFolder.Root));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// 폴더 아래에 이름 하나를 붙인다. 이름은 파일 이름 부분만 쓰고 <paramref name="maxNameLength"/> 로 자른다;
    /// 비었거나 폴더를 벗어나면 null.
    /// </summary>
    public static string? SafeJoin(string directory, string? name, int maxNameLength)
    {
        // Both separators are treated as '/' and only the last segment is kept, so "..\x/y.txt"
        // becomes "y.txt".
        var leaf = Path.GetFileName((name ?? string.Empty).Replace('\\', '/').Split('/').Last()).Trim();
        foreach (var c in Path.GetInvalidFileNameChars()) leaf = leaf.Replace(c, '_');
        // An empty name, ".", or ".." (which would stay at or climb out of the folder) is refused.
        if (leaf.Length == 0 || leaf is "." or "..") return null;
        if (leaf.Length > maxNameLength)
        {
            var ext = Path.GetExtension(leaf);
            // The extension is kept when it is shorter than the limit. For example,
            // "report-final.pdf" with a limit of 10 keeps 10 − 4 = 6 characters, giving
            // "report.pdf".
            leaf = ext.Length < maxNameLength ? leaf[..(maxNameLength - ext.Length)] + ext : leaf[..maxNameLength];
        }
        var dir = Normalize(directory);
        var joined = Path.GetFullPath(Path.Combine(dir, leaf));
        // The joined path must lie strictly below the folder; a name that resolves to the folder
        // itself gives null.
        return IsUnder(joined, dir) && !string.Equals(joined, dir, PathComparison) ? joined : null;
    }
}
