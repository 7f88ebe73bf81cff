/*
 * Defines immutable records that System.Text.Json fills from snake_case JSON keys via
 * JsonPropertyName, covering an organization invite, a list of shared addresses for an
 * organization, and the login credentials and mail server settings for one shared address.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

using Serilog;

namespace Lanrera.Windows.Manager.Auth;

public sealed record OrgInviteRow(
    [property: JsonPropertyName("invite_id")] string InviteId,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("role")] string Role);

public sealed record OrgSharedAddressesResp(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("org_id")] string OrgId,
    [property: JsonPropertyName("shared_addresses")] List<OrgSharedAddress> SharedAddresses);

public sealed record OrgSharedAddress(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("localpart")] string Localpart,
    [property: JsonPropertyName("domain")] string Domain,
    [property: JsonPropertyName("credential_change_pending")] bool? PasswordChangePending = null);

public sealed record OrgSharedAddressCreds(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("password")] string Password,
    [property: JsonPropertyName("imap_host")] string? ImapHost,
    [property: JsonPropertyName("imap_port")] int? ImapPort,
    [property: JsonPropertyName("smtp_host")] string? SmtpHost,
    [property: JsonPropertyName("smtp_port")] int? SmtpPort);
