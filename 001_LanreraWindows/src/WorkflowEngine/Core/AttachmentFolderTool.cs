using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Computes the attachment node's subdirectory under its resolved save root. None adds no
/// sub-path. ByDate files under a @yyyy-MM-dd@ folder from the email's timestamp. BySender files under
/// the sender's local part, sanitised to Windows-legal characters. BySenderAndDate chains the two paths.
/// Path-only, no I/O.
/// </summary>
public static class AttachmentFolderTool
{
    /// <summary>
    /// The subdirectory the rule yields for {@paramref name="email"}; @string.Empty@ for
    /// <see cref="AttachmentFolderRule.None"/> or a null rule.
    /// </summary>
    public static string ResolveSubDirectory(AttachmentFolderRule? rule, EmailEntitySnapshot email)
    {
        // A null rule maps to the enum's default value, which the summary treats as None and which
        // yields no sub-path.
        return rule.GetValueOrDefault() switch
        {
            AttachmentFolderRule.ByDate => DateFolder(email.Timestamp),
            AttachmentFolderRule.BySender => SenderFolder(email.Email),
            AttachmentFolderRule.BySenderAndDate => Path.Combine(SenderFolder(email.Email), DateFolder(email.Timestamp)),
            _ => string.Empty,
        };
    }

    /// <summary>
    /// The @yyyy-MM-dd@ folder for the email's timestamp, in local time. An absent timestamp
    /// yields a folder for the current date.
    /// </summary>
    internal static string DateFolder(DateTime? timestamp)
    {
        DateTime when = timestamp ?? DateTime.Now;
        // Only UTC values are converted; Local and Unspecified timestamps are formatted as they
        // are.
        DateTime local = when.Kind == DateTimeKind.Utc ? when.ToLocalTime() : when;
        // Invariant culture keeps Western digits and the dash layout whatever the user's locale;
        // e.g. "2024-03-07".
        return local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The sender folder from an address: take the substring before the first @@@, then
    /// <see cref="SanitizeFolder"/> it. A missing or unsanitisable address yields "unknown".
    /// </summary>
    internal static string SenderFolder(string? address)
    {
        string text = address ?? string.Empty;
        int at = text.IndexOf('@');
        // An address starting with "@" or lacking one (at <= 0) gives no local part and so ends as
        // "unknown".
        string local = at > 0 ? SanitizeFolder(text[..at]) : string.Empty;
        return local.Length <= 0 ? "unknown" : local;
    }

    /// <summary>
    /// Run @s@ through <see cref="FilenameTool.SanitizeName"/>, drop the Windows-invalid folder chars
    /// &lt; &gt; : " / \ | ? *, then trim whitespace and trailing dots. An absent value yields @string.Empty@.
    /// </summary>
    public static string SanitizeFolder(string? s)
    {
        // Names are passed to SanitizeName with a limit of 120 before the Windows-invalid
        // characters are removed, so the result can be shorter still.
        string value = FilenameTool.SanitizeName(s ?? string.Empty, 120, false);
        // Trailing dots are stripped after trimming, since Windows drops them from folder names;
        // "john." becomes "john".
        return new string(value.Where(c => !WindowsInvalidNameChars.Contains(c)).ToArray()).Trim().TrimEnd('.');
    }

    private static readonly char[] WindowsInvalidNameChars = new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' };
}
