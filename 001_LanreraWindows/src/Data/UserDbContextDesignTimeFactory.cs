/*
 * Builds a UserDbContext for Entity Framework Core design-time tools such as migrations, backed by
 * a SQLite file named design_time_user.db.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Lanrera.Windows.Data;

public sealed class UserDbContextDesignTimeFactory : IDesignTimeDbContextFactory<UserDbContext>
{
    public UserDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<UserDbContext>();
        optionsBuilder.UseSqlite("Data Source=design_time_user.db");
        return new UserDbContext(optionsBuilder.Options);
    }
}
