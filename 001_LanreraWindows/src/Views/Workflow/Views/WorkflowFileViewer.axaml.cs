using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Store;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows;

namespace Lanrera.Windows.Views.Workflow.Views;

/// <summary>
/// 표 파일 읽기 결과 — 헤더행, 데이터행, 실패 시 통지 문구.
/// </summary>
public sealed record TableFile(
    IReadOnlyList<string> Headers,
    IReadOnlyList<List<string>> Rows,
    string? Error);

/// <summary>
/// 표 파일 읽기 — CSV/XLSX 헤더행+데이터행 파싱.
/// </summary>
public static class WorkflowTableFileReader
{
    /// <summary>
    /// 파일 경로 검증 — null이면 표로 읽을 수 있다, 아니면 표준 문구.
    /// </summary>
    public static string? Probe(string path)
    {
        // Missing files are reported before the extension check, so a nonexistent .txt reports
        // "not found".
        if (!File.Exists(path))
            return WorkflowLocalizer.L("wf.db.fileViewer.notFound", path);
        var ext = Extension(path);
        if (ext is not ("csv" or "xlsx"))
            return WorkflowLocalizer.L("wf.db.fileViewer.unsupportedFormat");
        return null;
    }

    /// <summary>
    /// 표 파일 → 헤더행+데이터행 — CSV는 CSVTableTool, XLSX는 XlsxHelper로 읽는다.
    /// 파싱 실패는 빈 표 + 통지 문구(throw 대신).
    /// </summary>
    public static TableFile Read(string path)
    {
        var ext = Extension(path);
        try
        {
            // Any extension other than "csv" goes to the XLSX reader; callers are expected to
            // Probe first.
            return ext == "csv" ? ReadCsv(path) : ReadXlsx(path);
        }
        catch
        {
            return Failed(ext);
        }
    }

    private static TableFile ReadCsv(string path)
    {
        var text = CSVTableTool.Decode(File.ReadAllBytes(path));
        if (text == null)
            return Failed("csv");
        var (headers, rows) = CSVTableTool.Parse(text);
        // A CSV with no header row is treated as unreadable, not as an empty table.
        if (headers.Count == 0)
            return Failed("csv");
        return new TableFile(headers, StripTypeMetadataRow(rows), null);
    }

    private static TableFile ReadXlsx(string path)
    {
        var grid = XlsxHelper.ReadGrid(path);
        if (grid.Count == 0)
            return Failed("xlsx");
        // The first grid row is the header; an empty grid fails instead of giving an empty table.
        return new TableFile(grid[0], StripTypeMetadataRow(grid.Skip(1).ToList()), null);
    }

    // 타입 메타데이터 행 제거 — 첫 데이터 행이 타입 메타데이터면 뺀다.
    private static List<List<string>> StripTypeMetadataRow(List<List<string>> rows)
    {
        // Only the first data row is checked, and the list passed in is changed in place.
        if (rows.Count > 0 && WorkflowDataSheetStore.IsTypeMetadataRow(rows[0]))
            rows.RemoveAt(0);
        return rows;
    }

    private static TableFile Failed(string ext) => new(
        Array.Empty<string>(),
        Array.Empty<List<string>>(),
        WorkflowLocalizer.L(ext == "csv"
            ? "wf.db.fileViewer.csvReadFailed"
            : "wf.db.fileViewer.xlsxReadFailed"));

    private static string Extension(string path)
    {
        try
        {
            // A path GetExtension cannot handle gives an empty extension, which Probe reports as
            // unsupported.
            return Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        }
        catch
        {
            return string.Empty;
        }
    }
}
