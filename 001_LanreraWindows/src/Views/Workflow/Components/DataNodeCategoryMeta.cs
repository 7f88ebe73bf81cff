using Lanrera.Windows.Insights;
namespace Lanrera.Windows.Views.Workflow.Components;

/// <summary>
/// DataNodeCategory 표시 이름/아이콘/색.
/// </summary>
public static class DataNodeCategoryMeta
{
    /// <summary>카테고리 표시 이름 (국지화)</summary>
    public static string DisplayName(this DataNodeCategory c) => c switch
    {
        DataNodeCategory.CurrentMail => InsightLocalizer.L("wf.dataNodeCategory.currentMail.name"),
        DataNodeCategory.CurrentSender => InsightLocalizer.L("wf.dataNodeCategory.currentSender.name"),
        DataNodeCategory.CurrentRecipient => InsightLocalizer.L("wf.dataNodeCategory.currentRecipient.name"),
        DataNodeCategory.SubjectTemplate => InsightLocalizer.L("wf.dataNodeCategory.subjectTemplate.name"),
        DataNodeCategory.MailArchive => InsightLocalizer.L("wf.dataNodeCategory.mailArchive.name"),
        DataNodeCategory.History => InsightLocalizer.L("wf.dataNodeCategory.history.name"),
        DataNodeCategory.Context => InsightLocalizer.L("wf.dataNodeCategory.context.name"),
        DataNodeCategory.System => InsightLocalizer.L("wf.dataNodeCategory.system.name"),
        _ => c.ToString()
    };

    /// <summary>SF Symbols 아이콘 이름</summary>
    public static string IconName(this DataNodeCategory c) => c switch
    {
        DataNodeCategory.CurrentMail => "envelope.badge.fill",
        DataNodeCategory.CurrentSender => "person.crop.circle.fill",
        DataNodeCategory.CurrentRecipient => "person.2.fill",
        DataNodeCategory.SubjectTemplate => "text.badge.checkmark",
        DataNodeCategory.MailArchive => "tray.2.fill",
        DataNodeCategory.History => "clock.arrow.circlepath",
        DataNodeCategory.Context => "building.2.fill",
        DataNodeCategory.System => "gearshape.fill",
        _ => "circle"
    };

    /// <summary>카테고리 대표 색(카테고리별 강조색).</summary>
    public static string ColorHex(this DataNodeCategory c) => c switch
    {
        DataNodeCategory.CurrentMail => "#0A84FF", // 블루
        DataNodeCategory.CurrentSender => "#34C759", // 그린
        DataNodeCategory.CurrentRecipient => "#06B6D4", // 시안
        DataNodeCategory.SubjectTemplate => "#30D158", // 그린
        DataNodeCategory.MailArchive => "#5E5CE6", // 인디고
        DataNodeCategory.History => "#FF9F0A", // 오렌지
        DataNodeCategory.Context => "#AF52DE", // 퍼플
        DataNodeCategory.System => "#8E8E93", // 그레이(보조)
        _ => "#8E8E93"
    };
}
