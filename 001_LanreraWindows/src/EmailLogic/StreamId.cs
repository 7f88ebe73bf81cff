/*
 * Trims surrounding whitespace to normalize ids and derives a fixed-length key from a trimmed root
 * id.
 */
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanrera.Windows.EmailLogic
{
    /// <summary>
    /// Helpers for STREAM root / hashed membership keys.
    /// </summary>
    public static class StreamId
    {
        public static string Normalize(string anyId) => anyId.Trim();

        public static string HashedKey(string rootId)
        {
            var normalized = Normalize(rootId);
            var digest = MD5.HashData(Encoding.UTF8.GetBytes(normalized));
            // MD5 gives 16 bytes, which ToHexString writes as 32 uppercase hex characters, lowered
            // here.
            return Convert.ToHexString(digest).ToLowerInvariant();
        }
    }
}
