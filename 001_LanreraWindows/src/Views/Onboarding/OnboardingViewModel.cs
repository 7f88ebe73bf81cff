/*
 * Provides two async sign-in commands, one for Google and one for Microsoft, and a bindable status
 * message that starts as a localized sign-in prompt. Each command calls the injected AuthManager
 * with a fixed provider.
 */
using Lanrera.Windows.Manager.Auth;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lanrera.Windows.Views.Onboarding;

/// <summary>
/// 로그인 페이지 ViewModel. Google/Microsoft 로그인 명령을 제공하며, 로그인 진행과 완료 처리는
/// <c>AuthManager.StartLoginAsync</c>가 담당한다.
/// </summary>
public partial class OnboardingViewModel : ObservableObject
{
    private readonly AuthManager _auth;

    public IAsyncRelayCommand GoogleLoginCommand { get; }
    public IAsyncRelayCommand MicrosoftLoginCommand { get; }

    [ObservableProperty]
    private string _statusMessage = OnboardingLoc.L("onboard.pleaseSignIn");

    public OnboardingViewModel(AuthManager auth)
    {
        _auth = auth;
        // By the toolkit's default, the command cannot start again until the returned task
        // finishes, so repeated clicks do not overlap logins.
        GoogleLoginCommand = new AsyncRelayCommand(() => _auth.StartLoginAsync(AuthManager.Provider.Google));
        MicrosoftLoginCommand = new AsyncRelayCommand(() => _auth.StartLoginAsync(AuthManager.Provider.Microsoft));
    }
}
