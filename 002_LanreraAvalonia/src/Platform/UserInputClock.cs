namespace Lanrera.Avalonia.Platform;

/// <summary>입력 시점 출처의 봉합부 — 설정 전에는 UnknownUserInputClock.</summary>
public static class UserInputClock
{
    /// <summary>이 프로세스의 입력 시점 출처 — 설정 전에는 UnknownUserInputClock.</summary>
    public static IUserInputClock Current { get; private set; } = new UnknownUserInputClock();

    /// <summary>구현을 건다.</summary>
    public static void Use(IUserInputClock impl) => Current = impl;
}
