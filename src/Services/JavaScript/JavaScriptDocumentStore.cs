/*
 * Keeps named script documents in a local SQLite database through Entity Framework Core and hands
 * them out as immutable records. The constructor builds connection options once, then brings the
 * schema up to date before any other call can run. Every query or save opens its own short-lived
 * context from those shared options. A database file that already has content gets a
 * migration-history checkpoint first, so that the schema it already holds is not built again.
 */
using Microsoft.EntityFrameworkCore;
using ImageSystem.Services.Migrations;

namespace ImageSystem.Services.JavaScript;

public sealed record JavaScriptDocumentRecord(
    Guid Id,
    string Name,
    string Source,
    DateTimeOffset CreatedUtc,
    DateTimeOffset UpdatedUtc)
{
    /// <summary>
    /// Lets a record show as just its name wherever it is turned into text.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>Small local SQLite store for named JavaScript/TypeScript documents.</summary>
public sealed class JavaScriptDocumentStore
{
    private readonly DbContextOptions<JavaScriptDocumentDbContext> _options;

    public JavaScriptDocumentStore(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        string path = Path.GetFullPath(databasePath);
        // This is checked before anything opens the database, because ReadWriteCreate creates the
        // file. A file that exists but has zero bytes still counts as a new database.
        bool databaseExisted = File.Exists(path) && new FileInfo(path).Length > 0;
        string? directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        _options = new DbContextOptionsBuilder<JavaScriptDocumentDbContext>()
            .UseSqlite(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadWriteCreate
            }.ToString(), sqlite => sqlite.CommandTimeout(5))
            .Options;
        // Runs synchronously in the constructor, so a store is only usable once migration has
        // finished or thrown.
        Initialize(databaseExisted);
    }

    public async Task<IReadOnlyList<JavaScriptDocumentRecord>> GetDocumentsAsync(
        CancellationToken cancellationToken = default)
    {
        await using JavaScriptDocumentDbContext db = CreateContext();
        // Projects to records so that no tracked entities escape; with no rows the result is an
        // empty list, sorted by name.
        return await db.Documents
            .AsNoTracking()
            .OrderBy(item => item.Name)
            .Select(item => new JavaScriptDocumentRecord(
                item.Id,
                item.Name,
                item.Source,
                item.CreatedUtc,
                item.UpdatedUtc))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<JavaScriptDocumentRecord> SaveAsync(
        Guid? id,
        string name,
        string source,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(source);
        // Trimming happens after the blank check, and the 200-character limit applies to the
        // trimmed name. For example, "  demo  " is stored as "demo".
        name = name.Trim();
        if (name.Length > 200)
        {
            throw new ArgumentOutOfRangeException(nameof(name), "Script names cannot exceed 200 characters.");
        }

        await using JavaScriptDocumentDbContext db = CreateContext();
        DateTimeOffset now = DateTimeOffset.UtcNow;
        JavaScriptDocumentEntity entity;

        if (id != null)
        {
            Guid documentId = id.Value;
            // An id that matches no row throws instead of inserting, so a deleted document is
            // never silently recreated. CreatedUtc is left unchanged on update.
            entity = await db.Documents.SingleOrDefaultAsync(item => item.Id == documentId, cancellationToken)
                .ConfigureAwait(false)
                ?? throw new KeyNotFoundException($"The JavaScript document '{documentId}' no longer exists.");
            entity.Name = name;
            entity.Source = source;
            entity.UpdatedUtc = now;
        }
        else
        {
            // A null id always inserts a new row with a fresh Guid, even if another document
            // already has the same name.
            entity = new JavaScriptDocumentEntity
            {
                Id = Guid.NewGuid(),
                Name = name,
                Source = source,
                CreatedUtc = now,
                UpdatedUtc = now
            };
            db.Documents.Add(entity);
        }

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // The returned record reflects the values just saved, including the timestamps set from
        // the single "now" above.
        return new JavaScriptDocumentRecord(entity.Id, entity.Name, entity.Source, entity.CreatedUtc, entity.UpdatedUtc);
    }

    /// <summary>
    /// Each call gets a new context, so callers must dispose it; the store itself holds no open
    /// connection.
    /// </summary>
    private JavaScriptDocumentDbContext CreateContext() => new(_options);

    private void Initialize(bool databaseExisted)
    {
        using JavaScriptDocumentDbContext db = CreateContext();
        if (databaseExisted)
        {
            MigrationHistoryBootstrapper.EnsureHistoryTable(db);
            const string checkpointId = "202611300001_InitialJavaScriptDocuments";
            // Records the checkpoint id as already applied, so Migrate skips that migration on a
            // database that already holds its tables. If the id is already present, nothing is
            // added.
            if (!db.MigrationHistory.Any(item => item.MigrationId == checkpointId))
            {
                db.MigrationHistory.Add(new JavaScriptMigrationHistoryEntity
                {
                    MigrationId = checkpointId,
                    ProductVersion = "10.0.15"
                });
                db.SaveChanges();
            }
        }

        // Applies every migration not yet in the history table, on both new and existing
        // databases.
        db.Database.Migrate();
    }
}
