/*
 * Counts and, on request, erases secrets kept in the configuration of retired API nodes. It looks
 * at five auth fields, header, query and text form rows with secret-like names, URL userinfo,
 * webhook paths and secret query values, and secret string pairs in a raw body. Scrub drives both
 * the read-only checks (write false) and the clears (write true), and refsToo decides whether
 * $keychain references count as hits. DeleteStored removes a node's stored credentials, including
 * inline fields listed in a newline-separated index entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 퇴역 Api 노드의 시크릿 정리 단일 지점.
/// </summary>
public static class RetiredApiNodeSecrets
{
    private const string RefPrefix = "$keychain:";
    private const string InlineIndexField = "apiInlineRefs";
    /// <summary>
    /// Matches the prefix plus a name of letters, digits, '_', '.' or '-', so "$keychain:api.key"
    /// is removed as a whole.
    /// </summary>
    private static readonly Regex RefRx = new(@"\$keychain:[A-Za-z0-9_.\-]+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // LogPrivacy의 이름 판정(token/secret/password/...)에 더해 key/auth/sig 같은
    // 짧은 자격증명 이름도 비밀로 본다.
    private static readonly HashSet<string> ExactSecretNames =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "key", "auth", "sig", "signature", "hmac",
            "x-auth", "x-key", "access-key", "access_key",
            "subscription-key", "ocp-apim-subscription-key"
        };

    /// <summary>
    /// On these hosts any path other than "/" is treated as secret.
    /// </summary>
    private static readonly HashSet<string> WebhookHosts =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "hooks.slack.com", "hooks.zapier.com", "maker.ifttt.com",
            "outlook.office.com", "outlook.office365.com"
        };

    /// <summary>
    /// Only http and https URLs match; the userinfo group stops at '/', '?', '#' or '@'.
    /// </summary>
    private static readonly Regex UrlRx = new(
        @"^(?<scheme>https?://)(?:(?<userinfo>[^/?#@]+)@)?(?<host>[^/?#]*)" +
        @"(?<path>[^?#]*)(?<query>\?[^#]*)?(?<rest>.*)$",
        RegexOptions.Singleline | RegexOptions.Compiled |
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches only pairs with string values; names are 1–64 characters with no quotes or
    /// backslashes, and values may hold escaped characters.
    /// </summary>
    private static readonly Regex JsonPairRx = new(
        "\"(?<name>[^\"\\\\]{1,64})\"\\s*:\\s*\"(?<value>(?:[^\"\\\\]|\\\\.)*)\"",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly string[] FieldNames =
    {
        "authToken", "authUsername", "authPassword",
        "oauth2ClientSecret", "oauth2RefreshToken"
    };

    /// <summary>
    /// The exact-name set is checked against the trimmed name, so " key " counts as secret.
    /// </summary>
    internal static bool IsSecretParam(string name) =>
        !string.IsNullOrWhiteSpace(name) &&
        (LogPrivacy.IsSecretName(name) ||
         ExactSecretNames.Contains(name.Trim()));

    /// <summary>
    /// Templated values ("{{") and values that hold a reference are not plain, so the plain-secret
    /// paths leave them alone.
    /// </summary>
    private static bool IsPlain(string value) =>
        !string.IsNullOrEmpty(value) &&
        !value.Contains("{{", StringComparison.Ordinal) &&
        !value.Contains(RefPrefix, StringComparison.Ordinal);

    private static bool IsWebhookPath(string host, string path)
    {
        // An empty path or "/" carries no secret.
        if (path.Length <= 1) return false;
        // Drops the port, so "hooks.slack.com:443" is compared as "hooks.slack.com".
        var h = host.Split(':')[0];
        if (WebhookHosts.Contains(h)) return true;
        if (h.Equals("api.telegram.org", StringComparison.OrdinalIgnoreCase))
            return path.StartsWith("/bot", StringComparison.OrdinalIgnoreCase);
        // On other hosts a path such as "/api/webhooks/abc" counts because one segment is
        // "webhooks".
        return path.Split('/', StringSplitOptions.RemoveEmptyEntries).Any(seg =>
            seg.Equals("webhook", StringComparison.OrdinalIgnoreCase) ||
            seg.Equals("webhooks", StringComparison.OrdinalIgnoreCase) ||
            seg.Equals("hooks", StringComparison.OrdinalIgnoreCase));
    }

    public static bool HasPlaintext(WorkflowNode node) =>
        node.NodeType.IsRetired() && Scrub(node.Config, write: false, refsToo: false) > 0;

    /// <summary>
    /// True when counting references adds at least one hit; for example, a token of "$keychain:x"
    /// gives 1 against 0.
    /// </summary>
    public static bool HasReference(WorkflowNode node) =>
        node.NodeType.IsRetired() &&
        Scrub(node.Config, write: false, refsToo: true) >
        Scrub(node.Config, write: false, refsToo: false);

    /// <summary>평문 시크릿 제거. $keychain 입력 복구 참조는 유지.</summary>
    public static int ClearPlaintext(WorkflowDefinition workflow) =>
        Clear(workflow, refsToo: false);

    /// <summary>사용자가 명시한 참조 제거까지 포함한 모든 Api 시크릿 제거.</summary>
    public static int ClearAll(WorkflowDefinition workflow) =>
        Clear(workflow, refsToo: true);

    /// <summary>
    /// Adds up the hits across retired nodes; nodes that are not retired are left as they are.
    /// </summary>
    private static int Clear(WorkflowDefinition workflow, bool refsToo) =>
        workflow.Nodes
            .Where(n => n.NodeType.IsRetired())
            .Sum(n => Scrub(n.Config, write: true, refsToo: refsToo));

    private static int Scrub(WorkflowNodeConfig c, bool write, bool refsToo)
    {
        int count = 0;
        var lanreraAuth = c.ApiAuthType is ApiAuthType.LanreraSession or ApiAuthType.LanreraMailAccess;

        // Checks one auth field and nulls it when it counts as a hit.
        void S(string? value, Action clear)
        {
            if (string.IsNullOrEmpty(value)) return;
            // A reference must start with the prefix here; a plain value counts only when the auth
            // type is neither LanreraSession nor LanreraMailAccess.
            bool r = value.StartsWith(RefPrefix, StringComparison.Ordinal);
            // A $keychain reference is counted only when refsToo is set. A plain value is skipped
            // whenever the auth type is Lanrera or LanreraDelegated.
            if (r ? !refsToo : lanreraAuth) return;
            count++;
            if (write) clear();
        }
        S(c.ApiAuthToken, () => c.ApiAuthToken = null);
        S(c.ApiAuthUsername, () => c.ApiAuthUsername = null);
        S(c.ApiAuthPassword, () => c.ApiAuthPassword = null);
        S(c.OAuth2ClientSecret, () => c.OAuth2ClientSecret = null);
        S(c.OAuth2RefreshToken, () => c.OAuth2RefreshToken = null);

        // Each matching row counts as one hit.
        count += ScrubRows(c.ApiHeaders, h => h.Key, h => h.Value,
            (h, v) => h.Value = v, write, refsToo);
        count += ScrubRows(c.ApiQueryParams, q => q.Key, q => q.Value,
            (q, v) => q.Value = v, write, refsToo);
        // Only Text form entries are scanned, so entries of other types keep their values.
        count += ScrubRows(c.ApiBodyFormData?.Where(f => f.Type == ApiFormDataType.Text),
            f => f.Key, f => f.Value, (f, v) => f.Value = v,
            write, refsToo);

        var url = StripUrl(c.ApiUrl, refsToo);
        // A URL with any number of stripped parts counts as a single hit.
        if (!string.Equals(url, c.ApiUrl, StringComparison.Ordinal))
        {
            count++;
            if (write) c.ApiUrl = url;
        }
        // Binary bodies are never parsed as text.
        if (c.ApiBodyType.GetValueOrDefault() != ApiBodyType.Binary)
        {
            var body = StripBody(c.ApiBodyRaw, refsToo);
            if (!string.Equals(body, c.ApiBodyRaw, StringComparison.Ordinal))
            {
                count++;
                if (write) c.ApiBodyRaw = body;
            }
        }
        return count;
    }

    private static int ScrubRows<T>(IEnumerable<T>? rows, Func<T, string?> name,
        Func<T, string?> value, Action<T, string> set,
        bool write, bool refsToo)
    {
        if (rows == null) return 0;
        int count = 0;
        foreach (var row in rows)
        {
            var v = value(row);
            // A row counts as a reference if the prefix appears anywhere in it, not just at the
            // start.
            bool r = refsToo && !string.IsNullOrEmpty(v) &&
                     v!.Contains(RefPrefix, StringComparison.Ordinal);
            if (!(r || (IsSecretParam(name(row)!) && IsPlain(v!)))) continue;
            count++;
            // A reference hit removes only the tokens, so "Bearer $keychain:api.key" becomes
            // "Bearer "; a plain secret becomes an empty string.
            if (write) set(row, r ? RefRx.Replace(v!, string.Empty) : string.Empty);
        }
        return count;
    }

    private static string? StripUrl(string? url, bool refsToo)
    {
        if (string.IsNullOrEmpty(url)) return url;
        // refsToo면 참조 토큰을 먼저 지우고, 그래도 남는 비밀은 평문 경로로 벗긴다.
        // 결과가 같으면 히트로 세지 않으므로 ClearPlaintext는 참조에 닿지 않는다.
        var stripped = refsToo ? RefRx.Replace(url, string.Empty) : url;
        var m = UrlRx.Match(stripped);
        // URLs that are not http or https come back with only their references removed.
        if (!m.Success) return stripped;

        var sb = new System.Text.StringBuilder();
        sb.Append(m.Groups["scheme"].Value);
        if (m.Groups["userinfo"].Success && !IsPlain(m.Groups["userinfo"].Value))
            sb.Append(m.Groups["userinfo"].Value).Append('@');

        var path = m.Groups["path"].Value;
        if (IsWebhookPath(m.Groups["host"].Value, path) &&
            IsPlain(path[1..]))
            path = "/";
        sb.Append(m.Groups["host"].Value).Append(path);

        var query = m.Groups["query"].Value;
        if (query.Length > 0)
        {
            var pairs = query.TrimStart('?').Split('&',
                StringSplitOptions.RemoveEmptyEntries);
            query = '?' + string.Join('&', pairs.Select(pair =>
            {
                int eq = pair.IndexOf('=');
                // The name keeps its '=' and loses its value, so "?token=abc&page=2" becomes
                // "?token=&page=2"; pairs like "=x" (eq 0) are left as they are.
                return eq > 0 && IsSecretParam(pair[..eq]) && IsPlain(pair[(eq + 1)..])
                    ? pair[..(eq + 1)]
                    : pair;
            }));
        }

        var result = sb.Append(query).Append(m.Groups["rest"].Value).ToString();
        // The rebuilt string is used only if a plain secret was found, so dropping empty "&&"
        // pairs alone never counts as a hit.
        return HasUrlSecret(m) ? result : stripped;
    }

    // URL에 평문 비밀(userinfo·webhook 경로·비밀 쿼리 값)이 남아 있는지.
    private static bool HasUrlSecret(Match m)
    {
        // Uses the same three tests as StripUrl.
        if (m.Groups["userinfo"].Success && IsPlain(m.Groups["userinfo"].Value)) return true;
        var path = m.Groups["path"].Value;
        if (IsWebhookPath(m.Groups["host"].Value, path) && IsPlain(path[1..])) return true;
        return m.Groups["query"].Value.TrimStart('?')
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Any(pair => { int eq = pair.IndexOf('='); return eq > 0 && IsSecretParam(pair[..eq]) && IsPlain(pair[(eq + 1)..]); });
    }

    private static string? StripBody(string? raw, bool refsToo)
    {
        if (string.IsNullOrEmpty(raw)) return raw;
        var stripped = refsToo ? RefRx.Replace(raw, string.Empty) : raw;
        // For example, {"key":"abc"} becomes {"key":""}.
        return JsonPairRx.Replace(stripped, m =>
            IsSecretParam(m.Groups["name"].Value) && IsPlain(m.Groups["value"].Value)
                // 값만 비우고 여는/닫는 따옴표는 남겨 JSON 형태를 유지한다.
                ? m.Value[..(m.Groups["value"].Index - m.Index)] + '"'
                : m.Value);
    }

    /// <summary>노드 삭제 시 저장된 시크릿 전부 제거.</summary>
    public static void DeleteStored(CredentialStorage storage,
        string workflowId, string nodeId)
    {
        // Every stored entry uses this key, so a field of another node or workflow is never hit.
        string Key(string field) => $"wf_{workflowId}_{nodeId}_{field}";
        foreach (var field in FieldNames)
            storage.RemoveSecret(Key(field));
        // The index lists inline field names, one per line; each listed entry is removed.
        var index = storage.GetSecret(Key(InlineIndexField));
        if (!string.IsNullOrEmpty(index))
            foreach (var field in index.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                storage.RemoveSecret(Key(field));
        // The index is removed last, after the entries it names have been read and deleted.
        storage.RemoveSecret(Key(InlineIndexField));
    }
}
