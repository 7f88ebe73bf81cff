/*
 * Keeps small JSON marker files beside diagnostic report zips in the reports folder, so that an
 * unsent or automatically built report can be offered again to the same user later. Mark and
 * MarkAuto write a marker through Write. Scan reads the markers that carry a given user tag, drops
 * markers whose zip is gone, and returns the rest oldest first. ResendAsync takes the manifest out
 * of the zip, uploads it, and then either clears the marker or rewrites it with one more attempt.
 * Discard removes the marker, and for automatic bundles the zip as well. Marker writes and deletes
 * share one lock inside an instance.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using Serilog;

namespace Lanrera.Windows.AppStatus.Diagnostics;

/// <summary>기기에 남아 다음에 보낼지 물을 보고 하나.</summary>
public sealed record DiagnosticPendingReport(
    string ReportId,
    string ZipPath,
    string UserTag,
    string LastStatus,
    int Attempts,
    DateTimeOffset MarkedAt);

/// <summary>
/// 보내지 못한 보고·자동 묶음의 "다음에 물을" 표시 — 보고 폴더의 <c>{보고 번호}.pending.json</c>.
/// 표시는 사용자 표식과 함께 남아, 그 사용자가 다시 로그인했을 때만 찾아진다.
/// </summary>
public sealed class DiagnosticPendingReports
{
    /// <summary>
    /// Cap on send attempts, checked in ResendAsync against Attempts + 1. A marker starts at 0, and
    /// failed resends rewrite it as 1, 2, 3 and then 4. The fifth failed resend sees 4 + 1 &gt;= 5
    /// and clears the marker instead of writing 5.
    /// </summary>
    public const int MaxAttempts = 5;
    /// <summary>
    /// A marker's file name is the report id followed by this suffix, and Scan finds markers by
    /// enumerating this pattern.
    /// </summary>
    private const string Suffix = ".pending.json";
    /// <summary>
    /// Status strings stored for automatic bundles. IsAutoStatus matches them, and Discard deletes
    /// the zip only when the status is one of them.
    /// </summary>
    private const string AutoCrash = "auto_crash";
    private const string AutoErrorStorm = "auto_error_storm";

    private readonly string _dir;
    /// <summary>
    /// Guards marker writes and deletes within this instance, so Write, Clear and Discard do not
    /// interleave on the same files.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Uses the bundle builder's default folder, so markers sit beside the zips they refer to.
    /// </summary>
    public DiagnosticPendingReports() : this(DiagnosticBundleBuilder.DefaultReportsDirectory) { }

    public DiagnosticPendingReports(string reportsDir) => _dir = reportsDir;

    /// <summary>자동 묶음(크래시·같은 오류 반복)이 남긴 표시인가.</summary>
    public static bool IsAutoStatus(string? status) => status is AutoCrash or AutoErrorStorm;

    /// <summary>나중에 다시 보내면 될 수도 있는 실패인가 — 묶음 자체·크기·거절 문제는 아니다.</summary>
    public static bool ShouldRetry(DiagnosticUploadStatus status) => status is
        DiagnosticUploadStatus.DailyLimit or DiagnosticUploadStatus.RateLimited or DiagnosticUploadStatus.StorageUnavailable
        or DiagnosticUploadStatus.Unauthorized or DiagnosticUploadStatus.ServerError or DiagnosticUploadStatus.BadResponse
        or DiagnosticUploadStatus.NetworkError or DiagnosticUploadStatus.Timeout or DiagnosticUploadStatus.Cancelled;

    /// <summary>보내지 못한 보고를 표시한다 — 사용자 표식이 없으면 누구에게도 물을 수 없어 쓰지 않는다.</summary>
    public bool Mark(string reportId, string? userTag, DiagnosticUploadStatus status)
        => Write(reportId, userTag, DiagnosticReportUploader.StatusWire(status), 0);

    /// <summary>자동 묶음을 표시한다(status = auto_crash · auto_error_storm).</summary>
    public bool MarkAuto(string reportId, string? userTag, string status) => Write(reportId, userTag, status, 0);

    /// <summary>표시를 지운다(보냈거나 더 묻지 않는다). 묶음은 그대로 둔다.</summary>
    public void Clear(string reportId)
    {
        // Ids that DiagnosticBundleBuilder.IsReportId rejects are ignored, so only ids that pass
        // that check are ever combined into a marker path.
        if (!DiagnosticBundleBuilder.IsReportId(reportId)) return;
        // File.Delete does not throw for a file that does not exist, so clearing an absent marker
        // does nothing. Any other failure is only logged at debug level.
        try { lock (_gate) File.Delete(MarkPath(reportId)); }
        catch (Exception ex) { Log.Debug("[문제 보고] 다시 물을 표시를 못 지움 — {Error}", ex.GetType().Name); }
    }

    /// <summary>이 사용자의 표시 중 묶음이 아직 있는 것.</summary>
    public IReadOnlyList<DiagnosticPendingReport> Scan(string? userTag)
    {
        var found = new List<DiagnosticPendingReport>();
        // An empty list comes back when there is no user tag, because no marker could match it,
        // and also when the folder does not exist yet.
        if (string.IsNullOrEmpty(userTag) || !Directory.Exists(_dir)) return found;
        foreach (var path in Directory.EnumerateFiles(_dir, "*" + Suffix))
        {
            try
            {
                // Each marker is parsed on its own. Content that is not a JSON object is skipped,
                // and a parse or read exception is caught below, so one bad file does not end the
                // scan.
                if (JsonNode.Parse(File.ReadAllText(path, Encoding.UTF8)) is not JsonObject o) continue;
                var id = (string?)o["report"];
                var tag = (string?)o["user"];
                // The id read from the file is checked again. The tag must equal the given tag
                // exactly, with an ordinal comparison, and markers of other users are left
                // untouched.
                if (!DiagnosticBundleBuilder.IsReportId(id) || !string.Equals(tag, userTag, StringComparison.Ordinal)) continue;
                var zip = ZipPath(id!);
                if (!File.Exists(zip))
                {
                    // 묶음이 없으면 보낼 것이 없다 — 표시만 치운다.
                    Clear(id!);
                    continue;
                }
                // A missing or unparseable timestamp leaves `at` at DateTimeOffset's default
                // value, so such entries sort first. A timestamp written without an offset is read
                // as UTC.
                DateTimeOffset.TryParse((string?)o["at"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at);
                // A missing status becomes "-", and missing attempts become 0.
                found.Add(new DiagnosticPendingReport(id!, zip, tag!, (string?)o["status"] ?? "-", (int?)o["attempts"] ?? 0, at));
            }
            catch (Exception ex)
            {
                Log.Debug("[문제 보고] 다시 물을 표시를 못 읽음 — {Error}", ex.GetType().Name);
            }
        }
        // Oldest marks come first. A marker rewritten by ResendAsync gets a fresh timestamp, so it
        // moves toward the end.
        return found.OrderBy(r => r.MarkedAt).ToList();
    }

    /// <summary>표시된 보고를 다시 보낸다. 보냈으면 표시를 지우고, 실패면 시도 수를 올리거나(다시 될 만하고 상한 안) 표시를 지운다.</summary>
    public async Task<DiagnosticUploadResult> ResendAsync(DiagnosticPendingReport item, DiagnosticReportUploader uploader, CancellationToken ct)
    {
        byte[] manifest;
        // The manifest is read before any upload. If the zip cannot be opened or has no manifest
        // entry, the marker is cleared and BundleMissing is returned without contacting the
        // uploader.
        try { manifest = ReadManifest(item.ZipPath); }
        catch (Exception ex)
        {
            Log.Warning("[문제 보고] 다시 보내기 — report={Report} · 묶음을 못 읽음 {Error}", item.ReportId, ex.GetType().Name);
            Clear(item.ReportId);
            return new DiagnosticUploadResult(DiagnosticUploadStatus.BundleMissing, null, null, 0, 0, null);
        }
        var result = await uploader.UploadAsync(item.ReportId, manifest, item.ZipPath, ct).ConfigureAwait(false);
        // The marker is cleared on Stored, on a status that ShouldRetry rejects, or once the
        // attempt cap is reached. Otherwise the marker is rewritten with the new status and
        // Attempts + 1. Example: Attempts 2 with NetworkError gives a marker with attempts 3.
        if (result.Status == DiagnosticUploadStatus.Stored || !ShouldRetry(result.Status) || item.Attempts + 1 >= MaxAttempts)
            Clear(item.ReportId);
        else
            Write(item.ReportId, item.UserTag, DiagnosticReportUploader.StatusWire(result.Status), item.Attempts + 1);
        return result;
    }

    /// <summary>표시를 버린다 — 자동 묶음은 묶음째 지운다.</summary>
    public bool Discard(DiagnosticPendingReport item)
    {
        try
        {
            lock (_gate)
            {
                var mark = MarkPath(item.ReportId);
                // Existence is checked before deleting because File.Delete gives no sign of
                // whether a file was there. The return value reports whether a marker existed.
                var existed = File.Exists(mark);
                File.Delete(mark);
                // Only automatic bundles lose their zip here. A zip that belongs to any other
                // status stays on disk.
                if (IsAutoStatus(item.LastStatus) && File.Exists(item.ZipPath)) File.Delete(item.ZipPath);
                return existed;
            }
        }
        catch (Exception ex)
        {
            Log.Warning("[문제 보고] 보내지 못한 보고를 못 지움 — {Error}", ex.GetType().Name);
            return false;
        }
    }

    private bool Write(string reportId, string? userTag, string status, int attempts)
    {
        // A marker without a user tag could never be found by Scan, so nothing is written and
        // false is returned. Invalid ids are refused the same way.
        if (string.IsNullOrEmpty(userTag) || !DiagnosticBundleBuilder.IsReportId(reportId)) return false;
        try
        {
            var json = new JsonObject
            {
                ["report"] = reportId,
                ["user"] = userTag,
                ["status"] = status,
                ["attempts"] = attempts,
                ["at"] = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            }.ToJsonString();
            lock (_gate)
            {
                // Creates the reports folder when the first marker is written.
                Directory.CreateDirectory(_dir);
                // The path depends only on the id, so ResendAsync rewrites an existing marker by
                // writing to the same path again.
                Utilities.AtomicFile.WriteAllText(MarkPath(reportId), json);
            }
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning("[문제 보고] 다시 물을 표시를 못 씀 — report={Report} · {Error}", reportId, ex.GetType().Name);
            return false;
        }
    }

    private static byte[] ReadManifest(string zipPath)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        // A missing manifest entry throws FileNotFoundException, so ResendAsync handles it the
        // same way as an unreadable zip.
        var entry = zip.GetEntry(DiagnosticBundleBuilder.ManifestName) ?? throw new FileNotFoundException(DiagnosticBundleBuilder.ManifestName);
        using var s = entry.Open();
        using var ms = new MemoryStream();
        // The whole manifest entry is copied into memory, and those bytes are what ResendAsync
        // uploads.
        s.CopyTo(ms);
        return ms.ToArray();
    }

    private string MarkPath(string reportId) => Path.Combine(_dir, reportId + Suffix);
    /// <summary>
    /// The bundle is expected as the report id plus ".zip", in the same folder as its marker.
    /// </summary>
    private string ZipPath(string reportId) => Path.Combine(_dir, reportId + ".zip");
}
