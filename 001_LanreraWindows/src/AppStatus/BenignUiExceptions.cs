using System;
using System.Runtime.InteropServices;

namespace Lanrera.Windows.AppStatus;

/// <summary>
/// 무해한 UI 미처리예외의 표적 흡수 — 네이티브 WebView 의 포인터 전달 경로에서
/// 난 예외 하나만 골라 흡수한다. 그 밖의 예외 경로는 손대지 않는다.
/// </summary>
public static class BenignUiExceptions
{
	/// <summary>
	/// A stack must contain this name and at least one PointerPath marker to be absorbed; matching
	/// is ordinal and case-sensitive.
	/// </summary>
	private const string WebViewControl = "NativeWebView";

	private static readonly string[] PointerPath =
	[
		"OnPointer", "PointerInput", "PointerLeaveInput"
	];

	private static readonly object Lock = new();
	private static long _count;
	private static DateTime _lastSummaryAt = DateTime.MinValue;
	private static readonly TimeSpan SummaryInterval = TimeSpan.FromSeconds(60);

	/// <summary>흡수한 건수의 전역 누계.</summary>
	public static long AbsorbedCount { get { lock (Lock) return _count; } }

	/// <summary>포인터 경로의 네이티브 WebView2 전달 실패만 참으로 본다.</summary>
	public static bool IsWebViewPointerDelivery(Exception ex)
		=> ex is ExternalException && IsWebViewPointerDelivery(true, ex.StackTrace);

	/// <summary>판정 본체 — 네이티브 경계 예외이고 스택이 표적을 지나갈 때만.</summary>
	internal static bool IsWebViewPointerDelivery(bool isNativeBoundary, string? stack)
	{
		// Absorb passes true only after checking for ExternalException, so non-native exceptions
		// never match.
		if (!isNativeBoundary || stack is null)
			return false;
		if (!stack.Contains(WebViewControl, StringComparison.Ordinal))
			return false;
		foreach (string marker in PointerPath)
			if (stack.Contains(marker, StringComparison.Ordinal))
				return true;
		return false;
	}

	/// <summary>
	/// 표적이면 흡수하고 누계를 돌려준다. 60초에 한 번만 요약을 내라고 알리며,
	/// 게이트는 요약만 거른다 — 개별 사건의 국소 기록은 매번 남긴다.
	/// </summary>
	public static bool Absorb(Exception ex, out long total, out bool emitSummary, DateTime? now = default)
	{
		total = 0;
		emitSummary = false;
		if (!IsWebViewPointerDelivery(ex))
			return false;
		DateTime t = now ?? DateTime.UtcNow;
		lock (Lock)
		{
			// The count grows on every absorb, even when no summary is due.
			_count++;
			total = _count;
			// The first absorb always asks for a summary; later ones only once 60 s have passed
			// since the last, e.g. at t=0, 30, 61 only 0 and 61 emit.
			if (_lastSummaryAt == DateTime.MinValue || t - _lastSummaryAt >= SummaryInterval)
			{
				_lastSummaryAt = t;
				emitSummary = true;
			}
		}
		return true;
	}

	/// <summary>검증 전용 초기화.</summary>
	internal static void ResetForTests()
	{
		lock (Lock)
		{
			_count = 0;
			_lastSummaryAt = DateTime.MinValue;
		}
	}
}
