/*
 * Turns an insight document and its sections into HTML, through the renderer, or into indented
 * JSON. The HTML can be copied to the clipboard. Either format can be written to the user's
 * Downloads folder. Save builds a file name from the title, picks a path that does not overwrite
 * an existing file, writes UTF-8 without a byte-order mark, and reveals the file. IO and access
 * errors make it return null. SaveHtml shows a failure notice in that case; SaveJson just returns
 * null.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Models.Insights;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Views.Insights;

/// <summary>
/// 인사이트 문서 내보내기 — HTML(<see cref="InsightHtmlRenderer"/>)을 클립보드로 복사하거나, HTML·JSON 파일로
/// 다운로드(Downloads) 폴더에 저장하고 파일 창에서 보여 준다. 이름이 겹치면 `이름 (2)`로 비켜 둔다.
/// </summary>
public static class InsightExporter
{
    public static string RenderHtml(InsightDocument document, IReadOnlyList<InsightSection> sections)
        => InsightHtmlRenderer.Render(document, sections);

    public static void CopyHtmlToClipboard(InsightDocument document, IReadOnlyList<InsightSection> sections)
    {
        UserShell.CopyHtml(RenderHtml(document, sections));
        Log.Information("[InsightExporter] HTML 복사 sections={Count}", sections.Count);
    }

    /// <summary>HTML 파일로 저장한다. 저장한 경로, 실패면 null(실패 안내를 띄운다).</summary>
    public static string? SaveHtml(InsightDocument document, IReadOnlyList<InsightSection> sections)
    {
        var path = Save(document, "html", RenderHtml(document, sections));
        // Only the HTML path shows the failure notice here; SaveJson leaves that to its caller.
        if (path is null) ExportNotice.SaveFailed();
        return path;
    }

    /// <summary>JSON 파일로 저장한다 — 문서 정보와 섹션 데이터. 저장한 경로, 실패면 null.</summary>
    public static string? SaveJson(InsightDocument document, IReadOnlyList<InsightSection> sections)
        => Save(document, "json", ToJson(document, sections));

    internal static string ToJson(InsightDocument document, IReadOnlyList<InsightSection> sections)
    {
        // Document fields are copied as they are; only Id is turned into a string.
        var root = new JsonObject
        {
            ["id"] = document.Id.ToString(),
            ["title"] = document.Title,
            ["accountEmail"] = document.AccountEmail,
            ["periodType"] = document.PeriodType,
            ["periodStart"] = document.PeriodStart,
            ["periodEnd"] = document.PeriodEnd,
            ["generatedAt"] = document.GeneratedAt,
        };
        var list = new JsonArray();
        // Sections are written sorted by Order, whatever order they arrive in. An empty or null
        // DataJson gives "data": null.
        foreach (var section in sections.OrderBy(s => s.Order))
        {
            JsonNode? data = null;
            // Valid JSON is embedded as structured data; unparsable text is kept as a plain JSON
            // string value.
            if (!string.IsNullOrEmpty(section.DataJson))
            {
                // 읽지 못하는 데이터는 글 그대로 둔다 — 내보내기가 자료를 버리지 않는다.
                try { data = JsonNode.Parse(section.DataJson); }
                catch (JsonException) { data = JsonValue.Create(section.DataJson); }
            }
            list.Add(new JsonObject
            {
                ["sectionType"] = section.SectionType,
                ["order"] = section.Order,
                ["data"] = data,
            });
        }
        root["sections"] = list;
        // Indented output keeps the exported file readable by hand.
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    internal static string FileNameFor(InsightDocument document, string extension)
    {
        // A blank or whitespace-only title falls back to "insight".
        var title = string.IsNullOrWhiteSpace(document.Title) ? "insight" : document.Title!;
        // Each invalid file-name character becomes "_"; for example, "Q1: sales/plan" becomes "Q1_
        // sales_plan".
        var safe = string.Join("_", title.Split(Path.GetInvalidFileNameChars()));
        if (string.IsNullOrWhiteSpace(safe)) safe = "insight";
        return safe + "." + extension;
    }

    private static string? Save(InsightDocument document, string extension, string content)
    {
        try
        {
            // Downloads is built from the user profile path, and CreateDirectory does nothing if
            // the folder already exists.
            var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            Directory.CreateDirectory(downloads);
            var path = AttachmentPreviewViewModel.NonCollidingPath(downloads, FileNameFor(document, extension));
            // Encoding without a byte-order mark writes plain UTF-8 bytes.
            File.WriteAllText(path, content, new UTF8Encoding(false));
            Log.Information("[InsightExporter] {Ext} 저장 path={Path}", extension, LogPrivacy.ShapePath(path));
            UserShell.RevealInFileManager(path);
            return path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors become null; any other exception reaches the caller.
            Log.Warning("[InsightExporter] {Ext} 저장 실패 kind={Kind}", extension, ex.GetType().Name);
            return null;
        }
    }
}
