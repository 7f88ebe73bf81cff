/*
 * Tells whether a web-crawl column source needs an AI prompt (AiExtract) or a fixed value (Fixed).
 */
namespace Lanrera.Windows.WorkflowEngine.Core;

public static class WebCrawlColumnSourceExtensions
{
    public static bool NeedsAiPrompt(this WebCrawlColumnSource source) =>
        source == WebCrawlColumnSource.AiExtract;

    public static bool NeedsFixedValue(this WebCrawlColumnSource source) =>
        source == WebCrawlColumnSource.Fixed;
}
