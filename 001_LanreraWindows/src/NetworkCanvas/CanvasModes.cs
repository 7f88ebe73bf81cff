using System.Globalization;
using Lanrera.Windows.Models;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.NetworkCanvas;

/// <summary>캔버스 버블 색칠 기준.</summary>
public enum PeopleColorMode
{
    People,
    Account,
    Organization,
    PerPerson,
    Subscriptions,
}

/// <summary>오른쪽 패널 탭.</summary>
public enum RightPaneTab
{
    Organization,
    Mail,
}

/// <summary>네트워크 캔버스 튜토리얼 단계 — 순서대로 진행한다.</summary>
public enum CanvasTutorialPhase
{
    NetworkIntro,
    CanvasExplore,
    AiOrgProposal,
    Completed,
}

/// <summary>조직 추천 요청 방식 — 튜토리얼(첫 실행)과 전체 추천.</summary>
public enum RecommendationMode
{
    Tutorial,
    Full,
}

/// <summary>조직 추천 세분도 — 보낸 곳 기준 / 메일 종류 기준.</summary>
public enum RecommendationGranularity
{
    ByOrganization,
    ByMailType,
}

/// <summary>조직 추천 범위 — 모든 메일 / 업무 메일만.</summary>
public enum RecommendationScope
{
    AllEmails,
    SelectedOnly,
}

public static class RecommendationExtensions
{
    /// <summary>요청 방식의 기본 프롬프트.</summary>
    public static string Prompt(this RecommendationMode mode) => mode switch
    {
        RecommendationMode.Tutorial => "Suggest a few organizations from my most frequent senders to get started.",
        _ => "Group my contacts into organizations.",
    };

    /// <summary>서버·제안 서비스로 보내는 세분도 값(<see cref="OrgProposal.GranularityAffiliation"/> 등).</summary>
    public static string WireValue(this RecommendationGranularity granularity) => granularity switch
    {
        RecommendationGranularity.ByMailType => OrgProposal.GranularityMailType,
        _ => OrgProposal.GranularityAffiliation,
    };

    /// <summary>서버·제안 서비스로 보내는 범위 값 — 업무만은 <see cref="OrgProposal.ScopeWork"/>.</summary>
    public static string WireValue(this RecommendationScope scope) => scope switch
    {
        RecommendationScope.SelectedOnly => OrgProposal.ScopeWork,
        _ => "all",
    };
}

/// <summary>메일 작업 시트 종류.</summary>
public enum MailActionSheetKind
{
    Label,
    Share,
    Remind,
}

/// <summary>열린 메일 작업 시트 — 종류와 대상 메일들.</summary>
public sealed record MailActionSheet(MailActionSheetKind Kind, IReadOnlyList<EmailEntity> Emails)
{
    /// <summary>첫 대상 메일.</summary>
    public EmailEntity Email => Emails[0];
}

/// <summary>0..1 sRGB 색.</summary>
public readonly record struct Rgba(double R, double G, double B, double A)
{
    static byte B255(double v)
        => (byte)Math.Round(Math.Clamp(v, 0, 1) * 255, MidpointRounding.AwayFromZero);

    /// <summary>AARRGGBB 정수.</summary>
    public uint ToArgb() => ArgbColor.FromArgb(B255(A), B255(R), B255(G), B255(B));

    /// <summary>#RRGGBB.</summary>
    public string ToHex() => "#" + B255(R).ToString("X2", CultureInfo.InvariantCulture)
        + B255(G).ToString("X2", CultureInfo.InvariantCulture)
        + B255(B).ToString("X2", CultureInfo.InvariantCulture);
}
