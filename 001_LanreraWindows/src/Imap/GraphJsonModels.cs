/*
 * Immutable records that System.Text.Json maps to and from Graph-style mail JSON: small request
 * pieces such as recipients, headers, bodies and follow-up flags, plus the attachment-list
 * response. Each positional parameter names its JSON field through a property-targeted attribute,
 * so the C# names can differ from the names in the JSON. Records nest into one another; for
 * example, a recipient wraps an email address.
 */
using System.Text.Json.Serialization;

namespace Lanrera.Windows.Imap;

#region Requests

/// <summary>
/// In the JSON, name and address sit inside an "emailAddress" object, not at the recipient's top
/// level.
/// </summary>
public sealed record GraphRecipient(
    [property: JsonPropertyName("emailAddress")] GraphEmailAddress EmailAddress
);

public sealed record GraphEmailAddress(
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("address")] string? Address
);

public sealed record GraphInternetMessageHeader(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("value")] string? Value
);

public sealed record GraphItemBody(
    [property: JsonPropertyName("contentType")] string? ContentType,
    [property: JsonPropertyName("content")] string? Content
);

public sealed record GraphFollowupFlag(
    [property: JsonPropertyName("flagStatus")] string FlagStatus
);

#endregion

#region Responses

/// <summary>
/// GET /messages/{id}/attachments 결과를 받는 DTO. 첨부 종류는
/// '@odata.type'으로 구분한다.
/// </summary>
public sealed record GraphAttachmentListResponse(
    [property: JsonPropertyName("value")] List<GraphAttachment>? Value,
    [property: JsonPropertyName("@odata.nextLink")] string? NextLink
);

public sealed record GraphAttachment(
    [property: JsonPropertyName("id")] string? Id,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("contentType")] string? ContentType,
    [property: JsonPropertyName("size")] long? Size,
    [property: JsonPropertyName("isInline")] bool? IsInline,
    [property: JsonPropertyName("contentId")] string? ContentId,
    [property: JsonPropertyName("@odata.type")] string? ODataType
)
{
    /// <summary>
    /// The check is a case-insensitive substring match, so a fully qualified type string still
    /// counts. A null type gives false rather than null because of the == true comparison.
    /// </summary>
    public bool IsReference => ODataType?.Contains("referenceAttachment", StringComparison.OrdinalIgnoreCase) == true;
    public bool IsItem => ODataType?.Contains("itemAttachment", StringComparison.OrdinalIgnoreCase) == true;
}
#endregion
