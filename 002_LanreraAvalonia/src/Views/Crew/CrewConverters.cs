/*
 * Maps crew enum values, hex strings, counts and selection state to the icons, brushes, text and
 * flags that Avalonia bindings consume. Icon lookups go through a shared static cache filled from
 * application resources, and the colour converters share one resolver, so the tint and solid
 * brushes for a value stay the same hue. Every converter works one way only: each ConvertBack
 * returns BindingOperations.DoNothing, so no edit flows back to the source.
 */
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Crew;

namespace Lanrera.Avalonia.Views.Crew;

/// <summary>종류 + 키 접미사 → 앱 리소스의 아이콘 기하. CrewMeta가 낸 키에서 기하를 찾는다.</summary>
public sealed class IconKeyConverter : IValueConverter
{
    /// <summary>
    /// Shared by all instances and keyed by short name with ordinal comparison; only successful
    /// lookups are stored.
    /// </summary>
    private static readonly Dictionary<string, Geometry> GeometryCache = new(System.StringComparer.Ordinal);

    private static Geometry? Icon(string name)
    {
        if (GeometryCache.TryGetValue(name, out var hit))
        {
            return hit;
        }

        var app = Application.Current;
        // Resource keys are "LanreraIcon.Crew." plus the short name, resolved for the app's current
        // theme variant; no app or a non-Geometry resource yields null.
        if (app is not null && app.TryGetResource("LanreraIcon.Crew." + name, app.ActualThemeVariant, out var res)
            && res is Geometry g)
        {
            GeometryCache[name] = g;
            return g;
        }

        // Misses are not cached, so a missing resource is looked up again on every call.
        return null;
    }

    public object? Convert(object? value, System.Type targetType, object? parameter, CultureInfo culture)
    {
        // A non-string or absent parameter becomes "", which matches no mode below, so the result
        // is null.
        var mode = parameter as string ?? "";
        // 표시 문자열 모드(ConverterParameter="docName"/"automationName")
        if (mode == "docName" && value is CrewDocumentType dt)
        {
            return CrewMeta.DocumentTypeDisplayName(dt);
        }

        if (mode == "automationName" && value is CrewAutomationLevel al)
        {
            return CrewMeta.AutomationLevelDisplayName(al);
        }

        // Any mode and value pair not listed here, such as "doc" with an automation level, gives
        // no icon.
        string? name = (mode, value) switch
        {
            ("doc", CrewDocumentType d) => CrewMeta.DocumentTypeIconKey(d),
            ("automation", CrewAutomationLevel l) => CrewMeta.AutomationLevelIconKey(l),
            _ => null,
        };
        // A "CrewIcon." prefix is stripped, so "CrewIcon.Invoice" looks up
        // "LanreraIcon.Crew.Invoice"; keys without it are used as they are.
        return name is null ? null : GetGeometry(name.StartsWith("CrewIcon.", System.StringComparison.Ordinal) ? name["CrewIcon.".Length..] : name);
    }

    private static Geometry? GetGeometry(string shortKey) => Icon(shortKey);

    /// <summary>
    /// Leaves the bound source untouched when the target changes.
    /// </summary>
    public object ConvertBack(object? value, System.Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}

/// <summary>문서 종류·자동화 수준 → 솔리드 브러시(색을 못 읽으면 회색).</summary>
public sealed class CrewColorBrushConverter : IValueConverter
{
    public object? Convert(object? value, System.Type targetType, object? parameter, CultureInfo culture)
        => new SolidColorBrush(ResolveColor(value));

    internal static Color ResolveColor(object? value)
    {
        // Any value that is neither enum falls to the same gray that ParseOrGray returns on a bad
        // string, so unknown input and unparsable colours look the same.
        var hex = value switch
        {
            CrewDocumentType d => CrewMeta.DocumentTypeColor(d),
            CrewAutomationLevel l => CrewMeta.AutomationLevelColor(l),
            _ => "#8E8E93",
        };
        return ParseOrGray(hex);
    }

    private static Color ParseOrGray(string hex)
    {
        if (!Color.TryParse(hex, out var c))
        {
            return Color.FromRgb(0x8E, 0x8E, 0x93);
        }

        return c;
    }

    public object ConvertBack(object? value, System.Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}

/// <summary>카테고리 행 아이콘 글리프를 옅은 틴트로(hero 색을 재사용하되 알파 0x26).</summary>
public sealed class CrewColorTintConverter : IValueConverter
{
    public object? Convert(object? value, System.Type targetType, object? parameter, CultureInfo culture)
    {
        var c = CrewColorBrushConverter.ResolveColor(value);
        // Keeps the resolved RGB but sets alpha to 0x26 (38 of 255, about 15%), so #FFA640 becomes
        // ARGB 26 FF A6 40.
        return new SolidColorBrush(Color.FromArgb(0x26, c.R, c.G, c.B));
    }

    public object ConvertBack(object? value, System.Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}

/// <summary>CrewIconColors/CrewHeroColors의 #RRGGBB 문자열 → SolidColorBrush(카테고리 행·디테일 히어로 배경).</summary>
public sealed class CrewHexBrushConverter : IValueConverter
{
    public object? Convert(object? value, System.Type targetType, object? parameter, CultureInfo culture)
    {
        // A non-string or unparsable value gives Transparent, not the gray used by
        // CrewColorBrushConverter.
        return value is string s && Color.TryParse(s, out var c)
            ? new SolidColorBrush(c)
            : Brushes.Transparent;
    }

    public object ConvertBack(object? value, System.Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}

/// <summary>콘텐츠 → 목록 본문용 1줄 프리픽스(개행 → 공백).</summary>
public sealed class CrewDocPreviewConverter : IValueConverter
{
    /// <summary>
    /// Null becomes empty; CR and LF are each replaced, so "a\r\nb" turns into "a  b" with two
    /// spaces before being cut to the 80 limit.
    /// </summary>
    public object? Convert(object? value, System.Type targetType, object? parameter, CultureInfo culture)
        => TextClip.Prefix((value as string ?? string.Empty).Replace("\r", " ").Replace("\n", " "), 80);

    public object ConvertBack(object? value, System.Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}

// --- Agent 3열 이관 전용 — 문구 문자열은 agent.* 키로, 데이터 모델 불변 ---

public sealed class EnabledStatusConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed true picks the active text; null, false or a non-bool shows inactive.
    /// </summary>
    public object? Convert(object? value, System.Type targetType, object? parameter, CultureInfo culture)
        => AppCopy.L((value is bool b && b) ? "agent.active" : "agent.inactive");

    public object ConvertBack(object? value, System.Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}

/// <summary>
/// Passes the count into the localized format; a non-int value counts as 0.
/// </summary>
public sealed class UnreadCountConverter : IValueConverter
{
    public object? Convert(object? value, System.Type targetType, object? parameter, CultureInfo culture)
        => AppCopy.L("agent.unreadCount", value is int i ? i : 0);

    public object ConvertBack(object? value, System.Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}

public sealed class RuleCountConverter : IValueConverter
{
    public object? Convert(object? value, System.Type targetType, object? parameter, CultureInfo culture)
        => AppCopy.L("agent.ruleCount", value is int i ? i : 0);

    public object ConvertBack(object? value, System.Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}

/// <summary>
/// Zero, negative or non-int values give false, so a bound element stays hidden until there is at
/// least one item.
/// </summary>
public sealed class CountToBoolConverter : IValueConverter
{
    public object? Convert(object? value, System.Type targetType, object? parameter, CultureInfo culture)
        => value is int n && n > 0;

    public object ConvertBack(object? value, System.Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}

/// <summary>선택 테두리(parameter로 선택): bg=행 배경(항상 존재 — 히트테스트), stroke=감싸는 선택 외곽선, weight=행 이름 글씨 굵기.</summary>
public sealed class CrewSelectedConverter : IMultiValueConverter
{
    public object? Convert(IList<object?> values, System.Type targetType, object? parameter, CultureInfo culture)
    {
        var selected = CrewSelectionMatch.Same(values);
        // bg returns a near-clear brush even when unselected so the row stays hit-testable; alpha
        // 10 and 26 give about 4% and 10% gray; an unknown parameter returns the bare bool.
        return (parameter as string) switch
        {
            "bg" => selected ? new SolidColorBrush(Color.FromArgb(10, 128, 128, 128)) : (IBrush)Brushes.Transparent,
            "stroke" => selected ? new SolidColorBrush(Color.FromArgb(26, 128, 128, 128)) : (IBrush)Brushes.Transparent,
            "weight" => selected ? FontWeight.SemiBold : FontWeight.Normal,
            _ => selected,
        };
    }
}

/// <summary>문서 행 선택 표시(Agent 문서 행 이관).</summary>
public sealed partial class CrewDocSelectedConverter : IMultiValueConverter
{
    private static readonly Color CrewOrange = Color.FromRgb(0xFF, 0xA6, 0x40);
}

internal static class CrewSelectionMatch
{
    /// <summary>
    /// Needs at least two bound values, both Guids and equal; an unset binding or any other type
    /// counts as not selected.
    /// </summary>
    public static bool Same(IList<object?> values)
        => values.Count >= 2 && values[0] is System.Guid a && values[1] is System.Guid b && a == b;
}
