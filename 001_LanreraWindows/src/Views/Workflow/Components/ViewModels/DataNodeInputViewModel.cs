using System.Text.RegularExpressions;

namespace Lanrera.Windows.Views.Workflow.Components.ViewModels;

/// <summary>입력란 위에 덮어 그리는 한 구간: 토큰 배경색·선택·조합 중 여부.</summary>
public readonly record struct DataNodeTextRun(int Start, int Length, string TokenColorHex, bool Selected, bool Composing);

/// <summary>`{{토큰}}` 강조 상자의 폰트 크기와 고정폭 여부.</summary>
public readonly record struct DataNodeTokenFont(double Size, bool Monospace);

/// <summary>
/// DataNodeInput 의 속성 추가 메뉴·검색 필터 + 입력란 `{{타입}}` 색상 토큰 상태 (MVVM — 뷰는 선언적 바인딩만).
/// </summary>
public static class DataNodeInputViewModel
{
    /// <summary>표시명을 알 수 없는 `{{토큰}}` 의 회색 배경.</summary>
    public const string UnknownTokenColorHex = "#8E8E93";

    /// <summary>한 줄 입력란에서 표시명을 모르는 `{{토큰}}` 의 파란 배경.</summary>
    public const string UnknownFieldTokenColorHex = "#007AFF";

    /// <summary>한 줄 입력란에서 `{{토큰}}` 을 강조하는 폰트 크기.</summary>
    public const double FieldTokenFontSize = 10;

    /// <summary>
    /// Reuses the engine's placeholder pattern so the highlighted tokens are exactly the spans the
    /// workflow engine will substitute.
    /// </summary>
    private static Regex TokenPattern => Lanrera.Windows.WorkflowEngine.Core.WorkflowExecutionContext.PlaceholderRegex;

    /// <summary>검색어가 비면 전체, 아니면 표시명·원시값이 검색어를 포함하는 유형만 남긴 카테고리별 그룹.</summary>
    public static IReadOnlyList<DataNodeMenuGroup> Groups(string query)
    {
        // A null query is treated as empty, which keeps every type in the menu.
        var q = query ?? string.Empty;
        var matched = DataNodeType.AllCases.Where(t =>
            q.Length == 0
            || t.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase)
            || t.RawValue.Contains(q, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Groups come out in enum declaration order, and categories with no matching type are
        // dropped, so an empty search result gives an empty list.
        return Enum.GetValues<DataNodeCategory>()
            .Select(c => (category: c, types: matched.Where(t => t.Category == c).ToList()))
            .Where(g => g.types.Count > 0)
            .Select(g => new DataNodeMenuGroup(
                Key: g.category.ToString(),
                Name: DataNodeCategoryMeta.DisplayName(g.category),
                IconName: DataNodeCategoryMeta.IconName(g.category),
                ColorHex: DataNodeCategoryMeta.ColorHex(g.category),
                Items: g.types.Select(t => new DataNodeMenuItem(
                    Key: t.RawValue,
                    Name: t.DisplayName,
                    Description: t.Description,
                    Placeholder: t.Placeholder,
                    ChipText: t.Placeholder.Replace("{{", string.Empty).Replace("}}", string.Empty),
                    IconName: t.IconName,
                    ColorHex: DataNodeCategoryMeta.ColorHex(t.Category))).ToList()))
            .ToList();
    }

    /// <summary>본문의 `{{…}}` 토큰 위치와 배경색. 아는 타입은 카테고리 색, 모르는 토큰은 회색(여러 줄)/파란색(한 줄).</summary>
    /// <param name="singleLine">한 줄 입력란이면 미지의 토큰을 파란색으로 처리.</param>
    public static IReadOnlyList<DataNodeToken> Tokens(string text, bool singleLine = false)
    {
        // Cheap ordinal check that skips running the regex when no token can be present.
        if (string.IsNullOrEmpty(text) || !text.Contains("{{", StringComparison.Ordinal))
        {
            return [];
        }
        return TokenPattern.Matches(text)
            .Select(m => new DataNodeToken(m.Index, m.Length, TokenColorHex(m.Value, singleLine)))
            .ToList();
    }

    /// <summary>토큰 문자열과 같은 플레이스홀더를 가진 타입의 카테고리 색, 없으면 gray(여러 줄)/blue(한 줄).</summary>
    public static string TokenColorHex(string token, bool singleLine = false)
    {
        // The token text must equal a placeholder exactly (ordinal, case-sensitive), or it gets
        // the unknown color.
        var node = DataNodeType.AllCases.FirstOrDefault(t => t.Placeholder == token);
        return (node is null ? null : DataNodeCategoryMeta.ColorHex(node.Category))
            ?? (singleLine ? UnknownFieldTokenColorHex : UnknownTokenColorHex);
    }

    /// <summary>`{{토큰}}` 강조 상자 폰트: 한 줄이면 고정 크기 일반 글꼴, 아니면 입력란보다 1 작은 고정폭 글꼴.</summary>
    public static DataNodeTokenFont TokenFont(double boxFontSize, bool singleLine)
    {
        // The floor of 1 keeps the size positive when the box font is 1 or smaller.
        return singleLine ? new DataNodeTokenFont(FieldTokenFontSize, Monospace: false)
                          : new DataNodeTokenFont(Math.Max(1, boxFontSize - 1), Monospace: true);
    }

    /// <summary>입력란 본문의 `{{토큰}}` 으로 색·선택·조합 런을 계산한다.</summary>
    public static IReadOnlyList<DataNodeTextRun> TextRuns(
        string text, bool singleLine, int caret, string preedit, int selectionStart, int selectionEnd, bool paintSelection)
        => StyledRuns(text, Tokens(text, singleLine).Select(t => (t.Start, t.Length, t.ColorHex)).ToList(),
                      caret, preedit, selectionStart, selectionEnd, paintSelection);

    /// <summary>뷰가 넘긴 토큰 구간으로 런을 계산하는 코어. 조합 중이면 조합 문자열 자리를 끼워 넣고,
    /// 조합이 없을 때만 선택 영역을 칠한다.</summary>
    public static IReadOnlyList<DataNodeTextRun> StyledRuns(
        string text, IReadOnlyList<(int Start, int Length, string ColorHex)> tokens,
        int caret, string preedit, int selectionStart, int selectionEnd, bool paintSelection)
    {
        // With no token spans there is nothing to color, so selection and composition are not
        // painted either.
        if (tokens.Count == 0 || string.IsNullOrEmpty(text))
        {
            return [];
        }

        var length = text.Length;
        caret = Math.Clamp(caret, 0, length);
        var preeditLength = preedit?.Length ?? 0;

        // 조합 중에는 커서에 걸친 토큰을 빼고, 커서 뒤 토큰은 조합 문자열 길이만큼 민다.
        var spans = new List<(int Start, int End, string Color)>();
        foreach (var token in tokens)
        {
            // Drops spans that fall outside the current text, since spans passed in by the view
            // can be out of date.
            if (token.Start < 0 || token.Length <= 0 || token.Start + token.Length > length)
            {
                continue;
            }
            var start = token.Start;
            if (preeditLength > 0)
            {
                // A caret strictly inside a token means the composing text splits it, so it is not
                // highlighted. A caret at the token's start counts as before the token.
                if (caret > token.Start && caret < token.Start + token.Length)
                {
                    continue;
                }
                // Example: a token at 5 with length 6, a caret at 5 and a 2-char preedit gives a
                // span of 7 to 13.
                if (token.Start >= caret)
                {
                    start += preeditLength;
                }
            }
            spans.Add((start, start + token.Length, token.ColorHex));
        }
        if (spans.Count == 0)
        {
            return [];
        }

        var selLo = 0;
        var selHi = 0;
        // Selection is painted only while nothing is being composed, so the two never overlap.
        if (preeditLength == 0 && paintSelection)
        {
            selLo = Math.Clamp(Math.Min(selectionStart, selectionEnd), 0, length);
            selHi = Math.Clamp(Math.Max(selectionStart, selectionEnd), 0, length);
        }

        // The sorted, de-duplicated boundaries split the text into runs. Every run between
        // neighbouring cuts has one uniform style.
        var cuts = new SortedSet<int>();
        foreach (var span in spans)
        {
            cuts.Add(span.Start);
            cuts.Add(span.End);
        }
        if (preeditLength > 0)
        {
            cuts.Add(caret);
            cuts.Add(caret + preeditLength);
        }
        if (selHi > selLo)
        {
            cuts.Add(selLo);
            cuts.Add(selHi);
        }

        var runs = new List<DataNodeTextRun>();
        var previous = -1;
        foreach (var cut in cuts)
        {
            if (previous >= 0 && cut > previous)
            {
                var runStart = previous;
                // With no covering span, the default tuple gives a null color.
                var color = spans.FirstOrDefault(s => s.Start <= runStart && runStart < s.End).Color;
                var sel = runStart >= selLo && runStart < selHi;
                var comp = preeditLength > 0 && runStart >= caret && runStart < caret + preeditLength;
                // Runs with no color, selection or composition are left out, so gaps stay
                // unpainted.
                if (color is not null || sel || comp)
                {
                    runs.Add(new DataNodeTextRun(runStart, cut - runStart, color, sel, comp));
                }
            }
            previous = cut;
        }
        return runs;
    }

    /// <summary>`/단축` 입력 중이면 슬래시 직후부터 커서까지(공백 없는 키워드), 아니면 null.</summary>
    public static string SlashQuery(string text, int slash, int caret)
    {
        text ??= string.Empty;
        if (slash < 0 || slash >= text.Length || text[slash] != '/' || caret <= slash || caret > text.Length)
        {
            return null;
        }
        var query = text.Substring(slash + 1, caret - slash - 1);
        // Any whitespace ends the shortcut, so the menu closes once a space or newline is typed.
        return query.IndexOfAny([' ', '\n', '\r', '\t']) >= 0 ? null : query;
    }

    /// <summary>`/단축` 자리(슬래시~커서)를 플레이스홀더와 뒤 공백으로 바꾼 본문과 새 커서 위치.</summary>
    public static (string Text, int Caret) Insert(string text, int slash, int caret, string placeholder)
    {
        text ??= string.Empty;
        slash = Math.Clamp(slash, 0, text.Length);
        // The caret is kept at or after the slash, so the removed range never has a negative
        // length.
        caret = Math.Clamp(caret, slash, text.Length);
        // Example: "a /da b", slash 2, caret 5, "{{x}}" gives "a {{x}}  b" with the caret at 8.
        var inserted = placeholder + " ";
        return (text.Substring(0, slash) + inserted + text.Substring(caret), slash + inserted.Length);
    }
}
