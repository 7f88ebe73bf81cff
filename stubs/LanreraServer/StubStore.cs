// Stand-in for the Lanrera server's user and session store: in memory, gone when the stand-in stops.
using System.Collections.Concurrent;

namespace LanreraServer;

public sealed class StubUser
{
    public required string Id { get; init; }
    public required string Email { get; set; }
    public string Name { get; set; } = "";
    public string Provider { get; set; } = "";
}

public static class StubStore
{
    /// <summary>Users by id.</summary>
    public static readonly ConcurrentDictionary<string, StubUser> Users = new();

    /// <summary>Session (bearer) tokens to user ids.</summary>
    public static readonly ConcurrentDictionary<string, string> Sessions = new();

    /// <summary>The user whose session token the request carries as "Authorization: Bearer ...", or null.</summary>
    public static StubUser? UserOf(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        return Sessions.TryGetValue(header[7..].Trim(), out var id) && Users.TryGetValue(id, out var user) ? user : null;
    }
}
