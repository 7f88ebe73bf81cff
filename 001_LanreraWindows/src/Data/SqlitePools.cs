using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;
using Serilog;

namespace Lanrera.Windows.Data;

/// <summary>
/// Releases pooled SQLite connections that would keep a store file open (so it can be moved or
/// deleted). Stores opened through <see cref="EmailDbContextFactory"/> are tracked by file path.
/// </summary>
public static class SqlitePools
{
    private static readonly ConcurrentDictionary<string, byte> Known = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The connection string of a store file; the one form every opener uses, so pools match.</summary>
    public static string ConnectionStringFor(string dbPath)
    {
        Known.TryAdd(Path.GetFullPath(dbPath), 0);
        return new SqliteConnectionStringBuilder { DataSource = dbPath }.ToString();
    }

    /// <summary>Clears the pools of the given store files.</summary>
    public static void ClearFiles(IEnumerable<string> dbPaths)
    {
        foreach (var path in dbPaths)
        {
            if (string.IsNullOrEmpty(path)) continue;
            try
            {
                using var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path }.ToString());
                SqliteConnection.ClearPool(conn);
            }
            catch (Exception ex) { Log.Debug("[SqlitePools] 풀 비우기 실패 kind={Kind}", ex.GetType().Name); }
        }
    }

    /// <summary>Clears the pools of every tracked store file under <paramref name="rootDir"/>; returns how many.</summary>
    public static int ClearUnder(string rootDir)
    {
        var root = Path.GetFullPath(rootDir);
        var under = Known.Keys
            .Where(p => p.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            .ToList();
        ClearFiles(under);
        return under.Count;
    }

    /// <summary>Clears every SQLite pool of the process (all open stores lose their idle connections).</summary>
    public static void ClearEverything(string reason)
    {
        SqliteConnection.ClearAllPools();
        Log.Information("[SqlitePools] 모든 풀 비움 reason={Reason}", reason);
    }
}
