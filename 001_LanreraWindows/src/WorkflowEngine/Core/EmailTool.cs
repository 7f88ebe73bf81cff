/*
 * Finds, validates and normalizes email addresses in free text and header-style lists. Extract and
 * IsValid share one address pattern, unanchored for searching and anchored for validation, and
 * ParseNameAddresses also reads optional display names. SplitAddressList first cuts each entry at
 * separators outside quotes and angle brackets, then uses ParseNameAddresses to build a lowercase
 * key for each piece. The same address written in different forms is therefore kept once, in its
 * first spelling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Lanrera.Windows.WorkflowEngine.Core
{
    public static class EmailTool
    {
        /// <summary>
        /// The same text is used by Compiled and, wrapped in anchors, by Whole; the address must
        /// end in a dot followed by at least two letters.
        /// </summary>
        public const string Pattern = "[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\\.[A-Za-z]{2,}";

        private static readonly Regex Compiled = new Regex("[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\\.[A-Za-z]{2,}", RegexOptions.Compiled);

        /// <summary>
        /// \z anchors at the very end, so unlike $ it rejects a trailing newline.
        /// </summary>
        private static readonly Regex Whole = new Regex("^(?:[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\\.[A-Za-z]{2,})\\z", RegexOptions.Compiled);

        public static IReadOnlyList<string> Extract(string? text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return System.Array.Empty<string>();
            }

            return Compiled.Matches(text).Select((Match m) => m.Value).ToList();
        }

        // 문자열 전체가 하나의 주소일 때만 참.
        public static bool IsValid(string? text)
        {
            return !string.IsNullOrEmpty(text) && Whole.IsMatch(text);
        }

        // 선택적 표시 이름과 주소("이름 <주소>" 또는 주소만)를 읽는다.
        private static readonly Regex NameAddressRx = new Regex("(?:(?<name>[^<,]+?)\\s*<\\s*)?(?<email>[A-Z0-9._%+\\-]+@[A-Z0-9.\\-]+\\.[A-Z]{2,})>?", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // (Email, Name?) 쌍을 돌려준다. 이름이 없으면 null.
        public static IEnumerable<(string Email, string? Name)> ParseNameAddresses(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                yield break;
            }

            // A match may carry a display name taken from the text before '<'; a bare address
            // matches without the name group.
            foreach (Match match in NameAddressRx.Matches(raw))
            {
                string email = match.Groups["email"].Value;
                if (email.Length != 0)
                {
                    // Surrounding whitespace and double quotes are removed from the name, and a
                    // name that ends up empty is reported as null.
                    string? name = (match.Groups["name"].Success ? match.Groups["name"].Value.Trim().Trim('"') : null);
                    yield return (Email: email, Name: (string.IsNullOrEmpty(name) ? null : name));
                }
            }
        }

        // 구분자로 나눈 항목을 주소 기준으로 중복 제거해 원문 그대로 돌려준다.
        public static IReadOnlyList<string> SplitAddressList(IEnumerable<string>? entries)
        {
            List<string> result = new List<string>();
            if (entries == null)
            {
                return result;
            }

            // Ordinal comparison is enough because every key is lowercased first.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string entry in entries)
            {
                foreach (string chunk in SplitOnListSeparators(entry))
                {
                    string trimmed = chunk.Trim();
                    if (trimmed.Length == 0)
                    {
                        continue;
                    }

                    string canonical;
                    // At most two parse results are read. Exactly one address makes the lowercased
                    // address the key; none or several fall back to the whole lowercased piece.
                    using (IEnumerator<(string Email, string? Name)> enumerator = ParseNameAddresses(trimmed).GetEnumerator())
                    {
                        if (enumerator.MoveNext())
                        {
                            string email = enumerator.Current.Email;
                            canonical = enumerator.MoveNext() ? trimmed.ToLowerInvariant() : email.Trim().ToLowerInvariant();
                        }
                        else
                        {
                            canonical = trimmed.ToLowerInvariant();
                        }
                    }

                    if (seen.Add(canonical))
                    {
                        result.Add(trimmed);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Yields the pieces between separators, empty ones included, and always yields the last
        /// piece. "a" gives one piece, and "a," gives "a" plus an empty piece that SplitAddressList
        /// then drops.
        /// </summary>
        private static IEnumerable<string> SplitOnListSeparators(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                yield break;
            }

            int start = 0;
            bool inQuote = false;
            bool inAngle = false;
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (inQuote)
                {
                    // Inside quotes a backslash skips the next character, so an escaped quote does
                    // not end the quoted part.
                    if (c == '\\')
                    {
                        i = ((i != raw.Length) ? (i + 1) : raw.Length);
                    }
                    else if (c == '"')
                    {
                        inQuote = false;
                    }
                    continue;
                }

                // A quote inside angle brackets does not start quoting.
                if (c == '"' && !inAngle)
                {
                    inQuote = true;
                    continue;
                }

                if (c == '<')
                {
                    inAngle = true;
                    continue;
                }

                if (c == '>')
                {
                    inAngle = false;
                    continue;
                }

                bool active;
                switch (c)
                {
                    default:
                        active = false;
                        break;
                    case '\n':
                    case '\r':
                    case ',':
                    case ';':
                        // Newline, CR, comma and semicolon split pieces only outside angle
                        // brackets; quoted text never reaches this point.
                        active = !inAngle;
                        break;
                }

                if (active)
                {
                    yield return raw.Substring(start, i - start);
                    start = i + 1;
                }
            }

            yield return raw.Substring(start);
        }
    }
}
