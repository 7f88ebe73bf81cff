/*
 * Contracts for email logic: looking up info and resolving original emails against an
 * EmailDbContext, sending through a mail transport, looking up sent mail, and keeping stream
 * membership as lists of member ids keyed by a root id. Both IStreamMembershipStore and
 * IStreamService offer synchronous and asynchronous forms of loading and saving members.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.Data;
using Lanrera.Windows.Models;

namespace Lanrera.Windows.EmailLogic;

public interface IInfoProviding
{
    EmailInfo Info(string rootId, EmailDbContext context);
}

public interface IMailTransport
{
    string Identifier { get; }

    Task<MailTransportResult> SendAsync(MailSendRequest request, CancellationToken ct = default);

    /// <summary>
    /// Classifies an error as permanent or not for this particular transport.
    /// </summary>
    bool IsPermanent(Exception error);
}

public interface IOriginalEmailResolver
{
    string ResolveId(string token);

    EmailEntity ResolveOriginal(string token, EmailDbContext context);
}

public interface IRelatedEmailService
{
    Task<IReadOnlyList<string>> InitialMemberIdsAsync(string rootId, EmailDbContext context);
}

public interface ISentLookupService
{
    Task<SentLookupResult> LookupAsync(string account, string clientId, DateTime? since = null, CancellationToken ct = default);
}

public interface IStreamMembershipStore
{
    IReadOnlyList<string> Load(string rootId);

    void Save(string rootId, IReadOnlyList<string> members);

    IReadOnlyList<string> AllRootIds();

    IReadOnlyList<string> AllMemberIds();

    Task<IReadOnlyList<string>> LoadAsync(string rootId);

    Task SaveAsync(string rootId, IReadOnlyList<string> members);
}

public interface IStreamService
{
    IReadOnlyList<string> LoadMembers(string rootId);

    /// <summary>
    /// The arguments come as members and then rootId, which is the reverse of
    /// IStreamMembershipStore.Save.
    /// </summary>
    void SaveMembers(IReadOnlyList<string> members, string rootId);

    /// <summary>
    /// The origin tags the merged ids with a StreamMembershipFile.MemberOrigin value.
    /// </summary>
    void MergeMembers(IEnumerable<string> ids, string rootId, StreamMembershipFile.MemberOrigin origin);

    Task<IReadOnlyList<string>> SeedMembersAsync(string rootId);

    EmailInfo Info(string rootId);

    IReadOnlyList<string> Add(string memberId, string rootId);

    void MarkRead(string emailId);

    /// <summary>
    /// Unlike SeedMembersAsync, this also takes the account email.
    /// </summary>
    Task<IReadOnlyList<string>> EnsureSeededMembersAsync(string rootId, string accountEmail);

    Task<IReadOnlyList<string>> LoadMembersAsync(string rootId);

    Task SaveMembersAsync(IReadOnlyList<string> members, string rootId);
}
