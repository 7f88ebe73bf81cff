using System.Text;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.EmailControl;

/// <summary>Digital business card with HTML signature generation.</summary>
public sealed class BusinessCard : IBusinessCardRow
{
    /// <summary>True when this card represents a company.</summary>
    public bool IsCompany => Type == BusinessCardType.Company;
    /// <summary>The image to show: company logo for company cards, profile photo for person cards (null if empty).</summary>
    public byte[]? Photo => IsCompany ? CompanyLogo : ProfilePhoto;

    /// <summary>Card kind.</summary>
    public BusinessCardType Type { get; set; }

    /// <summary>Company logo image bytes. Used when <see cref="Type"/> is Company.</summary>
    public byte[]? CompanyLogo { get; set; }
    /// <summary>Profile photo image bytes. Used when <see cref="Type"/> is Person.</summary>
    public byte[]? ProfilePhoto { get; set; }
    /// <summary>True when at least the name is filled in.</summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(Name);
    /// <summary>Content-ID used when embedding the logo/photo image inline in HTML mail.</summary>
    public string LogoContentID => $"businesscard-logo-{Id:N}@lanrera";

    /// <summary>
    /// Returns the image bytes (JPEG or PNG) for mail attachment embedding based on <see cref="Type"/>.
    /// Person cards use the profile photo; company cards use the company logo.
    /// </summary>
    public InlineImage? GetInlineImage()
    {
        // Reads the same bytes as Photo; a zero-length array is treated as no image here, so no
        // empty attachment is produced.
        var data = Type == BusinessCardType.Company ? CompanyLogo : ProfilePhoto;
        if (data == null || data.Length == 0) return null;
        // The extension follows the detected MIME type, so a GIF becomes "logo.gif" and anything
        // not PNG or GIF becomes "logo.jpg".
        var mime = DetectImageMimeType(data);
        var ext  = mime == "image/png" ? "png" : mime == "image/gif" ? "gif" : "jpg";
        // The ContentID must equal the cid: reference written by ToEmailHtml, or the mail client
        // cannot resolve the image.
        return new InlineImage(data, $"logo.{ext}", mime, LogoContentID);
    }

    /// <summary>
    /// Image attachment descriptor used for embedding business card photo/logo in HTML email.
    /// </summary>
    public readonly record struct InlineImage(
        byte[] Data,
        string Filename,
        string MimeType,
        string ContentID);

    /// <summary>
    /// Generates a Gmail-style HTML signature suitable for embedding in outgoing messages.
    /// A profile photo, when present, is NOT inlined (base64) — callers attach it as a
    /// content-id MimePart (see <see cref="GetInlineImage"/>) and the markup references it via
    /// <c>cid:</c>. Outlook for Mac drops base64 data-URI images on send; cid images survive.
    /// </summary>
    public string ToEmailHtml()
    {
        var name    = Escape(Name);
        var title   = Escape(Title);
        var company = Escape(CompanyName);
        var dept    = Escape(Department);
        var phone   = Escape(Phone);
        var mobile  = Escape(Mobile);
        var email   = Escape(Email);
        // Website, LinkedIn and Twitter are only trimmed, not escaped, because they go into href
        // attributes and are rebuilt as URLs below.
        var web     = Website.Trim();
        // Line breaks are normalised to "\n" before escaping so that "\r\n", "\r" and "\n" each
        // become a single ", " separator.
        var addr    = Escape((Address ?? string.Empty)
            .Replace("\r\n", "\n").Replace("\r", "\n"))
            .Replace("\n", ", ");
        var linkedin = LinkedIn.Trim();
        var twitter  = Twitter.Trim();

        // Photo / logo — rendered when bytes are present.
        // Embedded as a multipart/related cid: image (added alongside this HTML at send time); a
        // base64 data URI is what Outlook for Mac silently strips, so the signature has NO image
        // without this route.
        var photoHtml = string.Empty;
        // This checks only for null, unlike GetInlineImage, so an empty array still emits an img
        // tag whose cid has no matching attachment.
        if ((Type == BusinessCardType.Company ? CompanyLogo : ProfilePhoto) != null)
        {
            photoHtml = $@"<tr><td style=""padding-bottom:10px;""><img src=""cid:{LogoContentID}"" alt=""Logo"" width=""50"" height=""50"" style=""display:block;""></td></tr>";
        }

        // Company row — only for company cards.
        var companyHtml = string.Empty;
        // The company name is shown only on company cards; a person card with CompanyName set
        // renders no company row.
        if (Type == BusinessCardType.Company && !string.IsNullOrEmpty(company))
        {
            companyHtml = $@"<tr><td style=""font-family:Arial,Helvetica,sans-serif;font-size:13px;color:#666666;padding-bottom:4px;"">{company}</td></tr>";
        }

        // Title / Department join.
        var subtitleParts = new List<string>();
        if (!string.IsNullOrEmpty(title)) subtitleParts.Add(title);
        if (!string.IsNullOrEmpty(dept))  subtitleParts.Add(dept);
        // Title and department are joined with a middle dot, so "Lead" and "Sales" give "Lead ·
        // Sales", and either one alone appears without a separator.
        var jobLine = string.Join(" · ", subtitleParts);

        var titleHtml = string.Empty;
        if (!string.IsNullOrEmpty(jobLine))
        {
            titleHtml = $@"<tr><td style=""font-family:Arial,Helvetica,sans-serif;font-size:13px;color:#666666;padding-bottom:12px;"">{jobLine}</td></tr>";
        }

        // Contact rows
        var contactParts = new StringBuilder();

        if (!string.IsNullOrEmpty(phone))
            contactParts.Append($@"<tr><td style=""font-family:Arial,Helvetica,sans-serif;font-size:13px;color:#333333;padding:2px 0;"">📞 {phone}</td></tr>");

        if (!string.IsNullOrEmpty(mobile))
            contactParts.Append($@"<tr><td style=""font-family:Arial,Helvetica,sans-serif;font-size:13px;color:#333333;padding:2px 0;"">📱 {mobile}</td></tr>");

        if (!string.IsNullOrEmpty(email))
            contactParts.Append($@"<tr><td style=""font-family:Arial,Helvetica,sans-serif;font-size:13px;padding:2px 0;"">✉️ <a href=""mailto:{email}"" style=""color:{AccentColorHex};text-decoration:none;"">{email}</a></td></tr>");

        if (!string.IsNullOrEmpty(web))
        {
            var displayUrl = web.Replace("https://", "").Replace("http://", "");
            var href = web.StartsWith("http") ? web : "https://" + web;
            contactParts.Append($@"<tr><td style=""font-family:Arial,Helvetica,sans-serif;font-size:13px;padding:2px 0;"">🌐 <a href=""{href}"" style=""color:{AccentColorHex};text-decoration:none;"">{Escape(displayUrl)}</a></td></tr>");
        }

        if (!string.IsNullOrEmpty(addr))
            contactParts.Append($@"<tr><td style=""font-family:Arial,Helvetica,sans-serif;font-size:13px;color:#333333;padding:2px 0;"">📍 {addr}</td></tr>");

        // Social row
        var socialSegments = new List<string>();

        if (!string.IsNullOrEmpty(linkedin))
        {
            // A bare profile name is expanded to a linkedin.com/in/ URL; a value starting with
            // "http" is used unchanged.
            var url = linkedin.StartsWith("http") ? linkedin : "https://linkedin.com/in/" + linkedin;
            socialSegments.Add($@"<a href=""{url}"" style=""color:#0077B5;text-decoration:none;margin-right:10px;"">LinkedIn</a>");
        }

        if (!string.IsNullOrEmpty(twitter))
        {
            // Only one leading "@" is stripped, so "@name" and "name" both link to the same
            // profile URL.
            var handle = twitter.StartsWith("@") ? twitter.Substring(1) : twitter;
            socialSegments.Add($@"<a href=""https://twitter.com/{handle}"" style=""color:#1DA1F2;text-decoration:none;"">Twitter</a>");
        }

        var socialHtml = socialSegments.Count > 0
            ? $@"<tr><td style=""font-family:Arial,Helvetica,sans-serif;font-size:12px;padding-top:8px;"">{string.Join(string.Empty, socialSegments)}</td></tr>"
            : string.Empty;

        // Assemble (Gmail-style).
        // Gmail-style signature shell: 4 px accent left stripe + light-gray body + padding.
        // Achieved via nested tables with inline styles — no CSS classes or external resources used.
        var html = $@"<br><br>
<table cellpadding=""0"" cellspacing=""0"" border=""0"" style=""border-collapse:separate;max-width:400px;border-radius:12px;overflow:hidden;"">
<tr>
<td width=""4"" bgcolor=""{AccentColorHex}"" style=""background-color:{AccentColorHex};width:4px;border-top-left-radius:12px;border-bottom-left-radius:12px;""></td>
<td bgcolor=""#F5F5F7"" style=""background-color:#F5F5F7;padding:16px 20px;border-top-right-radius:12px;border-bottom-right-radius:12px;"">
<table cellpadding=""0"" cellspacing=""0"" border=""0"" style=""border-collapse:collapse;"">
{photoHtml}
{companyHtml}
<tr><td style=""font-family:Arial,Helvetica,sans-serif;font-size:20px;font-weight:bold;color:#1a1a1a;padding-bottom:4px;"">{name}</td></tr>
{titleHtml}
{contactParts}
{socialHtml}
</table>
</td>
</tr>
</table>";

        return html;
    }

    // ── Private helpers ────────────────────────────────────────────────────────

    /// <summary>HTML-escapes a string using the framework encoder.</summary>
    private static string Escape(string? value)
        => System.Net.WebUtility.HtmlEncode(value ?? string.Empty);

    /// <summary>Detects whether the bytes represent a PNG, JPEG or GIF and returns the MIME type.</summary>
    private static string DetectImageMimeType(byte[] data)
    {
        // Anything shorter than eight bytes cannot be classified and falls back to PNG, the same
        // as unrecognised data.
        if (data.Length < 8)
            return "image/png";

        // The checks compare leading signature bytes in order, and the first match wins.
        if (data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47)
            return "image/png";

        if (data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
            return "image/jpeg";

        if (data[0] == 0x47 && data[1] == 0x49 && data[2] == 0x46)
            return "image/gif";

        // Default to PNG for unknown types.
        return "image/png";
    }

    // ── Card fields ────────────────────────────────────────────────────────────

    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Mobile { get; set; } = string.Empty;
    public string Website { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    public string Department { get; set; } = string.Empty;
    public string LinkedIn { get; set; } = string.Empty;
    public string Twitter { get; set; } = string.Empty;
    /// <summary>Accent color used for the stripe and links.</summary>
    public string AccentColorHex { get; set; } = "#007AFF";
}
