/*
 * Records that System.Text.Json binds to the snake_case replies of a mail provisioning service,
 * covering domain registration, domain verification and mailbox creation. DnsRecord is one DNS
 * entry with a type, host, value, optional priority and purpose. Lists of DnsRecord come back in
 * the register and verify replies. The domain and account id fields go through
 * StringOrNumberConverter into string properties.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Lanrera.Windows.Manager.Auth
{
    /// <summary>
    /// Priority is nullable, so an entry whose priority is missing or null binds as null instead of
    /// 0.
    /// </summary>
    public sealed record DnsRecord(
        [property: JsonPropertyName("type")] string Type,
        [property: JsonPropertyName("host")] string Host,
        [property: JsonPropertyName("value")] string Value,
        [property: JsonPropertyName("priority")] int? Priority,
        [property: JsonPropertyName("purpose")] string Purpose);

    public sealed record DomainRegisterResp(
        [property: JsonPropertyName("ok")] bool Ok,
        [property: JsonPropertyName("domain")] string Domain,
        [property: JsonPropertyName("domain_id"), JsonConverter(typeof(StringOrNumberConverter))] string DomainId,
        [property: JsonPropertyName("managed")] bool Managed,
        [property: JsonPropertyName("verified")] bool Verified,
        [property: JsonPropertyName("dns_records")] List<DnsRecord> DnsRecords);

    /// <summary>
    /// DnsRecords defaults to null, so a verify reply with no dns_records key still deserializes.
    /// Readers must null-check it before use.
    /// </summary>
    public sealed record DomainVerifyResp(
        [property: JsonPropertyName("ok")] bool Ok,
        [property: JsonPropertyName("domain")] string Domain,
        [property: JsonPropertyName("verified")] bool Verified,
        [property: JsonPropertyName("checks")] Dictionary<string, bool> Checks,
        [property: JsonPropertyName("message")] string Message,
        [property: JsonPropertyName("dns_records")] List<DnsRecord>? DnsRecords = null);

    /// <summary>
    /// The ports and the DkimRemoved count are nullable. A missing value stays null rather than
    /// becoming 0, so callers can tell it was not sent.
    /// </summary>
    public sealed record MailboxCreateResp(
        [property: JsonPropertyName("ok")] bool Ok,
        [property: JsonPropertyName("email")] string Email,
        [property: JsonPropertyName("account_id"), JsonConverter(typeof(StringOrNumberConverter))] string AccountId,
        [property: JsonPropertyName("password")] string Password,
        [property: JsonPropertyName("dkim_removed")] int? DkimRemoved,
        [property: JsonPropertyName("imap_host")] string ImapHost,
        [property: JsonPropertyName("imap_port")] int? ImapPort,
        [property: JsonPropertyName("smtp_host")] string SmtpHost,
        [property: JsonPropertyName("smtp_port")] int? SmtpPort);
}
