using System.Data;
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Serilog;

namespace Lanrera.Windows.Data;

// SQLite 모델 스키마 경량 맞추기 — 모델에 있고 DB 파일에 없는 표 · 칸 · 색인을 더한다.
// 한 표/칸/색인의 실패는 삼키고 나머지를 계속 맞추며, 안 된 것은 다음 열기에 다시 시도한다.

public static class SqliteModelSchema
{
    /// <summary>
    /// Group 1 captures the double-quoted table name, so only statements whose name is quoted
    /// match. The same pattern is reused to rewrite the header with IF NOT EXISTS.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex CreateTable = new(
        @"^\s*CREATE\s+TABLE\s+""([^""]+)""",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Group 1 holds the optional UNIQUE keyword with its trailing whitespace, and group 2 holds
    /// the quoted index name.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex CreateIndex = new(
        @"^\s*CREATE\s+(UNIQUE\s+)?INDEX\s+""([^""]+)""",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    // ctx의 모델을 파일에 맞추고 보고를 돌려준다. apply=false면 아무것도 쓰지 않는다(드라이런).
    public static async Task<SchemaReconcileReport> ReconcileAsync(DbContext ctx, string tag, bool apply = true)
    {
        // With apply true these count successful adds, and with apply false they count items found
        // absent; failed counts both SQL errors and columns that were refused.
        int tables = 0, columns = 0, indexes = 0, failed = 0;
        try
        {
            var conn = ctx.Database.GetDbConnection();
            // The connection is opened only when it is closed, and it is not closed here, so the
            // schema queries share the context's connection.
            if (conn.State != ConnectionState.Open) await conn.OpenAsync();

            // 모델 스키마 스크립트(GenerateCreateScript)
            var statements = SplitStatements(ctx.Database.GenerateCreateScript());
            // This set is read once. Step 1 adds newly created tables to it, so step 2 sees them
            // without reading again.
            var haveTables = await ExistingNamesAsync(conn, "table");

            // 1) 빠진 표
            foreach (var stmt in statements)
            {
                var table = TableNameOf(stmt);
                if (table == null || haveTables.Contains(table)) continue;
                tables++;
                if (!apply) continue;
                // Only the first match is rewritten (count 1). For example, CREATE TABLE "Users" (
                // becomes CREATE TABLE IF NOT EXISTS "Users" (.
                var sql = CreateTable.Replace(stmt, m => "CREATE TABLE IF NOT EXISTS \"" + m.Groups[1].Value + "\"", 1);
                // On failure the earlier increment is undone, so tables counts only tables
                // actually created.
                if (await TryExecAsync(ctx, sql, tag, "table", table)) haveTables.Add(table);
                else { tables--; failed++; }
            }

            // 2) 칸 — 표마다 한 번만 읽고 새 칸만 더한다(ColumnDefinition 참조).
            foreach (var te in ctx.Model.GetEntityTypes())
            {
                var table = te.GetTableName();
                // Tables still missing, whether from a failed create or a dry run, are skipped, so
                // their columns are neither counted nor added.
                if (string.IsNullOrEmpty(table) || !haveTables.Contains(table!)) continue;
                var store = StoreObjectIdentifier.Table(table!, te.GetSchema());
                // Entities that share a table each read it again, but they then see the columns
                // added for the earlier entity.
                var have = await ColumnsAsync(conn, table!);
                foreach (var p in te.GetProperties())
                {
                    var col = p.GetColumnName(store);
                    if (string.IsNullOrEmpty(col) || have.Contains(col)) continue;
                    columns++;
                    if (!apply) continue;
                    // A null result means no default could be chosen for a NOT NULL column, and
                    // SQLite rejects ADD COLUMN NOT NULL without a non-null default.
                    var def = ColumnDefinition(p, store);
                    if (def == null)
                    { Log.Warning("{Tag} 스키마 맞추기 — 칸을 더하지 못한다(옛 행에 넣을 기본값을 모르는 형) table={Table} column={Column} clr={Clr}", tag, table, col, p.ClrType.Name); columns--; failed++; continue; }
                    if (await TryExecAsync(ctx, $"ALTER TABLE {Quote(table!)} ADD COLUMN {Quote(col!)} {def}", tag, "column", $"{table}.{col}")) have.Add(col!);
                    else { columns--; failed++; }
                }
            }

            // 3) 색인 — 빠진 유일성은 충돌 행 때문에 만들지 못할 수 있다.
            var haveIdx = await ExistingNamesAsync(conn, "index");
            // Index names are read only after tables and columns are added. A unique index that
            // duplicate rows prevent from being built fails here and is counted in failed.
            foreach (var stmt in statements)
            {
                var name = IndexNameOf(stmt);
                if (name == null || haveIdx.Contains(name)) continue;
                indexes++;
                if (!apply) continue;
                // UNIQUE is kept when present. For example, CREATE UNIQUE INDEX "IX_A" becomes
                // CREATE UNIQUE INDEX IF NOT EXISTS "IX_A".
                var sql = CreateIndex.Replace(stmt, m => $"CREATE {m.Groups[1].Value}INDEX IF NOT EXISTS \"{m.Groups[2].Value}\"", 1);
                if (!await TryExecAsync(ctx, sql, tag, "index", name)) { indexes--; failed++; }
            }
        }
        catch (Exception ex)
        {
            // An error outside TryExecAsync, such as opening the connection or reading the schema,
            // ends the pass early; the counts gathered so far are kept and one failure is added.
            failed++;
            Log.Warning("{Tag} 스키마 맞추기 실패 — 다음 열기에 다시 code={Code}", tag, ex.GetType().Name);
        }

        var report = new SchemaReconcileReport(tables, columns, indexes, failed);
        // The verb reads as added when apply is true and as missing in a dry run.
        var verb = apply ? "더함" : "빠짐";
        // Any failure selects warning level, even when some items were added.
        if (failed > 0)
            Log.Warning("{Tag} 스키마 맞추기 — {Verb} 표 {Tables} · 칸 {Columns} · 색인 {Indexes} · 실패 {Failed}", tag, verb, tables, columns, indexes, failed);
        else if (report.Any)
            Log.Information("{Tag} 스키마 맞추기 — {Verb} 표 {Tables} · 칸 {Columns} · 색인 {Indexes}(모델 선언 ↔ 파일)", tag, verb, tables, columns, indexes);
        else
            Log.Debug("{Tag} 스키마 맞추기 — 모델과 같다(빠진 표 · 칸 · 색인 0)", tag);
        return report;
    }

    // ';'+줄끝으로 나누고 빈 문장과 '--' 주석 줄을 뺀다
    static List<string> SplitStatements(string script)
        => System.Text.RegularExpressions.Regex.Split(script ?? string.Empty, ";\\s*(?:\\r?\\n|$)")
            .Select(s => s.Trim()).Where(s => s.Length > 0 && !s.StartsWith("--", StringComparison.Ordinal)).ToList();

    static string? TableNameOf(string stmt)
    { var m = CreateTable.Match(stmt); return m.Success ? m.Groups[1].Value : null; }

    static string? IndexNameOf(string stmt)
    { var m = CreateIndex.Match(stmt); return m.Success ? m.Groups[2].Value : null; }

    /// <summary>
    /// Returns the names of the given sqlite_master type, such as table or index, with the type
    /// bound as a parameter rather than spliced into the SQL.
    /// </summary>
    static async Task<HashSet<string>> ExistingNamesAsync(DbConnection conn, string type)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type = $type";
        var param = cmd.CreateParameter();
        param.ParameterName = "$type";
        param.Value = type;
        cmd.Parameters.Add(param);
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync()) if (!reader.IsDBNull(0)) names.Add(reader.GetString(0));
        return names;
    }

    static async Task<HashSet<string>> ColumnsAsync(DbConnection conn, string table)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using var cmd = conn.CreateCommand();
        // The table name is embedded with Quote rather than bound as a parameter.
        cmd.CommandText = $"PRAGMA table_info({Quote(table)})";
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync()) names.Add(reader.GetString(1)); // 2열 = name
        return names;
    }

    // ALTER ADD COLUMN의 칸 정의 = `형 NULL` 또는 `형 NOT NULL DEFAULT 리터럴`.
    // 기본값은 모델의 SQL 기본값 → 모델 기본값 → 프로바이더 형 기본값 순으로 고른다. 모르면 null.
    static string? ColumnDefinition(IProperty p, StoreObjectIdentifier store)
    {
        // For example, a non-null int property with no defaults gives INTEGER NOT NULL DEFAULT 0,
        // while a nullable one gives INTEGER NULL.
        var type = p.GetColumnType(store);
        if (p.IsColumnNullable(store)) return $"{type} NULL";
        var sql = p.GetDefaultValueSql(store);
        // An empty default SQL string is treated the same as having none.
        if (string.IsNullOrEmpty(sql))
        {
            var cd = p.GetDefaultValue(store);
            // Literal returns null for types such as DateTime or Guid, which then fall through to
            // the type default below.
            if (cd != null) sql = Literal(cd);
        }
        if (sql == null)
            sql = TypeDefaultLiteral(p.GetTypeMapping().Converter?.ProviderClrType ?? p.ClrType);
        return sql != null ? $"{type} NOT NULL DEFAULT {sql}" : null;
    }

    // SQL 리터럴. 지원 형 밖이면 null.
    static string? Literal(object v) => v switch
    {
        bool b => b ? "1" : "0",
        string s => "'" + s.Replace("'", "''") + "'",
        Enum e => ((IFormattable)Convert.ChangeType(e, Enum.GetUnderlyingType(e.GetType()), System.Globalization.CultureInfo.InvariantCulture))
            .ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        IFormattable f when v is not DateTime && v is not DateTimeOffset && v is not Guid && v is not TimeSpan
            => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture), // int·long·float·double·decimal·short
        _ => null
    };

    // 기본값 없는 NOT NULL 칸을 더할 때 옛 행에 넣는 프로바이더 형 기본값(알 수 없는 형은 null).
    internal static string? TypeDefaultLiteral(Type clr)
    {
        // Nullable and enum types are unwrapped first, so int? and an int-backed enum both give 0.
        var u = Nullable.GetUnderlyingType(clr) ?? clr;
        if (u.IsEnum) u = Enum.GetUnderlyingType(u);
        if (u == typeof(bool) || u == typeof(byte) || u == typeof(short) || u == typeof(int)
            || u == typeof(long) || u == typeof(sbyte) || u == typeof(ushort) || u == typeof(uint)
            || u == typeof(ulong)) return "0";
        if (u == typeof(float) || u == typeof(double)) return "0.0";
        // Decimal is given as a quoted text literal because the EF Core SQLite provider stores
        // decimal as TEXT.
        if (u == typeof(decimal)) return "'0.0'";
        if (u == typeof(string)) return "''";
        if (u == typeof(DateTime)) return "'0001-01-01 00:00:00'";
        if (u == typeof(DateTimeOffset)) return "'0001-01-01 00:00:00+00:00'";
        if (u == typeof(Guid)) return "'00000000-0000-0000-0000-000000000000'";
        if (u == typeof(TimeSpan)) return "'00:00:00'";
        if (u == typeof(byte[])) return "X''";
        return null;
    }

    /// <summary>
    /// Embedded quotes are doubled, so a"b becomes "a""b".
    /// </summary>
    static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    // 한 칸/표의 실패는 삼킨다 — 나머지를 계속 맞추고, 안 된 것은 다음 열기에 다시.
    static async Task<bool> TryExecAsync(DbContext ctx, string sql, string tag, string kind, string name)
    {
        // Any exception is logged by type name only and turned into false; the caller then undoes
        // its count and adds a failure.
        try
        {
            await ctx.Database.ExecuteSqlRawAsync(sql);
            Log.Information("{Tag} 스키마 맞추기 — 빠진 {Kind} 더함 name={Name}", tag, kind, name);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning("{Tag} 스키마 맞추기 — {Kind} 더하기 실패 name={Name} code={Code}", tag, kind, name, ex.GetType().Name);
            return false;
        }
    }
}
