using Avalonia.Controls;
using Avalonia.Media;
using Serilog;

namespace Lanrera.Avalonia.Platform;

/// <summary>
/// OS 이음매의 창 채움색 묶음 구현 기본값 — 아직 OS가 받아 주지 않는 플랫폼(macOS 등, ADR-0008)에서 창을 리사이즈해도 안 그린 가장자리가 안 보이게 하는 방법을 못
/// 세워 둔 곳이라, 적용하지 않고 ‘아직 없다’고만 한 번 알린다(ADR-0031 §3 첫 핸들 호출에 처리).
/// </summary>
public sealed class NoOpWindowSurfaceFill : IWindowSurfaceFill {
	private bool _told;

	public void Apply(TopLevel window, Color color) {
		// Warns only on the first call per instance; later calls return at once, so resizing
		// cannot flood the log.
		if(_told) return;
		_told = true;
		Log.Warning("[창 채움색] 이 플랫폼에는 구현이 없다 — 창을 리사이즈할 때 아직 안 그린 가장자리가 보일 수 있다. 요청색 {Color}", color);
	}
}
