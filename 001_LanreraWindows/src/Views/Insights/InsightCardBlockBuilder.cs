using System.Globalization;
using System.Text.Json;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Models.Insights;

namespace Lanrera.Windows.Views.Insights;

/// <summary>카드 본문의 블록 하나 — 뷰가 블록 종류마다 템플릿을 고른다. <see cref="Top"/> 은 위 여백.</summary>
public abstract record CardBlock
{
    public double Top { get; init; }
}

/// <summary>이름 — 값 한 줄.</summary>
public sealed record RowBlock(string Label, string Value) : CardBlock
{
    public double PadH { get; init; } = 12;
    public double PadLeft { get; init; }
    public double PadV { get; init; } = 4;
}

/// <summary>
/// 섹션의 블록 계획. 알려진 섹션 타입은 카드 뷰 모델이 채운 수치(FromFigures)를 "이름 — 값" 줄로 보여 준다.
/// 타입을 모르는 섹션(새 서버 섹션 등)은 데이터의 맨 위 단일 값들을 "이름 — 값" 줄로 보여 준다.
/// </summary>
public static class InsightCardBlockBuilder
{
    public static IReadOnlyList<CardBlock> Build(InsightSection section, InsightSectionType? type)
    {
        if (type is not null || string.IsNullOrWhiteSpace(section.DataJson)) return Array.Empty<CardBlock>();
        try
        {
            using var doc = JsonDocument.Parse(section.DataJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return Array.Empty<CardBlock>();
            var blocks = new List<CardBlock>();
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                var value = p.Value.ValueKind switch
                {
                    JsonValueKind.Number => p.Value.TryGetInt64(out var n)
                        ? n.ToString("N0", CultureInfo.CurrentCulture)
                        : p.Value.GetDouble().ToString("0.##", CultureInfo.CurrentCulture),
                    JsonValueKind.String => p.Value.GetString(),
                    JsonValueKind.True or JsonValueKind.False => p.Value.GetBoolean().ToString(),
                    _ => null,
                };
                if (string.IsNullOrEmpty(value)) continue;
                blocks.Add(new RowBlock(p.Name, value) { Top = blocks.Count == 0 ? 0 : 2 });
            }
            return blocks;
        }
        catch (JsonException)
        {
            return Array.Empty<CardBlock>();
        }
    }

    /// <summary>
    /// A known section's figures as "name — value" lines: the headline, the big stats, the rows and
    /// the list items, in that order, as the card view model filled them.
    /// </summary>
    public static IReadOnlyList<CardBlock> FromFigures(InsightSectionCardViewModel card)
    {
        var lines = new List<(string Label, string Value)>();
        if (card.Headline is { } headline) lines.Add((card.HeadlineCaption ?? card.Title, headline));
        lines.AddRange(card.BigStats.Select(s => (s.Title, s.Value)));
        lines.AddRange(card.Rows.Select(r => (r.Label, r.Value)));
        lines.AddRange(card.Items.Select(i => (i.Primary, i.Trailing)));
        return lines.Select((l, i) => (CardBlock)new RowBlock(l.Label, l.Value) { Top = i == 0 ? 0 : 2 }).ToList();
    }
}
