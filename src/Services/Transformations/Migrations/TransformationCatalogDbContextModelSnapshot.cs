/*
 * Records the full Entity Framework Core model of the transformation catalog database, which the
 * migration tooling compares against the current model to work out the next migration. Column
 * types are SQLite ones, and ids are stored as TEXT. Categories own child categories, and child
 * categories own prompts. Styles, clothing styles and clothing qualities are stand-alone tables,
 * and a key/value metadata table and the migrations history table complete the schema.
 */
using ImageSystem.Services.Transformations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;

#nullable disable

namespace ImageSystem.Services.Transformations.Migrations;

[DbContext(typeof(TransformationCatalogDbContext))]
public sealed class TransformationCatalogDbContextModelSnapshot : ModelSnapshot
{
    protected override void BuildModel(ModelBuilder modelBuilder)
    {
        modelBuilder.HasAnnotation("ProductVersion", "10.0.15");

        modelBuilder.Entity<TransformationCategoryEntity>(entity =>
        {
            entity.Property(item => item.Id).HasColumnType("TEXT");
            // NOCASE collation makes the unique name index treat names that differ only in ASCII
            // letter case as duplicates.
            entity.Property(item => item.Name).IsRequired().HasColumnType("TEXT COLLATE NOCASE");
            entity.Property(item => item.Description).IsRequired().HasColumnType("TEXT");
            entity.Property(item => item.SortOrder).HasColumnType("INTEGER");
            entity.HasKey(item => item.Id);
            entity.HasIndex(item => item.Name).IsUnique();
            entity.ToTable("TransformationCategories");
        });

        modelBuilder.Entity<TransformationChildCategoryEntity>(entity =>
        {
            entity.Property(item => item.Id).HasColumnType("TEXT");
            entity.Property(item => item.CategoryId).HasColumnType("TEXT");
            entity.Property(item => item.Name).IsRequired().HasColumnType("TEXT COLLATE NOCASE");
            entity.Property(item => item.Description).IsRequired().HasColumnType("TEXT");
            entity.Property(item => item.SortOrder).HasColumnType("INTEGER");
            entity.Property(item => item.DefaultStyleId).HasColumnType("TEXT");
            entity.HasKey(item => item.Id);
            // A child category's name has to be unique only within its parent category, and that
            // uniqueness ignores case because of the collation.
            entity.HasIndex(item => new { item.CategoryId, item.Name }).IsUnique();
            // This index is not unique and has no relationship declared in this snapshot, so the
            // database does not check that the referenced style exists.
            entity.HasIndex(item => item.DefaultStyleId);
            entity.ToTable("TransformationChildCategories");
        });

        modelBuilder.Entity<ImageTransformationPromptEntity>(entity =>
        {
            entity.Property(item => item.Id).HasColumnType("TEXT");
            entity.Property(item => item.ChildCategoryId).HasColumnType("TEXT");
            entity.Property(item => item.Name).IsRequired().HasColumnType("TEXT COLLATE NOCASE");
            entity.Property(item => item.Description).IsRequired().HasColumnType("TEXT");
            entity.Property(item => item.SystemInstructions).IsRequired().HasColumnType("TEXT");
            entity.Property(item => item.EditablePrompt).IsRequired().HasColumnType("TEXT");
            entity.Property(item => item.SortOrder).HasColumnType("INTEGER");
            entity.HasKey(item => item.Id);
            // A prompt's name has to be unique only within its child category.
            entity.HasIndex(item => new { item.ChildCategoryId, item.Name }).IsUnique();
            entity.ToTable("ImageTransformationPrompts");
        });

        modelBuilder.Entity<ImageTransformationStyleEntity>(entity =>
        {
            entity.Property(item => item.Id).HasColumnType("TEXT");
            entity.Property(item => item.Name).IsRequired().HasColumnType("TEXT COLLATE NOCASE");
            entity.Property(item => item.Description).IsRequired().HasColumnType("TEXT");
            entity.Property(item => item.Definition).IsRequired().HasColumnType("TEXT");
            // Stored as an INTEGER column, since SQLite has no separate boolean type.
            entity.Property(item => item.IsDefault).HasColumnType("INTEGER");
            entity.Property(item => item.SortOrder).HasColumnType("INTEGER");
            entity.HasKey(item => item.Id);
            entity.HasIndex(item => item.Name).IsUnique();
            entity.ToTable("ImageTransformationStyles");
        });

        modelBuilder.Entity<ClothingStyleEntity>(entity =>
        {
            entity.Property(item => item.Id).HasColumnType("TEXT");
            entity.Property(item => item.Name).IsRequired().HasColumnType("TEXT COLLATE NOCASE");
            entity.Property(item => item.Description).IsRequired().HasColumnType("TEXT");
            entity.Property(item => item.Definition).IsRequired().HasColumnType("TEXT");
            entity.Property(item => item.SortOrder).HasColumnType("INTEGER");
            entity.HasKey(item => item.Id);
            entity.HasIndex(item => item.Name).IsUnique();
            entity.ToTable("ClothingStyles");
        });

        modelBuilder.Entity<ClothingQualityEntity>(entity =>
        {
            entity.Property(item => item.Id).HasColumnType("TEXT");
            entity.Property(item => item.Name).IsRequired().HasColumnType("TEXT COLLATE NOCASE");
            entity.Property(item => item.Description).IsRequired().HasColumnType("TEXT");
            entity.Property(item => item.Definition).IsRequired().HasColumnType("TEXT");
            entity.Property(item => item.SortOrder).HasColumnType("INTEGER");
            entity.HasKey(item => item.Id);
            entity.HasIndex(item => item.Name).IsUnique();
            entity.ToTable("ClothingQualities");
        });

        modelBuilder.Entity<TransformationCatalogMetadataEntity>(entity =>
        {
            // The string Key is the primary key, so each key can hold only one value.
            entity.Property(item => item.Key).HasColumnType("TEXT");
            entity.Property(item => item.Value).IsRequired().HasColumnType("TEXT");
            entity.HasKey(item => item.Key);
            entity.ToTable("TransformationCatalogMetadata");
        });

        modelBuilder.Entity<TransformationMigrationHistoryEntity>(entity =>
        {
            entity.Property(item => item.MigrationId).HasColumnType("TEXT");
            entity.Property(item => item.ProductVersion).IsRequired().HasColumnType("TEXT");
            entity.HasKey(item => item.MigrationId);
            // Maps to the table name Entity Framework Core uses for applied migrations, so the
            // history rows show up as an entity in this model.
            entity.ToTable("__EFMigrationsHistory");
        });

        // Deleting a category deletes its child categories, and through the next relationship
        // their prompts too.
        modelBuilder.Entity<TransformationCategoryEntity>()
            .HasMany(item => item.Children)
            .WithOne()
            .HasForeignKey(item => item.CategoryId)
            .OnDelete(DeleteBehavior.Cascade);

        // The prompt side declares no navigation back to its child category; it only carries the
        // ChildCategoryId foreign key.
        modelBuilder.Entity<TransformationChildCategoryEntity>()
            .HasMany(item => item.Prompts)
            .WithOne()
            .HasForeignKey(item => item.ChildCategoryId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
