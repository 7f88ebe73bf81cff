namespace Lanrera.Windows.EmailLogic;

/// <summary>발송 본문 다듬기 — 서명 붙이기(이미 붙어 있으면 그대로 둔다).</summary>
public static class MailTransportUtils
{
    private const string PlainSignature = "Sent with Lanrera";

    /// <summary>HTML 본문 끝(&lt;/body&gt; 가 있으면 그 앞)에 서명을 붙인다. 본문이 없으면 서명만.</summary>
    public static string AppendSignature(string? html, string signatureHtml)
    {
        if (string.IsNullOrEmpty(html)) return signatureHtml;
        if (html.Contains(signatureHtml, StringComparison.Ordinal)) return html;
        var bodyEnd = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
        return bodyEnd >= 0 ? html.Insert(bodyEnd, signatureHtml) : html + signatureHtml;
    }

    /// <summary>평문 본문 끝에 서명 줄을 붙인다. 본문이 없으면 null 그대로.</summary>
    public static string? AppendPlainSignature(string? plain)
    {
        if (plain is null) return null;
        if (plain.TrimEnd().EndsWith(PlainSignature, StringComparison.Ordinal)) return plain;
        return plain.TrimEnd() + "\n\n" + PlainSignature;
    }
}
