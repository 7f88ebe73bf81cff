using Lanrera.Windows.WorkflowEngine.Mcp;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// The CSV file a read resolves to: Ready with its sandbox-normalized <see cref="Path"/>,
/// NeedSelection with the matching <see cref="Candidates"/>, or NotFound; <see cref="Message"/> says which.
/// </summary>
public sealed record CsvReadTarget(CsvReadTargetKind Kind, string Path, IReadOnlyList<string> Candidates, string Message);

/// <summary>
/// Resolves a CSV path given to a tool inside the path sandbox: an existing file is read as is; a
/// folder, or a name that is not an exact file, is matched against the .csv files there (one match
/// is read, several are offered for selection).
/// </summary>
public static class CsvReadTargetResolveTool
{
    public static CsvReadTarget Resolve(IMcpPathSandbox sandbox, string csvFilePath)
    {
        var check = sandbox.Validate(sandbox.ResolvedPath(csvFilePath) ?? csvFilePath);
        if (!check.Allowed)
            return NotFound("CSV path is not allowed: " + (check.DeniedReason ?? csvFilePath));
        var path = check.NormalizedPath;
        if (File.Exists(path))
            return new CsvReadTarget(CsvReadTargetKind.Ready, path, new[] { path }, "CSV file found: " + path);

        var folder = Directory.Exists(path) ? path : System.IO.Path.GetDirectoryName(path);
        var stem = Directory.Exists(path) ? string.Empty : System.IO.Path.GetFileNameWithoutExtension(path);
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            return NotFound("CSV file not found: " + csvFilePath);

        var candidates = Directory.EnumerateFiles(folder, "*.csv")
            .Where(f => stem.Length == 0 || System.IO.Path.GetFileNameWithoutExtension(f).Contains(stem, StringComparison.OrdinalIgnoreCase))
            .Select(f => sandbox.Validate(f))
            .Where(v => v.Allowed)
            .Select(v => v.NormalizedPath)
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();
        return candidates.Count switch
        {
            0 => NotFound("No CSV file matches: " + csvFilePath),
            1 => new CsvReadTarget(CsvReadTargetKind.Ready, candidates[0], candidates, "CSV file found: " + candidates[0]),
            _ => new CsvReadTarget(CsvReadTargetKind.NeedSelection, string.Empty, candidates,
                $"{candidates.Count} CSV files match \"{csvFilePath}\" — choose one."),
        };
    }

    private static CsvReadTarget NotFound(string message) =>
        new(CsvReadTargetKind.NotFound, string.Empty, Array.Empty<string>(), message);
}
