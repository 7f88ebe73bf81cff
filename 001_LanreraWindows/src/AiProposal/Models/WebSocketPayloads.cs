/*
 * Immutable records that System.Text.Json binds to WebSocket event payloads. The property-targeted
 * attributes map the camelCase JSON keys onto the positional parameters.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanrera.Windows.AiProposal.Models;

/// <summary>
/// Typed payload for the <c>email.new</c> WebSocket event.
/// </summary>
public sealed record EmailNewPayload(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("accountEmail")] string AccountEmail,
    [property: JsonPropertyName("folderRole")] string FolderRole,
    [property: JsonPropertyName("uid")] long Uid);

/// <summary>
/// Changes is typed object, so System.Text.Json delivers its content as a JsonElement rather than
/// as a typed model.
/// </summary>
public sealed record EmailUpdatePayload(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("accountEmail")] string AccountEmail,
    [property: JsonPropertyName("changes")] object? Changes);

/// <summary>
/// A delete carries only the message id and its account.
/// </summary>
public sealed record EmailDeletePayload(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("accountEmail")] string AccountEmail);

/// <summary>
/// ChangeKind stays a free string, so no fixed set of kinds is enforced here.
/// </summary>
public sealed record FolderChangePayload(
    [property: JsonPropertyName("accountEmail")] string AccountEmail,
    [property: JsonPropertyName("folderRole")] string FolderRole,
    [property: JsonPropertyName("changeKind")] string ChangeKind);

/// <summary>
/// ExpiresAt must be a date string that System.Text.Json can parse as DateTimeOffset, such as an
/// ISO 8601 value with an offset.
/// </summary>
public sealed record SessionUpdatePayload(
    [property: JsonPropertyName("accountEmail")] string AccountEmail,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt);
