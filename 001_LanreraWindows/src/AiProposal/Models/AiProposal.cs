/*
 * Defines the JSON shapes for an AI proposal tied to an email and for the feedback sent back about
 * it. The JsonPropertyName attributes fix the camelCase wire keys. When a payload omits a field,
 * the initializers supply empty strings, kind "reply", status "pending" and the current UTC time.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanrera.Windows.AiProposal.Models;

public sealed record AiProposal
{
    [JsonPropertyName("id")] public string Id { get; init; } = string.Empty;
    [JsonPropertyName("emailId")] public string EmailId { get; init; } = string.Empty;
    [JsonPropertyName("accountEmail")] public string AccountEmail { get; init; } = string.Empty;
    [JsonPropertyName("kind")] public string Kind { get; init; } = "reply";
    /// <summary>
    /// The action is carried as a string. It has no initializer, so it stays null when absent.
    /// </summary>
    [JsonPropertyName("action")] public string ActionJson { get; init; }
    [JsonPropertyName("status")] public string Status { get; init; } = "pending";
    [JsonPropertyName("summary")] public string Summary { get; init; }
    /// <summary>
    /// The default is taken when the object is constructed, so a payload without createdAt gets the
    /// decode time.
    /// </summary>
    [JsonPropertyName("createdAt")] public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// The property: target puts each JSON name on the generated property rather than on the
/// constructor parameter.
/// </summary>
public sealed record ProposalFeedback(
    [property: JsonPropertyName("proposalId")] string ProposalId,
    [property: JsonPropertyName("verdict")] string Verdict,
    [property: JsonPropertyName("edit")] string Edit,
    [property: JsonPropertyName("accountEmail")] string AccountEmail);
