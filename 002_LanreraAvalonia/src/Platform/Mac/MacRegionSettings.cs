/*
 * On each get, reads the first day of the week from the current CoreFoundation calendar and
 * converts the 1-based weekday to DayOfWeek. It falls back to the current .NET culture's value
 * when the calendar is null, the value is out of range, or a call throws.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Serilog;

namespace Lanrera.Avalonia.Platform.Mac;

/// <summary>
/// macOS 지역 설정 — 첫 요일은 <c>CFCalendarGetFirstWeekday</c> 가 돌려준다(1=Sunday …
/// 7=Saturday). 읽지 못하면 .NET 의 현재 문화권 값으로 대신한다.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacRegionSettings : Lanrera.Windows.ViewModels.IRegionSettings
{
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    /// <summary>
    /// Stays 0 until the first fallback, then 1 for the rest of the process.
    /// </summary>
    private static int _failureLogged;

    /// <inheritdoc/>
    public DayOfWeek FirstDayOfWeek
    {
        get
        {
            try
            {
                // The Copy function returns a calendar owned by the caller, so the finally
                // releases it.
                var calendar = CFCalendarCopyCurrent();
                if (calendar == IntPtr.Zero)
                {
                    return Fallback("CFCalendarCopyCurrent null", 0);
                }
                try
                {
                    var first = CFCalendarGetFirstWeekday(calendar);
                    // 1 maps to Sunday and 2 maps to Monday. Any other value goes to Fallback with
                    // the raw number.
                    return first is >= 1 and <= 7 ? (DayOfWeek)(first - 1) : Fallback("out of range", first);
                }
                finally
                {
                    CFRelease(calendar);
                }
            }
            catch (Exception ex)
            {
                return Fallback(ex.GetType().Name, 0);
            }
        }
    }

    /// <summary>
    /// reason and value only feed the log line, while the culture value is computed again on every
    /// call.
    /// </summary>
    private static DayOfWeek Fallback(string reason, long value)
    {
        var fallback = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
        // Exchange returns the previous flag, so only the first caller across all threads logs.
        if (Interlocked.Exchange(ref _failureLogged, 1) == 0)
        {
            Log.Warning(
                "[MacRegionSettings] 첫 요일을 읽지 못함 — .NET 값으로 · {Reason} value={Value} fallback={Fallback}",
                reason,
                value,
                fallback);
        }
        return fallback;
    }
    [DllImport(CoreFoundation)]
    private static extern IntPtr CFCalendarCopyCurrent();

    /// <summary>
    /// Returns a CFIndex, which is read as long.
    /// </summary>
    [DllImport(CoreFoundation)]
    private static extern long CFCalendarGetFirstWeekday(IntPtr calendar);

    [DllImport(CoreFoundation)]
    private static extern void CFRelease(IntPtr cf);
}
