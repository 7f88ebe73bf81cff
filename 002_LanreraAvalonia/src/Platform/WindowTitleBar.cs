/*
 * Chooses the title bar layout for windows. WindowTitleBar.Current returns whatever Use stored, or
 * creates and keeps an AppDrawnTitleBar if Use was never called. The two implementations differ in
 * who draws the frame, in decorations, in client-area extension and in trailing inset.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Serilog;

namespace Lanrera.Avalonia.Platform;

/// <summary>제목표시줄 구현을 고르는 곳 — 정하기 전에 물으면 앱이 그리는 제목표시줄로 채운다.</summary>
public static class WindowTitleBar {
	/// <summary>
	/// Calling Use after Current has been read replaces the stored instance, so later reads see the
	/// new one while earlier callers keep the old one.
	/// </summary>
	public static IWindowTitleBar Current => _current ??= new AppDrawnTitleBar();

	private static IWindowTitleBar? _current;

	public static void Use(IWindowTitleBar impl) => _current = impl;
}

/// <summary>앱이 직접 그리는 제목표시줄 구현.</summary>
public sealed class AppDrawnTitleBar : IWindowTitleBar {
	public bool AppDrawsWindowFrame => true;
	public WindowDecorations Decorations => WindowDecorations.BorderOnly;
	public bool ExtendsClientArea => true;
	public double TitleBarHeightHint => -1;
	public double CaptionDragHeight => 40;
	public double TitleStripHeight => 40;
	public double TitleContentNudgeDown => 3;
	public TitleBarDoubleClickAction DoubleClickAction => TitleBarDoubleClickAction.ToggleMaximize;
	/// <summary>
	/// Unlike the system-framed bar, this one extends into the client area with border-only
	/// decorations, and its trailing inset is 150 instead of 19.5.
	/// </summary>
	public double TrailingInset => 150;
	public double LeadingInset => 0;
	public bool TitleBandSpansWindow => true;

	public void Prepare(Window window) { }
}

/// <summary>체계가 창틀과 제목표시줄을 그리는 구현.</summary>
public sealed class SystemFramedTitleBar : IWindowTitleBar {
	public bool AppDrawsWindowFrame => false;
	public WindowDecorations Decorations => WindowDecorations.Full;
	public bool ExtendsClientArea => false;
	public double TitleBarHeightHint => -1;
	public double CaptionDragHeight => 40;
	public double TitleStripHeight => 40;
	public double TitleContentNudgeDown => 3;
	public double TrailingInset => 19.5;
	public double LeadingInset => 0;
	public bool TitleBandSpansWindow => true;
	public TitleBarDoubleClickAction DoubleClickAction => TitleBarDoubleClickAction.ToggleMaximize;
	public void Prepare(Window window) { }
}
