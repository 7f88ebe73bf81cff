using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Lanrera.Windows.WorkflowEngine.Core;

public static class DirectoryListTool
{
    /// <summary>폴더 항목 이름 목록.</summary>
    /// <param name="path">폴더 경로</param>
    /// <param name="includeHidden">점(.) 숨김 항목 포함 여부</param>
    /// <returns>항목 이름 배열. 파일 시스템이 아닌 경로 등 열기 실패 시 빈 배열.</returns>
    public static IReadOnlyList<string> List(string path, bool includeHidden = false)
    {
        string[] entries;
        // Any exception, including a missing folder or denied access, returns an empty list, so
        // "empty folder" and "unreadable" look the same.
        try { entries = Directory.GetFileSystemEntries(path); }
        catch { return []; }   // 파일 시스템이 아닌 경로 — 안전하게 빈 값.

        // GetFileName returns only the name. Entries that yield an empty name are dropped.
        var names = entries.Select(Path.GetFileName).Where(n => !string.IsNullOrEmpty(n)).Cast<string>();
        return includeHidden
            ? names.ToList()
            : names.Where(n => !n.StartsWith(".", System.StringComparison.Ordinal)).ToList();
    }
}
