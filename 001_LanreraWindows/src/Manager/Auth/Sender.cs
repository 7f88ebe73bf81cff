/*
 * Defines the shapes that System.Text.Json reads from org-related responses: an org's members and
 * domains, its domain list, pending invites, and all invites. Each positional record uses the
 * property: attribute target so the snake_case JSON name is attached to the generated property,
 * which lets deserialization match JSON keys to constructor parameters. List fields nest further
 * records, as in OrgMembersResp holding OrgMember rows.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Lanrera.Windows.Manager.Auth;

/// <summary>Response listing an org's members and domains.</summary>
public sealed record OrgMembersResp(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("org_id")] string OrgId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("domains")] List<string> Domains,
    [property: JsonPropertyName("members")] List<OrgMember> Members);

/// <summary>A member of an org.</summary>
public sealed record OrgMember(
    [property: JsonPropertyName("member_ref")] string MemberRef,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("org_email")] string OrgEmail)
{
    /// <summary>
    /// IsMe is an init property in the body, not a constructor parameter. The serializer sets it
    /// after construction when "is_me" is present, and otherwise it keeps the bool default of
    /// false. A member row can therefore be built with only the four positional values.
    /// </summary>
    [JsonPropertyName("is_me")]
    public bool IsMe { get; init; }
}

/// <summary>Response listing the domains of an org.</summary>
public sealed record OrgDomainsResp(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("org_id")] string OrgId,
    [property: JsonPropertyName("domains")] List<OrgDomain> Domains);

/// <summary>A domain in the org's domain list.</summary>
public sealed record OrgDomain(
    [property: JsonPropertyName("domain")] string Domain,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("managed")] bool Managed,
    [property: JsonPropertyName("hosted")] bool Hosted);

/// <summary>Response listing pending invites.</summary>
public sealed record OrgPendingResp(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("invites")] List<OrgPendingInvite> Invites);

/// <summary>A pending invite.</summary>
public sealed record OrgPendingInvite(
    [property: JsonPropertyName("invite_id")] string InviteId,
    [property: JsonPropertyName("org_id")] string OrgId,
    [property: JsonPropertyName("org_name")] string OrgName,
    [property: JsonPropertyName("role")] string Role);

/// <summary>Shape of the all invites response.</summary>
public sealed record OrgInvitesResp(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("org_id")] string OrgId,
    [property: JsonPropertyName("invites")] List<OrgInviteRow> Invites);
