using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.Utilities;

namespace Lanrera.Windows.WorkflowEngine.Store;

/// <summary>
/// XLSX stdlib 읽기/쓰기 — ClosedXML/SharpZip 등 서드파티 의존 없이 System.IO.Compression
/// + System.Xml.Linq만 사용.
///
/// 지원 범위: 단일 시트, 셀 값(문자열/공유 문자열/인라인 문자열/숫자). 서식/수식/병합 셀은 읽기 시 단순화(값만).
/// </summary>
public static class XlsxHelper
{
    /// <summary>
    /// All element lookups in this class go through this namespace; a sheet that uses a different
    /// main namespace finds no sheetData and fails as no_sheetData instead of reading as empty.
    /// </summary>
    static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    /// <summary>SpreadsheetML 열 수 상한(A..XFD = 16384열)</summary>
    const int MaxColumns = 16384;

    /// <summary>격자 읽기 결과 — 읽지 못했으면 Failed.
    /// 빈 입력(파일 없음·0바이트)은 성공적인 빈 격자; 손상·형식 불량은 실패로 구분한다
    /// — 호출자가 성공 0건으로 둔갑시키지 못하도록.</summary>
    public sealed record XlsxReadResult(
        List<List<string>> Grid,
        bool Failed,
        string? Reason)
    {
        public static XlsxReadResult Ok(List<List<string>> grid) => new(grid, false, null);
        public static XlsxReadResult Fail(string reason) => new(new List<List<string>>(), true, reason);
    }

    /// <summary>격자 읽기(실패·성공 구분 있는 단일 구현) — 첫 시트의 sheetData를 행×열 grid로.
    /// 읽지 못해도 throw 하지 않는다.</summary>
    public static XlsxReadResult TryReadGrid(string path)
    {
        string phase = "open";
        try
        {
            var fi = new FileInfo(path);
            // A zero-byte file succeeds as an empty grid. A missing path falls through to
            // OpenRead, which throws, so it is reported as an "open:" failure, not as empty.
            if (fi.Exists && fi.Length == 0) return XlsxReadResult.Ok(new List<List<string>>()); // 빈 파일 → 빈 그리드
            using var zip = ZipFile.OpenRead(path);
            phase = "shared_strings";
            var (sharedStrings, ssOk) = ReadSharedStringsChecked(zip);
            // A present but unreadable sharedStrings part fails the whole read; reading on would
            // turn every shared string cell into a raw index.
            if (!ssOk) return XlsxReadResult.Fail("shared_strings");
            phase = "worksheet";
            var sheetEntry = FindFirstWorksheet(zip);
            if (sheetEntry is null) return XlsxReadResult.Fail("no_worksheet");
            phase = "parse";
            using var sheetStream = sheetEntry.Open();
            var sheetXml = XDocument.Load(sheetStream);
            XElement? sheetData = sheetXml.Root?.Element(Main + "sheetData");
            if (sheetData is null) return XlsxReadResult.Fail("no_sheetData");

            var grid = new List<List<string>>();
            int firstRow = 0;
            foreach (var row in sheetData.Elements(Main + "row"))
            {
                int rowIndex = int.TryParse((string?)row.Attribute("r"), out int rowNum) && rowNum > 0 ? rowNum - 1 : grid.Count;
                // Blank rows between rows keep their places; blank rows above the first row are
                // not added, so that row stays the header.
                if (grid.Count == 0) firstRow = rowIndex;
                while (grid.Count < rowIndex - firstRow) grid.Add(new List<string>());
                var rowVals = new List<string>();
                int nextCol = 0;
                foreach (var cell in row.Elements(Main + "c"))
                {
                    string? r = (string?)cell.Attribute("r");
                    // A cell with no column letters in its r attribute takes the column after the
                    // previous cell in the same row.
                    string letters = CellRefColumn(r);
                    int colIndex = letters.Length == 0 ? nextCol : ColumnLetterToIndex(letters);
                    nextCol = colIndex + 1;
                    while (rowVals.Count <= colIndex) rowVals.Add(string.Empty);
                    rowVals[colIndex] = CellText(cell, sharedStrings);
                }
                grid.Add(rowVals);
            }
            return XlsxReadResult.Ok(grid);
        }
        catch (Exception raw)
        {
            // 카탈로그화된 기계 신호만 — 예외 메시지·문자열 값 본문 비로깅
            return XlsxReadResult.Fail($"{phase}:{raw.GetType().Name}");
        }
    }

    /// <summary>격자 읽기(실패는 빈 격자·로그로 노출 — 호출자는 .Grid만 쓰는 기존 경로 유지) — V033, 단일 격자는 첫 시트 가정</summary>
    public static List<List<string>> ReadGrid(string path)
    {
        XlsxReadResult r = TryReadGrid(path);
        if (r.Failed) Serilog.Log.Warning("[Xlsx] 읽기 실패 — 빈 격자로 대체 reason={Reason} file={File}",
            r.Reason, AiObservation.FileTag(path));
        return r.Grid;
    }

    /// <summary>첫 행을 헤더로 간주하고 반환.</summary>
    public static List<string> ReadHeaders(string path)
    {
        var grid = ReadGrid(path);
        if (grid.Count == 0) return new List<string>();
        return grid[0].Select(h => h.Trim()).Where(h => h.Length > 0).ToList();
    }

    /// <summary>
    /// 격자(grid)를 새 xlsx 파일로 작성(단일 시트). 인라인 문자열 셀 사용.
    /// 테스트 시드와 향후 출력 블록(V020 transform 등) 용. V050 — 파일 대체 저장은
    /// 맞추어 바꾸기로 수행(중간 실패가 기존 파일을 부분 기록·그리고 망가뜨리지 않음).
    /// </summary>
    public static void WriteGrid(string path, List<List<string>> grid)
    {
        ReplaceFileAtomically(path, fs => WriteGridPackage(fs, grid,
            sheetName: SheetNameForPath(path)));
    }

    /// <summary>파일명이 시트 이름이 되도록 — Excel 금지 문자 제거·31UTF-16자 상한 준수.
    /// 허용 문자 whitelist(이슈 검토 권고) 대신 Excel이 금지하는 시트명 문자(: \ / ? * [ ] ')
    /// + 길이만 제거 — 한글·나무위키형 제목은 보존.</summary>
    internal static string SheetNameForPath(string path)
    {
        string raw = Path.GetFileNameWithoutExtension(path) ?? string.Empty;
        var cleaned = new System.Text.StringBuilder(raw.Length);
        foreach (char ch in raw)
            cleaned.Append(ch is '*' or '/' or ':' or '?' or '[' or '\\' or ']' ? '_' : ch);
        // The clip runs after the character substitution and before the final Trim, so a name cut
        // at 31 UTF-16 units cannot end in a space. Leading and trailing apostrophes are removed
        // because a sheet name may not start or end with one.
        string s = TextClip.PrefixUtf16(cleaned.ToString().Trim().Trim('\''), 31).Trim();
        // A name that ends up empty, such as one made only of apostrophes, falls back to "Sheet1".
        return s.Length == 0 ? "Sheet1" : s;
    }

    /// <summary>
    /// 최종 파일을 보존형으로 대체 저장 — 같은 폴더에 임시 파일을 완성해 두고 원자 교체.
    /// 중간 실패가 기존 파일을 부분 기록·그리고 손상시키지 못함(페이지보기 WriteAtomically 패턴 계승),
    /// 기존 파일의 확장 속성·Unix 권한을 유지하고(읽기 전용 파일은 거절),
    /// 심볼릭 링크 최종값은 실제 대상으로 풀어 링크 자리에 그대로 둔다.
    /// </summary>
    public static void ReplaceFileAtomically(string path, Action<Stream> write)
    {
        // Resolving first makes the swap replace the file the link points to, so the link itself
        // stays a link.
        var full = ResolveFinalTarget(Path.GetFullPath(path));
        string? dir = Path.GetDirectoryName(full);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        bool existed = File.Exists(full);
        // A read-only target is refused up front, before any temp file is written.
        if (existed && (File.GetAttributes(full) & FileAttributes.ReadOnly) != 0)
            throw new UnauthorizedAccessException("target file is read-only");

        // The temp file sits in the target's own folder so the final Replace or Move is a
        // same-volume rename. The leading dot and random suffix keep it apart from the target and
        // from other concurrent writers; CreateNew fails instead of reusing a leftover name.
        string tmp = Path.Combine(dir ?? string.Empty,
            $".{Path.GetFileName(full)}.lanrera-{Guid.NewGuid().ToString("N")[..8]}.tmp");
        try
        {
            using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                write(fs);
                // Flush(true) pushes the bytes to disk before the swap, so a crash after the
                // rename cannot leave a renamed but empty file.
                fs.Flush(true);
            }
            if (existed)
            {
                // The mode is copied before Replace because the temp file was created with default
                // permissions, and Replace keeps the temp file's mode, not the old one's.
                CopyUnixMode(full, tmp);        // 000 계열 권한 재생성으로 막히지 않도록(저장 보존 정책)
                // Replace is used only when the target exists because it throws on a missing
                // destination; a new file takes the Move branch.
                File.Replace(tmp, full, null, true);   // 확장 속성(숨김·시스템·압축 등) 보존
            }
            else File.Move(tmp, full, true);
        }
        catch
        {
            try { if (File.Exists(tmp)) File.Delete(tmp); }
            catch (Exception ex) { Serilog.Log.Debug("[Xlsx] 임시 파일 정리 실패 {Kind}", ex.GetType().Name); }
            // Any failure, including one inside the write callback, removes the temp file and
            // rethrows, so the existing target is left untouched.
            throw;
        }
    }

    /// <summary>심볼릭 링크 최종값을 실제 대상으로 해석(저장 보존 계약 — 링크를 일반 파일로 바꾸지 않음)</summary>
    static string ResolveFinalTarget(string full)
    {
        try
        {
            var fi = new FileInfo(full);
            if (fi.LinkTarget is null) return full;
            var resolved = fi.ResolveLinkTarget(true);
            // ResolveLinkTarget(true) follows the whole chain; a dangling link returns null and
            // the link path itself is written.
            return resolved is null ? full : Path.GetFullPath(resolved.FullName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Serilog.Log.Debug("[Xlsx] 심볼릭 링크 해석 실패 {Kind} — 링크 자리에 그대로 쓴다", ex.GetType().Name);
            return full;
        }
    }

    static void CopyUnixMode(string from, string to)
    {
        try { File.SetUnixFileMode(to, File.GetUnixFileMode(from)); }
        catch (Exception ex) when (ex is PlatformNotSupportedException or IOException or UnauthorizedAccessException)
        {
            Serilog.Log.Debug("[Xlsx] 원본 권한 옮기기 생략 {Kind}", ex.GetType().Name);
        }
    }

    /// <summary>맞추어 바꾸기 대상 거절 사유(없으면 null) — 호환 판정은 <see cref="InspectRoundTrip"/>과 공유한다.</summary>
    public static string? UnsupportedForRoundTrip(string path)
        => InspectRoundTrip(path).Refusal;

    /// <summary>호환 판정 결과 — <paramref name="Refusal"/>은 맞추어 바꾸기 대상 거절 사유(없으면 null,
    /// 기계 신호), <paramref name="Dropped"/>는 유지하지 않고 버릴 스타일·구조 토큰(위치명 없음 — 이슈 검토 2.3
    /// "변환 결과 대비 정보 손실").</summary>
    public sealed record RoundTripInspection(string? Refusal, IReadOnlyList<string> Dropped);

    /// <summary>맞추어 바꾸기 호환 판정 + 버리는 스타일·구조(V050, 페이지보기 감사 규칙 R-7 계승):
    /// 단일 시트 + 보존 스타일/표(요소) 단위 완성도 검사. 복사로는 고칠 수 없는 요소가
    /// 있거나 행/열만으로는 원본을 잃는 워크북이면 사유(기계 신호)를, 통과면 버릴 비표 스타일을 반환.
    /// 서드파티 의존 없이 OOXML 부분(part)을 직접 읽는 휴리스틱(이슈 검토 3.3 — 의심되면 fail-closed).
    /// 현 계약상 stdlib 읽기는 첫 시트만 — 시트가 둘 이상이면 거절(V032가 시트 단위 호환 판정으로 대체할 때까지).
    /// 파일이 없음(새로 만들기)·워크시트를 찾지 못함은 거절 대상이 아니다.</summary>
    public static RoundTripInspection InspectRoundTrip(string path)
    {
        // 보존 격자 표현(값 문자열)에서 버리는 스타일 토큰 — 사유가 아닌 정보 손실(이슈 검토 2.3)
        var dropped = new List<string>();
        RoundTripInspection Refuse(string reason) => new(reason, dropped);
        try
        {
            var fi = new FileInfo(path);
            // A missing or empty file is treated as a new file, not a refusal, matching
            // TryReadGrid's empty-grid result.
            if (!fi.Exists || fi.Length == 0) return new(null, dropped);

            using var zip = ZipFile.OpenRead(path);

            // 다중 시트 — 격자 계약(첫 시트만 읽기)으로는 다른 시트를 잃음 → V032까지 거절
            var wbEntry = zip.GetEntry("xl/workbook.xml");
            if (wbEntry is not null)
            {
                using var s = wbEntry.Open();
                var wb = XDocument.Load(s).Root;
                int? sheetCount = wb?.Element(Main + "sheets")?.Elements(Main + "sheet").Count();
                // A workbook with no sheets element gives a null count, which is not greater than
                // 1, so it passes this check.
                if (sheetCount > 1) return Refuse("multiple_sheets");
            }

            // 내장 비-sheetData 파트 — drawing/chart/media/pivot/threadedComment/queryTable/embedded OLE는 격자로 보존 불가
            bool tablePart = false;
            foreach (var e in zip.Entries)
            {
                string name = e.FullName;
                if (EmbeddedPartPrefixes.Any(p => name.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                    || name.StartsWith("xl/comments", StringComparison.OrdinalIgnoreCase)          // 기존 주석 보존 불가 → 거절(페이지보기 기존 주석 계약)
                    || name.Equals("xl/vbaProject.bin", StringComparison.OrdinalIgnoreCase)        // 매크로 프로젝트
                    || name.Equals("xl/connections.xml", StringComparison.OrdinalIgnoreCase))      // 외부/URL 데이터 연결 — 격자 저장으로 연결 정의 상실
                    return Refuse("embedded_objects");
                if (name.StartsWith("xl/tables/", StringComparison.OrdinalIgnoreCase)) tablePart = true;
            }
            // Table parts only record a loss; the grid still holds the cell values.
            if (tablePart) dropped.Add("table_format"); // 표(표기 필터·스타일) 정의 버림

            // 첫 워크시트(단일 시트 보장되면 유일 시트) — sheetData 밖 기능의 부재를 열거
            var sheetEntry = FindFirstWorksheet(zip);
            // No worksheet means nothing to inspect, so it passes with whatever losses are already
            // listed.
            if (sheetEntry is null) return new(null, dropped);
            XDocument sheetDoc;
            using (var s = sheetEntry.Open()) sheetDoc = XDocument.Load(s);
            XElement? sheet = sheetDoc.Root;
            if (sheet is null) return new(null, dropped);

            // 수식(셀 f 요소) — 결과값만 남고 계산식 유실
            if (sheet.Descendants(Main + "f").Any()) return Refuse("formulas");

            if (sheet.Element(Main + "mergeCells") is not null) return Refuse("merged_cells");

            // 하이퍼링크 — 원본 셀 값이 대상 문자열 그대로면 열기로 유도 가능한 형식 정보(URL 문자열 버림)
            // 정보 손실. 그 밖(표시 텍스트가 대상과 다른 링크)은 열기로 유도할 수 없어 거절(서명 있음)
            XElement? hlElement = sheet.Element(Main + "hyperlinks");
            if (hlElement is not null)
            {
                if (!HyperlinksDerivable(zip, sheetEntry, sheet, hlElement)) return Refuse("hyperlinks");
                dropped.Add("derivable_hyperlinks");
            }

            // 숫자 서식(셀별 s=스타일) — 평범한 숫자(transparent) 서식만 허용(열기가 적용한 일반 숫자 서식은
            // 값으로 보존 + 원본에도 평범한 숫자 서식이 있는 통과 입력은 유지 — 사유가 아니라 유도 가능한
            // 형식 정보 손실(유지하지 않고 버림), 이슈 검토 2.3). 날짜·통화 등은 문자열로 보존(서식 정보 손실 → 거절)
            var cellXfFmt = ReadCellXfNumFmts(zip);
            bool appliedPlainNumber = false;
            foreach (var c in sheet.Descendants(Main + "c"))
            {
                string? t = (string?)c.Attribute("t");
                // Boolean, error and date cells would be saved back as plain text, so their type
                // cannot survive a round trip.
                if (t is "b" or "e" or "d") return Refuse("typed_cells");     // 표현 불가 셀 타입
                if ((t is null or "n") && c.Element(Main + "v") is not null
                    && int.TryParse((string?)c.Attribute("s"), out int sIdx) && sIdx > 0)
                {
                    // An s index past the end of cellXfs, or a missing styles part, counts as
                    // format 0 (General).
                    int fmt = sIdx < cellXfFmt.Count ? cellXfFmt[sIdx] : 0;
                    // 0 is General and 49 is Text; neither changes how the stored value reads, so
                    // nothing is lost.
                    if (fmt == 0 || fmt == 49) continue;                      // 일반(보존 대상)·텍스트 서식(열기가 숫자면 덧씌움 안 함)
                    // Ids 1 to 4 are the built-in plain number formats; the value survives and
                    // only the display format is dropped.
                    if (fmt is >= 1 and <= 4) { appliedPlainNumber = true; continue; } // 평범한 숫자(유도 가능·서식만 버림)
                    return Refuse("number_formats");                          // 날짜·통화 등 기능 서식 → 열기가 유지 면제해도 문자열 보존 손실이라 거절
                }
            }
            if (appliedPlainNumber) dropped.Add("plain_number_formats");

            return new(null, dropped);
        }
        catch (Exception ex)
        {
            // 기계 신호만(예외 메시지에 문자열 셀 값·경로 본문을 싣지 않음)
            return Refuse("inspect:" + ex.GetType().Name);
        }
    }

    /// <summary>하이퍼링크가 셀 텍스트·속성에서 유도 가능한지 판정(V032) — 값이 대상 문자열과 다르면
    /// 표시 텍스트 사라짐(거절), 대상의 http(s)/mailto 정규화 동등이면 URL 문자열만 버림(유도 가능한 형식 정보 손실)</summary>
    static bool HyperlinksDerivable(ZipArchive zip, ZipArchiveEntry sheetEntry, XElement sheetRoot, XElement hyperlinks)
    {
        var (shared, ssOk) = ReadSharedStringsChecked(zip);
        if (!ssOk) return false;
        // 시트 rels — 외부 대상만 수집
        string dir = sheetEntry.FullName;
        int slash = dir.LastIndexOf('/');
        // For "xl/worksheets/sheet1.xml" this builds "xl/worksheets/_rels/sheet1.xml.rels".
        var sheetRels = zip.GetEntry(dir[..(slash + 1)] + "_rels/" + dir[(slash + 1)..] + ".rels");
        var rels = new Dictionary<string, string>(StringComparer.Ordinal);
        if (sheetRels is not null)
        {
            using var rs = sheetRels.Open();
            foreach (var rel in XDocument.Load(rs).Root?.Elements(PackageRelNs + "Relationship") ?? Enumerable.Empty<XElement>())
            {
                // Only external targets are kept; an r:id that points at an internal part is
                // missing from the map and refuses at the lookup below.
                if (!string.Equals((string?)rel.Attribute("TargetMode"), "External", StringComparison.OrdinalIgnoreCase)) continue;
                string? id = (string?)rel.Attribute("Id"), target = (string?)rel.Attribute("Target");
                if (id is not null && target is not null) rels[id] = target;
            }
        }
        // 보존 지점 셀 텍스트(ref → 텍스트) — 격자에 보존되는 문자열과 대조
        var cells = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in sheetRoot.Descendants(Main + "c"))
        {
            string? r = (string?)c.Attribute("r");
            // The list pattern keeps only refs with at least one character.
            if (r is [_, ..]) cells[r] = CellText(c, shared);
        }
        foreach (var h in hyperlinks.Elements(Main + "hyperlink"))
        {
            if (!string.IsNullOrEmpty((string?)h.Attribute("location"))) return false; // 셀 내부 대상(시트/정의된 이름/참조) — 표시 대상이어도 fail-closed
            if (!string.IsNullOrEmpty((string?)h.Attribute("tooltip"))) return false;  // 툴팁 = AT 라벨(링크 목적지 노출 — WCAG 2.4.4/2.4.9)
            // "$A$1" becomes "A1" so it matches the keys of the cell map.
            string? refAttr = ((string?)h.Attribute("ref"))?.Replace("$", string.Empty, StringComparison.Ordinal);
            if (string.IsNullOrEmpty(refAttr) || refAttr!.Contains(':')) return false; // 범위 링크 — 단일 셀 아님, 보수적 거절
            string? rid = (string?)h.Attribute(RelationshipAttrNs + "id");
            if (rid is not null)
            {
                if (!rels.TryGetValue(rid, out string? target)) return false;
                if (!cells.TryGetValue(refAttr, out string? text)) return false;   // 유도 GET 조건보다 보수적으로 거절(지점)
                if (!LinkMatchesText(target, text)) return false;
                continue;
            }
            // Every hyperlink must pass; the first one that cannot be derived refuses the whole
            // sheet.
            return false; // r:id 없는 링크 — 이슈 검토 3.3 보수 거절
        }
        return true;
    }

    /// <summary>대상 문자열과 표시 텍스트가 http(s)/mailto 정규화 동등인지(후행 슬래시·percent 인코딩·
    /// 대소문자 정규화) — 그 밖의 경우(텍스트/상대 경로 vs URL)는 열기 유도 불가</summary>
    static bool LinkMatchesText(string target, string text)
    {
        static string NoSlash(string s) => s.EndsWith('/') ? s.Substring(0, s.Length - 1) : s;
        string t = text.Trim();
        if (t.Length == 0) return false;
        // The target is unescaped but the text is not, so percent-encoding in the target is
        // compared in its decoded form.
        string tgt = Uri.UnescapeDataString(target.Trim());
        if (tgt.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
        {
            string addr = tgt.Substring("mailto:".Length);
            if (addr.Contains('?')) return false;                          // 제목/본문 조건 — 유도 불가
            string textAddr = t.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ? t.Substring("mailto:".Length) : t;
            // The whole address is compared without regard to case; an optional "mailto:" on the
            // text is ignored.
            return string.Equals(addr, textAddr, StringComparison.OrdinalIgnoreCase);
        }
        if (string.Equals(NoSlash(tgt), NoSlash(t), StringComparison.Ordinal)) return true; // 동일 대상(텍스트=URL)
        if (t.Contains("://", StringComparison.Ordinal)) return false; // 다른 스킴 URL 텍스트 — 유도 불가, fail-closed
        foreach (string scheme in new[] { "http://", "https://" })
            if (tgt.StartsWith(scheme, StringComparison.OrdinalIgnoreCase)
                && string.Equals(NoSlash(tgt.Substring(scheme.Length)), NoSlash(t), StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>styles.xml의 cellXfs에서 스타일 인덱스별 numFmtId 표(인덱스=s 속성값)</summary>
    static List<int> ReadCellXfNumFmts(ZipArchive zip)
    {
        var list = new List<int>();
        var stylesEntry = zip.GetEntry("xl/styles.xml");
        if (stylesEntry is null) return list;
        using var s = stylesEntry.Open();
        var doc = XDocument.Load(s);
        foreach (var xf in doc.Root?.Element(Main + "cellXfs")?.Elements(Main + "xf") ?? Enumerable.Empty<XElement>())
            list.Add(int.TryParse((string?)xf.Attribute("numFmtId"), out int id) ? id : 0);
        return list;
    }

    // -------- 내부 --------

    /// <summary>최소 OOXML 패키지 작성 — 인라인 문자열 셀(sharedStrings 회피로 단순화)</summary>
    static void WriteGridPackage(Stream fs, List<List<string>> grid, string sheetName)
    {
        // leaveOpen keeps the caller's stream usable for its later Flush(true); the zip must be
        // disposed before that so the central directory is written.
        using (var zip = new ZipArchive(fs, ZipArchiveMode.Create, leaveOpen: true))
        {
            WriteEntry(zip, "[Content_Types].xml",
@"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?><Types xmlns=""http://schemas.openxmlformats.org/package/2006/content-types""><Default Extension=""rels"" ContentType=""application/vnd.openxmlformats-package.relationships+xml""/><Default Extension=""xml"" ContentType=""application/xml""/><Override PartName=""/xl/workbook.xml"" ContentType=""application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml""/><Override PartName=""/xl/worksheets/sheet1.xml"" ContentType=""application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml""/></Types>");

            WriteEntry(zip, "_rels/.rels",
@"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?><Relationships xmlns=""http://schemas.openxmlformats.org/package/2006/relationships""><Relationship Id=""rId1"" Type=""http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument"" Target=""xl/workbook.xml""/></Relationships>");

            WriteEntry(zip, "xl/workbook.xml",
                @"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?>"
                + @"<workbook xmlns=""http://schemas.openxmlformats.org/spreadsheetml/2006/main"" xmlns:r=""http://schemas.openxmlformats.org/officeDocument/2006/relationships"">"
                + @"<sheets><sheet name=""" + XmlEscape(sheetName) + @""" sheetId=""1"" r:id=""rId1""/></sheets></workbook>");

            WriteEntry(zip, "xl/_rels/workbook.xml.rels",
@"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?><Relationships xmlns=""http://schemas.openxmlformats.org/package/2006/relationships""><Relationship Id=""rId1"" Type=""http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet"" Target=""worksheets/sheet1.xml""/></Relationships>");

            // 시트 XML 빌드
            var sheetSb = new System.Text.StringBuilder();
            sheetSb.Append(@"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?>");
            sheetSb.Append(@"<worksheet xmlns=""http://schemas.openxmlformats.org/spreadsheetml/2006/main""><sheetData>");
            for (int r = 0; r < grid.Count; r++)
            {
                sheetSb.Append($@"<row r=""{r + 1}"">");
                var row = grid[r];
                for (int c = 0; c < row.Count; c++)
                {
                    // Row numbers are 1-based; the cell at index 27 of the first row is "AB1".
                    string cellRef = IndexToColumnLetter(c) + (r + 1).ToString();
                    // A null cell is written as an empty inline string, so the row keeps its
                    // length on read-back.
                    string v = row[c] ?? string.Empty;
                    // xml:space="preserve" keeps leading and trailing spaces in the value.
                    sheetSb.Append($@"<c r=""{cellRef}"" t=""inlineStr""><is><t xml:space=""preserve"">{XmlEscape(v)}</t></is></c>");
                }
                sheetSb.Append(@"</row>");
            }
            sheetSb.Append(@"</sheetData></worksheet>");
            WriteEntry(zip, "xl/worksheets/sheet1.xml", sheetSb.ToString());
        }
    }

    static ZipArchiveEntry? FindFirstWorksheet(ZipArchive zip)
    {
        // sheet1.xml 우선, 없으면 첫 worksheet 경로
        var entry = zip.GetEntry("xl/worksheets/sheet1.xml");
        if (entry is not null) return entry;
        // Without sheet1.xml this takes the first worksheet part in archive order, which need not
        // be the first sheet of the workbook.
        return zip.Entries.FirstOrDefault(e => e.FullName.StartsWith("xl/worksheets/", StringComparison.OrdinalIgnoreCase) && e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>공유 문자열 테이블. 존재하지만 읽지 못하면 (빈 목록, false) — 호출자는 실패로 구분한다.</summary>
    static (List<string> Strings, bool Ok) ReadSharedStringsChecked(ZipArchive zip)
    {
        var entry = zip.GetEntry("xl/sharedStrings.xml");
        if (entry is null) return (new List<string>(), true); // 파일 없음 = 공유 문자열 없는 정상 형식
        try
        {
            using var s = entry.Open();
            var doc = XDocument.Load(s);
            var list = new List<string>();
            foreach (var si in doc.Root?.Elements(Main + "si") ?? Enumerable.Empty<XElement>())
            {
                // All t descendants are joined, so rich-text runs read as one string; phonetic
                // runs, if present, are left out.
                string text = string.Concat(si.Descendants(Main + "t")
                    .Where(t => t.Parent?.Name != Main + "rPh").Select(t => t.Value));
                list.Add(text);
            }
            return (list, true);
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug("[Xlsx] 공유 문자열 해석 실패 {Kind}", ex.GetType().Name); // 본문 비로깅
            return (new List<string>(), false);
        }
    }

    static string CellText(XElement cEl, List<string> shared)
    {
        string? type = (string?)cEl.Attribute("t");
        if (type == "inlineStr")
        {
            var isEl = cEl.Element(Main + "is");
            return string.Concat(isEl?.Descendants(Main + "t").Select(t => t.Value) ?? Enumerable.Empty<string>());
        }
        string? vEl = cEl.Element(Main + "v")?.Value;
        if (vEl is null) return string.Empty;
        // An index that is out of range or not a number returns the raw v text instead of
        // throwing.
        if (type == "s" && int.TryParse(vEl, out int idx) && idx >= 0 && idx < shared.Count)
            return shared[idx];
        return vEl; // 숫자/불리언/날짜(원시 값)
    }

    static string CellRefColumn(string? cellRef)
    {
        if (string.IsNullOrEmpty(cellRef)) return string.Empty;
        var sb = new System.Text.StringBuilder();
        foreach (char ch in cellRef)
        {
            if (!char.IsLetter(ch)) break;
            sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>"A" → 0, "Z" → 25, "AA" → 26 ... (XFD 초과 열 참조는 형식 불량으로 거절)</summary>
    static int ColumnLetterToIndex(string letters)
    {
        if (string.IsNullOrEmpty(letters)) return 0;
        int col = 0;
        foreach (char ch in letters.ToUpperInvariant())
        {
            if (ch < 'A' || ch > 'Z') continue;
            col = col * 26 + (ch - 'A' + 1);
            // The check runs on every letter, so a long reference such as "AAAAAAAA" throws before
            // the integer can overflow, and the loop never allocates a huge row. 16384 is the
            // count for "XFD", so "XFE" (16385) is rejected.
            if (col > MaxColumns) throw new InvalidDataException("column reference out of range");
        }
        // Letters are 1-based in the loop ("A" = 1, "AA" = 27), so one is subtracted; a missing or
        // letterless reference maps to column 0.
        return Math.Max(0, col - 1);
    }

    /// <summary>0 → A, 1 → B ... 25 → Z, 26 → AA ...</summary>
    static string IndexToColumnLetter(int index)
    {
        int n = index + 1;
        var sb = new System.Text.StringBuilder();
        while (n > 0)
        {
            // This is bijective base 26 with no zero digit: n=27 gives rem 0 ('A'), then n=1 gives
            // 'A', so "AA".
            int rem = (n - 1) % 26;
            sb.Insert(0, (char)('A' + rem));
            n = (n - 1) / 26;
        }
        return sb.ToString();
    }

    static string XmlEscape(string s)
    {
        // XML 1.0는 NULL과 비인쇄 제어 문자(0x01-0x08,0x0B,0x0C,0x0E-0x1F) 비허용 — 탭/개행/캐리지 리턴만 남기고 제거
        var clean = new System.Text.StringBuilder(s.Length);
        foreach (char ch in s)
            if (ch is '\t' or '\n' or '\r' || ch >= ' ') clean.Append(ch);
        return clean.ToString()
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("\"", "&quot;");
    }

    static void WriteEntry(ZipArchive zip, string name, string content)
    {
        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        // UTF-8 without a BOM matches the encoding declared in each part.
        using var w = new StreamWriter(entry.Open(), new System.Text.UTF8Encoding(false));
        w.Write(content);
    }

    /// <summary>격자에 보존되지 않는 부분(part) 경로 접두어 — drawing/chart/media/pivot/threadedComment/queryTable,
    /// 임베디드 객체(OLE) 등이 있으면 맞추어 바꾸기를 거절한다.</summary>
    static readonly string[] EmbeddedPartPrefixes =
        { "xl/drawings/", "xl/charts/", "xl/chartsheets/", "xl/pivotTables/", "xl/pivotCache/",
          "xl/embeddings/", "xl/media/", "xl/threadedComments/", "xl/queryTables/" };
    static readonly XNamespace RelationshipAttrNs =
        "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    static readonly XNamespace PackageRelNs =
        "http://schemas.openxmlformats.org/package/2006/relationships";
}
