/*
 * Turns palette indices, hex strings and email addresses into colors, and gives packed ARGB values
 * for the light and dark canvas. A person's color starts from a hash of the email into the
 * 20-entry palette. DistinctNeighborColorIndices then changes it only where a touching circle
 * already holds that color. BubbleRadius scales organization bubbles by the square root of their
 * count, so area grows roughly with count.
 */
namespace Lanrera.Windows.NetworkCanvas;

using System;
using System.Collections.Generic;

using Lanrera.Windows.ViewModels;

/// <summary>
/// 네트워크 워크스페이스 표시 토큰. Mac: NetworkWorkspaceTheme.swift (NSColor → sRGB).
/// </summary>
public static class NetworkWorkspaceTheme
{
    public const double PaneHeaderHeight = 44;

    /// <summary>
    /// Euclidean distance in 0–1 RGB space that a replacement color must keep from every neighbor's
    /// color in the first search pass of DistinctNeighborColorIndices.
    /// </summary>
    const double SimilarRgbDistance = 0.22;

    // MARK: - 단체 팔레트 — 20색

    static readonly (double R, double G, double B)[] Palette =
    {
        (0.36, 0.56, 0.98), (0.35, 0.83, 0.62), (0.58, 0.37, 0.73), (0.97, 0.58, 0.27), (0.90, 0.36, 0.38),
        (0.27, 0.78, 0.80), (0.96, 0.45, 0.66), (0.45, 0.72, 0.97), (0.55, 0.78, 0.25), (1.00, 0.70, 0.28),
        (0.40, 0.51, 0.84), (0.18, 0.74, 0.55), (0.78, 0.49, 0.82), (0.95, 0.62, 0.45), (0.31, 0.66, 0.86),
        (0.86, 0.52, 0.30), (0.52, 0.58, 0.93), (0.36, 0.72, 0.42), (0.93, 0.42, 0.51), (0.00, 0.66, 0.64),
    };

    public static Rgba PaletteRgba(int index) // canvasPaletteRGBA — 팔레트 순환
    {
        // C# remainder keeps the sign of the dividend, so negatives are shifted back into range:
        // index -1 gives -1 % 20 = -1, then 19.
        int i = index % Palette.Length;
        if (i < 0) i += Palette.Length;
        var (r, g, b) = Palette[i];
        return new Rgba(r, g, b, 1);
    }

    public static Rgba HexRgba(string hex) // canvasRGBA(hex:) — 파싱 실패 = 중립 색
    {
        if (string.IsNullOrEmpty(hex)) return Neutral;
        string t = hex.StartsWith("#") ? hex[1..] : hex;
        // Only exactly six hex digits are accepted, so three-digit shorthand or an added alpha
        // pair falls back to Neutral; "#FF8000" gives v = 0xFF8000, so r = 1, g = 128/255 ≈ 0.502,
        // b = 0.
        if (t.Length != 6 || !int.TryParse(t, System.Globalization.NumberStyles.HexNumber, null, out var v)) return Neutral;
        return new Rgba(((v >> 16) & 0xFF) / 255.0, ((v >> 8) & 0xFF) / 255.0, (v & 0xFF) / 255.0, 1);
    }

    /// <summary>담당자 identity 색 인덱스(hash-only, djb2 — 리스트 순서 없음).</summary>
    public static int PeopleColorIndex(string email)
    {
        unchecked
        {
            long hash = 5381;
            // djb2 with overflow allowed to wrap, so the index depends only on the characters and
            // not on list position.
            foreach (char c in email) hash = hash * 33 + c;
            int index = (int)(Math.Abs(hash) % Palette.Length);
            return (index + Palette.Length) % Palette.Length;
        }
    }

    /// <summary>
    /// Slack grows with size: two circles of radius 20 get 0.5 + 0.4 = 0.9, so centers up to 40.9
    /// apart count as touching.
    /// </summary>
    static double TouchTolerance(double r1, double r2) => 0.5 + 0.01 * (r1 + r2);

    static double RgbDistance(int a, int b)
    {
        var (r1, g1, b1) = Palette[a];
        var (r2, g2, b2) = Palette[b];
        return Math.Sqrt((r1 - r2) * (r1 - r2) + (g1 - g2) * (g1 - g2) + (b1 - b2) * (b1 - b2));
    }

    /// <summary>겹치거나 닿는 이웃과 색이 겹치지 않도록 순서대로 greedy 색 할당.</summary>
    public static int[] DistinctNeighborColorIndices(IReadOnlyList<(string email, double x, double y, double r)> circles)
    {
        int n = circles.Count;
        var neighbors = new List<int>[n];
        for (int i = 0; i < n; i++) neighbors[i] = new List<int>();
        for (int i = 0; i < n; i++)
        {
            for (int j = i + 1; j < n; j++)
            {
                var (_, x1, y1, r1) = circles[i];
                var (_, x2, y2, r2) = circles[j];
                double dx = x1 - x2, dy = y1 - y2;
                // Squared distances are compared, which avoids a square root per pair.
                if (dx * dx + dy * dy <= (r1 + r2 + TouchTolerance(r1, r2)) * (r1 + r2 + TouchTolerance(r1, r2)))
                {
                    neighbors[i].Add(j);
                    neighbors[j].Add(i);
                }
            }
        }
        // Circles are colored in list order, and only earlier neighbors (nb < idx) constrain a
        // circle because later ones have no color yet, so the result depends on input order.
        var assigned = new int[n];
        for (int idx = 0; idx < n; idx++)
        {
            int desired = PeopleColorIndex(circles[idx].email);
            var neighborSet = new HashSet<int>();
            foreach (int nb in neighbors[idx])
                if (nb < idx) neighborSet.Add(assigned[nb]);
            if (!neighborSet.Contains(desired))
            {
                assigned[idx] = desired;
                continue;
            }
            // Walks forward from the hashed color and takes the first index that no neighbor uses
            // and that is at least SimilarRgbDistance from every neighbor color.
            int pick = -1;
            for (int offset = 1; offset < Palette.Length; offset++)
            {
                int candidate = (desired + offset) % Palette.Length;
                if (neighborSet.Contains(candidate)) continue;
                bool allFar = true;
                foreach (int c in neighborSet)
                    if (RgbDistance(candidate, c) < SimilarRgbDistance) { allFar = false; break; }
                if (allFar) { pick = candidate; break; }
            }
            // If no candidate passes the similarity test, any index unused by neighbors is taken.
            // If every other index is used, the hashed color stays even though it clashes.
            if (pick < 0)
                for (int offset = 1; offset < Palette.Length; offset++)
                {
                    int candidate = (desired + offset) % Palette.Length;
                    if (!neighborSet.Contains(candidate)) { pick = candidate; break; }
                }
            assigned[idx] = pick >= 0 ? pick : desired;
        }
        return assigned;
    }

    /// <summary>담당자 원판 색 — 이메일 hash → canvasPalette.</summary>
    public static Rgba PersonColor(string email) => PaletteRgba(PeopleColorIndex(email));

    /// <summary>단체 버블 원판 반경 — sqrt(count)/sqrt(max) 선형 매핑(13~50). max=0이면 최소 원판.</summary>
    public static double BubbleRadius(int count, int maxCount)
    {
        if (maxCount <= 0) return 13;
        // Count is clamped to at least 1; count 4 with max 16 gives ratio 0.5, so 13 + 18.5 =
        // 31.5. A count above max clamps to 50.
        double ratio = Math.Sqrt(Math.Max(count, 1)) / Math.Sqrt(maxCount);
        return 13 + 37 * Math.Min(Math.Max(ratio, 0), 1);
    }

    // MARK: - 캔버스 팔레트 — 순수 정수 ARGB(UI 타입 의존 없이 공유)

    public static CanvasPaletteArgb CanvasPalette(bool dark) => new(
        CanvasBackground(dark), PanelBackground(dark), Divider(dark), PrimaryText(dark), SecondaryText(dark), NeutralBubble(dark));

    public static uint CanvasBackground(bool dark)
        => dark ? Rgb(0.10, 0.10, 0.12) : Rgb(0.97, 0.975, 0.980);

    public static uint PanelBackground(bool dark)
        => dark ? Rgb(0.13, 0.13, 0.155) : 0xFFFFFFFF;

    public static uint Divider(bool dark)
        => dark ? White(0.09) : Black(0.08);

    public static uint PrimaryText(bool dark)
        => dark ? White(0.92) : Black(0.85);

    public static uint SecondaryText(bool dark)
        => dark ? White(0.55) : Black(0.45);

    public static uint NeutralBubble(bool dark)
        => dark ? White(0.16) : Black(0.08);

    /// <summary>
    /// Clamps to 0–1 before scaling; 0.5 × 255 = 127.5 rounds away from zero to 128.
    /// </summary>
    static byte B255(double v)
        => (byte)Math.Round(Math.Clamp(v, 0, 1) * 255, MidpointRounding.AwayFromZero);

    static uint Rgb(double r, double g, double b) => ArgbColor.FromRgb(B255(r), B255(g), B255(b));

    static uint White(double a) => ArgbColor.FromArgb(B255(a), 255, 255, 255);

    static uint Black(double a) => ArgbColor.FromArgb(B255(a), 0, 0, 0);

    /// <summary>중립 색 rgba(hex 파싱 실패 시).</summary>
    public static readonly Rgba Neutral = new(0.62, 0.62, 0.66, 1);
}

/// <summary>네트워크 캔버스 고정 팔레트 — UI 타입이 없는 순수 ARGB(UI 색 타입으로의
/// 변환은 소비하는 쪽이 한다).</summary>
public readonly record struct CanvasPaletteArgb(
    uint Background,
    uint Panel,
    uint Divider,
    uint PrimaryText,
    uint SecondaryText,
    uint NeutralBubble);
