/*
 * Builds the HTML appended below a reply or forward, made of a header plus the original message
 * body. Both builders trim the sender fields, format the original timestamp through EmailLocale,
 * and take the body from SelectOriginalBodyHtml. The reply header is a single localized
 * attribution line, and the quoted body sits inside a left-bordered blockquote. The forward header
 * is a list of localized labels with escaped values. Every value taken from the email is escaped,
 * and HTML bodies go through the sanitizer, before being placed into the markup.
 */
using System.Globalization;
using Lanrera.Windows.EmailControl.Html;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>返信／転送メールの引用帯（Outlook 風）を HTML で組み立てる。副作用なし。</summary>
public static class MailQuoteTool
{
    /// <summary>返信の引用帯と引用元本文の HTML を組み立てる。</summary>
    /// <remarks>
    /// 日付は引用元の受信日時（<see cref="EmailEntitySnapshot.Timestamp"/>、無ければ現在時刻）を地域書式で表す。
    /// </remarks>
    public static string BuildReplyQuoteHtml(EmailEntitySnapshot email, CultureInfo? culture = null)
    {
        // A null sender or address becomes an empty string, so the header still renders with empty
        // fields.
        string name = (email.Sender ?? string.Empty).Trim();
        string address = (email.Email ?? string.Empty).Trim();
        // If the original has no timestamp, the current local time is shown instead.
        string dateStr = FormatQuoteDate(email.Timestamp ?? DateTime.Now, culture);
        string body = SelectOriginalBodyHtml(email);
        // Raw values are passed here because LocalizedAttribution escapes all three itself, so
        // escaping them here as well would double-encode them.
        string paren = LocalizedAttribution(name, address, dateStr);
        // Two line breaks separate the quote from text typed above it. The class on the wrapper
        // div marks the quoted block within the composed HTML.
        return "<br><br>\n"
             + "<div class=\"lanrera-quote\">\n"
             + $"<div style=\"color:#500050;\">{paren}</div>\n"
             + "<blockquote style=\"margin:0 0 0 .8ex;border-left:1px solid #ccc;padding-left:1ex;color:#500050;\">\n"
             + $"{body}\n"
             + "</blockquote>\n"
             + "</div>";
    }

    /// <summary>転送（Forwarded message）の見出しと引用元本文の HTML を組み立てる。</summary>
    /// <remarks>日付は引用元の受信日時（<see cref="EmailEntitySnapshot.Timestamp"/>、無ければ現在時刻）を地域書式で表す。</remarks>
    public static string BuildForwardQuoteHtml(EmailEntitySnapshot email, CultureInfo? culture = null)
    {
        string name = (email.Sender ?? string.Empty).Trim();
        string address = (email.Email ?? string.Empty).Trim();
        string subject = (email.Subject ?? string.Empty).Trim();
        string to = (email.ToRecipients ?? string.Empty).Trim();
        string dateStr = FormatQuoteDate(email.Timestamp ?? DateTime.Now, culture);
        string body = SelectOriginalBodyHtml(email);

        // The labels are fetched on every call, so they follow the localizer's current language.
        var h = LocalizedForwardLabels();
        return "<br><br>\n"
             + "<div class=\"lanrera-forward\">\n"
             + $"<div>{h.Header}</div>\n"
             + $"<div>{h.From}: <strong>{Escape(name)}</strong> &lt;{Escape(address)}&gt;</div>\n"
             + $"<div>{h.Date}: {Escape(dateStr)}</div>\n"
             + $"<div>{h.Subject}: {Escape(subject)}</div>\n"
             + $"<div>{h.To}: {Escape(to)}</div>\n"
             + "<br>\n"
             + $"{body}\n"
             + "</div>";
    }

    /// <summary>引用元本文の HTML。</summary>
    /// <remarks>
    /// HTML 本文があればサニタイズして用い、無ければプレーンテキストをエスケープして pre で包む。どちらも無ければ空。
    /// </remarks>
    internal static string SelectOriginalBodyHtml(EmailEntitySnapshot email)
    {
        // An HTML body containing only whitespace counts as absent, and the plain-text body is
        // tried instead.
        if (!string.IsNullOrWhiteSpace(email.BodyHtml))
        {
            return HtmlSanitizerUtil.Sanitize(email.BodyHtml);
        }
        if (!string.IsNullOrWhiteSpace(email.BodyPlainText))
        {
            // pre-wrap keeps the original line breaks and spacing while still wrapping long lines
            // to the width of the view.
            return $"<pre style=\"white-space:pre-wrap;margin:0;\">{Escape(email.BodyPlainText)}</pre>";
        }
        return string.Empty;
    }

    /// <summary>返信引用帯の見出し行を地域化して返す。書式引数の順は {日時, 氏名, アドレス}（いずれもエスケープ済み）。</summary>
    internal static string LocalizedAttribution(string name, string addr, string dateStr)
        => WorkflowLocalizer.L("wf.mailQuote.attribution", Escape(dateStr), Escape(name), Escape(addr));

    /// <summary>転送見出しの地域化文言を返す。</summary>
    /// <returns>順序 [Header, From, Date, Subject, To]．</returns>
    internal static (string Header, string From, string Date, string Subject, string To) LocalizedForwardLabels()
        => (
            WorkflowLocalizer.L("wf.mailQuote.forwardHeader"),
            WorkflowLocalizer.L("header.from"),
            WorkflowLocalizer.L("header.date"),
            WorkflowLocalizer.L("wf.subject"),
            WorkflowLocalizer.L("header.to"));

    /// <summary><see cref="EmailLocale.TemplateDateTime"/> への委譲。</summary>
    internal static string FormatQuoteDate(DateTime date, CultureInfo? culture = null)
        => EmailLocale.TemplateDateTime(date, culture);

    /// <summary>HTML エスケープ。</summary>
    internal static string Escape(string s) => HtmlSanitizerUtil.EscapeHtml(s);
}
