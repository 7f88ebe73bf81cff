using System.Net;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Avalonia.Threading;
using Lanrera.Avalonia.Platform;
using Lanrera.Windows.Bootstrap;
using Lanrera.Windows.Core;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Manager.Auth;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Lanrera.Tests;

/// <summary>
/// The program's own sign-in against the stand-in server (LocalServer), for tests that need a signed-in
/// session made the way the app makes one: a container built as the app builds it, AuthManager starting the
/// OAuth round (its login URL goes to the system opener, here a recorder put first on PATH as xdg-open), the
/// provider consent given as stubs/browser gives it, and the owluapp:// link the stand-in answers handed to
/// DeepLinkManager as the single-instance hand-off does. Sign-ins run one at a time.
/// </summary>
public static class ProgramSignIn
{
    private static readonly SemaphoreSlim OneAtATime = new(1, 1);

    /// <summary>Where the recorder opener writes each address the program asked the system to open.</summary>
    private static readonly Lazy<string> Opened = new(() =>
    {
        var dir = Directory.CreateTempSubdirectory("lanrera-opener-").FullName;
        var log = Path.Combine(dir, "opened.txt");
        File.WriteAllText(log, "");
        var opener = Path.Combine(dir, "xdg-open");
        File.WriteAllText(opener, $"#!/bin/sh\nprintf '%s\\n' \"$1\" >> '{log}'\n");
        File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        return log;
    });

    /// <summary>
    /// A container built the way the app builds its own (not started), reaching the stand-in. Disposing it waits at
    /// most 5 s: after a sign-in the host's disposal does not return in the test process (the app never disposes it).
    /// </summary>
    public static IHost NewHost()
    {
        _ = LocalServer.Url;
        return new OffContextHost(HostBuilderFactory.Create([], AvaloniaPlatform.Register).Build());
    }

    private sealed class OffContextHost(IHost inner) : IHost
    {
        public IServiceProvider Services => inner.Services;
        public Task StartAsync(CancellationToken cancellationToken = default) => inner.StartAsync(cancellationToken);
        public Task StopAsync(CancellationToken cancellationToken = default) => inner.StopAsync(cancellationToken);
        public void Dispose() => Task.Run(inner.Dispose).Wait(TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Signs in as <paramref name="email"/> through the program's own AuthManager and DeepLinkManager and returns
    /// the outcome the program published: (true, email) on LoginCompleted, (false, reason) on LoginFailed.
    /// With <paramref name="forgedCode"/> the redirect carries a code issued to another sign-in start (another
    /// PKCE challenge), as a forged redirect would.
    /// </summary>
    public static Task<(bool SignedIn, string Detail)> RunAsync(IServiceProvider services, string email,
        AuthManager.Provider provider = AuthManager.Provider.Google, bool forgedCode = false)
        // Off the test's synchronization context: the program's parts post their own work as the app's do.
        => Task.Run(() => SignInAsync(services, email, provider, forgedCode));

    /// <summary>The session's user that each container had before its first sign-in here.</summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<IServiceProvider, string?> FoundUser = new();

    /// <summary>
    /// Ends a sign-in made through the app's own container (App.Services), on the UI thread: the token goes, the
    /// session's user is the one the first sign-in found, and the app's sign-in flow, which the login moved on (its
    /// device check, then a linked mailbox's security step, each in its own time), goes back to the first step where
    /// the signed-out app stood before, as a sign-out takes it.
    /// </summary>
    public static void EndAppSession(IServiceProvider services)
    {
        services.GetRequiredService<SessionTokenManager>().ClearToken();
        Dispatcher.UIThread.RunJobs(); // the login's own step, posted to the UI thread, lands before the reset
        var session = services.GetRequiredService<SessionManager>();
        if (FoundUser.TryGetValue(services, out var found) && found is not null) session.SetCurrentUser(found);
        else session.ForgetSessionUserForAccountSwitch();
        FoundUser.Remove(services);
        AuthFlowManager.Shared.HandleLogoutRequested();
    }

    private static async Task<(bool SignedIn, string Detail)> SignInAsync(IServiceProvider services, string email,
        AuthManager.Provider provider, bool forgedCode)
    {
        var auth = services.GetRequiredService<AuthManager>();
        var bus = services.GetRequiredService<EventBus>();
        var log = Opened.Value;
        await OneAtATime.WaitAsync();
        try
        {
            FoundUser.TryAdd(services, services.GetRequiredService<SessionManager>().CurrentUserEmail);
            var seen = File.ReadAllLines(log).Length;
            var start = await auth.StartLoginDetailedAsync(provider);
            if (!start.Started) return (false, "start:" + start.Failure);
            var loginUrl = await NextOpenedAsync(log, seen);

            if (forgedCode) loginUrl = await GetLoginUrlAsync(provider);
            var link = await ConsentAsync(loginUrl, email);

            var outcome = bus.On<LoginCompleted>().Select(e => (true, e.AccountEmail))
                .Merge(bus.On<LoginFailed>().Select(e => (false, e.Reason)))
                .FirstAsync().Timeout(TimeSpan.FromSeconds(20)).ToTask();
            services.GetRequiredService<DeepLinkManager>().Handle(new Uri(link));
            return await outcome;
        }
        finally { OneAtATime.Release(); }
    }

    private static async Task<string> NextOpenedAsync(string log, int seen)
    {
        for (var i = 0; i < 100; i++)
        {
            var lines = File.ReadAllLines(log);
            if (lines.Length > seen) return lines[seen];
            await Task.Delay(50);
        }
        throw new TimeoutException("the program opened no login address");
    }

    /// <summary>Another sign-in start at the stand-in with a PKCE challenge of its own; its login URL.</summary>
    private static async Task<string> GetLoginUrlAsync(AuthManager.Provider provider)
    {
        var challenge = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        using var http = new HttpClient();
        var path = provider == AuthManager.Provider.Microsoft ? "microsoft" : "google";
        var json = await http.GetStringAsync($"{LocalServer.Url}/auth/request-{path}-login?code_challenge={challenge}&code_challenge_method=S256");
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        return doc.RootElement.GetProperty("login_url").GetString()!;
    }

    /// <summary>The provider's consent as stubs/browser gives it: the redirect back carries the state and the account.</summary>
    private static async Task<string> ConsentAsync(string loginUrl, string email)
    {
        var query = System.Web.HttpUtility.ParseQueryString(new Uri(loginUrl).Query);
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var resp = await http.GetAsync($"{query["redirect_uri"]}?state={query["state"]}&email={Uri.EscapeDataString(email)}");
        if (resp.StatusCode != HttpStatusCode.Redirect || resp.Headers.Location is not { } location)
            throw new InvalidOperationException($"the stand-in answered the consent with {(int)resp.StatusCode}");
        return location.OriginalString;
    }
}
