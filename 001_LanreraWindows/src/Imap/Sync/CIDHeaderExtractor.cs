using System;
using System.Collections.Generic;
using System.Linq;
using MailKit;
using MimeKit;
using Lanrera.Windows.Logger;

namespace Lanrera.Windows.Imap.Sync
{
    /// <summary>
    /// Extracts the X-Lanrera-Client-ID hint from message headers.
    ///
    /// MailKit case-insensitivity: Headers indexer is already case-insensitive per
    /// RFC 5322, but we defensively check 3 casings to protect against corrupted or
    /// non-standard clients.
    /// </summary>
    public sealed class CIDHeaderExtractor
    {
        private readonly ImapLogger? _log;

        public CIDHeaderExtractor() { }
        public CIDHeaderExtractor(ImapLogger? log) => _log = log;

        public static string? Extract(IMessageSummary? summary)
        {
            // Returns null when the summary or its Headers are absent, which happens when the
            // fetch did not request headers.
            if (summary?.Headers is null) return null;
            var raw = summary.Headers["X-Lanrera-Client-ID"]
                   ?? summary.Headers["X-LANRERA-CLIENT-ID"]
                   ?? summary.Headers["x-lanrera-client-id"];
            // A header that is present but blank or whitespace-only yields null, so callers see no
            // hint instead of an empty ID.
            var trimmed = raw?.Trim();
            return string.IsNullOrEmpty(trimmed) ? null : trimmed;
        }

        /// <summary>
        /// Same lookup and trimming rules as the summary overload, applied to a fully parsed
        /// message.
        /// </summary>
        public static string? Extract(MimeMessage? message)
        {
            if (message?.Headers is null) return null;
            var raw = message.Headers["X-Lanrera-Client-ID"]
                   ?? message.Headers["X-LANRERA-CLIENT-ID"]
                   ?? message.Headers["x-lanrera-client-id"];
            var trimmed = raw?.Trim();
            return string.IsNullOrEmpty(trimmed) ? null : trimmed;
        }

        /// <summary>
        /// Debug helper: dumps every X-* Field=Value pair in the summary's headers
        /// collection, then probes the client ID header in its three casings.
        /// </summary>
        public void DebugAllExtraHeaders(IMessageSummary summary, uint uid)
        {
            if (summary?.Headers is null)
            {
                _log?.Info("CID debug uid={Uid}: headers nil", uid);
                return;
            }

            // Both prefixes are compared case-insensitively, so the second test only matches what
            // the first already matched.
            var extras = summary.Headers.Where(h =>
                h.Field.StartsWith("X-", StringComparison.OrdinalIgnoreCase) ||
                h.Field.StartsWith("x-", StringComparison.OrdinalIgnoreCase)).ToList();

            _log?.Info("CID debug uid={Uid}: {N} extra headers", uid, extras.Count);
            foreach (var h in extras)
                _log?.Info("   {Field} = {Value}", h.Field, h.Value);

            // Specifically probe the variants we care about
            var cidV1 = summary.Headers["X-Lanrera-Client-ID"];
            var cidV2 = summary.Headers["X-LANRERA-CLIENT-ID"];
            var cidV3 = summary.Headers["x-lanrera-client-id"];
            // An absent variant is logged as the literal "nil", so a missing header can be told
            // apart from an empty value.
            _log?.Info("CID direct uid={Uid}: variants =({V1}|{V2}|{V3})", uid, cidV1 ?? "nil", cidV2 ?? "nil", cidV3 ?? "nil");
        }

        /// <summary>
        /// Walks the body parts and returns a map from Content-ID to MimeEntity for
        /// parts that carry a Content-ID, so cid: references can be resolved.
        /// </summary>
        public IReadOnlyDictionary<string, MimeEntity> ExtractInlineMap(MimeMessage? message)
        {
            // Keys are compared case-insensitively, so two parts whose IDs differ only by case
            // share one entry.
            var map = new Dictionary<string, MimeEntity>(StringComparer.OrdinalIgnoreCase);
            if (message?.BodyParts is null) return map;

            // Only leaf MimePart entries can carry inline content; multipart containers are
            // skipped by OfType.
            foreach (var part in message.BodyParts.OfType<MimePart>())
            {
                var cid = part.ContentId;
                if (!string.IsNullOrEmpty(cid))
                {
                    // Content-ID is often wrapped in <>. Strip for normalized key.
                    var key = cid.Trim('<', '>');
                    // A later part with the same key overwrites an earlier one, so the last part
                    // wins on duplicate Content-IDs.
                    map[key] = part;
                }
            }
            return map;
        }
    }
}
