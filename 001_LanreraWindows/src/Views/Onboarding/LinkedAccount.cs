namespace Lanrera.Windows.Views.Onboarding;

/// <summary>연동 계정 한 줄.</summary>
public sealed record LinkedAccount(string Email, bool IsPrimary, DateTime? LinkedAt, string Provider);
