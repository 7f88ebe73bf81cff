/*
 * Supplies the crew settings view with its display strings, its fixed choice lists and two
 * tab-styling value converters. Each string is looked up through AppCopy.L by key on every read.
 * The option arrays hold the choices in the order they are offered. Both converters ask
 * CrewTabMatch.Is whether the bound value and the converter parameter name the same tab, then
 * return a highlighted or a plain brush.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using global::Avalonia.Controls.ApplicationLifetimes;
using Lanrera.Windows.Services;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Crew;
using Lanrera.Windows.Views.Settings;

namespace Lanrera.Avalonia.Views.Crew;

/// <summary>
/// Properties are computed, not stored: every get calls AppCopy.L again, so the text is whatever
/// AppCopy returns at that moment rather than a value captured once.
/// </summary>
public static class CrewSettingsCopy
{
    public static string Done => AppCopy.L("common.done");
    public static string Add => AppCopy.L("common.add");

    public static string TabOverview => AppCopy.L("crew.overview");
    public static string TabSchedule => AppCopy.L("crew.schedule");
    public static string TabDrafting => AppCopy.L("crew.draftingStyle");

    public static string BasicInfo => AppCopy.L("agent.basicInfo");
    public static string NameLabel => AppCopy.L("agent.nameLabel");
    public static string DescLabel => AppCopy.L("agent.descLabel");

    public static string MonitoringAccounts => AppCopy.L("agent.monitoringAccounts");
    public static string AccountDesc => AppCopy.L("crew.accountDesc");
    public static string AddAccountHint => AppCopy.L("crew.addAccount");

    public static string AutomationLevel => AppCopy.L("agent.automationLevel");
    public static string AddRule => AppCopy.L("agent.addRule");
    public static string MonitoringRules => AppCopy.L("agent.monitoringRules");
    public static string RuleDesc => AppCopy.L("crew.ruleDesc");
    public static string RuleAutoDesc => AppCopy.L("crew.ruleAutoDesc");

    public static string ReportSchedule => AppCopy.L("agent.reportSchedule");
    public static string EnableReport => AppCopy.L("agent.enableReport");
    public static string Frequency => AppCopy.L("agent.frequency");
    public static string TimeLabel => AppCopy.L("agent.timeLabel");

    public static string ReplyStyle => AppCopy.L("agent.replyStyle");
    public static string DefaultLang => AppCopy.L("agent.defaultLang");
    public static string Signature => AppCopy.L("agent.signature");
    public static string TonePreset => AppCopy.L("agent.tonePreset");
}

/// <summary>
/// Each array is built once by its static initializer, and its element order is the order in which
/// a control bound to it lists the choices.
/// </summary>
public static class CrewSettingsOptions
{
    public static MailFilterType[] FilterTypes { get; } =
    {
        MailFilterType.Sender,
        MailFilterType.Subject,
        MailFilterType.Keyword,
        MailFilterType.Domain,
        MailFilterType.Label
    };

    public static MonitoringAction[] Actions { get; } =
    {
        MonitoringAction.CollectData,
        MonitoringAction.SuggestWorkflow,
        MonitoringAction.AutoProcess,
        MonitoringAction.NotifyUser
    };

    public static ReportFrequency[] Frequencies { get; } =
    {
        ReportFrequency.Realtime,
        ReportFrequency.Daily,
        ReportFrequency.Weekly
    };

    /// <summary>
    /// Language choices are plain code strings rather than enum values like the other lists.
    /// </summary>
    public static string[] Languages { get; } = { "ja", "en", "zh" };

    public static CrewAutomationLevel[] AutomationLevels { get; } =
    {
        CrewAutomationLevel.Observe,
        CrewAutomationLevel.Suggest,
        CrewAutomationLevel.SemiAuto,
        CrewAutomationLevel.FullAuto
    };
}

/// <summary>
/// Sets a tab's background: transparent when the tab is not the active one, a faint tint when it
/// is.
/// </summary>
public sealed class CrewSettingsTabActiveConverter : global::Avalonia.Data.Converters.IValueConverter
{
    public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (!CrewTabMatch.Is(value, parameter))
        {
            return global::Avalonia.Media.Brushes.Transparent;
        }

        // Same RGB as the active foreground (255,166,64) but at alpha 20 of 255, roughly 8%
        // opacity, so the tint stays behind the text; a new brush is allocated on each call.
        return new global::Avalonia.Media.SolidColorBrush(
            global::Avalonia.Media.Color.FromArgb(20, 255, 166, 64));
    }

    /// <summary>
    /// The converter works one way only: DoNothing tells the binding to leave its source untouched
    /// when the target changes.
    /// </summary>
    public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return global::Avalonia.Data.BindingOperations.DoNothing;
    }
}

/// <summary>
/// Uses the same CrewTabMatch.Is test as the background converter, so a tab's tint and text colour
/// switch together.
/// </summary>
public sealed class CrewSettingsTabForegroundConverter : global::Avalonia.Data.Converters.IValueConverter
{
    public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (!CrewTabMatch.Is(value, parameter))
        {
            // Inactive tabs take the LanreraTextSecondaryBrush resource through
            // CrewTabMatch.AppBrush instead of a fixed colour.
            return CrewTabMatch.AppBrush("LanreraTextSecondaryBrush");
        }

        return new global::Avalonia.Media.SolidColorBrush(
            global::Avalonia.Media.Color.FromRgb(255, 166, 64));
    }

    public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return global::Avalonia.Data.BindingOperations.DoNothing;
    }
}
