/*
 * Builds an EmailInfo summary for a requested stream root from the EmailDbContext. Info normalizes
 * the id, then LocateEmail resolves it to one root row with its Body loaded, and
 * GatherStreamEmails collects the stream's messages around that root. Info derives the
 * participants, latest timestamp, subject preview and body presence from those rows. Every query
 * runs with AsNoTracking, so the context does not track the returned entities. A root that cannot
 * be located yields a zero-count result.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.Data;
using Lanrera.Windows.Models;

namespace Lanrera.Windows.EmailLogic;

/// <summary>
/// Thread metadata for one target thread root: how many messages the stream holds,
/// its most-recent timestamp, who is represented in it, and a subject preview.
/// </summary>
/// <param name="RootId">Normalized stream root id the caller asked about, echoed back.</param>
/// <param name="MembersCount">Number of messages in the resolved stream, or 0 when the root is not found.</param>
/// <param name="LastActivity">Most-recent <c>Email.Timestamp</c> in the stream, or null when absent.</param>
/// <param name="Participants">Distinct participant addresses/names, ordinally sorted.</param>
/// <param name="SubjectPreview">Root message body subject, else root message subject.</param>
/// <param name="HasOriginal">
/// True when the root message carries an HTML, plain or raw body representation.
/// </param>
public sealed record EmailInfo(
    string RootId,
    int MembersCount,
    DateTime? LastActivity,
    IReadOnlyList<string> Participants,
    string SubjectPreview,
    bool HasOriginal);

public sealed class EmailInfoProvider : IInfoProviding
{
    public EmailInfo Info(string rootId, EmailDbContext context)
    {
        var normalizedId = StreamId.Normalize(rootId);

        var root = LocateEmail(normalizedId, context);
        // No matching row produces an empty result that still echoes the normalized id, and this
        // includes any key beginning with "drft-".
        if (root is null)
        {
            return new EmailInfo(
                RootId: normalizedId,
                MembersCount: 0,
                LastActivity: null,
                Participants: Array.Empty<string>(),
                SubjectPreview: null,
                HasOriginal: false);
        }

        var members = GatherStreamEmails(root, normalizedId, context);

        // Each member contributes its trimmed Email, else its trimmed Sender, else nothing.
        // Duplicates collapse and the list sorts, both ordinally, so " a@x" and "a@x" become one
        // entry and "B" sorts before "a".
        var participants = members
            .Select(email =>
            {
                var address = email.Email?.Trim();
                if (!string.IsNullOrEmpty(address))
                {
                    return address;
                }

                var sender = email.Sender?.Trim();
                if (!string.IsNullOrEmpty(sender))
                {
                    return sender;
                }

                return null;
            })
            .Where(p => p != null)
            .Select(p => p!)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(p => p, StringComparer.Ordinal)
            .ToList();

        // members always holds at least the root, so Max always has input here.
        var lastActivity = members.Max(e => e.Timestamp);
        var subjectPreview = root.Body?.Subject ?? root.Subject;
        var hasOriginal = !string.IsNullOrEmpty(root.Body?.ImapHtmlBody)
            || !string.IsNullOrEmpty(root.Body?.ImapPlainBody)
            || root.Body?.Content is { Length: > 0 };

        return new EmailInfo(
            RootId: normalizedId,
            MembersCount: members.Count,
            LastActivity: lastActivity,
            Participants: participants,
            SubjectPreview: subjectPreview,
            HasOriginal: hasOriginal);
    }

    private static EmailEntity LocateEmail(string normalizedId, EmailDbContext context)
    {
        var key = normalizedId.Trim();
        if (key.StartsWith("drft-", StringComparison.Ordinal))
        {
            return null;
        }

        // Lookups run in the order Id, AnchorURI, RfcMessageID, and the first hit wins. Body is
        // included so Info can read the subject and body fields from the root.
        var byId = context.Emails
            .AsNoTracking()
            .Include(e => e.Body)
            .FirstOrDefault(e => e.Id == key);
        if (byId != null)
        {
            return byId;
        }

        var byAnchor = context.Emails
            .AsNoTracking()
            .Include(e => e.Body)
            .FirstOrDefault(e => e.AnchorURI == key);
        if (byAnchor != null)
        {
            return byAnchor;
        }

        return context.Emails
            .AsNoTracking()
            .Include(e => e.Body)
            .FirstOrDefault(e => e.RfcMessageID == key);
    }

    private static List<EmailEntity> GatherStreamEmails(EmailEntity root, string normalizedRootId, EmailDbContext context)
    {
        var members = new List<EmailEntity>();

        var threadId = root.ThreadID;
        // A ThreadID of 0 skips the thread query. Otherwise, rows sharing the thread are gathered,
        // narrowed to the root's AccountEmail when it is set, and ordered by Timestamp.
        if (threadId != 0)
        {
            var threadQuery = context.Emails
                .AsNoTracking()
                .Where(e => e.ThreadID == threadId);
            var account = root.AccountEmail;
            if (!string.IsNullOrEmpty(account))
            {
                threadQuery = threadQuery.Where(e => e.AccountEmail == account);
            }

            members = threadQuery.OrderBy(e => e.Timestamp).ToList();
        }

        // When the thread step gave nothing, the normalized id is matched against Id or
        // RfcMessageID. A root that was found only through AnchorURI is then supplied by the next
        // step.
        if (members.Count == 0)
        {
            members = context.Emails
                .AsNoTracking()
                .Where(e => e.Id == normalizedRootId || e.RfcMessageID == normalizedRootId)
                .OrderBy(e => e.Timestamp)
                .ToList();
        }

        // The root is appended at the end when absent, so it can sit outside Timestamp order.
        if (!members.Any(e => e.Id == root.Id))
        {
            members.Add(root);
        }

        // Rows are deduplicated by Id, keeping the first occurrence and the existing order.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<EmailEntity>();
        foreach (var email in members)
        {
            if (seen.Add(email.Id))
            {
                result.Add(email);
            }
        }

        return result;
    }
}
