/*
 * Reads the first row of a linked csv or xlsx file as its column names, and rewrites the header
 * names of a csv file in place. ReadHeaders trims the path and branches on the lowercased
 * extension. A csv file is decoded with CSVTableTool and parsed, and an xlsx file is read as a
 * grid with XlsxHelper. Any failure there becomes an empty list plus a warning.
 * TryRenameCsvHeaders decodes the csv, remembers its detected encoding, swaps the matching names,
 * serializes the table and encodes it back like the original before replacing the file, and
 * reports the outcome as a HeaderRenameResult that RenameCsvHeaders reduces to a bool.
 */
using Lanrera.Windows.WorkflowEngine.Store;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>연결 파일의 헤더(1행) 읽기.
/// <para>csv 는 머리글, xlsx 는 1행.
/// 그 외 형식·파일 없음·읽기 실패는 빈 목록.</para></summary>
public static class LinkedFileHeaderTool
{
    public static List<string> ReadHeaders(string path)
    {
        var p = (path ?? string.Empty).Trim();
        // A blank path or a file that does not exist returns an empty list before any read, so
        // nothing is logged for these cases.
        if (p.Length == 0 || !File.Exists(p)) return new List<string>();
        // The extension is lowercased, so ".CSV" and ".Xlsx" take the same branches as their
        // lowercase forms.
        switch (Path.GetExtension(p).ToLowerInvariant())
        {
            case ".csv":
                try
                {
                    var dec = CSVTableTool.DecodeWithEncoding(File.ReadAllBytes(p));
                    if (dec is null)
                    {
                        Serilog.Log.Warning("[LinkedFileHeader] csv 인코딩 판정 실패 — 빈 헤더로 대체 file={File}", AiObservation.FileTag(p));
                        return new List<string>();
                    }
                    // Parse also returns the data rows, but only the header row is needed here, so
                    // the rows are discarded.
                    var (headers, _) = CSVTableTool.Parse(dec.Value.Text);
                    return headers;
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning("[LinkedFileHeader] csv 헤더 읽기 실패 — 빈 헤더로 대체 file={File} 원인={Kind}",
                        AiObservation.FileTag(p), ex.GetType().Name);
                    return new List<string>();
                }
            case ".xlsx":
                // As in the csv branch, xlsx read errors are caught here and yield an empty list.
                try
                {
                    var grid = XlsxHelper.ReadGrid(p);
                    // A workbook whose grid has no rows yields an empty list rather than an index
                    // error.
                    return grid.Count > 0 ? grid[0] : new List<string>();
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning("[LinkedFileHeader] xlsx 헤더 읽기 실패 — 빈 헤더로 대체 file={File} 원인={Kind}",
                        AiObservation.FileTag(p), ex.GetType().Name);
                    return new List<string>();
                }
            default:
                return new List<string>();
        }
    }

    /// <summary>csv 파일 헤더(첫 행)의 이름을 바꿈.
    /// <para>바꾼 파일은 <see cref="HeaderRenameResult.Renamed"/>, csv 가 아니거나 경로·바꿀 이름이 없으면
    /// <see cref="HeaderRenameResult.NotApplicable"/>(파일은 손대지 않음), 읽기 실패·인코딩 판정 실패는
    /// <see cref="HeaderRenameResult.ReadFailed"/>, 쓰기 실패는 <see cref="HeaderRenameResult.WriteFailed"/>.</para></summary>
    public static HeaderRenameResult TryRenameCsvHeaders(
        string path, IReadOnlyList<(string oldName, string newName)> renames)
    {
        var p = (path ?? string.Empty).Trim();
        // Only these three checks lead to NotApplicable, and the file is never opened for them. A
        // missing file passes this test, and ReadAllBytes then throws, which gives ReadFailed.
        if (renames.Count == 0 || p.Length == 0
            || !string.Equals(Path.GetExtension(p), ".csv", StringComparison.OrdinalIgnoreCase))
        {
            Serilog.Log.Debug("[LinkedFileHeader] 헤더 이름 바꾸기 해당 없음 바꿀 이름 {N}개 경로있음={HasPath} 확장자={Ext}",
                renames.Count, p.Length > 0, p.Length > 0 ? Path.GetExtension(p).ToLowerInvariant() : "-");
            return HeaderRenameResult.NotApplicable;
        }
        (string Text, CSVTableTool.CsvTextEncoding Encoding)? encoding;
        (string Text, CSVTableTool.CsvTextEncoding Encoding) dec;
        try
        {
            encoding = CSVTableTool.DecodeWithEncoding(File.ReadAllBytes(p));
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning("[LinkedFileHeader] 헤더 이름 바꾸기 거절 reason=csv_read_failed — 파일 읽기 실패 file={File} 원인={Kind}",
                AiObservation.FileTag(p), ex.GetType().Name);
            return HeaderRenameResult.ReadFailed;
        }
        // DecodeWithEncoding returns null when it cannot determine the encoding. The pattern
        // unwraps the nullable tuple so that dec holds both the text and the encoding used later
        // for writing.
        if (encoding is { } readEncoding) dec = readEncoding;
        else
        {
            Serilog.Log.Warning("[LinkedFileHeader] 헤더 이름 바꾸기 거절 reason=csv_encoding_unknown — csv 인코딩 판정 실패 file={File}", AiObservation.FileTag(p));
            return HeaderRenameResult.ReadFailed;
        }
        var (headers, rows) = CSVTableTool.Parse(dec.Text);
        foreach (var (oldName, newName) in renames)
        {
            // Matching ignores case and changes only the first match. For example, ("id","Key")
            // applied to ["ID","id"] gives ["Key","id"]. Old names that are not found are skipped
            // silently, and the file is still rewritten with the result Renamed.
            var at = headers.FindIndex(h => string.Equals(h, oldName, StringComparison.OrdinalIgnoreCase));
            if (at >= 0) headers[at] = newName;
        }
        // 파일의 원래 인코딩으로 적는다. 그 인코딩으로 못 담는 글자가 있으면 경고를 남긴다.
        var data = CSVTableTool.EncodeLike(CSVTableTool.Serialize(headers, rows), dec.Encoding, out bool lossy);
        // A lossy encoding only produces a warning, and the write below still goes ahead.
        if (lossy) Serilog.Log.Warning("[LinkedFileHeader] csv 원래 인코딩({Encoding})으로 못 담는 글자 — UTF-8(BOM)로 저장(글자 보존) file={File}", dec.Encoding.Label, AiObservation.FileTag(p));
        try
        {
            // The callback writes the whole encoded buffer in one call. Any exception thrown from
            // the replace results in WriteFailed.
            XlsxHelper.ReplaceFileAtomically(p, s => s.Write(data, 0, data.Length));
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning("[LinkedFileHeader] 헤더 이름 바꾸기 실패 reason=csv_write_failed — 파일 쓰기 실패, 매핑 그대로 file={File} 바꿀 이름 {N}개 원인={Kind}",
                AiObservation.FileTag(p), renames.Count, ex.GetType().Name);
            return HeaderRenameResult.WriteFailed;
        }
        // N is the number of renames requested, not the number of headers that actually matched.
        Serilog.Log.Debug("[LinkedFileHeader] 헤더 이름 바꿈 file={File} {N}개 인코딩={Encoding}", AiObservation.FileTag(p), renames.Count, dec.Encoding.Label);
        return HeaderRenameResult.Renamed;
    }

    /// <summary>
    /// NotApplicable, ReadFailed and WriteFailed all map to false, so callers of this method cannot
    /// tell a file that was left untouched from a failed read or write.
    /// </summary>
    public static bool RenameCsvHeaders(string path, IReadOnlyList<(string oldName, string newName)> renames)
        => TryRenameCsvHeaders(path, renames) == HeaderRenameResult.Renamed;

    public enum HeaderRenameResult
    {
        /// <summary>헤더를 바꿈.</summary>
        Renamed,
        /// <summary>바꿀 것이 없음(csv 가 아님·경로 없음·바꿀 이름 없음) — 파일은 손대지 않음.</summary>
        NotApplicable,
        /// <summary>파일을 읽지 못함. 사유 코드: csv_read_failed/csv_encoding_unknown.</summary>
        ReadFailed,
        /// <summary>파일을 쓰지 못함. 사유 코드: csv_write_failed.</summary>
        WriteFailed,
    }
}
