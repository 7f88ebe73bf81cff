/*
 * Records that System.Text.Json deserializes from organization API responses, with
 * JsonPropertyName mapping snake_case JSON keys to PascalCase properties. OrgSummary is reused
 * inside both the list response and the create response.
 */
using System.Text.Json.Serialization;

namespace Lanrera.Windows.Manager.Auth;

public sealed record OrgListResp(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("organizations")]
    List<OrgSummary> Organizations
);

/// <summary>
/// The property: target puts the attribute on the generated property; without it, the JSON names
/// would not bind.
/// </summary>
public sealed record OrgSummary(
    [property: JsonPropertyName("org_id")] string OrgId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("my_role")]
    string MyRole
)
{
    /// <summary>
    /// Not in the constructor, so a missing key leaves this null rather than empty.
    /// </summary>
    [JsonPropertyName("domains")]
    public List<string> Domains { get; init; }

    [JsonPropertyName("member_count")]
    public int MemberCount { get; init; }

    /// <summary>
    /// Kept as the raw JSON string; nothing here parses it into a date.
    /// </summary>
    [JsonPropertyName("owner_deletion_pending_until")]
    public string? OwnerDeletionPendingUntil { get; init; }

    [JsonPropertyName("ownership_transfer")]
    public OrgOwnershipTransfer? OwnershipTransfer { get; init; }
}

public sealed record OrgOwnershipTransfer(
    [property: JsonPropertyName("to_me")] bool ToMe,
    [property: JsonPropertyName("to_member_ref")]
    string ToMemberRef
);

public sealed record OrgActionResp(
    [property: JsonPropertyName("ok")] bool Ok
);

public sealed record OrgCreateResp(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("org")] OrgSummary Org
);

public sealed record OrgInviteResp(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("invite_id")] string InviteId,
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("invite_url")] string InviteUrl,
    [property: JsonPropertyName("email_sent")]
    bool EmailSent
);

public sealed record OrgAcceptResp(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("org_id")] string OrgId
);
