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
}

[CollectionDefinition("SignIn", DisableParallelization = true)]
public class SignInCollection;
