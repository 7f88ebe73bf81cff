using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Lanrera.Windows.Core;
using Serilog;

namespace Lanrera.Windows.Data;

/// <summary>
/// Opens contexts on one account's mail store file (<c>EmailModel-&lt;account&gt;.db</c>). Every
/// context reports its saved changes to the bus under the account's address. After
/// <see cref="Dispose"/> no new context is handed out and the file's pooled connections are released.
/// </summary>
public sealed class EmailDbContextFactory : IDisposable
{
    private readonly DbContextOptions<EmailDbContext> _options;
    private readonly EventBus _bus;
    private volatile bool _disposed;

    public EmailDbContextFactory(string dbPath, EventBus bus, string accountEmail)
    {
        DbPath = dbPath;
        _bus = bus;
        AccountEmail = accountEmail;
        _options = new DbContextOptionsBuilder<EmailDbContext>()
            .UseSqlite(SqlitePools.ConnectionStringFor(dbPath))
            // The migration carries no model snapshot; what the model has beyond it is added by
            // SqliteModelSchema in Migrate, so a model ahead of the migration is expected here.
            .ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning))
            .Options;
    }

    public string DbPath { get; }

    public string AccountEmail { get; }

    /// <summary>The account key recorded as the owner of the store file this factory opened.</summary>
    public string? OwnerKey { get; set; }

    /// <summary>A new context on the store. The caller disposes it.</summary>
    public EmailDbContext Create()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(EmailDbContextFactory), "EmailStore closed: " + AccountEmail);
        return new EmailDbContext(_options, _bus, AccountEmail);
    }

    /// <summary>
    /// Creates or upgrades the store: applies the migrations, then adds the tables, columns and
    /// indexes the model has and the file lacks (<see cref="SqliteModelSchema"/>).
    /// </summary>
    public void Migrate()
    {
        using var ctx = new EmailDbContext(_options);
        ctx.Database.Migrate();
        SqliteModelSchema.ReconcileAsync(ctx, "[EmailStore]").GetAwaiter().GetResult();
        Log.Debug("[EmailStore] 준비됨 file={File}", Path.GetFileName(DbPath));
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        SqlitePools.ClearFiles(new[] { DbPath });
    }
}
