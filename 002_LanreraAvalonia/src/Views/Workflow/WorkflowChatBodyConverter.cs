using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Lanrera.Windows.Views.Workflow.ViewModels;

namespace Lanrera.Avalonia.Views.Workflow;

/// <summary>
/// 채팅 버블 본문의 표시 전용 정리 + 본문 영역 가시성.
///
/// – <see cref="ChatBodyTextConverter"/>: 본문에서 "<c>[LANRERA_PLAN]</c>" 블록을 지운다.
///   스트리밍 중이라 닫는 태그가 아직 없으면 여는 태그 전까지만 보이고, 남은 <c>[/LANRERA_PLAN]</c> 꼬리도 지운다.
/// – <see cref="ChatBodyVisibleConverter"/>: 본문 Border 가시성을 기본/생각 모드에 따라 정한다.
/// <para>
/// ConverterParameter 키: <c>thinking</c> | 그 밖(기본).
/// </para>
/// </summary>
public sealed class ChatBodyTextConverter : IValueConverter
{
	/// <summary>
	/// The opening tag includes the two leading newlines, so a tag without them at the very start
	/// of the body is not matched.
	/// </summary>
	private const string PlanOpen = "\n\n[LANRERA_PLAN]";
	private const string PlanClose = "[/LANRERA_PLAN]";

	public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		if (value is not ChatMessageRow row)
			return string.Empty;
		// StreamingDisplayText wins while it is non-null, so a bubble shows the in-progress text
		// rather than the stored Content during streaming.
		return StripPlanMarkers(row.StreamingDisplayText ?? row.Content);
	}

	/// <summary>플랜 블록 제거. 정적 — 다른 컨버터에서도 직접 호출한다.</summary>
	public static string StripPlanMarkers(string? raw)
	{
		var s = raw ?? string.Empty;
		int start;
		// Each pass removes one complete plan block, so a body with several blocks loses all of
		// them; the loop ends when no opening tag is left.
		while ((start = s.IndexOf(PlanOpen, StringComparison.Ordinal)) >= 0)
		{
			var close = s.IndexOf(PlanClose, start + PlanOpen.Length, StringComparison.Ordinal);
			if (close >= 0)
				s = s.Remove(start, close + PlanClose.Length - start);
			else
			{
				// 아직 스트리밍 중 — 여는 태그 전까지만 노출
				s = s.Substring(0, start);
				break;
			}
		}
		// Only the first stray closing tag is removed, e.g. a tail left after an earlier cut; a
		// second stray tag would stay.
		var tail = s.IndexOf(PlanClose, StringComparison.Ordinal);
		if (tail >= 0) s = s.Remove(tail, PlanClose.Length);
		return s;
	}

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
		=> BindingOperations.DoNothing;
}

/// <summary>본문 Border 가시성: 생각 모드는 생각 중이고 실본문이 있을 때만, 일반 모드는 그 밖에 (플랜 블록을 뺀) 실본문이 있거나 스트리밍 중일 때.</summary>
public sealed class ChatBodyVisibleConverter : IValueConverter
{
	public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		if (value is not ChatMessageRow row)
			return false;
		var hasMainBody = ChatBodyTextConverter.StripPlanMarkers(row.StreamingDisplayText ?? row.Content).Length > 0;
		// Thinking counts only when there is body text, so an empty thinking row falls back to the
		// normal-mode rule.
		var isThinking = row.IsThinking && hasMainBody;
		// A streaming row with no text yet stays visible in normal mode so the bubble appears
		// before the first token.
		return parameter is "thinking" ? isThinking : (!isThinking && (hasMainBody || row.IsStreaming));
	}

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
		=> BindingOperations.DoNothing;
}
