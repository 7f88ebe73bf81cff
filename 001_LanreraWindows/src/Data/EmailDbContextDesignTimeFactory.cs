/*
 * Builds an EmailDbContext for Entity Framework Core design-time tools such as migrations, backed
 * by a SQLite file named design_time_email.db.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Lanrera.Windows.Data;

public sealed class EmailDbContextDesignTimeFactory : IDesignTimeDbContextFactory<EmailDbContext>
{
    public EmailDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<EmailDbContext>();
        optionsBuilder.UseSqlite("Data Source=design_time_email.db");
        return new EmailDbContext(optionsBuilder.Options);
    }
}
