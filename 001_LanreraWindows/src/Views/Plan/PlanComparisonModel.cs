/*
 * Defines read-only cell and row models for the plan comparison table. A cell is a check mark, a
 * dash or plain text, and its color comes from theme tokens with fixed fallbacks. A row holds a
 * feature label, four tier cells and a striping flag.
 */
namespace Lanrera.Windows.Views.Plan;

/// <summary>비교표 셀 — 원작 PlanComparisonRow.cell(text/isCheck/isDash).</summary>
public sealed class PlanCell
{
    public string Text { get; private init; } = "";
    public bool IsCheck { get; private init; }
    public bool IsDash { get; private init; }

    // 원작 cellContent if/else: ✓=.green, —=.tertiary(반투명 회색), text=.primary.
    public uint TextArgb => IsCheck
        ? ViewModels.ThemeTokens.Color("LanreraSuccess", Windows.ViewModels.ArgbColor.FromRgb(52, 199, 89))
        : IsDash
        ? Windows.ViewModels.ArgbColor.FromArgb(128, 107, 107, 112)
        : ViewModels.ThemeTokens.Color("LanreraTextPrimary", Windows.ViewModels.ArgbColor.FromRgb(23, 28, 38));

    /// <summary>
    /// The setters are private init, so these factories are the only way to set the flags. Plain
    /// never sets either flag, so even "✓" passed as text gets the primary color.
    /// </summary>
    public static PlanCell Check() => new() { IsCheck = true, Text = "✓" };
    public static PlanCell Dash() => new() { IsDash = true, Text = "—" };
    public static PlanCell Plain(string t) => new() { Text = t };
}

/// <summary>비교표 행 — 원작 PlanComparisonRow.</summary>
public sealed class PlanComparisonRow
{
    public string Feature { get; }

    /// <summary>컬럼 Free/Pro/Lifetime/Team 순
    /// (원작 ValueFree/ValuePro/ValueLifetime/ValueTeam 튜플 순서).</summary>
    public PlanCell ValueFree { get; }
    public PlanCell ValuePro { get; }
    public PlanCell ValueLifetime { get; }
    public PlanCell ValueTeam { get; }

    /// <summary>짝수 행 여부(행 배경 구분용).</summary>
    public bool IsEven { get; }

    public PlanComparisonRow(string feature, PlanCell[] values, bool isEven)
    {
        Feature = feature;
        // ElementAtOrDefault yields null past the end of the array, so missing tiers become dash
        // cells, and entries beyond index 3 are ignored.
        ValueFree = values.ElementAtOrDefault(0) ?? PlanCell.Dash();
        ValuePro = values.ElementAtOrDefault(1) ?? PlanCell.Dash();
        ValueLifetime = values.ElementAtOrDefault(2) ?? PlanCell.Dash();
        ValueTeam = values.ElementAtOrDefault(3) ?? PlanCell.Dash();
        IsEven = isEven;
    }
}
