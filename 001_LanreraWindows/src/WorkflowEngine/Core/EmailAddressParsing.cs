/*
 * String extension helpers that split an email address at its '@' and return null instead of an
 * empty part.
 */
using System;

namespace Lanrera.Windows.WorkflowEngine.Core
{
    public static class EmailAddressParsing
    {
        // 첫 '@' 앞부분. 없거나 비어 있으면 null.
        public static string? EmailLocalPart(this string? address)
        {
            if (address == null)
            {
                return null;
            }

            int at = address.IndexOf('@');
            if (at < 0)
            {
                return null;
            }

            string local = address.Substring(0, at);
            return (local.Length != 0) ? local : null;
        }

        public static string? EmailDomain(this string? address)
        {
            if (address == null)
            {
                return null;
            }

            // The domain starts after the last '@' while the local part ends at the first, so
            // "a@b@c" gives local part "a" and domain "c".
            int at = address.LastIndexOf('@');
            if (at < 0)
            {
                return null;
            }

            string domain = address.Substring(at + 1);
            return (domain.Length != 0) ? domain : null;
        }

        // 도메인이 없으면 fallback을 돌려준다.
        public static string? EmailDomain(this string? address, string fallback)
        {
            // An empty domain, as in "user@", also yields the fallback.
            return address.EmailDomain() ?? fallback;
        }
    }
}
