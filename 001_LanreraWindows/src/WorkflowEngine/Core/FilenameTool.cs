using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Lanrera.Windows.Utilities;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Filename helpers for the workflow engine: resolving a download's filename from an HTTP
/// response and sanitizing a name for use on disk.
/// </summary>
public static class FilenameTool
{
    /// <summary>
    /// Resolve a filename from an HTTP response. Priority: filename* (RFC 8187 UTF-8'' prefix;
    /// first ;-token only, percent-decoded) → filename= (text after the first '=', outer double
    /// quotes and spaces stripped) → the url path's last component (only when it has a '.';
    /// "/" is rejected) → host_epochsec.ext (ext sniffed from content-type, else bin).
    /// </summary>
    public static string Resolve(IReadOnlyDictionary<string, string>? headers, Uri? url)
    {
        // Header names are matched case-insensitively.
        string? contentDisposition = Header(headers, "Content-Disposition");

        // Both header forms are tried in order; a filename* that decodes to empty falls through to
        // the plain filename= form rather than failing.
        if (contentDisposition is not null)
        {
            Match starMatch = FilenameStarPattern.Match(contentDisposition);

            if (starMatch.Success)
            {
                // "UTF-8''" + percent-encoded value.
                string remainder = contentDisposition.Substring(starMatch.Index + starMatch.Length);
                // Split on ';' so parameters after the encoded value (e.g. "; size=12") never end
                // up in the name.
                string[] tokens = remainder.Split(';');

                // First ;-token, trimmed of whitespace, then percent-decoded.
                string decoded = System.Uri.UnescapeDataString(tokens.First().Trim(WhitespaceChars));

                // If we successfully get a non-empty result in the RFC 8187 format, use it.
                if (decoded.Length > 0)
                {
                    return decoded;
                }
            }

            // This regex also matches inside "filename*=..." is not possible because '*' breaks
            // the "filename\s*=" sequence, so only a plain parameter is taken here.
            Match plainMatch = FilenamePattern.Match(contentDisposition);

            if (plainMatch.Success)
            {
                string value = plainMatch.Value;
                // The match includes the "filename=" prefix, so the value starts after the first
                // '='; e.g. filename="a b.pdf" yields a b.pdf once quotes are trimmed.
                int firstEqual = value.IndexOf('=');

                if (firstEqual >= 0)
                {
                    string afterFirst = value.Substring(firstEqual + 1);
                    // Only double quotes and spaces are trimmed; a trailing quote captured by the
                    // optional group is removed here.
                    string stripped = afterFirst.Trim('"', ' ');

                    if (stripped.Length > 0)
                    {
                        return stripped;
                    }
                }
            }
        }

        bool hasUriFilename = false;
        string uriBase = LastPathComponent(url);
        string? uriFilename = null;

        // A segment without a '.' is treated as a route name, not a file, so "/api/export" falls
        // back to the host-based name.
        if (uriBase.Length > 0 && uriBase != "/" && uriBase.Contains('.'))
        {
            uriFilename = uriBase;
            hasUriFilename = true;
        }

        // URI filename exists.
        if (hasUriFilename)
        {
            return uriFilename!;
        }

        // Fall back to host + sniffed extension.
        string? host = (url is not null && url.IsAbsoluteUri) ? url.Host : null;
        // Dots become underscores so the host cannot be mistaken for an extension; "example.com"
        // becomes "example_com".
        string baseName = string.IsNullOrEmpty(host) ? "download" : host!.Replace(".", "_");

        // Seconds resolution: two fallbacks for the same host and type within one second produce
        // the same name.
        long epochSec = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        string ext = SniffExtension(Header(headers, "Content-Type") ?? string.Empty);

        // Example: host example.com, type application/pdf at epoch 1700000000 gives
        // example_com_1700000000.pdf.
        return $"{baseName}_{epochSec}.{ext}";
    }

    static readonly char[] WhitespaceChars = new[] { ' ', '\t', '\u00A0' };

    static readonly Regex FilenameStarPattern = new Regex(
        "filename\\*\\s*=\\s*[Uu][Tt][Ff]-8''",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    static readonly Regex FilenamePattern = new Regex(
        "filename\\s*=\\s*\"?([^\";]+)\"?",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Case-insensitive header lookup; null when the headers or the header are absent.</summary>
    static string? Header(IReadOnlyDictionary<string, string>? headers, string name)
    {
        if (headers is null)
        {
            return null;
        }

        foreach (KeyValuePair<string, string> kv in headers)
        {
            if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase))
            {
                return kv.Value;
            }
        }

        return null;
    }

    /// <summary>The last segment of the url's path, trailing slashes removed. Empty string when the url is null or the path is empty.</summary>
    static string LastPathComponent(Uri? url)
    {
        // Relative urls have no AbsolutePath, so their original text is used instead.
        string original = (url is null) ? string.Empty
            : (url.IsAbsoluteUri ? url.AbsolutePath : url.OriginalString);
        string trimmed = original.TrimEnd('/');

        // Trailing slashes are stripped (https://example.com/files/ → "files").
        if (trimmed.Length == 0)
        {
            return string.Empty;
        }

        int last = trimmed.LastIndexOf('/');
        string segment = last >= 0 ? trimmed.Substring(last + 1) : trimmed;
        return url!.IsAbsoluteUri ? System.Uri.UnescapeDataString(segment) : segment;
    }

    /// <summary>Maps a content-type to an extension by ordered, case-sensitive substring checks; "bin" when nothing matches.</summary>
    static string SniffExtension(string contentType)
    {
        // Order matters: "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
        // contains both "spreadsheet" and "document", so the spreadsheet check must come before
        // the docx check.
        if (contentType.Contains("pdf", StringComparison.Ordinal))
        {
            return "pdf";
        }
        if (contentType.Contains("xlsx", StringComparison.Ordinal) || contentType.Contains("spreadsheet", StringComparison.Ordinal))
        {
            return "xlsx";
        }
        if (contentType.Contains("pptx", StringComparison.Ordinal) || contentType.Contains("presentation", StringComparison.Ordinal))
        {
            return "pptx";
        }
        if (contentType.Contains("docx", StringComparison.Ordinal) || contentType.Contains("document", StringComparison.Ordinal))
        {
            return "docx";
        }
        if (contentType.Contains("zip", StringComparison.Ordinal))
        {
            return "zip";
        }
        if (contentType.Contains("png", StringComparison.Ordinal))
        {
            return "png";
        }
        if (contentType.Contains("jpeg", StringComparison.Ordinal) || contentType.Contains("jpg", StringComparison.Ordinal))
        {
            return "jpg";
        }

        return "bin";
    }

    // Sanitizes a name: trims, strips / \ : and control characters, drops "..", optionally turns
    // spaces into underscores, then clips to maxLength via TextClip.Prefix.
    public static string SanitizeName(string raw, int maxLength, bool spacesToUnderscore = false)
    {
        // ".." is removed after per-character filtering; a name like "...." collapses to empty,
        // and the result may still be empty for all-rejected input.
        string preStripped = (raw ?? string.Empty).Trim();
        StringBuilder stripResult = new StringBuilder(preStripped.Length);

        // Per-character rejection: / \ : and any control character.
        foreach (char ch in preStripped)
        {
            bool rejected = ch == '/' || ch == '\\' || ch == ':' || char.IsControl(ch);

            if (rejected)
            {
                continue;
            }

            stripResult.Append(spacesToUnderscore && ch == ' ' ? '_' : ch);
        }

        // Clipping happens last, so maxLength bounds the cleaned text, not the raw input.
        string result = TextClip.Prefix(stripResult.ToString().Replace("..", string.Empty), maxLength);
        return result;
    }
}
