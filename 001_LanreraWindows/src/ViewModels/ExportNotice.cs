using Lanrera.Windows.Insights;

namespace Lanrera.Windows.ViewModels;

/// <summary>Tells the user that saving or opening an exported file failed.</summary>
public static class ExportNotice
{
    public static void SaveFailed()
        => UserPrompt.Notify(InsightLocalizer.L("export.saveFailedTitle"), InsightLocalizer.L("export.saveFailedBody"), InsightLocalizer.L("common.ok"));

    public static void OpenFailed()
        => UserPrompt.Notify(InsightLocalizer.L("export.openFailedTitle"), InsightLocalizer.L("export.openFailedBody"), InsightLocalizer.L("common.ok"));
}
