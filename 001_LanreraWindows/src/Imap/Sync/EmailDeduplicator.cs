using System;
using System.Security.Cryptography;
using System.Text;

namespace Lanrera.Windows.Imap.Sync
{
    /// <summary>
    /// Produces a stable dedupe key for a (folder, message) pair so Gmail messages
    /// that appear in multiple folders (Inbox, Archive, All Mail, Labeled:*) fold
    /// into ONE local row instead of exploding the DB with duplicates.
    ///
    /// Source of truth priority:
    ///   1. Message-ID header (RFC 5322 mandatory) — globally unique across all
    ///      labels of the same Gmail account.
    ///   2. (uid, folderRole) composite as the last-resort fallback when the
    ///      Message-ID is missing or empty.
    /// </summary>
    public sealed class EmailDeduplicator
    {
        public string MakeDedupeKey(string? messageId, long uid, string folderRole)
        {
            // A whitespace-only Message-ID passes this check and hashes the empty string after
            // trimming, so all such messages share one key.
            if (!string.IsNullOrEmpty(messageId))
                return "mid:" + Hash(messageId.Trim());
            // The fallback key includes the role, so the same UID in different folders stays
            // distinct; for example, role "Sent" and uid 42 give "uid:sent:42".
            return $"uid:{folderRole.ToLowerInvariant()}:{uid}";
        }

        private static string Hash(string s)
        {
            // Keeps the first 16 hex characters, which are the first 8 bytes of the digest, to
            // keep keys short.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).Substring(0, 16);
        }
    }
}
