/*
 * Tests the mail store as the host wires it, each test on a fresh SQLite store in its own
 * temporary directory. The constructor builds one chain: a context factory over the store path, a
 * PersistenceController over that factory, and an EmailRepository over the controller. Tests seed
 * rows through the controller's context, then read them back through the repository or the
 * UIDVALIDITY guard. xUnit makes a new instance for every test, so rows never cross tests; Dispose
 * closes the stores, then the container, then deletes the directory.
 */
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using Lanrera.Windows.Models;
using Lanrera.Windows.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Lanrera.Tests;

/// <summary>The mail store as the host wires it: PersistenceController opens (and migrates) the account's SQLite file, the repository reads it.</summary>
public sealed class MailStoreTests : IDisposable
{
    private const string Account = "me@example.com";
    /// <summary>
    /// A GUID per instance keeps separate tests and runs from sharing one store file.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "lanrera-p1-" + Guid.NewGuid().ToString("N"));
    private readonly ServiceProvider _services;
    private readonly PersistenceController _persistence;
    private readonly EmailRepository _repo;

    public MailStoreTests()
    {
        var paths = new AppPaths(_root);
        _services = new ServiceCollection()
            .AddDbContextFactory<UserDbContext>(o => o.UseSqlite($"Data Source={paths.UserStorePath}"))
            .BuildServiceProvider();
        _persistence = new PersistenceController(paths, new EventBus(), _services.GetRequiredService<IDbContextFactory<UserDbContext>>());
        _repo = new EmailRepository(_persistence);
    }

    private static EmailEntity Mail(string id, string folder, DateTime at, bool read = false) => new()
    {
        Id = id,
        AccountEmail = Account,
        FolderRole = folder,
        InboxType = folder == "sent" ? "Sent" : "Received",
        Subject = "subject " + id,
        Email = "friend@example.com",
        Timestamp = at,
        IsRead = read,
        Body = new EmailBodyEntity { Id = id, ImapPlainBody = "hello " + id, HasBodyContent = true },
    };

    private async Task SeedAsync(params EmailEntity[] mails)
    {
        await using var ctx = _persistence.OpenStoreFor(Account).Create();
        ctx.Emails.AddRange(mails);
        // Each mail saves as two rows, the mail and its body, so three mails must report six
        // written entries.
        Assert.Equal(mails.Length * 2, await ctx.SaveChangesAsync());
    }

    [Fact]
    public async Task Saved_mail_reads_back_through_the_repository_by_folder_newest_first()
    {
        // Mail a (9:00) and mail b (10:00) sit in the inbox and c (11:00) in sent, so the inbox
        // read must give b then a, leave c out and bring the body along.
        var t0 = new DateTime(2026, 1, 1, 9, 0, 0, DateTimeKind.Utc);
        await SeedAsync(Mail("a", "inbox", t0), Mail("b", "inbox", t0.AddHours(1)), Mail("c", "sent", t0.AddHours(2)));

        var inbox = await _repo.GetEmailsAsync(Account, "inbox");
        Assert.Equal(new[] { "b", "a" }, inbox.Select(e => e.Id));
        Assert.Equal("hello b", inbox[0].Body!.ImapPlainBody);
        // Read back as UTC, as the store maps it.
        Assert.Equal(DateTimeKind.Utc, inbox[0].Timestamp!.Value.Kind);

        var roles = await _repo.GetLocalScopeFolderRolesAsync(Account);
        Assert.Equal(new[] { "inbox", "sent" }, roles.OrderBy(r => r));
        // The "inbox" scope is the whole local mailbox.
        Assert.Equal(3, (await _repo.GetEmailsForLocalFolderAsync(Account, "inbox")).Count);
        Assert.Equal(3, await _repo.CountForAccountAsync(Account));
    }

    [Fact]
    public async Task Flag_changes_through_the_repository_are_stored_and_queryable()
    {
        await SeedAsync(Mail("x", "inbox", DateTime.UtcNow));

        // Both flags are set through the repository and then checked twice: through its own read,
        // and through a fresh context whose filter runs in the database.
        await _repo.MarkReadAsync(Account, "x", true, processedBy: "user");
        Assert.True(await _repo.MarkFlaggedAsync(Account, "x", true));

        var back = await _repo.GetByIdAsync(Account, "x");
        Assert.NotNull(back);
        Assert.True(back!.IsRead);
        Assert.True(back.IsFlagged);

        await using var ctx = _persistence.OpenStoreFor(Account).Create();
        Assert.Equal(1, await ctx.Emails.CountAsync(e => e.IsRead && e.IsFlagged && e.FolderRole == "inbox"));
    }

    [Fact]
    public async Task A_changed_inbox_uidvalidity_drops_the_inbox_copies_and_keeps_the_sent_mail()
    {
        var t0 = new DateTime(2026, 1, 1, 9, 0, 0, DateTimeKind.Utc);
        var inbox = Mail("a", "inbox", t0);
        var sent = Mail("c", "sent", t0.AddHours(1));
        // Both mails share UID 1, so UID alone cannot tell them apart; the result shows the drop
        // goes by folder.
        inbox.Uid = sent.Uid = 1;
        await SeedAsync(inbox, sent);
        var sync = new Lanrera.Windows.Imap.Sync.SyncStateManager(new AppPaths(_root), new EventBus(),
            new Lanrera.Windows.Logger.ImapLogger(Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance));
        var inboxScope = Lanrera.Windows.Imap.Sync.UidValidityGuard.FolderScope.Inbox;

        // The first check, with UIDVALIDITY 7, answers false; the second, with 8, answers true,
        // and afterwards only the sent mail c is left in the store.
        Assert.False(await Lanrera.Windows.Imap.Sync.UidValidityGuard.CheckAsync(Account, "inbox", inboxScope, 7, sync, _persistence));
        Assert.True(await Lanrera.Windows.Imap.Sync.UidValidityGuard.CheckAsync(Account, "inbox", inboxScope, 8, sync, _persistence));

        await using var ctx = _persistence.OpenStoreFor(Account).Create();
        Assert.Equal(new[] { "c" }, await ctx.Emails.Select(e => e.Id).ToListAsync());
    }

    [Fact]
    public async Task An_open_of_the_same_account_during_an_owner_swap_does_not_hang_the_swap()
    {
        var owner = "first@lanrera.test";
        // The provider reads the captured local, so changing owner below makes the next open see a
        // different owner key.
        _persistence.StoreOwnerKeyProvider = () => owner;
        _persistence.OpenStoreFor(Account);
        Task<EmailDbContextFactory>? other = null;
        // While the swap sets the old copy aside, another caller opens the same account.
        _persistence.MailStoreReplaced += _ =>
        {
            if (other is not null) return;
            other = Task.Run(() => _persistence.OpenStoreFor(Account));
            // Wait(500) blocks the swap for at most half a second, whether or not the competing
            // open has finished.
            other.Wait(500);
        };
        owner = "second@lanrera.test";

        var ct = TestContext.Current.CancellationToken;
        // Both opens run on the thread pool under 10 s timeouts, so a hang fails the test; the two
        // must return the very same factory.
        var reopened = await Task.Run(() => _persistence.OpenStoreFor(Account), ct).WaitAsync(TimeSpan.FromSeconds(10), ct);
        Assert.NotNull(other);
        Assert.Same(reopened, await other!.WaitAsync(TimeSpan.FromSeconds(10), ct));
    }

    public void Dispose()
    {
        // The stores are closed before the directory is deleted; an IOException from the delete is
        // swallowed so cleanup cannot fail a test.
        _persistence.CloseAllContainers();
        _services.Dispose();
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }
}
