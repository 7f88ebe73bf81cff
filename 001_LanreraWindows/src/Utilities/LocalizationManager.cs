using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Serilog;

namespace Lanrera.Windows.Utilities;

/// <summary>
/// The app language and its string tables. <see cref="L(string)"/> looks a key up in the current
/// language's table, then in English, and gives the key itself when neither has it. Tables are
/// flat JSON objects (key → text) read from <c>Localization/&lt;code&gt;.json</c> beside the app.
/// </summary>
public partial class LocalizationManager : ObservableObject
{
    public enum Language
    {
        Korean,
        English,
        Japanese,
        French,
        Spanish,
    }

    private static readonly ConcurrentDictionary<Language, IReadOnlyDictionary<string, string>> Tables = new();

    private Language _currentLanguage = CodeToLanguage(SystemDefaultLanguageCode());

    /// <summary>Raised after <see cref="CurrentLanguage"/> changes.</summary>
    public event EventHandler? LanguageDidChange;

    public Language CurrentLanguage
    {
        get => _currentLanguage;
        set
        {
            if (!SetProperty(ref _currentLanguage, value)) return;
            Log.Information("[Localization] 언어 변경 → {Code}", LanguageCode(value));
            LanguageDidChange?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>The text of <paramref name="key"/> in the current language (English, then the key, when missing).</summary>
    public string L(string key)
    {
        if (string.IsNullOrEmpty(key)) return key ?? string.Empty;
        if (TableFor(_currentLanguage).TryGetValue(key, out var text)) return text;
        if (_currentLanguage != Language.English && TableFor(Language.English).TryGetValue(key, out text)) return text;
        return key;
    }

    /// <summary><see cref="L(string)"/> with composite-format arguments ({0}, {1} ...).</summary>
    public string L(string key, params object[] args)
    {
        var template = L(key);
        if (args == null || args.Length == 0) return template;
        try { return string.Format(CurrentCultureFor(this), template, args); }
        catch (FormatException) { return template; }
    }

    /// <summary>
    /// The text of <paramref name="key"/> in every language that has it (each once), for matching
    /// a value the user may have saved in another language.
    /// </summary>
    public IReadOnlyList<string> AllValues(string key)
    {
        var values = new List<string>();
        if (string.IsNullOrEmpty(key)) return values;
        foreach (var language in Enum.GetValues<Language>())
        {
            if (TableFor(language).TryGetValue(key, out var text) && !string.IsNullOrEmpty(text)
                && !values.Contains(text, StringComparer.Ordinal))
                values.Add(text);
        }
        return values;
    }

    // ── codes and names ─────────────

    /// <summary>Two-letter code of a language: ko, en, ja, fr, es.</summary>
    public static string LanguageCode(Language language) => language switch
    {
        Language.Korean => "ko",
        Language.Japanese => "ja",
        Language.French => "fr",
        Language.Spanish => "es",
        _ => "en",
    };

    /// <summary>The language of a code ("ko", "ja-JP" ...); unknown codes give English.</summary>
    public static Language CodeToLanguage(string? code)
    {
        var c = (code ?? string.Empty).Trim().ToLowerInvariant();
        var dash = c.IndexOfAny(['-', '_']);
        if (dash > 0) c = c.Substring(0, dash);
        return c switch
        {
            "ko" => Language.Korean,
            "ja" => Language.Japanese,
            "fr" => Language.French,
            "es" => Language.Spanish,
            _ => Language.English,
        };
    }

    /// <summary>The OS UI language when it is one the app speaks, else "en".</summary>
    public static string SystemDefaultLanguageCode()
    {
        var code = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        return LanguageCode(CodeToLanguage(code));
    }

    /// <summary>The culture name the server and date formatting use: ko-KR, en-US, ja-JP, fr-FR, es-ES.</summary>
    public static string ServerName(Language language) => language switch
    {
        Language.Korean => "ko-KR",
        Language.Japanese => "ja-JP",
        Language.French => "fr-FR",
        Language.Spanish => "es-ES",
        _ => "en-US",
    };

    public static string EnglishName(Language language) => language switch
    {
        Language.Korean => "Korean",
        Language.Japanese => "Japanese",
        Language.French => "French",
        Language.Spanish => "Spanish",
        _ => "English",
    };

    private static Language CurrentOf(LocalizationManager? manager) =>
        manager?.CurrentLanguage ?? CodeToLanguage(SystemDefaultLanguageCode());

    /// <summary>The server name of the manager's language (the system default without a manager).</summary>
    public static string CurrentServerName(LocalizationManager? manager) => ServerName(CurrentOf(manager));

    /// <summary>The English name of the manager's language (the system default without a manager).</summary>
    public static string CurrentEnglishName(LocalizationManager? manager) => EnglishName(CurrentOf(manager));

    /// <summary>The culture of the manager's language (the system default without a manager).</summary>
    public static CultureInfo CurrentCultureFor(LocalizationManager? manager)
    {
        try { return CultureInfo.GetCultureInfo(ServerName(CurrentOf(manager))); }
        catch (CultureNotFoundException) { return CultureInfo.CurrentCulture; }
    }

    // ── tables ─────────────

    private static IReadOnlyDictionary<string, string> TableFor(Language language) =>
        Tables.GetOrAdd(language, LoadTable);

    private static IReadOnlyDictionary<string, string> LoadTable(Language language)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Localization", LanguageCode(language) + ".json");
        try
        {
            if (!File.Exists(path)) return new Dictionary<string, string>();
            using var stream = File.OpenRead(path);
            return JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new Dictionary<string, string>();
        }
        catch (Exception ex)
        {
            Log.Warning("[Localization] 문자열 표를 못 읽음 lang={Code} kind={Kind}", LanguageCode(language), ex.GetType().Name);
            return new Dictionary<string, string>();
        }
    }
}
