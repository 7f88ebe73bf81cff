/*
 * Decides, by file name alone, which files in a log directory are main-tier or detail-tier app
 * logs. It deletes them by age and total size, in one-time migration purges, or all at once, and
 * it builds the Serilog file logger that writes them. Prune and NeedsPrune read the same tier
 * listing from TierFiles, so they agree on which files count. The one-time purges record
 * completion in flag files, which lets later calls skip them. SegmentMarkerHooks is handed to
 * CreateFileLogger and uses MarkerLine to put a header line at the top of each file the sink
 * opens.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Lanrera.Windows.NetworkCanvas;
using Lanrera.Windows.Utilities;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;
using Serilog.Parsing;
using Serilog.Sinks.File;

namespace Lanrera.Windows.ViewModels;

/// <summary>
/// 앱 로그 파일의 이름 규칙·보관 정리·파일 로거 구성.
/// </summary>
public static class LogFiles
{
    /// <summary>
    /// The file sink and MarkerFormatter share this template, so the marker line has the same
    /// layout as ordinary events.
    /// </summary>
    public const string OutputTemplate = "[{Timestamp:HH:mm:ss.fff} {Level:u3}] {SourceContext} {Message:lj}{TraceSuffix}{ExceptionLine}{NewLine}";
    /// <summary>
    /// AppLogNameRx accepts names built from both the longer and the shorter prefix family, so
    /// files from either count as app logs in the age, size and detail purges.
    /// </summary>
    public const string MainPrefix = "lanrera-avalonia-";
    public const string DetailPrefix = "lanrera-avalonia-detail-";
    public const string WpfMainPrefix = "lanrera-";
    public const string WpfDetailPrefix = "lanrera-detail-";
    /// <summary>
    /// PurgeLegacyOnce and PurgeLegacyRootOnce return at once, doing nothing, when the matching
    /// flag file exists.
    /// </summary>
    public const string FormatFlagName = ".log-format-v2";
    public const string LegacyRootFlagName = ".log-legacy-root-v1";

    public static readonly TimeSpan MainRetention = RetentionPolicy.Keep("device.logs_main", TimeSpan.FromDays(7));
    public static readonly TimeSpan DetailRetention = RetentionPolicy.Keep("device.logs_detail", TimeSpan.FromHours(24));
    /// <summary>
    /// The sink's own age limit is one day longer than the tier retention. For example, if Keep
    /// yields seven days, the sink limit is eight.
    /// </summary>
    public static readonly TimeSpan MainSinkTimeLimit = MainRetention + TimeSpan.FromDays(1);
    public static readonly TimeSpan DetailSinkTimeLimit = DetailRetention + TimeSpan.FromDays(1);
    public static readonly long FileSizeLimitBytes = RetentionPolicy.FileBytes("device.logs_main", 50L * 1024 * 1024);
    public static readonly int RetainedFileCountCap = RetentionPolicy.Count("device.logs_main", 31);
    public static readonly long MainMaxTotalBytes = RetentionPolicy.Bytes("device.logs_main", 300L * 1024 * 1024);
    public static readonly long DetailMaxTotalBytes = RetentionPolicy.Bytes("device.logs_detail", 200L * 1024 * 1024);

    /// <summary>
    /// The detail group decides the tier. A name with the detail prefix, eight digits and
    /// "_003.log" matches with the group set; the same name without "detail-" matches with it
    /// unset. The underscore number is the sequence the Serilog file sink appends when it rolls on
    /// size.
    /// </summary>
    private static readonly Regex AppLogNameRx = new(
        "^lanrera-(?:avalonia-)?(?<detail>detail-)?\\d{8}(?:_\\d{3,})?\\.log$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly MessageTemplateTextFormatter MarkerFormatter =
        new(OutputTemplate, CultureInfo.InvariantCulture);

    /// <summary>
    /// The template is parsed once; MarkerLine supplies its Level and Diag properties for each
    /// file.
    /// </summary>
    private static readonly MessageTemplate MarkerTemplate =
        new MessageTemplateParser().Parse("[log] 파일 이어짐 — 최소 수준 {Level} · 진단 모드 {Diag}");

    /// <summary>삭제 결과 — 나이로 지운 수, 용량으로 지운 수, 실패 수, 지운 바이트.</summary>
    public readonly record struct PruneResult(int AgeDeleted, int SizeDeleted, int Failed, long Bytes)
    {
        public int Deleted => AgeDeleted + SizeDeleted;
    }

    /// <summary>새 로그 파일이 열릴 때마다 현재 최소 수준·진단 모드를 첫 줄로 남긴다.</summary>
    public sealed class SegmentMarkerHooks : FileLifecycleHooks
    {
        /// <summary>
        /// These are delegates, read on every file open, so each marker shows the level and
        /// diagnostic state at that moment rather than at construction.
        /// </summary>
        private readonly Func<LogEventLevel> _level;
        private readonly Func<bool> _diagnosticOn;

        public SegmentMarkerHooks(Func<LogEventLevel> level, Func<bool> diagnosticOn)
        {
            _level = level;
            _diagnosticOn = diagnosticOn;
        }

        /// <summary>
        /// The marker bytes go straight into the stream before Serilog writes any event. Errors are
        /// swallowed so a failed marker never stops the file from opening, and the same stream
        /// comes back unwrapped.
        /// </summary>
        public override Stream OnFileOpened(string path, Stream underlyingStream, Encoding encoding)
        {
            try
            {
                var bytes = encoding.GetBytes(MarkerLine(_level(), _diagnosticOn(), DateTimeOffset.Now));
                underlyingStream.Write(bytes, 0, bytes.Length);
            }
            catch
            {
            }
            return underlyingStream;
        }
    }

    public static bool IsAppLogFile(string fileName) => AppLogNameRx.IsMatch(fileName);

    /// <summary>
    /// The whole pattern must match, so a name that contains "detail-" but breaks the pattern is
    /// not a detail log.
    /// </summary>
    public static bool IsDetailLogFile(string fileName)
    {
        var match = AppLogNameRx.Match(fileName);
        return match.Success && match.Groups["detail"].Success;
    }

    /// <summary>로그 형식 변경 뒤 한 번, 이전 형식의 앱 로그를 지운다. 일부가 지워지지 않으면
    /// 보류 표식을 남겨 그 뒤에 쓰인 파일은 건드리지 않고 다음 실행에서 다시 시도한다.</summary>
    public static (bool Ran, int Deleted, int Failed) PurgeLegacyOnce(string logDir)
    {
        try
        {
            // A missing directory is created, so a fresh install still gets the flag written after
            // an empty scan.
            if (!Directory.Exists(logDir))
            {
                Directory.CreateDirectory(logDir);
            }
            var flag = Path.Combine(logDir, FormatFlagName);
            if (File.Exists(flag))
            {
                return (false, 0, 0);
            }
            var pending = flag + ".pending";
            // The first run has no pending file, so the cutoff is MaxValue and every app log is a
            // candidate. After a failed run, only files last written before the pending file's
            // write time are candidates, which protects logs the new format wrote since then.
            var cutoff = File.Exists(pending) ? File.GetLastWriteTimeUtc(pending) : DateTime.MaxValue;
            int deleted = 0;
            int failed = 0;
            foreach (var path in Directory.GetFiles(logDir))
            {
                // Files written at or after the cutoff are skipped, not counted as failures.
                if (!IsAppLogFile(Path.GetFileName(path)) || File.GetLastWriteTimeUtc(path) >= cutoff)
                {
                    continue;
                }
                try
                {
                    File.Delete(path);
                    deleted++;
                }
                catch
                {
                    failed++;
                }
            }
            // The flag is written only when nothing failed. The pending file is created once and
            // not rewritten, so the cutoff stays at the first failing run.
            if (failed == 0)
            {
                AtomicFile.WriteAllText(flag, $"v2 {DateTime.UtcNow:o}\n");
                if (File.Exists(pending))
                {
                    File.Delete(pending);
                }
            }
            else if (!File.Exists(pending))
            {
                AtomicFile.WriteAllText(pending, $"failed={failed} {DateTime.UtcNow:o}\n");
            }
            return (true, deleted, failed);
        }
        catch
        {
            // Any unexpected exception reports Ran false with zero counts, even if some files were
            // already deleted.
            return (false, 0, 0);
        }
    }

    /// <summary>예전 위치에 남은 앱 로그를 한 번 지운다. 예전 위치가 표식 위치와 같으면 하지 않는다.</summary>
    public static (bool Ran, int Deleted, int Failed) PurgeLegacyRootOnce(string legacyLogDir, string flagDir, string mainPrefix, string detailPrefix)
    {
        try
        {
            // Blank arguments return without writing a flag, so the purge is attempted again on
            // the next call.
            if (string.IsNullOrWhiteSpace(legacyLogDir) || string.IsNullOrWhiteSpace(mainPrefix) || string.IsNullOrWhiteSpace(detailPrefix))
            {
                return (false, 0, 0);
            }
            var flag = Path.Combine(flagDir, LegacyRootFlagName);
            if (File.Exists(flag))
            {
                return (false, 0, 0);
            }
            char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            // Full paths are compared with trailing separators trimmed and case ignored. When both
            // directories are the same, the method returns without writing the flag.
            if (string.Equals(
                    Path.GetFullPath(legacyLogDir).TrimEnd(separators),
                    Path.GetFullPath(flagDir).TrimEnd(separators),
                    StringComparison.OrdinalIgnoreCase))
            {
                return (false, 0, 0);
            }
            // Built from the escaped prefixes, this pattern matches only the two given families,
            // unlike AppLogNameRx.
            var nameRx = new Regex(
                "^(?:" + Regex.Escape(detailPrefix) + "|" + Regex.Escape(mainPrefix) + ")\\d{8}(?:_\\d{3,})?\\.log$",
                RegexOptions.CultureInvariant);
            int deleted = 0;
            int failed = 0;
            // A missing legacy directory counts as zero deletions and zero failures, so the flag
            // is still written.
            if (Directory.Exists(legacyLogDir))
            {
                foreach (var path in Directory.GetFiles(legacyLogDir))
                {
                    if (!nameRx.IsMatch(Path.GetFileName(path)))
                    {
                        continue;
                    }
                    if (TryDelete(path))
                    {
                        deleted++;
                    }
                    else
                    {
                        failed++;
                    }
                }
            }
            if (failed == 0)
            {
                Directory.CreateDirectory(flagDir);
                AtomicFile.WriteAllText(flag, $"v1 {DateTime.UtcNow:o}\n");
            }
            return (true, deleted, failed);
        }
        catch
        {
            return (false, 0, 0);
        }
    }

    public static (int Deleted, int Failed) PruneOlderThan(string logDir, TimeSpan maxAge, DateTime nowUtc, bool detail)
    {
        // A size cap of long.MaxValue can never be exceeded, so only age deletions happen and
        // SizeDeleted is always zero.
        var result = Prune(logDir, maxAge, long.MaxValue, nowUtc, detail);
        return (result.AgeDeleted, result.Failed);
    }

    /// <summary>보관 기간을 넘긴 파일을 지운 뒤, 합계가 상한을 넘으면 가장 오래된 것부터 지운다.
    /// 가장 새 파일 하나는 남긴다.</summary>
    public static PruneResult Prune(string logDir, TimeSpan maxAge, long maxTotalBytes, DateTime nowUtc, bool detail)
    {
        int ageDeleted = 0;
        int sizeDeleted = 0;
        int failed = 0;
        long bytes = 0L;
        var kept = new List<(string Path, DateTime LastWriteUtc, long Length)>();
        foreach (var file in TierFiles(logDir, detail))
        {
            // A file exactly maxAge old is kept. Files that fail age deletion also stay in the
            // list, so they still count toward the size total.
            if (nowUtc - file.LastWriteUtc <= maxAge)
            {
                kept.Add(file);
            }
            else if (TryDelete(file.Path))
            {
                ageDeleted++;
                bytes += file.Length;
            }
            else
            {
                failed++;
                kept.Add(file);
            }
        }

        long total = 0L;
        foreach (var file in kept)
        {
            total += file.Length;
        }

        // A lone file is never deleted for size, however large.
        if (total > maxTotalBytes && kept.Count > 1)
        {
            // The list is sorted oldest first by last write time, with ties broken by ordinal file
            // name so the order is stable.
            kept.Sort((a, b) => a.LastWriteUtc != b.LastWriteUtc
                ? a.LastWriteUtc.CompareTo(b.LastWriteUtc)
                : StringComparer.Ordinal.Compare(Path.GetFileName(a.Path), Path.GetFileName(b.Path)));
            // The loop stops before the last entry, so the newest file survives. For example,
            // three 100 MB files with a 150 MB cap give a total of 300: deleting the first leaves
            // 200, deleting the second leaves 100, and the loop stops. A failed delete leaves the
            // total unchanged, so the loop moves on to the next file.
            for (int i = 0; i < kept.Count - 1 && total > maxTotalBytes; i++)
            {
                if (TryDelete(kept[i].Path))
                {
                    sizeDeleted++;
                    bytes += kept[i].Length;
                    total -= kept[i].Length;
                }
                else
                {
                    failed++;
                }
            }
        }
        return new PruneResult(ageDeleted, sizeDeleted, failed, bytes);
    }

    /// <summary>
    /// Applies the same age and size tests as Prune and returns true exactly when Prune would
    /// attempt at least one deletion. It stops at the first expired file.
    /// </summary>
    public static bool NeedsPrune(string logDir, TimeSpan maxAge, long maxTotalBytes, DateTime nowUtc, bool detail)
    {
        var files = TierFiles(logDir, detail);
        long total = 0L;
        foreach (var file in files)
        {
            if (nowUtc - file.LastWriteUtc > maxAge)
            {
                return true;
            }
            total += file.Length;
        }
        return files.Count > 1 && total > maxTotalBytes;
    }

    private static List<(string Path, DateTime LastWriteUtc, long Length)> TierFiles(string logDir, bool detail)
    {
        var result = new List<(string Path, DateTime LastWriteUtc, long Length)>();
        string[] paths;
        try
        {
            // If the directory cannot be listed, the result is an empty list rather than an
            // exception.
            paths = Directory.Exists(logDir) ? Directory.GetFiles(logDir) : Array.Empty<string>();
        }
        catch
        {
            return result;
        }
        foreach (var path in paths)
        {
            var name = Path.GetFileName(path);
            if (!IsAppLogFile(name) || IsDetailLogFile(name) != detail)
            {
                continue;
            }
            try
            {
                // A file removed between listing and this read makes Length throw, and it is
                // skipped.
                var info = new FileInfo(path);
                result.Add((path, info.LastWriteTimeUtc, info.Length));
            }
            catch
            {
            }
        }
        return result;
    }

    public static (int Deleted, int Failed) PurgeDetail(string logDir, LogScrubSink? gate)
    {
        return PurgeDetail(logDir, gate, out _);
    }

    /// <summary>상세 로그와 조직 추천 추적 파일을 모두 지운다.</summary>
    public static (int Deleted, int Failed) PurgeDetail(string logDir, LogScrubSink? gate, out int orgTraces)
    {
        // Detail files are deleted first. Trace cleanup runs even if that step counted failures.
        var result = PurgeDetailFiles(logDir, gate);
        orgTraces = PurgeAllOrgTraces(logDir);
        return result;
    }

    internal static (int Deleted, int Failed) PurgeDetailFiles(string logDir, LogScrubSink? gate)
    {
        int deleted = 0;
        int failed = 0;

        // The local function updates the outer counters, so counts made before an exception are
        // kept.
        void DeleteAll()
        {
            foreach (var file in TierFiles(logDir, detail: true))
            {
                if (TryDelete(file.Path))
                {
                    deleted++;
                }
                else
                {
                    failed++;
                }
            }
        }

        try
        {
            if (gate != null)
            {
                gate.ReleaseFileWhile(DeleteAll);
            }
            else
            {
                DeleteAll();
            }
        }
        catch
        {
            // An exception escaping the deletion adds one failure on top of the counts already
            // made.
            failed++;
        }
        return (deleted, failed);
    }

    internal static int PruneOrgTraces(string logDir)
    {
        try
        {
            // Only the exception type name is logged, at Debug, and the method reports zero.
            return OrgProposalService.PurgeOldTraces(logDir, null);
        }
        catch (Exception ex)
        {
            Log.Debug("[log] 조직 추천 추적 파일 보관 정리 실패 — {Kind}", ex.GetType().Name);
            return 0;
        }
    }

    internal static int PurgeAllOrgTraces(string logDir)
    {
        try
        {
            return OrgProposalService.PurgeAllTraces(logDir);
        }
        catch (Exception ex)
        {
            Log.Debug("[log] 조직 추천 추적 파일 정리 실패 — {Kind}", ex.GetType().Name);
            return 0;
        }
    }

    /// <summary>
    /// File.Delete does not throw for a file that is already gone, so such a file counts as deleted
    /// and its listed length is added to the bytes freed.
    /// </summary>
    private static bool TryDelete(string path)
    {
        try
        {
            File.Delete(path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>날짜별로 나뉘고 크기 상한에서 이어지는 파일 로거.</summary>
    public static Serilog.Core.Logger CreateFileLogger(string path, bool detail, FileLifecycleHooks hooks)
    {
        // Files roll daily and also on FileSizeLimitBytes. The sink keeps at most
        // RetainedFileCountCap files and drops files older than the tier's sink time limit. The
        // hooks run for every newly opened file.
        return new LoggerConfiguration()
            .MinimumLevel.Verbose()
            .WriteTo.File(
                path,
                restrictedToMinimumLevel: LogEventLevel.Verbose,
                outputTemplate: OutputTemplate,
                formatProvider: CultureInfo.InvariantCulture,
                fileSizeLimitBytes: FileSizeLimitBytes,
                levelSwitch: null,
                buffered: false,
                shared: false,
                flushToDiskInterval: null,
                rollingInterval: RollingInterval.Day,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: RetainedFileCountCap,
                encoding: null,
                hooks: hooks,
                retainedFileTimeLimit: detail ? DetailSinkTimeLimit : MainSinkTimeLimit)
            .CreateLogger();
    }

    /// <summary>
    /// A synthetic Information event at the given time is rendered through the shared template. The
    /// level is written as its enum name, and the line ends with the template's newline.
    /// </summary>
    public static string MarkerLine(LogEventLevel minimumLevel, bool diagnosticOn, DateTimeOffset at)
    {
        var logEvent = new LogEvent(at, LogEventLevel.Information, null, MarkerTemplate, new List<LogEventProperty>
        {
            new LogEventProperty("Level", new ScalarValue(minimumLevel.ToString())),
            new LogEventProperty("Diag", new ScalarValue(diagnosticOn ? "켜짐" : "꺼짐")),
        });
        using var writer = new StringWriter(CultureInfo.InvariantCulture);
        MarkerFormatter.Format(logEvent, writer);
        return writer.ToString();
    }
}
