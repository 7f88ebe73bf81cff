/*
 * Bundles outbound and inbound MultiRecipientMail lists with ContactComm entries into one
 * immutable result.
 */
namespace Lanrera.Windows.Insights;

public sealed record RelationshipResult(
    IReadOnlyList<MultiRecipientMail> Outbound,
    IReadOnlyList<MultiRecipientMail> Inbound,
    IReadOnlyList<ContactComm> ContactComm) { }
