using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Renders Markdown tables for the workflow engine.
/// </summary>
public static class MarkdownTableTool
{
    /// <summary>
    /// Renders a header row, a separator row and one row per entry; cells escape '|' and turn
    /// line breaks into &lt;br&gt;. Null or empty headers yield "".
    /// </summary>
    public static string Render(IReadOnlyList<string>? headers, IEnumerable<IReadOnlyList<string>>? rows)
    {
        if (headers is null || headers.Count == 0)
        {
            return string.Empty;
        }

        // Header row.
        StringBuilder builder = new StringBuilder();
        // Rows are not padded or truncated to the header count, so a row of a different width
        // renders with its own number of cells.
        builder.Append("| ").Append(string.Join(" | ", headers.Select(Esc))).Append(" |\n");

        // Separator row.
        builder.Append("| ").Append(string.Join(" | ", headers.Select(_ => "---"))).Append(" |\n");

        // Data rows.
        if (rows is not null)
        {
            foreach (IReadOnlyList<string> row in rows)
            {
                builder.Append("| ").Append(string.Join(" | ", row.Select(Esc))).Append(" |\n");
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// "\r\n" must be replaced before the lone "\n" and "\r", otherwise one line break would become
    /// two &lt;br&gt; tags.
    /// </summary>
    static string Esc(string? cell) =>
        (cell ?? string.Empty)
            .Replace("|", "\\|")
            .Replace("\r\n", "<br>")
            .Replace("\n", "<br>")
            .Replace("\r", "<br>");
}
