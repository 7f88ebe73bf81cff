using Lanrera.Windows.ViewModels;

namespace Lanrera.Avalonia.Platform;

/// <summary>OS 설정을 읽지 못하는 곳의 화면 설정 기본값.</summary>
public sealed class DefaultScreenSettings : IScreenSettings {
	/// <summary>
	/// Three lines per wheel notch is the fallback when OS settings cannot be read.
	/// </summary>
	public int WheelScrollLines => 3;
	public bool ReduceMotion => false;
}
