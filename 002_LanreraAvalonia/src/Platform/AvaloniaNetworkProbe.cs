using System.Net.NetworkInformation;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Avalonia.Platform;

/// <summary>
/// <see cref="INetworkProbe"/>의 아발론 구현이다. .NET <c>NetworkChange</c> 이벤트를 <see cref="Changed"/>로 넘기고,
/// 도달성은 <c>NetworkInterface.GetIsNetworkAvailable()</c>로 판정한다.
/// </summary>
public sealed class AvaloniaNetworkProbe : INetworkProbe
{
    public event Action? Changed;

    /// 플랫폼 배선(<see cref="AvaloniaPlatform.Wire"/>) 때 한 번 붙인다.
    public void Attach()
    {
        try
        {
            // The handlers are never removed, so calling Attach twice raises Changed twice per
            // network event.
            NetworkChange.NetworkAvailabilityChanged += (_, _) => Changed?.Invoke();
            NetworkChange.NetworkAddressChanged += (_, _) => Changed?.Invoke();
        }
        catch
        {
            // 이벤트 구독 실패는 치명적이지 않다.
        }
    }

    public NetworkReach Query()
    {
        try
        {
            // An available interface only shows link state, not that a server can be reached,
            // hence the NoProbe result.
            return NetworkInterface.GetIsNetworkAvailable() ? NetworkReach.ReachableNoProbe : NetworkReach.Unreachable;
        }
        catch
        {
            return NetworkReach.Unknown;
        }
    }
}
