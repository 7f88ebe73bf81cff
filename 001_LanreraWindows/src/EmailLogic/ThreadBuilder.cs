/*
 * Maps a message's threading headers to a 64-bit thread id by hashing one chosen token, so
 * messages naming the same first token share an id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrera.Windows.EmailLogic
{
    // Thread ids are hashed from the first token among references → inReplyTo → messageId.
    public sealed class ThreadBuilder
    {
        public long ComputeThreadId(string? messageId, IEnumerable<string>? references, string? inReplyTo)
        {
            var tokens = new List<string>();
            if (references is not null) tokens.AddRange(references);
            if (!string.IsNullOrEmpty(inReplyTo)) tokens.Add(inReplyTo);
            if (!string.IsNullOrEmpty(messageId)) tokens.Add(messageId);

            // A random GUID is hashed only when no token exists, so such a message gets a new
            // thread id on every call.
            var first = tokens.FirstOrDefault() ?? (string.IsNullOrEmpty(messageId) ? null : messageId) ?? Guid.NewGuid().ToString("N");
            return StableHash(first);
        }

        /// <summary>
        /// FNV-1a over UTF-16 chars rather than bytes; the multiplication wraps on overflow, so
        /// results may be negative.
        /// </summary>
        private static long StableHash(string s)
        {
            const long FNV64Offset = unchecked((long)0xcbf29ce484222325);
            const long FNV64Prime = unchecked((long)0x100000001b3);
            var hash = FNV64Offset;
            foreach (var c in s)
            {
                hash ^= c;
                hash *= FNV64Prime;
            }
            return hash;
        }
    }
}
