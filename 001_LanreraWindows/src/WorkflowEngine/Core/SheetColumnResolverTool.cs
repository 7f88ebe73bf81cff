using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 순수 시트 컬럼 리졸버 — <see cref="DataSheetColumn"/> 스냅샷을 입력으로 받아
/// 저장된 매핑을 현재 컬럼 id/이름에 맞춘다 (이름 기반 리졸브).
/// </summary>
/// <remarks>
/// <para>
/// 워크플로 카드의 행 값은 시트 컬럼 <c>Id</c> 키로 저장된다. 마지막 실행에 캡처된 컬럼
/// 스냅샷을 그대로 들고 있으면 시트 스키마가 바뀌었을 때 Id가 불일치해 값이 조용히 누락된다.
/// 본 툴은 현재 컬럼 목록으로 저장된 매핑/카드 셀을 이름 기반으로 재해석하게 한다.
/// </para>
/// <para>
/// 셀 키 변환 규칙: 컬럼 Id를 이미 아는 키는 그대로 두고, 아닌 키는 현재 컬럼 <c>Name</c>으로
/// 대조해 재매핑한다. 어느 현재 컬럼에도 속하지 않는 키는 미사용(Unknown)으로 보고한다
/// (워크플로 전용 키로 보존해야 하므로 삭제하지 않는다). Path/url 컬럼은 Type=Url
/// 인 컬럼 또는 이름에 "url"/"링크"/"주소"/"link"가 포함된 첫 컬럼으로 판정한다.
/// </para>
/// </remarks>
public static class SheetColumnResolverTool
{
    /// <summary>
    /// 셀 키 → 정규화 결과. <see cref="Cells"/>는 현재 컬럼 Id 키와 통과(워크플로 전용) 키로 구성된다.
    /// <see cref="Remapped"/>는 재매핑된 키(원본→새 Id), <see cref="Unknown"/>은 어느 현재 컬럼에도
    /// 속하지 않으나 보존할 키의 정렬된 목록이다.
    /// </summary>
    public sealed class CellKeyNormalization
    {
        public Dictionary<string, string> Cells { get; init; } = new(StringComparer.Ordinal);

        public Dictionary<string, string> Remapped { get; init; } = new(StringComparer.Ordinal);

        public List<string> Unknown { get; init; } = [];
    }

    /// <summary>이름 기반 매핑 해석 결과 — 현재 컬럼에 속하지 않은 매핑 항목.</summary>
    public sealed record Unmatched(string ColumnId, string ColumnName);

    /// <summary>
    /// 이름 기반 매핑 해석 결과. <see cref="Cells"/>는 해석된 셀을 담으며,
    /// <see cref="Unmatched"/>는 컬럼에 속하지 않아 누락된 매핑(호출자가 로깅/집계한다).
    /// </summary>
    public sealed class Result
    {
        public Dictionary<string, string> Cells { get; init; } = new(StringComparer.Ordinal);

        public List<Unmatched> Unmatched { get; init; } = [];
    }

    /// <summary>
    /// 컬럼의 <c>Name → Id</c> 인덱스를 만든다 (이름이 겹치면 뒤의 컬럼이 이긴다).
    /// </summary>
    public static Dictionary<string, string> NameToIdIndex(IReadOnlyList<DataSheetColumn>? columns)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        if (columns is null) return map;
        foreach (var c in columns)
            map[c.Name] = c.Id;
        return map;
    }

    /// <summary>
    /// 셀 키를 현재 컬럼 스냅샷으로 정규화한다. 현재 컬럼 Id인 키는 그대로 두고, 아닌 키는
    /// 컬럼 이름(Ordinal 일치 → <see cref="NormalizedNameKey"/> 일치 순)으로 현재 Id를 찾아 값을 옮긴다.
    /// 대상 Id가 이미 채워져 있거나 어느 현재 컬럼에도 속하지 않는 키는 원래 키로 보존하고
    /// <see cref="CellKeyNormalization.Unknown"/>으로 보고한다.
    /// </summary>
    public static CellKeyNormalization NormalizeCellKeys(
        IReadOnlyDictionary<string, string>? cells,
        IReadOnlyList<DataSheetColumn>? columns)
    {
        var normalized = new Dictionary<string, string>(StringComparer.Ordinal);
        var remapped = new Dictionary<string, string>(StringComparer.Ordinal);
        var unknown = new List<string>();

        // With no cells or no columns there is nothing to match against, so every key passes
        // through unchanged and nothing is reported.
        if (cells is null || cells.Count == 0 || columns is null || columns.Count == 0)
        {
            if (cells is not null)
                foreach (var kv in cells)
                    normalized[kv.Key] = kv.Value;
            return new CellKeyNormalization { Cells = normalized, Remapped = remapped, Unknown = unknown };
        }

        var validIds = new HashSet<string>(columns.Select(c => c.Id), StringComparer.Ordinal);
        var byName = NameToIdIndex(columns);
        var byNormalizedName = NormalizedNameToIdIndex(columns);

        // Keys that are already current ids are copied first, so a renamed key can never take a
        // slot that an existing id key owns. Without this pass, iteration order would decide which
        // value wins.
        foreach (var kv in cells)
            if (validIds.Contains(kv.Key))
                normalized[kv.Key] = kv.Value;

        foreach (var kv in cells)
        {
            if (validIds.Contains(kv.Key))
                continue;

            string? newId = null;
            // An exact name match is tried before the trimmed, lower-cased one. For example, with
            // columns "Title" and " title ", the key " title " maps to the second column and not
            // to "Title".
            if (byName.TryGetValue(kv.Key, out var byNameExact))
                newId = byNameExact;
            else if (byNormalizedName.TryGetValue(NormalizedNameKey(kv.Key), out var byNameNormalized))
                newId = byNameNormalized;

            // If the target id is already filled, by a real id key or an earlier remap, the value
            // stays under its original key and is reported as Unknown. The value is kept, never
            // dropped.
            if (newId is not null && !normalized.ContainsKey(newId))
            {
                normalized[newId] = kv.Value;
                remapped[kv.Key] = newId;
                continue;
            }

            normalized[kv.Key] = kv.Value;
            unknown.Add(kv.Key);
        }

        // Unknown is sorted with an ordinal comparison so the report does not depend on dictionary
        // order.
        unknown.Sort(StringComparer.Ordinal);

        return new CellKeyNormalization { Cells = normalized, Remapped = remapped, Unknown = unknown };
    }

    /// <summary>
    /// 저장된 매핑을 현재 컬럼 <c>Id</c>로 이름 기반 재해석한다 (<see cref="ResolveColumnId"/> 규약).
    /// <paramref name="skipEmptyTemplate"/>가 true면 템플릿이 비어 있는 매핑은 건너뛴다.
    /// <paramref name="passThroughWhenNoColumns"/>가 true이고 컬럼이 없으면 매핑의 ColumnId를 그대로 쓴다.
    /// 컬럼에 속하지 않은 매핑은 <see cref="Result.Unmatched"/>로 보고한다.
    /// </summary>
    public static Result AssembleCellsReportingUnmatched(
        IReadOnlyList<DataSheetFieldMapping> mappings,
        IReadOnlyList<DataSheetColumn>? columns,
        bool skipEmptyTemplate,
        Func<string?, string?> resolve,
        bool passThroughWhenNoColumns = false)
    {
        var cells = new Dictionary<string, string>(StringComparer.Ordinal);
        var unmatched = new List<Unmatched>();
        if (mappings is null)
            return new Result { Cells = cells, Unmatched = unmatched };

        bool noColumns = columns is null || columns.Count == 0;
        foreach (var m in mappings)
        {
            if (m is null) continue;
            if (skipEmptyTemplate && string.IsNullOrWhiteSpace(m.SourceTemplate))
                continue;

            // Only when no columns are known at all, the stored ColumnId is used as the key
            // without checking it.
            if (passThroughWhenNoColumns && noColumns)
            {
                cells[m.ColumnId] = resolve(m.SourceTemplate);
                continue;
            }

            // Here columns is known to be non-null and non-empty, because the earlier branch
            // handles the case with no columns.
            var rid = ResolveColumnId(m, columns!);
            if (rid is null)
            {
                unmatched.Add(new Unmatched(m.ColumnId, m.ColumnName));
                continue; // 컬럼에 없으면 셀을 만들지 않음
            }
            // Two mappings that resolve to the same id overwrite each other, and the later mapping
            // wins.
            cells[rid] = resolve(m.SourceTemplate);
        }

        return new Result { Cells = cells, Unmatched = unmatched };
    }

    /// <summary>
    /// <see cref="AssembleCellsReportingUnmatched"/>의 호환 래퍼 — <see cref="Result.Cells"/>만 반환하며
    /// 미매칭 매핑은 보고하지 않는다.
    /// </summary>
    public static Dictionary<string, string> AssembleCells(
        IReadOnlyList<DataSheetFieldMapping> mappings,
        IReadOnlyList<DataSheetColumn>? columns,
        bool skipEmptyTemplate,
        Func<string?, string?> resolve,
        bool passThroughWhenNoColumns = false)
        => AssembleCellsReportingUnmatched(mappings, columns, skipEmptyTemplate, resolve, passThroughWhenNoColumns).Cells;

    /// <summary>
    /// 이름 또는 <c>Id</c>를 trim한 뒤 소문자로 정규화한 키 (정규화 컬럼명/Id 매칭용).
    /// </summary>
    public static string NormalizedNameKey(string? name) => (name ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>
    /// 컬럼의 <c>Name</c>을 trim한 뒤 소문자로 정규화한 인덱스를 만든다 (정규화 이름 매칭 전용 인덱스).
    /// </summary>
    public static Dictionary<string, string> NormalizedNameToIdIndex(IReadOnlyList<DataSheetColumn>? columns)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        if (columns is null) return map;
        foreach (var c in columns)
            map[NormalizedNameKey(c.Name)] = c.Id;
        return map;
    }

    /// <summary>
    /// URL/경로 컬럼을 판정한다 — <c>Type == Url</c>인 첫 컬럼, 없으면 이름에
    /// "url"/"링크"/"주소"/"link"가 포함된 첫 컬럼. 해당 컬럼이 없으면 null.
    /// </summary>
    public static string? UrlKeyColumnId(IReadOnlyList<DataSheetColumn>? columns)
    {
        if (columns is null) return null;
        // A column typed Url always wins over a column that only has a url-like name, even if the
        // named column comes first.
        var col = columns.FirstOrDefault(c => c.Type == DataSheetColumnType.Url)
                  ?? columns.FirstOrDefault(c =>
                  {
                      var n = c.Name.ToLowerInvariant();
                      return n.Contains("url") || n.Contains("link") || n.Contains("주소") || n.Contains("링크");
                  });
        return col?.Id;
    }

    /// <summary>
    /// 매핑을 현재 컬럼 <c>Id</c>로 리졸브한다 — 매핑 ColumnId가 현재 컬럼에 그대로 있으면 그대로,
    /// 아니면 ColumnName(정확 → 정규화), 그다음 ColumnId를 이름으로 보아(정확 → 정규화) 찾는다.
    /// 컬럼에 속하지 않으면 null (호출자가 해당 매핑을 건너뛰도록).
    /// </summary>
    public static string? ResolveColumnId(DataSheetFieldMapping mapping, IReadOnlyList<DataSheetColumn>? columns)
    {
        if (mapping is null || columns is null) return null;
        // The order is id, then ColumnName, then ColumnId treated as a name. This lets a mapping
        // whose id was saved as a column name still resolve after ids are assigned.
        var validIds = new HashSet<string>(columns.Select(c => c.Id), StringComparer.Ordinal);

        // ① exact Id match
        if (!string.IsNullOrEmpty(mapping.ColumnId) && validIds.Contains(mapping.ColumnId!))
            return mapping.ColumnId;

        // ② 이름 매칭: Ordinal exact → 정규화(trim + 소문자) exact
        var byName = NameToIdIndex(columns);
        var byNormalizedName = NormalizedNameToIdIndex(columns);
        // An empty ColumnName skips the name lookups, so an empty string can never match a column
        // with an empty name.
        if (!string.IsNullOrEmpty(mapping.ColumnName))
        {
            if (byName.TryGetValue(mapping.ColumnName!, out var exactByName))
                return exactByName;
            if (byNormalizedName.TryGetValue(NormalizedNameKey(mapping.ColumnName), out var normByName))
                return normByName;
        }
        if (!string.IsNullOrEmpty(mapping.ColumnId))
        {
            if (byName.TryGetValue(mapping.ColumnId!, out var exactById))
                return exactById;
            if (byNormalizedName.TryGetValue(NormalizedNameKey(mapping.ColumnId), out var normById))
                return normById;
        }
        return null;
    }
}
