using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Lanrera.Avalonia;
using Lanrera.Windows.Core;
using Lanrera.Windows.EmailControl;
using Lanrera.Windows.Manager.Auth;
using LanreraServer;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Lanrera.Tests;

/// <summary>
/// Sign-in through the program's own AuthManager and DeepLinkManager against the stand-in server. Not run in
/// parallel with other collections: the session token is kept in the app's data folder, which the headless app
/// of the same test run reads when it starts.
/// </summary>
[Collection("SignIn")]
public class SignInTests
{
    [Fact]
    public async Task Google_sign_in_ends_with_the_session_the_server_knows()
    {
        using var host = ProgramSignIn.NewHost();
        var tokens = host.Services.GetRequiredService<SessionTokenManager>();
        var email = $"signin{Guid.NewGuid():N}"[..14] + "@example.com";
        try
        {
            var (signedIn, detail) = await ProgramSignIn.RunAsync(host.Services, email);

            Assert.True(signedIn, detail);
            Assert.Equal(email, detail);
            Assert.True(StubStore.Sessions.TryGetValue(tokens.CurrentToken, out var userId));
            Assert.Equal(email, StubStore.Users[userId].Email);
            // The device the server lists as this one is the token's own.
            Assert.Equal(StubStore.Devices[tokens.CurrentToken].Id, tokens.CurrentDeviceId);
        }
        finally { tokens.ClearToken(); }
    }

    [Fact]
    public async Task A_code_issued_to_another_challenge_is_refused_and_reported_as_a_login_failure()
    {
        using var host = ProgramSignIn.NewHost();
        var tokens = host.Services.GetRequiredService<SessionTokenManager>();
        var before = tokens.CurrentToken;

        var (signedIn, reason) = await ProgramSignIn.RunAsync(host.Services, "forged@example.com", AuthManager.Provider.Microsoft, forgedCode: true);

        Assert.False(signedIn);
        Assert.Equal("invalid_state", reason);
        Assert.Equal(before, tokens.CurrentToken);
        Assert.False(host.Services.GetRequiredService<AuthManager>().Flights.IsActive(OAuthFlights.Kind.Login));
    }

    [AvaloniaFact]
    public async Task Two_sign_ins_in_turn_each_see_only_their_own_reply_template()
    {
        var services = App.Services!;
        var templates = ReplyTemplateStore.Shared.Templates;
        async Task SignInAsync(string email)
        {
            // The stand-in lists a mailbox of the user's own address: the app links it and takes it as the account.
            var user = StubStore.UserByEmail(email, "google");
            lock (user.Mailboxes) if (user.Mailboxes.Count == 0) user.Mailboxes.Add(new StubMailbox { Email = email, Provider = "custom" });
            var (signedIn, detail) = await ProgramSignIn.RunAsync(services, email);
            Assert.True(signedIn, detail);
            for (var i = 0; i < 200 && AccountDataFolder.CurrentKey != email; i++) await Task.Delay(50);
            Assert.Equal(email, AccountDataFolder.CurrentKey);
            Dispatcher.UIThread.RunJobs();
        }
        var first = $"tpla{Guid.NewGuid():N}"[..14] + "@example.com";
        var second = $"tplb{Guid.NewGuid():N}"[..14] + "@example.com";
        try
        {
            await SignInAsync(first);
            ReplyTemplateStore.Shared.Save(new ReplyTemplate { Name = "First's", Body = "from the first user" });
            await SignInAsync(second);
            Assert.DoesNotContain(templates, t => t.Name == "First's");
            ReplyTemplateStore.Shared.Save(new ReplyTemplate { Name = "Second's", Body = "from the second user" });
            await SignInAsync(first);
            Assert.Equal(["First's"], templates.Select(t => t.Name));
        }
        finally
        {
            // The stand-in mailbox the last sign-in linked leaves the app's account list, as the later tests found it.
            await services.GetRequiredService<AuthManager>().UnlinkEmailAsync(first);
            ProgramSignIn.EndAppSession(services);
            AccountDataFolder.Close("test_end");
        }
    }
}

[CollectionDefinition("SignIn", DisableParallelization = true)]
public class SignInCollection;
