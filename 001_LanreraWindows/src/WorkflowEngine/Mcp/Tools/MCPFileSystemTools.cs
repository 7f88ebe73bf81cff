/*
 * Local file tools that all pass the requested path through the sandbox first. `Resolve` either
 * returns a failure result or hands back the normalized path, and each tool works only on that
 * path. Listing and searching share one entry cap and report whether they truncated. Reading
 * rejects large or binary files and clips long text. Writing refuses to replace an existing file
 * unless asked, and creates missing parent folders.
 */
using System.Text;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

/// <summary>파일 도구의 공통 — 모든 경로는 경로 샌드박스(허용 폴더)를 통과해야 한다.</summary>
internal static class McpFileAccess
{
    /// <summary>
    /// Shared cap: the most entries `list_directory` returns and the upper bound for `find_files`
    /// `max_results`.
    /// </summary>
    internal const int MaxEntries = 200;

    /// <summary>
    /// Returns null on success with `path` set to the normalized path. On any failure it returns
    /// the error, and `path` stays empty.
    /// </summary>
    internal static McpToolResult? Resolve(IMcpServices s, string? raw, out string path)
    {
        path = string.Empty;
        if (string.IsNullOrWhiteSpace(raw)) return McpToolResult.Fail("path is required");
        if (s.PathSandbox is null) return McpToolResult.Fail("File access is unavailable");
        // Validates the sandbox's resolved form of the path, falling back to the raw text when
        // resolving yields null.
        var check = s.PathSandbox.Validate(s.PathSandbox.ResolvedPath(raw) ?? raw);
        if (!check.Allowed) return McpToolResult.Fail($"Path not allowed: {check.DeniedReason}");
        path = check.NormalizedPath;
        return null;
    }
}

/// <summary>list_directory — 폴더 안의 파일·폴더 목록(이름·종류·크기·수정 시각).</summary>
public sealed class MCPListDirectoryTool(IMcpServices s) : McpToolBase
{
    public override string Name => "list_directory";
    public override string Description => "Lists the files and folders in a local directory (within the allowed folders).";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["path"] = new(McpParamType.String, "Directory path (e.g. ~/Documents)", true),
    };

    public override Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        if (McpFileAccess.Resolve(s, McpParams.String(p, "path"), out var dir) is { } fail) return Task.FromResult(fail);
        if (!Directory.Exists(dir)) return Task.FromResult(McpToolResult.Fail($"Directory not found: {dir}"));
        var info = new DirectoryInfo(dir);
        // Directories come before files because false sorts before true. Within each group, names
        // sort case-insensitively.
        var all = info.EnumerateFileSystemInfos().OrderBy(e => e is FileInfo).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
        // Returns at most `MaxEntries` entries, but `count` is the full number found. `size` is
        // null for directories.
        var entries = all.Take(McpFileAccess.MaxEntries).Select(e => new Dictionary<string, object?>
        {
            ["name"] = e.Name,
            ["type"] = e is DirectoryInfo ? "directory" : "file",
            ["size"] = e is FileInfo f ? f.Length : null,
            ["modified"] = e.LastWriteTime.ToString("yyyy-MM-dd HH:mm"),
        }).ToList();
        return Task.FromResult(McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["path"] = dir,
            ["entries"] = entries,
            ["count"] = all.Count,
            ["truncated"] = all.Count > entries.Count,
        }));
    }
}

/// <summary>read_file — 텍스트 파일을 읽는다(1MB 까지, 본문은 앞 50,000자).</summary>
public sealed class MCPReadFileTool(IMcpServices s) : McpToolBase
{
    private const long MaxBytes = 1024 * 1024;
    private const int MaxChars = 50_000;

    public override string Name => "read_file";
    public override string Description => "Reads a local text file (within the allowed folders).";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["path"] = new(McpParamType.String, "File path", true),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        if (McpFileAccess.Resolve(s, McpParams.String(p, "path"), out var path) is { } fail) return fail;
        if (!File.Exists(path)) return McpToolResult.Fail($"File not found: {path}");
        var length = new FileInfo(path).Length;
        // Size is checked before reading, so a file over 1 MB is never loaded.
        if (length > MaxBytes) return McpToolResult.Fail("The file is larger than 1 MB; read_file only reads text files up to 1 MB");
        var bytes = await File.ReadAllBytesAsync(path);
        // A NUL byte in the first 8000 bytes marks the file as binary. `Math.Min` keeps the slice
        // in range for shorter files.
        if (bytes.AsSpan(0, (int)Math.Min(bytes.Length, 8000)).IndexOf((byte)0) >= 0)
            return McpToolResult.Fail("The file is not a text file");
        var text = Encoding.UTF8.GetString(bytes);
        // `truncated` is true only when clipping shortened the decoded text below its full length.
        var content = Utilities.TextClip.Prefix(text, MaxChars) ?? string.Empty;
        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["path"] = path,
            ["content"] = content,
            ["size"] = length,
            ["truncated"] = content.Length < text.Length,
        });
    }
}

/// <summary>write_file — 텍스트를 파일로 쓴다. overwrite 가 없으면 있는 파일은 덮지 않는다.</summary>
public sealed class MCPWriteFileTool(IMcpServices s) : McpToolBase
{
    public override string Name => "write_file";
    public override string Description => "Writes text to a local file (within the allowed folders). Existing files are not overwritten unless overwrite is true.";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Destructive;
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["path"] = new(McpParamType.String, "File path", true),
        ["content"] = new(McpParamType.String, "Text to write", true),
        ["overwrite"] = new(McpParamType.Bool, "Overwrite an existing file (default false)", false),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        if (McpFileAccess.Resolve(s, McpParams.String(p, "path"), out var path) is { } fail) return fail;
        var content = McpParams.String(p, "content");
        if (content is null) return McpToolResult.Fail("content is required");
        var existed = File.Exists(path);
        // Only an explicit true allows replacement; a missing or false `overwrite` refuses an
        // existing file.
        if (existed && McpParams.Bool(p, "overwrite") != true)
            return McpToolResult.Fail($"File already exists: {path}. Pass overwrite=true to replace it.");
        var dir = Path.GetDirectoryName(path);
        // Creates missing parent folders so writing to a new subfolder works.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Written as UTF-8 without a byte order mark, so `bytes_written` below, the UTF-8 byte
        // count of the text, matches the file size.
        await File.WriteAllTextAsync(path, content, new UTF8Encoding(false));
        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["path"] = path,
            ["bytes_written"] = Encoding.UTF8.GetByteCount(content),
            ["overwritten"] = existed,
        });
    }
}

/// <summary>find_files — 폴더 아래(하위 포함)에서 이름 패턴에 맞는 파일을 찾는다.</summary>
public sealed class MCPFindFilesTool(IMcpServices s) : McpToolBase
{
    public override string Name => "find_files";
    public override string Description => "Finds files by name pattern (e.g. *.pdf, *report*) under a directory, including subfolders.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["path"] = new(McpParamType.String, "Directory to search", true),
        ["pattern"] = new(McpParamType.String, "File name pattern with * and ? (default *)", false),
        ["max_results"] = new(McpParamType.Int, "Maximum results (default 50, max 200)", false),
    };

    public override Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        if (McpFileAccess.Resolve(s, McpParams.String(p, "path"), out var dir) is { } fail) return Task.FromResult(fail);
        if (!Directory.Exists(dir)) return Task.FromResult(McpToolResult.Fail($"Directory not found: {dir}"));
        var pattern = McpParams.String(p, "pattern");
        if (string.IsNullOrWhiteSpace(pattern)) pattern = "*";
        // Missing means 50, and values are clamped to 1–200. For example, 0 becomes 1 and 500
        // becomes 200.
        var max = Math.Clamp(McpParams.Int(p, "max_results") ?? 50, 1, McpFileAccess.MaxEntries);
        // Searches subfolders, skips folders it cannot open instead of failing, and matches names
        // case-insensitively.
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MatchCasing = MatchCasing.CaseInsensitive };
        // Taking one more than `max` shows whether more files exist without walking the whole
        // tree. With `max` 50 and 51 found, 50 are returned and `truncated` is true.
        var files = Directory.EnumerateFiles(dir, pattern.Trim(), options).Take(max + 1).ToList();
        var matches = files.Take(max).Select(f =>
        {
            var fi = new FileInfo(f);
            return new Dictionary<string, object?>
            {
                ["path"] = f,
                ["name"] = fi.Name,
                ["size"] = fi.Length,
                ["modified"] = fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm"),
            };
        }).ToList();
        return Task.FromResult(McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["path"] = dir,
            ["pattern"] = pattern,
            ["files"] = matches,
            ["count"] = matches.Count,
            ["truncated"] = files.Count > max,
        }));
    }
}
