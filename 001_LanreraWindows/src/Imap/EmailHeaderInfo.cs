/*
 * Builds a flat, JSON-serializable snapshot of one email's addressing, threading, mailing-list and
 * delivery headers. It can start from a MailKit IMessageSummary (envelope plus fetched headers) or
 * from a full MimeKit MimeMessage. Both factories fill the same init-only properties, and their
 * address lists keep only MailboxAddress entries, so group addresses are dropped. The derived
 * sender, reply and recipient properties are JsonIgnore, so only the raw fields are serialized.
 */
using System.Text.Json.Serialization;
using MailKit;
using MimeKit;

namespace Lanrera.Windows.Imap;

public sealed class EmailHeaderInfo
{
    public sealed record Address(string? DisplayName, string Mailbox)
    {
        public static Address From(MailboxAddress m) => new(m.Name, m.Address);

        /// <summary>
        /// OfType drops group entries rather than expanding their members; an empty input yields an
        /// empty list.
        /// </summary>
        public static IList<Address> From(IEnumerable<InternetAddress> addrs) =>
            addrs.OfType<MailboxAddress>().Select(From).ToList();

        public string DisplayString =>
            string.IsNullOrEmpty(DisplayName) ? Mailbox : $"{DisplayName} <{Mailbox}>";
    }

    [JsonPropertyName("from")] public Address? From    { get; init; }
    [JsonPropertyName("sender")] public Address? Sender  { get; init; }
    /// <summary>
    /// Collections start as empty lists, so they stay non-null when a factory or deserializer never
    /// assigns them.
    /// </summary>
    [JsonPropertyName("to")] public IList<Address> To {get; init; }  = new List<Address>();
    [JsonPropertyName("cc")] public IList<Address> Cc {get; init; } = new List<Address>();
    [JsonPropertyName("bcc")] public IList<Address> Bcc {get; init; } = new List<Address>();
    [JsonPropertyName("reply_to")] public IList<Address> ReplyTo {get; init; } = new List<Address>();

    [JsonPropertyName("subject")] public string? Subject    { get; init; }
    [JsonPropertyName("date")] public DateTimeOffset? Date { get; init; }

    [JsonPropertyName("message_id")] public string? MessageId   { get; init; }
    [JsonPropertyName("in_reply_to")] public string? InReplyTo   { get; init; }
    [JsonPropertyName("references")] public IList<string> References { get; init; } = new List<string>();

    [JsonPropertyName("list_id")] public string? ListId      { get; init; }
    [JsonPropertyName("list_unsubscribe")] public string? ListUnsubscribe      { get; init; }
    [JsonPropertyName("list_unsubscribe_post")] public string? ListUnsubscribePost      { get; init; }
    [JsonPropertyName("priority")] public int? Priority       { get; init; }
    [JsonPropertyName("content_type")] public string? ContentType   { get; init; }
    [JsonPropertyName("content_disposition")] public string? ContentDisposition { get; init; }

    [JsonPropertyName("delivered_to")] public string? DeliveredTo     { get; init; }
    [JsonPropertyName("return_path")] public string? ReturnPath      { get; init; }
    [JsonPropertyName("x_original_sender")] public string? XOriginalSender { get; init; }
    [JsonPropertyName("lanrera_client_id")] public string? LanreraClientId     { get; init; }

    [JsonIgnore]
    public string? PrimarySenderMailbox => From?.Mailbox ?? Sender?.Mailbox;

    [JsonIgnore]
    public string? PrimarySenderName => From?.DisplayName ?? Sender?.DisplayName;

    [JsonIgnore]
    public string? ReplyAddress => ReplyTo.FirstOrDefault()?.Mailbox ?? From?.Mailbox;

    [JsonIgnore]
    public IReadOnlyList<Address> AllRecipients =>
        [.. To, .. Cc, .. Bcc];

    [JsonIgnore]
    public IReadOnlyList<string> AllRecipientMailboxes =>
        AllRecipients.Select(a => a.Mailbox).ToList();

    public static EmailHeaderInfo FromSummary(IMessageSummary summary)
    {
        var env     = summary.Envelope;
        var headers = summary.Headers;

        // Runs on every call, before the result is built, and may pass a null message id or a null
        // header value.
        SenderAuthResults.Note(env?.MessageId, headers?["Authentication-Results"]);

        // A missing envelope or header set leaves scalars null and lists empty. A raw References
        // header, split on spaces, wins over summary.References. For From and Sender only the
        // first mailbox is kept, and X-Priority is preferred over Priority.
        return new EmailHeaderInfo
        {
            From    = env?.From?   .OfType<MailboxAddress>().Select(Address.From).FirstOrDefault(),
            Sender  = env?.Sender?  .OfType<MailboxAddress>().Select(Address.From).FirstOrDefault(),
            To      = Address.From(env?.To      ?? new InternetAddressList()),
            Cc      = Address.From(env?.Cc      ?? new InternetAddressList()),
            Bcc     = Address.From(env?.Bcc     ?? new InternetAddressList()),
            ReplyTo = Address.From(env?.ReplyTo ?? new InternetAddressList()),

            Subject   = env?.Subject,
            Date      = env?.Date,
            MessageId = env?.MessageId,
            InReplyTo = env?.InReplyTo,
            References = headers?[HeaderId.References] is { } refs
                ? refs.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList()
                : summary.References?.ToList() ?? new List<string>(),

            ListId              = headers?["List-Id"],
            ListUnsubscribe     = headers?["List-Unsubscribe"],
            ListUnsubscribePost = headers?["List-Unsubscribe-Post"],
            Priority            = TryParsePriority(headers?["X-Priority"] ?? headers?["Priority"]),
            ContentType         = headers?["Content-Type"],
            ContentDisposition  = headers?["Content-Disposition"],

            DeliveredTo     = headers?["Delivered-To"],
            ReturnPath      = headers?["Return-Path"],
            XOriginalSender = headers?["X-Original-Sender"],
            LanreraClientId    = headers?["X-Lanrera-Client-ID"],
        };
    }

    /// <summary>
    /// Unlike the summary path, Sender is a single address here, and References comes from the
    /// parsed list rather than a space split.
    /// </summary>
    public static EmailHeaderInfo FromMessage(MimeMessage msg) => new()
    {
        From    = msg.From?   .OfType<MailboxAddress>().Select(Address.From).FirstOrDefault(),
        Sender  = msg.Sender != null ? Address.From(msg.Sender) : null,
        To      = Address.From(msg.To),
        Cc      = Address.From(msg.Cc),
        Bcc     = Address.From(msg.Bcc),
        ReplyTo = Address.From(msg.ReplyTo),

        Subject   = msg.Subject,
        Date      = msg.Date,
        MessageId = msg.MessageId,
        InReplyTo = msg.InReplyTo,
        References = msg.References?.Select(r => r).ToList() ?? new List<string>(),

        ListId              = msg.Headers["List-Id"],
        ListUnsubscribe     = msg.Headers["List-Unsubscribe"],
        ListUnsubscribePost = msg.Headers["List-Unsubscribe-Post"],
        Priority            = TryParsePriority(msg.Headers["X-Priority"] ?? msg.Headers["Priority"]),
        ContentType         = msg.Headers["Content-Type"],
        ContentDisposition  = msg.Headers["Content-Disposition"],

        DeliveredTo     = msg.Headers["Delivered-To"],
        ReturnPath      = msg.Headers["Return-Path"],
        XOriginalSender = msg.Headers["X-Original-Sender"],
        LanreraClientId    = msg.Headers["X-Lanrera-Client-ID"],
    };

    /// <summary>
    /// Only the first space- or tab-separated token is parsed. "1 (Highest)" gives 1, while "High"
    /// gives null. " 3" also gives null, because its first token is empty.
    /// </summary>
    private static int? TryParsePriority(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;

        var first = raw.Split(' ', '\t')[0];
        return int.TryParse(first, out var n) ? n : null;
    }
}
