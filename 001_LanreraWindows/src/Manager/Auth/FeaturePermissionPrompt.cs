using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Manager.Auth;

/// <summary>
/// <see cref="FeaturePermissionGate"/> 의 기본 안내 모달 — 권한을 올리러 브라우저로 갈지 묻고,
/// 다시 연결을 시작하지 못했으면 그 이유를 알린다. UI 스레드에서 부른다.
/// </summary>
public static class FeaturePermissionPrompt
{
    /// <summary>true 면 다시 연결(브라우저)로 간다.</summary>
    public static bool Ask(FeaturePermissionRequest request)
    {
        var feature = AppCopy.L(request.Feature == AccountFeature.Calendar ? "account.feature.calendar" : "account.feature.files");
        var message = request.Step == PermissionEscalationStep.FirstDenial
            ? AppCopy.L("account.featurePermission.message", request.Account, feature)
            : AppCopy.L("account.featurePermission.messageAgain", request.Account, feature);
        var choices = new[]
        {
            new PromptChoice(AppCopy.L("account.permissionConsentGo"), PromptRole.Prominent),
            new PromptChoice(AppCopy.L("common.later"), PromptRole.Cancel),
        };
        return UserPrompt.Ask(AppCopy.L("account.featurePermission.title", feature), message, choices, 0) == 0;
    }

    /// <summary>다시 연결을 시작하지 못했다 — 원인 문구로 알린다.</summary>
    public static void InformStartFailed(LoginStartResult result)
        => UiThread.RunOrPost(() => UserPrompt.Inform(
            AppCopy.L("account.featurePermission.startFailedTitle"), LoginFailureText.Message(result), AppCopy.L("common.confirm")));
}
