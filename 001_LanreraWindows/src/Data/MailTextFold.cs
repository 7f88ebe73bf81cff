using System.Data.Common;
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Serilog;

namespace Lanrera.Windows.Data;

/// <summary>
/// 메일 텍스트 정규화(fold) — 대소문자 무시 + 결합 부호 제거(é→e, ß는 그대로).
/// SQL 함수 <see cref="SqlName"/>의 구현이며, 연결 인터셉터가
/// 모든 Sqlite 연결에 이 함수를 등록한다.
/// 순수 ASCII 입력은 NFD/필터 경로를 타지 않고 lower만 수행한다.
/// </summary>
public static class MailTextFold
{
    /// <summary>
    /// Must match the name used in HasDbFunction and CreateFunction. Renaming it breaks translated
    /// queries.
    /// </summary>
    public const string SqlName = "lanrera_fold";

    public static string? Fold(string? text)
    {
        // Null stays null, so SQL NULL passes through the function unchanged.
        if (text is null) return null;
        var ascii = true;
        foreach (var c in text)
        {
            if (c > 127) { ascii = false; break; }
        }
        // Fast path for all-ASCII input, e.g. "ABC" becomes "abc". No normalisation is needed
        // because there are no accents.
        if (ascii) return text.ToLowerInvariant();
        try
        {
            var nfd = text.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(nfd.Length);
            foreach (var c in nfd)
            {
                // Drops combining accents left by decomposition, e.g. "Café" becomes "cafe".
                // Letters that do not decompose, such as ß, are kept.
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            }
            // Recomposed before lowercasing, so characters without marks keep their composed form.
            return sb.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();
        }
        catch (ArgumentException ex)
        {
            // 고립 surrogate 등 정규화 불가 입력 — 대소문자만 접는다(ascii와 동일 기준).
            Log.Debug("[MailTextFold] 정규화 실패 — 대소문자만 접음 len={Len} code={Code}", text.Length, ex.GetType().Name);
            // Falls back to the same result as the ASCII path, so the SQL function never throws on
            // bad text.
            return text.ToLowerInvariant();
        }
    }

    internal static void Register(SqliteConnection connection)
    {
        // Marked deterministic, which lets SQLite treat equal inputs as giving equal results.
        connection.CreateFunction<string?, string?>(SqlName, Fold, true);
    }

    /// <summary>연결이 열릴 때마다 fold 함수를 등록하는 DbConnection 인터셉터 (풀된 연결 포함).</summary>
    internal sealed class Interceptor : DbConnectionInterceptor
    {
        /// <summary>
        /// Stateless, so one shared instance serves every context.
        /// </summary>
        public static readonly Interceptor Instance = new();

        public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
        {
            // Runs on every open, pooled connections included, because the registration is tied to
            // the open connection. Non-Sqlite connections are ignored.
            if (connection is SqliteConnection sqlite) Register(sqlite);
        }

        public override Task ConnectionOpenedAsync(DbConnection connection, ConnectionEndEventData eventData, CancellationToken cancellationToken = default)
        {
            if (connection is SqliteConnection sqlite) Register(sqlite);
            return Task.CompletedTask;
        }
    }
}
