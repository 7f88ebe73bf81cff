/*
 * Installs five delegates on UserPrompt that route shared prompts to LanreraChoiceDialog. Options
 * are translated to dialog options with their labels kept and roles mapped.
 */
using Lanrera.Windows.ViewModels;

namespace Lanrera.Avalonia.Views.Common;

/// <summary>
/// 공용 <see cref="UserPrompt"/> 프레젠터를 Avalonia 대화상자(<see cref="LanreraChoiceDialog"/>)로 연결한다.
/// 선택 대화상자 본문은 <see cref="UiThread.Run{T}"/> 로 UI 스레드에 위임한다.
/// </summary>
public static class LanreraPromptPresenter
{
    /// <summary>부팅 시 호출. 여러 번 불려도 프레젠터만 같은 동작으로 교체된다.</summary>
    public static void Wire()
    {
        UserPrompt.Presenter = static (title, message, options, defaultIndex) =>
        {
            // Options are copied into an array before the call. Unknown roles become Normal
            // through Map.
            LanreraChoiceOption[] mapped = [.. options.Select(static o => new LanreraChoiceOption(o.Label, Map(o.Role)))];
            return UiThread.Run(() => LanreraChoiceDialog.Show(null, title, message, mapped, defaultIndex, null, out _, null, true));
        };

        UserPrompt.RequiredPresenter = static (title, message, options, defaultIndex) =>
        {
            LanreraChoiceOption[] mapped = [.. options.Select(static o => new LanreraChoiceOption(o.Label, Map(o.Role)))];
            // Identical to the presenter above, except for the last Show argument, which is false
            // here.
            return UiThread.Run(() => LanreraChoiceDialog.Show(null, title, message, mapped, defaultIndex, null, out _, null, false));
        };

        // The text presenters call ShowInputOnUIThread directly rather than wrapping the call in
        // UiThread.Run.
        UserPrompt.TextPresenter = static (title, message, prefill, validate, invalidMessage, okLabel, cancelLabel) =>
            LanreraChoiceDialog.ShowInputOnUIThread(title, message, prefill, validate, invalidMessage, okLabel, cancelLabel);

        UserPrompt.FieldTextPresenter = static (title, message, field, validate, invalidMessage, okLabel, cancelLabel) =>
            LanreraChoiceDialog.ShowInputOnUIThread(title, message, field, validate, invalidMessage, okLabel, cancelLabel);

        UserPrompt.NoticePresenter = static (title, message, options) =>
        {
            // A notice with no options gets an empty button label.
            string label = options.Count > 0 ? options[0].Label : "";
            // The call is posted and not awaited, so the presenter returns before the notice
            // closes.
            UiThread.Post(() => LanreraChoiceDialog.InformAsync(null, title, message, label)); // 기다리지 않는 안내 — UI 스레드 위임
        };
    }

    /// <summary>
    /// Any role not listed, including values added later, falls back to Normal.
    /// </summary>
    private static LanreraChoiceRole Map(PromptRole role) => role switch
    {
        PromptRole.Prominent => LanreraChoiceRole.Prominent,
        PromptRole.Cancel => LanreraChoiceRole.Cancel,
        PromptRole.Destructive => LanreraChoiceRole.Destructive,
        _ => LanreraChoiceRole.Normal
    };
}
