using System;
using System.Globalization;
using System.IO;
using System.Text;
using Lanrera.Windows.AppStatus;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;

namespace Lanrera.Windows.ViewModels;

/// <summary>
/// Info 이상 로그를 자동 보고의 기기 로그로 넘기는 싱크 — 업로드 제외 표식이 붙은 이벤트와 보고 업로드 자체의 기록은 넘기지 않는다.
/// </summary>
public sealed class DeviceLogForwardSink : ILogEventSink, IDisposable
{
	/// <summary>보고 본문 한 줄의 렌더 형식.</summary>
	public const string RenderTemplate = "{SourceContext} {Message:lj}{TraceSuffix}{ExceptionLine}";
	/// <summary>보고 본문 상한 — 넘으면 말줄임 표식을 붙여 자른다.</summary>
	public const int MaxChars = 8000;

	private static readonly MessageTemplateTextFormatter Formatter =
		new(RenderTemplate, CultureInfo.InvariantCulture);

	private readonly Action<DateTimeOffset, string, string> _forward;
	private readonly Action? _onDispose;

	public DeviceLogForwardSink()
		: this(AppErrorSender.EnqueueDeviceLog,
			() => AppErrorSender.PersistDeviceLogsForExit(1000))
	{
	}

	internal DeviceLogForwardSink(Action<DateTimeOffset, string, string> forward,
		Action? onDispose = null)
	{
		_forward = forward;
		_onDispose = onDispose;
	}

	public void Emit(LogEvent logEvent)
	{
		try
		{
			var level = LevelCode(logEvent.Level);
			// Debug and Verbose map to null and are never forwarded.
			if (level == null) return;
			// 업로드 제외 표식이 붙은 이벤트는 넘기지 않는다.
			if (IsNoUpload(logEvent)) return;
			var message = Normalize(Render(logEvent));
			if (message.Length == 0) return;
			// 루프 방어 — 보고 업로드 자체 실패 기록은 업로드 대상이 아니다.
			if (message.Contains("api/telemetry/logs", StringComparison.Ordinal)) return;
			_forward(logEvent.Timestamp, level, message);
		}
		catch
		{
			// 로그 보고 실패가 로깅·호출 스레드를 깨뜨리지 않게 조용히 넘긴다.
		}
	}

	/// <summary>싱크 마감 — 종료 전에 남은 기기 로그를 저장하게 한다.</summary>
	public void Dispose()
	{
		// Dispose swallows errors, so a failed final save cannot break logger shutdown.
		try { _onDispose?.Invoke(); }
		catch
		{
		}
	}

	internal static string? LevelCode(LogEventLevel level) => level switch
	{
		LogEventLevel.Information => "INF",
		LogEventLevel.Warning => "WRN",
		LogEventLevel.Error => "ERR",
		LogEventLevel.Fatal => "FTL",
		_ => null,
	};

	internal static bool IsNoUpload(LogEvent e)
	{
		// Only a scalar property whose value is boolean true excludes an event. The string "true"
		// or false does not.
		if (e.Properties.TryGetValue("LanreraNoUpload", out var v)
			&& v is ScalarValue { Value: true })
			return true;
		return false;
	}

	internal static string Render(LogEvent e)
	{
		// 보고 텍스트는 문화권 무관(Invariant)으로, 예외 줄도 포함해 한 덩어리로 렌더한다.
		using var sw = new StringWriter(CultureInfo.InvariantCulture);
		Formatter.Format(e, sw);
		return sw.ToString();
	}

	internal static string Normalize(string text)
	{
		if (string.IsNullOrEmpty(text)) return string.Empty;
		// 줄바꿈 없는 본문은 바꾸기 없이 그대로 쓴다.
		string result;
		// Text without line breaks skips the StringBuilder pass.
		if (text.AsSpan().IndexOfAny('\r', '\n') < 0)
		{
			result = text;
		}
		else
		{
			var sb = new StringBuilder(text.Length + 8);
			var lastWasBreak = false;
			foreach (var ch in text)
			{
				if (ch is '\r' or '\n')
				{
					// 연속된 줄바꿈은 표식 하나로 합친다.
					if (!lastWasBreak) sb.Append(" ⏎ ");
					lastWasBreak = true;
					continue;
				}
				lastWasBreak = false;
				sb.Append(ch);
			}
			result = sb.ToString();
		}
		// Trimming comes before the length check, so leading and trailing spaces do not count
		// toward MaxChars.
		text = result.Trim();
		if (text.Length <= MaxChars) return text;
		// 말줄임 표식 한 칸을 남겨 상한 안으로 자른다.
		return $"{Lanrera.Windows.Utilities.TextClip.PrefixUtf16(text, MaxChars - 1)}…";
	}
}
