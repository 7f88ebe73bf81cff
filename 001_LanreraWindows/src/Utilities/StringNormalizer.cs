using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Lanrera.Windows.Utilities
{
    /// <summary>
    /// 글로벌 메일 클라이언트 전용 문자열 정규화 유틸리티
    /// - NFC/NFD 정규화, 발신자/폴더명 검색 최적화 포함
    /// </summary>
    public sealed class StringNormalizer
    {
        private readonly EmailLocale _locale;

        public StringNormalizer(EmailLocale locale) => _locale = locale;

        /// <summary>
        /// 검색용 정규화: 공백 정리 + NFD 분해 + 결합 부호 제거 + NFC 재결합 + 소문자
        /// </summary>
        public static string Normalize(string s)
        {
            // NFD first, so accented letters split into a base letter plus combining marks.
            // Dropping the marks turns "é" into "e".
            var normalized = s.Trim().Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(normalized.Length);
            foreach (var c in normalized) 
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            }
            // The final step is an invariant lower-casing, so the result does not depend on the
            // current culture.
            return sb.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();
        }

        /// <summary>
        /// 날짜 포맷팅 (로케일 기반)
        /// </summary>
        public string FormatDate(DateTimeOffset date, string format = "yyyy.MM.dd")
            => _locale.Format(date, format);

        /// <summary>
        /// 퍼센트 포맷팅 (0.0~1.0 → XX.X%)
        /// </summary>
        public static string FormatPercentage(double value, int decimals = 1)
            => (value * 100).ToString("F" + decimals.ToString(), CultureInfo.InvariantCulture) + "%";

        public static string NormalizeEmail(string email) 
            => email.Trim().ToLowerInvariant();

        public static string FormatSenderDisplay(string name, string email)
        {
            if (string.IsNullOrEmpty(name)) return email;
            // When a name is present only the name is shown, and the address is left out.
            return $"{name}";
        }
    }
}
