namespace Lanrera.Windows.Utilities
{
    /// <summary>
    /// 폴더 특수 용도 이름의 정규화기.
    /// - 앞뒤 공백과 선행 역슬래시를 떼어 낸다.
    /// - [Gmail] 접두(대소문자 무시)와 그 뒤의 구분자(/ 또는 \)를 떼어 낸다.
    /// </summary>
    public static class SpecialFolderTypeNormalizer
    {
        public static string Normalize(string raw)
        {
            // raw must not be null.
            var t = raw.Trim();
            t = DropLeadingBackslashes(t);
            const string p = "[gmail]";
            // The prefix is compared case-insensitively, so "[GMAIL]/Sent" becomes "Sent". Only
            // one separator is removed after the prefix.
            if (t.ToLowerInvariant().StartsWith(p, System.StringComparison.Ordinal))
            {
                var rest = t[p.Length..];
                if (rest.Length > 0 && (rest[0] == '/' || rest[0] == '\\')) rest = rest[1..];
                t = rest.Trim();
                // Backslashes that follow the prefix and separator are stripped again, so
                // "[Gmail]\\\\Trash" also becomes "Trash".
                t = DropLeadingBackslashes(t);
            }
            return t;
        }

        private static string DropLeadingBackslashes(string value)
        {
            var result = value;
            while (result.StartsWith(@"\", System.StringComparison.Ordinal))
                result = result[1..];
            return result;
        }
    }
}
