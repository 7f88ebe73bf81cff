// Stand-in for the Lanrera server's problem-report and app-feedback routes: POST /api/diagnostics/report
// (multipart: manifest + bundle zip) keeps the report in memory and prints the manifest, the bundle's files and
// the attached log; DELETE /api/diagnostics/report/{id} removes the user's own copy; POST /api/feedback
// (multipart: feedback json + images) prints what was sent. Nothing is forwarded anywhere.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace LanreraServer;

public sealed record StubReport(string Id, string UserId, byte[] Manifest, byte[] Bundle);

public static class DiagnosticsRoutes
{
    /// <summary>Stored problem reports by report id.</summary>
    internal static readonly Dictionary<string, StubReport> Reports = new(StringComparer.Ordinal);
    /// <summary>How many log lines of each attached log the console shows.</summary>
    private const int LogLinesShown = 40;

    public static void Map(WebApplication app)
    {
        app.MapPost("/api/diagnostics/report", async (HttpContext ctx) =>
        {
            if (StubStore.UserOf(ctx) is not { } me) return Results.Unauthorized();
            if (!ctx.Request.HasFormContentType) return Results.BadRequest(new { error_code = "not_multipart" });
            var form = await ctx.Request.ReadFormAsync();
            var manifest = form.Files["manifest"] is { } m ? await BytesAsync(m) : Encoding.UTF8.GetBytes(form["manifest"].ToString());
            if (form.Files["bundle"] is not { } b) return Results.BadRequest(new { error_code = "bundle_missing" });
            var bundle = await BytesAsync(b);
            JsonObject? meta;
            try { meta = JsonNode.Parse(manifest) as JsonObject; }
            catch (System.Text.Json.JsonException) { meta = null; }
            var id = meta?["report_id"]?.GetValue<string>();
            if (meta is null || string.IsNullOrEmpty(id)) return Results.BadRequest(new { error_code = "manifest_invalid" });

            var text = new StringBuilder($"[problem report] {id} from {me.Email} — origin {meta["origin"]}, screen {meta["screen"]}, error {meta["error_code"]}, {bundle.Length} bytes\n");
            text.Append("  manifest: ").Append(meta.ToJsonString()).Append('\n');
            try
            {
                using var zip = new ZipArchive(new MemoryStream(bundle), ZipArchiveMode.Read);
                foreach (var entry in zip.Entries)
                {
                    text.Append($"  file {entry.FullName} ({entry.Length} bytes)\n");
                    if (!entry.FullName.EndsWith(".log", StringComparison.OrdinalIgnoreCase) && !entry.FullName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) continue;
                    using var reader = new StreamReader(entry.Open());
                    var lines = reader.ReadToEnd().Split('\n');
                    foreach (var line in lines.Take(LogLinesShown)) text.Append("    | ").Append(line.TrimEnd('\r')).Append('\n');
                    if (lines.Length > LogLinesShown) text.Append($"    | … {lines.Length - LogLinesShown} more lines\n");
                }
            }
            catch (InvalidDataException) { return Results.BadRequest(new { error_code = "bundle_invalid" }); }
            lock (Reports) Reports[id] = new StubReport(id, me.Id, manifest, bundle);
            Console.Write(text.ToString());
            return Results.Ok(new { status = "stored", report_id = id });
        });

        app.MapDelete("/api/diagnostics/report/{id}", (HttpContext ctx, string id) =>
        {
            if (StubStore.UserOf(ctx) is not { } me) return Results.Unauthorized();
            lock (Reports)
            {
                if (!Reports.TryGetValue(id, out var r) || r.UserId != me.Id) return Results.NotFound();
                Reports.Remove(id);
            }
            Console.WriteLine($"[problem report] {id} deleted by {me.Email}");
            return Results.Ok(new { status = "deleted", report_id = id });
        });

        app.MapPost("/api/feedback", async (HttpContext ctx) =>
        {
            if (StubStore.UserOf(ctx) is not { } me) return Results.Unauthorized();
            if (!ctx.Request.HasFormContentType) return Results.BadRequest(new { error_code = "not_multipart" });
            var form = await ctx.Request.ReadFormAsync();
            var feedback = form.Files["feedback"] is { } f ? Encoding.UTF8.GetString(await BytesAsync(f)) : form["feedback"].ToString();
            if (string.IsNullOrWhiteSpace(feedback)) return Results.BadRequest(new { error_code = "feedback_missing" });
            var now = DateTime.UtcNow;
            var id = $"F-{now:yyyyMMdd}-{now:HHmmss}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant()}";
            var images = form.Files.GetFiles("image");
            Console.WriteLine($"[feedback] {id} from {me.Email}: {feedback}");
            foreach (var image in images) Console.WriteLine($"  image {image.FileName} ({image.ContentType}, {image.Length} bytes)");
            return Results.Ok(new { status = "stored", feedback_id = id });
        });
    }

    /// <summary>The user's stored problem reports (for the data export).</summary>
    internal static List<StubReport> ReportsOf(string userId)
    {
        lock (Reports) return Reports.Values.Where(r => r.UserId == userId).ToList();
    }

    private static async Task<byte[]> BytesAsync(IFormFile file)
    {
        using var mem = new MemoryStream();
        await file.CopyToAsync(mem);
        return mem.ToArray();
    }
}
