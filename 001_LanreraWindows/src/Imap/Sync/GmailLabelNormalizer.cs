using System;
using System.Collections.Generic;

namespace Lanrera.Windows.Imap.Sync
{
    /// <summary>
    /// Normalizes Gmail's X-GM-LABELS array to a list of role strings that match the
    /// backend data model. Each label is stripped of its leading backslash, trimmed,
    /// lower-cased and mapped:
    ///
    ///   \Inbox         → inbox
    ///   \Sent          → sent
    ///   \Draft         → draft  (Gmail variants: "\Drafts", "Drafts")
    ///   \Trash         → trash
    ///   \Spam, Junk    → spam
    ///   \Important     → important
    ///   \Starred       → flagged
    ///   Chat, Chats    → chats
    ///   \All Mail      → all_mail
    ///   anything else  → kept as the lower-cased user label
    /// </summary>
    public sealed class GmailLabelNormalizer
    {
        public IReadOnlyList<string> Normalize(IEnumerable<string> labels)
        {
            var result = new List<string>();
            foreach (var raw in labels)
            {
                // Backslashes are stripped from both ends before whitespace is trimmed, so
                // "\\Starred" becomes "starred". A backslash placed after leading spaces survives.
                var l = raw.Trim('\\').Trim().ToLowerInvariant();
                switch (l)
                {
                    case "inbox":     result.Add("inbox");     break;
                    case "sent":      result.Add("sent");      break;
                    case "draft":
                    case "drafts":    result.Add("draft");     break;
                    case "trash":     result.Add("trash");     break;
                    case "spam":
                    case "junk":      result.Add("spam");      break;
                    case "important": result.Add("important"); break;
                    // Starred maps to "flagged", not "starred", to match the backend role name.
                    case "starred":   result.Add("flagged");   break;
                    case "chats":
                    case "chat":      result.Add("chats");     break;
                    case "all":
                    case "all_mail":
                    case "all mail":  result.Add("all_mail");  break;
                    // Unrecognized labels pass through lower-cased, so user labels differing only
                    // by case become identical.
                    default:          result.Add(l);           break;
                }
            }
            // Duplicates are kept; "\\Draft" and "Drafts" together produce "draft" twice.
            return result;
        }
    }
}
