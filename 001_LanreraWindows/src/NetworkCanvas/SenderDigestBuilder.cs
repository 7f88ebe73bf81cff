using System.Net;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace Lanrera.Windows.NetworkCanvas;

/// <summary>
/// 메일 본문을 격자용 줄로 다듬고, 한 발신 주소의 메일들에서 대표 제목·본문 줄과 바닥글 신원을 뽑는다.
/// </summary>
public static class SenderDigestBuilder
{
    /// <summary>한 메일에서 쓰는 본문 줄 수 기본값.</summary>
    private const int DefaultMaxLines = 40;

    /// <summary>한 줄의 최대 길이.</summary>
    private const int MaxLineLength = 200;

    /// <summary>대표로 싣는 제목·본문 줄 수.</summary>
    private const int DigestItems = 6;

    private static readonly Regex Spaces = new(@"\s+", RegexOptions.Compiled);

    /// <summary>회사 표기 — 바닥글 신원 줄을 알아본다.</summary>
    private static readonly Regex EntityMark = new(
        @"(주식회사|\(주\)|㈜|유한회사|Inc\.?|Ltd\.?|LLC|Corp\.?|Corporation|GmbH|Co\.,|©|Copyright)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>주소 표기 — 바닥글 주소 줄.</summary>
    private static readonly Regex AddressMark = new(
        @"(주소\s*[:：]|Address\s*:|\d+\s*(로|길)\s|\b(Street|St\.|Avenue|Ave\.|Road|Suite)\b)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// 본문을 줄로 — 텍스트가 없으면 HTML에서 글자만 꺼낸다. 빈 줄·인용 줄(&gt;)은 빼고,
    /// 공백을 하나로 줄이고, 줄마다 200자까지, 앞에서 maxLines줄(기본 40).
    /// </summary>
    public static IReadOnlyList<string> Lines(string? text, string? html = null, int? maxLines = null)
    {
        var source = !string.IsNullOrWhiteSpace(text) ? text! : HtmlToText(html);
        if (string.IsNullOrWhiteSpace(source)) return Array.Empty<string>();

        var limit = maxLines ?? DefaultMaxLines;
        var result = new List<string>();
        foreach (var raw in source.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            var line = Spaces.Replace(raw, " ").Trim();
            if (line.Length == 0 || line.StartsWith('>')) continue;
            result.Add(line.Length > MaxLineLength ? line[..MaxLineLength] : line);
            if (result.Count >= limit) break;
        }
        return result;
    }

    /// <summary>
    /// 한 주소의 메일들 요약 — 많이 나온 제목과 본문 줄(바닥글 제외), 바닥글의 회사·주소 줄.
    /// </summary>
    public static SenderDigest Digest(IReadOnlyList<SenderMail> mails)
    {
        var subjects = mails
            .Select(m => (m.Subject ?? string.Empty).Trim())
            .Where(s => s.Length > 0)
            .GroupBy(s => s, StringComparer.Ordinal)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => g.Key)
            .Take(DigestItems)
            .ToList();

        string? entity = null;
        string? address = null;
        var content = new Dictionary<string, int>(StringComparer.Ordinal);
        var order = new List<string>();
        foreach (var mail in mails)
        {
            foreach (var line in mail.Lines ?? Array.Empty<string>())
            {
                if (EntityMark.IsMatch(line))
                {
                    entity ??= line;
                    continue;
                }
                if (AddressMark.IsMatch(line))
                {
                    address ??= line;
                    continue;
                }
                if (!content.TryGetValue(line, out var n)) order.Add(line);
                content[line] = n + 1;
            }
        }

        var lines = order
            .Select((l, i) => (Line: l, Index: i))
            .OrderByDescending(x => content[x.Line])
            .ThenBy(x => x.Index)
            .Select(x => x.Line)
            .Take(DigestItems)
            .ToList();
        return new SenderDigest(entity, address, lines, subjects);
    }

    private static string HtmlToText(string? html)
    {
        if (string.IsNullOrWhiteSpace(html)) return string.Empty;
        var doc = new HtmlDocument();
        doc.LoadHtml(html);
        foreach (var node in doc.DocumentNode.SelectNodes("//script|//style")?.ToList() ?? new List<HtmlNode>())
            node.Remove();
        foreach (var node in doc.DocumentNode.SelectNodes("//br|//p|//div|//tr|//li|//h1|//h2|//h3|//h4|//td")?.ToList() ?? new List<HtmlNode>())
            node.AppendChild(doc.CreateTextNode("\n"));
        return WebUtility.HtmlDecode(doc.DocumentNode.InnerText);
    }
}
