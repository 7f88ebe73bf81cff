using System;
using MailKit;

namespace Lanrera.Windows.Imap.Sync
{
    /// <summary>
    /// Maps an IMAP folder (by MailKit IMailFolder or raw folder path) to one of our
    /// internal system-folder roles (inbox, sent, draft, trash, spam, chats).
    ///
    /// Primary signal: IMAP SPECIAL-USE flags (RFC 6154). These are authoritative —
    /// folder names are localized and user-renameable, but \Sent, \Drafts, \Trash
    /// attributes are set by the server.
    ///
    /// Fallback: substring name match for servers that don't advertise XLIST or
    /// SPECIAL-USE (e.g. GoDaddy on some plans).
    /// </summary>
    public sealed class FolderRoleMapper
    {
        public static string? FromMailFolder(IMailFolder? folder)
        {
            // A null folder is treated as the inbox instead of returning no role.
            if (folder is null) return "inbox";

            var attrs = folder.Attributes;
            // Attribute checks run in a fixed order, so a folder flagged both Sent and Trash maps
            // to "sent".
            if (attrs.HasFlag(FolderAttributes.Sent))    return "sent";
            if (attrs.HasFlag(FolderAttributes.Drafts))  return "draft";
            if (attrs.HasFlag(FolderAttributes.Trash))   return "trash";
            if (attrs.HasFlag(FolderAttributes.Junk))    return "spam";
            if (attrs.HasFlag(FolderAttributes.All))     return "all_mail";
            if (attrs.HasFlag(FolderAttributes.Flagged)) return "important";
            // Only folders without a recognized SPECIAL-USE attribute reach the name match.
            return FromName(folder.FullName);
        }

        public static string? FromName(string? raw)
        {
            var name = (raw ?? string.Empty).ToLowerInvariant();
            // Null or empty names map to "inbox".
            if (string.IsNullOrEmpty(name)) return "inbox";

            // Matching is by substring in this order, so "Sent Drafts" maps to "sent". Any name
            // that matches nothing defaults to "inbox", never null.
            if (name.Contains("sent"))            return "sent";
            if (name.Contains("draft"))           return "draft";
            if (name.Contains("trash"))           return "trash";
            if (name.Contains("spam"))            return "spam";
            if (name.Contains("chat"))            return "chats";
            if (name.Contains("important"))       return "important";
            if (name.Contains("all mail") || name.Contains("all_mail")) return "all_mail";
            return "inbox";
        }
    }
}
