/*
 * Maps two tables for EF Core: stored JavaScript documents, and the migrations history table that
 * EF Core writes when it applies migrations. Documents get a GUID key stored as text, a required
 * name that is unique regardless of case, the source and two timestamps. Mapping the history table
 * lets code query which migrations have been applied through the same context that reads
 * documents.
 */
using Microsoft.EntityFrameworkCore;

namespace ImageSystem.Services.JavaScript;

/// <summary>
/// Persists JavaScript documents in the shared SQLite database.
/// </summary>
public sealed class JavaScriptDocumentDbContext : DbContext
{
    public JavaScriptDocumentDbContext(DbContextOptions<JavaScriptDocumentDbContext> options) : base(options)
    {
    }

    public DbSet<JavaScriptDocumentEntity> Documents => Set<JavaScriptDocumentEntity>();

    public DbSet<JavaScriptMigrationHistoryEntity> MigrationHistory => Set<JavaScriptMigrationHistoryEntity>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<JavaScriptDocumentEntity>(entity =>
        {
            entity.ToTable("JavaScriptDocuments");
            entity.HasKey(item => item.Id);
            // The key is written as hyphenated "D" text and turned back into a Guid with
            // Guid.Parse on read, so any row whose Id text cannot be parsed throws when it is
            // loaded.
            entity.Property(item => item.Id)
                .HasConversion(value => value.ToString("D"), value => Guid.Parse(value))
                .HasColumnType("TEXT");
            // With the unique index below, SQLite's NOCASE collation makes names that differ only
            // in ASCII case collide, so "App.js" and "app.js" cannot both be saved.
            entity.Property(item => item.Name)
                .HasColumnType("TEXT COLLATE NOCASE")
                .IsRequired();
            entity.Property(item => item.Source)
                .IsRequired();
            entity.Property(item => item.CreatedUtc)
                .IsRequired();
            entity.Property(item => item.UpdatedUtc)
                .IsRequired();
            entity.HasIndex(item => item.Name)
                .IsUnique();
        });

        modelBuilder.Entity<JavaScriptMigrationHistoryEntity>(entity =>
        {
            // Keyed by MigrationId, so each applied migration is one row.
            entity.ToTable("__EFMigrationsHistory");
            entity.HasKey(item => item.MigrationId);
            entity.Property(item => item.MigrationId)
                .HasColumnName("MigrationId")
                .IsRequired();
            entity.Property(item => item.ProductVersion)
                .HasColumnName("ProductVersion")
                .IsRequired();
        });
    }
}

/// <summary>
/// Stores a saved JavaScript document.
/// </summary>
public sealed class JavaScriptDocumentEntity
{
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Source { get; set; } = string.Empty;

    public DateTimeOffset CreatedUtc { get; set; }

    public DateTimeOffset UpdatedUtc { get; set; }
}

/// <summary>
/// Maps a row of the migration history table, which is read but not managed by migrations.
/// </summary>
public sealed class JavaScriptMigrationHistoryEntity
{
    public string MigrationId { get; set; } = string.Empty;

    public string ProductVersion { get; set; } = string.Empty;
}
