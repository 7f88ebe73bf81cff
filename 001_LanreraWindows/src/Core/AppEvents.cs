/*
 * Declares immutable event records derived from AppEvent, each carrying only the values listed in
 * its positional parameters; as records, they compare by those values.
 */
using System.Collections.Generic;

namespace Lanrera.Windows.Core;

/// <summary>
/// Tells the UI whether the given account is allowed to log in to its mailbox.
/// </summary>
public sealed record MailboxLoginExplained(string AccountEmail, bool LoginAllowed) : AppEvent;

public sealed record AccountSecurityNotice(string Kind) : AppEvent;
public sealed record EmailLinkFailed(
    string Reason,
    string TargetEmail,
    string ActualEmail) : AppEvent;

public sealed record UnsupportedEmailDomain(string Email) : AppEvent;

public sealed record OrgInviteAccepted(string OrgId) : AppEvent;

/// <summary>
/// With no parameters, every OrgInviteDeclined instance equals every other one.
/// </summary>
public sealed record OrgInviteDeclined : AppEvent;

/// <summary>
/// A plain SessionExpired() call leaves FullReset false.
/// </summary>
public sealed record SessionExpired(bool FullReset = false) : AppEvent;

public sealed record SessionValidationDeferred : AppEvent;

public sealed record ServerUnavailable(int StatusCode) : AppEvent;

public sealed record AccountCheckPending(bool Pending) : AppEvent;

public sealed record AllMailNotInImap(string AccountEmail) : AppEvent;

/// <summary>
/// Record equality compares these two list references, not their contents, so two events with equal
/// but separate lists are unequal.
/// </summary>
public sealed record MailOpsUnreflected(
    string User,
    IReadOnlyList<string> EmailIds,
    IReadOnlyList<string> OpTypes) : AppEvent;

public sealed record AccountDeletionStarted : AppEvent;

public sealed record AccountDeletionFailed : AppEvent;
