using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace ImageSystem.Services.Admin.Infrastructure.Storage;

public sealed class AdminDbContextFactory : IDesignTimeDbContextFactory<AdminDbContext>, IDbContextFactory<AdminDbContext>
{
    private readonly string _databasePath = ":memory:";
    private int _migrated;

    public AdminDbContextFactory()
    {
    }

    /// <summary>Creates contexts over a SQLite file whose admin schema is brought up to date on first use.</summary>
    public AdminDbContextFactory(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        _databasePath = Path.GetFullPath(databasePath);
    }

    public AdminDbContext CreateDbContext(string[] args)
    {
        DbContextOptionsBuilder<AdminDbContext> builder = new();
        builder.UseSqlite("Data Source=:memory:");
        return new AdminDbContext(builder.Options);
    }

    public AdminDbContext CreateDbContext()
    {
        DbContextOptionsBuilder<AdminDbContext> builder = new();
        builder.UseSqlite("Data Source=" + _databasePath);
        AdminDbContext context = new(builder.Options);
        if (Interlocked.Exchange(ref _migrated, 1) == 0)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_databasePath)!);
            context.Database.Migrate();
        }

        return context;
    }
}
