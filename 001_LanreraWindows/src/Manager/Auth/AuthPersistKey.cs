/*
 * File names for persisting auth flow state, one current and one legacy.
 */
namespace Lanrera.Windows.Manager.Auth;

public static class AuthPersistKey
{
    public const string SessionFile = "auth-flow-session.json";
    public const string LegacyOnboardingFile = "onboarding-state.json";
}
