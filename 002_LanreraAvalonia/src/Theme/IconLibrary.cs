/*
 * Loads icon sources from the embedded Icons assets, lets same-named .svg or .geom files in an
 * Icons folder beside the executable replace them, and turns each one into an Avalonia Geometry in
 * a 24-unit box. Each Geometry is stored as an application resource under the prefixed icon name.
 * LoadInto must run first: it fills Raw, FilledSet and Symbols, and Drawing, HasDrawing, IsFilled
 * and Svg read only from those. Symbols map to icon names through a tab-separated table, with
 * optional per-language entries. Log lines are queued in Pending and reach Serilog only when
 * FlushLog is called.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform;
using Serilog;

namespace Lanrera.Avalonia.Theme;

/// <summary>
/// Owlu의 아이콘 묶음이 아이콘 자리를 채우는 길. 아이콘은 <c>Lanrera/Assets/Icons/</c>에
/// 벡터 원본(SVG)이나 <c>.geom</c> 경로 데이터로 들어 있고, 이 자리는 그것들을 시작할 때 한 번 읽어 들여
/// 종류마다 <c>LanreraIcon.&lt;종류&gt;</c>라는 이름으로 앱 자원에 올린다 — 높이 24 평면 좌표의
/// <see cref="Geometry"/>로 풀어서.
///
/// <para>SVG는 Owlu가 읽는 만큼만 옮긴다 — 도형(<c>path</c>·<c>circle</c>·<c>ellipse</c>·
/// <c>rect</c>·<c>line</c>·<c>polygon</c>·<c>polyline</c>)과
/// 평면 이동(<c>transform="translate(…)"</c>).</para>
///
/// <para>바깥 폴더 <c>Icons</c>에 같은 이름(하위 폴더는 점으로 잇는다 — <c>paths/arrow-up.svg</c> →
/// <c>paths.arrow-up</c>)의 파일이 있으면 그것을 쓴다 — 내장것을 갈아 끼우기.</para>
/// </summary>
public static class IconLibrary
{
    /// <summary>
    /// Resource key prefix; Drawing reads keys back with the same prefix, so both sides must agree.
    /// </summary>
    private const string Prefix = "LanreraIcon.";
    private const string AssetRoot = "avares://Lanrera/Assets/Icons";
    private const string SideFolder = "Icons";
    private const string Num = @"[-+]?(?:\d*\.\d+|\d+)(?:[eE][-+]?\d+)?";

    // 로그가 서기 전에 나온 줄을 모아 두었다가 FlushLog에서 한꺼번에 보낸다.
    private static readonly List<(bool Warn, string Line)> Pending = [];

    /// <summary>
    /// Only queues the line; warn picks Warning over Information when FlushLog writes it.
    /// </summary>
    private static void Note(string line, bool warn = false) => Pending.Add((warn, line));

    /// <summary>채워 그리는 아이콘으로 적재된 도형인지.</summary>
    public static bool IsFilled(Geometry g) => g != null && FilledSet.Contains(g);

    /// <summary>
    /// 내장 글꼴(<c>Assets/Fonts/</c>의 otf·ttf)을 앱 데이터 폴더의 <c>fonts</c>로 푼다.
    /// 크기가 같은 파일이 이미 있으면 건너뛴다. 푼 폴더를 돌려 준다 — 못 풀면 null.
    /// </summary>
    public static string? ExportFontsToDisk()
    {
        // Any exception ends the export with a warning and null, even if some fonts were already
        // copied.
        try
        {
            var dir = Path.Combine(Lanrera.Windows.ViewModels.AppDataFolder.Root, "fonts");
            Directory.CreateDirectory(dir);
            foreach (var uri in AssetLoader.GetAssets(new Uri("avares://Lanrera/Assets/Fonts/"), null!))
            {
                var fileName = Path.GetFileName(uri.AbsolutePath);
                // Only .otf and .ttf assets are copied, matched case-insensitively.
                var ok = fileName.EndsWith(".otf", StringComparison.OrdinalIgnoreCase)
                    || fileName.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase);
                if (!ok)
                {
                    continue;
                }
                var dest = Path.Combine(dir, fileName);
                // The stream is opened before the existence check because its Length is what gets
                // compared.
                using var s = AssetLoader.Open(uri);
                // 크기가 같으면 같은 판으로 친다 — 다시 쓰지 않는다.
                if (File.Exists(dest) && new FileInfo(dest).Length == s.Length)
                {
                    continue;
                }
                // File.Create truncates an existing file whose size differed.
                using var fs = File.Create(dest);
                s.CopyTo(fs);
            }
            return dir;
        }
        catch (Exception ex)
        {
            Note($"글꼴을 디스크로 못 풀었다 ({ex.Message}) — 리딩펜은 시스템 글꼴로 떨어진다", warn: true);
            return null;
        }
    }

    /// <summary>기호가 풀 원본을 가진 아이콘으로 이어지는지.</summary>
    public static bool HasDrawing(string symbol)
    {
        // The resolved name must also be in Raw, which holds only icons that produced a geometry,
        // so this is false before LoadInto runs.
        if (!TryResolve(symbol, out var n)) return false;
        return Raw.ContainsKey(n);
    }

    /// <summary>기호를 아이콘 이름으로 — 지금 언어의 항목(<c>기호@언어</c>)이 먼저, 그다음 기호 그대로.</summary>
    private static bool TryResolve(string symbol, out string name)
    {
        name = string.Empty;
        // A null symbol fails with name left empty.
        if (symbol == null) return false;
        // Example: symbol "save" under a Korean culture tries "save@ko" first, then "save".
        var culture = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
        if (Symbols.TryGetValue($"{symbol}@{culture}", out var localized)) { name = localized; return true; }
        if (Symbols.TryGetValue(symbol, out var canonical)) { name = canonical; return true; }
        return false;
    }

    /// <summary>기호의 아이콘을 <see cref="Geometry"/>로 돌려 준다.
    /// 목록에 없는 기호는 null.</summary>
    public static Geometry? Drawing(string symbol)
    {
        if (!TryResolve(symbol, out var name)) return null;
        // Reads back the resource LoadInto stored; this is null when there is no application, no
        // such key, or a value that is not a Geometry.
        var r = Application.Current?.TryGetResource(Prefix + name, null, out var g) == true
            ? g as Geometry : null;
        return r;
    }

    /// <summary>채워 그리는 아이콘인지 — 경로가 채우기 규칙(F0/F1)으로 시작하거나,
    /// 뿌리 <c>svg</c>에 <c>stroke</c>가 없거나 비었거나 <c>none</c>이면.</summary>
    private static bool LooksFilled(string xml, string? pathData)
    {
        // Path data with an F0/F1 fill-rule prefix counts as filled without looking at the XML.
        if (pathData != null && (pathData.StartsWith("F0", StringComparison.Ordinal)
            || pathData.StartsWith("F1", StringComparison.Ordinal)))
        {
            return true;
        }
        // Comments are stripped first so a commented-out svg tag is not taken as the root.
        var rootMatch = Regex.Match(StripComments(xml), @"<svg\b[^>]*>", RegexOptions.Singleline);
        // Filled unless the root tag carries a non-empty stroke other than none; e.g.
        // stroke="currentColor" means outlined. Text with no svg tag at all, such as .geom data,
        // is always filled.
        return !rootMatch.Success || Regex.Match(rootMatch.Value, @"stroke\s*=\s*""([^""]*)""") is not { Success: true } sm
            || sm.Groups[1].Value.Trim() is "" or "none";
    }

    /// <summary>이름의 원본 SVG를 글 그대로 돌려 준다 — 뿌리 <c>svg</c>에 <c>class</c>와 <c>aria-hidden</c>을 달아서.
    /// 채워 그리는 아이콘에 <c>fill</c>이 없으면 <c>fill="currentColor"</c>를 단다.
    /// 목록에 없으면 "".</summary>
    public static string Svg(string name, string cssClass)
    {
        // Keyed by icon name, not symbol; only icons that loaded successfully are present.
        if (!Raw.TryGetValue(name, out var xml)) return string.Empty;
        var clean = StripComments(xml).Trim();
        // The insertion point i+4 falls right after "<svg", e.g. "<svg viewBox…>" becomes "<svg
        // class=\"x\" aria-hidden=\"true\" viewBox…>".
        var i = clean.IndexOf("<svg", StringComparison.Ordinal);
        if (i < 0) return string.Empty;
        var close = clean.IndexOf('>', i);
        if (close < 0) return string.Empty;
        // clean[i..close] is the opening tag without its '>'; fill is added only for filled icons
        // whose root tag has no fill attribute.
        var fill = LooksFilled(xml, null)
            && !Regex.IsMatch(clean[i..close], @"\sfill\s*=") ? @" fill=""currentColor""" : string.Empty;
        return clean[..(i + 4)] + $" class=\"{cssClass}\" aria-hidden=\"true\"{fill}" + clean[(i + 4)..];
    }

    /// <summary>기호의 원본 SVG. <see cref="Svg(string, string)"/>에
    /// 기호를 풀어 넘기는 자리.</summary>
    public static string SymbolSvg(string symbol, string cssClass) =>
        TryResolve(symbol, out var name) ? Svg(name, cssClass) : string.Empty;

    /// <summary>지금까지 모은 줄을 Serilog로 한 번에 보낸다.</summary>
    public static void FlushLog()
    {
        // Pending is cleared afterwards, so a second call does not repeat lines.
        foreach (var (warn, line) in Pending)
        {
            if (warn) Log.Warning("[Icons] {Line}", line);
            else Log.Information("[Icons] {Line}", line);
        }
        Pending.Clear();
    }

    /// <summary>
    /// Icon name → source text, for each icon that produced a geometry.
    /// </summary>
    private static readonly Dictionary<string, string> Raw = new(StringComparer.Ordinal);
    /// <summary>채워 그리는 아이콘의 도형.</summary>
    private static readonly HashSet<Geometry> FilledSet = new();

    /// <summary>기호 → 아이콘 이름 목록(<c>_symbols.tsv</c>).</summary>
    private static readonly Dictionary<string, string> Symbols = new(StringComparer.Ordinal);

    /// <summary>풀어 넣는다: 내장 자산 → 바깥 폴더 덮어쓰기 → 앱 자원. 끝에 기호 목록을 적재한다.</summary>
    /// <returns>적재한 아이콘 수</returns>
    public static int LoadInto(Application app)
    {
        // Ordinal keys; later assignments win, which is how directory files replace built-in
        // assets of the same name.
        var all = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (name, xml) in FromAssets()) all[name] = xml;

        // The override folder sits beside the application base directory.
        var dir = Path.Combine(AppContext.BaseDirectory, SideFolder);
        if (Directory.Exists(dir))
        {
            // Counts every file read from the folder, including names that had no built-in
            // counterpart.
            var over = 0;
            foreach (var (name, xml) in FromDirectory(dir))
            {
                all[name] = xml;
                over++;
            }
            Note($"바깥 폴더에서 {over}종을 읽어 덮어썼다 — {dir}");
        }

        var n = 0;
        // Processed in ordinal name order.
        foreach (var (name, xml) in all.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            try
            {
                // The format is chosen by content, not extension: text with any combine-operation
                // line is parsed as .geom, and a .geom file without one goes through the SVG path
                // and fails XML parsing.
                var geom = IsGeom(name, xml);
                var data = geom ? null : ToPathData(xml, name);
                var g = geom ? ParseGeom(xml, name) : data == null ? null : Geometry.Parse(data);
                // A null result was already noted; the icon gets no Raw entry or resource.
                if (g == null) continue;
                Raw[name] = xml;
                // .geom entries pass null data and contain no svg tag, so they always land in
                // FilledSet.
                if (LooksFilled(xml, data)) FilledSet.Add(g);
                // Overwrites any existing resource with the same key.
                app.Resources[Prefix + name] = g;
                n++;
            }
            catch (Exception ex)
            {
                // Parse exceptions are caught per icon, so one bad file does not stop the rest; it
                // is not counted.
                Note($"경로 데이터를 못 읽었다 — {name} ({ex.Message})", warn: true);
            }
        }
        // Loaded after the icons; HasDrawing still checks each mapped name against Raw.
        LoadSymbolMap();
        Note($"아이콘 {n}종 적재 (후보 {all.Count}) — Assets/Icons 폴더가 유일한 출처");
        return n;
    }

    /// <summary>기호 정의를 적재한다 — <c>Assets/Icons/_symbols.tsv</c>. 한 줄에 기호와 이름을 탭으로 나눈다;
    /// 빈 줄과 <c>#</c>으로 시작하는 줄은 건너뛴다.</summary>
    private static void LoadSymbolMap()
    {
        // Cleared so a repeated load keeps no stale symbols.
        Symbols.Clear();
        try
        {
            using var s = AssetLoader.Open(new Uri($"{AssetRoot}/_symbols.tsv"));
            using var r = new StreamReader(s);
            while (r.ReadLine() is { } line)
            {
                // Only lines whose first character is '#' are comments; indented ones are not.
                if (line.Length == 0 || line[0] == '#') continue;
                var tab = line.IndexOf('\t');
                // tab > 0 requires text before the tab; a repeated symbol keeps its last line.
                // Example: "save\tactions.save" maps "save" to "actions.save".
                if (tab > 0) Symbols[line[..tab].Trim()] = line[(tab + 1)..].Trim();
            }
        }
        catch (Exception ex)
        {
            // Entries read before the failure stay in Symbols.
            Note($"_symbols.tsv 를 못 읽었다 ({ex.Message})", true);
        }
    }

    private static Geometry? ParseSvg(string xml, string name)
    {
        var data = ToPathData(xml, name);
        return data == null ? null : Geometry.Parse(data);
    }

    /// <summary><c>.geom</c> 파일을 푼다 — 경로 줄은 바탕을 갈고, <c>union</c>·<c>exclude</c>·<c>intersect</c>·<c>xor</c>
    /// 줄은 지금까지의 도형에 그 경로를 합성한다.</summary>
    private static Geometry? ParseGeom(string xml, string name)
    {
        // Stays null until the first plain path line.
        Geometry? result = null;
        // Lines are split on '\n'; a trailing '\r' is removed by the Trim below.
        foreach (var raw in StripComments(xml).Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            var sp = line.IndexOf(' ');
            var op = sp < 0 ? line : line[..sp];
            // Lower-cased so operation words match case-insensitively, as in IsGeom.
            GeometryCombineMode? mode = op.ToLowerInvariant() switch
            {
                "union" => GeometryCombineMode.Union,
                "exclude" => GeometryCombineMode.Exclude,
                "intersect" => GeometryCombineMode.Intersect,
                "xor" => GeometryCombineMode.Xor,
                _ => null,
            };
            try
            {
                if (mode == null)
                {
                    // A plain path line replaces the whole result, dropping anything combined
                    // before it.
                    result = Geometry.Parse(line);
                    continue;
                }
                // An operation with no base shape rejects the whole icon.
                if (result == null) { Note($"연산이 먼저 나왔다 — {name}", warn: true); return null; }
                // Combinations nest from the left: base, then "exclude …", then "union …" gives
                // Union(Exclude(base, a), b).
                result = new CombinedGeometry(mode.Value, result, Geometry.Parse(line[(sp + 1)..].Trim()));
            }
            catch (Exception ex)
            {
                // One unreadable line rejects the whole icon.
                Note($"`.geom` 줄을 못 읽었다 — {name} ({ex.Message})", warn: true);
                return null;
            }
        }
        if (result == null) Note($"`.geom` 이 비었다 — {name}", warn: true);
        return result;
    }

    /// <summary>합성 연산 줄이 하나라도 있으면 <c>.geom</c> 자료로 본다.</summary>
    private static bool IsGeom(string name, string xml) =>
        StripComments(xml).Split('\n').Any(l =>
        {
            // The word must be followed by a space, so a bare "union" line does not mark the text
            // as .geom.
            var t = l.TrimStart();
            return t.StartsWith("union ", StringComparison.OrdinalIgnoreCase)
                || t.StartsWith("exclude ", StringComparison.OrdinalIgnoreCase)
                || t.StartsWith("intersect ", StringComparison.OrdinalIgnoreCase)
                || t.StartsWith("xor ", StringComparison.OrdinalIgnoreCase);
        });

    /// <summary>XML 주석과 <c>#</c>으로 시작하는 줄을 뺀다.</summary>
    private static string StripComments(string xml) =>
        string.Join('\n', Regex.Replace(xml, @"<!--.*?-->", "", RegexOptions.Singleline).Split('\n')
            .Where(l => !l.TrimStart().StartsWith('#')));

    /// <summary>바깥 폴더의 <c>.svg</c>·<c>.geom</c> 파일(하위 폴더 포함, <c>_</c>로 시작하는 것은 빼고).</summary>
    private static IEnumerable<(string Name, string Xml)> FromDirectory(string dir)
    {
        // Searches subfolders too; extensions are matched case-insensitively.
        foreach (var file in Directory.EnumerateFiles(dir, "*.*", SearchOption.AllDirectories)
                     .Where(x => x.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)
                                 || x.EndsWith(".geom", StringComparison.OrdinalIgnoreCase)))
        {
            // Names starting with '_' are skipped, as in FromAssets.
            if (Path.GetFileName(file).StartsWith('_')) continue;
            // Example on Windows: "ui\close.geom" becomes "ui.close".
            var name = Path.ChangeExtension(Path.GetRelativePath(dir, file), null)
                           .Replace(Path.DirectorySeparatorChar, '.');
            string? xml;
            // An unreadable file is skipped with a warning, and the rest still load.
            try { xml = File.ReadAllText(file); }
            catch (Exception ex) { Note($"파일을 못 읽었다 — {file} ({ex.Message})", warn: true); continue; }
            yield return (name, xml);
        }
    }

    private static IEnumerable<(string Name, string Xml)> FromAssets()
    {
        var root = new Uri($"{AssetRoot}/");
        IEnumerable<Uri> assets;
        // Listing happens before the loop so a failure can be caught; it then ends the sequence
        // with no items.
        try { assets = AssetLoader.GetAssets(root, null!); }
        catch (Exception ex)
        {
            Note($"내장 자산 목록을 못 읽었다 ({ex.Message})", warn: true);
            yield break;
        }
        foreach (var uri in assets)
        {
            var path = uri.AbsolutePath;
            var isSvg = path.EndsWith(".svg", StringComparison.OrdinalIgnoreCase);
            if (!isSvg && !path.EndsWith(".geom", StringComparison.OrdinalIgnoreCase)) continue;
            // Takes the path relative to the icons root inside the asset URI.
            var at = path.IndexOf("/Assets/Icons/", StringComparison.Ordinal);
            if (at < 0) continue;
            var rel = path[(at + "/Assets/Icons/".Length)..];
            if (Path.GetFileName(rel).StartsWith('_')) continue;
            // Drops 4 characters for ".svg" or 5 for ".geom": "/Assets/Icons/paths/arrow-up.svg"
            // gives "paths.arrow-up".
            var name = rel[..^(isSvg ? 4 : 5)].Replace('/', '.');
            string xml;
            try
            {
                using var s = AssetLoader.Open(uri);
                using var r = new StreamReader(s);
                xml = r.ReadToEnd();
            }
            catch (Exception ex)
            {
                Note($"내장 자산을 못 읽었다 — {uri} ({ex.Message})", warn: true);
                continue;
            }
            yield return (name, xml);
        }
    }

    /// <summary>SVG XML → 24px 좌표계의 path d. viewBox의 긴 변을 24로 맞추고
    /// translate 이동을 더한다. 못 읽으면 null.</summary>
    public static string? ToPathData(string xml, string name)
    {
        XElement root;
        // Malformed XML gives a warning and null.
        try { root = XElement.Parse(xml); }
        catch (Exception ex) { Note($"SVG 파싱 실패 — {name} ({ex.Message})", warn: true); return null; }
        // With no viewBox the box defaults to 24×24, giving scale 1; commas are accepted as
        // separators.
        var vb = (root.Attribute("viewBox")?.Value ?? "0 0 24 24")
            .Replace(',', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (vb.Length < 4) { Note($"viewBox 를 못 읽었다 — {name}", warn: true); return null; }
        var minX = D(vb[0]); var minY = D(vb[1]);
        var w = D(vb[2]); var h = D(vb[3]);
        // The longer side maps to 24; e.g. viewBox "0 0 48 32" gives scale 0.5. The 0.0001 floor
        // keeps a zero or unparsed size from dividing by zero.
        var scale = 24.0 / Math.Max(Math.Max(w, h), 0.0001);

        var segs = new List<string>();
        // Walks every element in document order, including groups; a bad transform on any element
        // rejects the whole icon.
        foreach (var el in root.DescendantsAndSelf())
        {
            var tag = el.Name.LocalName;
            if (!Offset(el, name, out var ox, out var oy)) return null;
            // Translate first, then subtract the viewBox origin, then scale: with scale 0.5, ox 4,
            // minX 0, px 10 → (10+4)×0.5 = 7.
            string Pt(double px, double py) => F((px + ox - minX) * scale) + " " + F((py + oy - minY) * scale);

            switch (tag)
            {
                case "path":
                {
                    var d = (el.Attribute("d")?.Value ?? "").Trim();
                    if (d.Length == 0) continue;
                    // 옮길 것이 없으면 경로를 그대로 둔다.
                    var identity = Math.Abs(scale - 1) < 1e-9 && minX == 0 && minY == 0 && ox == 0 && oy == 0;
                    // The offset is already scaled because ScalePath adds it after multiplying
                    // coordinates.
                    segs.Add(AbsolutizeStart(identity ? d : ScalePath(d, scale, (ox - minX) * scale, (oy - minY) * scale), name));
                    break;
                }
                case "circle":
                {
                    var cx = A(el, "cx"); var cy = A(el, "cy"); var r = A(el, "r");
                    var rz = F(r * scale);
                    // Two half-arcs from bottom to top and back; cx 12, cy 12, r 10 at scale 1
                    // gives M 12 22 A 10 10 0 1 1 12 2 A 10 10 0 1 1 12 22 Z.
                    segs.Add($"M {Pt(cx, cy + r)} A {rz} {rz} 0 1 1 {Pt(cx, cy - r)} A {rz} {rz} 0 1 1 {Pt(cx, cy + r)} Z");
                    break;
                }
                case "ellipse":
                {
                    var cx = A(el, "cx"); var cy = A(el, "cy"); var rx = A(el, "rx"); var ry = A(el, "ry");
                    var rxz = F(rx * scale); var ryz = F(ry * scale);
                    segs.Add($"M {Pt(cx, cy + ry)} A {rxz} {ryz} 0 1 1 {Pt(cx, cy - ry)} A {rxz} {ryz} 0 1 1 {Pt(cx, cy + ry)} Z");
                    break;
                }
                case "rect":
                {
                    var x = A(el, "x"); var y = A(el, "y"); var rw = A(el, "width"); var rh = A(el, "height");
                    // rx wins when present, otherwise ry; one radius is used for all four corners.
                    var rr = el.Attribute("rx") != null ? A(el, "rx") : A(el, "ry");
                    if (rr <= 0)
                    {
                        segs.Add($"M {Pt(x, y)} L {Pt(x + rw, y)} L {Pt(x + rw, y + rh)} L {Pt(x, y + rh)} Z");
                    }
                    else
                    {
                        var rrz = F(rr * scale);
                        // Corners are drawn clockwise from the top edge with sweep flag 1.
                        segs.Add($"M {Pt(x + rr, y)} L {Pt(x + rw - rr, y)} A {rrz} {rrz} 0 0 1 {Pt(x + rw, y + rr)} " +
                                 $"L {Pt(x + rw, y + rh - rr)} A {rrz} {rrz} 0 0 1 {Pt(x + rw - rr, y + rh)} " +
                                 $"L {Pt(x + rr, y + rh)} A {rrz} {rrz} 0 0 1 {Pt(x, y + rh - rr)} " +
                                 $"L {Pt(x, y + rr)} A {rrz} {rrz} 0 0 1 {Pt(x + rr, y)} Z");
                    }
                    break;
                }
                case "line":
                    // Left open with no Z, so the segment contributes only a stroke.
                    segs.Add($"M {Pt(A(el, "x1"), A(el, "y1"))} L {Pt(A(el, "x2"), A(el, "y2"))}");
                    break;
                case "polygon":
                case "polyline":
                {
                    // Numbers are read pairwise below; an odd trailing number is ignored.
                    var pts = (el.Attribute("points")?.Value ?? "")
                        .Replace(',', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries)
                        .Select(D).ToList();
                    // Fewer than two points produce nothing.
                    if (pts.Count < 4) break;
                    var sb = new System.Text.StringBuilder("M ");
                    for (var k = 0; k + 1 < pts.Count; k += 2)
                    {
                        if (k > 0) sb.Append(" L ");
                        sb.Append(Pt(pts[k], pts[k + 1]));
                    }
                    if (tag == "polygon") sb.Append(" Z");
                    segs.Add(sb.ToString());
                    break;
                }
            }
        }
        // An SVG with no recognised shapes yields null.
        if (segs.Count == 0) { Note($"그릴 도형이 없다 — {name}", warn: true); return null; }
        return string.Join(" ", segs);
    }

    /// <summary>도형과 그 조상들의 <c>transform="translate(…)"</c> 이동값을 모아 돌려준다.
    /// 읽지 못하는 transform이면 그 아이콘을 건너뛴다.</summary>
    private static bool Offset(XElement el, string name, out double ox, out double oy)
    {
        ox = oy = 0;
        // Sums translations from the element up through every ancestor.
        for (XElement? cur = el; cur != null; cur = cur.Parent)
        {
            var s = cur.Attribute("transform")?.Value?.Trim();
            if (string.IsNullOrEmpty(s)) continue;
            // Only one translate(…) fills the attribute; scale, rotate or several functions are
            // refused.
            var m = TranslateRx.Match(s);
            if (!m.Success)
            {
                Note($"지원하지 않는 transform {s} — {name} 건너뜀", warn: true);
                return false;
            }
            ox += D(m.Groups[1].Value);
            // A missing y means 0, as SVG's translate(x) does.
            oy += m.Groups[2].Success ? D(m.Groups[2].Value) : 0;
        }
        return true;
    }

    /// <summary>경로 데이터의 수치를 <paramref name="k"/>배 하고, 절대 명령의 좌표에는 이동값을 더한다.
    /// 호(A)는 반지름과 끝점만, 회전과 플래그는 그대로 둔다.</summary>
    private static string ScalePath(string d, double k, double dx, double dy)
    {
        var parts = new List<string>();
        // Numbers before any command letter are treated as a moveto.
        var cmd = 'M';
        var lead = true;
        // A leading F0/F1 fill rule is kept untouched in front.
        var fill = Regex.Match(d, @"^F[01]\s*");
        if (fill.Success)
        {
            parts.Add(fill.Value.Trim());
            d = d[fill.Length..];
        }
        // The capture group makes Split keep command letters as separate pieces: "M2 3l4 5" → "",
        // "M", "2 3", "l", "4 5".
        foreach (var raw in CmdSplit.Split(d))
        {
            if (raw.Trim().Length == 0) continue;
            if (raw.Length == 1 && CmdSplit.IsMatch(raw))
            {
                cmd = raw[0];
                parts.Add(raw);
                continue;
            }
            var nums = NumRx.Matches(raw).Select(m => D(m.Value)).ToList();
            var abs = char.IsUpper(cmd);
            switch (char.ToUpperInvariant(cmd))
            {
                case 'A':
                    // Arcs come in groups of seven (rx ry rotation large sweep x y); only radii
                    // and endpoint change.
                    for (var j = 0; j + 6 < nums.Count; j += 7)
                    {
                        nums[j] *= k; nums[j + 1] *= k;
                        nums[j + 5] = nums[j + 5] * k + (abs ? dx : 0);
                        nums[j + 6] = nums[j + 6] * k + (abs ? dy : 0);
                    }
                    break;
                case 'H':
                    for (var j = 0; j < nums.Count; j++) nums[j] = nums[j] * k + (abs ? dx : 0);
                    break;
                case 'V':
                    for (var j = 0; j < nums.Count; j++) nums[j] = nums[j] * k + (abs ? dy : 0);
                    break;
                default:
                    // Even indexes are x, odd are y. Relative numbers are only scaled, except the
                    // pair of a leading "m", which SVG treats as absolute, so it also gets the
                    // offset: "m2 3" with k 0.5, dx 1 → x = 2.
                    for (var j = 0; j < nums.Count; j++) nums[j] = nums[j] * k + (abs || (lead && cmd == 'm' && j < 2) ? (j % 2 == 0 ? dx : dy) : 0);
                    break;
            }
            lead = false;
            // Rounded to four decimals with trailing zeros dropped.
            parts.Add(string.Join(" ", nums.Select(F4)));
        }
        return string.Join(" ", parts);
    }

    /// <summary>경로의 첫 moveto를 절대형으로 고치고, 그 뒤 첫 조각의 매끄러운 곡선을 풀어 쓴다.
    /// 채우기 규칙(F)으로 시작하는 경로는 그대로 둔다.</summary>
    private static string AbsolutizeStart(string d, string name)
    {
        // Paths starting with a fill rule are returned unchanged.
        if (d.StartsWith('F')) return d;
        if (d.StartsWith('M'))
        {
            // Captures "M x y" and the rest, so only the part after the moveto is rewritten.
            var lead = Regex.Match(d,
                @"^(M[\s,]*[-+]?(?:\d*\.\d+|\d+)(?:[eE][-+]?\d+)?[\s,]*[-+]?(?:\d*\.\d+|\d+)(?:[eE][-+]?\d+)?[\s,]*)(.*)$",
                RegexOptions.Singleline);
            if (!lead.Success) return d;
            var restAbs = Desmooth(lead.Groups[2].Value, name);
            // When nothing changed, the original text is returned as is.
            return restAbs == lead.Groups[2].Value ? d : lead.Groups[1].Value + restAbs;
        }
        // A path's first "m" is absolute in SVG, so it can be written as "M" with the same
        // numbers.
        var m = Regex.Match(d, @"^m[\s,]*([-+]?(?:\d*\.\d+|\d+)(?:[eE][-+]?\d+)?)[\s,]*([-+]?(?:\d*\.\d+|\d+)(?:[eE][-+]?\d+)?)(.*)$",
            RegexOptions.Singleline);
        if (!m.Success) { Note($"moveto 로 시작하지 않는 경로 — {name}", warn: true); return d; }
        var rest = m.Groups[3].Value.TrimStart(' ', ',');
        // Extra pairs after a relative moveto are implicit relative linetos: "m1 2 3 4" becomes
        // "M1 2 l3 4".
        if (rest.Length > 0 && Regex.IsMatch(rest, @"^[-+]?(?:\d*\.\d+|\d+)")) rest = "l" + rest;
        return $"M{m.Groups[1].Value} {m.Groups[2].Value}{Desmooth(rest, name)}";
    }

    /// <summary>moveto 바로 뒤의 상대 매끄러운 곡선(s·t)을 앞 제어점 없는 c·q로 바꾼다.
    /// 절대형(S·T)은 알리고 그대로 둔다.</summary>
    private static string Desmooth(string rest, string name)
    {
        if (rest.Length == 0) return rest;
        var cmd = rest[0];
        // Only a smooth curve right after the moveto is rewritten.
        if (cmd is not ('s' or 'S' or 't' or 'T')) return rest;
        if (cmd is 'S' or 'T') { Note($"절대형 매끄러운 곡선({cmd})으로 시작하는 조각 — {name}", warn: true); return rest; }
        var m = Regex.Match(rest[1..], @"^((?:[\s,]*[-+]?(?:\d*\.\d+|\d+)(?:[eE][-+]?\d+)?)*)(.*)$", RegexOptions.Singleline);
        var nums = NumRx.Matches(m.Groups[1].Value).Select(x => x.Value).ToList();
        // s carries four numbers (x2 y2 x y), t carries two (x y).
        var width = cmd == 's' ? 4 : 2;
        if (nums.Count < width) return rest;
        // With no previous curve, the reflected control point is the current point, so a relative
        // "0 0" replaces it: "s1 2 3 4 5 6 7 8" → "c0 0 1 2 3 4s5 6 7 8".
        var curve = (cmd == 's' ? "c0 0 " : "q0 0 ") + string.Join(" ", nums.Take(width));
        if (nums.Count > width) curve += cmd + string.Join(" ", nums.Skip(width));
        return curve + m.Groups[2].Value;
    }

    /// <summary>속성 값을 수로 읽는다 — 없거나 비었으면 0.</summary>
    private static double A(XElement el, string n)
    {
        var attr = el.Attribute(n);
        // A missing or empty attribute reads as 0, e.g. a rect without x.
        return attr != null && !string.IsNullOrEmpty(attr.Value) ? D(attr.Value) : 0;
    }

    /// <summary>문화권에 매이지 않고 수를 읽는다 — 못 읽으면 0.</summary>
    private static double D(string? s) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;

    /// <summary>
    /// Three decimals with trailing zeros dropped: 2.0 → "2", 1.23456 → "1.235".
    /// </summary>
    private static string F(double v) => Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture);
    private static string F4(double v) => Math.Round(v, 4).ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// A single command letter in a capture group, so Split keeps the letters.
    /// </summary>
    private static readonly Regex CmdSplit = new(@"([MmLlHhVvCcSsQqTtAaZz])", RegexOptions.Compiled);
    /// <summary>
    /// Numbers with optional sign, a leading-dot fraction and an exponent, e.g. "-.5e2".
    /// </summary>
    private static readonly Regex NumRx = new(@"[-+]?(?:\d*\.\d+|\d+)(?:[eE][-+]?\d+)?", RegexOptions.Compiled);
    /// <summary>
    /// The whole attribute must be translate with one or two numbers separated by whitespace or a
    /// comma.
    /// </summary>
    private static readonly Regex TranslateRx = new(
        @"^translate\(\s*([-+]?(?:\d*\.\d+|\d+)(?:[eE][-+]?\d+)?)(?:[\s,]+([-+]?(?:\d*\.\d+|\d+)(?:[eE][-+]?\d+)?))?\s*\)$",
        RegexOptions.Compiled);
}
