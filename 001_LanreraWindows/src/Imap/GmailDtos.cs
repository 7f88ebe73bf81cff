/*
 * Records that System.Text.Json fills from a Gmail API message, mapping JSON fields by their
 * JsonPropertyName attributes. A message holds an id, a snippet and an optional payload, whose
 * MIME type, body and child parts nest as records.
 */
using System.Text.Json.Serialization;

namespace Lanrera.Windows.Imap;

// ─────────────────────────────────────────────────────────────────────────────
// Gmail full message with MIME body
// ─────────────────────────────────────────────────────────────────────────────

public sealed record GmailMessage(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("snippet")] string Snippet,
    [property: JsonPropertyName("payload")] GmailMessagePayload? Payload
);

// ─────────────────────────────────────────────────────────────────────────────
// Gmail message part (recursive MIME tree)
// ─────────────────────────────────────────────────────────────────────────────

public sealed record GmailMessagePayload(
    [property: JsonPropertyName("mimeType")] string MimeType,
    [property: JsonPropertyName("body")] GmailMessageBody? Body,
    [property: JsonPropertyName("parts")] List<GmailMessagePart>? Parts
);

/// <summary>
/// Data is nullable, so a body without a "data" field deserializes to null rather than failing.
/// </summary>
public sealed record GmailMessageBody(
    [property: JsonPropertyName("data")] string? Data
);

/// <summary>
/// A child part has no Parts list of its own, so parts nested below the payload's children are not
/// kept.
/// </summary>
public sealed record GmailMessagePart(
    [property: JsonPropertyName("mimeType")] string MimeType,
    [property: JsonPropertyName("body")] GmailMessageBody? Body
);
