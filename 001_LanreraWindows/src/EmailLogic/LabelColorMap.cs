using System.Globalization;

namespace Lanrera.Windows.EmailLogic;

/// <summary>
/// 라벨 색상을 공급자별 표현으로 사상한다.
///
/// Gmail은 허용된 배경·글자색 쌍만 받으므로 표의 Gmail 열 또는 가장 가까운 허용색을 쓴다.
/// Outlook(Graph categoryDetails)은 preset0~preset24의 고정 프리셋이라 표의 프리셋 열 또는
/// 가장 가까운 프리셋을 쓴다.
/// </summary>
public static class LabelColorMap
{
    /// <summary>예전 픽셀 스냅으로 저장된 Gmail 색을 현행 Lanrera 색으로 읽기 위한 호환표.</summary>
    public static readonly IReadOnlyDictionary<string, string> LegacyGmailSnaps =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["#3c78d8"] = "#0A84FF",
            ["#eaa041"] = "#FF9F0A",
            ["#ffad46"] = "#FFD60A",
            ["#16a765"] = "#30D158",
            ["#6d9eeb"] = "#64D2FF",
            ["#68dfa9"] = "#66D4CF",
        };

    /// <summary>Lanrera 색과 Gmail 배경·글자색, Outlook 프리셋의 대응표.</summary>
    public static readonly IReadOnlyList<Row> Rows =
    [
        new Row("#0A84FF", "#4a86e8", "#ffffff", "preset7"),
        new Row("#5E5CE6", "#8e63ce", "#ffffff", "preset23"),
        new Row("#BF5AF2", "#a479e2", "#000000", "preset8"),
        new Row("#FF375F", "#e07798", "#000000", "preset9"),
        new Row("#FF453A", "#fb4c2f", "#ffffff", "preset0"),
        new Row("#FF9F0A", "#ffad47", "#000000", "preset1"),
        new Row("#FFD60A", "#fad165", "#000000", "preset18"),
        new Row("#30D158", "#43d692", "#000000", "preset19"),
        new Row("#40C8E0", "#2da2bb", "#000000", "preset20"),
        new Row("#64D2FF", "#98d7e4", "#000000", "preset22"),
        new Row("#66D4CF", "#89d3b2", "#000000", "preset5"),
        new Row("#AC8E68", "#a46a21", "#ffffff", "preset2"),
        new Row("#98989D", "#999999", "#000000", "preset10"),
        new Row("#8E8E93", "#666666", "#ffffff", "preset12"),
    ];

    /// <summary>보류된 로컬 색을 나타내는 기준 값.</summary>
    public const string PendingLocal = "*";

    /// <summary>Lab 채도가 이 값 미만이면 무채색으로 본다.</summary>
    public const double AchromaticChroma = 10.0;

    /// <summary>유채색끼리 비교할 때 색상 거리(0~180도)에 곱하는 가중.</summary>
    public const double HueWeight = 0.35;

    /// <summary>Gmail 색상 쌍. 표에 없으면 Gmail 팔레트의 가장 가까운 쌍을 쓴다.</summary>
    public static (string Background, string Text) ToGmail(string lanreraHex)
        => RowOf(lanreraHex) is { } row ? (row.GmailBackground, row.GmailText)
                                     : GmailLabelColorPalette.Nearest(lanreraHex);

    /// <summary>Outlook 프리셋. 색이 없으면 none.</summary>
    public static string ToOutlookPreset(string? lanreraHex)
    {
        var canon = Canon(lanreraHex);
        if (canon is null) return "none";
        if (RowOf(canon) is { } row) return row.OutlookPreset;

        // 표에 없는 색은 프리셋 팔레트의 가장 가까운 것으로 준다.
        var presets = GraphCategoryApiClient.PresetKeys
            .Select(p => (p, hex: GraphCategoryApiClient.PresetColorHex(p)!)).ToList();
        // The hex is resolved back to its preset key, and the first key with that hex wins. This
        // works because NearestOf returns one of the given strings as-is.
        var nearest = NearestOf(canon, presets.Select(x => x.hex));
        return presets.First(x => string.Equals(x.hex, nearest, StringComparison.OrdinalIgnoreCase)).p;
    }

    /// <summary>Gmail 색. 표에 없는 색은 대문자 표기 그대로 쓴다.</summary>
    public static string? FromGmail(string? gmailBackground)
    {
        var canon = Canon(gmailBackground);
        if (canon is null) return null;
        // The result is always upper case, because the table's Lanrera values are upper case too.
        // Because of this, SameLanrera still compares through Canon.
        return Rows.FirstOrDefault(r =>
                   string.Equals(r.GmailBackground, canon, StringComparison.OrdinalIgnoreCase))?.Lanrera
               ?? canon.ToUpperInvariant();
    }

    /// <summary>Outlook 프리셋. 표에 없으면 프리셋의 색을 쓴다.</summary>
    public static string? FromOutlookPreset(string? preset)
    {
        var key = CanonPreset(preset);
        if (key == "none") return null;
        return Rows.FirstOrDefault(r => r.OutlookPreset == key)?.Lanrera
               ?? GraphCategoryApiClient.PresetColorHex(key);
    }

    /// <summary>저장된 Gmail 색 값을 Lanrera 표기로 읽는다.</summary>
    public static string? ReadStoredGmail(string? stored)
    {
        var canon = Canon(stored);
        // An unparsable stored value is returned unchanged, including null or blank.
        if (canon is null) return stored;
        if (Rows.FirstOrDefault(r =>
                string.Equals(r.GmailBackground, canon, StringComparison.OrdinalIgnoreCase)) is { } row)
            return row.Lanrera;
        // 예전 픽셀 스냅의 값: 현행 표의 Lanrera 색으로 읽는다.
        return LegacyGmailSnaps.TryGetValue(canon, out var snap) ? snap : stored;
    }

    public static string? ReadStoredOutlook(string? stored)
    {
        var canon = Canon(stored);
        if (canon is null) return stored;
        // The stored hex is compared with each preset's colour. Stored values that match no preset
        // are returned as they are.
        return Rows.FirstOrDefault(r =>
                string.Equals(GraphCategoryApiClient.PresetColorHex(r.OutlookPreset), canon,
                    StringComparison.OrdinalIgnoreCase))?.Lanrera
               ?? stored;
    }

    /// <summary>가져오기 동기화 결정(Gmail).
    /// 같음 → 건드림 없음; 원격이 기준과 같거나 기준이 보류면 → 로컬을 전송(로컬이 없으면 건드림 없음);
    /// 기준이 없고 원격이 무색이며 로컬이 있으면 → 로컬을 전송; 그 밖에는 원격 채택.</summary>
    public static LabelColorSyncDecision DecideGmail(string? local, string? remoteBackground, string? baseline)
    {
        var rem = Canon(remoteBackground) ?? "";
        var loc = Canon(local);
        var locInRem = loc is null ? "" : ToGmail(loc).Background;
        // Matches when the local colour's Gmail background equals the remote one, or when the
        // remote colour reads back (through the table or the legacy snaps) as the same Lanrera
        // colour. The remote value is then recorded as the new baseline.
        if (locInRem == rem || (rem.Length > 0 && SameLanrera(ReadStoredGmail(FromGmail(rem)), loc)))
            return new(LabelColorSyncAction.None, null, null, rem);
        // Keeps three states apart: a null baseline, the pending marker, and an unparsable value
        // that becomes "". For example, a baseline of "#ABC" becomes "" and then equals an empty
        // remote.
        var b = baseline is null ? null
            : baseline == PendingLocal ? PendingLocal : Canon(baseline) ?? "";
        // The remote is unchanged since the last sync, or the local change is still pending, so
        // the local colour wins. With no local colour there is nothing to push, so the baseline is
        // left untouched.
        if (b == PendingLocal || b == rem)
        {
            return loc is null
                ? new(LabelColorSyncAction.None, null, null, null)
                : new(LabelColorSyncAction.PushLocal, null, ToGmail(loc).Background, null);
        }
        // This is the first sync (there is no baseline) and the remote side has no colour, so the
        // local colour seeds it.
        if (b is null && rem.Length == 0 && loc is not null)
            return new(LabelColorSyncAction.PushLocal, null, ToGmail(loc).Background, null);
        // Every other case means the remote changed since the baseline, so the remote colour is
        // taken and recorded. An empty remote gives a null local colour.
        return new(LabelColorSyncAction.AdoptRemote, FromGmail(rem), null, rem);
    }

    /// <summary>가져오기 동기화 결정(Outlook). Gmail과 같은 기준 스냅 비교를 프리셋에 적용한다.</summary>
    public static LabelColorSyncDecision DecideOutlook(string? local, string? remotePreset, string? baseline)
    {
        var rem = CanonPreset(remotePreset);
        var loc = Canon(local);
        var locInRem = ToOutlookPreset(loc);
        if (locInRem == rem || (rem != "none" && SameLanrera(ReadStoredOutlook(FromOutlookPreset(rem)), loc)))
            return new(LabelColorSyncAction.None, null, null, rem);
        // An unknown or blank baseline canonicalises to "none" rather than null. It only counts as
        // the first sync when the baseline is actually null.
        var b = baseline is null ? null : baseline == PendingLocal ? PendingLocal : CanonPreset(baseline);
        if (b == PendingLocal || b == rem)
            return new(LabelColorSyncAction.PushLocal, null, ToOutlookPreset(loc), null);
        if (b is null && rem == "none" && loc is not null)
            return new(LabelColorSyncAction.PushLocal, null, ToOutlookPreset(loc), null);
        return new(LabelColorSyncAction.AdoptRemote, FromOutlookPreset(rem), null, rem);
    }

    /// <summary> "#RRGGBB"를 소문자로, 형식이 맞지 않으면 null로 정규화한다.</summary>
    public static string? Canon(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return null;
        var s = hex.Trim();
        if (s.StartsWith("#", StringComparison.Ordinal)) s = s[1..];
        // Only six hex digits, with or without "#", are accepted. For example, " #ABCDEF " becomes
        // "#abcdef", and "#abc" returns null.
        return s.Length == 6 && int.TryParse(s, NumberStyles.HexNumber,
            CultureInfo.InvariantCulture, out _)
            ? "#" + s.ToLowerInvariant()
            : null;
    }

    /// <summary>알려진 프리셋 키는 소문자로, 그 밖의 값은 "none"으로 정규화한다.</summary>
    public static string CanonPreset(string? preset)
    {
        var key = (preset ?? "").Trim().ToLowerInvariant();
        // Any value whose colour GraphCategoryApiClient cannot find becomes "none". Blank and null
        // inputs therefore compare equal to an unset preset.
        return GraphCategoryApiClient.PresetColorHex(key) is null ? "none" : key;
    }

    public static bool SameLanrera(string? a, string? b) => Canon(a) == Canon(b);

    private static Row? RowOf(string? lanreraHex)
        => Canon(lanreraHex) is { } canon
            ? Rows.FirstOrDefault(r => string.Equals(r.Lanrera, canon, StringComparison.OrdinalIgnoreCase))
            : null;

    /// <summary>참조색 대비 후보색의 비용. 무채색과 유채색 사이는 무한대,
    /// 그 밖에는 CMC 색차이고 유채색이면 색상 거리 × 색상 가중을 더한다.</summary>
    public static double PerceptualCost(string? reference, string? candidate)
    {
        var refC = ParseRgb(reference);
        var candC = ParseRgb(candidate);
        if (refC is not { } r || candC is not { } a) return double.PositiveInfinity;
        var rl = Lab(r);
        var al = Lab(a);
        var refAchro = Math.Sqrt(rl.A * rl.A + rl.B * rl.B) < AchromaticChroma;
        var canAchro = Math.Sqrt(al.A * al.A + al.B * al.B) < AchromaticChroma;
        // Grey is never matched to a coloured swatch, or the reverse, however small the Lab
        // distance.
        if (refAchro != canAchro) return double.PositiveInfinity;
        var d = Cmc(rl, al);
        // Hue distance is measured in HSV degrees (0–180). For example, a 40° gap adds 0.35 × 40 =
        // 14 to the CMC distance.
        if (!refAchro) d += HueWeight * HueDiff(HsvHue(r), HsvHue(a));
        return d;
    }

    /// <summary>후보 중 대상과 가장 가까운 색을 고른다. 같은 색이 있으면 그것을 준다.</summary>
    /// <param name="target">대상 색.</param>
    /// <param name="candidates">후보 색 집합.</param>
    public static string NearestOf(string target, IEnumerable<string> candidates)
    {
        var list = candidates.ToList();
        // An exact match is returned before scoring, since its cost would otherwise be 0 anyway.
        // Comparison goes through Canon, so "#FFFFFF" matches "#ffffff".
        if (list.FirstOrDefault(c => string.Equals(Canon(c), Canon(target), StringComparison.Ordinal)) is { } same)
            return same;
        string? bestColor = null;
        double best = double.PositiveInfinity;
        foreach (var c in list)
        {
            var d = PerceptualCost(target, c);
            if (d < best)
            {
                best = d;
                bestColor = c;
            }
        }
        // Every candidate can be infinite when the target is achromatic and all candidates are
        // chromatic, or the reverse. The code then falls back to plain CMC distance across that
        // split.
        if (bestColor is not null) return bestColor;
        // An unparsable target has no Lab value, so the first candidate is returned. An empty
        // candidate list throws here.
        if (ParseRgb(target) is not { } tc) return list[0];
        var lt = Lab(tc);
        return list.OrderBy(c => ParseRgb(c) is { } ac ? Cmc(lt, Lab(ac)) : double.PositiveInfinity).First();
    }

    /// <summary>무채색인지 판단한다.</summary>
    public static bool IsAchromatic(string? hex)
    {
        var rgb = ParseRgb(hex);
        if (rgb is not { } c) return false;
        var lab = Lab(c);
        return Math.Sqrt(lab.A * lab.A + lab.B * lab.B) < AchromaticChroma;
    }

    private static (double R, double G, double B)? ParseRgb(string? hex)
    {
        var canon = Canon(hex);
        if (canon is null) return null;
        var v = int.Parse(canon[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return ((v >> 16 & 0xFF) / 255.0, (v >> 8 & 0xFF) / 255.0, (v & 0xFF) / 255.0);
    }

    private static (double L, double A, double B) Lab((double R, double G, double B) c)
    {
        double Lin(double v) => v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        double F(double t) => t > 0.008856451679035631 ? Math.Cbrt(t) : t / 0.12841854934601665 + 0.13793103448275862;
        var r = Lin(c.R); var g = Lin(c.G); var b = Lin(c.B);
        var x = 0.4124564 * r + 0.3575761 * g + 0.1804375 * b;
        var y = 0.2126729 * r + 0.7151522 * g + 0.0721750 * b;
        var z = 0.0193339 * r + 0.1191920 * g + 0.9503041 * b;
        var fx = F(x / 0.95047); var fy = F(y / 1.00000); var fz = F(z / 1.08883);
        return (116 * fy - 16, 500 * (fx - fy), 200 * (fy - fz));
    }

    /// <summary>CMC(l:c = 1:1) 색차.</summary>
    private static double Cmc((double L, double A, double B) r, (double L, double A, double B) s)
    {
        var c1 = Math.Sqrt(r.A * r.A + r.B * r.B);
        var c2 = Math.Sqrt(s.A * s.A + s.B * s.B);
        var dl = r.L - s.L;
        var dc = c1 - c2;
        var da = r.A - s.A;
        var db = r.B - s.B;
        // Clamped at zero because rounding can make the ΔH² difference slightly negative.
        var dh2 = Math.Max(da * da + db * db - dc * dc, 0);
        var h = (Math.Atan2(r.B, r.A) * 180 / Math.PI + 360) % 360;
        var f = Math.Sqrt(Math.Pow(c1, 4) / (Math.Pow(c1, 4) + 1900));
        var t = h >= 164 && h <= 345
            ? 0.56 + Math.Abs(0.2 * Math.Cos((h + 168) * Math.PI / 180))
            : 0.36 + Math.Abs(0.4 * Math.Cos((h + 35) * Math.PI / 180));
        // Below L 16, CMC uses a fixed SL of 0.511 instead of the formula.
        var sl = r.L < 16 ? 0.511 : 0.040975 * r.L / (1 + 0.01765 * r.L);
        var sc = 0.0638 * c1 / (1 + 0.0131 * c1) + 0.638;
        var sh = sc * (f * t + 1 - f);
        return Math.Sqrt(dl / sl * (dl / sl) + dc / sc * (dc / sc) + dh2 / (sh * sh));
    }

    private static double HsvHue((double R, double G, double B) c)
    {
        var mx = Math.Max(c.R, Math.Max(c.G, c.B));
        var mn = Math.Min(c.R, Math.Min(c.G, c.B));
        var d = mx - mn;
        if (d <= 0) return 0;
        // For the red maximum, % keeps the result within ±6. A negative hue is then wrapped to
        // 0–360, so pure magenta (1,0,1) gives −60 + 360 = 300.
        double h = mx == c.R ? (c.G - c.B) / d % 6
                 : mx == c.G ? (c.B - c.R) / d + 2
                 :              (c.R - c.G) / d + 4;
        h *= 60;
        return h < 0 ? h + 360 : h;
    }

    private static double HueDiff(double a, double b)
    {
        // Takes the shorter way round the circle, so 350° and 10° differ by 20°, not 340°.
        var d = Math.Abs(a - b) % 360;
        return Math.Min(d, 360 - d);
    }

    /// <param name="Lanrera">Lanrera 라벨 색(#RRGGBB).</param>
    /// <param name="GmailBackground">Gmail이 받아들이는 배경색.</param>
    /// <param name="GmailText">Gmail 라벨 글자색.</param>
    /// <param name="OutlookPreset">Graph categoryDetails의 preset 값.</param>
    public sealed record Row(string Lanrera, string GmailBackground, string GmailText, string OutlookPreset);
}
