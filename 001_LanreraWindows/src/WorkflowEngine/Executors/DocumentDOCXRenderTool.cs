/*
 * Converts markdown text into a minimal .docx byte array. Each line becomes one paragraph XML
 * fragment, built by Paragraph, and the result is placed in a three-part zip package: content
 * types, root relationships and document.xml. Entry writes each part.
 */
using System.IO.Compression;
using System.Security;
using System.Text;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>
/// 마크다운 문서를 Word(.docx) 꾸러미로 만든다 — 단락만 담은 최소 OOXML. 제목은 굵은 큰 글씨, '#' 머리글은
/// 굵게(단계별 크기), '-'/'*' 목록은 글머리표, '**굵게**'는 굵은 글자로 옮긴다. 표·그림은 글로 남긴다.
/// </summary>
public static class DocumentDOCXRenderTool
{
    public static byte[] Render(string markdownContent, string title)
    {
        var body = new StringBuilder();
        // 36 half-points is 18pt. A blank title adds no paragraph.
        if (!string.IsNullOrWhiteSpace(title)) Paragraph(body, title.Trim(), 36, true);
        foreach (var raw in (markdownContent ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.TrimEnd();
            // Heading level is the count of leading '#' characters, and it must be 1–6 and
            // followed by a space. "## Plan" becomes a 14pt heading (28 half-points); "#Plan"
            // stays plain text. Levels 4–6 share 24.
            var level = line.TakeWhile(c => c == '#').Count();
            if (level is > 0 and <= 6 && line.Length > level && line[level] == ' ')
                Paragraph(body, line[(level + 1)..].Trim(), level switch { 1 => 32, 2 => 28, 3 => 26, _ => 24 }, true);
            else if (line.TrimStart().StartsWith("- ", StringComparison.Ordinal) || line.TrimStart().StartsWith("* ", StringComparison.Ordinal))
                Paragraph(body, "• " + line.TrimStart()[2..], null, false);
            else
                Paragraph(body, line, null, false);
        }

        using var ms = new MemoryStream();
        // leaveOpen keeps the stream usable after the zip is disposed. Disposing the zip writes
        // its central directory, so ToArray must come after this block.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            Entry(zip, "[Content_Types].xml",
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/>" +
                "</Types>");
            Entry(zip, "_rels/.rels",
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/>" +
                "</Relationships>");
            Entry(zip, "word/document.xml",
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>" +
                body + "</w:body></w:document>");
        }
        return ms.ToArray();
    }

    /// <summary>한 단락. '**…**' 구간은 굵은 글자 조각으로 나눈다.</summary>
    private static void Paragraph(StringBuilder body, string text, int? halfPoints, bool bold)
    {
        body.Append("<w:p>");
        // Odd-index pieces lie between markers. "a **b** c" gives ["a ","b"," c"], and index 1 is
        // bold. An unmatched "**" makes the remaining text bold.
        var parts = text.Split("**");
        for (var i = 0; i < parts.Length; i++)
        {
            // Empty pieces add no run, so a blank line yields an empty paragraph.
            if (parts[i].Length == 0) continue;
            var runBold = bold || i % 2 == 1;
            body.Append("<w:r>");
            if (runBold || halfPoints is not null)
            {
                body.Append("<w:rPr>");
                if (runBold) body.Append("<w:b/>");
                if (halfPoints is { } size) body.Append("<w:sz w:val=\"").Append(size).Append("\"/>");
                body.Append("</w:rPr>");
            }
            // Escaping keeps <, &, quotes and the like from breaking the XML; "preserve" keeps
            // leading and trailing spaces.
            body.Append("<w:t xml:space=\"preserve\">").Append(SecurityElement.Escape(parts[i])).Append("</w:t></w:r>");
        }
        body.Append("</w:p>");
    }

    private static void Entry(ZipArchive zip, string name, string xml)
    {
        // The encoding is UTF-8 without a BOM, matching the declared encoding of each part.
        using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
        writer.Write(xml);
    }
}
