/*
 * Loads consent, opt-in and notice texts once, on first use of Current, from
 * root/kind/item/version.json under the app's Resources/Legal folder. Each item folder gives one
 * document: its kind, item and version fields must match the path. Every document maps text names
 * to component keys and holds its bodies per language. EntriesFor flattens all documents for one
 * language into a key-to-text map, and VersionOf finds the version loaded for one item.
 */
using System.IO;
using System.Text.Json;
using Serilog;

namespace Lanrera.Windows.Utilities;

public static class LegalKinds
{
    public const string Consent = "consent";

    public const string OptIn = "optin";

    public const string Notice = "notice";

    public static readonly IReadOnlyList<string> All = [Consent, OptIn, Notice];
}

/// <summary>
/// Keys maps a text name to the key a component draws. Text maps language to text name to body.
/// </summary>
public sealed record LegalDoc(
    string Kind,
    string Item,
    string Version,
    IReadOnlyDictionary<string, string> Keys,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Text);

public static class LegalTexts
{
    public static string Root => Path.Combine(AppContext.BaseDirectory, "Resources", "Legal");

    /// <summary>
    /// The first load is cached for the process. Later file changes are not seen, and a missing
    /// folder stays an empty list.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<LegalDoc>> _current = new(() => LoadAll(Root));

    public static IReadOnlyList<LegalDoc> Current => _current.Value;

    /// <summary>컴포넌트가 그리는 키 → 문구. 한 언어만 담고 다른 언어로 채우지 않는다.</summary>
    public static IReadOnlyDictionary<string, string> EntriesFor(string lang)
    {
        // When two documents map the same key, the one loaded later overwrites the earlier one.
        // Load order is kind order, then item folder name.
        Dictionary<string, string> d = new(StringComparer.Ordinal);
        foreach (LegalDoc doc in Current)
        {
            // A document without this language adds nothing; there is no fallback language.
            if (!doc.Text.TryGetValue(lang, out IReadOnlyDictionary<string, string>? texts))
            {
                continue;
            }

            foreach ((string name, string key) in doc.Keys)
            {
                if (texts.TryGetValue(name, out string? v))
                {
                    d[key] = v;
                }
            }
        }

        return d;
    }

    public static string? VersionOf(string kind, string item)
    {
        // Matches kind and item exactly and case-sensitively. Returns null when no document was
        // loaded for them.
        return Current.FirstOrDefault(d => d.Kind == kind && d.Item == item)?.Version;
    }

    internal static IReadOnlyList<LegalDoc> LoadAll(string root)
    {
        List<LegalDoc> outDocs = [];
        if (!Directory.Exists(root))
        {
            Log.Warning("[LegalTexts] 동의 · 고지 문구 폴더가 없다 — 그 문구는 키로 찍힌다 root={Root}", root);
            return outDocs;
        }

        foreach (string kind in LegalKinds.All)
        {
            string kindDir = Path.Combine(root, kind);
            if (!Directory.Exists(kindDir))
            {
                continue;
            }

            // Item folders are sorted ordinally, so load order, and with it which duplicate key
            // wins, does not depend on file-system order.
            foreach (string itemDir in Directory.GetDirectories(kindDir).OrderBy(d => d, StringComparer.Ordinal))
            {
                // 파일 이름이 곧 버전이다. 이름이 가장 큰 파일을 읽는다.
                string? file = Directory.GetFiles(itemDir, "*.json")
                    .OrderByDescending(f => Path.GetFileNameWithoutExtension(f), StringComparer.Ordinal)
                    .FirstOrDefault();
                // The ordering is ordinal, not numeric: between 1.2.json and 1.10.json, the 1.2
                // file is chosen. An item folder with no JSON file is skipped.
                if (file is null)
                {
                    continue;
                }

                try
                {
                    // A file that fails to read or parse, or whose fields disagree with its path,
                    // is logged and skipped; other items still load.
                    outDocs.Add(Parse(File.ReadAllText(file), kind, Path.GetFileName(itemDir),
                        Path.GetFileNameWithoutExtension(file)));
                }
                catch (Exception ex)
                {
                    Log.Warning("[LegalTexts] 문구 파일을 읽지 못했다 — 건너뛴다 kind={Kind} item={Item} error={Ex}",
                        kind, Path.GetFileName(itemDir), ex.GetType().Name);
                }
            }
        }

        Log.Information("[LegalTexts] 동의 · 고지 문구 {Count}항목 읽음", outDocs.Count);
        return outDocs;
    }

    /// <summary>
    /// A missing or non-string field reads as "", which fails the path check. "keys", "text" and
    /// each language entry must be JSON objects, or the exception reaches LoadAll.
    /// </summary>
    internal static LegalDoc Parse(string json, string kind, string item, string version)
    {
        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;
        string Str(string name)
        {
            return root.TryGetProperty(name, out JsonElement e) && e.ValueKind == JsonValueKind.String
                ? e.GetString()!
                : "";
        }

        if (Str("kind") != kind || Str("item") != item || Str("version") != version)
        {
            throw new FormatException("kind/item/version 이 폴더 · 파일 이름과 다르다");
        }

        Dictionary<string, string> keys = new(StringComparer.Ordinal);
        foreach (JsonProperty p in root.GetProperty("keys").EnumerateObject())
        {
            if (p.Value.ValueKind == JsonValueKind.String)
            {
                keys[p.Name] = p.Value.GetString()!;
            }
        }

        Dictionary<string, IReadOnlyDictionary<string, string>> texts = new(StringComparer.Ordinal);
        foreach (JsonProperty lang in root.GetProperty("text").EnumerateObject())
        {
            Dictionary<string, string> m = new(StringComparer.Ordinal);
            foreach (JsonProperty t in lang.Value.EnumerateObject())
            {
                // Inside an array, a non-string element becomes an empty line. A body that is
                // neither a string nor an array gives null and is dropped.
                string? v = Join(t.Value);
                if (v is not null)
                {
                    m[t.Name] = v;
                }
            }

            texts[lang.Name] = m;
        }

        return new LegalDoc(kind, item, version, keys, texts);
    }

    // 본문은 문자열이거나 줄 단위 배열이다 — 배열은 \n 으로 잇는다.
    private static string? Join(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.String => v.GetString(),
        JsonValueKind.Array => string.Join("\n",
            v.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() : "")),
        _ => null,
    };
}
