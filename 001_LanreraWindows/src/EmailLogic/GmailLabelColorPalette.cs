/*
 * Maps any hex colour to the nearest background colour the Gmail API accepts for labels, and picks
 * a readable text colour for it. Nearest hands the lookup over the fixed Backgrounds table to
 * LabelColorMap.NearestOf. It then weighs the chosen colour's brightness to choose black or white
 * text.
 */
namespace Lanrera.Windows.EmailLogic;

/// <summary>Gmail 라벨이 받는 배경색 팔레트 — 표에 없는 색은 가장 가까운 허용색으로 바꾼다.</summary>
public static class GmailLabelColorPalette
{
    /// <summary>Gmail API 가 허용하는 라벨 배경색.</summary>
    public static readonly IReadOnlyList<string> Backgrounds =
    [
        "#000000", "#434343", "#666666", "#999999", "#cccccc", "#efefef", "#f3f3f3", "#ffffff",
        "#fb4c2f", "#ffad47", "#fad165", "#16a766", "#43d692", "#4a86e8", "#a479e2", "#f691b3",
        "#f6c5be", "#ffe6c7", "#fef1d1", "#b9e4d0", "#c6f3de", "#c9daf8", "#e4d7f5", "#fcdee8",
        "#efa093", "#ffd6a2", "#fce8b3", "#89d3b2", "#a0eac9", "#a4c2f4", "#d0bcf1", "#fbc8d9",
        "#e66550", "#ffbc6b", "#fcda83", "#44b984", "#68dfa9", "#6d9eeb", "#b694e8", "#f7a7c0",
        "#cc3a21", "#eaa041", "#f2c960", "#149e60", "#3dc789", "#3c78d8", "#8e63ce", "#e07798",
        "#ac2b16", "#cf8933", "#d5ae49", "#0b804b", "#2a9c68", "#285bac", "#653e9b", "#b65775",
        "#822111", "#a46a21", "#aa8831", "#076239", "#1a764a", "#1c4587", "#41236d", "#83334c",
    ];

    /// <summary>가장 가까운 허용 배경색과, 그 위에서 읽히는 글자색(밝으면 검정, 어두우면 흰색).</summary>
    public static (string Background, string Text) Nearest(string hex)
    {
        var background = LabelColorMap.NearestOf(hex, Backgrounds);
        // Brightness above 0.55 gets black text. For example, #4a86e8 gives (0.299·74 + 0.587·134
        // + 0.114·232)/255 ≈ 0.50, so its text is white, while #ffffff gives 1.0 and black text.
        return (background, Luminance(background) > 0.55 ? "#000000" : "#ffffff");
    }

    private static double Luminance(string hex)
    {
        var h = hex.TrimStart('#');
        // Expects six hex digits after the optional '#'; a shorter string throws from Substring.
        double r = Convert.ToInt32(h[..2], 16), g = Convert.ToInt32(h.Substring(2, 2), 16), b = Convert.ToInt32(h.Substring(4, 2), 16);
        return (0.299 * r + 0.587 * g + 0.114 * b) / 255.0;
    }
}
