namespace Lanrera.Avalonia.Platform;

/// <summary>입력 시점을 아직 묻는 길을 걸지 않은 출처 — 언제나 null(="잴 수 없음").</summary>
public sealed class UnknownUserInputClock : IUserInputClock
{
    /// <summary>묻는 길을 못 건 출처에서는 언제나 null.</summary>
    public double? SecondsSinceInput() => null;
}
