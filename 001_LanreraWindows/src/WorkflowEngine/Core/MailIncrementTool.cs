/*
 * Tracks which collected mail rows are already handled, so repeated workflow runs only process new
 * mail. DedupKey derives a row's key, and SelectNew drops rows whose key or local id is in a seen
 * set. Advance returns a new cursor with newly collected keys appended and the oldest trimmed past
 * a cap. LoadCursor and SaveCursor persist a cursor as JSON in one file per state key, falling
 * back to an empty cursor on any read problem. Because Advance stores keys of the same form that
 * SelectNew checks, a cursor's SeenIds can serve as the seen set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Lanrera.Windows.Core;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Utilities;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Core
{
    /// <summary>
    /// SeenIds is kept in insertion order, oldest first, which is what lets Advance trim from the
    /// front.
    /// </summary>
    public sealed class MailCollectCursor
    {
        public List<string> SeenIds { get; set; } = new();

        /// <summary>
        /// Each access builds a fresh instance, so mutating one empty cursor never affects another.
        /// </summary>
        public static MailCollectCursor Empty => new() { SeenIds = new List<string>() };
    }

    public static class MailIncrementTool
    {
        /// <summary>
        /// Once more than this many keys are held, the oldest are dropped, and mail under a dropped
        /// key can be selected again.
        /// </summary>
        public const int SeenIdsCap = 5000;

        private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = false };

        public static string DedupKey(Dictionary<string, string> row)
        {
            // Prefers the RFC Message-ID, falls back to the local "id", and yields an empty string
            // when neither is present.
            var rfc = row.TryGetValue("rfcMessageID", out var r) ? r : string.Empty;
            if (!string.IsNullOrEmpty(rfc))
            {
                return rfc;
            }

            return row.TryGetValue("id", out var id) ? id : string.Empty;
        }

        public static List<Dictionary<string, string>> SelectNew(
            IReadOnlyList<Dictionary<string, string>> rows,
            HashSet<string> seen)
        {
            var kept = new List<Dictionary<string, string>>();
            foreach (var row in rows)
            {
                var key = DedupKey(row);
                // A row with no key cannot be deduplicated, so it is kept on every pass.
                if (key.Length == 0)
                {
                    kept.Add(row);
                    continue;
                }

                if (seen.Contains(key))
                {
                    continue;
                }

                // Also checks the local id, so a row is skipped when either its RFC id or its
                // local id is in the seen set.
                var id = row.TryGetValue("id", out var idV) ? idV : string.Empty;
                if (id.Length > 0 && seen.Contains(id))
                {
                    continue;
                }

                kept.Add(row);
            }

            return kept;
        }

        public static MailCollectCursor Advance(
            MailCollectCursor cursor,
            IReadOnlyList<string> collectedKeys)
        {
            // Copies the list so the input cursor is left unchanged; the known set rejects keys
            // already stored and repeats within collectedKeys.
            var list = new List<string>(cursor.SeenIds);
            var known = new HashSet<string>(list);
            foreach (var key in collectedKeys)
            {
                if (key.Length == 0 || known.Contains(key))
                {
                    continue;
                }

                list.Add(key);
                known.Add(key);
            }

            // With 4990 stored keys and 20 new ones the count is 5010, so RemoveRange(0, 10) drops
            // the ten oldest.
            if (list.Count > SeenIdsCap)
            {
                list.RemoveRange(0, list.Count - SeenIdsCap);
            }

            return new MailCollectCursor { SeenIds = list };
        }

        public static MailCollectCursor LoadCursor(string stateKey)
        {
            try
            {
                var path = CursorPath(stateKey);
                // A missing file is the normal first-run case and returns an empty cursor without
                // logging.
                if (!File.Exists(path))
                {
                    return MailCollectCursor.Empty;
                }

                var json = File.ReadAllText(path);
                // The same options are used to serialize, so property names round-trip; the
                // default options match names case-sensitively.
                var loaded = JsonSerializer.Deserialize<MailCollectCursor>(json, JsonOpts);
                if (loaded is null)
                {
                    // 손상(JSON null) 구분 — 빈 커서는 창 전체 재수집으로 이어지므로 반드시 흔적을 남긴다(조용한 폴백 금지).
                    Log.Warning("[MailIncrementTool] 커서 손상(JSON null) — 빈 커서로 대체, 창 전체 재수집(중복 처리 위험) stateKey={StateKey} {Len}자",
                        stateKey, json.Length);
                    return MailCollectCursor.Empty;
                }

                return loaded;
            }
            catch (Exception ex)
            {
                // 읽기 실패해도 빈 커서로 대체는 유지하되 흔적을 남긴다(조용한 폴백 금지): 빈 커서는 창 전체 재수집으로 이어지므로 운영상 알아야 한다.
                Log.Warning(ex, "[MailIncrementTool] 커서 읽기 실패 — 빈 커서로 대체, 창 전체 재수집(중복 처리 위험) stateKey={StateKey} 원인={Kind}", stateKey, ex.GetType().Name);
                return MailCollectCursor.Empty;
            }
        }

        public static void SaveCursor(string stateKey, MailCollectCursor cursor)
        {
            try
            {
                var path = CursorPath(stateKey);
                // The directory is created first because the cursor folder may not exist yet.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                AtomicFile.WriteAllText(path, JsonSerializer.Serialize(cursor, JsonOpts));
            }
            catch (Exception ex)
            {
                // 디스크 가득/권한 오류면 커서 갱신이 조용히 계속 실패해 폴백이 선발령되며 중복 발령이 난다 — 흔적을 남겨 운영자가 인지.
                Log.Warning(ex, "[MailIncrementTool] 커서 저장 실패(stateKey={StateKey})", stateKey);
            }
        }

        private static string CursorDirectory() =>
            AccountDataFolder.DirUnder(AppDataFolder.Root, "workflow-cursors");

        /// <summary>
        /// Any character that is not a letter or digit becomes '_', so "inbox/daily:1" maps to
        /// "inbox_daily_1.json", and keys that differ only in such characters share one file.
        /// </summary>
        private static string CursorPath(string stateKey)
        {
            var dir = CursorDirectory();
            var sb = new StringBuilder(stateKey.Length);
            foreach (var ch in stateKey)
            {
                sb.Append(char.IsLetterOrDigit(ch) ? ch : '_');
            }

            return Path.Combine(dir, sb.ToString() + ".json");
        }
    }
}
