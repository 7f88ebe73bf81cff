/*
 * Immutable record of one mail, holding its account, sender, timestamp and separate To, Cc and Bcc
 * recipient lists.
 */
namespace Lanrera.Windows.Insights;

public sealed record MultiRecipientMail(
    string AccountEmail,
    string Subject,
    string SenderName,
    string SenderEmail,
    IReadOnlyList<RecipientAddr> ToRecipients,
    IReadOnlyList<RecipientAddr> CcRecipients,
    IReadOnlyList<RecipientAddr> BccRecipients,
    DateTime Timestamp) { }
