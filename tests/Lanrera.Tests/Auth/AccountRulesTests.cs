/*
 * Covers account and reporting rules. Boot-time demotion of malformed addresses runs on an
 * in-memory SQLite user store. The logout gate and session stamps are tested, and the
 * problem-report bundle keeps only log lines near an incident and records reports to retry.
 * ServerConfirm's 428 confirmation handshake runs against a fake HTTP handler. The LogoutGate
 * collection turns off parallel runs because its test changes the static logging-out flag of
 * AppErrorSender.
 */
using Lanrera.Windows.AppStatus;
using Lanrera.Windows.AppStatus.Diagnostics;
using Lanrera.Windows.Data;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Models;
using Lanrera.Windows.Repositories;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Lanrera.Tests;

public class UserManagerAccountRulesTests
{
    [Fact]
    public async Task A_cut_off_address_is_logged_out_and_its_primary_mark_passes_to_the_earliest_full_address()
    {
        // The in-memory database lives only while this connection is open, so it is opened once
        // here and shared by every context the factory makes.
        using var connection = new SqliteConnection("DataSource=:memory:");
        connection.Open();
        var factory = new PooledDbContextFactory<UserDbContext>(
            new DbContextOptionsBuilder<UserDbContext>().UseSqlite(connection).Options);
        // Creates the schema before the repository touches any table.
        await using (var ctx = factory.CreateDbContext())
            await ctx.Database.EnsureCreatedAsync();
        var repo = new UserRepository(factory);
        // "name@" has no domain part, so it is the malformed address; it holds the primary mark
        // and is logged in.
        await repo.UpsertAsync(new UserEntity { Email = "name@", IsPrimary = true, IsLoggedIn = true, LinkedAt = new DateTime(2026, 1, 1) });
        await repo.UpsertAsync(new UserEntity { Email = "late@example.com", IsLoggedIn = true, LinkedAt = new DateTime(2026, 3, 1) });
        // This address is inserted last but linked before late@, so it shows that the primary mark
        // goes by link date, not by insert order.
        await repo.UpsertAsync(new UserEntity { Email = "early@example.com", IsLoggedIn = true, LinkedAt = new DateTime(2026, 2, 1) });

        // Every other dependency is null; the test calls only the boot demotion.
        var users = new UserManager(repo, null!, null!, null!, null!, null!, new AuthLogger(NullLoggerFactory.Instance));
        await users.DemoteMalformedAccountsAtBootAsync();

        var cut = await repo.GetAsync("name@");
        Assert.False(cut!.IsPrimary);
        Assert.False(cut.IsLoggedIn);
        Assert.True((await repo.GetAsync("early@example.com"))!.IsPrimary);
        Assert.False((await repo.GetAsync("late@example.com"))!.IsPrimary);
        // The manager's current primary follows the moved mark.
        Assert.Equal("early@example.com", users.CurrentPrimaryEmail);
    }
}

/// <summary>
/// DisableParallelization keeps this collection from running alongside other tests.
/// </summary>
[CollectionDefinition("LogoutGate", DisableParallelization = true)]
public class LogoutGateCollection { }

[Collection("LogoutGate")]
public class LogoutGateTests
{
    [Fact]
    public void Entering_logout_ends_earlier_session_stamps_and_a_second_entry_is_refused()
    {
        // Capture normalizes the address, so a stamp taken for a mixed-case form is current for
        // the lower-case one.
        var stamp = SessionStamp.Capture("Me@Example.com");
        Assert.True(stamp.IsCurrent("me@example.com"));
        Assert.True(AppErrorSender.TryEnterLoggingOut());
        try
        {
            // While the flag is set, a second entry is refused.
            Assert.False(AppErrorSender.TryEnterLoggingOut());
            Assert.False(stamp.IsCurrent("me@example.com"));
        }
        finally
        {
            // Resets the static flag so later tests do not see a logout in progress.
            AppErrorSender.IsLoggingOut = false;
        }
        // The generation moved on, so a stamp taken before the logout stays stale.
        Assert.False(stamp.IsCurrent("me@example.com"));
        // A stamp captured after the logout is current again, with case ignored.
        Assert.True(SessionStamp.Capture("me@example.com").IsCurrent("ME@example.com"));
    }
}

public class ProblemReportBundleTests
{
    [Fact]
    public async Task The_bundle_holds_only_log_lines_around_the_incident_and_a_failed_send_is_asked_again_for_that_user()
    {
        var root = Path.Combine(Path.GetTempPath(), "lanrera-p3-" + Guid.NewGuid().ToString("N"));
        var logs = Path.Combine(root, "logs");
        var reports = Path.Combine(root, "reports");
        Directory.CreateDirectory(logs);
        try
        {
            // A fixed clock at 12:00 local on the log file's date, with that day's zone offset, so
            // the clock times in the log lines are compared on the same day.
            var opened = new DateTimeOffset(2026, 12, 13, 12, 0, 0, TimeZoneInfo.Local.GetUtcOffset(new DateTime(2026, 12, 13, 12, 0, 0)));
            // The 10:00 and 12:40 lines should fall outside the window and 11:45 inside it; the
            // untimed exception line follows the stamped line before it.
            File.WriteAllLines(Path.Combine(logs, "lanrera-avalonia-20261213.log"), new[]
            {
                "[10:00:00.000 INF] App too early",
                "[11:45:00.000 INF] App inside",
                "System.Exception: continuation of inside",
                "[12:40:00.000 INF] App too late",
            });
            var builder = new DiagnosticBundleBuilder(logs, reports, null, () => opened);
            var reportId = builder.Begin("Inbox", DiagnosticReportOrigin.Settings, null);
            // With this incident setting, the test expects only the 11:45 entry and its
            // continuation line to be kept.
            builder.SetIncident(10);

            var draft = await builder.ComposeAsync(new DiagnosticBundleOptions { IncludeDetailLines = false, Description = "broken" });

            Assert.Equal(DiagnosticBundleStatus.Ok, draft.Status);
            // The two lines are the 11:45 entry and the exception line that continues it.
            Assert.Equal(2, draft.LogLineCount);
            Assert.Contains(draft.SampleLines, l => l.Contains("inside"));
            Assert.DoesNotContain(draft.SampleLines, l => l.Contains("too"));
            var saved = builder.Save(draft);
            Assert.Equal(DiagnosticBundleStatus.Ok, saved.Status);
            Assert.True(File.Exists(saved.ZipPath));

            var pending = new DiagnosticPendingReports(reports);
            // A network error is worth retrying, but a report that is too large is not.
            Assert.True(DiagnosticPendingReports.ShouldRetry(DiagnosticUploadStatus.NetworkError));
            Assert.False(DiagnosticPendingReports.ShouldRetry(DiagnosticUploadStatus.TooLarge));
            // Mark files the report under the given string; Scan returns only records filed under
            // the same string, so another string finds none.
            Assert.True(pending.Mark(reportId, "#0011aabb", DiagnosticUploadStatus.NetworkError));
            Assert.Empty(pending.Scan("#ffffffff"));
            var found = Assert.Single(pending.Scan("#0011aabb"));
            // The status is stored as a lower-case word joined by an underscore.
            Assert.Equal("network_error", found.LastStatus);
            // Clear removes the record, so a new scan finds nothing.
            pending.Clear(reportId);
            Assert.Empty(pending.Scan("#0011aabb"));
        }
        finally
        {
            // Cleanup is best effort, and any delete error is ignored.
            try { Directory.Delete(root, true); } catch { }
        }
    }
}

public class ServerConfirmTests
{
    /// <summary>
    /// Records each request path, with "+token" added when the confirm-token header is present, and
    /// answers through the given function.
    /// </summary>
    private sealed class Server(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<string> Seen { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Seen.Add(request.RequestUri!.AbsolutePath + (request.Headers.Contains(Lanrera.Windows.Manager.Networking.ServerConfirm.TokenHeader) ? "+token" : ""));
            return Task.FromResult(answer(request));
        }
    }

    private static HttpResponseMessage Json(int status, string body) =>
        new((System.Net.HttpStatusCode)status) { Content = new StringContent(body) };

    [Fact]
    public async Task A_428_is_confirmed_once_with_a_fresh_number_and_a_declined_ask_sends_nothing_more()
    {
        // The begin endpoint hands out a confirm token; any other request gets 200 when it carries
        // the token header, and 428 with confirm_required when it does not.
        var server = new Server(r => r.RequestUri!.AbsolutePath == "/v1/confirm/begin"
            ? Json(200, "{\"confirm_token\":\"c1\"}")
            : r.Headers.Contains(Lanrera.Windows.Manager.Networking.ServerConfirm.TokenHeader) ? Json(200, "{}") : Json(428, "{\"detail\":\"confirm_required\"}"));
        using var http = new HttpClient(server) { BaseAddress = new Uri("http://server.test/") };

        // A request factory is passed because an HttpRequestMessage cannot be sent twice, and the
        // retry needs a new one.
        using (var ok = await Lanrera.Windows.Manager.Networking.ServerConfirm.SendAsync(http, () => new HttpRequestMessage(HttpMethod.Post, "/org/create"), "org.create"))
        {
            Assert.False(ok.Declined);
            Assert.True(ok.Response.IsSuccessStatusCode);
        }
        // The order is the first try, one begin call, then one retry that carries the token.
        Assert.Equal(new[] { "/org/create", "/v1/confirm/begin", "/org/create+token" }, server.Seen);

        server.Seen.Clear();
        // askOnRequired answers false, so the call is declined after the 428 with no begin call
        // and no retry.
        using (var declined = await Lanrera.Windows.Manager.Networking.ServerConfirm.SendAsync(http, () => new HttpRequestMessage(HttpMethod.Post, "/hosting/mailbox/create"),
                   "hosting_mailbox.reset", askOnRequired: _ => Task.FromResult(false)))
            Assert.True(declined.Declined);
        Assert.Equal(new[] { "/hosting/mailbox/create" }, server.Seen);
        // ErrorCodeOf reads the code inside an object-form detail.
        Assert.Equal("daily_limit", Lanrera.Windows.Manager.Networking.ServerConfirm.ErrorCodeOf("{\"detail\":{\"code\":\"daily_limit\"}}"));
    }
}
