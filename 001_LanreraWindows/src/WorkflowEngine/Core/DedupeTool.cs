using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>일정 실행 중복 가드(레거시 ScheduleDedupeKey 부활) — 파일명 슬러그 하나로 만들던 가드를 셀 전수 비교로 교체.</summary>
public static class DedupeTool
{
    /// <summary>일정 실행 중복 키 — 부분 문자열을 ':' 로 이어 만든 16진 해시.</summary>
    public static string Key(IEnumerable<string> parts)
    {
        // Because parts are joined with ':', the inputs ["a:b"] and ["a","b"] produce the same
        // key.
        var combined = string.Join(":", parts);
        // Djb2 Hash (fast and simple, no crypto overhead)
        ulong hash = 5381;
        foreach (var b in Encoding.UTF8.GetBytes(combined))
        {
            // This computes hash*33 + byte. The ulong wraps around on overflow, so long inputs
            // still produce a value. For example, "a" (97) gives 5381*33+97 = 177670 = "2b606".
            hash = ((hash << 5) + hash) + b;
        }
        // The hex output has no padding, so keys differ in length. Compare them as strings only.
        return hash.ToString("x");
    }

    /// <summary>중복 판정 - 키얼값 행 중 하나의 채운 셀이 전부 기록 행과 문자열 일치. 키얼값 행 없으면/빈 셀은 건조.</summary>
    public static bool IsDuplicate(
        IReadOnlyDictionary<string, string> newCells,
        IEnumerable<IReadOnlyDictionary<string, string>> existingRows)
    {
        // Empty new cells are not compared. An all-empty record never counts as a duplicate.
        var nonEmpty = newCells.Where(kv => !string.IsNullOrEmpty(kv.Value)).ToList();
        if (nonEmpty.Count == 0) return false;
        // A row missing a column reads as an empty string through Cell, so it can never match a
        // non-empty value.
        return existingRows.Any(row => nonEmpty.All(kv => Cell(row, kv.Key) == kv.Value));
    }

    /// <summary>키얼값 오버로드 — (Outlook 이벤트 ID 같은) 새 레코드에 새로 채워진 비교 컬럼.</summary>
    public static bool IsDuplicate(
        IReadOnlyDictionary<string, string> newCells,
        IEnumerable<IReadOnlyDictionary<string, string>> existingRows,
        string keyColumnId)
    {
        // When the key column has a value, only that column decides the result and all other cells
        // are ignored.
        if (keyColumnId != null && newCells.TryGetValue(keyColumnId, out var keyValue) && !string.IsNullOrEmpty(keyValue))
            return existingRows.Any(row => Cell(row, keyColumnId) == keyValue);

        return IsDuplicate(newCells, existingRows);
    }

    /// <summary>제외 오버로드 — 중복키 셀은 기록 떠에 없으므로비교에서 명시 제외.</summary>
    public static bool IsDuplicate(
        IReadOnlyDictionary<string, string> newCells,
        IEnumerable<IReadOnlyDictionary<string, string>> existingRows,
        IReadOnlySet<string> excludingColumnIds)
    {
        // Excluded columns are skipped even when they are filled, so they cannot make a row look
        // different.
        var cells = newCells.Where(kv => !string.IsNullOrEmpty(kv.Value) && !excludingColumnIds.Contains(kv.Key)).ToList();
        if (cells.Count == 0) return false;
        return existingRows.Any(row => cells.All(kv => Cell(row, kv.Key) == kv.Value));
    }

    /// <summary>셸 계정과 무관한 기록 조회 - 없으면 빈 문자열. null 값은 빈 문자열로 찌름.</summary>
    public static string Cell(IReadOnlyDictionary<string, string>? row, string key)
        => row is null || !row.TryGetValue(key, out var v) ? string.Empty : v ?? string.Empty;

    /// <summary>기록 행의 아무 매칭을 끄면서 중요 키 포함변임 유지 유지.</summary>
    public static bool NonEmptyCellsMatch(IReadOnlyDictionary<string, string> newCells, IReadOnlyDictionary<string, string> rowCells)
    {
        var nonEmpty = newCells.Where(kv => !string.IsNullOrEmpty(kv.Value)).ToList();
        if (nonEmpty.Count == 0) return false;
        return nonEmpty.All(kv => Cell(rowCells, kv.Key) == kv.Value);
    }
}
