/*
 * Holds an assembled diagnostic package: file name and byte pairs in Files, the Entries shown for
 * them, the manifest bytes, and lists of state fields and unread log files. Size, log line count
 * and state bytes are recomputed from these on every access. Only code in the same assembly can
 * create one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrera.Windows.AppStatus.Diagnostics;

public sealed class DiagnosticDraft
{
    internal DiagnosticDraft(
        DiagnosticBundleStatus status,
        string reportId,
        DateTimeOffset incidentAt,
        IReadOnlyList<KeyValuePair<string, byte[]>> files,
        IReadOnlyList<DiagnosticBundleEntry> entries,
        byte[] manifestBytes,
        DiagnosticLogPolicy policy,
        IReadOnlyList<string> stateFields,
        IReadOnlyList<string> failedStateFields,
        IReadOnlyList<string> unreadLogFiles,
        string errorType,
        IReadOnlyList<string>? sampleLines = null)
    {
        // A null sampleLines becomes an empty array, so SampleLines is never null.
        SampleLines = sampleLines ?? Array.Empty<string>();
        Status = status;
        ReportId = reportId;
        IncidentAt = incidentAt;
        Files = files;
        Entries = entries;
        ManifestBytes = manifestBytes;
        LogPolicy = policy;
        StateFields = stateFields;
        FailedStateFields = failedStateFields;
        UnreadLogFiles = unreadLogFiles;
        ErrorType = errorType;
    }

    public DiagnosticBundleStatus Status { get; }
    public string ReportId { get; }
    public DateTimeOffset IncidentAt { get; }
    public IReadOnlyList<DiagnosticBundleEntry> Entries { get; }
    /// <summary>
    /// Sums the sizes declared in Entries, not the lengths in Files.
    /// </summary>
    public long UncompressedBytes => Entries.Sum(e => e.Bytes);
    public DiagnosticLogPolicy LogPolicy { get; }
    /// <summary>
    /// Any policy other than Window counts as trimmed.
    /// </summary>
    public bool Trimmed => LogPolicy != DiagnosticLogPolicy.Window;
    /// <summary>
    /// The log window is centred on IncidentAt and spans twice IncidentWindow.
    /// </summary>
    public DateTimeOffset LogWindowStart => IncidentAt - DiagnosticBundleBuilder.IncidentWindow;
    public DateTimeOffset LogWindowEnd => IncidentAt + DiagnosticBundleBuilder.IncidentWindow;
    public int LogLineCount
    {
        get
        {
            // Only Files whose name exactly matches a Log-kind entry are counted.
            var logNames = new HashSet<string>(
                Entries.Where(e => e.Kind == DiagnosticEntryKind.Log).Select(e => e.Name),
                StringComparer.Ordinal
            );
            var count = 0;
            foreach (var (name, bytes) in Files)
            {
                if (logNames.Contains(name))
                {
                    // Counts newline bytes, so a final line without a trailing newline is missed;
                    // "a\nb" gives 1.
                    count += bytes.AsSpan().Count((byte)'\n');
                }
            }
            return count;
        }
    }
    public IReadOnlyList<string> StateFields { get; }
    public IReadOnlyList<string> FailedStateFields { get; }
    public IReadOnlyList<string> UnreadLogFiles { get; }
    public byte[] ManifestBytes { get; }
    public string ErrorType { get; }
    public IReadOnlyList<string> SampleLines { get; }
    /// <summary>
    /// Yields null when no file is named exactly "state.json", because FirstOrDefault returns a
    /// default pair.
    /// </summary>
    public byte[] StateBytes =>
        Files.FirstOrDefault(f => string.Equals(f.Key, "state.json", StringComparison.Ordinal)).Value;

    internal IReadOnlyList<KeyValuePair<string, byte[]>> Files { get; }
}
