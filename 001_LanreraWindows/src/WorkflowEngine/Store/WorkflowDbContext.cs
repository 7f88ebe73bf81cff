using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.Data;

namespace Lanrera.Windows.WorkflowEngine.Store;

/// <summary>
/// EF Core DbContext for workflow persistence.
/// </summary>
public sealed class WorkflowDbContext : DbContext
{
    public DbSet<WorkflowEntity> Workflows => Set<WorkflowEntity>();
    public DbSet<WorkflowDataSheetEntity> DataSheets => Set<WorkflowDataSheetEntity>();
    public DbSet<WorkflowVersionEntity> Versions => Set<WorkflowVersionEntity>();
    public DbSet<WorkflowDocumentEntity> Documents => Set<WorkflowDocumentEntity>();
    public DbSet<WorkflowMetadataEntity> Metadata => Set<WorkflowMetadataEntity>();

    public WorkflowDbContext(DbContextOptions<WorkflowDbContext> options) : base(options) { }

    /// <summary>
    /// True once the workflow store has been closed. Set at construction and never
    /// changed afterward. When set, every save path drops the pending changes
    /// instead of writing them.
    /// </summary>
    internal bool IsClosedStore { get; init; }

    /// <summary>Saves only while the teardown gate allows it; the gate is released
    /// once the save completes.</summary>
    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess,
        CancellationToken cancellationToken = default)
    {
        // The closed-store check comes before the gate, so post-close writes are recorded and
        // dropped without touching the gate.
        if (IsClosedStore)
            return Task.FromResult(RejectClosedStoreWrite());
        // A refused gate returns 0 and leaves pending changes tracked, unlike the closed-store
        // path which clears them.
        if (!PersistenceTeardownGate.TryBeginSave(GateStore.Workflow))
            return Task.FromResult(0);
        return SaveThenEndAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    /// <summary>
    /// EndSave sits in finally so a failed or cancelled save still releases the gate taken by
    /// TryBeginSave.
    /// </summary>
    private async Task<int> SaveThenEndAsync(bool acceptAllChangesOnSuccess, CancellationToken ct)
    {
        try { return await base.SaveChangesAsync(acceptAllChangesOnSuccess, ct).ConfigureAwait(false); }
        finally { PersistenceTeardownGate.EndSave(); }
    }

    /// <summary>
    /// Synchronous counterpart of <see cref="SaveChangesAsync(bool, CancellationToken)"/>:
    /// a closed store drops its pending writes, and otherwise the save runs inside
    /// the teardown gate.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        if (IsClosedStore)
            return RejectClosedStoreWrite();
        // EndSave is only reached after TryBeginSave succeeded, so begin and end calls stay
        // paired.
        if (!PersistenceTeardownGate.TryBeginSave(GateStore.Workflow))
            return 0;
        try
        {
            return base.SaveChanges(acceptAllChangesOnSuccess);
        }
        finally
        {
            PersistenceTeardownGate.EndSave();
        }
    }

    /// <summary>Post-close save path, shared: record the kinds of pending writes,
    /// then clear the ChangeTracker. Always returns 0 (nothing was saved).</summary>
    private int RejectClosedStoreWrite()
    {
        // Unchanged and detached entries are ignored; Distinct keeps one tag per entity type and
        // state, e.g. two added sheets and one modified workflow give
        // "WorkflowDataSheetEntity:Added+WorkflowEntity:Modified".
        var workflowKinds = ChangeTracker.Entries()
            .Where(e => e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)
            .Select(e => $"{e.Metadata.ClrType.Name}:{e.State}")
            .Distinct()
            .ToList();
        if (workflowKinds.Count == 0)
        {
            // Nothing pending: reject without clearing or recording anything.
            return 0;
        }
        ClosedWorkflowStoreWrites.Record(string.Join("+", workflowKinds));
        // Clearing the tracker stops the same rejected changes from being recorded again on the
        // next save.
        ChangeTracker.Clear();
        return 0;
    }

    protected override void OnModelCreating(ModelBuilder b)
    {
        base.OnModelCreating(b);

        b.Entity<WorkflowEntity>(e =>
        {
            e.HasKey(x => x.Id);
            e.HasIndex(x => x.IsEnabled);
            e.HasIndex(x => x.UpdatedAt);
            e.HasIndex(x => x.AccountKey);
        });

        b.Entity<WorkflowDataSheetEntity>(e =>
        {
            e.HasKey(x => x.Id);
            e.HasIndex(x => x.WorkflowId);
            // Composite index serves lookups by name within one workflow; it is not declared
            // unique.
            e.HasIndex(x => new { x.WorkflowId, x.Name });
        });

        b.Entity<WorkflowVersionEntity>(e =>
        {
            e.HasKey(x => x.Id);
            e.HasIndex(x => x.WorkflowId);
            e.HasIndex(x => new { x.WorkflowId, x.CreatedAt });
        });

        b.Entity<WorkflowDocumentEntity>(e =>
        {
            e.HasKey(x => x.Id);
            e.HasIndex(x => x.WorkflowId);
            e.HasIndex(x => x.CreatedAt);
        });

        b.Entity<WorkflowMetadataEntity>(e =>
        {
            // Keyed by WorkflowId, so each workflow holds at most one metadata row.
            e.HasKey(x => x.WorkflowId);
        });
    }
}
