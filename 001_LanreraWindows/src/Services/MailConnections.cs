using System;
using System.Threading;
using System.Threading.Tasks;
using MailKit.Net.Imap;
using Microsoft.Extensions.DependencyInjection;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Services;

/// <summary>
/// A one-off IMAP session for work outside the sync loop: connects to the account's stored IMAP host
/// (vendor default when none is stored), runs the work, and on a transient failure tries again with a
/// fresh session. The session is closed after each attempt.
/// </summary>
public static class MailConnections
{
    private const int MaxAttempts = 3;
    /// <summary>
    /// One flag is shared by all callers. With overlapping calls it shows whichever call set it
    /// last.
    /// </summary>
    private static volatile bool _lastConnectSessionNull;

    /// <summary>
    /// True when the last call got no session (no account or services, or transient connect failures on
    /// every attempt); the work did not run then.
    /// </summary>
    public static bool WasLastConnectSessionNull => _lastConnectSessionNull;

    public sealed class Session
    {
        internal Session(string accountEmail, ImapClient client)
        {
            AccountEmail = accountEmail;
            Client = client;
        }

        public string AccountEmail { get; }
        public ImapClient Client { get; }
    }

    public static async Task WithSessionTransientRetryAsync(string accountEmail, Func<Session, Task> work,
        CancellationToken ct = default)
    {
        var services = AppServices.Provider;
        var factory = services?.GetService<LanreraImapClientFactory>();
        var users = services?.GetService<UserManager>();
        // With no provider, missing services or a blank account, the method returns without
        // running the work.
        if (factory is null || users is null || string.IsNullOrWhiteSpace(accountEmail))
        {
            _lastConnectSessionNull = true;
            return;
        }

        var user = await users.GetAsync(accountEmail, ct).ConfigureAwait(false);
        // The port falls back to 993 when none is stored or it is not positive.
        var host = string.IsNullOrEmpty(user?.ImapHost) ? MailProviderPolicy.ResolveHosts(user?.Provider).ImapHost : user!.ImapHost!;
        var port = user is { ImapPort: > 0 } ? user.ImapPort : 993;

        // Connect failures and work failures count toward the same limit, three attempts in all.
        for (var attempt = 1; ; attempt++)
        {
            ImapClient client;
            try
            {
                // Only transient connect errors are retried. Other errors and cancellation
                // propagate.
                client = await factory.ConnectAsync(accountEmail, host, port, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested && ex.GetImapPolicy() == IMAPErrorPolicy.Transient)
            {
                if (attempt < MaxAttempts)
                {
                    await Task.Delay(Backoff(attempt), ct).ConfigureAwait(false);
                    continue;
                }
                Log.Warning("[MailConnections] IMAP 세션 확보 실패(일시 장애, {Attempts}회) {Account} code={Code}",
                    attempt, ActionLog.Account(accountEmail), ex.GetType().Name);
                _lastConnectSessionNull = true;
                return;
            }

            // Cleared once connected, even if the work then fails.
            _lastConnectSessionNull = false;
            try
            {
                // The work can run up to three times and must tolerate being repeated.
                await work(new Session(accountEmail, client)).ConfigureAwait(false);
                return;
            }
            catch (Exception ex) when (attempt < MaxAttempts && !ct.IsCancellationRequested
                                       && ex.GetImapPolicy() == IMAPErrorPolicy.Transient)
            {
                Log.Debug("[MailConnections] 일시 장애 — 새 세션으로 다시 시도 {Account} attempt={Attempt} code={Code}",
                    ActionLog.Account(accountEmail), attempt, ex.GetType().Name);
            }
            finally
            {
                // The client is closed before the backoff, so each retry gets a fresh connection.
                // On the last attempt a transient error propagates after this close.
                await CloseAsync(client).ConfigureAwait(false);
            }
            await Task.Delay(Backoff(attempt), ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Waits 500 ms after the first attempt and 1000 ms after the second.
    /// </summary>
    private static TimeSpan Backoff(int attempt) => TimeSpan.FromMilliseconds(500 * attempt);

    /// <summary>
    /// Disconnect errors are swallowed, and the client is always disposed.
    /// </summary>
    private static async Task CloseAsync(ImapClient client)
    {
        try
        {
            if (client.IsConnected)
                await client.DisconnectAsync(true).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Debug("[MailConnections] 세션 닫기 실패(무시) code={Code}", ex.GetType().Name);
        }
        finally
        {
            client.Dispose();
        }
    }
}
