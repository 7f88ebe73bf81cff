using System;
using System.Collections.Generic;
using System.IO;
using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 파일 탐색 노드의 대상 폴더 해석 — 특수 폴더(Desktop/Documents/Downloads/Home) 경로와, **경로 제한(WorkflowPathSandbox.Validate)을 통과한** 사용자 지정 폴더만 반환한다.
/// </summary>
public static class FileSearchDirectoryTool
{
    /// <summary>
    /// 지정된 폴더 유형의 절대 경로. Custom 은 빈 문자열(경로를 따르고 하는 쪽이 처리).
    /// </summary>

public static string Path(FileSearchDir dir) => dir switch
    {
        FileSearchDir.Desktop => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        FileSearchDir.Documents => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        FileSearchDir.Downloads => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
        FileSearchDir.Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        FileSearchDir.Custom => string.Empty,
        _ => string.Empty,
    };

    /// <summary>
    /// 파일 탐색 대상 폴더 해석. 각 유형의 특수 폴더 경로; Custom 은 Validate 통과 시 정규화된 사용자 경로. 통과하지 못한 경로와 빈 경로는 제외(경로 제한).
    /// </summary>

public static IReadOnlyList<string> Resolve(IReadOnlyList<FileSearchDir>? dirs, string? customPath)
    {
        var result = new List<string>();
        if (dirs is null) return result;

        foreach (var dir in dirs)
        {
            if (dir == FileSearchDir.Custom)
            {
                // Custom paths go through ResolvedPath and then Validate. Only an Allowed result
                // is added, and its normalised form is used rather than the raw input.
                if (!string.IsNullOrEmpty(customPath)
                    && WorkflowPathSandbox.Validate(WorkflowEngine.Store.WorkflowTemplateStore.ResolvedPath(customPath))
                        is WorkflowPathSandbox.PathValidationResult.Allowed allowed)
                {
                    result.Add(allowed.NormalizedPath);
                }
                // Custom is fully handled above, so it never falls through to Path(), which would
                // return empty anyway.
                continue;
            }

            var path = Path(dir);
            // Unknown folder types yield an empty path and are skipped, so the result holds only
            // usable paths. Duplicate folder types in the input produce duplicate entries.
            if (path.Length > 0){ result.Add(path); }
        }
        return result;
    }
}
