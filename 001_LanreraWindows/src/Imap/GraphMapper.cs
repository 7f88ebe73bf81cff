/*
 * Records that System.Text.Json deserializes message list and delta responses into, with attribute
 * names matching the OData JSON fields. A list or delta page holds a batch of GraphMessage items
 * plus links for paging. Nested recipient, flag, body and header types are referenced here but
 * declared elsewhere.
 */
using System.Text.Json.Serialization;

namespace Lanrera.Windows.Imap;

/// <summary>
/// Value is null when the payload has no "value" array, so callers must check it before iterating.
/// </summary>
public sealed record GraphMessageListResponse(
    [property: JsonPropertyName("value")] List<GraphMessage>? Value,
    [property: JsonPropertyName("@odata.nextLink")] string? NextLink
);

public sealed record GraphDeltaResponse(
    [property: JsonPropertyName("value")] List<GraphMessage>? Value,
    [property: JsonPropertyName("@odata.nextLink")] string? NextLink,
    [property: JsonPropertyName("@odata.deltaLink")] string? DeltaLink
);

/// <summary>
/// Every member is nullable, so any field absent from a payload becomes null instead of failing
/// deserialization.
/// </summary>
public sealed record GraphMessage(
    [property: JsonPropertyName("id")] string? Id,
    [property: JsonPropertyName("subject")] string? Subject,
    [property: JsonPropertyName("bodyPreview")] string? BodyPreview,
    [property: JsonPropertyName("isRead")] bool? IsRead,
    [property: JsonPropertyName("isDraft")] bool? IsDraft,
    [property: JsonPropertyName("hasAttachments")] bool? HasAttachments,
    [property: JsonPropertyName("internetMessageId")] string? InternetMessageId,
    [property: JsonPropertyName("conversationId")] string? ConversationId,
    [property: JsonPropertyName("receivedDateTime")] string? ReceivedDateTime,
    [property: JsonPropertyName("sentDateTime")] string? SentDateTime,
    [property: JsonPropertyName("from")] GraphRecipient? From,
    [property: JsonPropertyName("sender")] GraphRecipient? Sender,
    [property: JsonPropertyName("toRecipients")] List<GraphRecipient>? ToRecipients,
    [property: JsonPropertyName("ccRecipients")] List<GraphRecipient>? CcRecipients,
    [property: JsonPropertyName("bccRecipients")] List<GraphRecipient>? BccRecipients,
    [property: JsonPropertyName("replyTo")] List<GraphRecipient>? ReplyTo,
    [property: JsonPropertyName("flag")] GraphFollowupFlag? Flag,
    [property: JsonPropertyName("body")] GraphItemBody? Body,
    [property: JsonPropertyName("categories")] List<string>? Categories,
    [property: JsonPropertyName("internetMessageHeaders")] List<GraphInternetMessageHeader>? InternetMessageHeaders,
    [property: JsonPropertyName("@removed")] GraphRemoved? Removed
)
{
    // Declared outside the positional list, so it needs no property: target and is set through its
    // init accessor.
    [JsonPropertyName("parentFolderId")]
    public string? ParentFolderId { get; init; }
}

public sealed record GraphRemoved(
    [property: JsonPropertyName("reason")] string? Reason
);
