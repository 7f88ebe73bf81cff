/*
 * Picks a stream root id from an email: the trimmed anchor URI, else the trimmed RFC message id,
 * else the trimmed entity id.
 */
using System;
using Lanrera.Windows.Models;

namespace Lanrera.Windows.EmailLogic
{
    /// <summary>Stable stream root id.</summary>
    public static class StreamIdentifier
    {
        public static string LogicalId(EmailEntity email)
        {
            var anchor = email.AnchorURI?.Trim();
            if (!string.IsNullOrEmpty(anchor)) return anchor;

            var rfc = email.RfcMessageID?.Trim();
            if (!string.IsNullOrEmpty(rfc)) return rfc;

            var id = email.Id.Trim();
            // Only when all three are blank is a random GUID returned, so the result then differs
            // on every call.
            return id.Length > 0 ? id : Guid.NewGuid().ToString("N");
        }
    }
}
