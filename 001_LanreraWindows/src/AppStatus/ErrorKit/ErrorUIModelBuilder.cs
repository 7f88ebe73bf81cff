/*
 * Builds the on-screen form of an error from the app mode decision. Make takes the English
 * message, returns null when there is no text or the quadrant or surface rules it out, then picks
 * a surface, a modal title and whether the error is reportable.
 */
namespace Lanrera.Windows.AppStatus.ErrorKit;

public static class ErrorUIModelBuilder
{
    /// <summary>
    /// OnlineValid uses the surface set for each code, OfflineValid shows a toast, and both
    /// invalid-session quadrants use a modal.
    /// </summary>
    public static ErrorUISurface Surface(AppModeDecision decision, ErrorEvent ev)
        => decision.Quadrant switch
        {
            AppModeQuadrant.OnlineValid => AppErrorHandler.UiSurface(ev.Code),
            AppModeQuadrant.OfflineValid => ErrorUISurface.Toast,
            AppModeQuadrant.OnlineInvalid => ErrorUISurface.Modal,  // gateModal
            AppModeQuadrant.OfflineInvalid => ErrorUISurface.Modal,
            _ => ErrorUISurface.None,
        };

    private static bool IsSessionClass(ErrorCode code)
        => code is ErrorCode.SessionInvalid or ErrorCode.AuthReauthRequired;

    // make = null: 문구 표시 안할 오류 - none
    public static ErrorUIPresentation? Make(ErrorEvent ev, AppModeDecision decision)
    {
        var messageEn = ErrorUIModel.MessageForUserEn(ev);
        if (messageEn is null) return null;

        // When online with an invalid session, only session-class codes get through and all others
        // return null.
        if (decision.Quadrant == AppModeQuadrant.OnlineInvalid && !IsSessionClass(ev.Code))
        {
            return null;
        }

        var hint = decision.UserHintEn;
        // A non-empty hint from the decision replaces the guide text unless the two strings are
        // equal.
        var message = !string.IsNullOrEmpty(hint) && hint != messageEn ? hint : messageEn;

        var surface = Surface(decision, ev);
        if (surface == ErrorUISurface.None) return null;

        var guide = ErrorTaxonomy.GuideEn(ev.Code);

        // Modal일 때만 사분면별 제목
        var title = surface == ErrorUISurface.Modal
            ? decision.Quadrant switch
            {
                AppModeQuadrant.OnlineInvalid => "Sign in required",
                AppModeQuadrant.OfflineInvalid => "Network required",
                _ => null,
            }
            : null;

        // Reportable needs a non-success, non-online event that is Warning or higher, or any
        // Failed stage, so a lower level at Failed still counts.
        var actionable = ev.Stage != ErrorStage.Succeeded
            && ev.Code != ErrorCode.NetworkOnline
            && (ev.Level is ErrorLevel.Warning or ErrorLevel.Error or ErrorLevel.Persistent || ev.Stage == ErrorStage.Failed);

        return new ErrorUIPresentation(surface, message,
            title: title,
            ctaTitle: null,
            tooltip: guide,
            code: ev.Code,
            reportable: actionable);
    }
}
