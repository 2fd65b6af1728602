/*
 * EF Core model of the transformation catalog's SQLite database. It maps eight entity types to
 * tables. Categories own child categories, which own prompts, and each link cascades on delete;
 * styles, clothing styles, clothing qualities and metadata stand alone. Every Name column uses the
 * NOCASE collation with a unique index, so names are unique regardless of case. The migration
 * history table is also mapped, so it can be queried like the others.
 */
using Microsoft.EntityFrameworkCore;

namespace ImageSystem.Services.Transformations;

/// <summary>
/// Persists the transformation catalog in its SQLite database.
/// </summary>
public sealed class TransformationCatalogDbContext : DbContext
{
    // SQLite collation in the column type: names compare and stay unique case-insensitively.
    private const string NoCaseText = "TEXT COLLATE NOCASE";

    /// <summary>
    /// The options passed in choose the provider and connection; the context adds no configuration
    /// of its own.
    /// </summary>
    public TransformationCatalogDbContext(DbContextOptions<TransformationCatalogDbContext> options) : base(options)
    {
    }

    /// <summary>
    /// Each set is fetched through Set&lt;T&gt;() on every access, so none of them is stored in a
    /// field.
    /// </summary>
    public DbSet<TransformationCategoryEntity> Categories => Set<TransformationCategoryEntity>();

    public DbSet<TransformationChildCategoryEntity> Children => Set<TransformationChildCategoryEntity>();

    public DbSet<ImageTransformationPromptEntity> Prompts => Set<ImageTransformationPromptEntity>();

    public DbSet<ImageTransformationStyleEntity> Styles => Set<ImageTransformationStyleEntity>();

    public DbSet<ClothingStyleEntity> ClothingStyles => Set<ClothingStyleEntity>();

    public DbSet<ClothingQualityEntity> ClothingQualities => Set<ClothingQualityEntity>();

    public DbSet<TransformationCatalogMetadataEntity> Metadata => Set<TransformationCatalogMetadataEntity>();

    /// <summary>
    /// Reads the migration history rows through the same context as the catalog data.
    /// </summary>
    public DbSet<TransformationMigrationHistoryEntity> MigrationHistory => Set<TransformationMigrationHistoryEntity>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Table and index names match those in the migrations that create the tables.
        modelBuilder.Entity<TransformationCategoryEntity>(entity =>
        {
            entity.ToTable("TransformationCategories");
            entity.HasKey(item => item.Id);
            // Putting the collation in the column type makes the unique index below compare names
            // without regard to case.
            entity.Property(item => item.Name).IsRequired().HasColumnType(NoCaseText);
            entity.Property(item => item.Description).IsRequired();
            entity.HasIndex(item => item.Name).IsUnique();
            // No navigation leads back to the category. CategoryId is the foreign key, and
            // deleting a category deletes its children.
            entity.HasMany(item => item.Children)
                .WithOne()
                .HasForeignKey(item => item.CategoryId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<TransformationChildCategoryEntity>(entity =>
        {
            entity.ToTable("TransformationChildCategories");
            entity.HasKey(item => item.Id);
            entity.Property(item => item.Name).IsRequired().HasColumnType(NoCaseText);
            entity.Property(item => item.Description).IsRequired();
            // A child name must be unique only within its category.
            entity.HasIndex(item => new { item.CategoryId, item.Name }).IsUnique();
            // Non-unique lookup index; this mapping declares no relationship for DefaultStyleId.
            entity.HasIndex(item => item.DefaultStyleId);
            entity.HasMany(item => item.Prompts)
                .WithOne()
                .HasForeignKey(item => item.ChildCategoryId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<ImageTransformationPromptEntity>(entity =>
        {
            entity.ToTable("ImageTransformationPrompts");
            entity.HasKey(item => item.Id);
            entity.Property(item => item.Name).IsRequired().HasColumnType(NoCaseText);
            entity.Property(item => item.Description).IsRequired();
            entity.Property(item => item.SystemInstructions).IsRequired();
            entity.Property(item => item.EditablePrompt).IsRequired();
            // A prompt name must be unique only within its child category.
            entity.HasIndex(item => new { item.ChildCategoryId, item.Name }).IsUnique();
        });

        modelBuilder.Entity<ImageTransformationStyleEntity>(entity =>
        {
            entity.ToTable("ImageTransformationStyles");
            entity.HasKey(item => item.Id);
            entity.Property(item => item.Name).IsRequired().HasColumnType(NoCaseText);
            entity.Property(item => item.Description).IsRequired();
            entity.Property(item => item.Definition).IsRequired();
            // IsDefault is mapped by convention; this index covers only Name.
            entity.HasIndex(item => item.Name).IsUnique();
        });

        modelBuilder.Entity<ClothingStyleEntity>(entity =>
        {
            entity.ToTable("ClothingStyles");
            entity.HasKey(item => item.Id);
            entity.Property(item => item.Name).IsRequired().HasColumnType(NoCaseText);
            entity.Property(item => item.Description).IsRequired();
            entity.Property(item => item.Definition).IsRequired();
            entity.HasIndex(item => item.Name).IsUnique();
        });

        modelBuilder.Entity<ClothingQualityEntity>(entity =>
        {
            entity.ToTable("ClothingQualities");
            entity.HasKey(item => item.Id);
            entity.Property(item => item.Name).IsRequired().HasColumnType(NoCaseText);
            entity.Property(item => item.Description).IsRequired();
            entity.Property(item => item.Definition).IsRequired();
            entity.HasIndex(item => item.Name).IsUnique();
        });

        modelBuilder.Entity<TransformationCatalogMetadataEntity>(entity =>
        {
            entity.ToTable("TransformationCatalogMetadata");
            // Key is the primary key, so each key holds at most one row.
            entity.HasKey(item => item.Key);
            entity.Property(item => item.Value).IsRequired();
        });

        // The history table belongs to EF's migrator; no migration creates it from this mapping.
        modelBuilder.Entity<TransformationMigrationHistoryEntity>(entity =>
        {
            // EF's migration history table, keyed by migration id.
            entity.ToTable("__EFMigrationsHistory");
            entity.HasKey(item => item.MigrationId);
            entity.Property(item => item.ProductVersion).IsRequired();
        });
    }
}

/// <summary>A main category: the world and era of a transformation.</summary>
public sealed class TransformationCategoryEntity
{
    /// <summary>
    /// Primary key, stored as TEXT.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Starts as an empty string, so it is never null before it is assigned.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Ordering value, stored as INTEGER.
    /// </summary>
    public int SortOrder { get; set; }

    /// <summary>
    /// Starts empty and fills only when loaded or when code adds children. Its items point back
    /// through CategoryId.
    /// </summary>
    public List<TransformationChildCategoryEntity> Children { get; set; } = [];
}

/// <summary>A child category: one situation within its main category.</summary>
public sealed class TransformationChildCategoryEntity
{
    /// <summary>
    /// Primary key, stored as TEXT.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Foreign key to the parent category; its pairing with Name is unique.
    /// </summary>
    public Guid CategoryId { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public int SortOrder { get; set; }

    /// <summary>
    /// Nullable, so the column accepts NULL; only an index is declared for it.
    /// </summary>
    public Guid? DefaultStyleId { get; set; }

    /// <summary>
    /// Prompts of this child, linked through ChildCategoryId and deleted with it.
    /// </summary>
    public List<ImageTransformationPromptEntity> Prompts { get; set; } = [];
}

/// <summary>A transformation prompt of a child category.</summary>
public sealed class ImageTransformationPromptEntity
{
    /// <summary>
    /// Primary key, stored as TEXT.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Foreign key to the owning child category; its pairing with Name is unique.
    /// </summary>
    public Guid ChildCategoryId { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Required; the column is NOT NULL.
    /// </summary>
    public string SystemInstructions { get; set; } = string.Empty;

    /// <summary>
    /// Required; the column is NOT NULL.
    /// </summary>
    public string EditablePrompt { get; set; } = string.Empty;

    public int SortOrder { get; set; }
}

/// <summary>An image style; exactly one is the default.</summary>
public sealed class ImageTransformationStyleEntity
{
    /// <summary>
    /// Primary key, stored as TEXT.
    /// </summary>
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string Definition { get; set; } = string.Empty;

    /// <summary>
    /// Stored as INTEGER 0 or 1.
    /// </summary>
    public bool IsDefault { get; set; }

    public int SortOrder { get; set; }
}

/// <summary>A clothing style.</summary>
public sealed class ClothingStyleEntity
{
    /// <summary>
    /// Primary key, stored as TEXT.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Unique regardless of case through the NOCASE column and unique index.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string Definition { get; set; } = string.Empty;

    public int SortOrder { get; set; }
}

/// <summary>A clothing quality.</summary>
public sealed class ClothingQualityEntity
{
    /// <summary>
    /// Primary key, stored as TEXT.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Unique regardless of case through the NOCASE column and unique index.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string Definition { get; set; } = string.Empty;

    public int SortOrder { get; set; }
}

/// <summary>A key/value marker of catalog content updates.</summary>
public sealed class TransformationCatalogMetadataEntity
{
    /// <summary>
    /// Primary key of the metadata table.
    /// </summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>
    /// Required; the column is NOT NULL.
    /// </summary>
    public string Value { get; set; } = string.Empty;
}

/// <summary>Maps a row of the migration history table, which is read but not managed by migrations.</summary>
public sealed class TransformationMigrationHistoryEntity
{
    /// <summary>
    /// Primary key of the history table.
    /// </summary>
    public string MigrationId { get; set; } = string.Empty;

    /// <summary>
    /// Required by the mapping.
    /// </summary>
    public string ProductVersion { get; set; } = string.Empty;
}
