using System.Net;
using HtmlAgilityPack;
using Lanrera.Windows.WorkflowEngine.Executors;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>Page fetch (with retries) and plain HTML helpers of the web crawl paths.</summary>
public static class WebCrawlHelper
{
    public sealed record FetchResult(string Html, int StatusCode);

    private const int MaxAttempts = 3;
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var client = new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.All })
        {
            Timeout = TimeSpan.FromSeconds(30),
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (compatible; Lanrera)");
        return client;
    }

    /// <summary>
    /// GETs the page; a network failure or a 5xx answer is retried up to three attempts with a short
    /// growing pause. Other statuses are returned as they are; the last failure is thrown.
    /// </summary>
    public static async Task<FetchResult> FetchWithRetryAsync(Uri url, CancellationToken ct = default)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                using var response = await Http.GetAsync(url, ct).ConfigureAwait(false);
                var status = (int)response.StatusCode;
                if (status >= 500 && attempt < MaxAttempts)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(500 * attempt), ct).ConfigureAwait(false);
                    continue;
                }
                var html = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                return new FetchResult(html, status);
            }
            catch (HttpRequestException) when (attempt < MaxAttempts)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(500 * attempt), ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>The page as plain text.</summary>
    public static string StripHtml(string html) => HTMLTool.Strip(html);

    /// <summary>Absolute http(s) link targets of the page, without repeats, in page order.</summary>
    public static List<string> ExtractLinks(string html, string baseUrl)
    {
        var doc = new HtmlDocument();
        doc.LoadHtml(html ?? string.Empty);
        Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri);
        var links = new List<string>();
        foreach (var a in doc.DocumentNode.SelectNodes("//a[@href]") ?? Enumerable.Empty<HtmlNode>())
        {
            var href = WebUtility.HtmlDecode(a.GetAttributeValue("href", string.Empty)).Trim();
            if (href.Length == 0 || href.StartsWith('#')) continue;
            Uri? abs = null;
            if (!Uri.TryCreate(href, UriKind.Absolute, out abs) && baseUri != null) Uri.TryCreate(baseUri, href, out abs);
            if (abs is null || (abs.Scheme != Uri.UriSchemeHttp && abs.Scheme != Uri.UriSchemeHttps)) continue;
            var s = abs.ToString();
            if (!links.Contains(s)) links.Add(s);
        }
        return links;
    }

    /// <summary>
    /// Text of the elements a selector picks: an XPath when it starts with "/", else a simple
    /// <c>tag</c>, <c>.class</c>, <c>#id</c> or <c>tag.class</c> selector.
    /// </summary>
    public static List<string> ExtractByPattern(string html, string selector)
    {
        var doc = new HtmlDocument();
        doc.LoadHtml(html ?? string.Empty);
        var xpath = ToXPath((selector ?? string.Empty).Trim());
        if (xpath == null) return new List<string>();
        try
        {
            return (doc.DocumentNode.SelectNodes(xpath) ?? Enumerable.Empty<HtmlNode>())
                .Select(n => WebUtility.HtmlDecode(n.InnerText).Trim())
                .Where(t => t.Length > 0)
                .ToList();
        }
        catch (System.Xml.XPath.XPathException)
        {
            return new List<string>();
        }
    }

    private static string? ToXPath(string selector)
    {
        if (selector.Length == 0) return null;
        if (selector.StartsWith('/')) return selector;
        if (selector.StartsWith('#')) return $"//*[@id='{selector[1..]}']";
        var dot = selector.IndexOf('.');
        var tag = dot < 0 ? selector : selector[..dot];
        if (tag.Length == 0) tag = "*";
        if (dot < 0) return "//" + tag;
        var cls = selector[(dot + 1)..];
        return $"//{tag}[contains(concat(' ', normalize-space(@class), ' '), ' {cls} ')]";
    }
}
