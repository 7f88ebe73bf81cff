/*
 * Maps an error event to English user text or a Korean developer guide from ErrorTaxonomy, and
 * turns blank guides into null.
 */
namespace Lanrera.Windows.AppStatus.ErrorKit;

// 오류 -> 사용자 안내 = UI 층. 분류/태그 = AppStatus 층 AppErrorTags
public static class ErrorUIModel
{
    public static string? MessageForUserEn(ErrorEvent ev)
    {
        // Code None has no guide of its own: Occurred borrows the offline guide, Succeeded the
        // online guide, and other stages show nothing.
        if (ev.Code == ErrorCode.None)
        {
            return ev.Stage switch
            {
                ErrorStage.Occurred => krw(ErrorTaxonomy.GuideEn(ErrorCode.NetworkOffline)!),
                ErrorStage.Succeeded => krw(ErrorTaxonomy.GuideEn(ErrorCode.NetworkOnline)!),
                _ => null
            };
        }
        return krw(ErrorTaxonomy.GuideEn(ev.Code)!);
    }

    public static string? GuideForDeveloperKo(ErrorEvent ev) => ErrorTaxonomy.GuideKo(ev.Code);

    internal static string? krw(string s)
    {
        var trimmed = s?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }
}
