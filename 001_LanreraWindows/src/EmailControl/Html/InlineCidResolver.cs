/*
 * Converts inline image references in email HTML into embedded data URIs for display, and back
 * into cid: references for sending. CanonicalKey and MatchingKeys produce the lookup keys, and
 * both lower-case them because ResolveToDataUri lower-cases each img src before the lookup.
 * ResolveToDataUri tags each img it rewrites with a data-lanrera-cid marker that holds the
 * resource's Cid. RewriteToMailCid later finds that marker, puts a cid: src in place and removes
 * the marker, so the two calls form a round trip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace Lanrera.Windows.EmailControl.Html;

public sealed record InlineImageResource(byte[] Data, string MimeType, string Cid);

public static class InlineCidResolver
{
    /// <summary>
    /// Group 1 holds the attributes before src, group 3 the src value, group 2 an optional quote
    /// that \2 requires again after the value, and group 4 the remaining attributes. Quoted values
    /// that contain whitespace don't match, because group 3 excludes whitespace and quotes.
    /// </summary>
    private static readonly Regex ImgSrcRegex = new(@"<img([^>]*?)src\s*=\s*([""']?)([^""'\s>]+)\2([^>]*?)>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches a whole img tag that carries the marker; group 1 captures a double-quoted value and
    /// group 2 a single-quoted one.
    /// </summary>
    private static readonly Regex DataCidTagRegex = new(
        @"<img\b[^>]*data-lanrera-cid\s*=\s*(?:""([^""]+)""|'([^']+)')[^>]*/?>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Unlike the other patterns this one is case-sensitive, and it consumes the leading whitespace
    /// so that removing it leaves no gap.
    /// </summary>
    private static readonly Regex DataCidAttrStrip = new(@"\sdata-lanrera-cid\s*=\s*(""[^""]*""|'[^']*')",
        RegexOptions.Compiled);

    /// <summary>
    /// The lazy group 2 stops at the same quote captured in group 1, so an unquoted src is not
    /// matched here.
    /// </summary>
    private static readonly Regex SrcAttrRegex = new(@"\bsrc\s*=\s*([""'])(.*?)(\1)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Derives one lower-cased key for an attachment. It uses the Content-ID without angle brackets
    /// and without anything from '@' on, otherwise the filename after its last '/', otherwise a new
    /// GUID. For example "&lt;Logo@mail&gt;" gives "logo", and a null ID with "imgs/A.PNG" gives
    /// "a.png". It returns empty when inline is required and the part is not inline.
    /// </summary>
    public static string CanonicalKey(
        string? contentID, string filename,
        bool requireInline = false, bool isInline = true)
    {
        if (requireInline && !isInline)
            return string.Empty;
        var raw = (contentID ?? string.Empty).Trim();
        var normalized = string.Empty;
        if (raw.Length > 0)
        {
            var noBrackets = raw.Trim('<', '>');
            var atIdx = noBrackets.IndexOf('@');
            normalized = atIdx >= 0 ? noBrackets[..atIdx] : noBrackets;
        }

        if (normalized.Length > 0)
            return normalized.ToLowerInvariant();

        if (!string.IsNullOrEmpty(filename))
        {
            var lastSlash = filename.LastIndexOf('/');
            return (lastSlash >= 0 ? filename[(lastSlash + 1)..] : filename).ToLowerInvariant();
        }

        // The GUID differs on each call, so repeated calls for the same part give different keys.
        return Guid.NewGuid().ToString("N").ToLowerInvariant();
    }

    public static List<string> MatchingKeys(string? contentID, string filename, string localPath)
    {
        var result = new List<string>();
        if (!string.IsNullOrEmpty(contentID))
        {
            var raw = contentID.Trim().ToLowerInvariant();
            if (raw.Length > 0)
            {
                var noBrackets = raw.Trim('<', '>');
                var atIdx = noBrackets.IndexOf('@');
                var localPart = atIdx >= 0 ? noBrackets[..atIdx] : noBrackets;
                result.Add(raw);
                result.Add($"cid:{noBrackets}");
                result.Add(noBrackets);
                if (localPart.Length > 0)
                    result.Add(localPart);
            }
        }

        if (!string.IsNullOrEmpty(filename))
        {
            var fn = filename.ToLowerInvariant();
            result.Add(fn);
            var lastSlash = fn.LastIndexOf('/');
            result.Add(lastSlash >= 0 ? fn[(lastSlash + 1)..] : fn);
        }

        if (!string.IsNullOrEmpty(localPath))
        {
            var lp = localPath.ToLowerInvariant();
            result.Add(lp);
            if (!lp.StartsWith("file://", StringComparison.Ordinal))
                result.Add($"file://{lp}");
        }

        return result;
    }

    /// <summary>
    /// Replaces each img src that names a map entry with an inline data URI. The lookup first tries
    /// the lower-cased src as it is. For cid: sources it then tries the bare ID, the cid: form and
    /// the part before '@'. Tags that match nothing are returned unchanged, and empty html or an
    /// empty map returns the input at once.
    /// </summary>
    public static string ResolveToDataUri(string html, IReadOnlyDictionary<string, InlineImageResource> attachmentMap)
    {
        if (string.IsNullOrEmpty(html) || attachmentMap.Count == 0)
            return html;

        return ImgSrcRegex.Replace(html, m =>
        {
            var beforeAttrs = m.Groups[1].Value;
            var src = m.Groups[3].Value.ToLowerInvariant();
            var afterAttrs = m.Groups[4].Value;
            if (attachmentMap.TryGetValue(src, out var att))
                return BuildDataImgTag(beforeAttrs, att, afterAttrs);

            var trimmed = src.Trim();
            if (trimmed.StartsWith("cid:", StringComparison.Ordinal))
            {
                var cidValue = trimmed[4..].Trim('<', '>');
                var atIdx = cidValue.IndexOf('@');
                // Without '@' the local part is empty and is skipped below, because the bare ID
                // candidate already covers it.
                var localPart = atIdx >= 0 ? cidValue[..atIdx] : string.Empty;
                string[] candidates = [cidValue, $"cid:{cidValue}", localPart];
                foreach (var candidate in candidates.Select(k => k.ToLowerInvariant()))
                {
                    if (candidate.Length > 0 && attachmentMap.TryGetValue(candidate, out var hit))
                        return BuildDataImgTag(beforeAttrs, hit, afterAttrs);
                }
            }

            return m.Value;
        });
    }

    /// <summary>
    /// beforeAttrs keeps the whitespace that came before src, so no space is added ahead of the new
    /// src. The mime type and Cid are HTML-escaped before they are inserted.
    /// </summary>
    private static string BuildDataImgTag(string beforeAttrs, InlineImageResource att, string afterAttrs)
    {
        var base64 = Convert.ToBase64String(att.Data);
        var dataUri = $"data:{HtmlSanitizerUtil.EscapeHtml(att.MimeType ?? string.Empty)};base64,{base64}";
        var cidMarker = $" data-lanrera-cid=\"{HtmlSanitizerUtil.EscapeHtml(att.Cid ?? string.Empty)}\"";
        return $"<img{beforeAttrs}src=\"{dataUri}\"{cidMarker}{afterAttrs}>";
    }

    /// <summary>
    /// Reverses ResolveToDataUri for sending. Each img with a non-empty marker loses the marker,
    /// and its first quoted src becomes cid:&lt;marker&gt;. If it has no quoted src, a src is
    /// appended before the closing '&gt;'. The Contains check skips the regex work when no marker
    /// is present.
    /// </summary>
    public static string RewriteToMailCid(string html)
    {
        if (string.IsNullOrEmpty(html) || !html.Contains("data-lanrera-cid"))
            return html;

        return DataCidTagRegex.Replace(html, m =>
        {
            var original = m.Value;
            var cid = m.Groups[1].Success ? m.Groups[1].Value :
                      m.Groups[2].Success ? m.Groups[2].Value :
                      string.Empty;
            if (cid.Length == 0)
                return original;
            // The marker was HTML-escaped when written, so it is decoded first and escaped once
            // again to avoid double escaping such as "&amp;amp;".
            var cidUrl = HtmlSanitizerUtil.EscapeHtml($"cid:{WebUtility.HtmlDecode(cid)}");
            var withoutMarker = DataCidAttrStrip.Replace(original, "");
            if (SrcAttrRegex.IsMatch(withoutMarker))
                return SrcAttrRegex.Replace(withoutMarker, _ => $"src=\"{cidUrl}\"", 1);
            if (withoutMarker.EndsWith(">", StringComparison.Ordinal))
                return withoutMarker[..^1] + $" src=\"{cidUrl}\">";
            return withoutMarker;
        });
    }
}
