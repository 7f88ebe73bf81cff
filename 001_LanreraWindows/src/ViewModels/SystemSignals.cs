namespace Lanrera.Windows.ViewModels;

/// <summary>
/// 기기 시스템 신호의 도달점 — 전원 변화·세션 변화·라이트/다크 전환을 ViewModel 에 건넨다
/// </summary>
public static class SystemSignals
{
    /// <summary>
    /// 전원 상태 변화 신호
    /// </summary>
    public static event Action<SystemPowerChange>? PowerChanged;

    /// <summary>
    /// 로그온 세션 변화 신호
    /// </summary>
    public static event Action<SystemSessionChange>? SessionChanged;

    /// <summary>
    /// 라이트/다크 전환 신호
    /// </summary>
    public static event Action? AppearanceChanged;

    /// <summary>
    /// 첫 배선 뒤의 중복 배선은 무시한다
    /// </summary>
    public static void Use(ISystemSignals source)
    {
        lock (_gate)
        {
            // Only the first source is wired; later calls return before subscribing, so events are
            // never forwarded twice.
            if (_source is not null)
                return;
            _source = source;
        }
        // Subscriptions happen outside the lock; the handlers read the static events on each
        // raise, so later subscribers still get signals.
        source.PowerChanged += v => PowerChanged?.Invoke(v);
        source.SessionChanged += v => SessionChanged?.Invoke(v);
        source.AppearanceChanged += () => AppearanceChanged?.Invoke();
    }

    private static readonly object _gate = new();
    private static ISystemSignals? _source;
}
