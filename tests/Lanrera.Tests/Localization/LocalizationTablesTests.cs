using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Lanrera.Windows.Utilities;
using Xunit;

namespace Lanrera.Tests;

/// <summary>
/// Every language LocalizationManager speaks has a table with English's keys, and every key the code formats
/// with arguments keeps one placeholder per argument in every table (else the value is lost or the text shows raw), and
/// every table's date and time patterns read in its own language.
/// </summary>
public class LocalizationTablesTests
{
    // A literal key handed to a wrapper (L, Lf, LF, Loc, lpr, l, LocStr, T.Format, format) with or without arguments,
    // or a key's text used as the format of string.Format.
    private static readonly Regex KeyCall = new(@"(?<![\w])(?<name>L|Lf|LF|Loc|lpr|l|LocStr|Format|format)\(\s*""(?<key>[A-Za-z][\w.\-]*)""\s*(?<next>[,)])");
    private static readonly Regex FormatOfKey = new(@"string\.Format\(\s*(?:[\w.]*Culture[\w.]*\s*,\s*)?[\w.]*\bL\(""(?<key>[^""]+)""\)\s*,");

    // Keys the code first picks into a variable (a ternary, an alarm's or validator's key and arguments, a
    // stepper's format, a converter parameter) or fills with Replace("{0}", ...); the scan above sees only literal keys.
    private static readonly Dictionary<string, int> Routed = new()
    {
        ["account.mailboxLogin.linkedAllowed"] = 1, ["account.mailboxLogin.linkedBlocked"] = 1,
        ["account.oauth.err.rateLimited"] = 1, ["account.oauth.err.serverError"] = 1,
        ["logout.leftover"] = 1, ["logout.leftoverNoRetry"] = 1, ["warning.accountMismatch"] = 2,
        ["compose.attachmentMissing"] = 1, ["compose.carriedAttachmentUnavailable"] = 1,
        ["compose.draftAttachmentWouldBeLost"] = 1, ["compose.draftCarriedAttachmentWouldBeLost"] = 1,
        ["wf.alarm.sendBlockedReauth.body"] = 1, ["wf.alarm.sendFailed.body"] = 2,
        ["wf.alarm.uidValidityResync.body"] = 1, ["wf.alarm.syncConfirm.body"] = 1,
        ["wf.alarm.execution.successTitle"] = 1, ["wf.alarm.execution.successBody"] = 1,
        ["wf.alarm.execution.partialTitle"] = 1, ["wf.alarm.execution.partialBody"] = 1,
        ["wf.alarm.execution.failureTitle"] = 1, ["wf.alarm.execution.failureBody"] = 1,
        ["wf.alarm.execution.sendUnverifiedTitle"] = 1,
        ["wf.linkCheck.alarm.volumeBody"] = 2, ["wf.linkCheck.alarm.bodySingle"] = 2, ["wf.linkCheck.alarm.bodyMultiple"] = 2,
        ["wf.linkCheck.prerun.title"] = 1, ["wf.linkCheck.prerun.body"] = 3,
        ["wf.validation.placeholder.noTriggerData"] = 2, ["wf.validation.placeholder.unknownVariable"] = 2,
        ["wf.diag.missingFieldsHint"] = 1, ["wf.mcp.err.removeBreaksDependentsNamed"] = 2,
        ["wf.mcp.err.disconnectBreaksDependentsCount"] = 1, ["wfc.toolCallsCount"] = 1,
        ["common.secondsFormat"] = 1, ["wf.countUnit"] = 1, ["wf.webCrawl.maxDepth.unit"] = 1,
        ["account.linkedCount"] = 1, ["wf.alarm.calendarUpcoming.startsInMinutes"] = 1,
    };

    [Fact]
    public void Every_language_has_a_table_with_the_keys_of_english()
    {
        var english = Table("en").Keys.ToHashSet();
        foreach (var code in Enum.GetValues<LocalizationManager.Language>().Select(LocalizationManager.LanguageCode))
        {
            var keys = Table(code).Keys.ToHashSet();
            var missing = english.Except(keys).ToList();
            var extra = keys.Except(english).ToList();
            Assert.True(missing.Count == 0 && extra.Count == 0,
                $"{code}.json: missing {string.Join(", ", missing.Take(20))}; not in en.json {string.Join(", ", extra.Take(20))}");
        }
    }

    [Fact]
    public void Every_key_formatted_with_arguments_has_its_placeholders_in_every_table()
    {
        var calls = FormattedKeys();
        Assert.Contains(("network.selectedCount", 1), calls);
        Assert.Contains(("share.shareCount", 1), calls);
        var faults = new List<string>();
        foreach (var code in Enum.GetValues<LocalizationManager.Language>().Select(LocalizationManager.LanguageCode))
        {
            var table = Table(code);
            foreach (var (key, n) in calls)
                if (table.TryGetValue(key, out var text) && !HasPlaceholders(text, n))
                    faults.Add($"{code}.json {key} needs {string.Join(" ", Enumerable.Range(0, n).Select(i => $"{{{i}}}"))}: {text}");
        }
        Assert.True(faults.Count == 0, string.Join("\n", faults.Take(60)));
    }

    [Fact]
    public void Every_table_formats_its_date_and_time_patterns_in_its_own_language()
    {
        // A Monday afternoon: a pattern left in English order reads the same as English's in that culture,
        // and one left on the 12-hour clock shows 3:30, not 15:30.
        var monday = new DateTime(2026, 12, 14, 15, 30, 0);
        var english = Table("en");
        var patterns = english.Where(p => p.Key.EndsWith("Format") && Regex.IsMatch(p.Value, @"^[dMyhm ,:t]*[dMy][dMyhm ,:t]*$")).ToList();
        Assert.Contains(patterns, p => p.Key == "cal.chip.timedFormat");
        var faults = new List<string>();
        foreach (var language in Enum.GetValues<LocalizationManager.Language>().Where(l => l != LocalizationManager.Language.English))
        {
            var code = LocalizationManager.LanguageCode(language);
            var culture = CultureInfo.GetCultureInfo(LocalizationManager.ServerName(language));
            var table = Table(code);
            foreach (var (key, pattern) in patterns)
            {
                var text = monday.ToString(table[key], culture);
                if (pattern.Contains(' ') && text == monday.ToString(pattern, culture) || pattern.Contains('h') && !text.Contains("15:30"))
                    faults.Add($"{code}.json {key} \"{table[key]}\" reads {text}");
            }
        }
        Assert.True(faults.Count == 0, string.Join("\n", faults));
    }

    /// <summary>(key, argument count) of every call in the app's sources that formats a key with arguments.</summary>
    private static HashSet<(string Key, int Count)> FormattedKeys()
    {
        var english = Table("en");
        var calls = Routed.Select(r => (r.Key, r.Value)).ToHashSet();
        var sources = new[] { "001_LanreraWindows", "002_LanreraAvalonia" }
            .SelectMany(d => Directory.EnumerateFiles(Path.Combine(RepoRoot(), d), "*.cs", SearchOption.AllDirectories))
            .Where(f => !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}"));
        foreach (var file in sources)
        {
            var text = File.ReadAllText(file);
            foreach (Match m in KeyCall.Matches(text))
            {
                if (m.Groups["next"].Value == ")" || !english.ContainsKey(m.Groups["key"].Value)) continue;
                var args = Arguments(text, m.Index + m.Length);
                // A wrapper whose last parameter is a fallback text (LocStr, the validator's L) gets no format argument from it.
                var isQualified = m.Index > 0 && text[m.Index - 1] == '.';
                if (!isQualified && FallbackLast(file, m.Groups["name"].Value)) args.RemoveAt(args.Count - 1);
                var count = args.Count == 1 && ArrayItems(args[0]) is { } items ? items : args.Count;
                if (count > 0) calls.Add((m.Groups["key"].Value, count));
            }
            foreach (Match m in FormatOfKey.Matches(text))
                calls.Add((m.Groups["key"].Value, Arguments(text, m.Index + m.Length).Count));
        }
        return calls;
    }

    private static bool HasPlaceholders(string text, int n)
    {
        try { _ = string.Format(CultureInfo.InvariantCulture, text, Enumerable.Range(0, n).Cast<object>().ToArray()); }
        catch (FormatException) { return false; }
        return Enumerable.Range(0, n).All(i => Regex.IsMatch(text, $@"\{{{i}[,:}}]"));
    }

    /// <summary>The top-level arguments from <paramref name="i"/> up to the call's closing parenthesis.</summary>
    private static List<string> Arguments(string text, int i)
    {
        var args = new List<string>();
        int depth = 0, start = i;
        for (; i < text.Length; i++)
        {
            var c = text[i];
            if (c is '"' or '\'') i = EndOfLiteral(text, i);
            else if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}' && depth-- == 0) break;
            else if (c == ',' && depth == 0) { args.Add(text[start..i]); start = i + 1; }
        }
        args.Add(text[start..i]);
        return args.Where(a => a.Trim().Length > 0).ToList();
    }

    private static int EndOfLiteral(string text, int i)
    {
        var quote = text[i];
        var prefix = text[Math.Max(0, i - 2)..i];
        bool verbatim = quote == '"' && prefix.EndsWith('@') || prefix == "@$";
        bool interpolated = quote == '"' && prefix.EndsWith('$') || prefix == "$@";
        for (i++; i < text.Length; i++)
        {
            if (text[i] == '\\' && !verbatim) i++;
            else if (interpolated && text[i] == '{' && text[i + 1] == '{') i++;
            else if (interpolated && text[i] == '{')
                for (var depth = 0; i < text.Length; i++)
                {
                    if (text[i] is '"' or '\'') i = EndOfLiteral(text, i);
                    else if (text[i] == '{') depth++;
                    else if (text[i] == '}' && --depth == 0) break;
                }
            else if (text[i] == quote && verbatim && i + 1 < text.Length && text[i + 1] == quote) i++;
            else if (text[i] == quote) return i;
        }
        return i;
    }

    /// <summary>The number of items when the one argument is an array (new object[] { a, b }, [a, b]), else null.</summary>
    private static int? ArrayItems(string argument)
    {
        var a = argument.Trim();
        if (a.StartsWith("Array.Empty")) return 0;
        var open = a.StartsWith("new") ? a.IndexOf('{') : a.StartsWith('[') ? 0 : -1;
        return open < 0 ? null : Arguments(a[..^1], open + 1).Count;
    }

    /// <summary>Whether the method the call names (declared in its file, else beside it) ends with a fallback text.</summary>
    private static bool FallbackLast(string file, string name)
    {
        var declaration = new Regex($@"\bstring {name}\(string \w+(?<rest>[^)]*)\)");
        var own = declaration.Matches(File.ReadAllText(file)).ToList();
        if (own.Count == 0)
            own = Directory.EnumerateFiles(Path.GetDirectoryName(file)!, "*.cs")
                .SelectMany(f => declaration.Matches(File.ReadAllText(f))).ToList();
        return own.Count > 0 && own.All(d => d.Groups["rest"].Value.EndsWith("string fallback"));
    }

    private static Dictionary<string, string> Table(string code)
    {
        var beside = Path.Combine(AppContext.BaseDirectory, "Localization", code + ".json");
        var path = File.Exists(beside) ? beside : Path.Combine(RepoRoot(), "001_LanreraWindows", "Localization", code + ".json");
        Assert.True(File.Exists(path), $"no table Localization/{code}.json");
        return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))!;
    }

    private static string RepoRoot([CallerFilePath] string source = "")
    {
        foreach (var start in new[] { Path.GetDirectoryName(source), AppContext.BaseDirectory, Environment.CurrentDirectory })
            for (var dir = start; !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
                if (Directory.Exists(Path.Combine(dir, "001_LanreraWindows"))) return dir;
        throw new DirectoryNotFoundException("the repository root (001_LanreraWindows) is not above the test");
    }
}
