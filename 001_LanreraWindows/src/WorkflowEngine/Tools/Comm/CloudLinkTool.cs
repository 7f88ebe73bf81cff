using System.Text.RegularExpressions;

namespace Lanrera.Windows.WorkflowEngine.Tools.Comm;

/// <summary>
/// Cloud share links in a mail (Google Drive, Dropbox, OneDrive/SharePoint) turned into the URL that
/// downloads the file itself. Any other link is returned as it is.
/// </summary>
public static class CloudLinkTool
{
    private static readonly Regex DriveFileId = new(@"/file/d/([A-Za-z0-9_-]+)", RegexOptions.Compiled);

    public static Uri DirectDownloadUrl(Uri url)
    {
        var host = url.Host.ToLowerInvariant();
        if (host == "drive.google.com")
        {
            var m = DriveFileId.Match(url.AbsolutePath);
            if (m.Success) return new Uri($"https://drive.google.com/uc?export=download&id={m.Groups[1].Value}");
            return url;
        }
        if (host is "www.dropbox.com" or "dropbox.com")
            return new Uri(SetQuery(url, "dl", "1"));
        if (host == "1drv.ms" || host.EndsWith("sharepoint.com", StringComparison.Ordinal) || host == "onedrive.live.com")
            return new Uri(SetQuery(url, "download", "1"));
        return url;
    }

    private static string SetQuery(Uri url, string key, string value)
    {
        var pairs = url.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => !p.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
            .Append($"{key}={value}");
        return url.GetLeftPart(UriPartial.Path) + "?" + string.Join("&", pairs);
    }
}
