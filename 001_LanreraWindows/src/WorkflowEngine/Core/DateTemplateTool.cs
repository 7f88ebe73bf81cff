/*
 * Replaces three date and time placeholders in a template with the given moment, formatted in
 * invariant culture as date, 24-hour time, or both.
 */
using System;
using System.Globalization;

namespace Lanrera.Windows.WorkflowEngine.Core
{
    public static class DateTemplateTool
    {
        public static string Apply(string template, DateTime at)
        {
            return template
                .Replace("{{날짜}}", at.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                .Replace("{{시간}}", at.ToString("HH:mm", CultureInfo.InvariantCulture))
                .Replace("{{날짜시간}}", at.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        }
    }
}
