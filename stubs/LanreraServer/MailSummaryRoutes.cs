// Stand-in for the Lanrera server's mail summary route (POST /email/swag/fetch): for each mail the client sends, the
// summary is its first key sentence (*#/0) with the next key lines as its overview (*#/1..), worked out from the mail's
// own text with no model; a mail naming a day or a deadline gets a remind proposal (remind_date, remind_title) and one
// that asks something gets a reply proposal. Too little text answers the status "too_short". Not the real server.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LanreraServer;

public static class MailSummaryRoutes
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/email/swag/fetch", (HttpContext ctx) => LlmRoutes.Signed(ctx, body =>
            Results.Json(new { docs = LlmRoutes.Array(body, "docs").Select(Summarize).ToList() })));
    }

    internal static object Summarize(JsonObject doc)
    {
        var subject = LlmRoutes.Str(doc, "subject");
        var text = LlmRoutes.Str(doc, "body");
        var lines = Plain.KeyLines(text, 4);
        var id = LlmRoutes.Str(doc, "id");
        var account = LlmRoutes.Str(doc, "accountEmail");
        if (lines.Count == 0)
            return new { id, accountEmail = account, summaryStatus = "too_short" };

        var summary = "*#/0" + Plain.Clip(lines[0], 160) + string.Concat(lines.Skip(1).Select((l, i) => $"*#/{i + 1}" + Plain.Clip(l, 160)));
        var action = new JsonObject();
        var sent = DateTimeOffset.FromUnixTimeSeconds(doc["timestamp"] is JsonValue t && t.TryGetValue<long>(out var ts) ? ts : DateTimeOffset.UtcNow.ToUnixTimeSeconds()).LocalDateTime;
        if (RemindDate(text, sent) is { } when)
        {
            action["remind_date"] = when.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            action["remind_title"] = Plain.Clip(subject.Length > 0 ? subject : lines[0], 60);
        }
        if (Plain.Sentences(text).FirstOrDefault(s => s.EndsWith('?')) is { } question)
            action["reply"] = Plain.Clip(question, 160);
        return new
        {
            id,
            accountEmail = account,
            subject,
            aiSummary = summary,
            action = action.Count > 0 ? action : null,
            summaryStatus = "done",
        };
    }

    /// <summary>The day the mail names (an ISO date, a weekday, "tomorrow", "today"), at 09:00; null when it names none.</summary>
    internal static DateTime? RemindDate(string text, DateTime sent)
    {
        var iso = Regex.Match(text, @"\b(\d{4})-(\d{2})-(\d{2})\b");
        if (iso.Success && DateTime.TryParseExact(iso.Value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return d.AddHours(9);
        if (Regex.IsMatch(text, @"\btomorrow\b|내일", RegexOptions.IgnoreCase)) return sent.Date.AddDays(1).AddHours(9);
        if (Regex.IsMatch(text, @"\b(today|tonight|end of day|EOD)\b|오늘", RegexOptions.IgnoreCase)) return sent.Date.AddHours(17);
        var weekday = Regex.Match(text, @"\b(monday|tuesday|wednesday|thursday|friday|saturday|sunday)\b", RegexOptions.IgnoreCase);
        if (weekday.Success && Enum.TryParse<DayOfWeek>(weekday.Value, true, out var day))
            return sent.Date.AddDays(((int)day - (int)sent.DayOfWeek + 7) % 7 is 0 ? 7 : ((int)day - (int)sent.DayOfWeek + 7) % 7).AddHours(9);
        return null;
    }
}
