using System;
using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Applies a watermark to a mail body: the watermark is run through <see cref="DateTemplateTool"/>,
/// then Prepend gives {@code <watermark>\n\n<body>} and Append gives {@code <body>\n\n<watermark>}.
/// </summary>
public static class BodyWatermarkTool
{
    /// <summary>
    /// Apply the watermark to @body@ at @position@; no-op when the watermark is empty.
    /// The timestamp defaults to DateTime.Now.
    /// </summary>
    public static string Apply(string body, string watermark, WatermarkPosition position = WatermarkPosition.Prepend, DateTime? at = null)
    {
        // An empty watermark leaves the body unchanged, without the blank-line separator.
        if (watermark.Length == 0)
        {
            return body;
        }

        string resolved = DateTemplateTool.Apply(watermark, at ?? DateTime.Now);
        // Any position other than Append prepends.
        return position == WatermarkPosition.Append
            ? body + "\n\n" + resolved
            : resolved + "\n\n" + body;
    }
}
