namespace Lanrera.Windows.Views.Onboarding;

/// <summary>온보딩 페이지 번호 중 셸 전환이 이름으로 가리키는 것(<see cref="OnboardingFlow.CurrentPage"/>의 값).</summary>
public enum OnboardingPage
{
    Store = 1,
    Guide = 2,
    Capacity = 3,
}
