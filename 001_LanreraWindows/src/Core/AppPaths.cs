using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Core;

/// <summary>
/// Where the app keeps its files under the data root (<see cref="AppDataFolder.Root"/>):
/// <c>UserStore.db</c>, one <c>EmailModel-&lt;account&gt;.db</c> per mail account (with its
/// <c>-owner</c> record and <c>.parked-&lt;tag&gt;</c> copies), <c>WorkflowStore-&lt;account&gt;.db</c>,
/// and the logs, cache, secrets, attachments and exports folders. Also the wipe/purge steps of
/// sign-out and account deletion.
/// </summary>
public sealed class AppPaths
{
    private const string EmailStorePrefix = "EmailModel-";
    private const string WorkflowStorePrefix = "WorkflowStore-";
    /// <summary>The entries a wipe could not delete, for the next start to delete (JSON array of paths).</summary>
    internal const string PendingWipeMarkerName = "pending-wipe.json";
    private static readonly string[] SqliteSidecars = { "", "-wal", "-shm" };

    public AppPaths() : this(AppDataFolder.Root) { }

    public AppPaths(string rootDir)
    {
        RootDir = rootDir;
        Directory.CreateDirectory(RootDir);
    }

    /// <summary>The app data root.</summary>
    public string RootDir { get; }

    public string UserStorePath => Path.Combine(RootDir, "UserStore.db");
    public string LogDir => Path.Combine(RootDir, "logs");
    public string CacheDir => Path.Combine(RootDir, "cache");
    public string SecretsDir => Path.Combine(RootDir, "secrets");
    private string AttachmentsRoot => Path.Combine(RootDir, "attachments");
    private string ExportsDir => Path.Combine(RootDir, "exports");
    private string PendingWipeMarkerPath => Path.Combine(RootDir, PendingWipeMarkerName);

    /// <summary>True when the last wipe left items behind that no later start will retry.</summary>
    public bool WipeRetryLost { get; private set; }

    // ── account keys ─────────────

    /// <summary>The one spelling of an account address used for keys and file names: trimmed, lower case.</summary>
    public static string NormalizeAccountKey(string accountKey) =>
        (accountKey ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>An account key made safe as one file-name segment (every other character becomes '_').</summary>
    public static string SafeEmailFileName(string key)
    {
        var sb = new StringBuilder((key ?? string.Empty).Length);
        foreach (var c in key ?? string.Empty)
            sb.Append(char.IsAsciiLetterOrDigit(c) || c is '.' or '@' or '-' or '_' or '+' ? c : '_');
        var s = sb.ToString();
        // "." and ".." would name the parent folders.
        return s.Trim('.').Length == 0 ? "_" + s : s;
    }

    /// <summary>
    /// The owner record a mail store writes for its session's account (16 hex characters of the
    /// key's SHA-256); null for an empty key.
    /// </summary>
    public static string? AccountOwnerTag(string? accountKey)
    {
        var key = NormalizeAccountKey(accountKey ?? string.Empty);
        if (key.Length == 0) return null;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).Substring(0, 16).ToLowerInvariant();
    }

    // ── stores ─────────────

    public string EmailStorePathFor(string email) =>
        Path.Combine(RootDir, EmailStorePrefix + SafeEmailFileName(NormalizeAccountKey(email)) + ".db");

    public string EmailStoreOwnerPathFor(string email) => EmailStorePathFor(email) + "-owner";

    public string EmailStoreParkedPathFor(string email, string tag) => EmailStorePathFor(email) + ".parked-" + tag;

    /// <summary>The mail store of the account with its SQLite sidecars (-wal, -shm).</summary>
    public string[] AccountStoreFilePathsFor(string email)
    {
        var db = EmailStorePathFor(email);
        return SqliteSidecars.Select(s => db + s).ToArray();
    }

    /// <summary>The workflow store of the account with its SQLite sidecars.</summary>
    public string[] WorkflowStorePathsFor(string accountKey)
    {
        var db = Path.Combine(RootDir, WorkflowStorePrefix + SafeEmailFileName(NormalizeAccountKey(accountKey)) + ".db");
        return SqliteSidecars.Select(s => db + s).ToArray();
    }

    /// <summary>Every per-account workflow store file (<c>WorkflowStore-*.db</c>) in the root.</summary>
    public IEnumerable<string> WorkflowStoreFiles()
    {
        if (!Directory.Exists(RootDir)) return Array.Empty<string>();
        return Directory.GetFiles(RootDir, WorkflowStorePrefix + "*.db");
    }

    /// <summary>The account's attachments folder, created if missing.</summary>
    public string AttachmentsDirFor(string email)
    {
        var dir = AttachmentsDirPathFor(email);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>The account's attachments folder path (not created).</summary>
    public string AttachmentsDirPathFor(string email) =>
        Path.Combine(AttachmentsRoot, SafeEmailFileName(NormalizeAccountKey(email)));

    /// <summary>A file path under the open account's folder (see <see cref="AccountDataFolder"/>).</summary>
    public string GetPath(string relative) => AccountDataFolder.PathUnder(RootDir, relative);

    /// <summary>A folder under the open account's folder, created if missing.</summary>
    public string GetDir(string relative) => AccountDataFolder.DirUnder(RootDir, relative);

    // ── wipe / purge ─────────────

    /// <summary>Deletes everything under the data root. Returns entries deleted and entries that survived.</summary>
    public (int deleted, int failed) WipeAllLocalState()
    {
        var survivors = new List<string>();
        var result = DeleteChildren(RootDir, p => !IsWipeMarker(p), survivors);
        var temp = SweepTempCopies(null, "wipe_all", survivors);
        var total = (result.deleted + temp.deleted, result.failed + temp.failed);
        NoteWipeLeftovers(survivors);
        Log.Information("[AppPaths] 전체 지움 — 지움 {Deleted} · 실패 {Failed}", total.Item1, total.Item2);
        return total;
    }

    /// <summary>A second pass over what a full wipe left (files released late by other processes).</summary>
    public (int deleted, int failed) SweepAfterWipe()
    {
        var pending = ReadWipeMarker();
        var survivors = new List<string>();
        var result = DeleteChildren(RootDir, p => !IsWipeMarker(p), survivors);
        // Leftovers outside the root (temporary copies) are listed in the marker only.
        var rest = DeletePaths(pending.Where(p => !string.Equals(Path.GetDirectoryName(p), RootDir, StringComparison.Ordinal)), survivors);
        NoteWipeLeftovers(survivors);
        return (result.deleted + rest.deleted, result.failed + rest.failed);
    }

    /// <summary>
    /// At start: deletes once more what the last wipe could not (the entries its marker lists), then
    /// drops the marker — one retry, so an entry this process holds open is not retried at every start.
    /// </summary>
    public void RetryPendingWipeAtBoot()
    {
        var pending = ReadWipeMarker();
        if (pending.Count == 0 && !File.Exists(PendingWipeMarkerPath)
            && PendingMarkerFallback.TryRead(RootDir, PendingWipeMarkerName) is null) return;
        var result = DeletePaths(pending, null);
        NoteWipeLeftovers(new List<string>());
        if (result.failed > 0)
            Log.Warning("[AppPaths] 지난 지움의 잔재 다시 지움 — 지움 {Deleted} · 또 실패 {Failed}(더 다시 하지 않는다)", result.deleted, result.failed);
        else
            Log.Information("[AppPaths] 지난 지움의 잔재 다시 지움 — 지움 {Deleted}", result.deleted);
    }

    /// <summary>Deletes the temporary copies under <see cref="AppDataFolder.TempRoot"/>; with an account, only its own.</summary>
    public (int deleted, int failed) SweepTempCopies(string? accountEmail, string? reason) =>
        SweepTempCopies(accountEmail, reason, null);

    /// <summary>Deletes the temporary copies last written longer ago than <paramref name="olderThan"/>.</summary>
    public (int deleted, int failed) SweepTempCopies(TimeSpan olderThan, string? reason)
    {
        var cutoff = DateTime.UtcNow - olderThan;
        return SweepTempMatching(p => LastWriteUtc(p) < cutoff, reason, null);
    }

    private (int deleted, int failed) SweepTempCopies(string? accountEmail, string? reason, List<string>? survivors)
    {
        var safe = string.IsNullOrWhiteSpace(accountEmail) ? null : SafeEmailFileName(NormalizeAccountKey(accountEmail));
        return SweepTempMatching(p => safe is null || Path.GetFileName(p).Contains(safe, StringComparison.OrdinalIgnoreCase), reason, survivors);
    }

    private static (int deleted, int failed) SweepTempMatching(Func<string, bool> match, string? reason, List<string>? survivors)
    {
        string temp;
        try { temp = AppDataFolder.TempRoot; }
        catch (Exception ex) { Log.Warning("[AppPaths] 임시 폴더를 못 정함 kind={Kind}", ex.GetType().Name); return (0, 0); }
        var result = DeleteChildren(temp, match, survivors);
        if (result.deleted + result.failed > 0)
            Log.Information("[AppPaths] 임시 사본 지움 reason={Reason} — 지움 {Deleted} · 실패 {Failed}", reason ?? "-", result.deleted, result.failed);
        return result;
    }

    private static DateTime LastWriteUtc(string path) =>
        Directory.Exists(path) ? Directory.GetLastWriteTimeUtc(path) : File.GetLastWriteTimeUtc(path);

    /// <summary>Deletes exported data files.</summary>
    public (int deleted, int failed) PurgeDataExports(string reason)
    {
        var result = DeleteChildren(ExportsDir, _ => true);
        if (result.deleted + result.failed > 0)
            Log.Information("[AppPaths] 내보낸 파일 지움 reason={Reason} — 지움 {Deleted} · 실패 {Failed}", reason, result.deleted, result.failed);
        return result;
    }

    /// <summary>Deletes the log files.</summary>
    public (int deleted, int failed) PurgeLogs(string reason)
    {
        var result = DeleteChildren(LogDir, _ => true);
        Log.Information("[AppPaths] 로그 지움 reason={Reason} — 지움 {Deleted} · 실패 {Failed}", reason, result.deleted, result.failed);
        return result;
    }

    /// <summary>
    /// The departing account's share of the common folders: its account folder, the exports and
    /// the temporary copies. Other accounts' files stay.
    /// </summary>
    public (int deleted, int failed) PurgeForDepartingAccount(string reason)
    {
        int deleted = 0, failed = 0;
        var key = AccountDataFolder.CurrentKey;
        if (key is not null)
        {
            AccountDataFolder.Close(reason, RootDir);
            if (AccountDataFolder.DeleteAccountFolder(RootDir, key)) deleted++; else failed++;
        }
        var exports = PurgeDataExports(reason);
        var temp = SweepTempCopies(null, reason);
        deleted += exports.deleted + temp.deleted;
        failed += exports.failed + temp.failed;
        return (deleted, failed);
    }

    /// <summary>Deletes the files and folders directly under <paramref name="dir"/> that match; a survivor counts as failed.</summary>
    private static (int deleted, int failed) DeleteChildren(string dir, Func<string, bool> match, List<string>? survivors = null)
    {
        if (!Directory.Exists(dir)) return (0, 0);
        string[] entries;
        try { entries = Directory.GetFileSystemEntries(dir); }
        catch (Exception ex)
        {
            Log.Warning("[AppPaths] 폴더를 못 읽음 kind={Kind}", ex.GetType().Name);
            survivors?.Add(dir);
            return (0, 1);
        }
        return DeletePaths(entries.Where(match), survivors);
    }

    /// <summary>Deletes each file or folder; one that is still there afterwards counts as failed.</summary>
    private static (int deleted, int failed) DeletePaths(IEnumerable<string> paths, List<string>? survivors)
    {
        int deleted = 0, failed = 0;
        foreach (var entry in paths)
        {
            try
            {
                if (Directory.Exists(entry)) Directory.Delete(entry, recursive: true);
                else File.Delete(entry);
            }
            catch (Exception ex)
            {
                Log.Debug("[AppPaths] 지우기 실패 kind={Kind}", ex.GetType().Name);
            }
            if (File.Exists(entry) || Directory.Exists(entry)) { failed++; survivors?.Add(entry); }
            else deleted++;
        }
        return (deleted, failed);
    }

    private bool IsWipeMarker(string path) => string.Equals(path, PendingWipeMarkerPath, StringComparison.Ordinal);

    /// <summary>
    /// Records what a wipe left for the next start (beside the stores, else in the fallback place), or
    /// clears the record when nothing is left. <see cref="WipeRetryLost"/> is set when neither place
    /// could be written.
    /// </summary>
    private void NoteWipeLeftovers(List<string> survivors)
    {
        if (survivors.Count == 0)
        {
            try { if (File.Exists(PendingWipeMarkerPath)) File.Delete(PendingWipeMarkerPath); }
            catch (Exception ex) { Log.Warning("[AppPaths] 지움 표식을 못 지움 kind={Kind}", ex.GetType().Name); }
            PendingMarkerFallback.Delete(RootDir, PendingWipeMarkerName);
            WipeRetryLost = false;
            return;
        }
        var json = JsonSerializer.Serialize(survivors.Distinct(StringComparer.Ordinal).ToList());
        try
        {
            Directory.CreateDirectory(RootDir);
            AtomicFile.WriteAllText(PendingWipeMarkerPath, json);
            PendingMarkerFallback.Delete(RootDir, PendingWipeMarkerName);
            WipeRetryLost = false;
        }
        catch (Exception ex)
        {
            Log.Warning("[AppPaths] 지움 표식을 못 씀 — 둘째 자리로 kind={Kind}", ex.GetType().Name);
            WipeRetryLost = !PendingMarkerFallback.Write(RootDir, PendingWipeMarkerName, json);
        }
    }

    /// <summary>The entries the last wipe left (empty when there is no record or it cannot be read).</summary>
    private List<string> ReadWipeMarker()
    {
        string? json = null;
        try { if (File.Exists(PendingWipeMarkerPath)) json = File.ReadAllText(PendingWipeMarkerPath); }
        catch (Exception ex) { Log.Warning("[AppPaths] 지움 표식을 못 읽음 kind={Kind}", ex.GetType().Name); }
        json ??= PendingMarkerFallback.TryRead(RootDir, PendingWipeMarkerName);
        if (string.IsNullOrWhiteSpace(json)) return new List<string>();
        try
        {
            // Only entries under the data root or its temporary folder are taken.
            string temp = AppDataFolder.TempRoot;
            return (JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>())
                .Where(p => !string.IsNullOrEmpty(p)
                            && (p.StartsWith(RootDir + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                                || p.StartsWith(temp + Path.DirectorySeparatorChar, StringComparison.Ordinal)))
                .ToList();
        }
        catch (Exception ex)
        {
            Log.Warning("[AppPaths] 지움 표식이 깨짐 — 무시 kind={Kind}", ex.GetType().Name);
            return new List<string>();
        }
    }
}
