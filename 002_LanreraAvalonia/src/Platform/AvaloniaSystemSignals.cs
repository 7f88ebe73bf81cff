using Avalonia;
using Avalonia.Platform;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Avalonia.Platform;

/// <summary>
/// <see cref="ISystemSignals"/>의 아발론 구현이다. 외형 변화는 아발론 플랫폼 설정에서 받고,
/// 전원·세션 신호는 <see cref="RaisePower"/>·<see cref="RaiseSession"/> 실행 입구로 올린다.
/// </summary>
public sealed class AvaloniaSystemSignals : ISystemSignals
{
    public event Action<SystemPowerChange>? PowerChanged;
    public event Action<SystemSessionChange>? SessionChanged;
    public event Action? AppearanceChanged;

    /// <summary>
    /// 플랫폼 설정의 색 값이 바뀌면(OS 외형 전환) 외형 신호를 올린다.
    /// </summary>
    public void Attach()
    {
        try
        {
            // This is skipped silently if Application.Current is not set yet, and then appearance
            // changes never fire.
            if (Application.Current?.PlatformSettings is { } settings)
                settings.ColorValuesChanged += (_, _) => AppearanceChanged?.Invoke();
        }
        catch
        {
            // 외형 감시는 부수 효과다 — 실패해도 배선은 계속된다.
        }
    }

    /// <summary>전원 변화 신호를 올리는 실행 입구다.</summary>
    internal void RaisePower(SystemPowerChange change) => PowerChanged?.Invoke(change);

    /// <summary>세션 변화 신호를 올리는 실행 입구다.</summary>
    internal void RaiseSession(SystemSessionChange change) => SessionChanged?.Invoke(change);
}
