using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Lanrera.Windows.ViewModels;

/// <summary>
/// 로그에 남기는 값의 개인정보 가림 — 값 대신 가명(해시 앞자리)과 모양(길이·종류)만 남긴다.
/// Shape 는 "N자" 또는 "N자·종류" 꼴이다(PIIRedactor 의 한 토막 판정과 같은 꼴).
/// </summary>
public static class LogPrivacy
{
    private static readonly Regex EmailPattern = new(
        @"([A-Za-z0-9._%+\-]+)@([A-Za-z0-9.\-]+\.[A-Za-z]{2,})", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex BearerPattern = new(
        @"Bearer\s+[A-Za-z0-9._\-~+/=]{8,}", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // key=value, key: value, "key":"value" — the key decides whether the value is a secret.
    private static readonly Regex KeyValuePattern = new(
        @"(?<key>[""']?(?<name>[A-Za-z_][A-Za-z0-9_\-]*)[""']?\s*[:=]\s*)(?<q>[""']?)(?<value>[^\s""'&,;}]+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly string[] SecretNameParts =
    {
        "password", "passwd", "pwd", "secret", "token", "apikey", "api_key", "api-key",
        "authorization", "credential", "cookie", "session_key", "private_key", "client_secret",
    };

    private static readonly HashSet<string> WellKnownFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "INBOX", "Sent", "Sent Items", "Sent Mail", "Sent Messages", "Drafts", "Draft", "Trash",
        "Deleted Items", "Deleted Messages", "Bin", "Junk", "Junk Email", "Junk E-mail", "Spam",
        "Archive", "Archives", "All Mail", "Starred", "Important", "Outbox", "Notes",
        "inbox", "sent", "drafts", "trash", "junk", "spam", "archive", "all", "flagged",
    };

    /// <summary>값의 가명 — SHA-256 앞 8자리. 같은 값은 늘 같은 가명이 된다.</summary>
    public static string Pseudonym(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "-";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(value));
        return "#" + Convert.ToHexString(hash, 0, 4).ToLowerInvariant();
    }

    /// <summary>값의 모양 — 길이와(알 수 있으면) 종류. 내용은 남기지 않는다.</summary>
    public static string Shape(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "0자";
        var kind = KindOf(value);
        return kind is null ? $"{value.Length}자" : $"{value.Length}자·{kind}";
    }

    /// <summary>자유 텍스트의 모양을 한 토막(<c>&lt;N자·종류&gt;</c>)으로 감싼다.</summary>
    public static string ShapeTagged(string? value) => "<" + Shape(value) + ">";

    /// <summary>진단 모드이면 내용(최대 <paramref name="max"/>자), 아니면 모양만.</summary>
    public static string ContentOrShape(string? value, int max)
    {
        if (string.IsNullOrEmpty(value)) return "-";
        if (!DiagnosticMode.IsOn) return ShapeTagged(value);
        var masked = MaskEmails(value);
        return masked.Length > max ? masked[..max] + "…" : masked;
    }

    /// <summary>메일 식별자의 로그용 태그 — 가명과 길이.</summary>
    public static string MailTag(string? mailId)
    {
        if (string.IsNullOrWhiteSpace(mailId)) return "-";
        return Pseudonym(mailId.Trim()) + "/" + mailId.Trim().Length;
    }

    /// <summary>이름(폴더·라벨·사람)의 로그용 태그 — 가명과 모양.</summary>
    public static string NameTag(string? name)
    {
        if (string.IsNullOrEmpty(name)) return "-";
        return Pseudonym(name) + "<" + Shape(name) + ">";
    }

    /// <summary>라벨 키 — 알려진 폴더 이름은 그대로, 그 밖은 가명.</summary>
    public static string LabelKey(string? key)
    {
        if (string.IsNullOrEmpty(key)) return "-";
        return IsWellKnownFolder(key) ? key : Pseudonym(key);
    }

    /// <summary>폴더 — 알려진 폴더는 그대로, 임의 경로는 <c>custom&lt;N자&gt;</c>.</summary>
    public static string FolderTag(string? folder)
    {
        if (string.IsNullOrEmpty(folder)) return "-";
        var canon = folder;
        foreach (var p in new[] { "[Gmail]/", "[Google Mail]/" })
            if (canon.StartsWith(p, StringComparison.OrdinalIgnoreCase)) canon = canon[p.Length..];
        return IsWellKnownFolder(canon) ? folder : "custom" + ShapeTagged(folder);
    }

    /// <summary>표준 폴더 이름(받은편지함·보낸편지함 …)인가.</summary>
    public static bool IsWellKnownFolder(string? name) =>
        !string.IsNullOrWhiteSpace(name) && WellKnownFolders.Contains(name.Trim());

    /// <summary>비밀 값을 담는 이름(비밀번호·토큰·키 …)인가.</summary>
    public static bool IsSecretName(string? name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        var n = name.ToLowerInvariant();
        return SecretNameParts.Any(p => n.Contains(p, StringComparison.Ordinal));
    }

    /// <summary>글 속 이메일 주소를 가린다 — <c>a***@e***.com</c> 꼴.</summary>
    public static string MaskEmails(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
        return EmailPattern.Replace(text, m =>
        {
            var local = m.Groups[1].Value;
            var domain = m.Groups[2].Value;
            var dot = domain.LastIndexOf('.');
            var tld = dot >= 0 ? domain[dot..] : string.Empty;
            return local[0] + "***@" + domain[0] + "***" + tld;
        });
    }

    /// <summary>글 속 비밀 값(Bearer 토큰, 비밀 이름의 key=value)을 가린다.</summary>
    public static string RedactSecrets(string? text) => RedactSecretsWith(text, "[REDACTED]");

    /// <summary>텔레메트리로 보낼 글의 비밀 값을 가린다.</summary>
    public static string RedactSecretsForTelemetry(string? text) => RedactSecretsWith(text, "[SECRET]");

    /// <summary>예외 메시지 등 자유 텍스트에서 비밀 값과 이메일 주소를 가린다.</summary>
    public static string Scrub(string? text) => MaskEmails(RedactSecrets(text));

    /// <summary>URL 의 로그용 꼴 — 스킴과 호스트만, 경로·쿼리는 모양으로.</summary>
    public static string SafeUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return "-";
        return Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u) ? SafeUrl(u) : ShapeTagged(url);
    }

    public static string SafeUrl(Uri? uri)
    {
        if (uri is null) return "-";
        if (!uri.IsAbsoluteUri) return ShapeTagged(uri.OriginalString);
        var rest = uri.PathAndQuery;
        var tail = string.IsNullOrEmpty(rest) || rest == "/" ? string.Empty : "/" + ShapeTagged(rest);
        return uri.Scheme + "://" + SafeHost(uri.Host) + tail;
    }

    /// <summary>호스트의 로그용 꼴 — 이름은 그대로, IP 주소는 가명.</summary>
    public static string SafeHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host)) return "-";
        var h = host.Trim().ToLowerInvariant();
        return System.Net.IPAddress.TryParse(h.Trim('[', ']'), out _) ? "ip" + Pseudonym(h) : h;
    }

    /// <summary>파일 경로 — 가명에 확장자(9자 이하일 때만)를 붙인다.</summary>
    public static string ShapePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "-";
        var t = path.Trim();
        var ext = Path.GetExtension(t).ToLowerInvariant();
        if (ext.Length > 9) ext = string.Empty;
        return Pseudonym(t) + ext;
    }

    /// <summary>파일 이름 하나의 로그용 꼴.</summary>
    public static string ShapeFiles(string? name) => ShapeFiles(new[] { name });

    /// <summary>파일 이름 목록 — 앞 3개의 가명·확장자와 전체 개수.</summary>
    public static string ShapeFiles(IEnumerable<string?>? names)
    {
        if (names is null) return "[]";
        var list = names.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => ShapePath(n)).ToList();
        if (list.Count == 0) return "[]";
        var head = string.Join(",", list.Take(3));
        return list.Count > 3 ? $"[{head} …] n={list.Count}" : $"[{head}]";
    }

    private static string RedactSecretsWith(string? text, string label)
    {
        if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
        var result = BearerPattern.Replace(text, "Bearer " + label);
        return KeyValuePattern.Replace(result, m =>
            IsSecretName(m.Groups["name"].Value) && m.Groups["value"].Value != label
                ? m.Groups["key"].Value + m.Groups["q"].Value + label
                : m.Value);
    }

    private static string? KindOf(string value)
    {
        var t = value.Trim();
        if (t.Length == 0) return "blank";
        if (EmailPattern.IsMatch(t)) return "email";
        if (t.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || t.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return "url";
        if (t.All(char.IsDigit)) return "num";
        return null;
    }
}
