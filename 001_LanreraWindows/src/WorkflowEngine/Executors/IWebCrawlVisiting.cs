/*
 * Content extraction methods and a visit-tracking contract for a crawler. URLs are queued with a
 * depth, claimed, then finished with success or error, or released, and the visited set and stats
 * can be read back.
 */
using System.Text.Json;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Executors;

internal enum ContentExtractMethod
{
    JsonLd,
    Readability,
    Semantic,
    Paragraphs,
    Fallback,
    NoContent,
}

internal interface IWebCrawlVisiting
{
    void Enqueue(IReadOnlyList<string> urls, int depth);
    bool Claim(string url, int depth);
    void Finish(string url, bool success, string? error);
    void Release(string url);
    void Record(IReadOnlyList<string> urls);
    HashSet<string> Visited();
    Dictionary<string, int> Stats();
}
