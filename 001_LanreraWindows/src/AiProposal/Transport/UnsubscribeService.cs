using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;
using Lanrera.Windows.EmailControl;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Models;
using Lanrera.Windows.Manager.Networking;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Executors;
using Lanrera.Windows.WorkflowEngine.Tools.Comm;

namespace Lanrera.Windows.AiProposal.Transport;

/// <summary>
/// Unsubscribe — RFC 2369 <c>List-Unsubscribe</c> (+ RFC 8058 one-click) honouring.
/// Parses the sender's list-unsubscribe target(s), runs the one-click POST, opens
/// link targets in the browser, and hands <c>mailto</c> targets to the workflow
/// mail-send transport. Nothing is persisted here; the caller owns the local registry
/// (<c>UnsubscribedRegistry</c>).
/// </summary>
public sealed class UnsubscribeService
{
    private readonly IWorkflowMailSendService _mailSend;

    public UnsubscribeService(IWorkflowMailSendService mailSend)
    {
        _mailSend = mailSend;
    }

    /// <summary>The RFC 8058 one-click body.</summary>
    private const string OneClickBody = "List-Unsubscribe=One-Click";

    private const double OneClickTimeoutSeconds = 30;

    /// <summary>The unsubscribe POST expects a tiny reply — cap it so a hostile sender can't make this app buffer gigabytes.</summary>
    private const long OneClickMaxResponseBytes = 1024 * 1024;

    /// <summary>Which delivery mechanism an unsubscribe target maps to.</summary>
    public enum UnsubKind
    {
        OneClick,
        OpenLink,
        Mailto,
    }

    /// <summary>A sender's actionable unsubscribe target.</summary>
    public sealed record UnsubPlan
    {
        public UnsubKind Kind { get; init; }

        /// <summary>https/http target for <see cref="UnsubKind.OneClick"/> / <see cref="UnsubKind.OpenLink"/>; null for mailto.</summary>
        public Uri? Url { get; init; }

        /// <summary>Recipient address parsed from a mailto: target.</summary>
        public string MailtoTo { get; init; } = string.Empty;
        /// <summary>Subject from the mailto query (RFC 6068), defaulting to "unsubscribe".</summary>
        public string MailtoSubject { get; init; } = "unsubscribe";
        /// <summary>Body from the mailto query, or empty when absent.</summary>
        public string MailtoBody { get; init; } = "";

        /// <summary>The sender's own domain (url host / mailto address).</summary>
        public string Destination =>
            Kind switch
            {
                UnsubKind.OneClick or UnsubKind.OpenLink => Url?.Host ?? Url?.AbsoluteUri ?? "",
                UnsubKind.Mailto => MailtoTo ?? "",
                _ => "",
            };

        /// <summary>Whether performing this takes us out to the browser (yes for <see cref="UnsubKind.OpenLink"/>).</summary>
        public bool OpensBrowser => Kind == UnsubKind.OpenLink;
    }

    /// <summary>Outcome of <see cref="PerformAsync"/>.</summary>
    public sealed record UnsubOutcome(UnsubResult Result, string? Reason = null)
    {
        public static readonly UnsubOutcome Unsubscribed = new(UnsubResult.Unsubscribed);
        public static readonly UnsubOutcome OpenedInBrowser = new(UnsubResult.OpenedInBrowser);

        public static UnsubOutcome Fail(string reason) => new(UnsubResult.Failed, reason);
    }

    public enum UnsubResult
    {
        Unsubscribed,
        OpenedInBrowser,
        Failed,
    }

    /// <summary>
    /// Build the sender's actionable unsubscribe target, or <c>null</c> when the
    /// sender published no <c>List-Unsubscribe</c>. Preference order:
    /// <list type="number">
    ///   <item>one-click RFC 8058 — an https target whose List-Unsubscribe-Post
    ///   contains "one-click" — no browser round trip;</item>
    ///   <item>an https/http link opened in the browser;</item>
    ///   <item>a mailto target → an unsubscribe email.</item>
    /// </list>
    /// </summary>
    public static UnsubPlan? BuildPlan(EmailHeaderInfo? header)
    {
        if (header == null)
            return null;
        var raw = (header.ListUnsubscribe ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return null;

        var infos = ParseEntries(raw);
        // Only entries that parse as absolute URIs land here, so a mailto entry is kept and
        // checked again through the raw entries.
        var uris = infos.Select(TryUri).Where(u => u != null).Cast<Uri>().ToList();
        // One-click is only ever sent over https. An http-only target can still be opened in the
        // browser but is never POSTed to automatically.
        var httpsUri = uris.FirstOrDefault(u => string.Equals(u.Scheme, "https", StringComparison.OrdinalIgnoreCase));
        // This takes the first entry of either scheme in header order. If an http entry is listed
        // before an https one, the http link is the one that gets opened.
        var httpUri = uris.FirstOrDefault(u =>
            string.Equals(u.Scheme, "https", StringComparison.OrdinalIgnoreCase)
            || string.Equals(u.Scheme, "http", StringComparison.OrdinalIgnoreCase));
        // The mailto entry is picked from the raw strings and parsed by ParseMailto, not through
        // Uri, so its query keeps the form the sender wrote.
        var mail = infos.FirstOrDefault(e => e.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase));

        // 1) RFC 8058 one-click — the automatic path.
        if ((header.ListUnsubscribePost ?? "").ToLowerInvariant().Contains("one-click") && httpsUri != null)
            return new UnsubPlan { Kind = UnsubKind.OneClick, Url = httpsUri };

        // 2) An https/http link — opened, never auto-clicked.
        if (httpUri != null)
            return new UnsubPlan { Kind = UnsubKind.OpenLink, Url = httpUri };

        // 3) A mailto target — sent as an unsubscribe email.
        if (mail != null && ParseMailto(mail) is { } m)
            return new UnsubPlan
            {
                Kind = UnsubKind.Mailto,
                MailtoTo = m.To,
                MailtoSubject = m.Subject,
                MailtoBody = m.Body,
            };

        // Null means there is nothing to act on: no header, no usable URI, and no mailto entry
        // with a recipient.
        return null;
    }

    /// <summary>Convenience overload reading the sender's target off an <see cref="EmailEntity"/>.</summary>
    public static UnsubPlan? BuildPlan(EmailEntity email) => BuildPlan(email.HeaderInfo());

    private static Uri? TryUri(string s) =>
        Uri.TryCreate(s, UriKind.Absolute, out var u) ? u : null;

    /// <summary>Split a raw List-Unsubscribe header value into its <c>&lt;…&gt;</c> entries.</summary>
    private static List<string> ParseEntries(string raw)
    {
        var entries = new List<string>();
        var cur = new StringBuilder();
        var inEntry = false;
        foreach (var ch in raw)
        {
            // A new '<' restarts the current entry. Text outside brackets is ignored, and an entry
            // with no closing '>' is dropped.
            if (ch == '<')
            {
                inEntry = true;
                cur.Clear();
            }
            else if (ch == '>')
            {
                inEntry = false;
                var value = cur.ToString().Trim();
                if (value.Length > 0)
                    entries.Add(value);
            }
            else if (inEntry)
            {
                cur.Append(ch);
            }
        }

        if (entries.Count == 0)
        {
            var cleaned = raw.Trim();
            if (cleaned.Length > 0)
                entries.Add(cleaned);
        }
        return entries;
    }

    /// <summary>mailto:addr?subject=…&amp;body=… → (To, Subject?, Body?). Subject defaults to "unsubscribe".</summary>
    private static (string To, string Subject, string Body)? ParseMailto(string entry)
    {
        var s = (entry ?? string.Empty).Trim();
        if (!s.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            return null;
        // The "mailto:" prefix is matched case-insensitively, so its length is sliced off instead
        // of replacing a fixed string.
        var rest = s["mailto:".Length..];
        string to;
        var qs = rest.IndexOf('?');
        if (qs >= 0)
            to = Uri.UnescapeDataString(rest[..qs]).Trim();
        else
            to = Uri.UnescapeDataString(rest).Trim();
        // A mailto entry with no recipient, such as "mailto:?subject=x", gives no plan at all.
        if (string.IsNullOrEmpty(to))
            return null;

        var subject = "unsubscribe";
        var body = "";
        if (qs >= 0)
        {
            foreach (var pair in rest[(qs + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                var key = (eq >= 0 ? pair[..eq] : pair).ToLowerInvariant();
                // '+' is turned into a space before unescaping, so an encoded "%2B" still comes
                // through as a literal plus. A key with no '=' gets an empty value.
                var val = eq >= 0 ? Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' ')) : "";
                switch (key)
                {
                    // An empty subject keeps the "unsubscribe" default, while an empty body is
                    // accepted as is. If a key repeats, the last one wins.
                    case "subject" when !string.IsNullOrEmpty(val): subject = val; break;
                    case "body": body = val; break;
                }
            }
        }
        return (to, subject, body);
    }

    /// <summary>
    /// Log form of an unsubscribe https target — scheme + host + first path segment + a
    /// length marker (the query is never logged). Never the raw URL.
    /// </summary>
    internal static string UrlForLog(Uri? url)
    {
        if (url == null)
            return "-";
        var path = url.AbsolutePath.TrimStart('/');
        var slash = path.IndexOf('/');
        var head = slash >= 0 ? path[..slash] : path;
        // Everything after the first segment is logged only as a character count, never as text.
        var tail = slash >= 0 ? path.Length - slash - 1 : 0;
        // 긴 세그먼트는 이름까지 남기지 않고 길이 마커로 둔다 — 세그먼트에 토큰/서명을
        // 넣는 구현에서 그 값이 그대로 로그에 남던 것을 막는다.
        var headPart = head.Length == 0
            ? string.Empty
            : head.Length > 24
                ? $"/…({head.Length}자)"
                : "/" + Uri.EscapeDataString(Uri.UnescapeDataString(head));
        var tailPart = tail > 0 ? $"/…({tail}자)" : string.Empty;
        // Query.Length includes the leading '?', so a bare "?" counts as no query and "?id=42" is
        // logged as 5 characters.
        var queryPart = url.Query.Length > 1 ? $"?…({url.Query.Length - 1}자)" : string.Empty;
        return $"{url.Scheme}://{url.Host}{headPart}{tailPart}{queryPart}";
    }

    /// <summary>Log form of a mailto target — the mailbox is the subscriber's own, so only the domain survives.</summary>
    internal static string MailtoForLog(string? to)
    {
        var addr = (to ?? string.Empty).Trim();
        var at = addr.LastIndexOf('@');
        return at >= 0 && at < addr.Length - 1 ? "***" + addr[at..] : "***";
    }

    /// <summary>Masked destination for an unsubscribe plan — host for links, domain for mailto.</summary>
    internal static string DestForLog(UnsubPlan plan) =>
        plan.Kind == UnsubKind.Mailto ? MailtoForLog(plan.MailtoTo) : UrlForLog(plan.Url);

    /// <summary>Perform the actual unsubscribe for a plan.</summary>
    public async Task<UnsubOutcome> PerformAsync(UnsubPlan plan, string account, CancellationToken ct = default)
    {
        // The account is masked before logging, and an empty account is logged as "-" so the field
        // is never blank.
        Serilog.Log.Information("[Unsubscribe] 실행 kind={Kind} dest={Dest} account={Account}",
            plan.Kind.ToString(), DestForLog(plan),
            string.IsNullOrEmpty(account) ? "-" : LogPrivacy.MaskEmails(account));
        switch (plan.Kind)
        {
            case UnsubKind.OneClick:
                // The plan builder only makes OneClick plans with an https Url, so Url is set
                // here.
                return await PerformOneClickAsync(plan.Url!, ct);
            case UnsubKind.OpenLink:
                try
                {
                    var startInfo = new ProcessStartInfo(plan.Url!.AbsoluteUri) { UseShellExecute = true };
                    // UseShellExecute hands the URL to the system's default handler, which is the
                    // browser for http/https.
                    Process.Start(startInfo);
                    Serilog.Log.Information("[Unsubscribe] 브라우저로 링크 열림 dest={Dest}", UrlForLog(plan.Url));
                    // Opening the browser is reported separately from Unsubscribed, because the
                    // sender's page still needs the user to finish the step.
                    return UnsubOutcome.OpenedInBrowser;
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "[Unsubscribe] 링크 열기 실패: {Url}", UrlForLog(plan.Url));
                    return UnsubOutcome.Fail(ex.Message);
                }
            case UnsubKind.Mailto:
                return await PerformMailtoAsync(plan, account, ct);
            default:
                Serilog.Log.Warning("[Unsubscribe] 지원하지 않는 방식 kind={Kind}", plan.Kind.ToString());
                return UnsubOutcome.Fail("unsupported unsubscribe method");
        }
    }

    /// <summary>Run the RFC 8058 one-click POST for a target.</summary>
    private static async Task<UnsubOutcome> PerformOneClickAsync(Uri url, CancellationToken ct)
    {
        // 들어나는 것: 응답 상태 + 몸통의 **모양뿐**(ApiClient.BodyShapeForLog의 원칙).
        // 몸통에는 mailto/토큰이 실릴 수 있어 로그에는 실리지 않는다.
        try
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // PublicOnly makes the request refuse targets that resolve to non-public addresses.
            // The response size is capped so a large reply cannot be buffered.
            var response = await HTTPTool.FetchAsync(new HTTPTool.Request(url)
            {
                Method = "POST",
                Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Content-Type"] = "application/x-www-form-urlencoded; charset=utf-8",
                },
                Body = Encoding.UTF8.GetBytes(OneClickBody),
                RequestTimeout = OneClickTimeoutSeconds,
                MaxRetries = 1,
                PublicOnly = true,
                MaxResponseBytes = OneClickMaxResponseBytes,
            }, ct);
            var status = response.Status;
            // Only a 2xx status counts as success. Any other status is reported as a failure, with
            // the status code in the reason.
            if (status is >= 200 and <= 299)
            {
                Serilog.Log.Information("[Unsubscribe] 원클릭 POST {Status} {Ms}ms dest={Url}",
                    status, clock.ElapsedMilliseconds, UrlForLog(url));
                return UnsubOutcome.Unsubscribed;
            }
            string bodyShape;
            // Reading the body is wrapped separately so that a decoding error cannot hide the real
            // status in the failure log.
            try
            {
                var bodyText = Encoding.UTF8.GetString(response.Body);
                // The raw body goes only to the diagnostic debug path. The regular warning carries
                // only its shape.
                ApiClient.DebugBodyIfDiagnostic("Unsubscribe one-click " + UrlForLog(url), bodyText);
                bodyShape = ApiClient.BodyShapeForLog(bodyText);
            }
            catch (Exception bodyEx)
            {
                bodyShape = "(몸통 읽기 실패: " + bodyEx.GetType().Name + ")";
            }
            Serilog.Log.Warning("[Unsubscribe] 원클릭 POST 실패 status={Status} {Ms}ms dest={Url} body={Body}",
                status, clock.ElapsedMilliseconds, UrlForLog(url), bodyShape);
            return UnsubOutcome.Fail($"one-click POST returned HTTP {status}");
        }
        catch (PublicAddressBlockedException blocked)
        {
            // PublicOnly에 걸림 — 메일이 자기 호스트를 루프백/사설로 가리켜 놓은 경우.
            Serilog.Log.Warning("[Unsubscribe] 원클릭 POST 거절 — 내부 주소 사유={Reason} dest={Url}",
                blocked.Reason, UrlForLog(url));
            return UnsubOutcome.Fail("one-click target is not a public address");
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[Unsubscribe] 원클릭 POST 실패: {Url}", UrlForLog(url));
            return UnsubOutcome.Fail(ex.Message);
        }
    }

    /// <summary>Send the unsubscribe email for a mailto target.</summary>
    private async Task<UnsubOutcome> PerformMailtoAsync(UnsubPlan plan, string account, CancellationToken ct)
    {
        // mailto 된다/안 된다는 운영자의 일상 질문 — 발송에 들어가기 전에 왜 못 보냈는지를 남긴다
        var from = account?.Trim();
        // Without an account there is no From address, so the request is refused before anything
        // is handed to the transport.
        if (string.IsNullOrEmpty(from))
        {
            Serilog.Log.Information("[Unsubscribe] mailto 거절 reason=no_account to={To}", MailtoForLog(plan.MailtoTo));
            return UnsubOutcome.Fail("no linked account to send the unsubscribe request from");
        }
        try
        {
            var body = plan.MailtoBody ?? "";
            var request = new WorkflowMailSendRequest
            {
                From = from,
                To = new[] { plan.MailtoTo },
                Subject = plan.MailtoSubject,
                HtmlBody = string.IsNullOrEmpty(body) ? "<p></p>" : "<p>" + WebUtility.HtmlEncode(body) + "</p>",
                PlainBody = body,
            };
            await _mailSend.SendAsync(request, ct);
            Serilog.Log.Information("[Unsubscribe] mailto 발송 요청 완료 from={From} to={To} subjectLen={SubjectLen} bodyLen={BodyLen}",
                LogPrivacy.MaskEmails(from), MailtoForLog(plan.MailtoTo), plan.MailtoSubject?.Length ?? 0, body.Length);
            // Success here means the send request was accepted by the transport, not that the list
            // confirmed the removal.
            return UnsubOutcome.Unsubscribed;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[Unsubscribe] mailto 발송 실패: {To} from={From}",
                MailtoForLog(plan.MailtoTo), LogPrivacy.MaskEmails(from));
            return UnsubOutcome.Fail(ex.Message);
        }
    }
}

/// <summary>
/// Local "unsubscribed senders" registry — sender address → unsubscribe time, kept in
/// a JSON file in the account data folder.
/// </summary>
public static class UnsubscribedRegistry
{
    /// <summary>
    /// Existing records are found only under this exact name, so renaming it starts every account
    /// with an empty registry.
    /// </summary>
    private const string FileName = "lanrera.unsubscribedSenders.v1.json";

    private static readonly object Gate = new();

    /// <summary>JSON read/write is delegated to <see cref="GuardedJsonFile{T}"/>.</summary>
    private static readonly GuardedJsonFile<Dictionary<string, double>> File_ =
        new(() => FilePath, "[Unsubscribe] 수신 거부 기록", lossNote: " — 빈 기록에서 시작(손상 사본은 옆에 남는다)");

    private static string FilePath => Core.AccountDataFolder.PathFor(FileName);

    /// <summary>
    /// Keys are trimmed and lower-cased, so Add, Remove and IsSuppressed treat the same address in
    /// different case as one sender.
    /// </summary>
    private static string Norm(string s) => (s ?? "").Trim().ToLowerInvariant();

    public static Dictionary<string, double> Map()
    {
        lock (Gate)
            return MapNoLock();
    }

    public static void Add(string senderEmail, double time)
    {
        var k = Norm(senderEmail);
        // A blank sender address is ignored instead of being stored under an empty key.
        if (k.Length == 0)
            return;
        lock (Gate)
        {
            Mutate(m =>
            {
                // Adding a sender again overwrites the earlier time, so the latest unsubscribe is
                // the one that counts.
                m[k] = time;
                return true;
            }, "add");
        }
    }

    public static void Remove(string senderEmail)
    {
        var k = Norm(senderEmail);
        if (k.Length == 0)
            return;
        lock (Gate)
        {
            Mutate(m => m.Remove(k), "remove");
        }
    }

    /// <summary>
    /// Whether the sender is suppressed. A fresh mail after the unsubscribe lifts the
    /// suppression (the sender resubscribed or never honoured the request).
    /// </summary>
    public static bool IsSuppressed(string? senderEmail, double? latestMailAt)
    {
        var key = Norm(senderEmail);
        if (key.Length == 0)
            return false;
        // Map takes the lock and returns either the stored dictionary or a new empty one when
        // nothing is stored.
        if (!Map().TryGetValue(key, out var unsubTime))
            return false;
        // Only mail strictly later than the unsubscribe time lifts the suppression; mail stamped
        // at the same time keeps the sender suppressed. Both values must use the same time units.
        if (latestMailAt is { } t && t > unsubTime)
            return false;
        return true;
    }

    /// <summary>
    /// When nothing has been stored yet, callers get an empty dictionary rather than null.
    /// </summary>
    private static Dictionary<string, double> MapNoLock() => File_.Peek() ?? new Dictionary<string, double>();

    private static void Mutate(Func<Dictionary<string, double>, bool> change, string op)
    {
        try
        {
            // Storage errors are logged and swallowed, so Add and Remove never throw. A failed
            // write leaves the registry as it was.
            File_.Update(() => new Dictionary<string, double>(), change);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[Unsubscribe] 로컬 기록 저장 실패 op={Op}", op);
        }
    }
}
