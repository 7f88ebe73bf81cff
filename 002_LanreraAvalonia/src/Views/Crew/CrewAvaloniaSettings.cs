/*
 * Avalonia value converters for the crew settings view, all one-way because each ConvertBack
 * returns BindingOperations.DoNothing and so never writes back to the source. The tab font-weight
 * converter relies on CrewTabMatch.Is to compare the bound tab with a tab name passed as the
 * converter parameter. The other converters turn report frequency, counts, enum values and
 * language codes into booleans or display text. CrewTabMatch also looks up theme brushes in
 * application resources and falls back to gray.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Lanrera.Windows.Views.Crew;

namespace Lanrera.Avalonia.Views.Crew;

/// <summary>입력 파라미터와 <see cref="CrewSettingsTab"/> 일치 시 SemiBold.</summary>
public sealed class CrewSettingsTabFontWeightConverter : IValueConverter
{
    /// <summary>
    /// The bound value must be a CrewSettingsTab and the parameter a string naming one; a match
    /// gives SemiBold, while a null or unparseable parameter or a non-tab value gives Normal.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        CrewTabMatch.Is(value, parameter) ? FontWeight.SemiBold : FontWeight.Normal;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BindingOperations.DoNothing;
}

/// <summary>에이전트 설정 제목.</summary>
public sealed class CrewSettingsTitleConverter : IValueConverter
{
    /// <summary>
    /// A null or non-string value is formatted as an empty string into the agent.settingsFormat
    /// copy entry.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Lanrera.Windows.ViewModels.AppCopy.L("agent.settingsFormat", value as string ?? string.Empty);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BindingOperations.DoNothing;
}

/// <summary>리포트 빈도가 즉시(Realtime)가 아닐 때 true.</summary>
public sealed class CrewFreqNotRealtimeConverter : IValueConverter
{
    /// <summary>
    /// Null or any non-ReportFrequency value yields false.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is ReportFrequency f && f != ReportFrequency.Realtime;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BindingOperations.DoNothing;
}

/// <summary>int Count == 0 (빈 상태 표시용).</summary>
public sealed class CrewCountIsZeroConverter : IValueConverter
{
    /// <summary>
    /// Anything that is not an int, including null, is treated as empty and yields true; negative
    /// counts also yield true, while 3 yields false.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is int n ? n <= 0 : true;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BindingOperations.DoNothing;
}

/// <summary>열거형 → 표시 문자열 (MailFilterType/MonitoringAction/ReportFrequency/CrewAutomationLevel).</summary>
public sealed class CrewEnumLabelConverter : IValueConverter
{
    /// <summary>
    /// Dispatches on the runtime type to the matching CrewMeta display name; other types fall back
    /// to ToString, and null gives an empty string.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        MailFilterType m => CrewMeta.MailFilterTypeDisplayName(m),
        MonitoringAction m => CrewMeta.MonitoringActionDisplayName(m),
        ReportFrequency f => CrewMeta.ReportFrequencyDisplayName(f),
        CrewAutomationLevel a => CrewMeta.AutomationLevelDisplayName(a),
        _ => value?.ToString() ?? string.Empty,
    };

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BindingOperations.DoNothing;
}

/// <summary>언어 코드(ko/en/ja) → 표시명.</summary>
public sealed class CrewLanguageLabelConverter : IValueConverter
{
    /// <summary>
    /// Only "ko" goes through localized copy; "en" and "ja" always show fixed native names, and any
    /// other code is shown as given.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        "ko" => Lanrera.Windows.ViewModels.AppCopy.L("agent.korean"),
        "en" => "English",
        "ja" => "日本語",
        _ => value?.ToString() ?? string.Empty,
    };

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BindingOperations.DoNothing;
}

internal static class CrewTabMatch
{
    public static bool Is(object? value, object? parameter)
    {
        // This TryParse overload is case-sensitive and also accepts numeric strings, so the
        // parameter must match the enum member name exactly.
        if (value is CrewSettingsTab tab
            && parameter is string s
            && Enum.TryParse(s, out CrewSettingsTab target))
            return tab == target;
        return false;
    }

    /// <summary>
    /// Resolves the key for the current theme variant so the brush follows the active theme; it
    /// returns Gray when there is no application, the key is missing, or the resource is not a
    /// brush.
    /// </summary>
    public static IBrush AppBrush(string key)
        => Application.Current is { } app
           && app.TryFindResource(key, app.ActualThemeVariant, out var obj)
           && obj is IBrush brush
            ? brush
            : Brushes.Gray;
}
