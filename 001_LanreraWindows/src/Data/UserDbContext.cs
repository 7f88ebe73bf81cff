/*
 * EF Core context for user accounts and their sync metadata. Both save overloads first ask
 * PersistenceTeardownGate for permission for GateStore.User. When refused, they report 0 rows
 * without touching the database. When allowed, EndSave runs after the base save even if that save
 * throws.
 */
using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.Models;

namespace Lanrera.Windows.Data;

public class UserDbContext : DbContext
{
    public DbSet<UserEntity> Users => Set<UserEntity>();
    public DbSet<SyncMetadataEntity> SyncMetadata => Set<SyncMetadataEntity>();

    public UserDbContext(DbContextOptions<UserDbContext> options) : base(options) { }

    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess,
        CancellationToken cancellationToken = default)
    {
        // EndSave is paired only with a successful TryBeginSave, so a refused save returns here
        // without reaching the finally block.
        if (!PersistenceTeardownGate.TryBeginSave(GateStore.User)) return Task.FromResult(0);
        return SaveThenEndAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    private async Task<int> SaveThenEndAsync(bool acceptAllChangesOnSuccess, CancellationToken ct)
    {
        try { return await base.SaveChangesAsync(acceptAllChangesOnSuccess, ct).ConfigureAwait(false); }
        finally { PersistenceTeardownGate.EndSave(); }
    }

    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        if (!PersistenceTeardownGate.TryBeginSave(GateStore.User)) return 0;
        try { return base.SaveChanges(acceptAllChangesOnSuccess); }
        finally { PersistenceTeardownGate.EndSave(); }
    }

    /// <summary>
    /// Email is the user key, and SyncMetadata rows refer to it through AccountEmail. Deleting a
    /// user cascades to those rows, and an index covers AccountEmail together with FolderRole.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder b)
    {
        base.OnModelCreating(b);
        b.Entity<UserEntity>(e =>
        {
            e.HasKey(x => x.Email);
            e.HasIndex(x => x.Provider);
            e.HasIndex(x => x.IsPrimary);
        });
        b.Entity<SyncMetadataEntity>(e =>
        {
            e.HasKey(x => x.Id);
            e.HasIndex(x => new { x.AccountEmail, x.FolderRole });
            e.HasOne(x => x.User).WithMany(u => u.SyncMetadata)
                .HasForeignKey(x => x.AccountEmail)
                .HasPrincipalKey(u => u.Email)
                .OnDelete(DeleteBehavior.Cascade);
        });
    }
}
