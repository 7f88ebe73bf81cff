using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using Serilog;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.EmailControl;

/// <summary>
/// A named placeholder quick-reply.
/// </summary>
public sealed class ReplyTemplate
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    /// <summary>UTC timestamp of the last modification.</summary>
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Loads, observes and persists user quick-reply templates as a single JSON file in Local AppData.
/// Changes push straight to disk (in-memory list edits are already applied).
/// </summary>
public sealed class ReplyTemplateStore
{
    // ── Singleton ──────────────────────────────────────────────────────────────
    /// <summary>Process-wide singleton shared across the entire application.</summary>
    public static readonly ReplyTemplateStore Shared = new();

    /// <summary>
    /// Path override used by unit tests; null means the bound per-account location.
    /// ReloadForAccount rebinds that location on an account switch.
    /// </summary>
    private readonly string? _storagePathOverride;

    /// <summary>
    /// Lazily constructed so that a failure to resolve the data folder surfaces WITH the failing
    /// caller's stack trace instead of a bare static type-initializer failure inside Shared.
    /// </summary>
    private GuardedJsonFile<List<ReplyTemplate>>? _file;
    /// <summary>
    /// The path delegate is evaluated on every access, so a rebind of _boundPath takes effect
    /// without rebuilding _file.
    /// </summary>
    private GuardedJsonFile<List<ReplyTemplate>> StoreFile => _file ??= new GuardedJsonFile<List<ReplyTemplate>>(
        () => _storagePathOverride ?? (_boundPath ??= StoragePath), "[ReplyTemplates/EmailControl]");

    // ── Static path helpers (mirrors AppSettings) ─────────────────────────────

    /// <summary>
    /// Per-account location — templates are personal (signature-like content) and move with the
    /// account rather than following the mail store's cloud folder.
    /// </summary>
    private static string StoragePath => Core.AccountDataFolder.PathFor("reply-templates.json");

    /// <summary>
    /// Log identifier of the store file: the containing folder and the file name, not the full path.
    /// </summary>
    private static string StoragePathForLog
    {
        get
        {
            try
            {
                var p = StoragePath;
                // For a path like ".../acct/reply-templates.json", this logs
                // "acct/reply-templates.json".
                return System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(p)) + "/" + System.IO.Path.GetFileName(p);
            }
            catch { return "reply-templates.json (데이터 루트 없음)"; }
        }
    }

    // ── Public surface ─────────────────────────────────────────────────────────

    /// <summary>Bindable collection of all known templates (order = insertion order).</summary>
    public ObservableCollection<ReplyTemplate> Templates { get; } = new();

    /// <summary>The folder the store is currently bound to; only ReloadForAccount rebinds it.</summary>
    private string? _boundPath;

    public ReplyTemplateStore()
    {
        // Load runs before subscribing, so the first account notification reloads state that
        // already exists.
        Load();
        Core.AccountDataFolder.Subscribe(this, s => s.ReloadForAccount());
    }

    /// <summary>
    /// Account switch: rebind to that account's folder and reload the collection. Posted through
    /// the UI thread because the switch notification may arrive on another thread.
    /// </summary>
    private void ReloadForAccount()
    {
        UiThread.RunOrPost(
            () =>
            {
                // The path is rebound before Load, so the read uses the new account's file;
                // clearing first keeps the previous account's templates from surviving an empty or
                // failed load.
                _boundPath = StoragePath;
                Templates.Clear();
                Load();
            });
    }

    /// <summary>Creates a store backed by a specific file path. Used by tests.</summary>
    internal ReplyTemplateStore(string storagePath)
    {
        _storagePathOverride = storagePath;
        Load();
    }

    /// <summary>Adds or replaces a template by <see cref="ReplyTemplate.Id"/>, then persists.</summary>
    public void Save(ReplyTemplate template)
    {
        // The timestamp is refreshed on every save, including replacements, and always in UTC.
        template.UpdatedAt = DateTime.UtcNow;

        var index = -1;
        for (var i = 0; i < Templates.Count; i++)
            if (Templates[i].Id == template.Id) { index = i; break; }

        if (index >= 0)
            Templates[index] = template;
        else
            Templates.Add(template);

        Log.Information(
            "[ReplyTemplates/EmailControl] 템플릿 {Op} — id={Id} name={Name} bodyLen={Len} total={Total}",
            index >= 0 ? "수정" : "추가", template.Id,
            LogPrivacy.Shape(template.Name), template.Body?.Length ?? 0, Templates.Count);

        Persist();
    }

    /// <summary>Removes the template with <paramref name="id"/>, then persists.</summary>
    public void Delete(Guid id)
    {
        var before = Templates.Count;
        // The loop walks backwards so RemoveAt keeps the remaining indices valid and removes every
        // duplicate Id.
        for (var i = Templates.Count - 1; i >= 0; i--)
            if (Templates[i].Id == id) Templates.RemoveAt(i);

        Log.Information(
            "[ReplyTemplates/EmailControl] 템플릿 삭제 — id={Id} removed={Removed} total={Total}",
            id, before - Templates.Count, Templates.Count);

        Persist();
    }

    // ── Private ────────────────────────────────────────────────────────────────

    private void Load()
    {
        var data = StoreFile.Load();
        // A null result from a missing, transient or corrupt file leaves the current collection
        // untouched, not cleared.
        if (data is null) return;

        Templates.Clear();
        foreach (var t in data) Templates.Add(t);
    }

    private void Persist()
    {
        try
        {
            // Snapshot built at the call: Templates is a bound ObservableCollection.
            if (StoreFile.Save(() => Templates.ToList(), MergeRecovered))
                Log.Debug(
                    "[ReplyTemplates/EmailControl] 저장 — {Count}개 {Path}",
                    Templates.Count, StoragePathForLog);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[ReplyTemplates/EmailControl] reply-templates.json 저장 실패 — {Path} ({Count}개, 다음 실행에 변경이 사라진다)",
                StoragePathForLog, Templates.Count);
        }
    }

    /// <summary>Adds disk templates this copy does not have — keyed by Id, existing ones win.</summary>
    private void MergeRecovered(List<ReplyTemplate> disk)
    {
        var known = new HashSet<Guid>(Templates.Select(t => t.Id));
        foreach (var t in disk)
            if (known.Add(t.Id)) Templates.Add(t);
    }
}
