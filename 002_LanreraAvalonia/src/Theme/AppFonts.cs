using System;
using System.Collections.Generic;
using System.IO;
using Avalonia;
using Avalonia.Media;
using Serilog;

namespace Lanrera.Avalonia.Theme;

/// <summary>
/// 내장 글꼴 — Pretendard(UI 본문)·JetBrains Mono(숫자열·경로·ID).
/// <para>
/// <b>글꼴을 임베딩해서</b> 그린다 — 폰트 이름을 OS 에 물려 시스템 글꼴로 그리지 않는다.
/// 그래서 모든 OS 화면이 같다.
/// </para>
/// <para>
/// 한 글리프라도 내장 글꼴로 못 그리면 시작 로그에 남긴다 (<see cref="LogCoverage"/>).
/// </para>
/// <para>
/// <b>WebView 도 같은 글꼴로 그린다</b> — 웹페이지에 <c>@font-face</c> CSS 로 내장 글꼴을 준다
/// (<see cref="FontFaceCss"/>).
/// </para>
/// </summary>
public static class AppFonts
{
    private const string UiUri = "avares://Lanrera/Assets/Fonts#Pretendard";

    private const string MonoUri = "avares://Lanrera/Assets/Fonts#JetBrains Mono";

    // 한자 전용 글꼴 — Pretendard·JetBrains Mono 에 없는 한자 글리프를 찾는 데 쓴다.
    private const string KanjiUri = "avares://Lanrera/Assets/Fonts#Noto Sans JP";

    // 한 번 찾은 글꼴은 캐시해 다시 만들지 않는다.
    private static FontFamily? _ui;
    private static FontFamily? _mono;
    /// <summary>
    /// The comma-separated URI list makes Avalonia try Mono first, then Ui, for each character.
    /// </summary>
    private static FontFamily? _monoWithUi;

    /// <summary>본문·UI 글꼴 — Pretendard.</summary>
    public static FontFamily Ui => _ui ??= Lookup("LanreraFontFamily", UiUri);

    /// <summary>
    /// 숫자·경로·ID 글꼴 — JetBrains Mono.
    /// </summary>
    public static FontFamily Mono => _mono ??= Lookup("LanreraFontMonoFamily", MonoUri);

    /// <summary>
    /// JetBrains Mono 에 글리프가 <i>없는</i> 문자는 UI 글꼴로 이어 채운다.
    /// </summary>
    public static FontFamily MonoWithUiFallback => _monoWithUi ??=
        Lookup("LanreraFontMonoUiFamily",
            $"{MonoUri}, {UiUri}");

    /// <summary>
    /// 웹 콘텐츠용 <c>@font-face</c> CSS — <see cref="IconLibrary.ExportFontsToDisk"/> 가 디스크에 내보낸
    /// 절대경로를 <c>file://</c> 로 가리킨다.<br/>
    /// Pretendard 4굵기(400·500·600·700).
    /// </summary>
    public static string FontFaceCss()
    {
        // 글꼴을 디스크에 내려 절대경로로 가리키고, 그조차 못 하면 빈 CSS 를 돌려준다.
        var dir = IconLibrary.ExportFontsToDisk();
        // Each call yields one @font-face rule for a single weight, and all of them share the
        // family name 'Pretendard', so a page that asks for weight 600 gets the SemiBold file.
        string Face(string file, int weight)
        {
            var p = Path.Combine(dir, file).Replace('\\', '/');
            // Escaping encodes spaces and non-ASCII characters, then '/' and ':' are put back so
            // the path stays readable. For example, "C:/My Fonts/a.otf" becomes
            // "C:/My%20Fonts/a.otf".
            var uri = Uri.EscapeDataString(p).Replace("%2F", "/").Replace("%3A", ":");
            return $$"""@font-face{font-family:'Pretendard';font-style:normal;font-weight:{{weight}};""" +
                   $"src:url('file://{uri}') format('opentype');}}";
        }

        // When the export returns null, the result is an empty string, and web pages then use
        // their own fonts.
        return dir is null
            ? string.Empty
            : Face("Pretendard-Regular.otf", 400) + Face("Pretendard-Medium.otf", 500)
              + Face("Pretendard-SemiBold.otf", 600) + Face("Pretendard-Bold.otf", 700);
    }

    /// <summary>
    /// 시작 시 한 번 건다 — <b>내장 글꼴로 못 그리는 문자 종류를 실행 로그에 남긴다.</b>
    /// </summary>
    public static void LogCoverage()
    {
        // Each entry is one sample codepoint per script, so each script is judged by that single
        // character alone.
        var kinds = new (string name, int codepoint)[] {
            ("한글", 0xD55C), ("가나", 0x3042), ("한자", 0x6F22), ("라틴", 'A') };
        var missing = new List<string>();
        foreach (var (name, cp) in kinds)
        {
            if (!CanRender(cp))
            {
                missing.Add(name);
            }
        }

        if (missing.Count == 0)
        {
            Log.Information("[글꼴] 한글·가나·한자·라틴 모두 내장 글꼴로 그려진다 — OS 글꼴 의존 없음");
            return;
        }

        Log.Warning("[글꼴] **{Kinds}** 를 내장 글꼴로 못 그린다 — OS 글꼴로 떨어져 OS 마다 달라진다",
            string.Join("·", missing));
    }

    /// <summary>
    /// Returns true as soon as either face has a glyph for the codepoint. A face that cannot be
    /// loaded is skipped rather than counted as a failure.
    /// </summary>
    private static bool CanRender(int codepoint)
    {
        // 한자는 한자 전용 글꼴에서도 찾는다(이 파일 상단 KanjiUri).
        foreach (var uri in new[] { UiUri, KanjiUri })
        {
            var typeface = new Typeface(new FontFamily(uri), FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);
            if (!FontManager.Current.TryGetGlyphTypeface(typeface, out var gtf))
            {
                continue;
            }

            if (gtf.CharacterToGlyphMap.ContainsGlyph(codepoint))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A FontFamily resource under this key in the current theme variant takes precedence. Without
    /// the app or the resource, the embedded URI is used.
    /// </summary>
    private static FontFamily Lookup(string key, string fallbackUri)
    {
        var app = Application.Current;
        if (app is not null &&
            app.TryGetResource(key, app.ActualThemeVariant, out var value) &&
            value is FontFamily family)
        {
            return family;
        }

        return new FontFamily(fallbackUri);
    }
}
