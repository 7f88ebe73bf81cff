using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using Lanrera.Windows.Models;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Imap.Sync;

/// <summary>
/// UIDVALIDITY 가 바뀌는 순간, 이미 받은 로컬 메일에만 있던 칸을 새 행으로 옮겨 심는다.
///
/// 지우고 새로 받으면 <c>Action</c>·<c>AI 데이터표</c>·<c>EmailColorTag</c>·<c>Labels</c> 가 전부 사라진다.
/// 그래서 지우기 <b>직전에 이 칸들만</b> 메일에서 떼어 두고
/// (<see cref="Stash"/>), 새 행이 생긴 직후 같은 Message-ID 의 행에 다시 심는다(<see cref="Apply"/>).
///
/// 안전: 그릇은 계정마다 데이터 디렉터리에 따로 두고, 기한을 넘긴 그릇은 읽을 때 흘려보낸다.
/// 그릇을 못 쓰거나 못 읽으면 예전과 같다 — 그 메일은 새 메일로 받는다.
/// </summary>
public sealed class UidValidityCarry
{
    /// <summary>공용 인스턴스.</summary>
    public static UidValidityCarry Shared { get; } = new();

    /// <summary>
    /// 로컬 칸이 비어 있지 않은 행을 지우기 전에 보관한다. 로컬 값이 하나도 없으면 쓰지 않는다.
    /// </summary>
    /// <returns>보관했거나 할 일이 없으면 <c>true</c>. 그릇에 쓰지 못했으면 <c>false</c>.</returns>
    public bool Stash(string accountEmail, IReadOnlyCollection<EmailEntity> rows)
    {
        try
        {
            var keep = rows.Where(HasLocalValue).ToList();
            if (keep.Count == 0) return true;

            lock (_gate)
            {
                var map = LoadLocked(accountEmail);
                foreach (var e in keep)
                {
                    // Message-IDs are compared ordinally, so IDs differing only in case are kept
                    // under separate keys.
                    if (!map.TryGetValue(e.RfcMessageID, out var list)) map[e.RfcMessageID] = list = new();
                    list.Add(new Entry(e.RfcMessageID, e.FolderRole, e.Action, e.AiSummary, e.EmailColorTag,
                        e.Labels, e.AiDataEntries.Select(a => new AiRow(
                            a.Lang, a.AiSummary, a.ActionJson, a.Status, a.UpdatedAt)).ToList(), DateTime.UtcNow));
                }
                WriteLocked(accountEmail, map);
            }
            Log.Information("[UidValidityCarry] 다시 받을 메일의 로컬 칸 보관 count={Count}", keep.Count);
            return true;
        }
        catch (Exception ex)
        {
            // Any failure, including a failed write, leaves the rows unsaved; the caller gets
            // false and the mail downloads as new.
            Log.Warning("[UidValidityCarry] 보관 실패 — AI 는 다시 요청 · 색 · 라벨은 돌아오지 않는다 code={Code}",
                ex.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// 데이터표에 넣기 <b>직전</b>, 보관해 둔 칸을 같은 Message-ID 의 새 행에 심는다(같은 폴더의 보관본을 먼저 고른다).
    /// 보관본을 찾아 심었으면 <c>true</c>.
    /// </summary>
    /// <remarks>
    /// 보관본은 여기서 떼어 낸다 — 두 번 심지 않게. 새 행의 칸은 비어 있을 때만 채우므로,
    /// 새 행에 이미 값이 있으면 보관본이 덮지 않는다.
    /// </remarks>
    public bool Apply(EmailDbContext ctx, EmailEntity fresh, string accountEmail, string folderRole)
    {
        if (string.IsNullOrEmpty(fresh.RfcMessageID)) return false;
        try
        {
            Entry taken;
            lock (_gate)
            {
                var map = LoadLocked(accountEmail);
                if (!map.TryGetValue(fresh.RfcMessageID, out var list) || list.Count == 0) return false;
                // A stashed entry from the same folder role (case-insensitive) wins; otherwise the
                // oldest entry for that Message-ID is taken, so one copy moved between folders can
                // still be matched.
                taken = list.FirstOrDefault(x => string.Equals(x.FolderRole, folderRole, StringComparison.OrdinalIgnoreCase))
                        ?? list[0];
                // The entry is removed under the lock before anything is applied, so two calls for
                // the same Message-ID never receive the same entry.
                list.Remove(taken);
                if (list.Count == 0) map.Remove(fresh.RfcMessageID);
                // An empty map deletes the file, but the removal above is not written back
                // otherwise; the cached map stays the source of truth until the next Stash writes
                // it out.
                if (map.Count == 0) TryDeleteFile(accountEmail);
            }

            // Each field is filled only when the new row has it empty, so a value the server or a
            // newer sync already set is never overwritten.
            if (string.IsNullOrEmpty(fresh.Action)) fresh.Action = taken.Action;
            if (string.IsNullOrEmpty(fresh.AiSummary)) fresh.AiSummary = taken.AiSummary;
            if (string.IsNullOrEmpty(fresh.EmailColorTag)) fresh.EmailColorTag = taken.ColorTag;
            if (string.IsNullOrEmpty(fresh.Labels)) fresh.Labels = taken.Labels;
            // AI 데이터표는 언어별로 한 줄씩 따로 산다 — 보관한 언어마다 새 행에 한 줄씩 다시 넣는다.
            foreach (var ai in taken.Ai)
            {
                // New AI rows get fresh ids and point at the new row's Id; they are only added to
                // the context, so nothing is stored until the caller saves.
                ctx.EmailAIData.Add(new EmailAIDataEntity
                {
                    Id = Guid.NewGuid(), EmailId = fresh.Id, Lang = ai.Lang, AiSummary = ai.AiSummary,
                    ActionJson = ai.ActionJson, Status = ai.Status, UpdatedAt = ai.UpdatedAt,
                });
            }
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning("[UidValidityCarry] 승계 실패 — 그 메일은 새 메일처럼 받는다 code={Code}", ex.GetType().Name);
            return false;
        }
    }

    /// <summary>계정을 지웠다 — 그 계정의 보관도 함께 치운다.</summary>
    public void Forget(string accountEmail)
    {
        // Clearing the cache as well keeps a later load from bringing back the deleted account's
        // entries.
        lock (_gate) { _byAccount.Remove(accountEmail); TryDeleteFile(accountEmail); }
    }

    /// <summary>Message-ID 가 있고, 로컬에만 있는 칸이 하나라도 채워져 있는가.</summary>
    private static bool HasLocalValue(EmailEntity e)
        => !string.IsNullOrEmpty(e.RfcMessageID)
           && (e.AiDataEntries.Count > 0 || !string.IsNullOrEmpty(e.AiSummary) || !string.IsNullOrEmpty(e.Action)
               || !string.IsNullOrEmpty(e.EmailColorTag) || !string.IsNullOrEmpty(e.Labels));

    private static string PathFor(string accountEmail)
    {
        // The account email is trimmed and lower-cased before hashing, so differently cased
        // spellings share one file; only the first 12 bytes of the SHA-256 are kept, giving 24 hex
        // characters in the file name.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(accountEmail.Trim().ToLowerInvariant())), 0, 12);
        return Path.Combine(AppDataFolder.Root, "uidvalidity-carry", hash + ".json");
    }

    private void TryDeleteFile(string accountEmail)
    {
        try
        {
            var f = PathFor(accountEmail);
            if (File.Exists(f)) File.Delete(f);
        }
        catch (Exception ex)
        {
            Log.Debug("[UidValidityCarry] 파일 지우기 실패(기한이 지나면 버려진다) code={Code}", ex.GetType().Name);
        }
    }

    private void WriteLocked(string accountEmail, Dictionary<string, List<Entry>> map)
    {
        var all = map.Values.SelectMany(v => v).ToList();
        AtomicFile.WriteAllText(PathFor(accountEmail), JsonSerializer.Serialize(all));
    }

    private Dictionary<string, List<Entry>> LoadLocked(string accountEmail)
    {
        // Once an account is cached, the file is not read again and the expiry filter below does
        // not run again for it.
        if (_byAccount.TryGetValue(accountEmail, out var cached)) return cached;

        var map = new Dictionary<string, List<Entry>>(StringComparer.Ordinal);
        var file = PathFor(accountEmail);
        try
        {
            if (File.Exists(file))
            {
                var all = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(file)) ?? new List<Entry>();
                var cutoff = DateTime.UtcNow - MaxAge;
                // Entries exactly MaxAge old are still kept; with 14 days, one saved 13 days ago
                // survives and one saved 15 days ago is dropped.
                var fresh = all.Where(e => e.SavedAt >= cutoff).ToList();
                foreach (var e in fresh)
                {
                    if (!map.TryGetValue(e.Rfc, out var list)) map[e.Rfc] = list = new();
                    list.Add(e);
                }
                // Rewriting only when something expired avoids a write on every first load.
                if (fresh.Count == 0) TryDeleteFile(accountEmail);
                else if (fresh.Count != all.Count) WriteLocked(accountEmail, map);
                if (fresh.Count != all.Count)
                    Log.Information("[UidValidityCarry] 기한 지난 보관 버림 count={Count}", all.Count - fresh.Count);
            }
        }
        catch (Exception ex)
        {
            // An unreadable file yields an empty map that is then cached, so later Stash calls
            // overwrite the file with only new entries.
            Log.Warning("[UidValidityCarry] 보관 파일 못 읽음 — 없는 것으로 친다 code={Code}", ex.GetType().Name);
        }
        _byAccount[accountEmail] = map;
        return map;
    }

    /// <summary>오래된 그릇은 승계할 일이 없다.</summary>
    internal static readonly TimeSpan MaxAge = RetentionPolicy.Keep(
        "device.uid_validity_carry", TimeSpan.FromDays(14));

    internal sealed record Entry(string Rfc, string FolderRole, string? Action, string? AiSummary, string? ColorTag,
                                 string? Labels, List<AiRow> Ai, DateTime SavedAt);

    internal sealed record AiRow(string Lang, string? AiSummary, string? ActionJson, string? Status, DateTime UpdatedAt);

    private readonly object _gate = new();
    private readonly Dictionary<string, Dictionary<string, List<Entry>>> _byAccount = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// 서버의 UIDVALIDITY 가 저장된 값과 달랐음을 알리는 이벤트.
/// </summary>
public sealed record UidValidityChanged(string AccountEmail, string FolderRole) : AppEvent;
