using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Platform;
using Serilog;

namespace Lanrera.Avalonia.Views.Workflow;

/// <summary>
/// 심볼 이름을 앱 리소스에 등록된 아이콘 <b>Geometry</b>로 바꿔 주는 컨버터.
/// 심볼→리소스 키 대응은 <c>_symbols.tsv</c>에서 한 번만 읽는다.
/// </summary>
public sealed class SymbolFallbackGeometryConverter : IValueConverter
{
	/// <summary>
	/// The map loads once, on first use from any thread, and a failed read leaves it empty for the
	/// whole process.
	/// </summary>
	private static readonly Lazy<Dictionary<string, string>> Keys = new(LoadSymbolMap);

	private static Dictionary<string, string> LoadSymbolMap()
	{
		var map = new Dictionary<string, string>(StringComparer.Ordinal);
		try
		{
			using var stream = AssetLoader.Open(new Uri("avares://Lanrera/Assets/Icons/_symbols.tsv"));
			using var reader = new System.IO.StreamReader(stream);
			string? line;
			while ((line = reader.ReadLine()) is not null)
			{
				// Blank lines and lines starting with '#' are comments; a line without a tab, or
				// with the tab first, is skipped.
				if (line.Length == 0 || line[0] == '#') continue;
				var tab = line.IndexOf('\t');
				if (tab <= 0) continue;
				// A repeated symbol keeps the last line's key; keys get the "LanreraIcon."
				// prefix, so the file holds bare names.
				map[line.Substring(0, tab).Trim()] = "LanreraIcon." + line.Substring(tab + 1).Trim();
			}
		}
		catch (Exception ex)
		{
			Log.Warning(ex, "[Icons] _symbols.tsv 읽기 실패 — 심볼 대체표가 빈 채로 시작한다");
		}
		return map;
	}

	/// <summary>심볼이 가리키는 기하의 리소스 키. 모르는 심볼이면 동그라미 키, 빈 이름이면 null.</summary>
	public static string? KeyFor(string? symbol)
	{
		// Unknown names get the circle key, but null and empty give null so no icon is drawn.
		if (symbol is null || !Keys.Value.TryGetValue(symbol, out var key))
			return string.IsNullOrEmpty(symbol) ? null : FallbackKey; // 빈 칸보다 동그라미
		return key;
	}

	private const string FallbackKey = "LanreraIcon.Circle";

	public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		var symbol = value as string;
		string? key;
		// Unlike KeyFor, an unknown or null symbol here falls back to the document icon, not the
		// circle.
		key = symbol is not null && Keys.Value.TryGetValue(symbol, out var mapped) ? mapped : "LanreraIcon.Doc";
		var app = Application.Current;
		// A missing app, missing key or a non-Geometry resource all yield null, so the icon stays
		// empty instead of failing.
		if (app is null ||
		    !app.TryGetResource(key, app.ActualThemeVariant, out var resource) ||
		    resource is not Geometry geometry)
			return null;
		return geometry;
	}

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
		=> BindingOperations.DoNothing;
}
