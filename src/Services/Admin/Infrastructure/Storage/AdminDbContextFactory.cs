using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace ImageSystem.Services.Admin.Infrastructure.Storage;

/// <summary>
/// Serves both design-time tooling and the running app. Runtime contexts bring the schema up to
/// date once per factory instance.
/// </summary>
public sealed class AdminDbContextFactory : IDesignTimeDbContextFactory<AdminDbContext>, IDbContextFactory<AdminDbContext>, IDisposable
{
    private readonly string _databasePath = ":memory:";
    private readonly SqliteConnection? _memory;
    private readonly object _migrationGate = new();
    private bool _migrated;

    /// <summary>Creates contexts over one in-memory SQLite database, kept open as long as this factory.</summary>
    public AdminDbContextFactory()
    {
        // An in-memory SQLite database exists only while a connection to it stays open. This
        // connection is shared by every context and closed only in Dispose; closing it earlier
        // would lose the schema and data.
        _memory = new SqliteConnection("Data Source=:memory:");
        _memory.Open();
    }

    /// <summary>Creates contexts over a SQLite file whose admin schema is brought up to date on first use.</summary>
    public AdminDbContextFactory(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        _databasePath = Path.GetFullPath(databasePath);
    }

    /// <summary>
    /// Design-time contexts always use a separate throwaway in-memory database, whichever
    /// constructor built the factory.
    /// </summary>
    public AdminDbContext CreateDbContext(string[] args)
    {
        DbContextOptionsBuilder<AdminDbContext> builder = new();
        builder.UseSqlite("Data Source=:memory:");
        return new AdminDbContext(builder.Options);
    }

    public AdminDbContext CreateDbContext()
    {
        DbContextOptionsBuilder<AdminDbContext> builder = new();
        if (_memory is null) builder.UseSqlite("Data Source=" + _databasePath);
        else builder.UseSqlite(_memory);
        AdminDbContext context = new(builder.Options);
        // Concurrent first callers wait here until migration finishes, so no context is returned
        // before the schema exists. If Migrate throws, _migrated stays false and the next call
        // tries again.
        lock (_migrationGate)
        {
            if (!_migrated)
            {
                if (_memory is null) Directory.CreateDirectory(Path.GetDirectoryName(_databasePath)!);
                context.Database.Migrate();
                _migrated = true;
            }
        }

        return context;
    }

    /// <summary>Closes the in-memory database, if this factory holds one.</summary>
    public void Dispose() => _memory?.Dispose();
}
