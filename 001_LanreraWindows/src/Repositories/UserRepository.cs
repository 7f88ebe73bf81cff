/*
 * Stores the local user accounts, each keyed by Email, with one short-lived context per call;
 * while local state is being wiped, every method skips the database, with reads yielding an empty
 * list or null and writes doing nothing.
 */
using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.Data;
using Lanrera.Windows.Models;

namespace Lanrera.Windows.Repositories;

public class UserRepository(IDbContextFactory<UserDbContext> factory) : IUserRepository
{
    public async Task<IReadOnlyList<UserEntity>> ListAllAsync(CancellationToken ct = default)
    {
        if (PersistenceTeardownGate.IsWipingLocalState) return Array.Empty<UserEntity>();
        await using var ctx = factory.CreateDbContext();
        return await ctx.Users.AsNoTracking().ToListAsync(ct);
    }

    public async Task<UserEntity?> GetAsync(string email, CancellationToken ct = default)
    {
        if (PersistenceTeardownGate.IsWipingLocalState) return null;
        await using var ctx = factory.CreateDbContext();
        return await ctx.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Email == email, ct);
    }

    public async Task UpsertAsync(UserEntity user, CancellationToken ct = default)
    {
        if (PersistenceTeardownGate.IsWipingLocalState) return;
        await using var ctx = factory.CreateDbContext();
        // Inserts when the email key is new, else overwrites the stored row's scalar values with
        // user's.
        var existing = await ctx.Users.FindAsync(new object?[] { user.Email }, ct);
        if (existing is null)
            ctx.Users.Add(user);
        else
            ctx.Entry(existing).CurrentValues.SetValues(user);
        await ctx.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(string email, CancellationToken ct = default)
    {
        if (PersistenceTeardownGate.IsWipingLocalState) return;
        await using var ctx = factory.CreateDbContext();
        var existing = await ctx.Users.FindAsync(new object?[] { email }, ct);
        // An unknown email is a no-op and saves nothing.
        if (existing is not null)
        {
            ctx.Users.Remove(existing);
            await ctx.SaveChangesAsync(ct);
        }
    }

    public async Task SetPrimaryAsync(string email, CancellationToken ct = default)
    {
        if (PersistenceTeardownGate.IsWipingLocalState) return;
        await using var ctx = factory.CreateDbContext();
        // Loads every user tracked so that one save flips all flags together.
        var all = await ctx.Users.ToListAsync(ct);
        // Primary is chosen by an ordinal ignore-case match: if no user matches, all end up
        // non-primary, and rows differing only by case would all become primary.
        foreach (var u in all)
            u.IsPrimary = string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase);
        await ctx.SaveChangesAsync(ct);
    }
}
