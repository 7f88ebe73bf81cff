using Lanrera.Windows.ViewModels;

namespace Lanrera.Avalonia.Platform;

/// <summary>로그온 후 자동 켜기가 아직 없는 플랫폼용 — 늘 꺼져 있고 바꿀 수 없다.</summary>
public sealed class UnavailableAutoLaunch : IAutoLaunch {
	public bool IsEnabled => false;
	/// <summary>
	/// Always reports failure so callers can show the option as unavailable.
	/// </summary>
	public bool TrySet(bool enabled) => false;
}
