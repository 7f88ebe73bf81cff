// Stand-in for the Lanrera server's "download my data" routes: POST /v1/me/export/code mails a one-time code
// (the mail goes to this process's console, "[outbox]"), POST /v1/me/export takes the code and answers a zip
// of the user's data held here (profile and linked mailboxes, synced workflows and alarms, problem reports)
// with a manifest of SHA-256 digests, POST /v1/me/export/done closes the request. In memory.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace LanreraServer;

public static class ExportRoutes
{
    private sealed record PendingCode(string Code, DateTimeOffset Expires, DateTimeOffset SentAt);

    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan ResendAfter = TimeSpan.FromSeconds(60);
    /// <summary>User id → the code last mailed.</summary>
    private static readonly Dictionary<string, PendingCode> Codes = new();
    /// <summary>Request id → (user id, manifest SHA-256) of bundles handed out and not yet closed.</summary>
    private static readonly Dictionary<string, (string UserId, string ManifestSha)> Requests = new();

    public static void Map(WebApplication app)
    {
        app.MapPost("/v1/me/export/code", (HttpContext ctx) =>
        {
            if (StubStore.UserOf(ctx) is not { } me) return Results.Unauthorized();
            var now = DateTimeOffset.UtcNow;
            lock (Codes)
            {
                if (Codes.TryGetValue(me.Id, out var last) && now - last.SentAt < ResendAfter)
                    return Results.Json(new { detail = new { error_code = "export_code_cooldown" } }, statusCode: 429);
                var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
                Codes[me.Id] = new PendingCode(code, now + CodeLifetime, now);
                Console.WriteLine($"[outbox] to {me.Email}: your Lanrera data export code is {code} (valid {CodeLifetime.TotalMinutes:0} minutes)");
            }
            return Results.Ok(new { sent_to = me.Email, expires_in = (int)CodeLifetime.TotalSeconds, resend_after = (int)ResendAfter.TotalSeconds });
        });

        app.MapPost("/v1/me/export", async (HttpContext ctx) =>
        {
            if (StubStore.UserOf(ctx) is not { } me) return Results.Unauthorized();
            var code = (await WorkflowRoutes.ReadJsonAsync(ctx))?["code"]?.GetValue<string>()?.Trim();
            lock (Codes)
            {
                if (!Codes.TryGetValue(me.Id, out var pending) || code != pending.Code)
                    return Results.Json(new { detail = new { error_code = "export_code_wrong" } }, statusCode: 400);
                Codes.Remove(me.Id);
                if (DateTimeOffset.UtcNow > pending.Expires)
                    return Results.Json(new { detail = new { error_code = "export_code_expired" } }, statusCode: 400);
            }
            var requestId = "exp_" + Guid.NewGuid().ToString("N");
            var (zip, manifestSha) = Bundle(me, requestId);
            lock (Requests) Requests[requestId] = (me.Id, manifestSha);
            Console.WriteLine($"[export] {me.Email}: bundle {requestId}, {zip.Length} bytes");
            ctx.Response.Headers["X-Lanrera-Export-Request"] = requestId;
            return Results.File(zip, "application/zip", "lanrera-export.zip");
        });

        app.MapPost("/v1/me/export/done", async (HttpContext ctx) =>
        {
            if (StubStore.UserOf(ctx) is not { } me) return Results.Unauthorized();
            var body = await WorkflowRoutes.ReadJsonAsync(ctx);
            var request = body?["request"]?.GetValue<string>() ?? "";
            var manifest = body?["manifest"]?.GetValue<string>() ?? "";
            lock (Requests)
            {
                if (!Requests.TryGetValue(request, out var r) || r.UserId != me.Id) return Results.NotFound();
                if (!string.Equals(r.ManifestSha, manifest, StringComparison.OrdinalIgnoreCase))
                    return Results.Json(new { detail = new { error_code = "export_manifest_mismatch" } }, statusCode: 409);
                Requests.Remove(request);
            }
            Console.WriteLine($"[export] {me.Email}: bundle {request} delivered");
            return Results.Ok(new { status = "closed" });
        });
    }

    /// <summary>The user's data as a zip: one file per store, the problem reports, and manifest.json listing each with its digest.</summary>
    private static (byte[] Zip, string ManifestSha) Bundle(StubUser me, string requestId)
    {
        var profile = new JsonObject
        {
            ["id"] = me.Id, ["email"] = me.Email, ["name"] = me.Name, ["provider"] = me.Provider,
            ["mailboxes"] = new JsonArray(me.Mailboxes.Select(m => (JsonNode)new JsonObject { ["email"] = m.Email, ["provider"] = m.Provider }).ToArray()),
        };
        var stores = new Dictionary<string, byte[]>
        {
            ["stores/profile.json"] = Encoding.UTF8.GetBytes(profile.ToJsonString()),
            ["stores/workflows.json"] = Encoding.UTF8.GetBytes(WorkflowRoutes.RowsOf(me.Id).ToJsonString()),
            ["stores/alarms.json"] = Encoding.UTF8.GetBytes(AlarmRoutes.RowsOf(me.Id).ToJsonString()),
        };
        var reports = DiagnosticsRoutes.ReportsOf(me.Id).ToDictionary(r => $"reports/{r.Id}.zip", r => r.Bundle);
        static JsonArray Rows(Dictionary<string, byte[]> files) => new(files.Select(f => (JsonNode)new JsonObject
        {
            ["file"] = f.Key, ["sha256"] = Convert.ToHexString(SHA256.HashData(f.Value)).ToLowerInvariant(),
        }).ToArray());
        var manifest = Encoding.UTF8.GetBytes(new JsonObject
        {
            ["request"] = requestId, ["user"] = me.Email, ["created_at"] = DateTimeOffset.UtcNow.ToString("O"),
            ["stores"] = Rows(stores), ["files"] = new JsonArray(), ["reports"] = Rows(reports),
        }.ToJsonString());
        using var mem = new MemoryStream();
        using (var zip = new ZipArchive(mem, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, data) in stores.Concat(reports).Append(new("manifest.json", manifest)))
            {
                using var s = zip.CreateEntry(name).Open();
                s.Write(data);
            }
        }
        return (mem.ToArray(), Convert.ToHexString(SHA256.HashData(manifest)).ToLowerInvariant());
    }
}
