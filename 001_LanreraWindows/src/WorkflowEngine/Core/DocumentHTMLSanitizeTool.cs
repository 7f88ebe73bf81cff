using System;
using System.Text.RegularExpressions;

namespace Lanrera.Windows.WorkflowEngine.Core
{
    public static class DocumentHTMLSanitizeTool
    {
        // 줄바꿈 관련 태그를 먼저 줄바꿈 문자로 바꾼 뒤 나머지 태그를 제거한다.
        private static readonly Regex ParagraphBreak = new Regex("</p>\\s*<p>", RegexOptions.Compiled);

        private static readonly Regex LineBreak = new Regex("<br\\s*/?>", RegexOptions.Compiled);

        private static readonly Regex AnyTag = new Regex("<[^>]+>", RegexOptions.Compiled);

        public static string Sanitize(string? html)
        {
            string text = html ?? string.Empty;
            // The paragraph and line-break tags must be converted before AnyTag removes all tags.
            // Tag matching is case-sensitive and does not allow attributes.
            text = ParagraphBreak.Replace(text, "\n\n");
            text = LineBreak.Replace(text, "\n");
            text = AnyTag.Replace(text, string.Empty);
            // &amp; is decoded last. If it ran first, "&amp;lt;" would turn into "<" instead of
            // "&lt;".
            text = text.Replace("&nbsp;", " ")
                .Replace("&lt;", "<")
                .Replace("&gt;", ">")
                .Replace("&quot;", "\"")
                .Replace("&amp;", "&");
            return text.Trim();
        }
    }
}
