/*
 * Checks the pure rules behind sessions and diagnostics. It covers reading 401 bodies for
 * account-gone and session-end markers, and deciding on a wipe from two account-status checks. It
 * also covers setting the REST and WebSocket addresses from the server variable, hashing account
 * refs for telemetry, mapping exceptions to error kinds, and limiting repeats of one error in each
 * ten-minute cell.
 */
using System.Net;
using System.Net.Sockets;
using Lanrera.Windows.AppStatus;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Manager.Networking;
using Xunit;

namespace Lanrera.Tests;

public class SessionRulesTests
{
    [Fact]
    public void Account_gone_and_session_end_markers_are_read_from_the_401_body()
    {
        // The marker counts only as a code inside an object-form detail; the same word as a plain
        // string detail does not count.
        Assert.True(SessionTokenManager.IsAccountGone("{\"detail\":{\"code\":\"ACCOUNT_GONE\"}}"));
        Assert.False(SessionTokenManager.IsAccountGone("{\"detail\":\"ACCOUNT_GONE\"}"));
        Assert.False(SessionTokenManager.IsAccountGone("not json"));
        // A request that carried no token does not end a session.
        Assert.True(SessionTokenManager.IsNoCredential401("{\"detail\":\"Not authenticated\"}"));
        // A recognised end code is returned as it is, and any other code gives null.
        Assert.Equal("SESSION_IDLE", SessionTokenManager.SessionEndCode("{\"detail\":{\"code\":\"SESSION_IDLE\"}}"));
        Assert.Null(SessionTokenManager.SessionEndCode("{\"detail\":{\"code\":\"OTHER\"}}"));
    }

    [Fact]
    public void Local_data_is_wiped_only_when_both_status_checks_say_deleted()
    {
        var deleted = SessionTokenManager.ParseAccountStatus(200, "{\"status\":\"deleted\"}");
        var active = SessionTokenManager.ParseAccountStatus(200, "{\"status\":\"active\"}");
        // A non-200 answer gives Unknown, even when the body says deleted.
        Assert.Equal(SessionTokenManager.AccountStatus.Unknown, SessionTokenManager.ParseAccountStatus(401, "{\"status\":\"deleted\"}"));

        // A wipe needs both checks to say deleted; deleted with active keeps the session, and a
        // missing second result keeps it and checks again.
        Assert.Equal(SessionTokenManager.AccountGoneVerdict.Wipe, SessionTokenManager.DecideAccountGone(deleted, deleted));
        Assert.Equal(SessionTokenManager.AccountGoneVerdict.KeepSession, SessionTokenManager.DecideAccountGone(deleted, active));
        Assert.Equal(SessionTokenManager.AccountGoneVerdict.KeepAndRecheck, SessionTokenManager.DecideAccountGone(deleted, null));
    }

    [Fact]
    public void The_server_setting_points_both_addresses_at_this_machine()
    {
        // Saves the variable so finally can put it back.
        var before = Environment.GetEnvironmentVariable(ServerEndpoints.ServerUrlVariable);
        try
        {
            Environment.SetEnvironmentVariable(ServerEndpoints.ServerUrlVariable, "http://127.0.0.1:8787/");
            // The trailing slash is dropped, the WebSocket address switches to the ws scheme with
            // /ws added, and this local address names the "local" environment.
            Assert.Equal("http://127.0.0.1:8787", ServerEndpoints.BaseUrl);
            Assert.Equal("ws://127.0.0.1:8787/ws", ServerEndpoints.WebSocketUrl);
            Assert.Equal("local", ServerEndpoints.EnvironmentName);
        }
        finally
        {
            // Restores the earlier value; a null value removes the variable.
            Environment.SetEnvironmentVariable(ServerEndpoints.ServerUrlVariable, before);
        }
    }
}

public class PIIRedactorTests
{
    [Fact]
    public void Account_refs_with_an_address_become_one_stable_hash()
    {
        // Spaces and case are ignored, so both forms give the same 64-character hash, which has no
        // "@".
        var a = PIIRedactor.NormalizedAccountRef(" Someone@Example.com ");
        var b = PIIRedactor.NormalizedAccountRef("someone@example.com");
        Assert.Equal(64, a.Length);
        Assert.Equal(a, b);
        Assert.DoesNotContain("@", a);
        // Hashing a hash leaves it unchanged; a ref without an address is kept as it is.
        Assert.Equal(a, PIIRedactor.TelemetryAccountHash(a));
        // A ref without "@" passes through unchanged.
        Assert.Equal("acct-42", PIIRedactor.NormalizedAccountRef("acct-42"));
    }
}

public class ErrorClassificationTests
{
    [Fact]
    public void Exceptions_are_classified_by_kind_status_and_inner_cause()
    {
        // Cancellation wins even when the inner cause is a timeout.
        Assert.Equal(ErrorKind.Cancelled, ErrorKindClassifier.Classify(new TaskCanceledException("t", new TimeoutException())));
        Assert.Equal(ErrorKind.Network, ErrorKindClassifier.Classify(new HttpRequestException("no response")));
        // With a status code the failure is BadResponse; without one, it is Network.
        Assert.Equal(ErrorKind.BadResponse, ErrorKindClassifier.Classify(new HttpRequestException("x", null, HttpStatusCode.ServiceUnavailable)));
        Assert.Equal(ErrorKind.Auth, ErrorKindClassifier.ClassifyHttpStatus(401));
        // A 204 maps to Unknown, since it is not an error status.
        Assert.Equal(ErrorKind.Unknown, ErrorKindClassifier.ClassifyHttpStatus(204));
        // A SocketException is found as the inner cause of a wrapper exception.
        Assert.Equal(ErrorKind.Network, ErrorKindClassifier.Classify(new InvalidOperationException("wrap", new SocketException())));
    }

    /// <summary>
    /// Builds the telemetry row shape the cap reads: code, install id, level and timestamp.
    /// </summary>
    private static Dictionary<string, object> Row(string code, string ts, string level = "error")
        => new() { ["code"] = code, ["installId"] = "i1", ["level"] = level, ["ts"] = ts };

    [Fact]
    public void Repeats_of_one_error_are_capped_per_ten_minute_cell_and_summarised()
    {
        var cap = new ErrorRepeatCap();
        // 12:01 falls inside the cell that starts at 12:00.
        var now = new DateTime(2026, 1, 1, 12, 1, 0, DateTimeKind.Utc);
        var admitted = 0;
        for (var i = 0; i < 8; i++)
            if (cap.Admit(Row("x", "2026-01-01T12:01:00Z"), now, out _)) admitted++;
        Assert.Equal(ErrorRepeatCap.KeepPerCell, admitted);
        // Info rows are never capped.
        Assert.True(cap.Admit(Row("x", "2026-01-01T12:01:00Z", "info"), now, out _));

        // A row in the next cell closes the old one and hands back its summary.
        Assert.True(cap.Admit(Row("x", "2026-01-01T12:11:00Z"), now.AddMinutes(10), out var ready));
        // Eight rows minus the KeepPerCell admitted leave the 3 suppressed, so KeepPerCell is 5;
        // the info row is not counted either way.
        var summary = Assert.Single(ready);
        Assert.Equal(3, summary["suppressed"]);
        Assert.Equal(ErrorRepeatCap.SuppressReasonWord, summary["suppressReason"]);
    }
}
