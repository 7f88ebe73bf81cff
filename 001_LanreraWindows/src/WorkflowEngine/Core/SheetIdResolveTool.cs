namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 가져오기(Import) 단계의 순수 ID/이름 해상 규약을 한곳에 모은 툴.
/// 현재는 시트(sheet) 이름 → 시트 ID 매칭을 담당한다.
/// </summary>
/// <remarks>
/// <para>
/// 본 툴은 <b>해상 완료(<see cref="NameMatch.IsResolved"/>)</b>일 때만 시트 ID를 채운다 —
/// 이름이 중복돼 <b>자동</b>으로 하나가 안 되면 무리하게 채우지 않고 <c>Id=null</c>로 넘기며,
/// <c>Candidates</c>(이름 중복 시 라벨에 " [앞 8자 ID]")를 호출 측이 로그/선택 목록에
/// 노출해 사용자가 선택할 수 있게 한다.
/// </para>
/// </remarks>
public static class SheetIdResolveTool
{
    /// <summary>이름 매칭 결과의 종류(진단·호출 측 로그 분기용).</summary>
    public enum NameMatchKind
    {
        /// <summary>이름 미지정/공백 — 해상하지 않음.</summary>
        NoName,

        /// <summary>Ordinal로 정확히 1건.</summary>
        Exact,

        /// <summary>Ordinal 일치가 2건 이상 — 자동 선택하지 않음(<c>Candidates</c> 제시).</summary>
        AmbiguousExact,

        /// <summary>좌우 공백 trim·소문자 정규화 후 일치 1건.</summary>
        Normalized,

        /// <summary>정규화 이름 일치가 2건 이상 — 자동 선택하지 않음(<c>Candidates</c> 제시).</summary>
        AmbiguousNormalized,

        /// <summary>일치하는 이름 없음.</summary>
        NoMatch,
    }

    /// <summary>
    /// 이름 기반 시트 해상 결과. <see cref="IsResolved"/>(시트 ID까지 얻은 완료 상태)일 때만
    /// 호출 측이 시트 ID를 채운다; 그 외에는 사용자 선택을 위해
    /// <see cref="Candidates"/>를 노출한다.
    /// </summary>
    /// <param name="MatchedCandidate">
    /// 해상이 성공했을 때 조회에 쓰인 이름. 해상 성공 외에는 null.
    /// </param>
    public sealed record NameMatch(
        NameMatchKind Kind,
        string? SheetId,
        string? SheetName,
        IReadOnlyList<string> Candidates,
        string? MatchedCandidate = null)
    {
        /// <summary>시트 ID까지 얻은 해상 완료 여부.</summary>
        public bool IsResolved => !string.IsNullOrEmpty(SheetId);
    }

    /// <summary>후보 중 null/빈 문자열이 아닌 첫 값을 돌려준다(없으면 null).</summary>
    public static string? FirstNonEmpty(IEnumerable<string?> candidates)
    {
        foreach (var candidate in candidates)
        {
            if (!string.IsNullOrEmpty(candidate))
                return candidate;
        }
        return null;
    }

    /// <summary>
    /// 시트 (Id, Name) 목록에서 대상 이름에 해당하는 시트를 찾는다 (순수 함수).
    /// 규약: (1) Ordinal exact, trim 없음 → 2건 이상이면
    /// <see cref="NameMatchKind.AmbiguousExact"/> / 1건이면 <see cref="NameMatchKind.Exact"/> /
    /// (2) 0건이면 trim + 소문자 정규화 키 일치 1건일 때
    /// <see cref="NameMatchKind.Normalized"/>(2건 이상이면 <see cref="NameMatchKind.AmbiguousNormalized"/>) /
    /// (3) 0건이면 <see cref="NameMatchKind.NoMatch"/> (4) <paramref name="name"/>이 null/공백이면
    /// <see cref="NameMatchKind.NoName"/>. 모호한 경우 <see cref="NameMatch.Candidates"/>에는
    /// 일치한 시트들의 " [앞 8자 ID]" 라벨이, 그 외에는 전체 시트 이름이 담긴다.
    /// </summary>
    public static NameMatch MatchByName(string? name, IEnumerable<(string Id, string Name)> sheets)
    {
        // A list input is reused as it is. Any other sequence is copied once, so it is never
        // enumerated more than once.
        IReadOnlyList<(string Id, string Name)> list =
            sheets as IReadOnlyList<(string Id, string Name)> ?? sheets.ToList();
        var candidates = list.Select(s => s.Name).ToList();

        // A name that is only whitespace counts as NoName, so it never falls through to NoMatch.
        if (name is null || NormalizedKey(name).Length == 0)
            return new NameMatch(NameMatchKind.NoName, null, null, candidates);

        // Trailing spaces matter at this step. "Sheet1 " does not match "Sheet1" exactly and can
        // only be found by the normalized step below.
        var exact = list.Where(s => string.Equals(s.Name, name, StringComparison.Ordinal)).ToList();
        if (exact.Count == 1)
            return new NameMatch(NameMatchKind.Exact, exact[0].Id, exact[0].Name, candidates, name);
        // Ambiguous results replace the list of all names with only the matching sheets, labeled
        // by id prefix, because the names alone would look identical.
        if (exact.Count > 1)
            return new NameMatch(NameMatchKind.AmbiguousExact, null, null, exact.Select(Labeled).ToList());

        var key = NormalizedKey(name);
        // This step runs only when no exact match exists. An exact match therefore always beats a
        // normalized one, even if other sheets normalize to the same key.
        var normalized = list.Where(s => NormalizedKey(s.Name) == key).ToList();
        if (normalized.Count == 1)
            return new NameMatch(NameMatchKind.Normalized, normalized[0].Id, normalized[0].Name, candidates, name);
        if (normalized.Count > 1)
            return new NameMatch(NameMatchKind.AmbiguousNormalized, null, null, normalized.Select(Labeled).ToList());

        return new NameMatch(NameMatchKind.NoMatch, null, null, candidates);
    }

    /// <summary>
    /// 후보 라벨 — ID가 비어 있지 않으면 이름 + " [앞 8자 ID]", 비어 있으면 이름만.
    /// 동명 시트를 구분해 노출하기 위함이다.
    /// </summary>
    private static string Labeled((string Id, string Name) sheet)
        => string.IsNullOrEmpty(sheet.Id)
            ? sheet.Name
            : $"{sheet.Name} [{(sheet.Id.Length > 8 ? sheet.Id[..8] : sheet.Id)}]";

    /// <summary>후보 리스트를 로그용 문자열로 (앞 <paramref name="limit"/>개만).</summary>
    public static string DescribeCandidates(IEnumerable<string> names, int limit = 20)
    {
        // Blank names are dropped before the limit is applied, so they do not use up slots.
        var listed = names.Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
        if (listed.Count == 0) return string.Empty;

        var head = string.Join(", ", listed.Take(limit));
        // The ellipsis is added only when names were cut off. With exactly limit names, the list
        // is shown with no marker.
        return listed.Count <= limit ? head : $"{head}, …";
    }

    /// <summary>정규화 키: <c>Trim().ToLowerInvariant()</c> (컬럼명/이름 매칭 키와 동일 규약).</summary>
    private static string NormalizedKey(string value) => (value ?? string.Empty).Trim().ToLowerInvariant();
}
