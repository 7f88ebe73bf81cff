/*
 * Builds a problem-report zip in two steps. ComposeAsync gathers every file into an in-memory
 * draft, and Save writes that draft to {ReportId}.zip in the reports folder. Begin and
 * SetIncidentAt record the screen, origin, error code and incident time under _gate, and
 * ComposeAsync copies them once before reading anything. The draft holds the state snapshot and
 * workflow files, the description, log lines within IncidentWindow on each side of the incident,
 * optional org trace files and accepted image attachments. A manifest placed first lists each
 * entry with its size and SHA-256. Static helpers check report ids and images, delete a local copy
 * and export a saved zip.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.AppStatus.Diagnostics;

/// <summary>
/// 문제 보고 묶음(zip) 하나를 만든다 — 문제 시점 앞뒤 <see cref="IncidentWindow"/> 의 로그,
/// 상태(state.json), 설명, 고른 첨부, manifest.json. 보내기와 파일로 저장이 같은 묶음을 쓴다.
/// 묶음은 기기의 보고 폴더(<see cref="DefaultReportsDirectory"/>)에 <c>{보고 번호}.zip</c> 으로 남는다.
/// </summary>
public sealed class DiagnosticBundleBuilder
{
    /// <summary>문제 시점 앞뒤로 싣는 로그 구간(각각).</summary>
    public static readonly TimeSpan IncidentWindow = TimeSpan.FromMinutes(30);
    /// <summary>문제 시점을 되돌릴 수 있는 한계 — 보고를 연 때부터.</summary>
    public static readonly TimeSpan MaxIncidentLookback = TimeSpan.FromDays(7);
    /// <summary>로그 묶음의 상한 — 넘으면 문제 시점에 가까운 줄부터 남긴다.</summary>
    public const int MaxLogBytes = 8 * 1024 * 1024;
    /// <summary>
    /// 5 MiB, that is 5,242,880 bytes; a larger attachment gets TooLarge.
    /// </summary>
    public const int MaxImageBytes = 5 * 1024 * 1024;
    /// <summary>
    /// Number of trailing main-log lines returned as samples in the draft.
    /// </summary>
    public const int SampleLineCount = 5;

    public const string ManifestName = "manifest.json";
    public const string StateName = "state.json";
    public const string DescriptionName = "description.txt";

    /// <summary>
    /// 6 to 64 characters, starting with a letter or digit, then letters, digits, '_', '.' or '-'.
    /// NewReportId's output always fits.
    /// </summary>
    private static readonly Regex ReportIdRx = new("^[A-Za-z0-9][A-Za-z0-9_.-]{5,63}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Captures hour, minute, second and millisecond from a line header; lines without it carry the
    /// previous line's keep decision.
    /// </summary>
    private static readonly Regex LogLineRx = new(@"^\[(\d{2}):(\d{2}):(\d{2})\.(\d{3}) ", RegexOptions.CultureInvariant);
    /// <summary>
    /// Takes the 8-digit day just before an optional _N suffix and ".log", as in a name ending
    /// "yyyyMMdd_2.log".
    /// </summary>
    private static readonly Regex LogDayRx = new(@"(\d{8})(_\d+)?\.log$", RegexOptions.CultureInvariant);

    public static string DefaultReportsDirectory => Path.Combine(AppDataFolder.Root, "reports");

    private readonly string _logDir;
    private readonly string _reportsDir;
    private readonly DiagnosticStateSnapshot? _state;
    /// <summary>
    /// All times here come from this clock: OpenedAt, the report id, and through them the incident
    /// limits.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;
    private readonly object _gate = new();

    /// <summary>
    /// Defaults used when Begin is never called.
    /// </summary>
    private string _screen = "-";
    private DiagnosticReportOrigin _origin = DiagnosticReportOrigin.Settings;
    private string? _errorCode;

    public DiagnosticBundleBuilder(DiagnosticStateSnapshot? state)
        : this(Path.Combine(AppDataFolder.Root, "logs"), DefaultReportsDirectory, state, () => DateTimeOffset.Now)
    {
    }

    internal DiagnosticBundleBuilder(string logDir, string reportsDir, DiagnosticStateSnapshot? state, Func<DateTimeOffset> clock)
    {
        _logDir = logDir;
        _reportsDir = reportsDir;
        _state = state;
        _clock = clock;
        // OpenedAt is fixed here, and the incident starts at the same moment until SetIncidentAt
        // moves it.
        OpenedAt = clock();
        IncidentAt = OpenedAt;
        ReportId = NewReportId(OpenedAt);
    }

    public DateTimeOffset OpenedAt { get; }
    public DateTimeOffset IncidentAt { get; private set; }
    public string ReportId { get; }

    /// <summary>어디서 연 보고인지 적고 보고 번호를 돌려준다.</summary>
    public string Begin(string screen, DiagnosticReportOrigin origin, string? errorCode)
    {
        lock (_gate)
        {
            // A blank screen is stored as "-" and a blank error code as null.
            _screen = string.IsNullOrWhiteSpace(screen) ? "-" : screen;
            _origin = origin;
            _errorCode = string.IsNullOrWhiteSpace(errorCode) ? null : errorCode;
        }
        Log.Information("[문제 보고] 시작 — report={Report} · 종류={Origin} · 화면={Screen} · 코드={Code}",
            ReportId, OriginWire(origin), _screen, _errorCode ?? "-");
        return ReportId;
    }

    /// <summary>문제 시점을 "몇 분 전" 으로 정한다(0 = 보고를 연 때).</summary>
    public void SetIncident(int minutesAgo) => SetIncidentAt(OpenedAt - TimeSpan.FromMinutes(Math.Max(0, minutesAgo)));

    /// <summary>문제 시점을 정한다 — [연 때 − 되돌릴 한계, 연 때] 밖이면 그 끝으로 당긴다. 실제로 쓴 값을 돌려준다.</summary>
    public DateTimeOffset SetIncidentAt(DateTimeOffset at)
    {
        var min = OpenedAt - MaxIncidentLookback;
        // Clamps into [OpenedAt − 7 days, OpenedAt]: 10 days back becomes 7 days back, and 5
        // minutes ahead becomes OpenedAt.
        var effective = at < min ? min : at > OpenedAt ? OpenedAt : at;
        lock (_gate) IncidentAt = effective;
        return effective;
    }

    /// <summary>묶음의 내용을 만든다(저장은 하지 않는다). 실패해도 던지지 않고 ComposeFailed 초안을 돌려준다.</summary>
    public async Task<DiagnosticDraft> ComposeAsync(DiagnosticBundleOptions options, CancellationToken ct = default)
    {
        DateTimeOffset incidentAt;
        string screen;
        DiagnosticReportOrigin origin;
        string? errorCode;
        // One snapshot, so a concurrent SetIncidentAt cannot shift the window partway through
        // composing.
        lock (_gate) { incidentAt = IncidentAt; screen = _screen; origin = _origin; errorCode = _errorCode; }
        try
        {
            var files = new List<KeyValuePair<string, byte[]>>();
            var entries = new List<DiagnosticBundleEntry>();
            // Keeps files and entries in step; the manifest later finds each entry's bytes in
            // files by name.
            void Add(string name, byte[] bytes, DiagnosticEntryKind kind)
            {
                files.Add(new(name, bytes));
                entries.Add(new DiagnosticBundleEntry(name, bytes.LongLength, kind));
            }

            DiagnosticStateResult? state = null;
            if (_state is not null)
            {
                state = await _state.CollectAsync(ct).ConfigureAwait(false);
                Add(StateName, Encoding.UTF8.GetBytes(state.State.ToJsonString(new JsonSerializerOptions { WriteIndented = true })), DiagnosticEntryKind.State);
                foreach (var wf in state.Workflows)
                    Add($"workflows/{SafeName(wf.Id)}.json", Encoding.UTF8.GetBytes(wf.Json), DiagnosticEntryKind.Workflow);
            }

            if (!string.IsNullOrWhiteSpace(options.Description))
                Add(DescriptionName, Encoding.UTF8.GetBytes(options.Description.Trim()), DiagnosticEntryKind.Description);

            // Incident at 12:00 gives a log window of 11:30 to 12:30.
            var from = incidentAt - IncidentWindow;
            var to = incidentAt + IncidentWindow;
            var (logs, policy, unread, samples) = ReadLogs(from, to, options.IncludeDetailLines, ct);
            foreach (var (name, bytes) in logs)
                Add("logs/" + name, bytes, DiagnosticEntryKind.Log);

            if (options.IncludeOrgProposalTraces)
                foreach (var (name, bytes) in ReadOrgTraces(from, to))
                    Add("org-traces/" + name, bytes, DiagnosticEntryKind.OrgTrace);

            var n = 0;
            foreach (var a in options.Attachments ?? Array.Empty<DiagnosticAttachment>())
            {
                // Rejected attachments are skipped silently. Only accepted ones raise n, and
                // screen captures and images share one counter, so the names go screen-1, image-2
                // and so on.
                if (CheckImage(a.Bytes, out var ext) != DiagnosticImageCheck.Ok) continue;
                n++;
                var name = a.Kind == DiagnosticAttachmentKind.ScreenCapture ? $"attachments/screen-{n}.{ext}" : $"attachments/image-{n}.{ext}";
                Add(name, a.Bytes, DiagnosticEntryKind.Attachment);
            }

            var manifest = new JsonObject
            {
                ["schema"] = 1,
                ["report_id"] = ReportId,
                ["origin"] = OriginWire(origin),
                ["screen"] = screen,
                ["error_code"] = errorCode,
                ["opened_at"] = Iso(OpenedAt),
                ["incident_at"] = Iso(incidentAt),
                ["log_from"] = Iso(from),
                ["log_to"] = Iso(to),
                ["log_policy"] = policy == DiagnosticLogPolicy.Window ? "window" : "window_truncated",
                ["detail_lines"] = options.IncludeDetailLines,
                ["app_version"] = SessionLogHeader.AppVersion,
                ["os"] = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                ["user"] = CurrentUserTag(),
                ["state_fields"] = new JsonArray((state?.FieldNames ?? Array.Empty<string>()).Select(s => (JsonNode?)s).ToArray()),
                ["state_failed"] = new JsonArray((state?.FailedFields ?? Array.Empty<string>()).Select(s => (JsonNode?)s).ToArray()),
                ["error_codes"] = new JsonArray((state?.ErrorCodes ?? Array.Empty<string>()).Select(s => (JsonNode?)s).ToArray()),
                ["unread_logs"] = unread.Count,
                ["entries"] = new JsonArray(entries.Select(e => (JsonNode?)new JsonObject
                {
                    // Each hash comes from the first file with the same name.
                    ["name"] = e.Name,
                    ["bytes"] = e.Bytes,
                    ["kind"] = e.Kind.ToString().ToLowerInvariant(),
                    ["sha256"] = Convert.ToHexString(SHA256.HashData(files.First(f => f.Key == e.Name).Value)).ToLowerInvariant(),
                }).ToArray()),
            };
            var manifestBytes = Encoding.UTF8.GetBytes(manifest.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            // The manifest goes first in both lists but is not listed in its own entries, since it
            // was built before this insert.
            files.Insert(0, new(ManifestName, manifestBytes));
            entries.Insert(0, new DiagnosticBundleEntry(ManifestName, manifestBytes.LongLength, DiagnosticEntryKind.Manifest));

            return new DiagnosticDraft(DiagnosticBundleStatus.Ok, ReportId, incidentAt, files, entries, manifestBytes, policy,
                state?.FieldNames ?? Array.Empty<string>(), state?.FailedFields ?? Array.Empty<string>(), unread, string.Empty, samples);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log.Warning("[문제 보고] 묶음 만들기 실패 — report={Report} · {Error}", ReportId, ex.GetType().Name);
            return new DiagnosticDraft(DiagnosticBundleStatus.ComposeFailed, ReportId, incidentAt,
                Array.Empty<KeyValuePair<string, byte[]>>(), Array.Empty<DiagnosticBundleEntry>(), Array.Empty<byte>(),
                DiagnosticLogPolicy.Window, Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), ex.GetType().Name);
        }
    }

    /// <summary>초안을 보고 폴더에 zip 으로 쓴다.</summary>
    public DiagnosticSaveResult Save(DiagnosticDraft draft)
    {
        // A failed draft is never written; its error type is passed through.
        if (draft.Status != DiagnosticBundleStatus.Ok)
            return new DiagnosticSaveResult(DiagnosticBundleStatus.ComposeFailed, draft.ReportId, null, 0, draft.ErrorType);
        var path = Path.Combine(_reportsDir, draft.ReportId + ".zip");
        // The zip is written to a .tmp file first and then moved over the final path, so an
        // existing zip of the same id is replaced only by a complete one.
        var temp = path + ".tmp";
        try
        {
            Directory.CreateDirectory(_reportsDir);
            // The using blocks close the archive and stream before the move, so the zip is
            // finished and the file no longer held.
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                foreach (var (name, bytes) in draft.Files)
                {
                    var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
                    using var es = entry.Open();
                    es.Write(bytes, 0, bytes.Length);
                }
            }
            File.Move(temp, path, overwrite: true);
            var size = new FileInfo(path).Length;
            Log.Information("[문제 보고] 묶음 저장 — report={Report} · {Count}개 · {Bytes}B", draft.ReportId, draft.Entries.Count, size);
            return new DiagnosticSaveResult(DiagnosticBundleStatus.Ok, draft.ReportId, path, size, null);
        }
        catch (Exception ex)
        {
            Log.Warning("[문제 보고] 묶음 저장 실패 — report={Report} · {Error}", draft.ReportId, ex.GetType().Name);
            // On failure the partial temp file is removed if possible.
            try { if (File.Exists(temp)) File.Delete(temp); } catch { /* 임시 파일은 다음 저장이 덮는다 */ }
            return new DiagnosticSaveResult(DiagnosticBundleStatus.WriteFailed, draft.ReportId, null, 0, ex.GetType().Name);
        }
    }

    /// <summary>보내기·저장·내보내기의 결과 한 줄 — 내용·경로는 남기지 않는다.</summary>
    public void LogOutcome(string action, long bytes, string outcome, DiagnosticBundleOptions? options)
        => Log.Information("[문제 보고] {Action} — report={Report} · 결과={Outcome} · {Bytes}B · 자세한 줄 {Detail} · 조직 추적 {Org} · 첨부 {Attach}개",
            action, ReportId, outcome, bytes,
            options?.IncludeDetailLines == true ? "예" : "아니오",
            options?.IncludeOrgProposalTraces == true ? "예" : "아니오",
            options?.Attachments?.Count ?? 0);

    public void LogCancelled() => Log.Information("[문제 보고] 닫음 — report={Report} · 보내거나 저장하지 않음", ReportId);

    /// <summary>지금 로그인한 사용자 표식(<c>#</c> + 8자리 hex). 로그인 전이면 null.</summary>
    public static string? CurrentUserTag()
        => TelemetryRuntime.UserIdHash is { Length: > 0 } uid ? LogPrivacy.Pseudonym(uid) : null;

    /// <summary>
    /// Null is not a report id.
    /// </summary>
    public static bool IsReportId(string? value) => value is not null && ReportIdRx.IsMatch(value);

    /// <summary>
    /// Settings and any unlisted origin map to "settings".
    /// </summary>
    public static string OriginWire(DiagnosticReportOrigin origin) => origin switch
    {
        DiagnosticReportOrigin.ErrorBanner => "error_banner",
        DiagnosticReportOrigin.Feedback => "feedback",
        DiagnosticReportOrigin.Crash => "crash",
        DiagnosticReportOrigin.ErrorStorm => "error_storm",
        _ => "settings",
    };

    /// <summary>붙일 그림 검사 — PNG·JPEG·GIF·WEBP 만, <see cref="MaxImageBytes"/> 까지.</summary>
    public static DiagnosticImageCheck CheckImage(byte[]? bytes, out string extension)
    {
        extension = string.Empty;
        // Null or empty input is checked before the size limit.
        if (bytes is not { Length: > 0 }) return DiagnosticImageCheck.Empty;
        if (bytes.Length > MaxImageBytes) return DiagnosticImageCheck.TooLarge;
        var span = bytes.AsSpan();
        // The type is decided only from the leading bytes. The WEBP check reads bytes 8–11, so it
        // needs at least 12 bytes.
        if (span.StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A })) extension = "png";
        else if (span.StartsWith(new byte[] { 0xFF, 0xD8, 0xFF })) extension = "jpg";
        else if (span.StartsWith("GIF87a"u8) || span.StartsWith("GIF89a"u8)) extension = "gif";
        else if (span.Length >= 12 && span.StartsWith("RIFF"u8) && span.Slice(8, 4).SequenceEqual("WEBP"u8)) extension = "webp";
        return extension.Length == 0 ? DiagnosticImageCheck.NotImage : DiagnosticImageCheck.Ok;
    }

    /// <summary>기기에 남은 묶음을 지운다 — 없으면 이미 지운 것으로 본다.</summary>
    public static bool DeleteLocalCopy(string? zipPath)
    {
        // No path counts as already deleted and returns true.
        if (string.IsNullOrEmpty(zipPath)) return true;
        try
        {
            if (File.Exists(zipPath)) File.Delete(zipPath);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning("[문제 보고] 기기 사본을 못 지움 — {Error}", ex.GetType().Name);
            return false;
        }
    }

    public static async Task<DiagnosticBundleStatus> ExportToAsync(string zipPath, Stream destination)
    {
        try
        {
            // A missing zip returns NotFound without touching the destination. The caller's stream
            // is flushed but left open.
            if (!File.Exists(zipPath)) return DiagnosticBundleStatus.NotFound;
            await using var source = File.OpenRead(zipPath);
            await source.CopyToAsync(destination).ConfigureAwait(false);
            await destination.FlushAsync().ConfigureAwait(false);
            return DiagnosticBundleStatus.Ok;
        }
        catch (Exception ex)
        {
            Log.Warning("[문제 보고] 내보내기 실패 — {Error}", ex.GetType().Name);
            return DiagnosticBundleStatus.ExportFailed;
        }
    }

    public static DiagnosticBundleStatus ExportTo(string zipPath, string destinationPath)
    {
        try
        {
            if (!File.Exists(zipPath)) return DiagnosticBundleStatus.NotFound;
            // An existing file at the destination is overwritten.
            File.Copy(zipPath, destinationPath, overwrite: true);
            return DiagnosticBundleStatus.Ok;
        }
        catch (Exception ex)
        {
            Log.Warning("[문제 보고] 내보내기 실패 — {Error}", ex.GetType().Name);
            return DiagnosticBundleStatus.ExportFailed;
        }
    }

    // ─── 로그 ───────────────────────────────────────────────────────────────
    // 로그 파일은 하루 한 파일(이름 끝 yyyyMMdd.log), 줄머리는 [HH:mm:ss.fff LVL] — 현지 시각.
    // 줄머리 없는 줄(예외 자리표)은 앞 줄에 붙는다.
    private (List<KeyValuePair<string, byte[]>> logs, DiagnosticLogPolicy policy, List<string> unread, List<string> samples)
        ReadLogs(DateTimeOffset from, DateTimeOffset to, bool includeDetail, CancellationToken ct)
    {
        var result = new List<KeyValuePair<string, byte[]>>();
        var unread = new List<string>();
        var samples = new List<string>();
        var policy = DiagnosticLogPolicy.Window;
        // No log folder yields no logs, Window policy and an empty unread list.
        if (!Directory.Exists(_logDir)) return (result, policy, unread, samples);

        // Line headers are local time, so the window is turned into local times before comparing.
        var fromLocal = from.ToLocalTime().DateTime;
        var toLocal = to.ToLocalTime().DateTime;
        var picked = new List<(string name, List<string> lines)>();
        // The ordinal order of file names sets the read order, which sets the order of the sample
        // lines.
        foreach (var path in Directory.EnumerateFiles(_logDir, "*.log").OrderBy(p => p, StringComparer.Ordinal))
        {
            ct.ThrowIfCancellationRequested();
            var name = Path.GetFileName(path);
            // Files with "-detail-" in their name are read only when detail lines are asked for.
            if (!includeDetail && name.Contains("-detail-", StringComparison.Ordinal)) continue;
            var m = LogDayRx.Match(name);
            // Files without a parseable day in the name are skipped.
            if (!m.Success || !DateTime.TryParseExact(m.Groups[1].Value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)) continue;
            // A window from 23:40 to 00:40 reads the files of both days.
            if (day.Date < fromLocal.Date || day.Date > toLocal.Date) continue;
            try
            {
                var lines = new List<string>();
                var keep = false;
                // Shared read, write and delete access lets a log that is still being written be
                // read.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream, Encoding.UTF8);
                string? line;
                while ((line = reader.ReadLine()) is not null)
                {
                    var lm = LogLineRx.Match(line);
                    if (lm.Success)
                    {
                        // A line's time is the file's day plus the header time, so a file holds
                        // only its own day.
                        var at = day.Date + new TimeSpan(0, int.Parse(lm.Groups[1].Value, CultureInfo.InvariantCulture),
                            int.Parse(lm.Groups[2].Value, CultureInfo.InvariantCulture), int.Parse(lm.Groups[3].Value, CultureInfo.InvariantCulture),
                            int.Parse(lm.Groups[4].Value, CultureInfo.InvariantCulture));
                        // The decision stays for the following headerless lines, so a stack trace
                        // goes with its header. Headerless lines before the first header are
                        // dropped.
                        keep = at >= fromLocal && at <= toLocal;
                    }
                    if (keep) lines.Add(line);
                }
                if (lines.Count > 0) picked.Add((name, lines));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable file is named in unread, and its count goes into the manifest.
                unread.Add(name);
                Log.Debug("[문제 보고] 로그 파일을 못 읽음 — {Error}", ex.GetType().Name);
            }
        }

        // 상한을 넘으면 파일마다 앞쪽(오래된) 줄부터 덜어 낸다.
        long total = picked.Sum(p => p.lines.Sum(l => (long)Encoding.UTF8.GetByteCount(l) + 1));
        // Each line costs its UTF-8 bytes plus one for the "\n" joiner. Each pass removes the
        // oldest line of the file with the most lines, not the most bytes.
        while (total > MaxLogBytes)
        {
            var biggest = picked.OrderByDescending(p => p.lines.Count).First();
            // Stops once the largest file is empty, so the loop always ends.
            if (biggest.lines.Count == 0) break;
            total -= Encoding.UTF8.GetByteCount(biggest.lines[0]) + 1;
            biggest.lines.RemoveAt(0);
            policy = DiagnosticLogPolicy.WindowTruncated;
        }
        foreach (var (name, lines) in picked.Where(p => p.lines.Count > 0))
            result.Add(new(name, Encoding.UTF8.GetBytes(string.Join("\n", lines) + "\n")));
        // Samples are the last five kept lines of the non-detail files, taken across files in read
        // order.
        var main = picked.Where(p => !p.name.Contains("-detail-", StringComparison.Ordinal)).SelectMany(p => p.lines).ToList();
        samples.AddRange(main.Skip(Math.Max(0, main.Count - SampleLineCount)));
        return (result, policy, unread, samples);
    }

    private IEnumerable<KeyValuePair<string, byte[]>> ReadOrgTraces(DateTimeOffset from, DateTimeOffset to)
    {
        var list = new List<KeyValuePair<string, byte[]>>();
        try
        {
            if (!Directory.Exists(_logDir)) return list;
            foreach (var path in Directory.EnumerateFiles(_logDir, "org-proposal-*.json"))
            {
                // Trace files are chosen by last write time in UTC, not by their content. A read
                // failure stops the scan and returns what was read so far.
                var at = File.GetLastWriteTimeUtc(path);
                if (at < from.UtcDateTime || at > to.UtcDateTime) continue;
                list.Add(new(Path.GetFileName(path), File.ReadAllBytes(path)));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Debug("[문제 보고] 조직 추적 파일을 못 읽음 — {Error}", ex.GetType().Name);
        }
        return list;
    }

    /// <summary>
    /// "lr-", the UTC time as yyyyMMdd-HHmmss, "-", then six lowercase hex digits from three random
    /// bytes: 25 characters, which matches ReportIdRx.
    /// </summary>
    private static string NewReportId(DateTimeOffset at)
        => "lr-" + at.UtcDateTime.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-"
           + Convert.ToHexString(RandomNumberGenerator.GetBytes(3)).ToLowerInvariant();

    private static string SafeName(string id) => Regex.Replace(id ?? "-", "[^A-Za-z0-9_.-]", "_");

    /// <summary>
    /// UTC with milliseconds and a literal Z, whatever the offset of the input.
    /// </summary>
    private static string Iso(DateTimeOffset at) => at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
}
