using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ImageSystem.Services;

/// <summary>
/// Installs the model-owning context's migration provenance without allowing the
/// bootstrap context to advance responsibility for application tables.
/// </summary>
public static class MigrationHistoryBootstrapper
{
    /// <summary>
    /// Always opens a SQLite context against the source's connection string; the source context
    /// itself is never migrated here.
    /// </summary>
    public static void EnsureHistoryTable(DbContext source)
    {
        var options = new DbContextOptionsBuilder<MigrationHistoryBootstrapDbContext>()
            .UseSqlite(source.Database.GetDbConnection().ConnectionString)
            .Options;

        // The bootstrap context has an empty model and shares only the connection string, so no
        // application tables are touched.
        using var bootstrap = new MigrationHistoryBootstrapDbContext(options);

        // EnsureCreated would create application tables and reserve the whole
        // migration stream. Migrate against the bootstrap model has no
        // migrations to apply, but EF's relational history repository
        // idempotently creates its provider-owned table.
        bootstrap.Database.Migrate();
    }
}

public sealed class MigrationHistoryBootstrapDbContext : DbContext
{
    public MigrationHistoryBootstrapDbContext(
        DbContextOptions<MigrationHistoryBootstrapDbContext> options) : base(options)
    {
    }
}
