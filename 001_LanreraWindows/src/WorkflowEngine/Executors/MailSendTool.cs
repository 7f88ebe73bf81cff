using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>
/// 발송 요청 조립 — 본문 한 벌에서 HTML·평문 두 벌을 만들고, 발송 노드의 중복 방지 키를 만든다.
/// 본문에 태그가 있으면 HTML 로 보고, 없으면 평문으로 보아 줄바꿈을 &lt;br&gt; 로 옮긴다.
/// </summary>
public static class MailSendTool
{
    private static readonly Regex HtmlTagPattern = new(@"<\s*/?\s*[a-zA-Z][a-zA-Z0-9]*(\s[^<>]*)?/?\s*>", RegexOptions.Compiled);

    /// <summary>본문이 HTML 태그를 담고 있는가.</summary>
    internal static bool LooksLikeHtml(string? body) => !string.IsNullOrEmpty(body) && HtmlTagPattern.IsMatch(body);

    /// <summary>HTML 본문. 이미 HTML 이면 그대로, 평문이면 인코딩하고 줄바꿈을 &lt;br&gt; 로 바꾼다.</summary>
    public static string HtmlBody(string? body)
    {
        var text = body ?? string.Empty;
        if (LooksLikeHtml(text)) return text;
        return WebUtility.HtmlEncode(text).Replace("\r\n", "\n").Replace("\n", "<br>");
    }

    /// <summary>평문 본문. HTML 이면 태그를 걷어 내고 줄바꿈을 살린다, 평문이면 그대로.</summary>
    public static string PlainText(string? body)
    {
        var text = body ?? string.Empty;
        if (!LooksLikeHtml(text)) return text;
        return HTMLTool.Strip(text, HtmlStripOptions.ReadableText with { RemoveScriptStyle = true, ScriptStyleReplacement = string.Empty }).Trim();
    }

    /// <summary>
    /// 워크플로 발송 요청. 서명이 있으면 본문 뒤에 붙인다. 빈 참조·숨은참조는 빈 목록이 된다.
    /// </summary>
    public static WorkflowMailSendRequest BuildRequest(
        string accountEmail,
        IReadOnlyList<string> to,
        string subject,
        string body,
        IReadOnlyList<string>? cc = null,
        IReadOnlyList<string>? bcc = null,
        string? signature = null,
        string? inReplyTo = null,
        IReadOnlyList<string>? references = null,
        string? dedupeKey = null)
    {
        var html = HtmlBody(body);
        var plain = PlainText(body);
        if (!string.IsNullOrWhiteSpace(signature))
        {
            html += "<br><br>" + HtmlBody(signature);
            plain += "\n\n" + PlainText(signature);
        }
        return new WorkflowMailSendRequest
        {
            From = accountEmail,
            To = to,
            Cc = cc ?? Array.Empty<string>(),
            Bcc = bcc ?? Array.Empty<string>(),
            Subject = subject,
            HtmlBody = html,
            PlainBody = plain,
            InReplyTo = inReplyTo,
            References = references is { Count: > 0 } ? references : null,
            DedupeKey = dedupeKey,
        };
    }

    /// <summary>같은 워크플로·같은 트리거 메일·같은 제목의 발송을 한 건으로 묶는 키(SHA-256 16진).</summary>
    public static string BuildDedupeKey(string workflowId, string triggerEmailId, string subject)
    {
        var raw = string.Join("\u001F", workflowId, triggerEmailId, subject.Trim());
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
    }
}
