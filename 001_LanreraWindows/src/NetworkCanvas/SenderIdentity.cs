using System;
using System.Collections.Generic;

namespace Lanrera.Windows.NetworkCanvas;

/// <summary>
/// 발신 도메인 → 단체 키 정규화 (SenderIdentity.swift 포트).
/// <para>키는 **등록 도메인(eTLD+1)**, 이름은 그 첫 레이블. 다단 TLD(co.kr 등)는 세 레이블을 키로 쓴다.</para>
/// <para><b>공용 메일·발송 인프라</b>는 단체로 보지 않는다 — outlook.kr 같은 공용 메일 서비스나
/// sendgrid.net 같은 발송 인프라는 키를 만들지 않는다.</para>
/// </summary>
public static class SenderIdentity
{
    public static string RootOf(string domain)
    {
        if (string.IsNullOrWhiteSpace(domain)) return null;
        // Trims whitespace, lowercases and strips dots at either end, so " Mail.Acme.COM. "
        // becomes "mail.acme.com"; an inner empty label such as "a..b" yields null below.
        string[] parts = domain.Trim().ToLowerInvariant().Trim('.').Split('.');
        if (parts.Length < 2 || Array.Exists(parts, p => p.Length == 0)) return null;
        if (parts.Length == 2) return string.Join(".", parts);
        string lastTwo = string.Join(".", parts[^2..]);
        // Example: "mail.acme.co.kr" ends in "co.kr", which is listed, so the key is "acme.co.kr";
        // "news.acme.com" becomes "acme.com". A bare two-label input like "co.kr" is returned
        // unchanged by the check above.
        return MultiSegmentTlds.Contains(lastTwo) ? string.Join(".", parts[^3..]) : lastTwo;
    }

    public static bool IsShared(string root) =>
        root != null && (PublicProviders.Contains(root) || SharedSenders.Contains(root));

    /// <summary>
    /// 발신 주소→단체 키. 공용 메일 서비스(outlook.kr 등)·calendly.com 같은 인프라는 null.
    /// </summary>
    public static string KeyOf(string email)
    {
        if (string.IsNullOrWhiteSpace(email)) return null;
        int at = email.LastIndexOf('@');
        // Rejects an empty local part ("@x.com") and a trailing '@'. LastIndexOf means that when
        // there are several '@' the domain is taken after the last one.
        if (at <= 0 || at == email.Length - 1) return null;
        string key = RootOf(email[(at + 1)..]);
        // IsShared is false for null, so an unparsable domain still comes back as null.
        return IsShared(key) ? null : key;
    }

    /// <summary>키의 첫 레이블을 대문자로 — "patear.net"이 아니라 "Patear".</summary>
    public static string DisplayFor(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return string.Empty;
        string first = key.Split('.')[0];
        // Only the first character is upper-cased and the rest is kept as stored: "patear.net"
        // becomes "Patear". A key starting with '.' has an empty first label, so the key is
        // returned as is.
        return first.Length == 0 ? key : char.ToUpperInvariant(first[0]) + first[1..];
    }

    /// <summary>
    /// Lookups ignore case, although RootOf already lowercases its input. Entries here are matched
    /// only against the last two labels of a domain.
    /// </summary>
    static readonly HashSet<string> MultiSegmentTlds = new(StringComparer.OrdinalIgnoreCase)
    {
        "co.kr", "or.kr", "ne.kr", "go.kr", "re.kr", "pe.kr", "ac.kr", "hs.kr", "ms.kr", "es.kr",
        "co.uk", "org.uk", "ac.uk", "gov.uk", "me.uk", "net.uk",
        "co.jp", "or.jp", "ne.jp", "ac.jp", "go.jp", "lg.jp",
        "com.au", "net.au", "org.au", "edu.au", "gov.au",
        "com.br", "com.cn", "net.cn", "org.cn", "gov.cn", "com.tw", "com.hk", "com.sg", "com.my", "com.ph",
        "co.in", "co.nz", "co.za",
        "github.io", "gitlab.io", "pages.dev", "workers.dev", "web.app", "firebaseapp.com",
    };

    /// <summary>공용 메일 서비스 (Outlook.kr·NAVER 등).</summary>
    static readonly HashSet<string> PublicProviders = new(StringComparer.OrdinalIgnoreCase)
    {
        "gmail.com", "googlemail.com", "hotmail.com", "outlook.com", "outlook.kr", "live.com", "msn.com",
        "icloud.com", "me.com", "mac.com", "yahoo.com", "ymail.com", "rocketmail.com", "yahoo.co.kr",
        "yahoo.co.jp", "aol.com", "gmx.com", "gmx.net", "gmx.de", "web.de", "mail.com", "zoho.com",
        "proton.me", "protonmail.com", "pm.me", "tutanota.com", "fastmail.com", "hey.com", "yandex.com",
        "yandex.ru", "naver.com", "daum.net", "hanmail.net", "kakao.com", "nate.com", "korea.com",
        "hanmir.com", "dreamwiz.com", "paran.com", "qq.com", "163.com", "126.com", "sina.com",
    };

    /// <summary>
    /// 공용 호스팅·발송 인프라 루트 — 여러 회사의 발송에 재사용되는 host.
    /// </summary>
    static readonly HashSet<string> SharedSenders = new(StringComparer.OrdinalIgnoreCase)
    {
        "sendgrid.net", "mailgun.org", "amazonses.com", "mcsv.net", "mcdlv.net", "rsgsv.net",
        "mandrillapp.com", "sparkpostmail.com", "postmarkapp.com", "sendinblue.com", "mailchimpapp.net",
        "list-manage.com", "stibee.com", "mailjet.com", "sendpulse.com",
        "atlassian.net", "slack.com", "zendesk.com", "freshdesk.com", "myshopify.com",
        "herokuapp.com", "wixsite.com", "notion.site", "substack.com", "channel.io", "onmicrosoft.com",
        "sharepoint.com", "zoom.us", "typeform.com", "surveymonkey.com",
    };
}
