/*
 * Options for how much HTML entity decoding and whitespace normalization to apply.
 */
using System.Net.Http.Json;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Executors;

internal enum HtmlEntityMode
{
    None,
    Basic4,
    Basic5,
    Basic6,
    Full,
}

internal enum HtmlWhitespaceMode
{
    None,
    CollapseAll,
    SpacesAndTabs,
    SqueezeBlankLines,
    Native,
}
