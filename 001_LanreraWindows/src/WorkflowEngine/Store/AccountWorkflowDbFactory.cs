using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.Core;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Store;

/// <summary>
/// 계정별 워크플로 저장 파일(<c>WorkflowStore-&lt;account&gt;.db</c>)의 컨텍스트 팩토리.
/// 열린 계정이 없으면 닫힌 저장소(<see cref="WorkflowDbContext.IsClosedStore"/>)를 돌려준다 — 읽기는 비어 있고
/// 쓰기는 버려진다.
/// </summary>
public sealed class AccountWorkflowDbFactory : IDbContextFactory<WorkflowDbContext>
{
    private readonly object _gate = new();
    private readonly AppPaths _paths;
    private string? _openKey;
    private string? _openPath;
    private SqliteConnection? _closedConnection;

    public AccountWorkflowDbFactory() : this(new AppPaths()) { }

    public AccountWorkflowDbFactory(AppPaths paths) => _paths = paths;

    /// <summary>열린 계정 파일이 있는지.</summary>
    public bool IsOpen { get { lock (_gate) return _openKey != null; } }

    /// <summary>열린 계정의 정규화된 키. 닫혀 있으면 null.</summary>
    public string? OpenAccountKey { get { lock (_gate) return _openKey; } }

    /// <summary>데이터 루트(옛 공용 파일이 있는 곳).</summary>
    public string RootDir => _paths.RootDir;

    /// <summary>계정 파일을 연다(다른 계정이 열려 있으면 바꾼다). 빈 키면 false.</summary>
    public bool Open(string accountKey)
    {
        var key = AppPaths.NormalizeAccountKey(accountKey);
        if (key.Length == 0) return false;
        lock (_gate)
        {
            _openKey = key;
            _openPath = _paths.WorkflowStorePathsFor(key)[0];
        }
        Log.Information("[WorkflowStore] 계정 파일 열림");
        return true;
    }

    /// <summary>계정 파일을 닫는다 — 이후 컨텍스트는 닫힌 저장소다.</summary>
    public void Close()
    {
        lock (_gate)
        {
            _openKey = null;
            _openPath = null;
        }
    }

    public WorkflowDbContext CreateDbContext()
    {
        string? path;
        lock (_gate) path = _openPath;
        if (path == null) return CreateClosedContext();
        var options = new DbContextOptionsBuilder<WorkflowDbContext>()
            .UseSqlite(new SqliteConnectionStringBuilder { DataSource = path }.ToString())
            .Options;
        return new WorkflowDbContext(options);
    }

    /// <summary>
    /// 계정 파일과 SQLite 옆 파일을 지운다. 지금 열린 계정이면 먼저 닫는다.
    /// 지우지 못한 파일이 있으면 false(다음 부팅에 다시).
    /// </summary>
    public bool DeleteAccountFiles(string accountKey, string reason)
    {
        var key = AppPaths.NormalizeAccountKey(accountKey);
        if (key.Length == 0) return true;
        lock (_gate)
        {
            if (_openKey == key) { _openKey = null; _openPath = null; }
        }
        SqliteConnection.ClearAllPools();
        var ok = true;
        foreach (var file in _paths.WorkflowStorePathsFor(key))
        {
            try
            {
                if (File.Exists(file)) File.Delete(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ok = false;
                Log.Warning("[WorkflowStore] 계정 파일 삭제 실패 reason={Reason} kind={Kind}", reason, ex.GetType().Name);
            }
        }
        return ok;
    }

    /// <summary>닫힌 저장소 — 스키마만 있는 메모리 DB 위의 컨텍스트. 저장은 컨텍스트가 버린다.</summary>
    private WorkflowDbContext CreateClosedContext()
    {
        lock (_gate)
        {
            if (_closedConnection == null)
            {
                _closedConnection = new SqliteConnection("Data Source=:memory:");
                _closedConnection.Open();
                using var init = new WorkflowDbContext(new DbContextOptionsBuilder<WorkflowDbContext>()
                    .UseSqlite(_closedConnection).Options);
                init.Database.EnsureCreated();
            }
            return new WorkflowDbContext(new DbContextOptionsBuilder<WorkflowDbContext>()
                .UseSqlite(_closedConnection).Options) { IsClosedStore = true };
        }
    }
}
