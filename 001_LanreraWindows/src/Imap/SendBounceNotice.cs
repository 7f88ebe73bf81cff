using System;
using System.Collections.Generic;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

using Lanrera.Windows.Models;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Imap;

/// <summary>Outbound bounce notice — the outgoing counterpart of
/// <see cref="MailArrivalAlarmService"/>'s reply-arrival raise. One accepted
/// `SendMailAsync` arms a 7-day watch; when a candidate mail that looks like a
/// DSN then lands in the cache, a notification is raised.
///
/// Matching is by timing and content: an unread daemon-authored mail received
/// at or after the accepted send (minus clock skew) raises the notice; mail
/// received before that instant stays unresolved. Self-authored mail never
/// raises.</summary>
public sealed class SendBounceNotice {
    public static readonly SendBounceNotice Shared = new();

    /// <summary>How long after an accepted send a DSN is still attributed
    /// to it.</summary>
    internal static readonly TimeSpan WatchWindow = TimeSpan.FromDays(7);

    /// <summary>Provider receipt times can run ahead of this client's `Utc.Now`
    /// (the same skew the arrival alarm tolerates) — a DSN stamped up to this
    /// far before the accepted-send instant is still "after" it.</summary>
    internal static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5);

    /// <summary>Fan-out floor, per account. A bounce fan-out lands several DSNs
    /// in one sync (one per undeliverable recipient) and they all match the
    /// watch; without this they'd raise several identical alarms. The watch is
    /// left intact so late-arriving DSNs stay quiet too.</summary>
    internal static readonly TimeSpan AlarmGap = TimeSpan.FromSeconds(60);

    // Subject keywords checked (lowercase) for postmaster / microsoftexchange senders.
    private static readonly string[] FailureWords = [
        "undeliverable", "undelivered", "delivery", "failure",
        "returned", "배달", "전달", "반송"];

    // Mailbox local-parts that mean "the MTA wrote to you by name" — the
    // daemon-authored half of the signal. An OOF or a customer reply doesn't
    // also carry "mailer-daemon", so FROM is decisive on its own.
    private static readonly HashSet<string> DaemonLocalParts = new(StringComparer.Ordinal) {
        "mailer-daemon", "mailer_daemon", "mail-daemon", "maildaemon",
    };
    private static readonly HashSet<string> DaemonNames = new(StringComparer.Ordinal) {
        "mail delivery subsystem", "mail delivery system", "mailer-daemon",
    };

    private readonly object _gate = new();
    private readonly Dictionary<string, DateTime> _lastAccepted = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTime> _lastAlarm = new(StringComparer.Ordinal);

    /// <summary>Test seams: replace the explicit body fetch and the loud
    /// surface (production binds the AppServices store + bell).</summary>
    internal Func<string, string, System.Threading.Tasks.Task<EmailEntity?>>? FetchForTests {
        get; set;
    }
    internal Action? ShowForTests {
        get; set;
    }

    private SendBounceNotice() {
    }

    /// <summary>One accepted send arms the watch. Refreshed on every send.</summary>
    public void NoteAccepted(string account) {
        var key = Key(account);
        if (key.Length == 0) {
            return;
        }
        lock (_gate) {
            _lastAccepted[key] = DateTime.UtcNow;
        }
    }

    internal void Forget(string account) {
        var key = Key(account);
        lock (_gate) {
            _lastAccepted.Remove(key);
            _lastAlarm.Remove(key);
        }
    }

    private DateTime? LastAccepted(string account, DateTime now) {
        lock (_gate) {
            // An entry older than WatchWindow is treated as disarmed but not removed.
            return _lastAccepted.TryGetValue(Key(account), out var at)
                && now - at <= WatchWindow
                    ? at
                    : null;
        }
    }

    /// <summary>Sync-change path — one candidate mail id; judged in the
    /// background only while a watch is armed.</summary>
    public void Consider(string account, string emailId) {
        if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(emailId)) {
            return;
        }
        // Watch expiry is checked before any fetch, so no database work happens without an armed
        // watch.
        if (LastAccepted(account, DateTime.UtcNow) is not DateTime accepted) {
            return;
        }
        // Fire and forget: ConsiderAsync catches all exceptions itself, so nothing escapes to an
        // unobserved task.
        _ = ConsiderAsync(account, emailId, accepted);
    }

    /// <summary>Bounded test seam: decisions run to completion without the loop.</summary>
    internal async System.Threading.Tasks.Task ConsiderAsync(string account, string emailId, DateTime lastAcceptedUtc) {
        try {
            var row = await FetchAsync(account, emailId).ConfigureAwait(false);
            // The cheap sender and subject check runs before Decide so most ordinary mail is
            // rejected without further rules.
            if (row is null || !LooksLikeBounce(row.Email, row.Sender, row.Subject)) {
                return;
            }
            var reason = Decide(row, lastAcceptedUtc);
            if (reason is not null) {
                Serilog.Log.Information("[Bounce] 반송 안내 알림 건너뜀 reason={Reason} account={Account} mail={Mail}", reason, LogPrivacy.MaskEmails(account), LogPrivacy.MailTag(emailId));
                return;
            }
            // Claim the floor only once the DSN is known to stand — a skipped
            // candidate must not mute the next real notice.
            if (!TryClaimAlarm(account, DateTime.UtcNow)) {
                Serilog.Log.Information("[Bounce] 반송 안내 알림 묶임 reason=alarm_gap account={Account} mail={Mail}", LogPrivacy.MaskEmails(account), LogPrivacy.MailTag(emailId));
                return;
            }
            Show();
            Serilog.Log.Warning("[Bounce] 보낸 메일의 반송 안내 도착 → 알림 account={Account} mail={Mail}", LogPrivacy.MaskEmails(account), LogPrivacy.MailTag(emailId));
        } catch (Exception e) {
            Serilog.Log.Warning("[Bounce] 반송 안내 판정 실패 — 알림 생략 code={Code} mail={Mail}", e.GetType().Name, LogPrivacy.MailTag(emailId));
        }
    }

    private async System.Threading.Tasks.Task<EmailEntity?> FetchAsync(string account, string emailId) {
        if (FetchForTests is { } forTests) {
            return await forTests(account, emailId).ConfigureAwait(false);
        }
        // With no service provider or persistence registered the candidate is dropped silently as
        // not a bounce.
        if (AppServices.Provider?.GetService<Core.PersistenceController>() is not { } persistence) {
            return null;
        }
        await using var ctx = persistence.OpenStoreFor(account).Create();
        // No tracking because the row is read once and the context is disposed right after.
        return await ctx.Emails.AsNoTracking().FirstOrDefaultAsync(e => e.Id == emailId).ConfigureAwait(false);
    }

    /// <summary>One bell per gap per account; the watch stays armed so a later
    /// DSN of the same fan-out is silent, not lost.</summary>
    private bool TryClaimAlarm(string account, DateTime now) {
        var key = Key(account);
        lock (_gate) {
            // Example: an alarm at 10:00:00 blocks the next until 10:01:00 for the same account
            // key.
            if (_lastAlarm.TryGetValue(key, out var last) && now - last < AlarmGap) {
                return false;
            }
            // Only the alarm time is recorded; _lastAccepted is left as is so the watch stays
            // armed.
            _lastAlarm[key] = now;
            return true;
        }
    }

    private void Show() {
        if (ShowForTests is { } forTests) {
            forTests();
            return;
        }
        Views.Workflow.Alarm.WorkflowAlarmCenter.Shared.Show(
            Insights.InsightLocalizer.L("wf.alarm.sendBounced.title"),
            Insights.InsightLocalizer.L("wf.alarm.sendBounced.body"),
            "exclamationmark.triangle.fill",
            WorkflowEngine.Models.AlarmGroup.Mail,
            null,
            "wf.alarm.sendBounced.title",
            null,
            "wf.alarm.sendBounced.body",
            null,
            null,
            null);
    }

    /// <summary>"Looks like a DSN" — deliberately broad: FROM is the daemon
    /// local-part or display name, or the sender is postmaster /
    /// microsoftexchange and the subject carries a failure keyword. Only ever a
    /// pre-filter — <see cref="Decide"/> still demands an unread mail received
    /// at or after our own send.</summary>
    internal static bool LooksLikeBounce(string? address, string? displayName, string? subject) {
        var local = (address ?? string.Empty).Trim().ToLowerInvariant();
        var at = local.IndexOf('@');
        // An address that starts with '@' or lacks one is treated whole as the local part.
        var localPart = at > 0 ? local[..at] : local;
        if (DaemonLocalParts.Contains(localPart)) {
            return true;
        }
        if (DaemonNames.Contains((displayName ?? string.Empty).Trim().ToLowerInvariant())) {
            return true;
        }
        // Postmaster must match exactly, while microsoftexchange is a prefix match on the local
        // part.
        if (localPart != "postmaster" && !localPart.StartsWith("microsoftexchange", StringComparison.Ordinal)) {
            return false;
        }
        // Keywords are matched as substrings, so "delivery" also hits subjects such as successful
        // delivery reports.
        var whole = (subject ?? string.Empty).ToLowerInvariant();
        foreach (var keyword in FailureWords) {
            if (whole.Contains(keyword, StringComparison.Ordinal)) {
                return true;
            }
        }
        return false;
    }

    /// <summary>Null = raise; otherwise the skip reason (log vocabulary).
    /// After an unseen stretch the cache can hold a failure weeks old; an
    /// unread DSN from before the send must not announce a fresh failure.</summary>
    internal static string? Decide(EmailEntity row, DateTime lastAcceptedUtc) {
        // Checks run in this order, so the logged reason is the first rule that fails.
        if (MailArrivalAlarmService.IsSelfAuthored(row)) {
            return "self_authored";
        }
        if (GraphFolderRole.IsTrashOrSpam(row.FolderRole)) {
            return "trash_or_spam";
        }
        if (row.IsRead) {
            return "already_read";
        }
        if (row.Timestamp is not DateTime rawReceived) {
            return "no_timestamp";
        }
        // Unspecified timestamps are taken as already UTC; local ones are converted.
        var received = rawReceived.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(rawReceived, DateTimeKind.Utc)
            : rawReceived.ToUniversalTime();
        // Example: send accepted at 12:00 UTC still counts a DSN received 11:56, but 11:54 is
        // before_send.
        if (received < lastAcceptedUtc - ClockSkew) {
            return "before_send";
        }
        return null;
    }

    /// <summary>
    /// Account keys ignore case and surrounding space; null and blank map to an empty key, which
    /// NoteAccepted refuses to arm.
    /// </summary>
    private static string Key(string account) => (account ?? string.Empty).Trim().ToLowerInvariant();
}
