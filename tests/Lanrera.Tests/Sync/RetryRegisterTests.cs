/*
 * Checks HostBuilderFactory.MayRetry, the static rule that decides whether the client's shared
 * retry policy may resend a request, given its method, absolute URI and a key flag. The expected
 * answers are: GET is resent and PATCH is not; POST is resent only on listed paths, some of them
 * only with the flag set; the listed generation paths are never resent.
 */
using Lanrera.Windows.Bootstrap;
using Xunit;

namespace Lanrera.Tests;

/// <summary>The API client's retry gate: which requests the shared policy may send a second time.</summary>
public sealed class RetryRegisterTests
{
    /// <summary>
    /// Joins each path to one fixed test host, so only the method, the path and the flag vary; the
    /// flag defaults to false.
    /// </summary>
    private static bool May(HttpMethod method, string path, bool key = false) =>
        HostBuilderFactory.MayRetry(method, new Uri("https://api.test" + path), key);

    [Fact]
    public void Only_registered_posts_are_resent_and_keyed_ones_only_with_their_key()
    {
        Assert.True(May(HttpMethod.Get, "/mail/list"));
        Assert.False(May(HttpMethod.Patch, "/mail/list"));
        Assert.False(May(HttpMethod.Post, "/not/registered"));
        Assert.True(May(HttpMethod.Post, "/workflow/sync"));
        Assert.False(May(HttpMethod.Post, "/org/create"));
        Assert.True(May(HttpMethod.Post, "/org/create", key: true));
        Assert.False(May(HttpMethod.Post, "/auth/login/exchange", key: true));
    }

    [Fact]
    public void A_placeholder_takes_exactly_one_non_empty_segment()
    {
        Assert.True(May(HttpMethod.Post, "/org/42/invite", key: true));
        Assert.False(May(HttpMethod.Post, "/org//invite", key: true));
        Assert.False(May(HttpMethod.Post, "/org/42/invite/extra", key: true));
    }

    [Fact]
    public void Ai_generation_and_own_ladder_paths_are_never_resent_even_for_get()
    {
        Assert.False(May(HttpMethod.Get, "/llm/summary"));
        Assert.False(May(HttpMethod.Post, "/api/network/classify_mail_purpose"));
        Assert.False(May(HttpMethod.Get, "/insights"));
        Assert.False(May(HttpMethod.Put, "/email/drive/upload"));
    }
}
