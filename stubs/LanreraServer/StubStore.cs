// Stand-in for the Lanrera server's user and session store: in memory, gone when the stand-in stops.
using System.Collections.Concurrent;

namespace LanreraServer;

public sealed class StubUser
{
    public required string Id { get; init; }
    public required string Email { get; set; }
    public string Name { get; set; } = "";
    public string Provider { get; set; } = "";
    /// <summary>Mail accounts linked to this user (sign-in never links one by itself).</summary>
    public List<StubMailbox> Mailboxes { get; } = new();
    /// <summary>Set while a requested account deletion waits out its grace period.</summary>
    public DateTimeOffset? PurgeAfter { get; set; }
}

/// <summary>A mail account linked to a user: provider "google", "microsoft" or "custom"; Features the grant covers.</summary>
public sealed class StubMailbox
{
    public required string Email { get; init; }
    public required string Provider { get; init; }
    public bool LoginAllowed { get; set; } = true;
    public HashSet<string> Features { get; } = new(StringComparer.OrdinalIgnoreCase) { "mail" };
}

/// <summary>One signed-in device: its session token, its 12-hex id (the token's device_id claim), when it signed in.</summary>
public sealed class StubDevice
{
    public required string Id { get; init; }
    public required string UserId { get; init; }
    public required string Token { get; init; }
    public string? Os { get; set; }
    public DateTimeOffset SignedIn { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset LastUsed { get; set; } = DateTimeOffset.UtcNow;
}

public static class StubStore
{
    /// <summary>Users by id.</summary>
    public static readonly ConcurrentDictionary<string, StubUser> Users = new();

    /// <summary>Session (bearer) tokens to user ids.</summary>
    public static readonly ConcurrentDictionary<string, string> Sessions = new();

    /// <summary>Signed-in devices by session token.</summary>
    public static readonly ConcurrentDictionary<string, StubDevice> Devices = new();

    /// <summary>The user with this address (case-insensitive), made on first sign-in.</summary>
    public static StubUser UserByEmail(string email, string provider)
    {
        lock (Users)
        {
            var found = Users.Values.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));
            if (found is not null) return found;
            var user = new StubUser { Id = Guid.NewGuid().ToString("N"), Email = email, Name = email.Split('@')[0], Provider = provider };
            Users[user.Id] = user;
            return user;
        }
    }

    /// <summary>
    /// Signs the user in on a new device: a JWT-shaped token (sub, device_id, exp claims; signature is a
    /// random tag the stand-in does not check, it looks tokens up) that UserOf then knows.
    /// </summary>
    public static string NewSession(StubUser user, TimeSpan? lifetime = null)
    {
        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var deviceId = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
        var exp = DateTimeOffset.UtcNow.Add(lifetime ?? TimeSpan.FromDays(7)).ToUnixTimeSeconds();
        var payload = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { sub = user.Id, email = user.Email, device_id = deviceId, exp });
        var token = $"{B64("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"u8.ToArray())}.{B64(payload)}.{B64(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32))}";
        Devices[token] = new StubDevice { Id = deviceId, UserId = user.Id, Token = token };
        Sessions[token] = user.Id;
        return token;
    }

    /// <summary>Ends the session of this token (its device leaves the list).</summary>
    public static bool EndSession(string token)
    {
        Devices.TryRemove(token, out _);
        return Sessions.TryRemove(token, out _);
    }

    /// <summary>The bearer token the request carries, or null.</summary>
    public static string? TokenOf(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
    }

    /// <summary>The user whose session token the request carries as "Authorization: Bearer ...", or null.</summary>
    public static StubUser? UserOf(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        return Sessions.TryGetValue(header[7..].Trim(), out var id) && Users.TryGetValue(id, out var user) ? user : null;
    }
}
