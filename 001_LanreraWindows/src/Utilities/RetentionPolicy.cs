/*
 * Looks up per-store retention values (keep period, maximum count, maximum total bytes and
 * per-file bytes) from a JSON document embedded in the assembly, returning the caller's fallback
 * whenever the document or a field cannot be used. The public accessors read a lazily loaded
 * PolicyDocument and delegate to internal overloads that take the document explicitly; each of
 * these goes through Row, which reports a load error before a missing store. Every fallback passes
 * through Fail, which logs an error at once and, until FlushBootFailures runs, also queues the
 * record so it can be logged again once logging is set up. Pending and _loggerReady are shared
 * state guarded by PendingGate.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

using Serilog;

namespace Lanrera.Windows.Utilities
{
    /// <summary>
    /// 저장소별 보존 수치(보존 기간·최대 개수·최대 크기)의 단일 출처. 수치는 어셈블리에 내장된
    /// 보존 정책 JSON에서 읽는다. 리소스가 없거나 값을 읽지 못하면 호출부가 넘긴 코드 기본값을 쓰고
    /// [보관정책] 오류 로그로 남긴다.
    /// </summary>
    public static class RetentionPolicy
    {
        // 내장 리소스 이름 — 찾지 못하면 모든 값이 코드 기본값으로 돌아간다.
        internal const string ResourceName = "Lanrera.Core.Retention.device.json";

        /// <summary>
        /// 로거가 서기 전의 실패 기록을 모아 두는 대기열의 상한. FlushBootFailures가 비운 뒤로는 쌓지 않는다.
        /// </summary>
        private const int MaxPendingLines = 64;

        /// <summary>
        /// Matches the whole string only: one to six digits without a leading zero, then a
        /// lowercase d, h or m, so "7d" and "36h" match but "0d", "7D" and " 7d" do not; the
        /// six-digit cap keeps int.Parse within range.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex KeepRx =
            new System.Text.RegularExpressions.Regex(@"\A([1-9][0-9]{0,5})([dhm])\z",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// Lazy's default mode runs LoadEmbedded once on first use, and the resulting document, a
        /// failed one included, is shared by every later call.
        /// </summary>
        private static readonly System.Lazy<PolicyDocument> Current =
            new System.Lazy<PolicyDocument>(LoadEmbedded);

        private static readonly object PendingGate = new object();
        /// <summary>
        /// Each entry holds store, field, cause and the fallback's text, in that order.
        /// </summary>
        private static readonly System.Collections.Generic.List<System.ValueTuple<string, string, string, string>> Pending
            = new System.Collections.Generic.List<System.ValueTuple<string, string, string, string>>();
        private static bool _loggerReady;

        public static System.TimeSpan Keep(string storeId, System.TimeSpan fallback)
            => Keep(Current.Value, storeId, fallback);

        public static int KeepDays(string storeId, int fallback)
            => KeepDays(Current.Value, storeId, fallback);

        public static int Count(string storeId, int fallback)
            => Count(Current.Value, storeId, fallback);

        public static long Bytes(string storeId, long fallback)
            => Bytes(Current.Value, storeId, fallback);

        public static long FileBytes(string storeId, long fallback)
            => FileBytes(Current.Value, storeId, fallback);

        internal static System.TimeSpan Keep(PolicyDocument doc, string storeId, System.TimeSpan fallback)
        {
            var (row, error) = Row(doc, storeId);
            if (row == null) return Fail(storeId, "keep", error, fallback);
            // A keep.prod value given as an object sets KeepEvent, which this duration-based
            // lookup cannot express, so it falls back.
            if (row.KeepEvent) return Fail(storeId, "keep", "event_keep", fallback);
            if (!ParseKeep(row.Keep).HasValue) return Fail(storeId, "keep", "bad_keep", fallback);
            return ParseKeep(row.Keep).GetValueOrDefault();
        }

        internal static int KeepDays(PolicyDocument doc, string storeId, int fallback)
        {
            var (row, error) = Row(doc, storeId);
            if (row == null) return Fail(storeId, "keep", error, fallback);
            if (row.KeepEvent) return Fail(storeId, "keep", "event_keep", fallback);
            if (!ParseKeep(row.Keep).HasValue) return Fail(storeId, "keep", "bad_keep", fallback);
            // TotalDays is truncated, so "36h" gives 1, and a minute- or hour-based period under
            // one day gives 0 rather than the fallback.
            return (int)ParseKeep(row.Keep).GetValueOrDefault().TotalDays;
        }

        internal static int Count(PolicyDocument doc, string storeId, int fallback)
        {
            var (row, error) = Row(doc, storeId);
            if (row == null) return Fail(storeId, "max_count", error, fallback);
            var n = row.MaxCount ?? 0;
            // A missing value becomes 0 and is rejected together with negatives; values above
            // int.MaxValue are rejected so the cast below cannot overflow.
            if (n <= 0 || n > int.MaxValue) return Fail(storeId, "max_count", "no_max_count", fallback);
            return (int)n;
        }

        internal static long Bytes(PolicyDocument doc, string storeId, long fallback)
            => Size(doc, storeId, "max_bytes", r => r.MaxBytes, fallback);

        internal static long FileBytes(PolicyDocument doc, string storeId, long fallback)
            => Size(doc, storeId, "file_max_bytes", r => r.FileMaxBytes, fallback);

        private static long Size(
            PolicyDocument doc,
            string storeId,
            string field,
            System.Func<StoreRow, long?> pick,
            long fallback)
        {
            var (row, error) = Row(doc, storeId);
            if (row == null) return Fail(storeId, field, error, fallback);
            // A missing field and a non-positive one both fall back, with the cause built from the
            // field name, e.g. "no_max_bytes".
            var v = pick(row) ?? 0;
            if (v <= 0) return Fail(storeId, field, "no_" + field, fallback);
            return v;
        }

        private static (StoreRow row, string error) Row(PolicyDocument doc, string storeId)
        {
            // A load failure takes precedence, so every lookup against a failed document reports
            // the same load cause rather than "no_store".
            if (doc.LoadError != null) return (null, doc.LoadError);
            if (!doc.Stores.TryGetValue(storeId, out var row)) return (null, "no_store");
            return (row, null);
        }

        // 보존 기간은 숫자와 단위(d/h/m)로 된 짧은 문자열로 적는다.
        internal static System.TimeSpan? ParseKeep(string value)
        {
            if (value == null) return null;
            var m = KeepRx.Match(value);
            if (!m.Success) return null;
            var n = int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            return m.Groups[2].Value switch
            {
                "d" => System.TimeSpan.FromDays(n),
                "h" => System.TimeSpan.FromHours(n),
                _ => System.TimeSpan.FromMinutes(n),
            };
        }

        // "_doc" 항목과 객체가 아닌 항목은 건너뛴다.
        internal static PolicyDocument Parse(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return Failed("bad_shape");
                // Ordinal keys make store lookups case-sensitive; a repeated store name overwrites
                // the earlier row.
                var stores = new System.Collections.Generic.Dictionary<string, StoreRow>(System.StringComparer.Ordinal);
                foreach (var property in doc.RootElement.EnumerateObject())
                {
                    if (property.Name == "_doc") continue;
                    if (property.Value.ValueKind != JsonValueKind.Object) continue;
                    string keep = null;
                    var keepEvent = false;
                    // Only keep.prod is read: a string becomes the keep period, an object marks an
                    // event-based keep, and any other kind leaves Keep null so lookups later
                    // report "bad_keep".
                    if (property.Value.TryGetProperty("keep", out var k) && k.ValueKind == JsonValueKind.Object
                        && k.TryGetProperty("prod", out var p))
                    {
                        if (p.ValueKind == JsonValueKind.String) keep = p.GetString();
                        else if (p.ValueKind == JsonValueKind.Object) keepEvent = true;
                    }
                    stores[property.Name] = new StoreRow(keep, keepEvent,
                        Number(property.Value, "max_count"),
                        Number(property.Value, "max_bytes"),
                        Number(property.Value, "file_max_bytes"));
                }
                return new PolicyDocument(stores, null);
            }
            catch (JsonException)
            {
                // 원본 내용이 실리지 않게 형식 이름만 남긴다.
                return Failed("unreadable:JsonException");
            }
        }

        /// <summary>
        /// Only JSON numbers that fit in Int64 count; strings, fractions and out-of-range numbers
        /// yield null and later trigger the fallback.
        /// </summary>
        private static long? Number(JsonElement row, string name)
            => row.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
               && v.TryGetInt64(out var n) ? n : (long?)null;

        private static PolicyDocument Failed(string cause)
            => new PolicyDocument(new System.Collections.Generic.Dictionary<string, StoreRow>(), cause);

        // 기본값으로 돌아간 사실은 곧바로 로그로 남기고, 로거가 서기 전이면 대기열에도 담아
        // FlushBootFailures에서 다시 남긴다.
        private static T Fail<T>(string store, string field, string cause, T fallback)
        {
            // The fallback is stored as text so the queue can hold values of any type; a TimeSpan
            // of 30 days, for instance, appears as "30.00:00:00".
            var value = fallback.ToString() ?? "";
            lock (PendingGate)
            {
                // Queueing stops at MaxPendingLines and after the flush, while the immediate log
                // call below runs in every case.
                if (!_loggerReady && Pending.Count < MaxPendingLines)
                    Pending.Add((store, field, cause, value));
            }
            Serilog.Log.Error(
                "[보관정책] 읽지 못해 코드 기본값을 쓴다 store={Store} field={Field} cause={Cause} default={Default}",
                store, field, cause, value);
            return fallback;
        }

        /// <summary>
        /// 로거가 선 뒤 한 번 호출해 대기 중인 실패 기록을 로그로 내보낸다. 이후로는 대기열에 쌓지 않는다.
        /// </summary>
        public static void FlushBootFailures()
        {
            System.Collections.Generic.List<System.ValueTuple<string, string, string, string>> taken;
            lock (PendingGate)
            {
                // The flag makes this a one-shot call: a second call returns at once, and setting
                // the flag under the lock stops Fail from queueing more.
                if (_loggerReady) return;
                _loggerReady = true;
                // The queue is copied and cleared inside the lock so that the logging below
                // happens outside it.
                taken = new System.Collections.Generic.List<System.ValueTuple<string, string, string, string>>(Pending);
                Pending.Clear();
            }
            foreach (var p in taken)
                Serilog.Log.Error(
                    "[보관정책] 읽지 못해 코드 기본값을 쓴다(로그 시작 전) store={Store} field={Field} cause={Cause} default={Default}",
                    p.Item1, p.Item2, p.Item3, p.Item4);
        }
        private static PolicyDocument LoadEmbedded()
        {
            // Only I/O, access and not-supported errors while reading the resource become a failed
            // document; other exceptions propagate to whoever reads Current.Value.
            try
            {
                using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
                // A missing resource yields a failed document instead of throwing, so all lookups
                // use their fallbacks.
                if (stream == null) return Failed("resource_missing");
                using var reader = new StreamReader(stream);
                return Parse(reader.ReadToEnd());
            }
            catch (System.Exception ex) when (ex is IOException
                || ex is System.UnauthorizedAccessException || ex is System.NotSupportedException)
            {
                // 예외 메시지 대신 형식 이름만 남긴다.
                return Failed("unreadable:" + ex.GetType().Name);
            }
        }

        /// <summary>
        /// One store's parsed fields; a null number means the field was absent or not a usable
        /// integer.
        /// </summary>
        internal sealed record StoreRow(
            string Keep,
            bool KeepEvent,
            long? MaxCount,
            long? MaxBytes,
            long? FileMaxBytes);

        /// <summary>
        /// Stores is empty whenever LoadError is set, since Failed builds it that way.
        /// </summary>
        internal sealed record PolicyDocument(
            IReadOnlyDictionary<string, StoreRow> Stores,
            string LoadError);
    }
}
